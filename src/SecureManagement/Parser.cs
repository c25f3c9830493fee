using System;
using System.Runtime.Serialization;

using PLCMServer.SharedData;

namespace SecureManagement
{
#if OBFUSCATED
    [Preserve(AllMembers=false)]
#endif
    public class Parser
    {
        public event EventHandler<InputData> OnRawDataReady;

        public void ParseReceivedData (byte[] a_packet)
        {
            var l_packetType = GetDataType(a_packet);
            if(l_packetType == PLCMDataType.NoData)
            {
                ParseNoData(a_packet);
            }
            else
            {
                ParseData(a_packet, l_packetType);
            }
        }

        private void ParseData(byte[] a_packet, PLCMDataType l_packetType)
        {
            try
            {
                var l_buffer = new byte[a_packet.Length - 1];

                Array.Copy(a_packet, 1, l_buffer, 0, l_buffer.Length);

                object l_data = Serializer.Deserialize(l_buffer);
                var l_inputData = new InputData();

                l_inputData.RawData = l_data;
                l_inputData.RawDataType = l_packetType;

                OnDataReady(l_inputData);
            }
            catch(SerializationException)
            {
                return;
            }
        }

        private void ParseNoData(byte[] a_packet)
        {
            InputData l_data;
            if(a_packet.Length == 2 && a_packet[1] == 255)
            {
                l_data = new InputData();

                l_data.RawData = null;
                l_data.RawDataType = PLCMDataType.NoData;

                OnDataReady(l_data);
            }
        }

        private PLCMDataType GetDataType(byte[] a_packet)
        {
            return (PLCMDataType)a_packet[0];
        }

        public byte[] CreateParcel(byte[] a_data, PLCMDataType a_typeOfParcel)
        {
            var charTypeOfParcel = new byte[] {(byte)a_typeOfParcel};

            var l_dataLength = BitConverter.GetBytes(Convert.ToUInt32(a_data.Length + 1));

            var l_parcel = new byte[sizeof(uint) + 1 + a_data.Length];

            Array.Copy(l_dataLength, l_parcel, sizeof (uint));
            Array.Copy(charTypeOfParcel, 0, l_parcel, 4, 1);
            Array.Copy(a_data, 0, l_parcel, 5, a_data.Length);

            return l_parcel;
        }

        protected virtual void OnDataReady(InputData e)
        {
            var tempEvent = OnRawDataReady;

            if (tempEvent != null)
            {
                tempEvent(this, e);
            }
        }
    }
}
