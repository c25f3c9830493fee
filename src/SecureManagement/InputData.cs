using System;

using PLCMServer.SharedData;

namespace SecureManagement
{
#if OBFUSCATED
    [Preserve(AllMembers=false)]
#endif
    public class InputData : EventArgs
    {
        public object RawData { get; set; }

        public PLCMDataType RawDataType { get; set; }
    }
}
