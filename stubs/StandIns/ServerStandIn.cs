// Stand-in for the secure-management server, which is not part of this project. It listens on
// 127.0.0.1, reads the library's parcels and computes each answer from what arrives.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using PLCMServer.SharedData;
using SecureManagement;

namespace StandIns
{
    public class ServerStandIn
    {
        private readonly TcpListener m_listener;
        private readonly uint[] m_serials;
        private readonly uint m_rollCallPeriod;
        private long m_lastSession;
        private TcpClient m_client;

        public event Action ClientLeft;

        public ServerStandIn(int a_port, uint[] a_serials, uint a_rollCallPeriod)
        {
            m_listener = new TcpListener(IPAddress.Loopback, a_port);
            m_serials = a_serials;
            m_rollCallPeriod = a_rollCallPeriod;
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
            if (m_client != null) m_client.Close();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var l_client = m_listener.AcceptTcpClient();
                    m_client = l_client;
                    new Thread(() => Serve(l_client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Serve(TcpClient a_client)
        {
            Console.WriteLine("server: client connected");
            var l_stream = a_client.GetStream();
            var l_parser = new Parser();
            l_parser.OnRawDataReady += (s, e) => Reply(l_stream, l_parser, e.RawDataType, e.RawData);
            try
            {
                byte[] l_length;
                while ((l_length = Read(l_stream, 4)) != null)
                {
                    var l_packet = Read(l_stream, BitConverter.ToInt32(l_length, 0));
                    if (l_packet == null) break;
                    l_parser.ParseReceivedData(l_packet);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            a_client.Close();
            Console.WriteLine("server: connection ended");
            if (ClientLeft != null) ClientLeft();
        }

        private static byte[] Read(Stream a_stream, int a_count)
        {
            var l_data = new byte[a_count];
            for (int l_read = 0, l_got; l_read < a_count; l_read += l_got)
            {
                l_got = a_stream.Read(l_data, l_read, a_count - l_read);
                if (l_got == 0) return null;
            }
            return l_data;
        }

        private void Reply(Stream a_stream, Parser a_parser, PLCMDataType a_type, object a_data)
        {
            Console.WriteLine("server <- " + a_type + (a_data == null ? " (unreadable)" : ""));
            var l_answer = Answer(a_data);
            var l_type = l_answer is SrvPermission ? PLCMDataType.PermissionResponse
                : l_answer is ArchiveConfirm ? PLCMDataType.ArchiveConfirm
                : l_answer is JobConfirm ? PLCMDataType.JobConfirm
                : l_answer is ClientStateResponse ? PLCMDataType.ClientStateResponse
                : PLCMDataType.ErrorRequest;
            var l_parcel = a_parser.CreateParcel(l_answer == null ? new byte[0] : Serializer.Serialize(l_answer), l_type);
            a_stream.Write(l_parcel, 0, l_parcel.Length);
            Console.WriteLine("server -> " + l_type);
        }

        /// <summary>The answer to one message; null, an ErrorRequest without payload.</summary>
        protected virtual object Answer(object a_data)
        {
            var l_state = a_data as ClientState;
            if (l_state != null)
                return m_serials.Contains(l_state.Serial)
                    ? new ClientStateResponse { Serial = l_state.Serial, UpdFreq = m_rollCallPeriod }
                    : new ClientStateResponse { Serial = 0, UpdFreq = uint.MaxValue };
            var l_request = a_data as PLCMData;
            if (l_request != null)
                return Permission(l_request);
            var l_archive = a_data as GcodeArchive;
            if (l_archive != null)
                return new ArchiveConfirm { Serial = l_archive.Serial, SessionID = l_archive.SessionID, ArchiveReceived = l_archive.Archive != null };
            var l_job = a_data as JobCompleted;
            if (l_job != null)
            {
                Console.WriteLine("server: session " + l_job.SessionID + " ended at line " + l_job.CurrLine);
                return new JobConfirm { Serial = l_job.Serial, SessionID = l_job.SessionID, StatusReceived = true };
            }
            return null;
        }

        private SrvPermission Permission(PLCMData a_request)
        {
            if (!m_serials.Contains(a_request.Serial) || a_request.Hash == null)
                return new SrvPermission { AccessPermission = false };

            byte[] l_code;
            using (var l_sha = SHA256.Create())
                l_code = l_sha.ComputeHash(BitConverter.GetBytes(a_request.Serial).Concat(a_request.Hash).ToArray());
            var l_program = a_request.Action == SecManager.ActionType.Program;
            return new SrvPermission
            {
                AccessPermission = true,
                EncryptedCode = l_code,
                SessionID = Interlocked.Increment(ref m_lastSession),
                ArchiveNeeded = l_program,
                JobCompleteNeeded = l_program,
            };
        }
    }
}
