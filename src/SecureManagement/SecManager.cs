/*
 * Coordinates server permission for machine jobs. Registration connects to the server, and each
 * Connected event starts a roll call that the timer then repeats. AskServerPermition builds a
 * request, and SendPLCMData sends it. Server replies arrive through SrvMng_OnSrvCommandReady and
 * are dispatched by type to the handlers that grant permission, resend the archive, confirm job
 * completion or adjust the timer. The handlers and senders share m_SessionID, the device serial,
 * the job flags and m_LastDataRequest, which records the last outgoing message type so that an
 * ErrorRequest reply can resend it.
 */
using System;
using System.IO;
using Archiving;
using NLog;
using PLCMServer.SharedData;
using PLLib.Devices;
using ServerNotifications;

namespace SecureManagement
{
    /// <summary>
    /// One instance manages one device at a time, held in m_device. Callers should check
    /// SecManagementNeeded first, because most members stay null when the server connection is
    /// impossible.
    /// </summary>
    public class SecManager
    {
        #region Declaration

        /// <summary>
        /// Static, so every SecManager instance logs through the same class logger.
        /// </summary>
        public static Logger logSecMan = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised only through ShowMachineStatus, which skips the call when nothing is subscribed.
        /// </summary>
        public event MachineStatusChanged OnMachineStatusChanged;

        /// <summary>
        /// Signature matches GetArchive, so hashing can be started through BeginInvoke in
        /// GetGCodeArchive.
        /// </summary>
        delegate byte[] ArchiveLoader(string cadFilePath);

        /// <summary>
        /// The chosen value is passed into PLCMData, which tells the server what kind of request is
        /// being made.
        /// </summary>
        public enum ActionType : byte
        {
            Unknown = 0,
            Program = 1,
            MDI = 2,
            Macros = 3,
        }

        ArchiveLoader dlgGetCode;
        PLCMSecureMng m_PLCMMng;
        SrvSecureMng m_srvMng = null;
        ArchiveHasher m_ArchiveHasher;
        bool m_AccessPermission = false;
        bool m_bConnected = false;
        System.Timers.Timer m_tmCommon;
        DevDescr m_device = null;
        bool m_bDeviceRegistered = false;
        UInt32 m_CurrLine;
        string m_strCurFileLoaded;
        DevJobs m_currstate = DevJobs.NoJob;
        PLCMData m_CurrPLCMData = null;
        /// <summary>
        /// Static lock object, so archive reads in SendArchive are serialized across all instances,
        /// not just this one.
        /// </summary>
        private static readonly object objGCodeArchive = new Object();
        byte[] m_GCodeArchive = null;
        /// <summary>
        /// Stays true once set, so later resends reuse the cached bytes until AskServerPermition
        /// clears m_GCodeArchive.
        /// </summary>
        bool m_bGCodeArchiveLoaded = false;
        /// <summary>
        /// Together with m_bJobCompleted, makes the timer resend job completion while this is true
        /// and m_bJobCompleted is false.
        /// </summary>
        bool m_JobFinish = false;
        bool m_bJobCompleted = false;
        /// <summary>
        /// Starts as ErrorRequest, which ResendLastRequest has no case for, so an error reply
        /// before any send resends nothing.
        /// </summary>
        PLCMDataType m_LastDataRequest = PLCMDataType.ErrorRequest;
        /// <summary>
        /// Zero means no active session; it is set from a permission reply and cleared on denial or
        /// a confirmed job completion.
        /// </summary>
        long m_SessionID = 0;

        #endregion

        #region Services Methods

        /// <summary>
        /// If ConnectionPossible is false, the constructor returns before creating the PLCM
        /// manager, hasher and timer, and before hooking any events. The timer starts disabled with
        /// a 10000 ms interval; StartRollCall enables it.
        /// </summary>
        public SecManager()
        {
            m_srvMng = new SrvSecureMng();
            if (!m_srvMng.ConnectionPossible) return;

            m_PLCMMng = new PLCMSecureMng();
            m_ArchiveHasher = new ArchiveHasher();

            m_tmCommon = new System.Timers.Timer(10000);
            m_srvMng.OnConnStatusChanged += new SrvSecureMng.delConnStatusChanged(SecMngr_OnConnectionStatusChanged);
            m_srvMng.OnSrvCommandReady += new EventHandler(SrvMng_OnSrvCommandReady);
            m_tmCommon.Elapsed += new System.Timers.ElapsedEventHandler(tmData_Elapsed);
        }

        public bool SecManagementNeeded()
        {
            return m_srvMng.ConnectionPossible;
        }

        /// <summary>
        /// Unsubscribing with new delegate instances works because delegate equality compares the
        /// target and the method. Any exception during teardown is swallowed, so disposal never
        /// throws.
        /// </summary>
        public void DisposeSecureManagement()
        {
            try
            {
                if (m_srvMng != null)
                {
                    m_srvMng.OnConnStatusChanged -= new SrvSecureMng.delConnStatusChanged(SecMngr_OnConnectionStatusChanged);
                    m_srvMng.OnSrvCommandReady -= new EventHandler(SrvMng_OnSrvCommandReady);
                    m_srvMng.DisposeSrvManager();
                    m_srvMng = null;
                }

                // Stopping the timer
                if (m_tmCommon != null)
                {
                    m_tmCommon.Elapsed -= tmData_Elapsed;
                    m_tmCommon.Dispose();
                }

                if (m_PLCMMng != null)
                {
                    m_PLCMMng = null;
                }

                if (m_ArchiveHasher != null)
                {
                    m_ArchiveHasher = null;
                }

                logSecMan.Debug("Secure management disposed.");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reconnects only when no device is registered yet or the serial differs. Registering the
        /// same serial again changes nothing and does not reconnect.
        /// </summary>
        public void Registration(DevDescr a_device)
        {
            if (m_device != null)
            {
                if (!(m_device.Serial.Equals(a_device.Serial)))
                {
                    m_device = a_device;
                    logSecMan.Info("Device has been registered at Machine Manager: " + m_device.FullDescription);
                    m_bDeviceRegistered = true;
                    ShowMachineStatus(MachineStatus.Connecting);
                    m_srvMng.CreateAndConnect();
                }
            }
            else
            {
                m_device = a_device;
                logSecMan.Info("Device has been registered at Machine Manager: " + m_device.FullDescription);
                m_bDeviceRegistered = true;
                ShowMachineStatus(MachineStatus.Connecting);
                m_srvMng.CreateAndConnect();
            }
        }

        /// <summary>
        /// Does not send anything; it prepares m_CurrPLCMData for a later SendPLCMData. It throws
        /// SecManException when the one-time code is null, before any state except m_device is
        /// changed.
        /// </summary>
        public void AskServerPermition(ActionType dataType, string fileName, DevDescr a_dev)
        {
            m_device = a_dev;

            // Получаем запрос на Hash для запрашиваемого файла.
            byte[] Hash = m_PLCMMng.GetOneTimeCode(m_device);

            if (Hash != null)
            {
                // Заводим нового клиента для запроса.
                PLCMData data = new PLCMData(m_device.Serial, DateTime.Now, Hash, m_device.VerStr, dataType, fileName, null);
                // Clearing the cached archive makes SendArchive read the file again.
                m_GCodeArchive = null;
                GetGCodeArchive(data, fileName);
            }
            else throw new SecManException("AskServerPermition: one-time code is null");
        }

        /// <summary>
        /// Sends one roll call immediately, then enables the timer so tmData_Elapsed repeats it at
        /// the current interval.
        /// </summary>
        private void StartRollCall()
        {
            m_LastDataRequest = PLCMDataType.RollCallRespose;
            m_srvMng.SendData(Serializer.Serialize(GetClientState(DateTime.Now)), PLCMDataType.RollCallRespose);
            m_tmCommon.Enabled = true;
            logSecMan.Trace("Roll call timer started.");
        }

        /// <summary>
        /// Because EndInvoke follows BeginInvoke directly, the caller blocks until hashing
        /// finishes, so m_CurrPLCMData is set before this method returns. A null hash is logged but
        /// still stored.
        /// </summary>
        private void GetGCodeArchive(PLCMData data, string fileName)
        {
            dlgGetCode = new ArchiveLoader(GetArchive);
            AsyncCallback callBackGetGCode = new AsyncCallback(GetArchiveComplete);
            IAsyncResult c = dlgGetCode.BeginInvoke(fileName, callBackGetGCode, null);
            byte[] hash = dlgGetCode.EndInvoke(c);
            if (hash == null) logSecMan.Fatal("Archive hash is null");
            // This overwrites the one-time code passed to the PLCMData constructor, so
            // m_CurrPLCMData carries the archive hash, not the code from GetOneTimeCode.
            data.Hash = hash;
            m_CurrPLCMData = data;
        }


        /// <summary>
        /// Runs as the BeginInvoke completion callback and announces StartNewJob once hashing has
        /// finished.
        /// </summary>
        void GetArchiveComplete(IAsyncResult e)
        {
            if (e.IsCompleted)
            {
                ShowMachineStatus(MachineStatus.StartNewJob);
                logSecMan.Debug("Archive Is Ready");
            }
        }

        /// <summary>
        /// A missing file is only logged; hashing is still attempted, so ComputeArchiveHash decides
        /// what happens to that path.
        /// </summary>
        byte[] GetArchive(string a_strCadPath)
        {

            if (!File.Exists(a_strCadPath)) logSecMan.Fatal("Can't find file: " + a_strCadPath + ".\nEmptyfile will be created.");

            return m_ArchiveHasher.ComputeArchiveHash(a_strCadPath);
        }

        /// <summary>
        /// Stores DataResponse as the last request before sending, so an ErrorRequest reply resends
        /// the same m_CurrPLCMData.
        /// </summary>
        public void SendPLCMData()
        {
            if (!m_bConnected || m_CurrPLCMData == null)
            {
                logSecMan.Error("m_CurrPLCMData is null or server is not connected");
                return;
            }

            m_LastDataRequest = PLCMDataType.DataResponse;

            m_srvMng.SendData(Serializer.Serialize(m_CurrPLCMData), PLCMDataType.DataResponse);
        }

        /// <summary>
        /// Does nothing until a permission reply has set m_AccessPermission.
        /// </summary>
        private void SendArchive(string strArchivePath)
        {
            if (!m_AccessPermission) return;

            // В случае если еще не считали архив, то нужно считать его.
            if (m_GCodeArchive == null || !m_bGCodeArchiveLoaded)
            {
                // Сделаем потоко-безопасное чтение файла.
                try
                {
                    // Критическая секция.
                    lock (objGCodeArchive)
                    {
                        // Считывание архива.   
                        m_GCodeArchive = File.ReadAllBytes(strArchivePath);
                        // Set inside the lock, together with the buffer, so the cache is marked
                        // loaded only after a successful read.
                        m_bGCodeArchiveLoaded = true;
                    }
                }
                // Если не получается считать кидаем об этом предупреждение.
                catch (FileLoadException flex)
                {
                    // Only FileLoadException and FileNotFoundException are caught here; other I/O
                    // exceptions propagate to the caller. After a caught failure, the message is
                    // still built from whatever m_GCodeArchive holds.
                    logSecMan.Error(flex, "Error loading file.");
                }
                catch (FileNotFoundException fnfex)
                {
                    logSecMan.Error(fnfex, "File is not found.");
                }
            }

            // Инициализация объекта запроса.
            GcodeArchive currData = new GcodeArchive(
                            m_device.Serial,
                            m_SessionID,
                            m_GCodeArchive
                );

            // Отправка диагностическому модулю архива.
            m_LastDataRequest = PLCMDataType.ArchiveResponse;

            m_srvMng.SendData(Serializer.Serialize(currData), PLCMDataType.ArchiveResponse);

            logSecMan.Trace("Archive has been sent. File = " + Path.GetFileName(strArchivePath) + ".");
        }

        /// <summary>
        /// Skipped while disconnected, so timer ticks during reconnection send nothing.
        /// </summary>
        private void SendRollCall(DateTime transferTime)
        {
            if (!m_bConnected) return;

            m_LastDataRequest = PLCMDataType.RollCallRespose;

            m_srvMng.SendData(Serializer.Serialize(GetClientState(transferTime)), PLCMDataType.RollCallRespose);
        }

        /// <summary>
        /// Reports the line number last stored by getState together with the current session, so
        /// the server can match it against the permission it granted.
        /// </summary>
        private void SendJobComplete(string strFilePath)
        {
            JobCompleted currData = new JobCompleted(
                m_device.Serial,
                m_SessionID,
                m_CurrLine,
                DateTime.Now,
                strFilePath
                );

            logSecMan.Trace("Sending JobComplete Request. SessionID = " + m_SessionID + "; Time = " + DateTime.Now + "; File Path = " + strFilePath);

            m_LastDataRequest = PLCMDataType.JobCompleted;

            m_srvMng.SendData(Serializer.Serialize(currData), PLCMDataType.JobCompleted);
        }

        #endregion


        #region Events Handlers
        /// <summary>
        /// m_bConnected is refreshed from the manager on every event, before the switch, so the
        /// send guards see the current state. Statuses other than the three handled cases only
        /// update that flag.
        /// </summary>
        void SecMngr_OnConnectionStatusChanged(ConnectionStatus e)
        {
            m_bConnected = m_srvMng.Connected;

            switch (e)
            {
                case ConnectionStatus.DisconnectedByServer:
                    logSecMan.Debug("Connection was broken !!!");
                    ShowMachineStatus(MachineStatus.Disconnected);

                    if (m_tmCommon != null)
                        m_tmCommon.Enabled = false;

                    // Reconnects only for a registered device. OnClientStateResponse clears
                    // m_bDeviceRegistered when the server rejects the device, which stops this
                    // loop.
                    if (m_bDeviceRegistered) m_srvMng.CreateAndConnect();
                    else logSecMan.Debug("Device is not registered. Reconnection is canceled.");
                    break;

                case ConnectionStatus.Connecting:
                    // Connection was opened, but not accepted yet.
                    ShowMachineStatus(MachineStatus.Connecting);
                    break;

                case ConnectionStatus.Connected:
                    logSecMan.Debug("Connected to Server.");
                    ShowMachineStatus(MachineStatus.Connected);
                    StartRollCall();
                    break;
            }
        }

        /// <summary>
        /// Replies are dispatched by DataType to one handler each. A cast failure is logged, while
        /// other exceptions from the handlers propagate to the raiser of the event.
        /// </summary>
        void SrvMng_OnSrvCommandReady(object sender, EventArgs e)
        {
            try
            {
                ServerMessageEventArgs args = (ServerMessageEventArgs)e;

                logSecMan.Trace(args.DataType.ToString() + " command received from server.");

                switch (args.DataType)
                {
                    case PLCMDataType.ErrorRequest:
                        ResendLastRequest();
                        break;
                    case PLCMDataType.PermissionResponse:
                        OnPermissionGranted(args.Permission);
                        break;
                    case PLCMDataType.ArchiveConfirm:
                        OnArchiveConfirmed(args.ArchiveConfirm);
                        break;
                    case PLCMDataType.JobConfirm:
                        OnJobConfirmed(args.JobConfirm);
                        break;
                    case PLCMDataType.ClientStateResponse:
                        OnClientStateResponse(args.ClientState);
                        break;
                    default:
                        logSecMan.Warn("Unexpected server command: " + e.ToString());
                        break;
                }
            }
            catch (InvalidCastException ex)
            {
                logSecMan.Error("Invalid server command arguments. Source: " + ex.Source);
            }
        }

        /// <summary>
        /// On a grant, the encrypted code goes to the PLCM manager and sending is unlocked. The
        /// session is replaced only when a job completion report is required; otherwise the
        /// previous m_SessionID is kept.
        /// </summary>
        void OnPermissionGranted(SrvPermission permission)
        {
            if (permission == null)
            {
                logSecMan.Error("OnPermissionGranted: permission is null");
                return;
            }

            if (permission.AccessPermission)
            {
                m_PLCMMng.SendPermCode(permission.EncryptedCode);
                m_AccessPermission = true;

                if (permission.JobCompleteNeeded)
                {
                    m_JobFinish = false;
                    m_SessionID = permission.SessionID; // SessionID from DB
                    logSecMan.Trace("SessionID = " + m_SessionID.ToString() + "; Start job");
                }
                else
                {
                    logSecMan.Trace("Job complete is not needed.");
                }

                ShowMachineStatus(MachineStatus.PermissionGranted);

                if (permission.ArchiveNeeded)
                {
                    // The archive path comes from the hasher's ArchiveFile, which is taken to be
                    // the file produced by the earlier hashing.
                    SendArchive(m_ArchiveHasher.ArchiveFile.FullName);
                }
            }
            else
            {
                // A denial clears the session and locks SendArchive again.
                m_SessionID = 0;
                m_AccessPermission = false;
                logSecMan.Trace("SessionID = " + permission.SessionID.ToString() + "; PermissionNotGranted. Stop job");

                ShowMachineStatus(MachineStatus.PermissionNotGranted);
            }
        }

        /// <summary>
        /// Resends the archive only when both the serial and the session match and the server
        /// reports it missing. A session mismatch is ignored silently, while a serial mismatch is
        /// logged.
        /// </summary>
        void OnArchiveConfirmed(ArchiveConfirm permission)
        {
            if (permission == null)
            {
                logSecMan.Error("OnArchiveConfirmed: permission is null");
                return;
            }
            UInt32 currSerial = permission.Serial;
            if (currSerial.Equals(m_device.Serial))
            {
                Int64 sessionID = permission.SessionID;
                if (sessionID.Equals(m_SessionID))
                {
                    if (!permission.ArchiveReceived)
                    {
                        logSecMan.Debug("SessionID = " + m_SessionID + "; archive was not received. Sending again.");
                        SendArchive(m_ArchiveHasher.ArchiveFile.FullName);
                    }
                }
            }
            else logSecMan.Error("OnArchiveConfirmed: Not valid Serial: " + permission.Serial + ", expected Serial = " + m_device.Serial + ".");
        }

        /// <summary>
        /// A confirmed report clears the session and sets m_bJobCompleted, so the next timer tick
        /// goes back to roll calls. Otherwise the report is sent again at once.
        /// </summary>
        void OnJobConfirmed(JobConfirm confirm)
        {
            if (confirm == null)
            {
                logSecMan.Error("Job confirmed: param confirm is null");
                return;
            }

            UInt32 currSerial = confirm.Serial;

            if (currSerial.Equals(m_device.Serial))
            {
                Int64 sessionID = confirm.SessionID;
                if (sessionID.Equals(m_SessionID))
                {
                    if (confirm.StatusReceived)
                    {
                        m_bJobCompleted = true;
                        m_JobFinish = false;
                        m_SessionID = 0;
                    }
                    else
                    {
                        SendJobComplete(m_strCurFileLoaded);
                        logSecMan.Debug("SessionID = " + m_SessionID + "; job complete was not received. Sending again.");
                    }
                }
            }
            else logSecMan.Error("OnJobConfirmed: Not valid Serial: " + confirm.Serial + ", expected Serial = " + m_device.Serial + ".");
        }

        /// <summary>
        /// For the matching serial, the server's UpdFreq becomes the timer interval in
        /// milliseconds. For example, a value of 5000 makes roll calls every 5 s. Replies for
        /// another serial are ignored unless they carry a zero serial or uint.MaxValue, which both
        /// mean the device is unknown.
        /// </summary>
        void OnClientStateResponse(ClientStateResponse confirm)
        {
            if (confirm == null)
            {
                logSecMan.Error("Client state response: param confirm is null");
                return;
            }
            UInt32 currSerial = confirm.Serial;

            if (currSerial.Equals(m_device.Serial))
            {
                if (m_tmCommon.Interval != confirm.UpdFreq) m_tmCommon.Interval = confirm.UpdFreq;

                m_bDeviceRegistered = true;

                logSecMan.Trace("Device " + m_device.SerialStr + ": update frequency = " + confirm.UpdFreq);
            }
            else if (confirm.Serial == 0 || confirm.UpdFreq == uint.MaxValue)
            {
                // Cleared before Disconnect so that a later DisconnectedByServer event does not
                // start a reconnection.
                m_bDeviceRegistered = false;
                m_srvMng.Disconnect();
                logSecMan.Warn("Device " + m_device.SerialStr + " is not registered on server.");
                ShowMachineStatus(MachineStatus.DeviceNotRegistered);
            }
        }

        /// <summary>
        /// The value is copied to a local variable before the switch because each send method
        /// overwrites m_LastDataRequest. Only these four types can be resent; any other recorded
        /// type does nothing.
        /// </summary>
        private void ResendLastRequest()
        {
            if (!m_bConnected) return;

            logSecMan.Warn("Server returned an error. Resending last request: " + m_LastDataRequest.ToString() + ".");

            PLCMDataType lastRequest = m_LastDataRequest;
            switch (lastRequest)
            {
                case PLCMDataType.DataResponse:
                    SendPLCMData();
                    break;
                case PLCMDataType.ArchiveResponse:
                    SendArchive(m_ArchiveHasher.ArchiveFile.FullName);
                    break;
                case PLCMDataType.JobCompleted:
                    SendJobComplete(m_strCurFileLoaded);
                    break;
                case PLCMDataType.RollCallRespose:
                    SendRollCall(DateTime.Now);
                    break;
            }
        }

        #endregion

        protected void ShowMachineStatus(MachineStatus a_status)
        {
            if (OnMachineStatusChanged != null)
                OnMachineStatusChanged(a_status);
        }

        #region Timers Methods

        /// <summary>
        /// While a job has finished but its completion is unconfirmed, each tick resends the report
        /// instead of a roll call. A roll call uses the tick's SignalTime as its transfer time.
        /// </summary>
        void tmData_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!m_bJobCompleted && m_JobFinish)
            {
                SendJobComplete(m_strCurFileLoaded);
                return;
            }

            SendRollCall(e.SignalTime);
        }

        #endregion


        /// <summary>
        /// Snapshot of the device serial, session, current line and job state. It needs m_device to
        /// be set, so it relies on Registration having run first.
        /// </summary>
        private ClientState GetClientState(DateTime transferTime)
        {
            logSecMan.Trace("Client state: SessionID = " + m_SessionID + "; State = " + m_currstate);
            return new ClientState(m_device.Serial, m_SessionID, m_CurrLine, m_currstate, transferTime);
        }


        /// <summary>
        /// Maps integer codes to job states, for example 2 to Paused. Any value outside 0 to 3
        /// falls back to NoJob.
        /// </summary>
        public void getState(uint a_currLine, int a_state)
        {
            m_CurrLine = a_currLine;
            switch (a_state)
            {
                case 0: m_currstate = DevJobs.NoProgramLoaded; break;
                case 1: m_currstate = DevJobs.Ready; break;
                case 2: m_currstate = DevJobs.Paused; break;
                case 3: m_currstate = DevJobs.Working; break;
                default: m_currstate = DevJobs.NoJob; break; //Ошибка
            }

        }

        public void GcodeStopExecuting(string message)
        {
            // Returns early only when there is no permission and a finish is already pending.
            // Otherwise it records the file, marks the job finished and unconfirmed, and reports
            // it. Any exception is swallowed.
            if (!m_AccessPermission && m_JobFinish) return;

            try
            {
                m_strCurFileLoaded = message;
                m_JobFinish = true;
                m_bJobCompleted = false;

                SendJobComplete(m_strCurFileLoaded);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The returned code is discarded, and a null device is ignored.
        /// </summary>
        public void ForcedCodeRequest(DevDescr a_dev)
        {
            if (a_dev != null)
            {
                m_PLCMMng.GetOneTimeCode(a_dev);
            }
        }

        /// <summary>
        /// Unlike AskServerPermition, the one-time code itself is sent as the hash and is not
        /// checked for null. The message is sent immediately and m_LastDataRequest is not updated,
        /// so an ErrorRequest reply resends whatever was recorded earlier.
        /// </summary>
        public void SendMDIcommand(ActionType actionType, string mdiEntry, DevDescr a_dev)
        {
            m_device = a_dev;
            if (m_device == null)
            {
                logSecMan.Error("CANCEL MDI COMMAND EXECUTING!!!");
                return;
            }

            // Получаем запрос на Hash для запрашиваемого файла.
            byte[] Hash = m_PLCMMng.GetOneTimeCode(m_device);

            // Заводим нового клиента для запроса.
            PLCMData data = new PLCMData(m_device.Serial, DateTime.Now, Hash, m_device.VerStr, actionType, mdiEntry, null);

            logSecMan.Trace("Sending MDI command.");

            m_srvMng.SendData(Serializer.Serialize(data), PLCMDataType.DataResponse);
        }


    }
}
