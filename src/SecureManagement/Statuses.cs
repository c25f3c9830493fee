/*
 * Status values the secure-management code reports: ConnectionStatus for the server link, and
 * MachineStatus for the machine-level events that MachineStatusChanged handlers receive.
 */
namespace SecureManagement
{
    public enum ConnectionStatus
    {
        Connecting,
        Connected,
        DisconnectedByServer,
    }

    public enum MachineStatus
    {
        Connecting,
        Connected,
        Disconnected,
        StartNewJob,
        PermissionGranted,
        PermissionNotGranted,
        DeviceNotRegistered,
    }

    public delegate void MachineStatusChanged(MachineStatus a_status);

    public partial class SrvSecureMng
    {
        public delegate void delConnStatusChanged(ConnectionStatus a_status);
    }
}
