/*
 * Byte-sized tags that name each parcel's payload kind, plus DevJobs, the job state carried in
 * ClientState.
 */
namespace PLCMServer.SharedData
{
    public enum PLCMDataType : byte
    {
        NoData,
        ErrorRequest,
        PermissionResponse,
        ArchiveConfirm,
        JobConfirm,
        ClientStateResponse,
        RollCallRespose,
        DataResponse,
        ArchiveResponse,
        JobCompleted,
    }

    public enum DevJobs
    {
        NoJob,
        NoProgramLoaded,
        Ready,
        Paused,
        Working,
    }
}
