// Stand-in for the display on the LAN: a plain replacement that lets the updater's search, its
// queries and its update run on one machine. It is not the display. It listens on 127.0.0.1 at
// the port on its command line (default 10008) and on UDP port 5006, speaks the protocol that
// Updater, PNCommunicateLAN and PNSeriesMonitorSearch use, keeps the parts it receives in memory
// and prints what it receives. It takes the parts' commands from the updater's FirmInfo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BigPad2_LANUpdater;

namespace DisplayStandIn
{
    public static class Display
    {
        /// <summary>
        /// The blocks last stored for each part, by address, under the part's Command.
        /// </summary>
        public static readonly Dictionary<string, SortedDictionary<long, byte[]>> Parts = new Dictionary<string, SortedDictionary<long, byte[]>>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 10008;
            Start(port);
            Console.WriteLine("display stand-in: TCP 127.0.0.1:{0}, search on UDP 127.0.0.1:5006", port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering on background threads and returns.
        /// </summary>
        public static void Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5006));
            Background(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Background(() => Serve(client));
                }
            });
            Background(() =>
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] request = udp.Receive(ref from);
                    Console.WriteLine("search from {0} : {1}", from, BitConverter.ToString(request));
                    // The search request 01 87 00 00 gets the control port, big-endian.
                    if (request.SequenceEqual(new byte[] { 0x01, 0x87, 0x00, 0x00 }))
                    {
                        udp.Send(new byte[] { (byte)(port >> 8), (byte)port }, 2, from);
                    }
                }
            });
        }

        private static void Background(ThreadStart body)
        {
            Thread thread = new Thread(body);
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream ns = client.GetStream();
                try
                {
                    Send(ns, "Login:");
                    ReadLine(ns);
                    Send(ns, "Password:");
                    ReadLine(ns);
                    Send(ns, "OK\r\n");
                    string line;
                    while ((line = ReadLine(ns)) != null)
                    {
                        Console.WriteLine("received : " + line);
                        OneFirmData firm = FirmInfo.FirmData.FirstOrDefault(f => f.Command == line);
                        if (firm != null)
                        {
                            Send(ns, "OK\r\n");
                            Receive(ns, firm);
                        }
                        else if (line.EndsWith("????"))
                        {
                            Send(ns, Query(line) + " 000\r\n");
                        }
                        else
                        {
                            Send(ns, "ERR\r\n");
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// A version is the 4-hex-digit sum of the bytes last stored for that part.
        /// </summary>
        private static string Query(string command)
        {
            if (command == "INF1????")
            {
                return "STANDIN-80";
            }
            if (command == "SRNO????")
            {
                return "SN0000001";
            }
            OneFirmData firm = FirmInfo.FirmData.FirstOrDefault(f => f.GetVerCommand == command);
            lock (Parts)
            {
                if (firm == null || (firm.ManifestName == "Package" && !Parts.ContainsKey(firm.Command)))
                {
                    return "ERR";
                }
                int sum = 0;
                if (Parts.ContainsKey(firm.Command))
                {
                    sum = Parts[firm.Command].Values.Sum(block => block.Sum(b => b));
                }
                return (sum & 0xFFFF).ToString("X4");
            }
        }

        /// <summary>
        /// Blocks of 2-byte length, 4-byte address, data and byte sum, until FFFF FFFFFFFF.
        /// </summary>
        private static void Receive(NetworkStream ns, OneFirmData firm)
        {
            SortedDictionary<long, byte[]> blocks = new SortedDictionary<long, byte[]>();
            while (true)
            {
                byte[] head = ReadBytes(ns, 6);
                int length = head[0] | head[1] << 8;
                long addr = BitConverter.ToUInt32(head, 2);
                if (length == 0xFFFF && addr == 0xFFFFFFFF)
                {
                    break;
                }
                byte[] data = ReadBytes(ns, length + 1);
                byte sum = 0;
                for (int i = 0; i < length; i++)
                {
                    sum += data[i];
                }
                if (sum != data[length])
                {
                    Console.WriteLine("{0} : block at 0x{1:X8}, sum mismatch", firm.FirmName, addr);
                    Send(ns, "ERR\r\n");
                    continue;
                }
                Console.WriteLine("{0} : block at 0x{1:X8}, {2} bytes", firm.FirmName, addr, length);
                blocks[addr] = data.Take(length).ToArray();
                Send(ns, "OK\r\n");
            }
            lock (Parts)
            {
                Parts[firm.Command] = blocks;
            }
            Console.WriteLine("{0} : stored {1} blocks, {2} bytes, version {3}", firm.FirmName, blocks.Count,
                blocks.Values.Sum(block => block.Length), Query(firm.GetVerCommand));
            Send(ns, "OK\r\n");
        }

        private static void Send(NetworkStream ns, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            ns.Write(data, 0, data.Length);
        }

        /// <summary>
        /// One line without its CR LF; null when the peer has closed.
        /// </summary>
        private static string ReadLine(NetworkStream ns)
        {
            StringBuilder line = new StringBuilder();
            int c;
            while ((c = ns.ReadByte()) != '\n')
            {
                if (c < 0)
                {
                    return null;
                }
                line.Append((char)c);
            }
            return line.ToString().TrimEnd('\r');
        }

        private static byte[] ReadBytes(NetworkStream ns, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = ns.Read(data, read, count - read);
                if (n == 0)
                {
                    throw new IOException("closed");
                }
            }
            return data;
        }
    }
}
