/*
 * Windows Forms front end that talks to a programming device over a serial port and over a USB
 * handle. Button and menu handlers only set request flags, and Form1_Load starts two background
 * threads. Each device exchange fills the shared OutBuffer or str_OutBuffer, writes it, then
 * busy-waits until ret_simple or ret_ok turns true or Escape sets escape, and then decodes the
 * reply from rdBuffer. License files are found by wildcard in fixed folders, decoded from byte
 * differences and matched against the board ID and, for the prepaid kind, against the current
 * date. All screen output goes through lb_text, which moves the call to the UI thread and uses its
 * code argument to pick the target control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Text;
using Microsoft.CSharp;

namespace TELDAZO
{
    public partial class Form1 : Form
    {
        const string BHC11L_CORSA = "FF8630B7102B8600B7102C860CB7102DCE00000926FDF6102EC58027F986AAB7102FF6102EC52027F9B6102F973AF6102EC52027F9B6102F973BCEFFFFF6102EC58027F9A600B7102F20D7TM";
        const string LHC05B = "39A600B70EA60CB70FA6C0B70DAE010B10FDB610B710B611E77EAE029D0B10FDB610B710B611E77EAE009D0F10FDD6FFFFB711B610B71020D4TM";
        bool rx_received = false;
        bool my_teste = false;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.OpenFileDialog opd_openw95;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Label lb_usb;
        private System.Windows.Forms.RichTextBox rtb_historico;
        private System.Windows.Forms.Label lb_msg;
        private System.Windows.Forms.ProgressBar pBar1;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.RichTextBox rtb_main;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem1;
        private System.Windows.Forms.Label lb_arquivo;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem1;
        private System.Windows.Forms.Button bt_power;
        private System.Windows.Forms.Button button8;
        private System.Windows.Forms.TextBox tbx_id;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lb_pwr;
        private System.Windows.Forms.Button btn_tstpins;
        private System.Windows.Forms.RichTextBox rtb_cfg;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox comboBox2;
        private System.Windows.Forms.Label lb_sys;
        private System.Windows.Forms.Label lb_nid;
        private System.Windows.Forms.TextBox tbx_nid;
        private System.Windows.Forms.Label lb_2020;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.Label lb_update;
        private System.Windows.Forms.Button bt_update;

        #region Serial & USB

        /// <summary>
        /// Command codes placed in byte 0 of an outgoing buffer. Convert.ToByte(char) sends the
        /// character code, so SETPOWER goes out as 0x57 and GET_PWR as 0x38.
        /// </summary>
        private const char MPC_MAIN_S = '0';
        private const char MPC_MAIN_H = '1';
        private const char MPCR_DIRETO = '2';
        private const char GET_JSTATUS = '3';
        private const char GET_JSTATUS1 = 'g';
        private const char SET_JTAG_TIC = 'A';
        private const char READ_DUE_VID = 'v';
        private const char GET_TESTE = 'T';
        private const char SETPOWER = 'W';
        private const char GET_PWR = '8';
        private const char SET_PIO = 'P';
        private const char READF = 'R';
        /// <summary>
        /// Raw byte, not a character. send_line_s19 puts it at the head of every record it builds.
        /// </summary>
        private const byte WRITF = 0x92;

        private System.IO.Ports.SerialPort serialPort1;
        /// <summary>
        /// Every serialPort1.Write in this file sends exactly this many bytes of str_OutBuffer,
        /// however short the command is, so bytes past the command still hold whatever an earlier
        /// command left there.
        /// </summary>
        private const int USB_BUFFER = 504;
        private const int USB_FRAME_SIZE = 504;
        /// <summary>
        /// Handle passed to _Write_PicWinUSB by the ID and power commands, each of which writes 15
        /// bytes of OutBuffer.
        /// </summary>
        IntPtr iHandle = IntPtr.Zero;
        IntPtr hDev2 = IntPtr.Zero;
        private const string FTP1 = "ATP9GVDEMO_";
        private const string FTP2 = ".TXT";

        #endregion

        #region Resources
        System.Reflection.Assembly _assembly;
        System.IO.StreamReader _textStreamReader;
        string[] str_out;
        string[] str_lan;

        bool net_conectada = false;
        #endregion
        #region atrb
        #region Serial Port

        private uint id_link = 0x48415645;

        bool received_serial;
        bool serial_timerout;
        bool serial_test;
        bool due_updated;
        bool Pin_Changed;

        #endregion

        #region USB Control

        #endregion

        #region ID and versions

        uint id_license;
        uint id_maquina;
        uint id_compare;
        bool boot_rom;
        bool s19;
        bool pin_cdc;
        bool power;

        /// <summary>
        /// Only the low 16 bits are compared, against the type field that get_id_lic decodes.
        /// </summary>
        const uint CODE_SOFT = 0xAADD2047;
        const uint CODE_SOFT_DEV = 0xAADD5050;
        const string NOME_SOFT1 = "ATP9GV_*.LIC";
        /// <summary>
        /// Wildcard pattern for DirectoryInfo.GetFiles in get_dir_lic and get_dir_lic_01.
        /// </summary>
        const string NOME_SOFT = "TELDAZO_E837GF9GV_*.LIC";
        /// <summary>
        /// Pattern for the prepaid license file. CODE_SOFT_PRE plays the same role for it that
        /// CODE_SOFT plays for the normal license.
        /// </summary>
        const string NOME_SOFT_PRE = "ATP_PREPAGO_*.lic";
        const uint CODE_SOFT_PRE = 0xAA553004;
        const string dir_datalimite = "C:\\User\\";

        bool expired;

        #endregion
        #region MPC Ids

        const uint ID_SPC9GV = 0x0000E02A;
        const uint ID_MPC5565 = 0x00001618;
        const uint ID_MPC5534 = 0x00001318;
        const uint ID_MPC5604 = 0x0000E43A;
        const uint ATPML_ADD = 0x1AABB;
        uint ATPML01;
        #endregion
        const string liberademo04 = "201421012014D";
        #endregion

        #region PIC CONTROL

        /// <summary>
        /// 3 × 1024 × 1024 bytes. Outside demo mode, max_read is this value minus one.
        /// </summary>
        const int BUFFER_BFIFO_LEN = 3145728;
        uint bytesWritten;

        public byte data1, data2;

        public ushort maddr;

        public byte[] buffer1;

        public byte[] buffer2;

        int mpc_size;
        int bar;
        uint length_rom;
        uint _idn;
        string lbmsg;

        int vbar = 0;

        int pbbfifo = 0;
        uint count_freme = 0;

        /// <summary>
        /// Completion handshakes: a sender clears ret_simple or ret_ok before writing and then
        /// spins until the flag turns true again.
        /// </summary>
        bool ret_simple = false, ret_ok = false, diplay_do;
        
        int pfra = 0;
        int ctbf = 0;
        int pbout = 0;

        uint hex_addr;
        uint pwr_milivolts;
        byte rcode;
        bool loader_drive;
        bool load_spc5;
        /// <summary>
        /// Set by the Escape key. Every wait loop in this file exits when it is true, and most
        /// senders reset it to false before writing.
        /// </summary>
        bool escape;
        bool mpcprog;
        bool ler16k;
        bool mpcread;
        bool mpc_teste;
        bool _eraall;
        /// <summary>
        /// gkey is true while Escape is held and is cleared on key up. The USB wait loops copy it
        /// into escape, so holding the key keeps cancelling.
        /// </summary>
        bool gkey, resete_mpc;

        bool teste_ret;
        bool get_cs;

        bool read_idmpc;
        bool dadosecu;
        int pgt;

        uint mpc_base_addr;
        uint mpc_addr_read;
        uint mpc_addr_write;
        uint mpc_addr_buffer;
        int str_addr;

        uint reprog;
        int max_read;
        uint max_prog;
        uint val;

        uint addr_sdrv;

        int bar_rw;
        int bar_max;


        bool app_status;
        bool teste_pin;
        uint run_timer;
        byte pinos;

        /// <summary>
        /// Raw one-byte commands of the kind getsys sends in byte 0.
        /// </summary>
        private const byte RSTSYS = 0x9A;
        private const byte GETSTAT = 0x9B;
        private const byte BOOT = 0xA1;
        private const byte ROM = 0xA0;
        #endregion
        #region STATUS DE PROCESSO

        bool writf, readf, atualizar, read_while, aberto, conectado;
        bool show_dsp;
        bool bres;
        #region DISPLAY

        /// <summary>
        /// lb_text routing codes. SCRRT_ADDLIN and RTB_ADDL share the value 3. Codes with no case
        /// in lb_text, such as 5, 40 or 60, fall to the default branch: non-empty text goes to
        /// lb_sys, and empty text changes nothing.
        /// </summary>
        private const int SCRRT_ADDLIN = 3;
        private const int RTB_ADDL = 3;
        private const int SCRRT_CLEAR = 2;
        private const int SCRRT_TXTTXT = 5;
        private const int RTBH_ADDLIN = 43;
        private const int RTBHT_CLEAR = 42;
        private const int RTBHT_TXTTXT = 45;
        private const int LB_USB = 7;
        #endregion

        uint _IDR, _IDM, _XOR;
        bool pingpong;

        /// <summary>
        /// Filled by get_lic_prepago. get_lic_pre checks its high 16 bits against the board ID and
        /// its low 16 bits against the date value.
        /// </summary>
        uint id_pprepago;
        uint t_pre;

        /// <summary>
        /// While true, each timer1 tick adds one to t_pre.
        /// </summary>
        bool timer_prepago;

        /// <summary>
        /// Records consumed in order by atapml_update, which stops at the "FIM" sentinel. Each
        /// record needs at least six characters and whole hex pairs after its first four
        /// characters, and the sentinel must stay last or the index runs past the list.
        /// </summary>
        public readonly string[] boot_loader_rom31 = {
       
        "0FF000224000C2080B122D138E00000A810845B47F01000FFF007F8000B07C7F02000EC0007F025FFEF01771903603003C1E69609B",
        "3E9B001861FE280ACC1A10EA001C109630C95EFEF01771B16A89003157431046634A6505E75AFF730C17FF309433433C3CD005005F",
        "66FD01C84A078E8505903A032D2C109630C150C5634ADC69003055025B4A3C97FF7C16A760BC40C17FF309C8C83030652D76188333",
        "32522B635D060C000C1C0480036110C55D2B00E8810BE23603C2003918040C1B000C2E0136003101C139AB4EC2004A8590C5D96010",
        "51CA3803B6B8039501A38175424E81046D01ED773FFF098C08C063028C3295B8C0B257C3588A51E9BB8C3251F316465806731A5C000",
        "7E28082418D30303006A10B980E7005C04651DFB040A102203FD682CF461163A12E206335AC9031B09B101062A53C70D4004E6B874",
        "1D0F006E010C4F7E620D305F1DC011009CB200BB1C45006E1EAE014667746702E6080668001A00C397630008B0010C0C8054028E4A",
        "08091F581372014C0C7F3830C00000000000305C620A140E900A1400081102751E011A081418B01240010810821658F01A06000C58",
        "00007E248752E0863A62000100CE08066200103C0281078109804B1BFD100700B73026D1D7705608001F4D04130F300C2F33682195",
        "2606C4C4003000AC194509C221062E0F800483E067217B26534100AC1994044A0D5B915800093706C9C2B102829B010496180A34DA",
        "42076112BF209C3B0B20DD20E445096B150248040C40615F60AA45A8002008C65D4502094D0130A5796D692EE300CC20C0653E5100",
        "0000C385000427086E66B10E850006050A048550ED60C2A24802A006112F0003061380064D00170C1C60A80C0000D8F022E7001B00",
        "47270EC51894207F700B80063547F200C4000D8A0300686B00191ACE10465444005506250F61A71947DA6C410C30003006279A5007",
        "0A00A4040D11C2010D0060016590517D72FB026E010C290C442F0003C3006060290000030103B05CFA0B009411C2040D0344041201",
        "DD801F440A422000005B603019F32100040000B9C83033A27EE3A410980C40FA00FA08100F37062140184413521E0402BE928C2401",
        "14797D3007132D62585A5BA40B800B94C160100616CC4000172055B58000010504050A35E7F03F2E6103850FEF015F69BDFB14AC1A",
        "B433CE18BFC36010606DAA61371007BD7E853E1401371086394208003C880882000F206D11A0062F077CC108140C625C2F831932982",
        "00D61242081E0C5C0804F24B06BF3B53A7916408C916012AF80CC1F61C007835D285C4ED30E301169BB9538406000140C116054C2C9",
        "D5F308C100ED1E645A011B16D305F01979B20219D77E7A5203CA5C440C300105A6640CB8DA58974D058E01220B7D30E6CEB7201102C",
        "DD92D080E1068015408F2D2E001A1FC26A03030C7C2D3D64B72B04E91205ED212ABA0D39BFF786045EB921049B4E5024C6F62001FCE",
        "F700820DC3F90463211817BF2A8286014C021080FDF09653204C064D0F6005026308BBC531E13F0E14E0ED87B8124200733824150B",
        "6000027000033600CF40FF0A91C206EB10A583A8001000FF341E026E1500F74008B1FA84C128860E22ED18D1026002009B3835F440",
        "A9F01B10702AC0040560592B015B0E56098E7FC347A81B241717E9303FA80E80244D8615D331404BB0414027E08C0B172CF08E100DF",
        "005C1C00DF3AACCE0459E516CBC31078FF80F00D220DDF7B128381B40064003E1D83A8C00056051403157400F833130863071F0041",
        "EF21F306C7FFFB000CA71D6CB8007870A40D0003005311F9332C00035228500F0002781E100323B97F04C029031223CC3375003385",
        "E8CAFB6719E001C624BEFF00A2A85C317F0026FB87C812FF9C8E2201108CF21F160B2A00F11738B9B8091643DC068D01CD85D5FF80",
        "8C763020645E01AB01011CFC14DAFB16017B1A00220210890C5A142D14967E010080210371062E1B74F67E04DEC418C42BF02A4645",
        "0380017426003488010C9D387641FA158140A8007045007C301A5FB1A3FA52C32F1BFC6C9A802181F0013E10077F554B3018CB7C488",
        "FD88032350D0C7A5382046DA82613C032D169E50811208BE0876032A20021C0C0320032D009C0004851811D060C12D101A268EC5162",
        "EC020103C51AF41FB2170EC5109E2C3988860DFB883463802B1834030C2930B0657AD5520633303DC00702241C148C4C2001F00189",
        "2001083AC32BFF020C1B00038602393C0D035E862005D7062E8C000D07821B521010001EBD7C03C80EB0B22C69C00289405E4B4140",
        "8414772010EA6DF81D50017C14540468FFFF0D042FF5051F5E07814F030D15005C035320FF200607F0046E11903203C00226C0E3F14",
        "A6FF00023F0730C0F3E9F5240C711F50209B1790036F3C0401B91D567202AC76814A482004311B75CF01000C68322000875516833B1F",
        "06098C7B1DE10F760A504A185E8E0A901787D3101DB2F1E2011EF1F30180F1C23B030208A41C3E028A0BFE02E22080C9B230C88A116",
        "438B850B36D0C61F7500FF5F184F11A52EDE50180010806F850BE4C002542150BB2E96232F005D295B30D470B646A5C011F5E7FA98",
        "26408318F1210008F821C071FEDFB22B800231085200906A614B207F0A0060461329011C692C07E1A90423006061F28100C23B401EA2",
        "3F8184380A3D180B033C9A6201FB81E72266A1BD20858B002700BC0477C03F40A25C30001246900E0B71845A01F828BE030E704E81C1",
        "0C3B2010207D415A190200C80D108A2F8F24030D91200A40BB962001B3F48C1F020B70070509BB10E47C702800321E80C161211D0318",
        "A7273E39F6008394F31C211993400339057370F0C00150E6620810C20004C00A0190D102781F35656510228E54A03100C56037832ABE",
        "210A2775180940E5380F4580017DB5283680206080508C161029B040A71FCC00BC2BCD30066E003D0363BF443640F001E70B272D034C",
        "DA01A59B148826400813026D3501901223801D816BƎ7FF1D02,",
        "FIM",

        };
        /// <summary>
        /// Holds the whole text of an embedded resource, read by atapml_update1 or loader_exe
        /// before it is split into lines.
        /// </summary>
        string LD_MPC = "";


        /// <summary>
        /// Path built by the get_dir_lic* methods and then opened by get_id_lic and
        /// get_lic_prepago, so a search must run before each decode.
        /// </summary>
        string name_file;
        #endregion

        #region Utilitys
        /// <summary>
        /// Sends boot_loader_rom31 one record at a time. Each line is turned into a WRITF record in
        /// OutBuffer and handed to mpc_outs, with a 4 ms pause between records and the running line
        /// count shown in lb_update. The loop stops at "FIM" or as soon as escape is set.
        /// </summary>
        void atapml_update(string fdrive)
        {
           
            string str = " ";
            string str1 = "0";
            int ln = 0;
            int k = 0;
            List<string> loader = new List<string>();
            // Copied into a List so it can be indexed with k. Without the "FIM" sentinel, k would
            // run past the end and throw.
            loader.AddRange(boot_loader_rom31);

            pbbfifo = 0;
            while (str != "FIM" && (escape == false)) // linha por linha s19
            {
                str1 = loader[k++];
                str = str1;
                // The sentinel is caught here, before conversion, so "FIM" itself is never sent.
                if (str == "FIM")
                {
                    break;
                }
                ln++;
                conevert_line_s19(str1);
                // The same pre-send state that getsys sets: ret_ok true, show_dsp false, and the
                // FIFO position back at 0.
                ret_ok = true;
                show_dsp = false;
                pbbfifo = 0;
                mpc_outs();
                Thread.Sleep(4);
                // Code 8 shows the count in lb_update. The empty call after the loop clears it.
                lb_text(ln.ToString(), 8);
            }
            loader.Clear();
            lb_text("", 8);

        }
        /// <summary>
        /// Same sending loop as atapml_update, but the records come from the embedded resource
        /// "ATPMFlasher.ATPROM.txt" through _assembly, which the constructor sets. A first pass
        /// collects lines up to and including "END", and a second pass sends them until "FIM". The
        /// resource must hold "FIM" before "END": without "END" the collecting loop keeps adding
        /// null lines, and without "FIM" the "END" line reaches conevert_line_s19, which throws.
        /// </summary>
        void atapml_update1()
        {
            
            string str = " ";
            int ctl = 0;
            int count = 0;
            try
            {
                // A missing resource makes GetManifestResourceStream return null, and the
                // StreamReader constructor then throws. The catch turns that into a message box
                // and an early return.
                _textStreamReader =
                new System.IO.StreamReader(_assembly.GetManifestResourceStream("ATPMFlasher.ATPROM.txt"));
            }
            catch
            {
                MessageBox.Show("Error accessing resources!");
                return;
            }
            LD_MPC = _textStreamReader.ReadToEnd();
            List<string> loader = new List<string>();
            StringReader sr = new StringReader(LD_MPC);
            loader.Clear();
            while (str != "END")
            {
                str = sr.ReadLine();
                loader.Add(str);
            }
            sr.Close();
            str = "";
            pbbfifo = 0;
            while (str != "FIM" && (escape == false)) // linha por linha s19
            {
                // count indexes the collected lines. It advances only after the sentinel check, so
                // on "FIM" nothing is sent.
                str = loader[count];
                if (str == "FIM")
                {
                    break;
                }
                count++;
                ctl++;
                conevert_line_s19(str);
                ret_ok = true;
                show_dsp = false;
                pbbfifo = 0;
                mpc_outs();
                Thread.Sleep(4);
                lb_text(ctl.ToString(), 8);
            }
            loader.Clear();
            lb_text("", 8);

        }
        /// <summary>
        /// Removes the first four and the last two characters of a record line and passes the
        /// middle to send_line_s19. For example, a 20-character line yields Substring(4, 14),
        /// characters 4 to 17. It always returns true. A line shorter than six characters makes the
        /// length negative, and Substring throws ArgumentOutOfRangeException.
        /// </summary>
        bool conevert_line_s19(string ls19)
        {
            string str;
            int ke = 4;

            str = ls19.Substring(ke, ls19.Length - 6);
            send_line_s19(str);
            return true;
        }
        /// <summary>
        /// Builds one write record in OutBuffer. Byte 0 is WRITF, bytes 1 and 2 come from the first
        /// two hex pairs, byte 3 is the data count, byte 4 is set to 1, and the remaining pairs go
        /// from byte 5 onward. Bytes after the last data byte keep their earlier contents.
        /// </summary>
        void send_line_s19(string str)
        {
            int i = str.Length;
            int j = 0;
            byte b;
            int count = 0;

            // The data count is the number of hex pairs minus the two address pairs. For a
            // 14-character string: 14/2 = 7 pairs, minus 2 gives 5 data bytes, written to
            // OutBuffer[5..9] from characters 4 to 13. With an odd length, integer division drops
            // the last character.
            i /= 2;
            i -= 2;
            OutBuffer[0] = WRITF;

            char gfirst = str[count++];
            char gsecond = str[count++];
            b = convert_ah(gfirst, gsecond);
            OutBuffer[1] = b;

            gfirst = str[count++];
            gsecond = str[count++];
            b = convert_ah(gfirst, gsecond);
            OutBuffer[2] = b;

            OutBuffer[3] = (byte)i;
            OutBuffer[4] = 1;

            j = 5;
            for (int k = 0; k < i; k++)
            {
                gfirst = str[count++];
                gsecond = str[count++];
                b = convert_ah(gfirst, gsecond);
                OutBuffer[j++] = b;
            }
        }
        /// <summary>
        /// Sends a one-byte command through mpc_outs with the usual pre-send state and returns
        /// false only when mpc_outs reports failure.
        /// </summary>
        bool getsys(byte cmd)
        {
            OutBuffer[0] = cmd;
            pbbfifo = 0;
            ret_ok = true;
            show_dsp = false;
            if (mpc_outs() == false)
            {
                return false;
            }
            
            return true;
        }
        /// <summary>
        /// Turns two hex digits into one byte, with a as the high nibble and b as the low nibble.
        /// Only '0'–'9' and uppercase 'A'–'F' are recognised. Any other character, including
        /// lowercase, leaves its nibble at 0, so ('a','5') gives 0x05.
        /// </summary>
        public byte convert_ah(char a, char b)
        {
            uint ahi = 0x0, alo;

            switch (a)
            {
                case '0':
                    ahi = 0x0;
                    break;
                case '1':
                    ahi = 0x01;
                    break;
                case '2':
                    ahi = 0x02;
                    break;
                case '3':
                    ahi = 0x03;
                    break;
                case '4':
                    ahi = 0x04;
                    break;
                case '5':
                    ahi = 0x05;
                    break;
                case '6':
                    ahi = 0x06;
                    break;
                case '7':
                    ahi = 0x07;
                    break;
                case '8':
                    ahi = 0x08;
                    break;
                case '9':
                    ahi = 0x09;
                    break;
                case 'A':
                    ahi = 0x0A;
                    break;
                case 'B':
                    ahi = 0x0B;
                    break;
                case 'C':
                    ahi = 0x0C;
                    break;
                case 'D':
                    ahi = 0x0D;
                    break;
                case 'E':
                    ahi = 0x0E;
                    break;
                case 'F':
                    ahi = 0x0F;
                    break;
            }
            alo = 0x0;
            uint retx = ahi;
            switch (b)
            {
                case '0':
                    alo = 0x0;
                    break;
                case '1':
                    alo = 0x01;
                    break;
                case '2':
                    alo = 0x02;
                    break;
                case '3':
                    alo = 0x03;
                    break;
                case '4':
                    alo = 0x04;
                    break;
                case '5':
                    alo = 0x05;
                    break;
                case '6':
                    alo = 0x06;
                    break;
                case '7':
                    alo = 0x07;
                    break;
                case '8':
                    alo = 0x08;
                    break;
                case '9':
                    alo = 0x09;
                    break;
                case 'A':
                    alo = 0x0A;
                    break;
                case 'B':
                    alo = 0x0B;
                    break;
                case 'C':
                    alo = 0x0C;
                    break;
                case 'D':
                    alo = 0x0D;
                    break;
                case 'E':
                    alo = 0x0E;
                    break;
                case 'F':
                    alo = 0x0F;
                    break;
            }
            // Example: ('3','C') gives ahi 0x3 and alo 0xC, and 0x3 << 4 plus 0xC is 0x3C.
            retx <<= 4;
            retx += alo;
            return (byte)retx;
        }
        /// <summary>
        /// Validates the prepaid license. get_lic_prepago must first decode it into id_pprepago.
        /// The high 16 bits must then equal those of id_compare. When a network connection exists,
        /// the low 16 bits must equal a number built from the current date. With no connection it
        /// shows a message and falls through to return false, so true comes only from a connected
        /// date match.
        /// </summary>
        public bool get_lic_pre()
        {
            uint i;

            if (get_lic_prepago() == true)
            {

                i = id_pprepago;

                uint boarUsb = id_compare;

                // Only the upper halves are compared. For example, 0x12340005 and 0x1234FFFF match
                // here.
                uint id_serial1 = i & 0xFFFF0000;
                boarUsb &= 0xFFFF0000;

                if (id_serial1 != boarUsb)
                {
                    lb_text("Licença inválida", 3);
                    return false;
                }
                if (!HasConnection())
                {
                    lb_text(" LAN NET: Desconected ", 3);
                }
                else
                {
                    string ano = "";
                    string mes = "";
                    string m3 = "";

                    DateTime d00 = DateTime.MinValue;
                    d00 = GetDateTime();

                    ////deleta barra
                    m3 = d00.Date.ToString().Replace("/", "");

                    //move strings
                    ano = m3.Substring(0, 4);
                    // The year is characters 0–3 of the slash-stripped date text. The single month
                    // digit is character 7, or character 5 when character 7 is '0'. The character
                    // positions follow whatever the current culture's DateTime.ToString produces.
                    mes = m3.Substring(7, 1);
                    if (mes == "0")
                    {
                        mes = m3.Substring(5, 1);
                    }
                    else
                    {
                        mes = m3.Substring(7, 1);
                    }

                    //converte
                    int valdata = convertToInt(ano + mes) & 0xffff;
                    // valdata is the year followed by that one digit, read as a decimal and masked
                    // to 16 bits. It must equal the license's low 16 bits exactly.
                    i = id_pprepago;
                    i &= 0xffff;
                    if (valdata != i)
                    {
                        lb_text("Licença Expirada!", 3);
                        return false;
                    }
                    lb_text("Licença válida hoje", RTBH_ADDLIN);
                    return true;
                }

            }
            return false;
        }
        /// <summary>
        /// Decodes the normal license. It first locates the file in the working folder and then in
        /// the fixed folder, and reads up to 9 KiB. Each field byte is the difference of two file
        /// bytes 1024 apart, taken modulo 256. Four such bytes form id_license, most significant
        /// first, and two more fields must pass a checksum test and match the low 16 bits of
        /// CODE_SOFT. On any failure id_license is set to 0 and false is returned.
        /// </summary>
        public bool get_id_lic()
        {
            uint i;
            int value;
            uint value2;

            byte[] file1 = new byte[9 * 1024];
            id_license = 0;

            lb_text("", RTBHT_CLEAR);
            // Each call to get_dir_lic_01 overwrites name_file, so the second search replaces the
            // first one's path.
            if (get_dir_lic_01(@".\") == false)
            {
                if (get_dir_lic_01("C:\\Syrivan\\ATPLIC\\") == true)
                {
                    lb_text("License lá", RTBH_ADDLIN);
                }
                else
                {
                    id_license = 0;
                    lb_text("Licença não encontrada", 40);
                    return false;
                }
            }
            System.IO.FileStream fsSource = new System.IO.FileStream(name_file,
            System.IO.FileMode.Open, System.IO.FileAccess.Read);
            // The buffer holds 9216 bytes, so a larger file throws in Array.Clear. A file shorter
            // than 4401 bytes leaves the higher offsets at zero, because the array is new.
            int oi = (int)fsSource.Length;
            Array.Clear(file1, 0, oi);
            fsSource.Read(file1, 0, oi);
            fsSource.Close();

            i = 0;
            // Example: bytes 0x90 and 0x20 give 0x70, while 0x10 and 0x20 give −16, which the byte
            // cast wraps to 0xF0.
            value2 = (byte)(file1[4352] - file1[3328]);
            i |= value2 << 24;
            value2 = (byte)(file1[4368] - file1[3344]);
            i |= value2 << 16;
            value2 = (byte)(file1[4384] - file1[3360]);
            i |= value2 << 8;
            value2 = (byte)(file1[4400] - file1[3376]);
            i |= value2;

            id_license = i;

            // The sum of the four ID bytes modulo 256. For ID 0x01020304: 0x07 from the low two
            // bytes, plus 0x02, plus 0x01, gives 0x0A.
            byte checksum = (byte)((byte)(i + (i >> 8)) + (byte)(i >> 16) + (byte)(i >> 24));

            // The stored checksum byte comes from offsets 4392 and 3368, decoded the same way.
            i = (byte)(file1[4392] - file1[3368]);
            value = (int)i;
            if (checksum != value)
            {
                lb_text("License get tipo ck error", RTBH_ADDLIN);
                id_license = 0;
                return false;
            }

            // Two more decoded bytes form a 16-bit type, high byte first, which must equal the low
            // half of CODE_SOFT.
            i = (byte)(file1[4360] - file1[3336]);
            i <<= 8;
            i += (byte)(file1[4376] - file1[3352]);
            value2 = CODE_SOFT;
            value2 &= 0xFFFF;

            if (value2 != i)
            {
                lb_text("License get tipo error", RTBH_ADDLIN);
                id_license = 0;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sets name_file to dir followed by the names of all matches joined together, then tests
        /// that path. Zero matches leave only the folder path, and File.Exists is false for a
        /// folder. Several matches make a combined name that does not normally exist. In practice
        /// true needs exactly one match, and dir must end in a separator. GetFiles throws if dir is
        /// missing.
        /// </summary>
        public bool get_dir_lic(string dir)
        {
            DirectoryInfo di = new DirectoryInfo(dir);
            FileInfo[] Files = di.GetFiles(NOME_SOFT);

            name_file = dir;
            foreach (FileInfo file in Files)
            {
                string fname = file.Name.ToString();
                name_file += fname;
            }
            if (File.Exists(name_file))
                return true;
            return false;
        }
        /// <summary>
        /// Same one-match rule as get_dir_lic, but it returns false for a missing folder before
        /// GetFiles can throw.
        /// </summary>
        public bool get_dir_lic_01(string dir)
        {
            if (!System.IO.Directory.Exists(dir))
            {
                return false;
            }
            DirectoryInfo di = new DirectoryInfo(dir);
            FileInfo[] Files = di.GetFiles(NOME_SOFT);

            name_file = dir;
            foreach (FileInfo file in Files)
            {
                string fname = file.Name.ToString();
                name_file += fname;
            }
            if (File.Exists(name_file))
                return true;
            return false;
        }
        /// <summary>
        /// Same decoding as get_id_lic, applied to the prepaid file. The ID goes into id_pprepago
        /// and the type is compared with the low 16 bits of CODE_SOFT_PRE. An empty file shows
        /// "vazio" and returns false.
        /// </summary>
        public bool get_lic_prepago()
        {
            uint i;
            int value;
            uint value2;

            byte[] file1 = new byte[9 * 1024];
            id_pprepago = 0;

            lb_text("", RTBHT_CLEAR);
            if (get_dir_lic_prepago("prepago") == false)
            {
                id_pprepago = 0;
                return false;
            }
            // Substring(2) removes the leading ".\" that get_dir_lic_prepago puts in front, so the
            // file opens relative to the current directory.
            System.IO.FileStream fsSource = new System.IO.FileStream(name_file.Substring(2, name_file.Length - 2),
            System.IO.FileMode.Open, System.IO.FileAccess.Read);
            int oi = (int)fsSource.Length;
            Array.Clear(file1, 0, oi);
            fsSource.Read(file1, 0, oi);
            fsSource.Close();

            if (oi == 0)
            {
                lb_text("vazio", 3);
                return false;
            }

            //getid----
            i = 0;
            value2 = (byte)(file1[4352] - file1[3328]);
            i |= value2 << 24;
            value2 = (byte)(file1[4368] - file1[3344]);
            i |= value2 << 16;
            value2 = (byte)(file1[4384] - file1[3360]);
            i |= value2 << 8;
            value2 = (byte)(file1[4400] - file1[3376]);
            i |= value2;


            id_pprepago = i;

            byte checksum = (byte)((byte)(i + (i >> 8)) + (byte)(i >> 16) + (byte)(i >> 24));

            i = (byte)(file1[4392] - file1[3368]);
            value = (int)i;

            if (checksum != value)
            {
                lb_text("License get tipo ck error", 3);
                id_license = 0;
                return false;
            }


            i = (byte)(file1[4360] - file1[3336]);
            i <<= 8;
            i += (byte)(file1[4376] - file1[3352]);
            value2 = CODE_SOFT_PRE;
            value2 &= 0xFFFF;

            if (value2 != i)
            {
                lb_text("License get tipo error", RTBH_ADDLIN);
                id_license = 0;
                return false;
            }
           
            return true;
        }
        /// <summary>
        /// Searches only the current directory ".\", whatever is passed in, and follows the same
        /// exactly-one-match rule as get_dir_lic.
        /// </summary>
        public bool get_dir_lic_prepago(string dir)
        {
            dir = @".\";

            DirectoryInfo di = new DirectoryInfo(dir);
            FileInfo[] Files = di.GetFiles(NOME_SOFT_PRE);
            name_file = dir;

            lb_text("", 40);
            foreach (FileInfo file in Files)
            {
                string fname = file.Name.ToString();
                name_file += fname;
            }

            if (File.Exists(name_file))
                return true;
            return false;
        }
        /// <summary>
        /// Reads a string of decimal digits as an int, multiplying each digit by 10 raised to its
        /// place from the left. "12345" gives 1×10000 + 2×1000 + 3×100 + 4×10 + 5 = 12345. A
        /// character with no numeric value gives −1 from Char.GetNumericValue and so subtracts its
        /// place value.
        /// </summary>
        static int convertToInt(string a)
        {
            Int32 ret = 0;
            char[] a1 = a.ToCharArray();
            Int32 base1 = a1.Length;

            for (Int32 index = 0; index < a1.Length; index++)
            {

                base1--;
                int charval = (int)Math.Pow(10, base1);
                ret += (int)Char.GetNumericValue(a1[index]) * charval;
            }
            return ret;
        }
        /// <summary>
        /// Sends GET_PWR over the serial port, waits for the reply, and turns ten reply bytes into
        /// millivolts. The result goes to lb_pwr, with an extra note when it is below 12000 mV. It
        /// returns false only when the wait is cancelled.
        /// </summary>
        public bool get_pwr()
        {

            int timeOut = 0;

            ret_ok = true;
            ret_simple = false;
            // Resetting escape here throws away any earlier cancel, so only an Escape pressed
            // during this wait stops it.
            escape = false;
            str_OutBuffer[0] = System.Convert.ToByte(GET_PWR);
            serialPort1.Write(str_OutBuffer, 0, USB_BUFFER);
            while ((ret_simple == false) && (escape == false))
            {
                // There is no time limit. After 200 fast 2 ms polls, the loop slows to 200 ms
                // steps and shows the counter, and only ret_simple or escape ends it.
                if ((timeOut = timeOut + 1) > 200)
                {
                    lb_text("Get_pwr" + timeOut.ToString(), 1);
                    Thread.Sleep(200);
                }
                else
                    Thread.Sleep(2);
            }

            pwr_milivolts = 0;
            if (escape == true)
            {
                lb_text("Op = Canselada...: Get_pwr", 1);
                return false;
            }
            // rdBuffer[2] to rdBuffer[11] are ten samples. Their sum over 10 is an integer
            // average, then scaled by 144.
            for (int i = 2; i < 12; i++)
            {
                pwr_milivolts += rdBuffer[i];
            }

            pwr_milivolts /= 10;
            pwr_milivolts *= 12;
            pwr_milivolts *= 12;
            uint ip;
            uint dp;
            // Example: all ten bytes at 100 give a sum of 1000, an average of 100, and 14400 mV.
            // ip is 14400/100/10 = 14 and dp is 14400 % 1000 = 400, shown as "Power 14.400 V" with
            // no low warning. The largest possible value is 255 × 144 = 36720 mV.
            ip = pwr_milivolts / 100;
            ip /= 10;
            dp = pwr_milivolts % 1000;
            lb_text("Power " + ip.ToString("00") + "." + dp.ToString("000") + " V", 90);
            if (pwr_milivolts < 12000)
            {
                lb_text("baixa! " + pwr_milivolts.ToString() + " mV", 90);
            }
            return true;
        }
        /// <summary>
        /// /load up mpc and go run
        /// </summary>
        public bool loader_exe()
        {
            // Streams the embedded resource "TELDAZO.ATPROMOUTV1.txt" to the device line by line.
            // The first line is skipped. Each later line is copied character by character into
            // str_OutBuffer and sent as a full 504-byte frame, with a wait for ret_simple and a 4
            // ms pause after each one. The "END" line stops the loop, and a 'G' command follows.
            // The resource must contain "END": otherwise ReadLine returns null and str.Length
            // throws. It returns true unless escape ended a wait.
            string str = "";
            int timeout = 0;
            mpc_addr_read = 0;
            show_dsp = false;
            try
            {
                _assembly = Assembly.GetExecutingAssembly();
                _textStreamReader =
                new System.IO.StreamReader(_assembly.GetManifestResourceStream("TELDAZO.ATPROMOUTV1.txt"));
            }
            catch
            {
                MessageBox.Show("rom: Error accessing resources!");
                return false;
            }
            LD_MPC = _textStreamReader.ReadToEnd();
            StringReader sr = new StringReader(LD_MPC);
            // This first line is read only to skip it. The loop's own ReadLine starts from the
            // second line.
            str = sr.ReadLine();
            lb_text("OSboot " + mpc_addr_read.ToString(), 90);
            while (str != "END")
            {
                str = sr.ReadLine();
                if (str == "END")
                {
                    break;
                }
                // Only the first str.Length bytes are overwritten, so bytes after a short line
                // still hold the longer previous line.
                for (int i = 0; i < str.Length; i++)
                {
                    str_OutBuffer[i] = System.Convert.ToByte(str[i]);
                }
                ret_ok = true;
                ret_simple = false;

                serialPort1.Write(str_OutBuffer, 0, USB_BUFFER);
                while (ret_simple == false && escape == false)
                {
                    Thread.Sleep(1);
                }
                if (escape == true)
                {
                    sr.Close();
                    return false;
                }
                // The counter exists only for progress. Every 101 lines it refreshes lb_pwr with
                // the running line count in mpc_addr_read and starts again.
                if ((timeout = timeout + 1) == 101)
                {
                    lb_text("OSboot " + mpc_addr_read.ToString(), 90);
                    timeout = 0;
                }
                mpc_addr_read++;
                Thread.Sleep(4);
            }
            lb_text("go Run", 90);
            Thread.Sleep(500);
            // 'G' overwrites only byte 0. The rest of the frame still holds the last line sent,
            // and a 500 ms pause comes before it.
            str_OutBuffer[0] = System.Convert.ToByte('G');
            ret_ok = true;
            ret_simple = false;

            serialPort1.Write(str_OutBuffer, 0, USB_BUFFER);
            while (ret_simple == false && escape == false)
            {
                Thread.Sleep(2);
            }
            s19 = false;
            sr.Close();
            return escape == false;
        }
        #endregion
        /// <summary>
        /// Sends 'i' over USB and waits until ret_simple or escape, with no time limit. Holding
        /// Escape ends the wait. The ID is built from reply bytes 4, 5, 2, 3, most significant
        /// first; for example 0x11, 0x22, 0x33, 0x44 give 0x11223344. A second word comes from
        /// bytes 25, 26, 23, 24. All-ones or zero means failure and returns 0. When reply byte 11
        /// is '1' the ID is returned as is; otherwise the second word is ORed in. A cancelled wait
        /// still decodes whatever rdBuffer holds.
        /// </summary>
        uint get_info_id2()
        {
            int tout;
            uint ret;
            uint mcu;
            ret_ok = true;
            show_dsp = false;
            ret_simple = false;
            escape = false;
            hex_addr = 0;

            tbx_id.Text = "";
            lb_text("", SCRRT_CLEAR);
            OutBuffer[0] = System.Convert.ToByte('i');
            if (_Write_PicWinUSB(iHandle, OutBuffer, 15) == false)
            {
                lb_text("USB: error", SCRRT_ADDLIN);
                return 0;
            }
            ret_simple = false;
            tout = 0;
            while ((ret_simple == false) && (escape == false))
            {
                if ((tout = tout + 1) > 100)
                {
                    lb_text("wait info id" + tout.ToString(), 1);
                }
                Thread.Sleep(1);
                if (gkey == true)
                {
                    escape = true;
                }
            }
            ret = 0;
            ret |= rdBuffer[4];
            ret <<= 8;
            ret |= rdBuffer[5];
            ret <<= 8;
            ret |= rdBuffer[2];
            ret <<= 8;
            ret |= rdBuffer[3];

            mcu = 0;
            mcu |= rdBuffer[25];
            mcu <<= 8;
            mcu |= rdBuffer[26];
            mcu <<= 8;
            mcu |= rdBuffer[23];
            mcu <<= 8;
            mcu |= rdBuffer[24];

            if (ret == 0xFFFFFFFF)
            {
                lb_text("ID ERROF ", SCRRT_ADDLIN);
                return 0;
            }
            if (ret == 0)
            {
                lb_text("ID ERRO0 " + ret.ToString("X8"), SCRRT_ADDLIN);
                return 0;
            }
            if (rdBuffer[11] == '1')
            {
                // Reply bytes 10 and 11 are shown as two characters through Encoding.Default,
                // ahead of the ID in hex.
                lb_text("V" + System.Text.Encoding.Default.GetString(new byte[1] { rdBuffer[10] }) + System.Text.Encoding.Default.GetString(new byte[1] { rdBuffer[11] }) + ":ID=" + ret.ToString("X8"), 91);
                return ret;
            }
            ret |= mcu;
            lb_text("V" + System.Text.Encoding.Default.GetString(new byte[1] { rdBuffer[10] }) + System.Text.Encoding.Default.GetString(new byte[1] { rdBuffer[11] }) + ":ID=" + ret.ToString("X8"), 91);
            return ret;
        }
        /// <summary>
        /// Sends 'i' and waits in 50 ms steps. After 150 steps, about 7.5 s, it marks the link as
        /// disconnected and returns 0, and Escape does the same sooner. app_status becomes true
        /// only when reply bytes 64 and 66 hold the two tested values. The ID comes from bytes 28
        /// to 31, most significant first; for example 0x12, 0x34, 0x56, 0x78 give 0x12345678.
        /// All-ones or zero returns 0.
        /// </summary>
        uint get_id_due()
        {
            int tout;
            int bpx = 27;
            uint ret = 0;
            ret_ok = true;
            show_dsp = false;

            ret_simple = false;
            escape = false;
            hex_addr = 0;

            lb_text("", 60);
            lb_text("", SCRRT_CLEAR);

            /////prepara
            OutBuffer[0] = System.Convert.ToByte('i');

            if (_Write_PicWinUSB(iHandle, OutBuffer, 15) == false)
            {
                lb_text("USB: error", SCRRT_ADDLIN);
                return 0;
            }
            ret_simple = false;
            tout = 0;
            while ((ret_simple == false) && (escape == false))
            {
                if ((tout = tout + 1) > 100)
                {
                    lb_text("wait info id  " + tout.ToString() + " ESC = Cansel", 1);
                    if (tout > 150)
                    {
                        conectado = false;
                        return 0;
                    }
                }
                Thread.Sleep(50);
                if (gkey == true)
                {
                    escape = true;
                    conectado = false;
                }
            }
            // A 20 ms pause follows the handshake, before rdBuffer is decoded.
            Thread.Sleep(20);


            lb_text("X40 = "+rdBuffer[64].ToString("X2"),RTBH_ADDLIN);
            app_status = false;
            if (rdBuffer[64] == 0x55 && rdBuffer[66] == 0x4a)
            {
                app_status = true;
            }
            bpx = 28;
            ret = 0;
            ret |= rdBuffer[bpx++]; ret <<= 8;
            ret |= rdBuffer[bpx++]; ret <<= 8;
            ret |= rdBuffer[bpx++]; ret <<= 8;
            ret |= rdBuffer[bpx++];

            if (ret == 0xFFFFFFFF)
            {
                lb_text("ID ERROF ", SCRRT_ADDLIN);
                return 0;
            }
            if (ret == 0)
            {
                lb_text("ID ERRO0 " + ret.ToString("X8"), SCRRT_ADDLIN);
                return 0;
            }
            
            lb_text("ID= " + ret.ToString("X8"),  91);

           
            // A second word from bytes 35 to 38, in the same byte order, is stored in _idn and
            // shown in tbx_nid (code 92). It is not part of the return value.
            bpx = 35;
            _idn = 0;
            _idn |= rdBuffer[bpx++]; _idn <<= 8;
            _idn |= rdBuffer[bpx++]; _idn <<= 8;
            _idn |= rdBuffer[bpx++]; _idn <<= 8;
            _idn |= rdBuffer[bpx++];
            lb_text( "ID= " +_idn.ToString("X8"),  92);
            return ret;
        }
        /// <summary>
        /// Sends '&gt;' and waits, then sends 'i' and waits, and then decodes the ID from bytes 28
        /// to 31 as get_id_due does, without setting app_status or _idn. Neither wait has a time
        /// limit. Because escape is not reset between them, a cancel during the first wait makes
        /// the second wait end as soon as 'i' is written.
        /// </summary>
        uint get_id_due55()
        {
            int tout;
            int bpx = 27;
            uint ret = 0;
            ret_ok = true;
            show_dsp = false;

            ret_simple = false;
            escape = false;
            hex_addr = 0;
            lb_text("", 60);
            lb_text("", SCRRT_CLEAR);

            /////prepara
            OutBuffer[0] = System.Convert.ToByte('>');

            if (_Write_PicWinUSB(iHandle, OutBuffer, 15) == false)
            {
                lb_text("USB: error", SCRRT_ADDLIN);
                return 0;
            }
            ret_simple = false;
            tout = 0;
            while ((ret_simple == false) && (escape == false))
            {
                if ((tout = tout + 1) > 500)
                {
                    lb_text("wait Exit App" + tout.ToString(), 1);
                }
                Thread.Sleep(1);
                if (gkey == true)
                {
                    escape = true;
                }
            }

            OutBuffer[0] = System.Convert.ToByte('i');

            if (_Write_PicWinUSB(iHandle, OutBuffer, 15) == false)
            {
                lb_text("USB: error", SCRRT_ADDLIN);
                return 0;
            }
            ret_simple = false;
            tout = 0;
            while ((ret_simple == false) && (escape == false))
            {
                if ((tout = tout + 1) > 500)
                {
                    lb_text("wait info id" + tout.ToString(), 1);
                }
                Thread.Sleep(1);
                if (gkey == true)
                {
                    escape = true;
                }
            }
            Thread.Sleep(20);
     
            
            lb_text("X40 = " + rdBuffer[64].ToString("X2"), RTBH_ADDLIN);
            bpx = 28;
            ret = 0;
            ret |= rdBuffer[bpx++]; ret <<= 8;
            ret |= rdBuffer[bpx++]; ret <<= 8;
            ret |= rdBuffer[bpx++]; ret <<= 8;
            ret |= rdBuffer[bpx++];

            if (ret == 0xFFFFFFFF)
            {
                lb_text("ID ERROF ", SCRRT_ADDLIN);
                return 0;
            }
            if (ret == 0)
            {
                lb_text("ID ERRO0 " + ret.ToString("X8"), SCRRT_ADDLIN);
                return 0;
            }
            
            lb_text(ret.ToString("X8"), 91);
            return ret;
        }
        /// <summary>
        /// The plain form of the 'i' query: same byte order as get_info_id2 (4, 5, 2, 3), no second
        /// word, no display of the result, and 0 on all-ones or zero.
        /// </summary>
        uint get_info_id()
        {
            int tout;
            uint ret = 0;
            ret_ok = true;
            show_dsp = false;
            ret_simple = false;
            escape = false;
            hex_addr = 0;

            lb_text("", SCRRT_CLEAR);
            OutBuffer[0] = System.Convert.ToByte('i');
            if (_Write_PicWinUSB(iHandle, OutBuffer, 15) == false)
            {
                lb_text("USB: error", SCRRT_ADDLIN);
                return 0;
            }
            ret_simple = false;
            tout = 0;
            while ((ret_simple == false) && (escape == false))
            {
                if ((tout = tout + 1) > 100)
                {
                    lb_text("wait info id" + tout.ToString(), 1);
                }
                Thread.Sleep(1);
                if (gkey == true)
                {
                    escape = true;
                }
            }
            ret = 0;
            ret |= rdBuffer[4]; ret <<= 8;
            ret |= rdBuffer[5]; ret <<= 8;
            ret |= rdBuffer[2]; ret <<= 8;
            ret |= rdBuffer[3];

            if (ret == 0xFFFFFFFF)
            {
                lb_text("ID ERROF ", SCRRT_ADDLIN);
                return 0;
            }
            if (ret == 0)
            {
                lb_text("ID ERRO0 " + ret.ToString("X8"), SCRRT_ADDLIN);
                return 0;
            }
            return ret;
        }
        /// <summary>
        /// Sends SETPOWER with the two argument characters and waits for ret_ok, which is cleared
        /// first, rather than ret_simple. The power field is updated from sw ('1' means on) before
        /// anything is sent, so it changes even when the write fails. It returns false only when
        /// the USB write fails; a cancelled wait still returns true.
        /// </summary>
        public bool set_pwr(char p,char sw)
        {
            int timeOut;

            ret_simple = false;
            ret_ok = false;
            escape = false;

            if(sw=='1')
            {
                power = true;
            }
            else
            {
                power = false;
            }
            OutBuffer[0] = System.Convert.ToByte(SETPOWER);
            OutBuffer[1] = System.Convert.ToByte(p);
            OutBuffer[2] = System.Convert.ToByte(sw);
            if (_Write_PicWinUSB(iHandle, OutBuffer, 15) == false)
            {
                lb_text("USB: error", SCRRT_ADDLIN);
                return false;
            }
            timeOut = 0;
            while ((ret_ok == false) && (escape == false))
            {
                if ((timeOut = timeOut + 1) > 100)
                {
                    lb_text("wait info setpower " + timeOut.ToString(), 1);
                }
                Thread.Sleep(1);
                if (gkey == true)
                {
                    escape = true;
                }
            }
            return true;
        }

        #region Tela
        /// <summary>
        /// Loads the embedded resource "TELDAZO.DRIVER.txt" into str_out, splitting on CRLF or LF,
        /// so an empty last line becomes an empty final element. A missing resource gives a null
        /// stream, and the StreamReader constructor then throws from here. _assembly, which
        /// atapml_update1 also relies on, is set here as well.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            _assembly = Assembly.GetExecutingAssembly();
            _textStreamReader = new StreamReader(_assembly.GetManifestResourceStream("TELDAZO.DRIVER.txt"));
            str_out = _textStreamReader.ReadToEnd().Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            _textStreamReader.Close();
        }
        private void Form1_Load(object sender, EventArgs e)
        {
            // Both threads are background threads, so they do not keep the process alive after the
            // form closes.
            new Thread(ThreadTask_mpc) { IsBackground = true }.Start();
            new Thread(ThreadTask_serialrx) { IsBackground = true }.Start();
        }
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            threads_run = false;
        }
        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            // Sets both escape and gkey. Wait loops check escape, and the USB loops also turn a
            // held gkey back into escape.
            if (e.KeyCode == Keys.Escape)
            {
                escape = true;
                gkey = true;
            }
        }
        private void Form1_KeyUp(object sender, KeyEventArgs e)
        {
            // Only gkey is cleared. escape stays set until the next operation resets it.
            gkey = false;
        }
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The selected index plus one, so an empty selection (index −1) gives 0. Demo mode
            // limits reads to base 0x8000 and a maximum of 0xFFFF; otherwise the base is 0 and the
            // maximum is 3145727, one less than the buffer size.
            mpc_size = comboBox1.SelectedIndex + 1;
            mpc_base_addr = atp_demo ? 0x8000u : 0;
            max_read = atp_demo ? 0xFFFF : BUFFER_BFIFO_LEN - 1;
            max_prog = (uint)max_read;
        }
        /// <summary>
        /// Each handler only sets a request flag and returns at once, so the UI thread is never
        /// held up by a device exchange.
        /// </summary>
        private void button1_Click(object sender, EventArgs e) { read_idmpc = true; }
        private void button2_Click(object sender, EventArgs e) { dadosecu = true; }
        private void button3_Click(object sender, EventArgs e) { read_while = true; }
        private void button4_Click(object sender, EventArgs e) { mpc_teste = true; }
        private void button5_Click(object sender, EventArgs e) { _eraall = true; }
        private void button8_Click(object sender, EventArgs e) { loader_drive = true; }
        private void toolStripMenuItem1_Click(object sender, EventArgs e) { load_spc5 = true; }
        private void fileToolStripMenuItem1_Click(object sender, EventArgs e) { mpcprog = true; }
        private void btn_tstpins_Click(object sender, EventArgs e) { teste_pin = true; }
        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (opd_openw95.ShowDialog() == DialogResult.OK)
            {
                // The chosen path is kept in mpc_prog_dir and shown in lb_arquivo (code 6).
                mpc_prog_dir = opd_openw95.FileName;
                lb_text(mpc_prog_dir, 6);
            }
        }
        private void bt_power_Click(object sender, EventArgs e)
        {
            // Requests the opposite of the current state. With power false, sw is '1', and set_pwr
            // then sets power true.
            char sw = power ? '0' : '1';
            // Runs on its own thread because set_pwr and get_pwr both busy-wait. get_pwr runs
            // after set_pwr returns, so the reading reflects the new state.
            new Thread(() => { set_pwr('1', sw); get_pwr(); }) { IsBackground = true }.Start();
        }
        private void bt_update_Click(object sender, EventArgs e)
        {
            // Cleared before the thread starts, so an Escape from an earlier operation does not
            // stop the update's first iteration.
            escape = false;
            new Thread(() => atapml_update("")) { IsBackground = true }.Start();
        }
        private void timer1_Tick(object sender, EventArgs e)
        {
            // One count per timer interval, only while the prepaid timer flag is on.
            if (timer_prepago) t_pre++;
        }
        /// <summary>
        /// Escreve na tela a partir de qualquer thread; code diz onde.
        /// </summary>
        public void lb_text(string text, int code)
        {
            // A call from a worker thread is repeated on the UI thread through Invoke, which
            // blocks the caller until the control is updated. ObjectDisposedException and
            // InvalidOperationException are caught so output that arrives while the form is
            // closing is dropped instead of crashing the worker.
            if (InvokeRequired)
            {
                try { Invoke(new Action<string, int>(lb_text), text, code); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
                return;
            }
            switch (code)
            {
                case 1: case 11: lb_msg.Text = text; break;
                // Clear codes go through goto case: empty text only clears, while non-empty text
                // clears and then becomes the first line. lb_text("", SCRRT_CLEAR) empties
                // rtb_main, and lb_text("x", SCRRT_CLEAR) leaves only "x".
                case SCRRT_CLEAR: rtb_main.Clear(); if (text != "") goto case SCRRT_ADDLIN; break;
                case SCRRT_ADDLIN: rtb_main.AppendText(text + "\n"); break;
                case RTBHT_CLEAR: rtb_historico.Clear(); if (text != "") goto case RTBH_ADDLIN; break;
                case RTBH_ADDLIN: rtb_historico.AppendText(text + "\n"); break;
                case RTBHT_TXTTXT: rtb_historico.Text = text; break;
                // 0x3E and 0x3F (62 and 63) are the clear and append pair for rtb_cfg, following
                // the same pattern as the codes above.
                case 0x3E: rtb_cfg.Clear(); if (text != "") goto case 0x3F; break;
                case 0x3F: rtb_cfg.AppendText(text + "\n"); break;
                case 6: lb_arquivo.Text = text; break;
                case LB_USB: lb_usb.Text = text; break;
                case 8: lb_update.Text = text; break;
                case 9: lb_2020.Text = text; break;
                case 90: lb_pwr.Text = text; break;
                case 91: tbx_id.Text = text; break;
                case 92: tbx_nid.Text = text; break;
                // Codes 20 and 50 reset the bar, and 52 steps it by its Step value.
                case 20: case 50: pBar1.Value = 0; break;
                case 52: pBar1.PerformStep(); break;
                // The value is clamped to Maximum. For example, bar = 150 with Maximum 100 sets
                // the bar to 100.
                case 53: pBar1.Value = Math.Min(bar, pBar1.Maximum); break;
                case 54: pBar1.Value = Math.Min(bar_rw, pBar1.Maximum); break;
                // Any code not listed ends up here. Non-empty text goes to lb_sys, and empty text
                // leaves lb_sys unchanged.
                default: if (text != "") lb_sys.Text = text; break;
            }
        }
        #endregion
    }
}
