using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BigPad2_LANUpdater
{
    /// <summary>
    /// Sends every part that the manifest names to one display over its control port. updateStart
    /// is the body of Form1's worker thread; it reports through output_log and progress_set and
    /// calls post_proc last, whatever happened.
    /// </summary>
    class Updater
    {
        // The block size of both loaders.
        private const int BlockSize = 256;

        public Func<string, bool, bool> output_log;
        public Func<int, bool> progress_set;
        public Func<bool> post_proc;

        private string ipaddr;
        private string manifestPath;
        private ushort port;

        public void updatesetting(string ipaddr, string manifestPath, ushort port)
        {
            this.ipaddr = ipaddr;
            this.manifestPath = manifestPath;
            this.port = port;
        }

        public void updateStart()
        {
            comwrapper com = new comwrapper(ipaddr, port);
            try
            {
                // Every file is loaded before anything is sent, so a missing one sends nothing.
                List<dataproc> files;
                List<OneFirmData> firms = loadParts(out files);
                output_log(string.Format("Connect : {0}:{1}", ipaddr, port), false);
                if (!com.connect())
                {
                    output_log(string.Format("Update failed : no connection to {0}:{1}", ipaddr, port), false);
                    return;
                }
                login(com);
                for (int i = 0; i < firms.Count; i++)
                {
                    sendPart(com, firms[i], files[i]);
                }
                output_log("Update finished", false);
            }
            catch (Exception e)
            {
                output_log("Update failed : " + e.Message, false);
            }
            finally
            {
                com.disconnect();
                post_proc();
            }
        }

        /// <summary>
        /// Reads the manifest's "ManifestName=file" lines and loads the file of each part it names,
        /// relative to the manifest's folder, in firmDevNo order.
        /// </summary>
        private List<OneFirmData> loadParts(out List<dataproc> files)
        {
            Dictionary<string, string> manifest = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(manifestPath))
            {
                int pos = line.IndexOf('=');
                if (pos > 0)
                {
                    manifest[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
                }
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
            List<OneFirmData> firms = new List<OneFirmData>();
            files = new List<dataproc>();
            foreach (OneFirmData firm in FirmInfo.FirmData.OrderBy(firm => firm.firmDevNo))
            {
                string file;
                if (!manifest.TryGetValue(firm.ManifestName, out file))
                {
                    continue;
                }
                dataproc data = firm.FirmType == 2 ? new dataproc(BlockSize) : new dataprocFBN(BlockSize);
                data.filepath = Path.Combine(folder, file);
                if (!File.Exists(data.filepath))
                {
                    throw new FileNotFoundException(firm.FirmName + " file not found : " + data.filepath);
                }
                data.loadFirmware(false);
                firms.Add(firm);
                files.Add(data);
            }
            return firms;
        }

        /// <summary>
        /// The display's login as PNCommunicateLAN does it: an empty line to "Login:" and to
        /// "Password:", then "OK".
        /// </summary>
        private void login(comwrapper com)
        {
            expect(com, "Login:", "login");
            com.putString("\r\n");
            expect(com, "Password:", "login");
            com.putString("\r\n");
            expect(com, "OK", "login");
        }

        private void expect(comwrapper com, string reply, string step)
        {
            string received = com.getData();
            if (!received.Contains(reply))
            {
                throw new Exception(step + " : " + received.Trim());
            }
        }

        /// <summary>
        /// The part's command, each block, the terminator block, then the version query.
        /// </summary>
        private void sendPart(comwrapper com, OneFirmData firm, dataproc file)
        {
            List<firmrecord> records = file.firmdatalist;
            output_log(firm.FirmName + " : " + file.filepath, false);
            com.putString(firm.Command + "\r\n");
            expect(com, "OK", firm.FirmName);
            output_log(string.Format("{0} : 0/{1} blocks", firm.FirmName, records.Count), false);
            for (int i = 0; i < records.Count; i++)
            {
                com.putData(block(records[i]));
                expect(com, "OK", string.Format("{0} block {1}", firm.FirmName, i));
                output_log(string.Format("{0} : {1}/{2} blocks", firm.FirmName, i + 1, records.Count), true);
                progress_set((i + 1) * 100 / records.Count);
            }
            com.putData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
            expect(com, "OK", firm.FirmName + " end");
            com.putString(firm.GetVerCommand + "\r\n");
            // The reply's status token, e.g. " 000\r\n", is stripped as PNCommunicateLAN does.
            string version = Regex.Replace(com.getData(), " \\d\\d\\d\\r\\n", "");
            output_log(firm.FirmName + " version : " + version.Trim(), false);
        }

        /// <summary>
        /// One record in the .fbn block layout: 2-byte length and 4-byte address, little-endian,
        /// then the data and its byte sum.
        /// </summary>
        private static byte[] block(firmrecord record)
        {
            byte[] data = new byte[record.length + 7];
            for (int i = 0; i < 2; i++)
            {
                data[i] = (byte)(record.length >> (8 * i));
            }
            for (int i = 0; i < 4; i++)
            {
                data[2 + i] = (byte)(record.addr >> (8 * i));
            }
            Array.Copy(record.data, 0, data, 6, record.length);
            data[data.Length - 1] = record.sum;
            return data;
        }
    }
}
