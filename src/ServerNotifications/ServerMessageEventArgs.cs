using System;
using System.Net.Sockets;
using PLCMServer.SharedData;

namespace ServerNotifications
{
    /// <summary>
    /// Carries one server message; DataType tags which of the payload properties was set. Nothing
    /// here ties the tag to the payload, so the sender must set both.
    /// </summary>
    internal class ServerMessageEventArgs : EventArgs
    {
        private PLCMDataType dataType;
        /// <summary>
        /// Payloads are stored as object and cast on read; a property whose payload was never set
        /// returns null.
        /// </summary>
        private object permission;

        public SrvPermission Permission
        {
            get { return (SrvPermission)this.permission; }
            set { this.permission = value; }
        }

        private object archiveConfirm;

        public ArchiveConfirm ArchiveConfirm
        {
            get { return (ArchiveConfirm)this.archiveConfirm; }
            set { this.archiveConfirm = value; }
        }

        private object jobConfirm;

        public JobConfirm JobConfirm
        {
            get { return (JobConfirm)this.jobConfirm; }
            set { this.jobConfirm = value; }
        }

        private object clientState;

        public ClientStateResponse ClientState
        {
            get { return (ClientStateResponse)this.clientState; }
            set { this.clientState = value; }
        }

        public PLCMDataType DataType
        {
            get { return this.dataType; }
            set { this.dataType = value; }
        }

        public ServerMessageEventArgs()
        {
        }
    }
}
