/*
 * Runs a network firmware update from a window. The constructor fills the IP address, manifest
 * path and port boxes from saved settings or from defaults. Start hands these values to an
 * Updater, which runs on a background thread. The Updater reports back through three callbacks (a
 * log line, a progress value and completion), and each one runs its UI work on the form's thread
 * with Invoke. The "..." monitor button searches the network, queries each monitor that answers
 * and lets the user pick one. Closing the form saves the boxes and interrupts any running update
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace BigPad2_LANUpdater
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Loaded in the constructor and saved on closing; its searchAddress is read by the monitor
        /// search.
        /// </summary>
        private mySetting mysetting = new mySetting();
        /// <summary>
        /// Thread of the running update, or null when none runs; post_proc clears it and
        /// FormClosing interrupts it.
        /// </summary>
        private Thread t;
        public Form1()
        {
            InitializeComponent();
            textbox_ipaddr.Text = new searchmonitors().getMyIpAddr()
                .Select(ip => ip.ToString())
                .Aggregate((iptext, ip) => iptext + "." + ip);
            if (mysetting.loadFromFile())
            {
                textbox_ipaddr.Text = mysetting.ipaddress;
                textbox_hexfile.Text = mysetting.manifestPath;
                textbox_port.Text = mysetting.telnetPort.ToString();
            }
            else
            {
                textbox_hexfile.Text = "manifest.txt";
                textbox_port.Text = "10008";
            }
        }

        private void button_start_Click(object sender, EventArgs e)
        {
            UpdateProc();
        }
        private void UpdateProc()
        {
            string ipaddr = textbox_ipaddr.Text;
            // The inputs stay disabled until post_proc re-enables them, so a second update cannot
            // start while one runs.
            change_button_state(false);
            listBox_output.Items.Clear();
            Updater updater = new Updater();
            ushort port = getPort(textbox_port.Text);
            updater.updatesetting(ipaddr, textbox_hexfile.Text, port);
            updater.output_log = write_output_textbox;
            updater.progress_set = setprogress;
            // This runs on the worker thread, so the controls are re-enabled through Invoke.
            updater.post_proc = () =>
            {
                this.Invoke(new Func<bool>(() =>
                {
                    change_button_state(true);
                    return true;
                }));
                t = null;
                return true;
            };
            t = new Thread(updater.updateStart);
            t.Start();
        }
        public void change_button_state(bool onoff)
        {
            button_searchhexfile.Enabled = onoff;
            button_searchmonitor.Enabled = onoff;
            button_start.Enabled = onoff;
            textbox_hexfile.Enabled = onoff;
            textbox_ipaddr.Enabled = onoff;
            textbox_port.Enabled = onoff;
        }
        private void progressbar_firmprogress_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Called from the worker thread. With isReplace the last line is swapped for the new one,
        /// so a line can be updated in place. Setting TopIndex to Count scrolls to the newest line.
        /// Invoke blocks the caller until the list has changed.
        /// </summary>
        public bool write_output_textbox(string str, bool isReplace)
        {
            Func<string, bool> func = (msg) => {
                if (isReplace)
                {
                    listBox_output.Items.RemoveAt(
                listBox_output.Items.Count - 1);
                    listBox_output.Items.Add(msg);
                }
                else
                {
                    listBox_output.Items.Add(msg);
                }
                listBox_output.TopIndex = listBox_output.Items.Count;
                return true;
            };
            this.Invoke(func, str);
            return true;
        }
        /// <summary>
        /// Sets the progress bar on the UI thread; the worker blocks until it is set.
        /// </summary>
        public bool setprogress(int c)
        {
            Func<int, bool> func = (count) => {
                progressbar_firmprogress.Value = c;
                return true;
            };
            this.Invoke(func, c);
            return true;
        }
        private void button_searchhexfile_Click(object sender, EventArgs e)
        {
            string filter="", deffile="", filename="";
            filter = "Txt File|*.txt";
            deffile = mysetting.manifestPath;
            filename = getFilename(filter, deffile);
            if (filename != "")
            {
                textbox_hexfile.Text = filename;
            }
        }
        /// <summary>
        /// Returns "" when the dialog is cancelled, and the caller then leaves the text box as it
        /// was.
        /// </summary>
        private string getFilename(string filter, string deffile)
        {
            string ret = "";
            OpenFileDialog ofdialog = new OpenFileDialog();
            ofdialog.CheckFileExists = true;
            ofdialog.CheckPathExists = true;
            ofdialog.Filter = filter;
            ofdialog.FileName = deffile;
            ofdialog.RestoreDirectory = true;
            ofdialog.InitialDirectory = System.IO.Directory.GetCurrentDirectory();

            if (ofdialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            {
                ret = ofdialog.FileName;
            }
            return ret;
        }
        private void button_searchmonitor_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            PNSeriesMonitorSearch PNsearch = new PNSeriesMonitorSearch();
            PNsearch.searchAddress = mysetting.searchAddress;
            List<monitorInfo> monitorinfolist = new List<monitorInfo>();
            // The port of each listed monitor, by its index in monitorinfolist.
            List<UInt16> portlist = new List<UInt16>();
            PNsearch.doSearch();
            if (PNsearch.iplist.Count > 0)
            {
                // Pairs each address with its index so that dplist[index] gives the matching data
                // port.
                foreach (var v in PNsearch.iplist.Select((value, index) => new { value, index }))
                {
                    PNCommunicateLAN PNLAN = new PNCommunicateLAN();
                    PNLAN.ipaddr = v.value;
                    PNLAN.port = PNsearch.dplist[v.index];
                    try{
                        monitorInfo minfo = new monitorInfo(v.value, PNLAN.getMonitorname(), PNLAN.getSerialNumber(), PNLAN.getPackageVersion(), PNLAN.getFirmwareVersion());
                        monitorinfolist.Add(minfo);
                        portlist.Add(PNsearch.dplist[v.index]);
                        // Progress in percent of addresses tried; for the 2nd of 4 addresses,
                        // 2*100/4 = 50.
                        progressbar_firmprogress.Value = (v.index + 1) * 100 / PNsearch.iplist.Count;
                    }catch{
                    }
                }
                {
                    ipaddress_list ipaddressList = new ipaddress_list();
                    ipaddressList.setdata(monitorinfolist);
                    // The dialog opens only if at least one monitor answered its queries.
                    if (monitorinfolist.Count > 0)
                    {
                        ipaddressList.ShowDialog(this);
                        textbox_ipaddr.Text = ipaddressList.getIpAddress();
                        textbox_port.Text = portlist[ipaddressList.index].ToString();
                    }
                }
            }
            else
            {
                MessageBox.Show("no monitor is found");
            }
            Cursor.Current = Cursors.Default;
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            mysetting.ipaddress = textbox_ipaddr.Text;
            mysetting.manifestPath = textbox_hexfile.Text;
            mysetting.telnetPort = getPort(textbox_port.Text);
            mysetting.saveToFile();
            // Interrupt reaches the thread when it is blocked in a sleep, wait or join.
            if (t!=null) t.Interrupt();
        }
        private ushort getPort(string sport)
        {
            ushort port;
            // Text that is not a number from 0 to 65535, such as "abc" or "70000", gives the
            // default 10008.
            if (!ushort.TryParse(sport, out port))
            {
                port = 10008;
            }
            return port;
        }
    }
}
