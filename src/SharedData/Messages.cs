/*
 * Serializable messages exchanged with the server. The client sends PLCMData, ClientState,
 * GcodeArchive and JobCompleted, and the server answers with SrvPermission, ArchiveConfirm,
 * JobConfirm or ClientStateResponse, all passed through Serializer.Serialize. Request types take
 * their values only through constructors. Answer types have public setters, which is what lets the
 * tests' Replace hooks alter an answer before it goes out. SessionID links a granted SrvPermission
 * to the GcodeArchive and JobCompleted of the same job.
 */
using System;
using SecureManagement;

namespace PLCMServer.SharedData
{
    /// <summary>A request for permission to run a program or an MDI command.</summary>
    [Serializable]
    public class PLCMData
    {
        public PLCMData(uint a_serial, DateTime a_time, byte[] a_hash, string a_version, SecManager.ActionType a_action, string a_entry, object a_extra)
        {
            Serial = a_serial;
            Time = a_time;
            Hash = a_hash;
            Version = a_version;
            Action = a_action;
            Entry = a_entry;
            Extra = a_extra;
        }

        public uint Serial { get; private set; }
        public DateTime Time { get; private set; }
        public byte[] Hash { get; set; }
        public string Version { get; private set; }
        public SecManager.ActionType Action { get; private set; }
        /// <summary>The program's file name, or the MDI command's text.</summary>
        public string Entry { get; private set; }
        public object Extra { get; private set; }
    }

    /// <summary>The machine's state, sent in each roll call.</summary>
    [Serializable]
    public class ClientState
    {
        /// <summary>
        /// Built for each roll call from what getState last reported: getState(5, 3) gives CurrLine
        /// 5 and State Working.
        /// </summary>
        public ClientState(uint a_serial, long a_sessionID, uint a_currLine, DevJobs a_state, DateTime a_transferTime)
        {
            Serial = a_serial;
            SessionID = a_sessionID;
            CurrLine = a_currLine;
            State = a_state;
            TransferTime = a_transferTime;
        }

        public uint Serial { get; private set; }
        public long SessionID { get; private set; }
        public uint CurrLine { get; private set; }
        public DevJobs State { get; private set; }
        public DateTime TransferTime { get; private set; }
    }

    [Serializable]
    public class GcodeArchive
    {
        /// <summary>
        /// Archive holds the zip bytes that were hashed for the request, and SessionID comes from
        /// the SrvPermission that granted the program.
        /// </summary>
        public GcodeArchive(uint a_serial, long a_sessionID, byte[] a_archive)
        {
            Serial = a_serial;
            SessionID = a_sessionID;
            Archive = a_archive;
        }

        public uint Serial { get; private set; }
        public long SessionID { get; private set; }
        public byte[] Archive { get; private set; }
    }

    [Serializable]
    public class JobCompleted
    {
        /// <summary>
        /// The tests expect this to be sent again until a JobConfirm arrives with the same
        /// SessionID and StatusReceived set to true.
        /// </summary>
        public JobCompleted(uint a_serial, long a_sessionID, uint a_currLine, DateTime a_time, string a_filePath)
        {
            Serial = a_serial;
            SessionID = a_sessionID;
            CurrLine = a_currLine;
            Time = a_time;
            FilePath = a_filePath;
        }

        public uint Serial { get; private set; }
        public long SessionID { get; private set; }
        public uint CurrLine { get; private set; }
        public DateTime Time { get; private set; }
        public string FilePath { get; private set; }
    }

    /// <summary>The server's answer to a PLCMData request.</summary>
    [Serializable]
    public class SrvPermission
    {
        public bool AccessPermission { get; set; }
        /// <summary>
        /// Forwarded to the controller after the four bytes 1,0,0,0, so a 32-byte code makes a
        /// 36-byte datagram.
        /// </summary>
        public byte[] EncryptedCode { get; set; }
        public bool JobCompleteNeeded { get; set; }
        public long SessionID { get; set; }
        public bool ArchiveNeeded { get; set; }
    }

    [Serializable]
    public class ArchiveConfirm
    {
        public uint Serial { get; set; }
        public long SessionID { get; set; }
        /// <summary>
        /// False makes the client send the archive again.
        /// </summary>
        public bool ArchiveReceived { get; set; }
    }

    [Serializable]
    public class JobConfirm
    {
        public uint Serial { get; set; }
        public long SessionID { get; set; }
        public bool StatusReceived { get; set; }
    }

    [Serializable]
    public class ClientStateResponse
    {
        public uint Serial { get; set; }
        /// <summary>The roll-call period in ms.</summary>
        public uint UpdFreq { get; set; }
    }
}
