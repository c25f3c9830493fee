/*
 * Loads the machine connection settings from config.xml in the current directory, or writes the
 * defaults there when no file exists. The constructor first builds a default MachineConfig to
 * learn the path. ReadXml then replaces connConfig with the deserialized copy, while WriteXml
 * saves the current connConfig. Read and write errors are logged rather than thrown, so after a
 * failed read connConfig keeps the defaults.
 */
using NLog;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace SecureManagement
{
  public class ConfManager
  {
    /// <summary>
    /// Static, so every instance shares one logger.
    /// </summary>
    public static Logger configLogger = LogManager.GetCurrentClassLogger();
    public MachineConfig connConfig;

    /// <summary>Constructor</summary>
    public ConfManager()
    {
      this.connConfig = new MachineConfig();
      ConfManager.configLogger.Trace("Config file is not exist, create new config file!");
      if (File.Exists(this.connConfig.ConfigPath))
        this.ReadXml();
      else
        this.WriteXml();
    }

    public void WriteXml()
    {
      try
      {
        XmlSerializer xmlSerializer = new XmlSerializer(typeof (MachineConfig));
        // StreamWriter overwrites any existing file at this path.
        using (StreamWriter writer = new StreamWriter(this.connConfig.ConfigPath))
          xmlSerializer.Serialize(writer, this.connConfig);
      }
      catch (Exception ex)
      {
        ConfManager.configLogger.Error(ex.ToString() + " : WriteXml");
      }
    }

    public void ReadXml()
    {
      StreamReader inStream = null;
      if (!File.Exists(this.connConfig.ConfigPath))
        return;
      try
      {
        XmlSerializer xmlSerializer = new XmlSerializer(typeof (MachineConfig));
        inStream = new StreamReader(this.connConfig.ConfigPath);
        // With DTDs prohibited and no resolver, the file cannot pull in external entities or
        // documents.
        XmlReader xmlReader = XmlReader.Create(inStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        // ConfigPath has no setter and is not stored in the XML, so the new object's constructor
        // recomputes it from the current directory.
        this.connConfig = xmlSerializer.Deserialize(xmlReader) as MachineConfig;
        inStream.Close();
        this.logConfigValues(this.connConfig);
      }
      catch (Exception ex)
      {
        ConfManager.configLogger.Error(ex.ToString() + " : WriteXml");
      }
      finally
      {
        // Closes the reader when Deserialize throws before the Close in the try block.
        if (inStream != null)
          inStream.Close();
      }
    }

    private void logConfigValues(MachineConfig config)
    {
      if (null == config)
      {
        ConfManager.configLogger.Error("MachineConfig is Null");
      }
      else
      {
        string[] labels = new string[3]
        {
          "IpAddr = ",
          "Port = ",
          "ReconnectInterval = "
        };
        try
        {
          // The values line up with the labels; both arrays must keep the same order and length.
          string[] values = new string[3]
          {
            config.IpAddr,
            config.Port.ToString(),
            config.ReconnectInterval.ToString()
          };
          // With the defaults this logs, for example, "Config Set => Port = 0".
          for (int index = 0; index < labels.Length; ++index)
            ConfManager.configLogger.Info(string.Format("Config Set => {0}{1}", labels[index], values[index]));
        }
        catch (Exception ex)
        {
          ConfManager.configLogger.Error(ex.ToString() + " : WriteXml");
        }
      }
    }
  }
}
