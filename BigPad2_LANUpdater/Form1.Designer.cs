namespace BigPad2_LANUpdater
{
    partial class Form1
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。
        /// このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.button_start = new System.Windows.Forms.Button();
            this.textbox_ipaddr = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.textbox_hexfile = new System.Windows.Forms.TextBox();
            this.listBox_output = new System.Windows.Forms.ListBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.progressbar_firmprogress = new System.Windows.Forms.ToolStripProgressBar();
            this.button_searchmonitor = new System.Windows.Forms.Button();
            this.button_searchhexfile = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.textbox_port = new System.Windows.Forms.TextBox();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // button_start
            // 
            this.button_start.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.button_start.Font = new System.Drawing.Font("MS UI Gothic", 11F);
            this.button_start.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.button_start.Location = new System.Drawing.Point(2, 2);
            this.button_start.Name = "button_start";
            this.button_start.Size = new System.Drawing.Size(121, 61);
            this.button_start.TabIndex = 0;
            this.button_start.Text = "Start";
            this.button_start.UseVisualStyleBackColor = true;
            this.button_start.Click += new System.EventHandler(this.button_start_Click);
            // 
            // textbox_ipaddr
            // 
            this.textbox_ipaddr.Location = new System.Drawing.Point(207, 6);
            this.textbox_ipaddr.Name = "textbox_ipaddr";
            this.textbox_ipaddr.Size = new System.Drawing.Size(207, 19);
            this.textbox_ipaddr.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(129, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(58, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "ip address";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(129, 39);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(72, 12);
            this.label2.TabIndex = 4;
            this.label2.Text = "Manifest File";
            // 
            // textbox_hexfile
            // 
            this.textbox_hexfile.Location = new System.Drawing.Point(207, 36);
            this.textbox_hexfile.Name = "textbox_hexfile";
            this.textbox_hexfile.Size = new System.Drawing.Size(207, 19);
            this.textbox_hexfile.TabIndex = 3;
            // 
            // listBox_output
            // 
            this.listBox_output.FormattingEnabled = true;
            this.listBox_output.ItemHeight = 12;
            this.listBox_output.Location = new System.Drawing.Point(2, 93);
            this.listBox_output.Name = "listBox_output";
            this.listBox_output.Size = new System.Drawing.Size(449, 376);
            this.listBox_output.TabIndex = 5;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.progressbar_firmprogress});
            this.statusStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.statusStrip1.Location = new System.Drawing.Point(0, 472);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(457, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 6;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // progressbar_firmprogress
            // 
            this.progressbar_firmprogress.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.progressbar_firmprogress.Name = "progressbar_firmprogress";
            this.progressbar_firmprogress.Padding = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.progressbar_firmprogress.RightToLeftLayout = true;
            this.progressbar_firmprogress.Size = new System.Drawing.Size(210, 16);
            this.progressbar_firmprogress.Step = 100;
            this.progressbar_firmprogress.Click += new System.EventHandler(this.progressbar_firmprogress_Click);
            // 
            // button_searchmonitor
            // 
            this.button_searchmonitor.Location = new System.Drawing.Point(420, 4);
            this.button_searchmonitor.Name = "button_searchmonitor";
            this.button_searchmonitor.Size = new System.Drawing.Size(29, 23);
            this.button_searchmonitor.TabIndex = 7;
            this.button_searchmonitor.Text = "...";
            this.button_searchmonitor.UseVisualStyleBackColor = true;
            this.button_searchmonitor.Click += new System.EventHandler(this.button_searchmonitor_Click);
            // 
            // button_searchhexfile
            // 
            this.button_searchhexfile.Location = new System.Drawing.Point(420, 34);
            this.button_searchhexfile.Name = "button_searchhexfile";
            this.button_searchhexfile.Size = new System.Drawing.Size(29, 23);
            this.button_searchhexfile.TabIndex = 8;
            this.button_searchhexfile.Text = "...";
            this.button_searchhexfile.UseVisualStyleBackColor = true;
            this.button_searchhexfile.Click += new System.EventHandler(this.button_searchhexfile_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(129, 69);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(54, 12);
            this.label3.TabIndex = 9;
            this.label3.Text = "Data Port";
            // 
            // textbox_port
            // 
            this.textbox_port.Location = new System.Drawing.Point(207, 66);
            this.textbox_port.Name = "textbox_port";
            this.textbox_port.Size = new System.Drawing.Size(84, 19);
            this.textbox_port.TabIndex = 10;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(457, 494);
            this.Controls.Add(this.textbox_port);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.button_searchhexfile);
            this.Controls.Add(this.button_searchmonitor);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.listBox_output);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textbox_hexfile);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textbox_ipaddr);
            this.Controls.Add(this.button_start);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.Text = "Network Updater";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button button_start;
        private System.Windows.Forms.TextBox textbox_ipaddr;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textbox_hexfile;
        private System.Windows.Forms.ListBox listBox_output;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripProgressBar progressbar_firmprogress;
        private System.Windows.Forms.Button button_searchmonitor;
        private System.Windows.Forms.Button button_searchhexfile;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textbox_port;
    }
}
