/*
 * Fetches a 32-byte code from an IP device over UDP port 5002 and sends a 32-byte code back to it,
 * opening the UDP channel for each exchange and closing it afterwards. GetOneTimeCode stores the
 * device it contacted in a field, and SendPermCode reads that field, so GetOneTimeCode must run
 * first on the same instance. Both exchanges and Disconnect take the same lock object. Failures to
 * open are logged as errors, while exceptions are logged as fatal and rethrown.
 */
using System;
using PLLib.Communication;
using PLLib.Devices;
using NLog;
using System.Runtime.Serialization.Formatters.Binary;
using Ionic.Zip;
using PLCMServer.SharedData;


namespace SecureManagement
{
    public class PLCMSecureMng
    {
        public static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Lock object guarding commudp and device across the exchange methods and Disconnect.
        /// </summary>
        private Object cs = new Object();
        private byte[] getOneTimeCodeCmdBytes = new byte[] { 00,00,00,01 };
        /// <summary>
        /// Prefix placed before the 32-byte code in SendPermCode.
        /// </summary>
        private byte[] sendPermCodeCmdBytes = new byte[] { 01,00,00,00 };
        /// <summary>
        /// Set by GetOneTimeCode and reused by SendPermCode as the destination.
        /// </summary>
        PLLib.Devices.IPDevDescr device = null;
        PLLib.Communication.CommUDP commudp =  new PLLib.Communication.CommUDP();
        public byte[] GetOneTimeCode(PLLib.Devices.DevDescr a_dev)
        {
            byte[] onetimecode = null;
            try 
            {
            
                lock (cs)
                {
                    // A descriptor of another type leaves device null, so the next line throws,
                    // and the catch logs and rethrows that exception.
                    device = a_dev as PLLib.Devices.IPDevDescr;

                    if (commudp.open(device.Address.ToString(), 5002))
                    {
                        onetimecode = commudp.send_and_read(getOneTimeCodeCmdBytes);//UDP
                        if (onetimecode != null)
                        {
                            // Only a reply of exactly 32 bytes is accepted. A missing reply or any
                            // other length returns null.
                            if (onetimecode.Length == 32)
                            {
                                return onetimecode;
                            }
                            return null;
                        }
                    }
                    else
                    {
                        logger.Error("Unable to open port: " + a_dev.FullDescription);
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                logger.Fatal(e.ToString());
                throw e;
            }
            finally
            {

                // Runs after every return and every exception, so the channel is closed whether or
                // not a code came back.
                Disconnect();
            }

            
        }

        public void SendPermCode(byte[] encryptedCode)
        {
            
            byte[] sndStreamBuf;
            // Null or wrong-length input is logged and dropped before the network is touched, and
            // nothing is thrown.
            if ((encryptedCode == null) || (encryptedCode.Length != 32))
            {
                logger.Error("oneTimeCode.Length: " + (encryptedCode != null ? encryptedCode.Length.ToString() : "null"));
                return;
            }
            try
            {
                lock (cs)
                {
                    if (commudp.open(device.Address.ToString(), 5002))
                    {
                        // Layout: the 4 prefix bytes go at offsets 0–3 and the 32 code bytes at
                        // offsets 4–35, for 36 bytes in total.
                        sndStreamBuf = new byte[36];
                        Array.Copy(sendPermCodeCmdBytes, sndStreamBuf, sendPermCodeCmdBytes.Length);
                        Array.Copy(encryptedCode, 0, sndStreamBuf, sendPermCodeCmdBytes.Length, 32);
                        commudp.send(sndStreamBuf);
                    }
                    else
                    {
                        logger.Error("Unable to open port: " + device.FullDescription);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Fatal(e.ToString());
                throw e;
            }
            finally
            {

                Disconnect();
            }
        }

        public void Disconnect() 
        {
            lock (cs)
            {
                // Closes only an open channel, so calling Disconnect again, or before any open,
                // does nothing.
                if (commudp.connected) commudp.close();
            }
        }
    }

    public class SecManException : Exception
    {
        public SecManException() : base() { }
        public SecManException(string message) : base(message) { }
        public SecManException(string message, Exception inner) : base(message, inner) { }
    }
}
