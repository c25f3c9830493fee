using System;
using System.IO;

namespace SecureManagement
{
  /// <summary>
  /// Config class for machine parameter like IP address, port
  /// </summary>
  public class MachineConfig
  {
    private string _configPath;
    private string _ipAddr;
    private int _port;
    private int _reconnectInterval;

    /// <summary>Xml Path of config file</summary>
    public string ConfigPath
    {
      get
      {
        return this._configPath;
      }
    }

    /// <summary>
    /// IP Address
    /// </summary>
    public string IpAddr
    {
      get
      {
        return this._ipAddr;
      }
      set
      {
        this._ipAddr = value;
      }
    }

    /// <summary>
    /// Port
    /// </summary>
    public int Port
    {
      get
      {
        return this._port;
      }
      set
      {
        this._port = value;
      }
    }

    /// <summary>
    /// ReconnectInterval
    /// </summary>
    public int ReconnectInterval
    {
      get
      {
        return this._reconnectInterval;
      }
      set
      {
        this._reconnectInterval = value;
      }
    }

    /// <summary>
    /// Default Constructor
    /// </summary>
    public MachineConfig()
    {
      // The file always lives in the process working directory, so its location changes with where
      // the program is started.
      this._configPath = Path.Combine(Environment.CurrentDirectory, "config.xml");
      this._ipAddr = "192.168.10.200";
      // Port defaults to zero, so a freshly created file holds port 0 until it is edited.
      this._port = 0;
      // The reconnect interval defaults to 5000; the shown code does not fix its unit.
      this._reconnectInterval = 5000;
    }
  }
}
