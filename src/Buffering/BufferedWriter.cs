using System.IO;

namespace Buffering
{
    /// <summary>
    /// Receive state of one socket: the bytes of the last read, and the message put together from
    /// them, whose length is MessageLength once its 4-byte prefix is read (IsReady).
    /// </summary>
    internal class BufferedWriter
    {
        public object Context { get; set; }
        public byte[] Buffer { get; private set; }
        public MemoryStream Stream { get; private set; }
        public bool IsReady { get; set; }
        public int MessageLength { get; set; }

        public BufferedWriter()
        {
            Buffer = new byte[8192];
            Stream = new MemoryStream();
        }
    }
}
