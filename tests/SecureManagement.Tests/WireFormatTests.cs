using System;
using System.Linq;
using PLCMServer.SharedData;
using SecureManagement;
using Xunit;

namespace SecureManagement.Tests
{
    public class WireFormatTests
    {
        private static InputData Parse(byte[] a_packet)
        {
            InputData l_result = null;
            var l_parser = new Parser();
            l_parser.OnRawDataReady += (s, e) => l_result = e;
            l_parser.ParseReceivedData(a_packet);
            return l_result;
        }

        [Fact]
        public void ParcelIsReadBackAsTheSameObject()
        {
            var l_payload = Serializer.Serialize(new ClientStateResponse { Serial = 7, UpdFreq = 250 });
            var l_parcel = new Parser().CreateParcel(l_payload, PLCMDataType.ClientStateResponse);

            Assert.Equal((uint)l_payload.Length + 1, BitConverter.ToUInt32(l_parcel, 0));
            var l_data = Parse(l_parcel.Skip(4).ToArray());

            Assert.Equal(PLCMDataType.ClientStateResponse, l_data.RawDataType);
            var l_response = Assert.IsType<ClientStateResponse>(l_data.RawData);
            Assert.Equal(7u, l_response.Serial);
            Assert.Equal(250u, l_response.UpdFreq);
        }

        [Fact]
        public void NoDataAndUnreadablePayloadsCarryNoObject()
        {
            var l_noData = Parse(new byte[] { (byte)PLCMDataType.NoData, 255 });
            Assert.Equal(PLCMDataType.NoData, l_noData.RawDataType);
            Assert.Null(l_noData.RawData);

            Assert.Null(Parse(new byte[] { (byte)PLCMDataType.NoData, 1 }));

            var l_garbage = Parse(new byte[] { (byte)PLCMDataType.JobConfirm, 1, 2, 3 });
            Assert.Equal(PLCMDataType.JobConfirm, l_garbage.RawDataType);
            Assert.Null(l_garbage.RawData);

            // Only the library's own types are read out of a payload.
            Assert.Null(Parse(new[] { (byte)PLCMDataType.JobConfirm }.Concat(Serializer.Serialize(new System.Collections.ArrayList { 1 })).ToArray()).RawData);
        }
    }
}
