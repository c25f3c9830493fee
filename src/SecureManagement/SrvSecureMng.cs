/*
 * Connects to a server whose address, port and reconnect interval come from ConfManager, sends
 * framed data to it and turns parsed replies into events for the application. The constructor runs
 * initConnection, which builds a SocketClient around the shared Parser, and only on a valid
 * configuration subscribes to the parser's data and the client's status events. Outgoing data is
 * framed by Parser.CreateParcel and sent through SocketClient. Incoming data reaches
 * parser_OnRawDataReady, is copied into one reused ServerMessageEventArgs, and is raised as
 * OnSrvCommandReady. Callers construct the object, connect through CreateAndConnect or Connect,
 * call RecieveData to start reading, and finish with DisposeSrvManager, which nulls both the
 * parser and the connection.
 */
using System;
using System.Linq;
using PLCMServer.SharedData;
using System.Net;
using System.Net.Sockets;
using NLog;
using ServerNotifications;
namespace SecureManagement
{
    public partial class SrvSecureMng
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private IPAddress m_ip;
        private int m_port;
        private int m_reconnectInt;
        private SocketClient m_Connection;
        private Parser m_Parser;
        /// <summary>
        /// One instance serves every received message; each case overwrites DataType and only its
        /// own payload property, so values from earlier messages stay on it (after a
        /// PermissionResponse, a later ErrorRequest still carries that Permission).
        /// </summary>
        private ServerMessageEventArgs m_SrvReader;
        /// <summary>
        /// Set only in the constructor, so a later successful initConnection from CreateAndConnect
        /// does not change ConnectionPossible.
        /// </summary>
        private bool m_conf_valid;
        private bool m_connecting;

        public event delConnStatusChanged OnConnStatusChanged;
        public event EventHandler OnSrvCommandReady;

        public bool ConnectionPossible
        {
            get { return m_conf_valid; }
        }
        public bool Connected
        {
            // Asks the socket client directly, so it requires m_Connection, which is null after a
            // failed configuration or after DisposeSrvManager.
            get { return m_Connection.IsSocketConnected(); }
        }

        /// <summary>
        /// On a failed configuration m_Parser is set to null, so CreateAndConnect will not retry
        /// initConnection and DisposeSrvManager skips the parser unsubscribe.
        /// </summary>
        public SrvSecureMng()
        {
            m_Parser = new Parser();
            m_conf_valid = initConnection(m_Parser);

            if (m_conf_valid)
            {
                m_SrvReader = new ServerMessageEventArgs();
                // The same parser was handed to SocketClient in initConnection, which is how bytes
                // read by the socket reach parser_OnRawDataReady.
                m_Parser.OnRawDataReady += new EventHandler<InputData>(parser_OnRawDataReady);
                m_Connection.StatusChanged += new SocketClient.ConnectionStatusHandler(m_Connection_StatusChanged);
            }
            else
                m_Parser = null;
        }

        /// <summary>
        /// Every status is forwarded to OnConnStatusChanged, but only Connected resets the
        /// pending-connect flag.
        /// </summary>
        private void m_Connection_StatusChanged(ConnectionStatus status)
        {
            if (status == ConnectionStatus.Connected)
                m_connecting = false;
            if (OnConnStatusChanged != null)
                OnConnStatusChanged(status);
        }

        /// <summary>
        /// Reads host, port and reconnect interval from ConfManager; returns false on any invalid
        /// value or exception, leaving m_Connection null.
        /// </summary>
        private bool initConnection(Parser a_parser)
        { 
            ConfManager conf = new ConfManager();
            try
            {
                String ip = conf.connConfig.IpAddr;
                int port = conf.connConfig.Port;
                m_reconnectInt = conf.connConfig.ReconnectInterval;
                // The address must parse as an IPAddress and must also differ from one specific
                // excluded string.
                if (!IPAddress.TryParse(ip, out m_ip) || ip.Equals("<excluded-address>"))
                {
                    logger.Info("Invalid IP: " + conf.connConfig.IpAddr);
                    logger.Error("Conenction configuration manager has failed with " + conf.connConfig.IpAddr + " Port: " + conf.connConfig.Port);
                    return false;
                }
                // Accepts ports 1024 to 65535; for example 80 is rejected and 8080 is accepted.
                if (port == 0 || port < 1024 || port > 65535)
                {
                    logger.Info("Invalid Port: " + port);
                    logger.Error("Conenction configuration manager has failed with " + conf.connConfig.IpAddr + " Port: " + conf.connConfig.Port);
                    return false;
                }
                m_port = port;
                // m_port is stored only after both checks pass; the reconnect interval goes to the
                // socket client unchecked.
                m_Connection = new SocketClient(m_ip,m_port,m_reconnectInt,a_parser);
                return true;
            }
            catch (Exception)
            {
                logger.Error("Conenction configuration manager has failed with " + conf.connConfig.IpAddr + " Port: " + conf.connConfig.Port);
                return false;
            }
        }
        /// <summary>
        /// Rebuilds the connection only when it is missing and the parser still exists; the result
        /// of initConnection is not checked here. Socket errors are logged and swallowed, while any
        /// other exception is rethrown to the caller.
        /// </summary>
        public void CreateAndConnect()
        {
            try
            {
                if (m_Connection == null && m_Parser != null)
                    initConnection(m_Parser);
                if (!m_Connection.IsSocketConnected())
                    Connect();
            }
            catch (SocketException e)
            {
                logger.Error("Socket not created: " + e.Message);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void Connect()
        {
            if (m_Connection.IsSocketConnected())
                return;
            // m_connecting blocks repeated Connect calls while an attempt is pending; only the
            // Connected status in m_Connection_StatusChanged clears it, so a failed attempt keeps later calls
            // from starting a new one.
            if (!m_connecting)
            {
                m_connecting = true;
                logger.Trace("Secure Manager request connect to " + m_ip.ToString() + " Port: " + m_port);
                m_Connection.Connect();
            }
        }
       
        /// <summary>
        /// A connected socket is shut down with Disconnect; otherwise CloseConnection releases a
        /// socket that never connected or has dropped.
        /// </summary>
        public void Disconnect()
        {
            if (m_Connection.IsSocketConnected())
                m_Connection.Disconnect();
            else
                m_Connection.CloseConnection();
        }

        public void DisposeSrvManager()
        {
            try
            {
                if (m_Parser != null)
                {
                    // Removing with a new delegate works because C# delegates compare equal when
                    // they have the same target and method.
                    m_Parser.OnRawDataReady -= new EventHandler<InputData>(parser_OnRawDataReady);
                    m_Parser = null;
                } 

                if (m_Connection != null)
                {
                    m_Connection.StatusChanged -= new SocketClient.ConnectionStatusHandler(m_Connection_StatusChanged);
                    // IsDisposing is set before Disconnect so the socket client handles this close
                    // as a teardown; the handler is removed first so no status event
                    // reaches the application during teardown.
                    m_Connection.IsDisposing = true;
                    Disconnect();
                    m_Connection = null;
                }
                // Logged on every path through the try, whether or not a connection existed.
                logger.Debug("Connection is null so called Dispose");
            }
            catch (Exception)
            { }
        }

        #region Data Handling
        /// <summary>
        /// The parser frames the payload with its type before sending. A SocketException logs and
        /// disconnects; any other failure is logged as fatal and not rethrown, so the caller gets
        /// no failure signal.
        /// </summary>
        public void SendData(byte[] a_data, PLCMDataType type)
        {
            try
            {
                logger.Trace("SendData ==> type: " + type.ToString());
                m_Connection.Send(m_Parser.CreateParcel(a_data, type));
            }
            catch (SocketException e)
            {
                logger.Debug("Couldn't send " + type.ToString() + " data. Exception: " + e.Message);
                this.Disconnect();
            }
            catch (Exception e)
            {
                logger.Fatal("SendData method failed with: " + e.ToString());
            }
        }

        /// <summary>
        /// When not connected this only requests a connection and returns without receiving, so the
        /// caller must call again once the Connected status arrives.
        /// </summary>
        public void RecieveData()
        {
            try
            {
                if (!m_Connection.IsSocketConnected())
                {
                    Connect();
                    return;
                }

                m_Connection.StartReceive();
            }
            catch (SocketException e)
            {
                logger.Debug("Couldn't recieve data. Exception: " + e.Message);
                Disconnect();
            }
            catch (Exception e)
            {
                logger.Fatal("RecieveData method failed with: " + e.ToString());
            }
        }

        private void parser_OnRawDataReady(object sender, InputData e)
        {
            // A null payload is dropped for every type except ErrorRequest, which carries no data;
            // otherwise the casts below would store null in the shared event args.
            if (e.RawData == null && e.RawDataType != PLCMDataType.ErrorRequest)
            {
                logger.Warn(e.RawDataType.ToString() + " => Ignored");
                return;
            }

            try
            {
                // Types other than these five raise no event and are dropped without a log entry.
                switch (e.RawDataType)
                {
                    case PLCMDataType.PermissionResponse:
                        m_SrvReader.Permission = (SrvPermission)e.RawData;
                        m_SrvReader.DataType = PLCMDataType.PermissionResponse;
                        OnDataReady(m_SrvReader);
                        break;
                    case PLCMDataType.ArchiveConfirm:
                        m_SrvReader.ArchiveConfirm = (ArchiveConfirm)e.RawData;
                        m_SrvReader.DataType = PLCMDataType.ArchiveConfirm;
                        OnDataReady(m_SrvReader);
                        break;
                    case PLCMDataType.JobConfirm:
                        m_SrvReader.JobConfirm = (JobConfirm)e.RawData;
                        m_SrvReader.DataType = PLCMDataType.JobConfirm;
                        OnDataReady(m_SrvReader);
                        break;
                    case PLCMDataType.ClientStateResponse:
                        m_SrvReader.ClientState = (ClientStateResponse)e.RawData;
                        m_SrvReader.DataType = PLCMDataType.ClientStateResponse;
                        OnDataReady(m_SrvReader);
                        break;
                    case PLCMDataType.ErrorRequest:
                        m_SrvReader.DataType = PLCMDataType.ErrorRequest;
                        OnDataReady(m_SrvReader);
                        break;
                }
            }
            catch (InvalidCastException ce)
            {
                logger.Error("Invalid cast from PLCMDataType to InputData for type " + e.RawDataType.ToString() + " Exception: " + ce.ToString());
            }
            catch (Exception ex)
            {
                logger.Fatal("m_parser_OnRawDataReady failed with type " + e.RawDataType.ToString() + " Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Passes this as sender and the shared m_SrvReader as args, so a subscriber that keeps the
        /// args will see it overwritten by the next message.
        /// </summary>
        protected virtual void OnDataReady(EventArgs args)
        {
            if (OnSrvCommandReady!=null)
            {
                OnSrvCommandReady(this, args);
            }
        }
        #endregion
    }
}
