// Stand-in for the machine's controller, which is not part of this project. On UDP
// 127.0.0.1:5002 it answers a code request with a fresh one-time code and takes the permission code.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace StandIns
{
    public class ControllerStandIn
    {
        public const int Port = 5002;
        private static readonly byte[] s_codeRequest = { 0, 0, 0, 1 };
        private static readonly byte[] s_permission = { 1, 0, 0, 0 };
        private UdpClient m_udp;

        /// <summary>Raised for each datagram that arrives.</summary>
        public event Action<byte[]> Received;

        public void Start()
        {
            m_udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_udp.Close();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    IPEndPoint l_from = null;
                    var l_message = m_udp.Receive(ref l_from);
                    if (Received != null) Received(l_message);
                    if (l_message.SequenceEqual(s_codeRequest))
                    {
                        var l_code = new byte[32];
                        using (var l_random = RandomNumberGenerator.Create())
                            l_random.GetBytes(l_code);
                        m_udp.Send(l_code, l_code.Length, l_from);
                        Console.WriteLine("controller: one-time code " + BitConverter.ToString(l_code));
                    }
                    else if (l_message.Length == 36 && l_message.Take(4).SequenceEqual(s_permission))
                        Console.WriteLine("controller: permission code " + BitConverter.ToString(l_message, 4));
                    else
                        Console.WriteLine("controller: unknown message of " + l_message.Length + " bytes");
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
