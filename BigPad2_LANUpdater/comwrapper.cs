/*
 * Keeps one TCP connection to a host and port and moves bytes over the NetworkStream that the
 * connect methods share with the send and receive methods. connect blocks until the connection is
 * made, while shortconnect waits for it at most eight seconds. getData, putData and putString need
 * one of them to have succeeded first, because they throw SocketException while the stream is
 * null. disconnect closes the client and clears the stream, so later reads and writes throw until
 * the next connect.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;

namespace BigPad2_LANUpdater
{
    class comwrapper
    {
        public string ipaddr { get; set; }
        public int port { get; set; }
        public int timeout { get; set; }
        public int connectionTimeout { get; set; }

        private TcpClient tcpc = null;
        private NetworkStream ns = null;
        public comwrapper(string host, int port)
        {
            ipaddr = host;
            this.port = port;
            connectionTimeout = 10000;
        }

        public bool connect()
        {
            bool retvalue = true;
            try
            {
                // This constructor resolves the host and connects synchronously; a failure to
                // connect is caught below and reported as false rather than thrown.
                tcpc = new TcpClient(ipaddr, port);
                tcpc.NoDelay = true;
                tcpc.SendBufferSize = 512;
                ns = tcpc.GetStream();
                // Reads on this stream give up after 10000 ms; shortconnect sets 60000 instead.
                ns.ReadTimeout = 10000;
            }
            catch (SocketException)
            {
                retvalue = false;
            }
            return retvalue;
        }

        public bool shortconnect()
        {
            tcpc = new TcpClient();
            IAsyncResult ar = tcpc.BeginConnect(ipaddr, port, null, null);
            // The wait result is ignored; whether the connection was made is judged by Connected
            // just below.
            ar.AsyncWaitHandle.WaitOne(8000, true);
            try
            {
                if (!(tcpc.Connected))
                {
                    tcpc.Close();
                }
            }
            catch
            {
            }
            // The result depends on tcpc.Client still being non-null after the possible Close
            // above.
            if (tcpc.Client != null)
            {
                ns = tcpc.GetStream();
                ns.ReadTimeout = 60000;
                return true;
            }
            else
            {
                return false;
            }
        }
        public void disconnect()
        {
            if ((tcpc != null) && (tcpc.Client != null))
            {
                tcpc.Close();
            }
            ns = null;
        }
        /// <summary>
        /// Blocks for at least one Read, then keeps reading while more bytes are already waiting,
        /// so it returns one burst and not a framed message. maxsize is the chunk size, not a cap
        /// on the total: with 600 bytes queued and maxsize 256, it reads 256, 256 and 88 bytes.
        /// </summary>
        public string getData(int maxsize = 256)
        {
            string ret = "";
            if (ns != null)
            {
                byte[] response = new byte[maxsize];
                MemoryStream ms = new MemoryStream();
                do
                {
                    int bytes = ns.Read(response, 0, response.Length);
                    // A zero-byte read means the peer closed the connection, and that is reported
                    // as SocketException.
                    if (bytes == 0)
                    {
                        throw new SocketException();
                    }
                    ms.Write(response, 0, bytes);
                } while (ns.DataAvailable);
                UTF8Encoding u8 = new UTF8Encoding();
                ret = u8.GetString(ms.ToArray());
                ms.Close();
            }
            else
            {
                throw new SocketException();
            }
            return ret;
        }
        public void putData(byte[] data)
        {
            if (ns != null)
            {
                ns.Write(data, 0, data.Length);
            }
            else
            {
                throw new SocketException();
            }
        }
        public void putString(string str)
        {
            // ASCII encoding turns any character above 127 into '?'.
            byte[] cmdByte = Encoding.ASCII.GetBytes(str);
            putData(cmdByte);
        }
    }
}
