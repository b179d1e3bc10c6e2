/*
 * Finds displays on the local network and queries them. PNSeriesMonitorSearch sends one UDP
 * request and collects the senders of the replies. searchmonitors builds a table of the 254 hosts
 * that share the first three bytes of the local IPv4 address and fills in MAC addresses by ARP,
 * using one thread per host. PNCommunicateLAN talks to one display over TCP: set ipaddr, port,
 * username and password first, and each query then connects, logs in, sends one command and
 * closes. The remaining classes carry results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace BigPad2_LANUpdater {

    public class monitorInfo {
        private string _ipaddr;
        private string _monitorname;
        private string _serialnumber;
        private string _fwversion;
        private string _integrated;

        public string ipaddr {
            get { return _ipaddr; }
            set { _ipaddr = value; }
        }

        public string monitorname {
            get { return _monitorname; }
            set { _monitorname = value; }
        }

        public string serialnumber {
            get { return _serialnumber; }
            set { _serialnumber = value; }
        }

        public string fwversion {
            get { return _fwversion; }
            set { _fwversion = value; }
        }

        public string integrated {
            get { return _integrated; }
            set { _integrated = value; }
        }

        /// <summary>
        /// The package argument is stored as integrated and comes before fwversion, so callers must
        /// keep this order.
        /// </summary>
        public monitorInfo(string ipaddr, string monitorname, string serialnumber, string package, string fwversion) {
            this._ipaddr = ipaddr;
            this._monitorname = monitorname;
            this._serialnumber = serialnumber;
            this._integrated = package;
            this._fwversion = fwversion;
        }
    }

    public class ip_mac_pair {
        private string _ipaddr;
        private string _macaddr;

        public string ipaddr {
            get { return _ipaddr; }
            set { _ipaddr = value; }
        }

        public string macaddr {
            get { return _macaddr; }
            set { _macaddr = value; }
        }

        public ip_mac_pair(string ip, string mac) {
            this._ipaddr = ip;
            this._macaddr = mac;
        }
    }

    /// <summary>
    /// Keeps settings only and no open connection. The constructor's empty address and port 0 are
    /// both rejected by login, so a query made before they are set returns an empty string.
    /// </summary>
    internal class PNCommunicateLAN {
        private string _username = null;
        private string _password = null;
        private string _ipaddr = null;
        private int _port = 0;

        public string ipaddr {
            get { return _ipaddr; }
            set { _ipaddr = value; }
        }

        public int port {
            get { return _port; }
            set { _port = value; }
        }

        public string username {
            get { return _username; }
            set { _username = value; }
        }

        public string password {
            get { return _password; }
            set { _password = value; }
        }

        public PNCommunicateLAN() {
            _ipaddr = "";
            _port = 0;
            _username = "";
            _password = "";
        }

        public string getSerialNumber() {
            return sendCommand("SRNO????");
        }

        public string getMonitorname() {
            return sendCommand("INF1????");
        }

        /// <summary>
        /// Runs one whole exchange on a new TcpClient. Any exception, whether a refused connection,
        /// a wrong prompt or a read timeout, is swallowed and leaves ret empty, so callers cannot
        /// tell a failure from an empty reply.
        /// </summary>
        private string sendCommand(string cmd) {
            string ret = "";

            try {
                // The using block closes the client also when login or sendcommand throws.
                using (TcpClient cln = new TcpClient()) {
                    login(cln);
                    ret = sendcommand(cln, cmd);
                    logout(cln);
                }
            }
            catch {
                // nop
            }
            return ret;
        }

        public string getPackageVersion() {
            string ret = sendCommand("PKGV????");
            // Compares the first three characters, so a reply of ERR plus CRLF becomes empty. The
            // other getters pass error replies through unchanged.
            if (String.Compare(ret, 0, "ERR", 0, 3) == 0) {
                ret = "";
            }
            return ret;
        }

        public string getFirmwareVersion() {
            return sendCommand("FMVR????");
        }

        /// <summary>
        /// Each step does one Read and needs its text to contain Login:, then Password:, then OK.
        /// Each answer is sent as ASCII with CRLF, and a missing word throws.
        /// </summary>
        private void login(TcpClient client) {
            if (_ipaddr.Equals("")) {
                throw new Exception("no IP address");
            }
            if (_port == 0) {
                throw new Exception("Invalid port number");
            }
            // Turning off Nagle's algorithm sends the short credential and command lines at once.
            client.NoDelay = true;
            client.Connect(_ipaddr, _port);
            NetworkStream ns = client.GetStream();
            byte[] buf = new byte[1024];
            ns.Read(buf, 0, buf.Length);
            string tmpstr = Encoding.GetEncoding("ASCII").GetString(buf);
            byte[] data;
            if (tmpstr.Contains("Login:")) {
                data = Encoding.GetEncoding("ASCII").GetBytes(username + "\r\n");
                ns.Write(data, 0, data.Length);
            }
            else {
                throw new Exception("bad response");
            }
            ns.Read(buf, 0, buf.Length);
            tmpstr = Encoding.GetEncoding("ASCII").GetString(buf);
            if (tmpstr.Contains("Password:")) {
                data = Encoding.GetEncoding("ASCII").GetBytes(password + "\r\n");
                ns.Write(data, 0, data.Length);
            }
            else {
                throw new Exception("bad responce");
            }
            ns.Read(buf, 0, buf.Length);
            tmpstr = Encoding.GetEncoding("ASCII").GetString(buf);
            if (tmpstr.Contains("OK")) {
                // nop
            }
            else {
                throw new Exception("bad response");
            }
        }

        private void logout(TcpClient client) {
            client.Close();
        }

        /// <summary>
        /// Reads the reply until it ends with CRLF, however late or split it arrives; a reply that
        /// does not end within 10 s throws.
        /// </summary>
        private string sendcommand(TcpClient client, string command) {
            string commandResult = "";
            NetworkStream ns = client.GetStream();

            byte[] buf = new byte[1024];
            // Discards any bytes already waiting so they are not taken as the start of this
            // command's reply.
            while (ns.DataAvailable == true) {
                ns.Read(buf, 0, buf.Length);
            }

            byte[] data = Encoding.GetEncoding("ASCII").GetBytes(command + "\r\n");
            ns.Write(data, 0, data.Length);
            Thread.Sleep(100);
            // The timeout applies to each Read separately. A timed-out Read throws IOException,
            // which sendCommand catches.
            ns.ReadTimeout = 10000;
            int len;
            // Also stops when Read returns 0 because the display closed the connection; the
            // partial text is then still returned.
            do {
                data = new byte[1024];
                len = ns.Read(data, 0, data.Length);
                // Only the bytes read are decoded.
                commandResult = commandResult + Encoding.GetEncoding("ASCII").GetString(data, 0, len);
            } while (len > 0 && !commandResult.EndsWith("\r\n"));
            // Removes each group of a space, three digits and CRLF, so ABC 123 with CRLF becomes
            // ABC. A reply without such a code keeps its CRLF.
            commandResult = System.Text.RegularExpressions.Regex.Replace(commandResult, " \\d\\d\\d\\r\\n", "");

            return commandResult;
        }

        /// <summary>
        /// Overwrites port and ipaddr, then logs in and out once. Nothing catches here, so a failed
        /// login throws to the caller.
        /// </summary>
        public void testClass() {
            port = 10008;
            ipaddr = "10.36.125.36";

            TcpClient cln = new TcpClient();

            login(cln);
            logout(cln);
        }
    }

    /// <summary>
    /// Finds displays by a UDP request to port 5006 at searchAddress, the broadcast address unless
    /// set. iplist and dplist grow with every call and are never cleared.
    /// </summary>
    internal class PNSeriesMonitorSearch {
        int port = 5006;
        public string searchAddress = "255.255.255.255";

        public List<string> iplist = new List<string>();
        public List<UInt16> dplist = new List<UInt16>();

        public void doSearch() {
            UdpClient udpclient = null;

            try {
                byte[] txbuf = { 0x01, 0x87, 0x00, 0x00 };

                udpclient = new UdpClient();
                IPEndPoint ep = new IPEndPoint(IPAddress.Parse(searchAddress), port);
                udpclient.Send(txbuf, txbuf.Length, ep);

                // Waits up to 20 × 100 ms = 2 s for a first reply. The loop below reads only
                // datagrams already queued, so later replies are missed.
                for (int wait = 0; wait < 20; wait++) {
                    Thread.Sleep(100);
                    if (udpclient.Available > 0) {
                        break;
                    }
                }

                IPEndPoint rep = null;
                while (udpclient.Available > 0) {
                    byte[] rbuf = udpclient.Receive(ref rep);
                    // Reads the two bytes as big-endian: 0x13, 0x8E reversed to 0x8E, 0x13 gives
                    // 0x138E = 5006 on a little-endian machine.
                    if (rbuf.Length == 2) {
                        Array.Reverse(rbuf);
                        UInt16 sinkPort = BitConverter.ToUInt16(rbuf, 0);
                        dplist.Add(sinkPort);
                    }
                    // Every sender is added but only two-byte replies reach dplist, so indexes of
                    // the two lists need not match.
                    iplist.Add(rep.Address.ToString());
                }
            }
            catch (Exception) {
            }
            finally {
                // Any error from parsing, sending or receiving ends the search quietly with what
                // was collected so far.
                if (udpclient != null) {
                    udpclient.Close();
                }
            }
        }

        /// <summary>
        /// Always returns true, whatever was found.
        /// </summary>
        public bool testClass() {
            this.doSearch();
            foreach (string ipaddr in iplist) {
            }
            return true;
        }
    }

    internal class searchmonitors {
        public IPAddress networkAddr;

        [System.Runtime.InteropServices.DllImport("ws2_32.dll", ExactSpelling = true)]
        private static extern uint inet_addr(string cp);

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(UInt32 DestIP, UInt32 SrcIP, ref UInt64 pMacAddr, ref UInt64 PhyAddrLen);

        public List<AddressTableItem> addressTable = new List<AddressTableItem>();

        public byte startAddress = 1;
        public byte endAddress = 254;

        public searchmonitors() {
            networkAddr = new IPAddress(this.getMyIpAddr());
            for (int i = startAddress; i <= endAddress; i++) {
                byte[] ip = new byte[4];
                networkAddr.GetAddressBytes().CopyTo(ip, 0);
                ip[3] = (byte)(i);
                addressTable.Add(new AddressTableItem(new Byte[6], ip, false));
            }
        }

        public byte[] getMyIpAddr() {
            byte[] retb = null;
            IPHostEntry ipentry = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress i_ip in ipentry.AddressList) {
                if (i_ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                    retb = i_ip.GetAddressBytes();
                    break;
                }
            }
            return retb;
        }

        /// <summary>
        /// ToUInt32 keeps the four bytes in memory order, which is the network order SendARP takes.
        /// On a 0 return the 64-bit result is stored as eight bytes, and mac shows the first six.
        /// Hosts that do not answer keep their zeroed MAC.
        /// </summary>
        private void getMacFromIP(object obj) {
            UInt64 mac = 0;
            UInt64 maclen = 6;

            AddressTableItem ati = obj as AddressTableItem;

            lock (ati) {
                Byte[] ip = ati.getIpAddress();
                if (SendARP(BitConverter.ToUInt32(ip, 0), 0, ref mac, ref maclen) == 0) {
                    ati.setMacaddr(BitConverter.GetBytes(mac));
                }
            }
        }

        /// <summary>
        /// Starts one thread per entry and blocks until all have ended, so the call lasts as long
        /// as the slowest ARP request.
        /// </summary>
        public void updateIPTable() {
            List<Thread> tlist = new List<Thread>();
            foreach (AddressTableItem ati in addressTable) {
                Thread t = new Thread(new ParameterizedThreadStart(getMacFromIP));
                tlist.Add(t);
                t.Start(ati);
            }

            foreach (Thread t in tlist) {
                t.Join();
            }
        }
    }

    public class AddressTableItem {
        private byte[] macaddr = new byte[6];
        private byte[] ipaddr = new byte[4];

        private bool assigned = false;
        private bool fixAddress = false;

        // for display header
        public String mac {
            get {
                // Hex pairs of the first six bytes, e.g. 00:1A:2B:3C:4D:5E; further bytes are
                // ignored.
                return String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", macaddr[0], macaddr[1], macaddr[2], macaddr[3], macaddr[4], macaddr[5]);
            }
        }

        public string ip {
            get {
                return string.Format("{0}.{1}.{2}.{3}", ipaddr[0], ipaddr[1], ipaddr[2], ipaddr[3]);
            }
        }

        internal Boolean getFixed() {
            return this.fixAddress;
        }

        internal Byte[] getIpAddress() {
            return this.ipaddr;
        }

        public Byte[] getMacAddress() {
            return this.macaddr;
        }

        internal Boolean getAssigned() {
            return assigned;
        }

        /// <summary>
        /// Stores the given arrays as they are, and the getters return them, so outside changes
        /// reach the item.
        /// </summary>
        public AddressTableItem(byte[] mac, byte[] ip, bool ass) {
            this.macaddr = mac;
            this.ipaddr = ip;
            this.assigned = ass;
        }

        public string isAssinged {
            get {
                return assigned.ToString();
            }
        }

        public string isFixed {
            get {
                return fixAddress.ToString();
            }
            set {
                // Only the exact text True sets the flag, which matches what bool.ToString gives;
                // lower-case true clears it.
                if (value == "True") {
                    fixAddress = true;
                }
                else {
                    fixAddress = false;
                }
            }
        }

        internal void setMacaddr(byte[] p) {
            this.macaddr = p;
        }

        internal void setAssigned(bool p) {
            this.assigned = p;
        }
    }
}
