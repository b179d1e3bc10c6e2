namespace BigPad2_LANUpdater
{
    partial class ipaddress_list
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.listView_monitors = new System.Windows.Forms.ListView();
            this.column_ipaddr = new System.Windows.Forms.ColumnHeader();
            this.column_name = new System.Windows.Forms.ColumnHeader();
            this.column_serial = new System.Windows.Forms.ColumnHeader();
            this.column_firmware = new System.Windows.Forms.ColumnHeader();
            this.column_package = new System.Windows.Forms.ColumnHeader();
            this.button_ok = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // listView_monitors
            // 
            this.listView_monitors.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.column_ipaddr,
            this.column_name,
            this.column_serial,
            this.column_firmware,
            this.column_package});
            this.listView_monitors.FullRowSelect = true;
            this.listView_monitors.HideSelection = false;
            this.listView_monitors.Location = new System.Drawing.Point(2, 2);
            this.listView_monitors.MultiSelect = false;
            this.listView_monitors.Name = "listView_monitors";
            this.listView_monitors.Size = new System.Drawing.Size(520, 200);
            this.listView_monitors.TabIndex = 0;
            this.listView_monitors.View = System.Windows.Forms.View.Details;
            this.listView_monitors.DoubleClick += new System.EventHandler(this.button_ok_Click);
            // 
            // column_ipaddr
            // 
            this.column_ipaddr.Text = "ip address";
            this.column_ipaddr.Width = 100;
            // 
            // column_name
            // 
            this.column_name.Text = "name";
            this.column_name.Width = 110;
            // 
            // column_serial
            // 
            this.column_serial.Text = "serial number";
            this.column_serial.Width = 100;
            // 
            // column_firmware
            // 
            this.column_firmware.Text = "firmware";
            this.column_firmware.Width = 100;
            // 
            // column_package
            // 
            this.column_package.Text = "package";
            this.column_package.Width = 100;
            // 
            // button_ok
            // 
            this.button_ok.Location = new System.Drawing.Point(447, 208);
            this.button_ok.Name = "button_ok";
            this.button_ok.Size = new System.Drawing.Size(75, 23);
            this.button_ok.TabIndex = 1;
            this.button_ok.Text = "OK";
            this.button_ok.UseVisualStyleBackColor = true;
            this.button_ok.Click += new System.EventHandler(this.button_ok_Click);
            // 
            // ipaddress_list
            // 
            this.AcceptButton = this.button_ok;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(524, 236);
            this.Controls.Add(this.button_ok);
            this.Controls.Add(this.listView_monitors);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ipaddress_list";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Monitors";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ListView listView_monitors;
        private System.Windows.Forms.ColumnHeader column_ipaddr;
        private System.Windows.Forms.ColumnHeader column_name;
        private System.Windows.Forms.ColumnHeader column_serial;
        private System.Windows.Forms.ColumnHeader column_firmware;
        private System.Windows.Forms.ColumnHeader column_package;
        private System.Windows.Forms.Button button_ok;
    }
}
