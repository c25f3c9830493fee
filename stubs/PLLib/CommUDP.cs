// Stand-in for the UDP channel of the PLLib library, which is not part of this project:
// plain UDP to the machine's controller.
using System.Net;
using System.Net.Sockets;

namespace PLLib.Communication
{
    public class CommUDP
    {
        private UdpClient m_client;

        public bool connected
        {
            get { return m_client != null; }
        }

        public bool open(string a_host, int a_port)
        {
            try
            {
                m_client = new UdpClient();
                m_client.Client.ReceiveTimeout = 2000;
                m_client.Connect(a_host, a_port);
                return true;
            }
            catch (SocketException)
            {
                close();
                return false;
            }
        }

        public void send(byte[] a_data)
        {
            m_client.Send(a_data, a_data.Length);
        }

        /// <summary>Returns the controller's reply, or null when none comes in time.</summary>
        public byte[] send_and_read(byte[] a_data)
        {
            try
            {
                send(a_data);
                IPEndPoint l_from = null;
                return m_client.Receive(ref l_from);
            }
            catch (SocketException)
            {
                return null;
            }
        }

        public void close()
        {
            m_client.Close();
            m_client = null;
        }
    }
}
