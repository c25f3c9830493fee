// Stand-in for the device descriptions of the PLLib library, which is not part of this project.
using System.Net;

namespace PLLib.Devices
{
    public class DevDescr
    {
        public DevDescr(uint a_serial, string a_verStr)
        {
            Serial = a_serial;
            VerStr = a_verStr;
        }

        public uint Serial { get; private set; }

        public string SerialStr
        {
            get { return Serial.ToString(); }
        }

        public string VerStr { get; private set; }

        public string FullDescription
        {
            get { return "Serial " + SerialStr + ", version " + VerStr; }
        }
    }

    public class IPDevDescr : DevDescr
    {
        public IPDevDescr(uint a_serial, string a_verStr, IPAddress a_address) : base(a_serial, a_verStr)
        {
            Address = a_address;
        }

        public IPAddress Address { get; private set; }
    }
}
