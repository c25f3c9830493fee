/*
 * Carries one server message as event data: a DataType value plus four separately settable
 * payloads (permission, archive confirmation, job confirmation, client state). Every property is a
 * plain get/set with no checks, so nothing in the class ties DataType to which payload is filled
 * in.
 */
using System;
using System.Net.Sockets;
using PLCMServer.SharedData;

namespace ServerNotifications
{
    internal class ServerMessageEventArgs : EventArgs
    {
        private PLCMDataType dataType;
        /// <summary>
        /// A property whose payload was never set returns null.
        /// </summary>
        private SrvPermission permission;

        public SrvPermission Permission
        {
            get { return this.permission; }
            set { this.permission = value; }
        }

        private ArchiveConfirm archiveConfirm;

        public ArchiveConfirm ArchiveConfirm
        {
            get { return this.archiveConfirm; }
            set { this.archiveConfirm = value; }
        }

        private JobConfirm jobConfirm;

        public JobConfirm JobConfirm
        {
            get { return this.jobConfirm; }
            set { this.jobConfirm = value; }
        }

        private ClientStateResponse clientState;

        public ClientStateResponse ClientState
        {
            get { return this.clientState; }
            set { this.clientState = value; }
        }

        /// <summary>
        /// Setting DataType does not validate, clear or change any payload field.
        /// </summary>
        public PLCMDataType DataType
        {
            get { return this.dataType; }
            set { this.dataType = value; }
        }

        /// <summary>
        /// Leaves every field at its default value; values are assigned through the setters after
        /// construction.
        /// </summary>
        public ServerMessageEventArgs()
        {
        }
    }
}
