/*
 * Drives the serial link to the board from the form: finding and opening the port, sending command
 * frames and receiving fixed-size frames on a background loop. Outgoing data is staged in
 * str_OutBuffer by _Write_PicWinUSB or _Write_str_WinUSB and then written as USB_BUFFER bytes.
 * ThreadTask_serialrx waits until conectado is set by usb_conecta, then polls the port and hands
 * each full frame to read_port. read_port sorts frames by their first byte and sets the shared
 * flags ret_ok, ret_simple and received_serial, which other code checks. bytetoasc and format_asc
 * convert between nibbles and hex characters, and a few static helpers check internet access or
 * read the time from an HTTP Date header.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Threading;
using System.IO.Ports;
using System.Globalization;
using System.Net;

namespace TELDAZO
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Staging buffer for every outgoing frame. clear_buffer and both _Write_ methods overwrite
        /// it, so its contents last only until the next write.
        /// </summary>
        private Byte[] str_OutBuffer = new Byte[USB_BUFFER + 8];
        private Byte[] OutBuffer = new Byte[USB_BUFFER + 8];
        /// <summary>
        /// Copy of the last general frame, filled by read_port's default case and by
        /// _Read_PicWinUSB.
        /// </summary>
        private Byte[] rdBuffer = new Byte[520];         // 64valores * 8 = 512
        /// <summary>
        /// Receive target for serialPort1.Read. It holds the raw frame before read_port dispatches
        /// it.
        /// </summary>
        private Byte[] rdBuffer_int = new Byte[520];     // 64valores * 8 = 512
        /// <summary>
        /// Collects the 4-byte groups carried by 'N' frames, written at index pbbfifo.
        /// </summary>
        private Byte[] usb_bfifo = new Byte[BUFFER_BFIFO_LEN];
        /// <summary>
        /// Loop condition for ThreadTask_serialrx. Clearing it ends that thread's loops.
        /// </summary>
        private bool threads_run;


        //================================================        
        //================================================        
        public void test_bus()
        {           
            // teste_pin gates one pin-test step. It is cleared only after a successful write, so a
            // failed write is tried again on the next call.
            if (teste_pin)
            {
                System.Threading.Thread.Sleep(100);
                // Frame is the SET_PIO command, 0x5, then the pin state. The length argument 15
                // makes _Write_PicWinUSB copy this buffer raw, without hex expansion.
                OutBuffer[0] = Convert.ToByte(SET_PIO);
                OutBuffer[1] = 0x5;

                // pinos alternates between 2 and 3 on every pass, so each test drives the pins to
                // the other level. The text below describes the new value, for example 3.6v once
                // pinos has become 2.
                if (pinos == 2) pinos = 3;
                else pinos = 2;

                OutBuffer[2] = pinos;

                // With show_dsp off, read_port does not print the acknowledgement. ret_simple is
                // cleared so a later frame can be detected.
                show_dsp = false;
                ret_ok = true;
                ret_simple = false;
                if (_Write_PicWinUSB(iHandle, OutBuffer, 15) == false)
                {
                    lb_text("USB MPC out.... = Erro", SCRRT_ADDLIN);
                    lb_text("USB MPC out.... = Erro", 0x3F);
                }
                else
                {
                    lb_text("", 0x3E);
                    if (pinos == 2) lb_text(" P14 ~ 21:   =  3.6v (20%)OK", 0x3F);
                    else lb_text(" P14 ~ 21:   =  0.0v (<0.5V)OK", 0x3F);

                    lb_text("", 0x3F);
                    lb_text(" P18         =  INT", 0x3F);
                    lb_text(" P18         =  INT", 0x3F);

                    lb_text("", 0x3F);
                    // These instructions ask the user to measure pins on both connectors and
                    // compare the two lists.
                    lb_text(" USE Multimetro, meça os pinos", 0x3F);
                    lb_text(" No Arduino, meça os pinos P14 a P21", 0x3F);
                    lb_text(" No DB25, meça os pino P01 a P08", 0x3F);
                    lb_text(" Faça 2x listas e compare se ok", 0x3F);

                    teste_pin = false;
                }
            }
        }


        //================================================        
        public Byte[] str_to_hex(string s, int count)
        {
            // Parses count pairs of uppercase hex characters into bytes, high nibble first, so
            // "1A" gives 0x1A. The result always has 16 bytes, so count above 16, or s shorter
            // than 2*count, throws IndexOutOfRangeException.
            char c = ' ';
            byte b = 0;
            int py_s = 0;
            int py_d = 0;
            Byte[] MyOutBuffer = new Byte[16];

            for (int x = 0; x < count; x++)
            {
                c = s[py_s++];
                // format_asc returns 0 for a character that is not 0-9 or A-F, so lowercase 'a'
                // becomes 0.
                b = format_asc(c);
                b <<= 4;
                c = s[py_s++];
                b += format_asc(c);
                MyOutBuffer[py_d++] = b;
            }
            return MyOutBuffer;
        }


        //================================================        
        public void clear_buffer(char c)
        {
            // Despite its name, this clears nothing. It stores c in OutBuffer[0] and writes the
            // first 64 bytes of OutBuffer as 128 hex characters into str_OutBuffer, so c = '1'
            // (0x31) becomes "31".
            byte b;
            int py_s_crc = 0;
            OutBuffer[0] = Convert.ToByte(c);
            for (int x = 0; x < 64; x++)
            {
                b = OutBuffer[x];
                b >>= 4;
                str_OutBuffer[py_s_crc++] = Convert.ToByte(bytetoasc(b));

                b = OutBuffer[x];
                b &= 15;
                str_OutBuffer[py_s_crc++] = Convert.ToByte(bytetoasc(b));
            }
        }


        //*************************** ThreadTask_NET
        private void ThreadTask_NET()    
        {
            // Polls once per second until a check succeeds. Each failed check can take up to the
            // 10 s request timeout plus the 1 s sleep.
            bool ret = false;
            int cont_lin = 0;
            while (!ret)
            { 
                ret = IsConnectedToInternet;
                Thread.Sleep(1000);
                cont_lin++;
            }
        }

        // verifica uma conexão Internet
        public static bool IsConnectedToInternet
        {
            get
            {
                // Counts as online only when an HTTP GET answers 200 within 10 s. DNS errors,
                // timeouts and the WebException that GetResponse raises for error statuses all end
                // in the catch and return false.
                try
                {
                    HttpWebRequest myHttpWebRequest = null;
                    HttpWebResponse myHttpWebResponse = null;
                    myHttpWebRequest = (HttpWebRequest)WebRequest.Create("http://www.google.com");
                    myHttpWebRequest.Timeout = 10000;
                    myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();

                    if (myHttpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        myHttpWebResponse.Close();
                        return (true);
                    }
                    else
                    {
                        myHttpWebResponse.Close();
                        return (false);
                    }
                }
                catch
                {
                    return (false);
                }
            }
        }

        //+++++++++++++++++++
        // verifica uma URL 
        public static bool isValidURL(string url)
        {

            // Create runs before the try, so a malformed or unsupported url throws out of this
            // method. Only failures inside GetResponse turn into false.
            WebRequest webRequest = WebRequest.Create(url);
            try
            {

                webRequest.GetResponse();

            }
            catch
            {

                return false;
            }
            return true;
        }

        //+++++++++++++++++++
        // Seleciona uma Data da internet
        public static DateTime GetDateTime()
        {
            // The Date header uses the RFC 1123 layout. With AssumeUniversal the parsed GMT time
            // is returned as local time. Network or format errors propagate to the caller.
            return DateTime.ParseExact(
                WebRequest.Create("http://www.microsoft.com").GetResponse().Headers["date"],
                "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                CultureInfo.InvariantCulture.DateTimeFormat,
                DateTimeStyles.AssumeUniversal);
        }

        //+++++++++++++++++++
        public static bool HasConnection()
        {
            try
            {
                // Checks only that DNS can resolve the name. No HTTP request is made.
                System.Net.Dns.GetHostEntry("www.google.com");
                return true;
            }
            catch
            {
                return false;
            }
        }
        //*************************

        //*************************** ThreadTask_serialrx()
        public void ThreadTask_serialrx()
        {
            int ret = 0;		

	        // Waits for usb_conecta to set conectado, then allows 500 ms to settle. Pin_Changed is
	        // cleared first, so a change flagged before this point is ignored.
	        while (!conectado)
            {
                Thread.Sleep(10);
            }
	
	        Thread.Sleep(500);
	        Pin_Changed = false;
	        while(threads_run)
	        {
		        // verifica se esta conectado
		        if(Pin_Changed)
		        {
			        lb_text("USB: desplugado, ferchar o programa", SCRRT_ADDLIN);
			        lb_text(" USB: DesConectado...", LB_USB);
			        Pin_Changed = false;
			        while(threads_run)
			        Thread.Sleep(2);				        
			        return;
		        }

                try
                {
                    // When not connected, ret keeps its previous value.
                    if (conectado) ret = serialPort1.BytesToRead;
                }
                catch (TimeoutException)
                {
                    throw new System.ArgumentOutOfRangeException("Parameter is out of range.");
                }                

                // read_port is called only once a whole frame is buffered. Partial data waits for
                // the next 2 ms poll.
                if (ret >= USB_FRAME_SIZE)
                {
                    read_port();
                }
                Thread.Sleep(2);
            }
        }
        //*************************

        //*************************** portcom_echo()
        public bool portcom_echo()
        {
            bool ret;
            int py_delay;
            ret = false;
            conectado = false;
           
            lb_text(" USB: Searching... ",LB_USB);
            // Waits, with no time limit, until a port named COM31 exists. The saved PortName
            // setting is not used here.
            while (ret == false)
            {
                String[] ports = SerialPort.GetPortNames();
                foreach (string port in ports)
                {
                    if(port == "COM31") ret = true;
                }
                Thread.Sleep(10);
            }
            // Opens the port with its current settings and discards any stale input.
            serialPort1.Open();
            Thread.Sleep(100);
            serialPort1.ReadExisting();
            // conectado stays false for the whole method. The receive thread then neither polls
            // nor runs read_port, so it cannot consume the reply awaited below.
            conectado = false;       
            received_serial = false;
            py_delay = 200;
            ret_ok = true;
            show_dsp = false;
            hex_addr = 0;
            lb_text("", SCRRT_CLEAR);     // limpa o buffer

            // Sends '1','v'. Because the length is not 15, the frame is padded with spaces and
            // hex-expanded from byte 2 on.
            OutBuffer[0] = Convert.ToByte('1');
            OutBuffer[1] = Convert.ToByte('v');
            ret = _Write_PicWinUSB(iHandle, OutBuffer, USB_BUFFER);
            if (ret == false)
            {
                lb_text("USB = erroget", SCRRT_ADDLIN);
                conectado = false;
                return false;
            }

            System.Threading.Thread.Sleep(100);
            // Waits up to 200 × 10 ms, about 2 s after the first 100 ms, for any reply byte, and
            // shows the countdown.
            while (py_delay > 0 && serialPort1.BytesToRead == 0)
            {
                lb_text(" USB ok: Searching...mode " + (py_delay).ToString() + " " + serialPort1.BytesToRead, LB_USB);
                System.Threading.Thread.Sleep(10);
                py_delay--;
            }
            lb_text("", LB_USB);     // limpa o buffer

            // Any byte counts as an answer. Its content is discarded and the port is closed again
            // before returning true. usb_conecta reopens the port if it is closed.
            if (serialPort1.BytesToRead != 0)
            {
                serialPort1.ReadExisting();
                System.Threading.Thread.Sleep(20);
                serialPort1.Close();
            }
            else
            {
                // With no reply, it asks the user to reset the board and restart, then stays in an
                // endless sleep loop, so this path never returns.
                conectado = false;
                lb_text("USB: mode", LB_USB);
                lb_text(" function Updating or press reset in board, re start app", SCRRT_ADDLIN);
                serialPort1.Close();

                while (true)
                {
                    Thread.Sleep(10);
                }
            }
            return true;
        }
        //****************************

        //+++++++++++++++++
        public bool _Write_str_WinUSB(IntPtr iHandle, String str, char cod, byte wpipeid)
        {
            // Layout is cod at byte 0, the characters of str from byte 1, then spaces up to
            // USB_BUFFER. cod 'W' with "AB" gives "WAB" followed by spaces. Convert.ToByte throws
            // for any character above 255.
            int cont_lin = str.Length;
            int py_buf = 0;

            for (int i = 0; i < USB_BUFFER; i++) str_OutBuffer[py_buf++] = Convert.ToByte(' ');
            py_buf = 1;
            for (int i = 0; i < cont_lin; i++) str_OutBuffer[py_buf++] = Convert.ToByte(str[i]);

            str_OutBuffer[0] = Convert.ToByte(cod);

            // The port is checked only after the buffer has been filled. A closed port returns
            // false and nothing is sent.
            if (serialPort1.IsOpen == false)
            {
                lb_text("USB: Erro", LB_USB);
                return false;
            }
            else
            {
                serialPort1.Write(str_OutBuffer, 0, USB_BUFFER);
            }
            return true;
        }

        //+++++++++++++++++
        public bool _Write_PicWinUSB(IntPtr iHandle, byte[] dBuffer, int wbytes)
        {
            // wbytes picks the mode only. 15 copies dBuffer raw, and any other value keeps bytes 0
            // and 1 raw and expands bytes 2 to 31 into two uppercase hex characters each at
            // positions 2 to 61, so 0x5C becomes '5','C'. Both modes write USB_BUFFER bytes.
            int py_s = 2;
            byte b;
            if (serialPort1.IsOpen == false) return false;

            if (wbytes == 15)
            {
                for (int i = 0; i < USB_BUFFER; i++) str_OutBuffer[i] = dBuffer[i];

                serialPort1.Write(str_OutBuffer, 0, USB_BUFFER);
                return true;
            }

            for (int i = 0; i < USB_BUFFER; i++) str_OutBuffer[i] = Convert.ToByte(' ');

            str_OutBuffer[0] = dBuffer[0];
            str_OutBuffer[1] = dBuffer[1];

            py_s = 2;
            for (int i = 2; i < 32; i++)
            {
                b = dBuffer[i];
                b >>= 4;
                str_OutBuffer[py_s++] = Convert.ToByte(bytetoasc(b));

                b = dBuffer[i];
                b &= 15;
                str_OutBuffer[py_s++] = Convert.ToByte(bytetoasc(b));
            }

            serialPort1.Write(str_OutBuffer, 0, USB_BUFFER);
            return true;
        }

        //+++++++++++++++++
        public bool _Read_PicWinUSB()
        {
            // se voltar dados, move
            if (received_serial)
            {
                // Copies the last frame into rdBuffer when one has arrived. received_serial is not
                // cleared here, so repeated calls return true for the same frame until other code
                // resets it.
                for (int i = 0; i < USB_FRAME_SIZE; i++)
                {
                    rdBuffer[i] = rdBuffer_int[i];
                }
            }
            return received_serial;
        }

        // ************************* ******************
        private bool usb_conecta()
        {
	        String  teste;
	        int cont_lin;
	        bool pool=false;

	        teste = "USB:";	        
	        lb_text(" USB: DesConectado COMM ",LB_USB);
	        cont_lin = 0;
            // Settings are 115200 baud, DTR on and RTS off. The port name comes from the saved
            // application setting.
            serialPort1.PortName = Properties.Settings.Default.PortName;
            serialPort1.BaudRate = 115200;
            serialPort1.ReadBufferSize = 4096;
            serialPort1.ReadTimeout = 500;
            serialPort1.WriteTimeout = 500;
            serialPort1.DtrEnable = true;
            serialPort1.RtsEnable = false;
            serialPort1.Handshake = System.IO.Ports.Handshake.None;            

            // Polls every 100 ms until that port name appears. The status grows by one dot per
            // poll, and every 16th poll, about 1.6 s, resets it to "USB:".
            while (pool == false)
            {
                String[] ports = SerialPort.GetPortNames();
                foreach (string port in ports)
                {
                    if (port == serialPort1.PortName) pool = true;
                }
                Thread.Sleep(100);

                cont_lin++;
                if (cont_lin == 16)
                {
                    teste = "USB:";
                    lb_text(teste, LB_USB); //acoda a linha
                    cont_lin = 0;
                }
                else
                {
                    teste = (teste + ".");
                    lb_text(teste, LB_USB); //acoda a linha
                }
            }
            Thread.Sleep(100);

            // Retries Open every 100 ms until the port is open. An exception from Open, such as a
            // busy port, propagates out.
            while (serialPort1.IsOpen == false)
            {
                serialPort1.Open();
                Thread.Sleep(100);
            }
            // Setting conectado releases ThreadTask_serialrx. DiscardInBuffer then drops bytes
            // that arrived before connection.
            conectado = true;

	        lb_text(" USB: Conectado", LB_USB);
            serialPort1.DiscardInBuffer();
            conectado = true;
	        return true;
        }

        //***************************
        public void Serial_Port_Initialize(System.IO.Ports.SerialPort port)
        {
            // Name and baud rate are assigned to themselves and stay unchanged. The rest sets 8N1,
            // no handshake, RTS on and a 250 ms read timeout, so calling this after usb_conecta
            // turns RTS back on.
            port.PortName = port.PortName;
            port.BaudRate = port.BaudRate;
            port.Parity = System.IO.Ports.Parity.None;
            port.StopBits = System.IO.Ports.StopBits.One;
            port.DataBits = 8;
            port.Handshake = System.IO.Ports.Handshake.None;
            port.RtsEnable = true;
            port.ReadTimeout = 250;
        }
        //****************************

        //+++++++++++++++++++++++++++++
        public void read_port()
        {
            int x;
            int py;
            String str = "";

            if (conectado == false) 
                return;

            // Reads up to one frame into rdBuffer_int and dispatches on its first byte.
            serialPort1.Read(rdBuffer_int, 0, USB_FRAME_SIZE);

            Char c = Convert.ToChar(rdBuffer_int[0]);

            switch (c)
            {
                // 'R' and 'S' both count as acknowledgements and set ret_ok, which writers such as
                // test_bus clear or set before sending.
                case 'R':
                    ret_ok = true;
                    if (show_dsp) lb_text("RET OK", SCRRT_ADDLIN);
                    break;
                case 'S':
                    ret_ok = true;
                    if (show_dsp) lb_text("RET OK", SCRRT_ADDLIN);
                    break;

                // 'H' only prints when show_dsp is on. str is still empty at this point.
                case 'H':
                    if (show_dsp)
                    {
                        lb_text("CAN OK", SCRRT_ADDLIN);
                        lb_text(str, SCRRT_ADDLIN);
                    }
                    break;

                // Byte 1 gives the number of 4-byte groups that start at offset 2. A count of 3
                // copies bytes 2 to 13 and advances pbbfifo by 12. pbbfifo is never reset in this
                // method.
                case 'N':
                    py = 2; 
                    for (int i = 0; i < rdBuffer_int[1]; i++)
                    {
                        usb_bfifo[pbbfifo++] = rdBuffer_int[py++];
                        usb_bfifo[pbbfifo++] = rdBuffer_int[py++];
                        usb_bfifo[pbbfifo++] = rdBuffer_int[py++];
                        usb_bfifo[pbbfifo++] = rdBuffer_int[py++];
                    }
                    count_freme++;
                    ret_simple = true;
                    break;
                
                // Any other first byte is treated as a data frame and copied whole into rdBuffer
                // for callers.
                default:
                    for (x = 0; x < USB_FRAME_SIZE; x++)
                    {
                        rdBuffer[x] = rdBuffer_int[x];
                    }
                    count_freme++;
                    ret_simple = true;
                    break;
            }
            // Set for every frame type, acknowledgements included.
            received_serial = true;
        }
        //****************************

        //+++++++++++++++++
        public bool usb_write(byte[] dBuffer, int wbytes)
        {
            // wbytes is ignored. USB_BUFFER bytes are always written, so dBuffer must hold at
            // least that many.
            if (serialPort1.IsOpen == false)
            {
                lb_text("USB: Erro", 1);
                return false;
            }
            serialPort1.Write(dBuffer, 0, USB_BUFFER);
            return true;
        }

        //+++++++++++++++++
        private String read_frame()
        {
            // Walks the fixed string from pfra and returns the characters up to and including the
            // next 'M', advancing pfra. From pfra 0 it returns "NM" and pfra becomes 2, then
            // "R11A0M" with pfra 8. At 'Z' it returns "Z" without advancing, so every later call
            // also returns "Z".
            String str_read = ""; 
            String str_teste = "NMR11A0MPMR0150MW00000000MR11507EA011A0MPMR10500040MTMPMR115011A0MPMR10500040MTMPMR115012A0MW07180000MR31A0MW00000080MR31A0MW00000080MZ";

            char s = ' ';
            if (str_teste[pfra] == 'Z')
            {
                return "Z";
            }
            do
            {
		        s = str_teste[pfra++];
                str_read = (str_read + Convert.ToString(s));
            }
	        while(s != 'M');

            return str_read;
        }

        //********************
        private void mpc_str_out(String s)
        //*******************
        {
        }

        //********************
        private void format_asctohex()
        //*******************
        {
        }

        //********************
        private char bytetoasc(byte asc)
        //*******************
        {
            // Maps a nibble 0 to 15 to '0'-'9' or 'A'-'F'. Callers pass b >> 4 or b & 15, which
            // always stay in range. Any other value is logged and returns a space.
            char ascii_char = ' ';

            switch (asc)
            {
                case 0x00: ascii_char = '0'; break;
                case 0x01: ascii_char = '1'; break;
                case 0x02: ascii_char = '2'; break;
                case 0x03: ascii_char = '3'; break;

                case 0x04: ascii_char = '4'; break;
                case 0x05: ascii_char = '5'; break;
                case 0x06: ascii_char = '6'; break;
                case 0x07: ascii_char = '7'; break;

                case 0x08: ascii_char = '8'; break;
                case 0x09: ascii_char = '9'; break;
                case 0x0A: ascii_char = 'A'; break;
                case 0x0B: ascii_char = 'B'; break;

                case 0x0C: ascii_char = 'C'; break;
                case 0x0D: ascii_char = 'D'; break;
                case 0x0E: ascii_char = 'E'; break;
                case 0x0F: ascii_char = 'F'; break;
                default: lb_text("default__bytetoasc", SCRRT_ADDLIN); break;
            }
            return ascii_char;
        }

        //********************
        private byte format_asc(char asc)
        {
            // Reverse of bytetoasc for uppercase hex digits only. Any other character is logged
            // and returns 0.
            byte hex_val = 0x00;

            switch (asc)
            {
                case '0': hex_val = 0x00; break;
                case '1': hex_val = 0x01; break;
                case '2': hex_val = 0x02; break;
                case '3': hex_val = 0x03; break;

                case '4': hex_val = 0x04; break;
                case '5': hex_val = 0x05; break;
                case '6': hex_val = 0x06; break;
                case '7': hex_val = 0x07; break;

                case '8': hex_val = 0x08; break;
                case '9': hex_val = 0x09; break;
                case 'A': hex_val = 0x0A; break;
                case 'B': hex_val = 0x0B; break;

                case 'C': hex_val = 0x0C; break;
                case 'D': hex_val = 0x0D; break;
                case 'E': hex_val = 0x0E; break;
                case 'F': hex_val = 0x0F; break;
                default: lb_text("default__format_asc", SCRRT_ADDLIN); break;
            }
            return hex_val;
        }
    }//Class
}//ns
