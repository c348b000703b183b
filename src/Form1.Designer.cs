namespace TELDAZO
{
    partial class Form1
    {
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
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
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.button5 = new System.Windows.Forms.Button();
            this.button8 = new System.Windows.Forms.Button();
            this.lb_arquivo = new System.Windows.Forms.Label();
            this.pBar1 = new System.Windows.Forms.ProgressBar();
            this.rtb_main = new System.Windows.Forms.RichTextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tbx_id = new System.Windows.Forms.TextBox();
            this.lb_nid = new System.Windows.Forms.Label();
            this.tbx_nid = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.comboBox2 = new System.Windows.Forms.ComboBox();
            this.lb_sys = new System.Windows.Forms.Label();
            this.bt_power = new System.Windows.Forms.Button();
            this.lb_pwr = new System.Windows.Forms.Label();
            this.btn_tstpins = new System.Windows.Forms.Button();
            this.rtb_cfg = new System.Windows.Forms.RichTextBox();
            this.bt_update = new System.Windows.Forms.Button();
            this.lb_update = new System.Windows.Forms.Label();
            this.lb_2020 = new System.Windows.Forms.Label();
            this.lb_usb = new System.Windows.Forms.Label();
            this.lb_msg = new System.Windows.Forms.Label();
            this.rtb_historico = new System.Windows.Forms.RichTextBox();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.fileToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.opd_openw95 = new System.Windows.Forms.OpenFileDialog();
            this.menuStrip1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.toolStripMenuItem1,
            this.fileToolStripMenuItem1});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(800, 24);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Location = new System.Drawing.Point(12, 30);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.Size = new System.Drawing.Size(560, 520);
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.comboBox1);
            this.tabPage1.Controls.Add(this.button1);
            this.tabPage1.Controls.Add(this.button2);
            this.tabPage1.Controls.Add(this.button3);
            this.tabPage1.Controls.Add(this.button4);
            this.tabPage1.Controls.Add(this.button5);
            this.tabPage1.Controls.Add(this.button8);
            this.tabPage1.Controls.Add(this.lb_arquivo);
            this.tabPage1.Controls.Add(this.pBar1);
            this.tabPage1.Controls.Add(this.rtb_main);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Size = new System.Drawing.Size(552, 494);
            this.tabPage1.Text = "ECU";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.label1);
            this.tabPage2.Controls.Add(this.tbx_id);
            this.tabPage2.Controls.Add(this.lb_nid);
            this.tabPage2.Controls.Add(this.tbx_nid);
            this.tabPage2.Controls.Add(this.label2);
            this.tabPage2.Controls.Add(this.comboBox2);
            this.tabPage2.Controls.Add(this.lb_sys);
            this.tabPage2.Controls.Add(this.bt_power);
            this.tabPage2.Controls.Add(this.lb_pwr);
            this.tabPage2.Controls.Add(this.btn_tstpins);
            this.tabPage2.Controls.Add(this.rtb_cfg);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Size = new System.Drawing.Size(552, 494);
            this.tabPage2.Text = "Config";
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.bt_update);
            this.tabPage3.Controls.Add(this.lb_update);
            this.tabPage3.Controls.Add(this.lb_2020);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new System.Drawing.Size(552, 494);
            this.tabPage3.Text = "Update";
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.Items.AddRange(new object[] {
            "VW",
            "GM",
            "FT"});
            this.comboBox1.Location = new System.Drawing.Point(6, 8);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(120, 21);
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(132, 6);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(100, 25);
            this.button1.Text = "CONECTAR";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(238, 6);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(100, 25);
            this.button2.Text = "INFO";
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(344, 6);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(100, 25);
            this.button3.Text = "LER";
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(132, 36);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(100, 25);
            this.button4.Text = "PROGRAMAR";
            this.button4.Click += new System.EventHandler(this.button4_Click);
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(238, 36);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(100, 25);
            this.button5.Text = "APAGAR";
            this.button5.Click += new System.EventHandler(this.button5_Click);
            // 
            // button8
            // 
            this.button8.Location = new System.Drawing.Point(344, 36);
            this.button8.Name = "button8";
            this.button8.Size = new System.Drawing.Size(100, 25);
            this.button8.Text = "DRIVER";
            this.button8.Click += new System.EventHandler(this.button8_Click);
            // 
            // lb_arquivo
            // 
            this.lb_arquivo.AutoSize = true;
            this.lb_arquivo.Location = new System.Drawing.Point(6, 66);
            this.lb_arquivo.Name = "lb_arquivo";
            this.lb_arquivo.Size = new System.Drawing.Size(540, 13);
            // 
            // pBar1
            // 
            this.pBar1.Maximum = 32768;
            this.pBar1.Location = new System.Drawing.Point(6, 84);
            this.pBar1.Name = "pBar1";
            this.pBar1.Size = new System.Drawing.Size(540, 16);
            // 
            // rtb_main
            // 
            this.rtb_main.Location = new System.Drawing.Point(6, 106);
            this.rtb_main.Name = "rtb_main";
            this.rtb_main.Size = new System.Drawing.Size(540, 382);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 13);
            this.label1.Text = "ID";
            // 
            // tbx_id
            // 
            this.tbx_id.Location = new System.Drawing.Point(72, 6);
            this.tbx_id.Name = "tbx_id";
            this.tbx_id.Size = new System.Drawing.Size(150, 20);
            // 
            // lb_nid
            // 
            this.lb_nid.AutoSize = true;
            this.lb_nid.Location = new System.Drawing.Point(6, 36);
            this.lb_nid.Name = "lb_nid";
            this.lb_nid.Size = new System.Drawing.Size(60, 13);
            this.lb_nid.Text = "NID";
            // 
            // tbx_nid
            // 
            this.tbx_nid.Location = new System.Drawing.Point(72, 32);
            this.tbx_nid.Name = "tbx_nid";
            this.tbx_nid.Size = new System.Drawing.Size(150, 20);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 62);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(60, 13);
            this.label2.Text = "Sistema";
            // 
            // comboBox2
            // 
            this.comboBox2.Location = new System.Drawing.Point(72, 58);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new System.Drawing.Size(150, 21);
            // 
            // lb_sys
            // 
            this.lb_sys.AutoSize = true;
            this.lb_sys.Location = new System.Drawing.Point(228, 62);
            this.lb_sys.Name = "lb_sys";
            this.lb_sys.Size = new System.Drawing.Size(318, 13);
            // 
            // bt_power
            // 
            this.bt_power.Location = new System.Drawing.Point(6, 88);
            this.bt_power.Name = "bt_power";
            this.bt_power.Size = new System.Drawing.Size(100, 25);
            this.bt_power.Text = "POWER";
            this.bt_power.Click += new System.EventHandler(this.bt_power_Click);
            // 
            // lb_pwr
            // 
            this.lb_pwr.AutoSize = true;
            this.lb_pwr.Location = new System.Drawing.Point(112, 94);
            this.lb_pwr.Name = "lb_pwr";
            this.lb_pwr.Size = new System.Drawing.Size(434, 13);
            // 
            // btn_tstpins
            // 
            this.btn_tstpins.Location = new System.Drawing.Point(6, 118);
            this.btn_tstpins.Name = "btn_tstpins";
            this.btn_tstpins.Size = new System.Drawing.Size(100, 25);
            this.btn_tstpins.Text = "TESTE PINOS";
            this.btn_tstpins.Click += new System.EventHandler(this.btn_tstpins_Click);
            // 
            // rtb_cfg
            // 
            this.rtb_cfg.Location = new System.Drawing.Point(6, 148);
            this.rtb_cfg.Name = "rtb_cfg";
            this.rtb_cfg.Size = new System.Drawing.Size(540, 340);
            // 
            // bt_update
            // 
            this.bt_update.Location = new System.Drawing.Point(6, 6);
            this.bt_update.Name = "bt_update";
            this.bt_update.Size = new System.Drawing.Size(100, 25);
            this.bt_update.Text = "UPDATE";
            this.bt_update.Click += new System.EventHandler(this.bt_update_Click);
            // 
            // lb_update
            // 
            this.lb_update.AutoSize = true;
            this.lb_update.Location = new System.Drawing.Point(112, 12);
            this.lb_update.Name = "lb_update";
            this.lb_update.Size = new System.Drawing.Size(434, 13);
            // 
            // lb_2020
            // 
            this.lb_2020.AutoSize = true;
            this.lb_2020.Location = new System.Drawing.Point(6, 40);
            this.lb_2020.Name = "lb_2020";
            this.lb_2020.Size = new System.Drawing.Size(540, 13);
            // 
            // lb_usb
            // 
            this.lb_usb.AutoSize = true;
            this.lb_usb.Location = new System.Drawing.Point(578, 34);
            this.lb_usb.Name = "lb_usb";
            this.lb_usb.Size = new System.Drawing.Size(210, 13);
            this.lb_usb.Text = "USB:";
            // 
            // lb_msg
            // 
            this.lb_msg.AutoSize = true;
            this.lb_msg.Location = new System.Drawing.Point(578, 54);
            this.lb_msg.Name = "lb_msg";
            this.lb_msg.Size = new System.Drawing.Size(210, 13);
            // 
            // rtb_historico
            // 
            this.rtb_historico.Location = new System.Drawing.Point(578, 74);
            this.rtb_historico.Name = "rtb_historico";
            this.rtb_historico.Size = new System.Drawing.Size(210, 476);
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Text = "Arquivo";
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Text = "ABRIR";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Text = "ERALL12";
            this.toolStripMenuItem1.Click += new System.EventHandler(this.toolStripMenuItem1_Click);
            // 
            // fileToolStripMenuItem1
            // 
            this.fileToolStripMenuItem1.Name = "fileToolStripMenuItem1";
            this.fileToolStripMenuItem1.Text = "PROG SCRIPT";
            this.fileToolStripMenuItem1.Click += new System.EventHandler(this.fileToolStripMenuItem1_Click);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(800, 562);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.lb_usb);
            this.Controls.Add(this.lb_msg);
            this.Controls.Add(this.rtb_historico);
            this.Controls.Add(this.menuStrip1);
            this.KeyPreview = true;
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "Form1";
            this.Text = "TELDAZO";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyUp);
            this.menuStrip1.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
