using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BigPad2_LANUpdater
{
    /// <summary>
    /// Lists the displays that the search found, one row each; OK or a double-click on a row
    /// closes it with that row chosen in index.
    /// </summary>
    public partial class ipaddress_list : Form
    {
        private List<monitorInfo> monitors = new List<monitorInfo>();
        public int index = 0;

        public ipaddress_list()
        {
            InitializeComponent();
        }

        public void setdata(List<monitorInfo> list)
        {
            monitors = list;
            listView_monitors.Items.Clear();
            foreach (monitorInfo info in list)
            {
                listView_monitors.Items.Add(new ListViewItem(new string[] {
                    info.ipaddr, info.monitorname, info.serialnumber, info.fwversion, info.integrated }));
            }
            if (listView_monitors.Items.Count > 0)
            {
                listView_monitors.Items[0].Selected = true;
            }
        }

        public string getIpAddress()
        {
            return monitors[index].ipaddr;
        }

        private void button_ok_Click(object sender, EventArgs e)
        {
            if (listView_monitors.SelectedIndices.Count > 0)
            {
                index = listView_monitors.SelectedIndices[0];
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
