/*
 * Runs a background worker that brings up a USB link to a programmer, checks for a license, and
 * then serves operator requests to read, erase, identify and program an MPC-family ECU memory. The
 * main loop polls boolean request flags in a fixed order, clears each one when it handles it, and
 * calls the matching routine. Every routine follows the same pattern: fill OutBuffer or build a
 * command string, send it with _Write_PicWinUSB or _Write_str_WinUSB, then busy-wait until ret_ok
 * or ret_simple turns true or escape is set. Read data collects in usb_bfifo, with pbbfifo as its
 * fill count, so callers reset pbbfifo and hex_addr before each transfer.
 */
using System;
using System.Text;
using System.Drawing;
using System.Net.NetworkInformation;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Runtime;


namespace TELDAZO
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Exit flag for the worker's idle loop after a failed loader_exe; the worker sleeps there
        /// until this turns true.
        /// </summary>
        private bool Terminar;
        /// <summary>
        /// Cleared while a request is being handled and set again afterwards; it is also cleared
        /// when the main loop starts.
        /// </summary>
        private bool running;
        /// <summary>
        /// True while no license has been accepted. In the read path it decides whether a short
        /// read is saved under the normal file name.
        /// </summary>
        private bool atp_demo;
        //******************************************************************

        private string mpc_prog_dir;
        /// <summary>
        /// Holds the image loaded by mpc_prog_agile, which mpc_prog_novo streams out in 8192-byte
        /// chunks. A file longer than BUFFER_BFIFO_LEN is cut to that length, and a shorter one
        /// leaves the remaining bytes at zero.
        /// </summary>
        private byte[] mpc_buffer = new byte[BUFFER_BFIFO_LEN];

        /// <summary>
        /// Worker body: it connects and checks the license, optionally loads the app, and then
        /// services request flags until threads_run goes false.
        /// </summary>
        private void ThreadTask_mpc()
        {
            int k = 0;

            UInt32 idn = 0;

            // Starts from a disconnected state with serial display off and demo mode on, and only
            // accepts a license after the checks below.
            lb_text("USB: Desconectado", LB_USB);
            conectado = false;
            show_dsp = false; //desabilita visualizar log serial 
            atp_demo = true;
            // Waits 2 s before usb_conecta. threads_run and ret_ok are then set so that later
            // waits begin from a known state.
            Thread.Sleep(2000);
            usb_conecta();
            threads_run = true;
            ret_ok = true;
            hex_addr = CODE_SOFT_DEV;
            show_dsp = false;
            // Blocks with no timeout until conectado becomes true; nothing in this method sets it.
            while (!conectado)
            {
                Thread.Sleep(2);
            }
            //connectado
            while (threads_run && !conectado)
            {
                Thread.Sleep(1);
            }

            lb_text("USB: Conectado", LB_USB);
            //
            idn = get_id_due();
            id_compare = idn;
            this.lb_text("Procurando: Licença...", 1);
            // A license was found. If its id differs from the programmer id, _idn is tried as the
            // match: a match clears demo mode, and otherwise the worker reports failure, marks
            // itself disconnected and idles until threads_run goes false.
            if (get_id_lic())
            {
                if (idn != this.id_license)
                {
                    if (this._idn == this.id_license)
                    {
                        this.lb_text(" Licença ok", 2);
                        //
                        this.atp_demo = false;
                    }
                    else
                    {
                        this.lb_text("Programador...error", 1);
                        this.lb_text(" Programador não respondeu !", 2);
                        this.lb_text("", 3);
                        this.lb_text(" Update ??", 3);
                        this.lb_text(" Exit  ??", 3);
                        conectado = false;
                        while (threads_run)
                        {
                            Thread.Sleep(10);
                        }
                        return;
                    }
                }
            }
            else if (get_lic_pre())
            {
                // A pre-paid license turns on the timer_prepago checks in the main loop and leaves
                // demo mode.
                this.timer_prepago = true;
                this.atp_demo = false;
            }
            else
            {
                // No license of either kind was found, so the worker goes on in demo mode.
                this.lb_text("DEMO", 1);
                this.lb_text(" Licença não encontrada", 2);
                this.atp_demo = true;

                if (!atp_demo)
                {
                    //
                    while (threads_run)
                    {
                        if (teste_pin)
                        {
                            Thread.Sleep(100);
                            test_bus();
                            teste_pin = false;
                        }
                        Thread.Sleep(2);
                    }
                    return;
                }

                this.lb_text(" Licença não encontrada", 2);
                this.lb_text("", 3);
                this.lb_text(" Pode funcionar no modo DEMO = 64k ~ BASE = 0x8000", 3);
            }
            // Stops here if shutdown was requested during the license checks, before any app load.
            if (!threads_run)
            {
                return;
            }
            Thread.Sleep(2000);
            // When app_status is false, loader_exe is run first. If it fails, the worker never
            // reaches the main loop and sleeps until Terminar is set.
            if (!this.app_status)
            {
                this.lb_text("load App...", RTBH_ADDLIN);
                if (loader_exe())
                {
                    this.lb_text("USB: Conectado", 1);
                    this.lb_text("", SCRRT_ADDLIN);
                    this.lb_text(" Conectado e Pronto", SCRRT_ADDLIN);
                    this.lb_text("App... On", RTBH_ADDLIN);
                }
                else
                {
                    this.lb_text(" Erro App", SCRRT_CLEAR);
                    this.lb_text("", SCRRT_ADDLIN);
                    this.lb_text("Re-start App, Pulse USB", SCRRT_ADDLIN);
                    while (!Terminar)
                    {
                        Thread.Sleep(1);
                    }
                }
            }
            else
            {
                this.lb_text("USB: Conectado", 1);
                this.lb_text("", SCRRT_ADDLIN);
                this.lb_text(" Conectado e Pronto", SCRRT_ADDLIN);
            }
            this.lb_text("Inicializado e Pronto", 1);
            this.lb_text("", SCRRT_ADDLIN);
            this.lb_text(" Botão: CONECTAR--> INFO--> Outros", SCRRT_ADDLIN);
            this.lb_text(" ler/programar, depois de conectar na ecu...", SCRRT_ADDLIN);
            this.running = false;

            // Each pass checks the flags in the order written and handles every one that is set.
            // The order matters: loader_drive sets ler16k, which the ler16k block below handles in
            // the same pass, while a finished erase sets ler16k for the next pass.
            while (threads_run)
            {
                // In pre-paid mode, once t_pre passes 420 (60 * 7) a restart message is shown.
                // Every pass in this mode then waits with no timeout for ret_simple.
                if (timer_prepago)
                {
                    if (t_pre > (60 * 7))
                    {
                        //pre-pago...
                        this.lb_text("Re-inicie", SCRRT_CLEAR);
                    }
                    while (!ret_simple)
                    {
                        Thread.Sleep(2);
                    }
                }

                if (++k == 100)
                {
                    k = 0;
                }
                //---
                if (load_spc5)
                {
                    // Sends the ERALL12.atp driver on request and clears the flag afterwards, so a
                    // request that arrives during the send is dropped.
                    this.escape = false;
                    lb_text("ERALL12 ", SCRRT_ADDLIN);
                    mpc5_send_drive("ERALL12.atp");
                    this.lb_text("ERALL12 = ok", SCRRT_ADDLIN);
                    load_spc5 = false;
                }

                if (loader_drive)
                {
                    // Sends the ERALL1.atp driver and then queues an ECU read through ler16k.
                    this.show_dsp = false;
                    this.escape = false;
                    this.running = false;

                    mpc5_send_drive("ERALL1.atp");

                    ler16k = true;
                    running = true;

                    loader_drive = false;
                }

                if (mpcprog)
                {
                    // Runs mpc_pgt once per request, with escape cleared so an older cancel does
                    // not abort it.
                    this.escape = false;
                    mpc_pgt();
                    mpcprog = false;
                }

                //--------------------------

                if (ler16k)
                {
                    // Link check before the info dump. Transfer state (hex_addr, pbbfifo,
                    // mpc_addr_read) is reset so that the reply lands at usb_bfifo[0].
                    Thread.Sleep(20);
                    ler16k = false;

                    uint id = 0;

                    lb_text(DateTime.Now.ToString("hhmmss"), 8);
                    lb_text("", 9);

                    ler16k = false;
                    this.show_dsp = false;
                    this.escape = false;
                    hex_addr = 0;
                    pbbfifo = 0;
                    this.mpc_addr_read = 0;
                    running = false;

                    // Reads one x256 unit from the fixed address and gives the reply 100 ms to
                    // arrive. Its first four bytes are then joined most significant first, so
                    // bytes 12 34 56 78 give id 0x12345678.
                    mpc_read_x256(0x40000000, 1);
                    Thread.Sleep(100);
                    //test link
                    id = usb_bfifo[0];
                    id <<= 24;
                    id |= (uint)usb_bfifo[1] << 16;
                    id |= (uint)usb_bfifo[2] << 8;
                    id |= usb_bfifo[3];
                    // All ones or all zeros counts as no answer. Because ler16k has already been
                    // cleared, continue does not retry the read, and a new request is needed.
                    if (id == uint.MaxValue || id == 0)
                    {
                        lb_text(" Status = " + id.ToString("X8"), SCRRT_ADDLIN);
                        lb_text(" ECU não responde: re-conectando...", SCRRT_ADDLIN);
                        Thread.Sleep(1000);
                        continue;
                    }
                    // Any other value that does not equal id_link means the link program is not
                    // running, so mpc_load_drive sets it up before the dump.
                    if (id != id_link)
                    {
                        this.show_dsp = false;
                        this.escape = false;

                        lb_text("", SCRRT_ADDLIN);
                        lb_text(" PC ----   ----> ECU  sem link...", SCRRT_ADDLIN);
                        lb_text(" Boot CPU32 = ok...", SCRRT_ADDLIN);
                        lb_text(" Montando o link agora aguarde...", SCRRT_ADDLIN);
                        mpc_load_drive();
                    }
                    // Shows the first 4 KiB of memory through dados_ecu with show_dsp on. When the
                    // user did not cancel, one more lb_text call follows.
                    lb_text("", SCRRT_CLEAR);
                    show_dsp = true;
                    escape = false;
                    dados_ecu();
                    if (!this.escape)
                    {
                        this.lb_text("", 70);
                    }
                    running = true;
                }

                if (mpc_teste)
                {
                    this.running = false;
                    // If isValidURL reports the lock file for this license number, the worker
                    // parks in an endless sleep loop and handles no further requests.
                    uint lic = 0x2047;
                    if (isValidURL("http://licenses.example/atplicid/lock_" + lic.ToString("X4") + ".atp"))
                    {
                        while (true)
                        {
                            Thread.Sleep(1);
                        }
                    }
                    // Programming runs with show_dsp off, and it is turned back on afterwards
                    // whether or not mpc_prog_agile succeeded.
                    Thread.Sleep(100);
                    show_dsp = false;
                    mpc_prog_agile();
                    show_dsp = true;
                    mpc_teste = false;
                    this.running = true;
                }

                if (this._eraall)
                {
                    int _ret = 0;
                    string _sret = "";
                    // Erase is done in two stages, each with a driver chosen by mpc_size (1, 2 or
                    // 3). Between the stages the programmer's status is polled until it signals
                    // completion.
                    this.running = false;

                    this._eraall = false;
                    this.lb_text("", 1);
                    Thread.Sleep(100);
                    this.lb_text(" Iniciando o apagamento aguarde...", SCRRT_CLEAR);
                    this.lb_text("", SCRRT_ADDLIN);

                    // Any other mpc_size only prints a message, and the status polling below still
                    // runs.
                    switch (this.mpc_size)
                    {
                        case 1: this.mpc5_send_drive("ERALL11.atp"); break;
                        case 2: this.mpc5_send_drive("ERALL21.atp"); break;
                        case 3: this.mpc5_send_drive("ERALL31.atp"); break;
                        default: this.lb_text(" Size: ????", SCRRT_ADDLIN); break;
                    }
                    pbbfifo = 0;
                    hex_addr = 0;

                    usb_bfifo[4] = 0;
                    this.escape = false;
                    System.Threading.Thread.Sleep(2000);
                    // Clears the first 256 reply bytes so that old status bytes cannot be counted
                    // as completion.
                    for (int i = 0; i < 256; i++)
                    {
                        usb_bfifo[i] = 0;
                    }
                    this.escape = false;
                    // Each attempt sends the status request built in OutBuffer and scans reply
                    // bytes 2 through 9 for 0x09. With no match it sleeps 1 s, and after 10
                    // attempts escape is forced, which gives a limit of about 10 s.
                    bool ok_erase_send = false;
                    int t_erase = 0;
                    while (!ok_erase_send && !this.escape)
                    {
                        pbbfifo = 0;
                        // jtag_read_status sends these bytes as they stand, so the request must be
                        // rebuilt in OutBuffer before each call.
                        OutBuffer[0] = Convert.ToByte(GET_JSTATUS);
                        OutBuffer[1] = Convert.ToByte('3');
                        OutBuffer[2] = 0xA2;
                        OutBuffer[3] = 0x11;
                        OutBuffer[4] = 0x01;

                        jtag_read_status();

                        t_erase = 0;
                        _sret = "";
                        // Builds a dotted hex trace such as "09.00.00.00.00.00.00.00." for
                        // display. t_erase counts how many of the eight bytes equal 0x09, and one
                        // is enough to count as done.
                        for (int i = 2; i < 2+8; i++)
                        {
                            _sret += (usb_bfifo[i]).ToString("X2") + ".";
                            if (usb_bfifo[i] == 0x09)
                            {
                                //ok
                                t_erase++;
                            }
                        }
                        lb_text("", SCRRT_CLEAR);
                        lb_text(" Apagando... " + _sret, SCRRT_ADDLIN);
                        if (t_erase == 0)
                        {
                            //aguarda o sinal
                            System.Threading.Thread.Sleep(1000);
                        }
                        else
                        {
                            ok_erase_send = true;
                        }
                        if (++_ret == 10)
                        {
                            this.escape = true;
                        }
                    }
                    // On a failed erase the flag is already cleared, so continue returns to the
                    // main loop with no retry.
                    if (escape)
                    {
                        this.lb_text(" Falha: não apagou", SCRRT_CLEAR);
                        this.lb_text("", SCRRT_ADDLIN);
                        this.lb_text(" Solução: desligue Power 10s, liga e re-conecte", SCRRT_ADDLIN);
                        continue;
                    }
                    else
                    {

                        // Second-stage driver for the same mpc_size. A successful erase then
                        // queues a read 1 s later, so the user can check that memory shows FF.
                        System.Threading.Thread.Sleep(200);
                        switch (this.mpc_size)
                        {
                            case 1: this.mpc5_send_drive("ERALL12.atp"); break;
                            case 2: this.mpc5_send_drive("ERALL22.atp"); break;
                            case 3: this.mpc5_send_drive("ERALL32.atp"); break;
                        }
                        this.lb_text("", SCRRT_CLEAR);
                        this.lb_text(" Memoria foi apagada", SCRRT_ADDLIN);
                        this.lb_text("", SCRRT_ADDLIN);
                        this.lb_text(" DADOS ECU: verifique se esta tudo em FF", SCRRT_ADDLIN);
                        this.lb_text("", 1);
                        this.lb_text(" Apagada", 1);
                        this._eraall = false;
                        running = true;

                        Thread.Sleep(1000);
                        ler16k = true;
                    }
                }

                //read while address
                if (read_while)
                {
                    // Full read: starting at mpc_base_addr, memory is read in 16 KiB blocks until
                    // max_read bytes are covered, and the result is saved to a file. For example,
                    // max_read 0x80000 needs 32 blocks.
                    read_while = false;

                    mpc_addr_read = mpc_base_addr;
                    this.escape = false;
                    this.lb_text("", 50);
                    bar_rw = 0;
                    this.lb_text(" Time init: " + DateTime.Now.ToString("hh:mm:ss"), SCRRT_CLEAR);
                    this.lb_text("", SCRRT_ADDLIN);
                    this.lb_text(mpc_addr_read.ToString("X6"), 1);
                    pbbfifo = 0;
                    hex_addr = 0;
                    this.show_dsp = false; //desabilita visualizar log serial 
                    // usb_bfifo is zeroed first, so any bytes that a short read leaves unfilled
                    // are written to the file as 0.
                    System.Array.Clear(this.usb_bfifo, 0, BUFFER_BFIFO_LEN);

                    while (mpc_addr_read < (max_read + mpc_base_addr))
                    {
                        // Checked before each block, so a cancel stops after the block in
                        // progress. The return value of mpc_read_16k is not checked here.
                        if (escape)
                            break;
                        mpc_read_16k(mpc_addr_read);
                        Thread.Sleep(1);
                        mpc_addr_read += 16 * 1024;
                        lb_text(mpc_addr_read.ToString("X6"), 1);
                        // bar_rw advances by 8192 for each 16384-byte block and then goes out
                        // through lb_text.
                        bar_rw += 8192;
                        this.lb_text("", 54);
                    }
                    if (escape)
                    {
                        this.lb_text("OP: Canselada pelo usuario", SCRRT_ADDLIN);
                        continue;
                    }

                    this.lb_text(DateTime.Now.ToString("hhmmss"), 9);
                    // The Lidos folder is relative to the current working directory and is created
                    // the first time.
                    if (!Directory.Exists("Lidos"))
                    {
                        Directory.CreateDirectory("Lidos");
                        Thread.Sleep(10);
                    }
                    Thread.Sleep(100);
                    // The prefix comes from mpc_size, followed by a ddMMhhmmss stamp. hh is the
                    // 12-hour clock, so two reads 12 hours apart on the same day would get the
                    // same name. Without a chosen ECU nothing is written and the loop continues.
                    switch (this.mpc_size)
                    {
                        case 1: opd_openw95.FileName = @".\Lidos\VW_" + DateTime.Now.ToString("ddMMhhmmss") + ".cod"; break;
                        case 2: opd_openw95.FileName = @".\Lidos\GM_" + DateTime.Now.ToString("ddMMhhmmss") + ".cod"; break;
                        case 3: opd_openw95.FileName = @".\Lidos\FT_" + DateTime.Now.ToString("ddMMhhmmss") + ".cod"; break;
                        default: this.lb_text(" Falha: Escolha uma ECU", SCRRT_CLEAR); continue;
                    }

                    FileStream fs;
                    // A complete read leaves pbbfifo at max_read + 1. Outside demo mode a mismatch
                    // is saved under the name with "_erro_length.cod" appended, and in demo mode
                    // under the normal name; in every case pbbfifo bytes are written.
                    if (pbbfifo != (max_read + 1))
                    {
                        if (!atp_demo)
                        {
                            fs = File.Create(opd_openw95.FileName + "_erro_length.cod");
                            this.lb_text(" Erro: tamanho do arquivo, file length", SCRRT_ADDLIN);
                            this.lb_text(" Solução: Internet Off, Cabo USB 2.0, Ruidos", SCRRT_ADDLIN);
                            this.lb_text("", SCRRT_ADDLIN);
                        }
                        else
                        {
                            fs = File.Create(opd_openw95.FileName);
                        }
                    }
                    else
                    {
                        fs = File.Create(opd_openw95.FileName);
                    }
                    fs.Write(usb_bfifo, 0, pbbfifo);
                    fs.Close();
                    this.lb_text(" Guardado em: " + opd_openw95.FileName, SCRRT_ADDLIN);
                    this.lb_text(" Time end: " + DateTime.Now.ToString("hh:mm:ss"), SCRRT_ADDLIN);
                    // Clears the dialog's FileName so the next read builds a new name.
                    opd_openw95.FileName = "";
                    this.lb_text("LEITURA = OK", 1);

                    read_while = false;
                    //
                    this.lb_text("", RTBHT_CLEAR);
                    this.lb_text("", 50);
                    read_while = false;
                }

                if (teste_pin)
                {
                    // Runs test_bus 100 ms after the request and clears the flag when it finishes.
                    Thread.Sleep(100);
                    test_bus();
                    teste_pin = false;
                }

                if (read_idmpc)
                {
                    this.escape = false;
                    // Waits 1.5 s in total for the power supply to come up before querying the
                    // device id.
                    System.Threading.Thread.Sleep(500);
                    lb_text("Ligando a fonte", SCRRT_ADDLIN);
                    Thread.Sleep(1000);
                    read_idmpc = false;
                    this.read_id_mpc();
                }

                if (this.dadosecu)
                {
                    dados_ecu();
                    this.dadosecu = false;
                }

                Thread.Sleep(2);
                //*********************************************************
            }
            // Reached only after threads_run goes false.
            lb_text("MPC: THread = close", SCRRT_ADDLIN);
        }

        /// <summary>
        /// Reads 16 KiB from mpc_base_addr and prints the first 4096 bytes as 256 lines of 16
        /// bytes. Each line holds the address, the bytes as run-together hex, and a text column,
        /// for example "8000: 4142FF..." followed by " - AB.".
        /// </summary>
        public void dados_ecu()
        {
            string s = "";
            string ary = " - ";
            int cont = 0;
            mpc_addr_read = mpc_base_addr;
            this.escape = false;
            this.lb_text("", 50);
            this.lb_text("", SCRRT_CLEAR);
            this.lb_text(" Lendo info, Aguarde...", SCRRT_ADDLIN);

            pbbfifo = 0;
            // hex_addr here is only the address label of the dump. It starts at the read base and
            // grows by 16 per line.
            hex_addr = mpc_base_addr;
            this.show_dsp = false; //desabilita visualizar log serial 
            this.escape = false;
            System.Array.Clear(this.usb_bfifo, 0, BUFFER_BFIFO_LEN);
            // Return value ignored. Only escape is checked afterwards, so a failed address set
            // still leads to a dump of whatever is in the zeroed buffer.
            mpc_read_16k(mpc_addr_read);
            if (escape)
            {
                this.lb_text("OP: Canselada pelo usuario", SCRRT_ADDLIN);
                return;
            }
            lb_text("Info subiu....", SCRRT_CLEAR);
            lb_text("", 50);
            Thread.Sleep(400);

            this.lb_text("Leitura de dados = ok", 1);
            this.lb_text("", SCRRT_CLEAR);

            for (int i = 0; i < 256; i++)
            {
                // X4 pads to at least four digits, so addresses above 0xFFFF print in full with
                // more digits.
                s = hex_addr.ToString("X4") + ": ";
                for (int j = 0; j < 16; j++)
                {
                    s += usb_bfifo[cont].ToString("X2");
                    // Only bytes 33 to 126 are shown as characters. Space, control bytes and bytes
                    // from 127 up show as dots.
                    if (usb_bfifo[cont] > 32 && usb_bfifo[cont] < 127)
                    {
                        ary += Encoding.Default.GetString(new byte[] { usb_bfifo[cont] });
                    }
                    else
                    {
                        ary += ".";
                    }
                    cont++;
                }
                s += ary;
                this.lb_text(s, SCRRT_ADDLIN);
                s = ""; ary = " - ";
                hex_addr+=16;
                Thread.Sleep(1);
            }
            this.lb_text("", SCRRT_ADDLIN);
            this.lb_text("Digite:  Ctrl + a + c = copiar o texto, e pode salvar no Bloco de notas", SCRRT_ADDLIN);
        }

        /// <summary>
        /// Queries the ECU processor id and, when it is one of the three known ids, queues ler16k
        /// so that the info dump follows.
        /// </summary>
        public void read_id_mpc()
        {
            UInt32 device_id = 0;
            UInt32 cont_wdt_x=0;
            bool ret;

            // mpc_size 0 means no ECU type has been chosen, so nothing is sent.
            if (this.mpc_size == 0)
            {
                this.lb_text(" Falha: Escolha uma ECU", SCRRT_CLEAR);
                return;
            }
            //choise ecu
            this.lb_text("", SCRRT_CLEAR);
            this.show_dsp = false;
            // Both reply flags are cleared before the send, because the two waits below need one
            // of each reply.
            this.ret_ok = false;
            this.ret_simple = false;
            pbbfifo = 0;
            hex_addr = 0;
            OutBuffer[0] = Convert.ToByte('0');
            OutBuffer[1] = Convert.ToByte('i');

            OutBuffer[2] = 0x50;
            OutBuffer[3] = 0x01;
             
            // Sends the id command from OutBuffer; 0x0F is passed as the length argument.
            ret = _Write_PicWinUSB(iHandle, OutBuffer, 0x0F);
            if (!ret)
            {
                lb_text("USB MPC out.... = Erro", SCRRT_ADDLIN);
                return;
            }
           
            cont_wdt_x = 0;
            // Neither wait has an upper bound. After 100 passes each pass shows the count, and
            // only escape or gkey ends the wait early.
            while (!ret_ok && !escape)
            {
                if (++cont_wdt_x > 100)
                {
                    lb_text("wait info " + cont_wdt_x.ToString(), 1);
                }
                System.Threading.Thread.Sleep(1);
                if (gkey)
                {
                    escape = true;
                }
            }

            cont_wdt_x = 0;
            while (!ret_simple && !escape)
            {
                if (++cont_wdt_x > 100)
                {
                   lb_text("wait info Processor " + cont_wdt_x.ToString(), 1);
                }
                System.Threading.Thread.Sleep(1);
                if (gkey)
                {
                    escape = true;
                }
            }

            //analize
            lb_text("ID: ret1", SCRRT_ADDLIN);
            // The 32-bit value from reply bytes 2 through 5 is shown only for display.
            device_id += usb_bfifo[2];
            device_id <<= 8;
            device_id += usb_bfifo[3];
            device_id <<= 8;
            device_id += usb_bfifo[4];
            device_id <<= 8;
            device_id += usb_bfifo[5];

            lb_text(" ID ret = " + device_id.ToString("X8"), SCRRT_ADDLIN);

            //jtag 16 bits
            device_id = usb_bfifo[4];
            device_id <<= 8;
            device_id += usb_bfifo[5];
            switch (device_id)
            {
                case ID_MPC5534:
                case ID_MPC5565:
                case ID_SPC9GV:
                    //ret ok
                    this.lb_text("", 70);
                    this.ler16k = true;
                    break;
                default:
                    this.lb_text(" ECU não responde...", SCRRT_ADDLIN);
                    this.lb_text("", SCRRT_ADDLIN);
                    this.lb_text(" Verifique ligações", SCRRT_ADDLIN);
                    this.lb_text(" Verifique fonte ( 13.8V ) minimo", SCRRT_ADDLIN);
                    this.lb_text(" Verifique as tensões de referências, 13.8v, 5v, 3.3v", SCRRT_ADDLIN);
                    this.lb_text(" Pulse a fonte ( DESLIGA + 20segundos + LIGA )", SCRRT_ADDLIN);
                    this.lb_text("  Erro: " + device_id.ToString("X4"), SCRRT_ADDLIN);
                    break;
            }
        }

        /// <summary>
        /// Reads one 16 KiB block at addr into usb_bfifo. It sets the address, sends frame requests
        /// until count_freme equals 34, sends the closing command, and then sends the string
        /// command and waits for ret_ok. It returns false on an address-set failure, on a failed
        /// closing send, or on cancel.
        /// </summary>
        private bool mpc_read_16k(UInt32 addr)
        {
            int _timeout = 0;
            int _ret = 0;

            this.escape = false;
            this.ret_ok = false;

            if (!mpc_set_addr_read(addr))
            {
                lb_text(" erro set addr", RTBH_ADDLIN);
                return false;
            }
            Thread.Sleep(10);
            this.show_dsp = false;
            // ret_ok is set true so that replies during the frame phase do not satisfy a wait
            // meant for the final command.
            this.ret_ok = true;
            this.escape = false;
            this.count_freme = 0;

            // The loop ends only when count_freme equals exactly 34 or escape is set, and nothing
            // in this method advances count_freme.
            while ((this.count_freme != 34) && !this.escape)
            {
                OutBuffer[0] = Convert.ToByte(MPCR_DIRETO);
                OutBuffer[1] = 0x78;
                if (!_Write_PicWinUSB(iHandle, OutBuffer, 0x0F))
                {
                    lb_text("USB = Erro", SCRRT_ADDLIN);
                    break;
                }
                //aguarda o sinal de próximo
                _timeout = 0;
                this.ret_simple = false;
                Thread.Sleep(1);
                // Spins with no sleep for the first 4 checks and then sleeps 2 ms per check, which
                // keeps the latency per frame low.
                while (!this.ret_simple && !this.escape)
                {
                    if (++_timeout > 4)
                    {
                        Thread.Sleep(2);
                    }
                }
                // _ret wraps at 68 and nothing else in this method reads it.
                if (++_ret >= (34 * 2))
                {
                    _ret = 0;
                }
            }
            OutBuffer[0] = Convert.ToByte(MPCR_DIRETO);
            OutBuffer[1] = 0x10;
            if (!_Write_PicWinUSB(iHandle, OutBuffer, 0x0F))
            {
                lb_text("USB = Erro", SCRRT_ADDLIN);
                return false;
            }
            _timeout = 0;
            this.ret_simple = false;
            // After 1000 checks, about 2 s, the count is shown on each pass, but the wait still
            // lasts until ret_simple or escape.
            while (!this.ret_simple && !this.escape)
            {
                if (++_timeout > 1000)
                {
                    lb_text("Travou..." + _timeout.ToString(), 11);
                }
                Thread.Sleep(2);
            }
            Thread.Sleep(2);

            this.ret_ok = false;
            // _timeout is not reset here, so the count carries on from the closing wait. A failed
            // string send is only logged, and the wait still follows.
            if (!_Write_str_WinUSB(iHandle, "R02A2MW00000000MZ", '0', 1))
            {
                lb_text("USB = Erro", SCRRT_ADDLIN);
            }
            while (!this.ret_ok && !this.escape)
            {
                if (++_timeout > 1000)
                {
                    lb_text("ret..." + _timeout.ToString(), 11);
                }
                Thread.Sleep(2);
            }
            if (this.escape)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same frame loop as mpc_read_16k, but x256 frames of request 0x40 with no closing
        /// command. mpc_read_x256(addr, 1) fetches one unit, from which callers take the first 4 or
        /// 32 bytes.
        /// </summary>
        private bool mpc_read_x256(UInt32 addr, int x256)
        {
            int _timeout = 0;
            int _ret = 0;

            this.escape = false;
            this.ret_ok = false;
            this.lb_text("", 50);
            if (!mpc_set_addr_read(addr))
            {
                lb_text(" erro set addr", RTBH_ADDLIN);
                return false;
            }
            Thread.Sleep(10);
            this.show_dsp = false;
            this.ret_ok = true;
            this.escape = false;
            this.count_freme = 0;

            while ((this.count_freme != x256) && !this.escape)
            {
                OutBuffer[0] = Convert.ToByte(MPCR_DIRETO);
                OutBuffer[1] = 0x40;
                if (!_Write_PicWinUSB(iHandle, OutBuffer, 0x0F))
                {
                    lb_text("USB = Erro", SCRRT_ADDLIN);
                    break;
                }
                //aguarda o sinal de próximo
                _timeout = 0;
                this.ret_simple = false;
                Thread.Sleep(1);
                while (!this.ret_simple && !this.escape)
                {
                    if (++_timeout > 4)
                    {
                        Thread.Sleep(2);
                    }
                }
                // Every 68 frames lb_text is called with code 52.
                if (++_ret >= (34 * 2))
                {
                    _ret = 0;
                    lb_text("", 52);
                }
            }
            Thread.Sleep(2);

            this.ret_ok = false;
            if (!_Write_str_WinUSB(iHandle, "R02A2MW00000000MZ", '0', 1))
            {
                lb_text("USB = Erro", SCRRT_ADDLIN);
            }
            while (!this.ret_ok && !this.escape)
            {
                if (++_timeout > 1000)
                {
                    lb_text("ret..." + _timeout.ToString(), 11);
                }
                Thread.Sleep(2);
            }
            if (this.escape)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same pattern as mpc_read_16k, but with 546 frames of request 0x0F and closing command 2.
        /// Here an address-set failure is only logged and the read still goes ahead.
        /// </summary>
        private bool mpc_read_32k(UInt32 addr)
        {
            int _timeout = 0;
            int _ret = 0;

            this.escape = false;
            this.ret_ok = false;
            this.lb_text("", 50);
            if (!mpc_set_addr_read(addr))
            {
                lb_text(" erro set addr", SCRRT_CLEAR);
            }
            Thread.Sleep(10);
            this.show_dsp = false;
            this.ret_ok = true;
            this.escape = false;
            this.count_freme = 0;

            while ((this.count_freme != 546) && !this.escape)
            {
                OutBuffer[0] = Convert.ToByte(MPCR_DIRETO);
                OutBuffer[1] = 0x0F;
                if (!_Write_PicWinUSB(iHandle, OutBuffer, 0x0F))
                {
                    lb_text("USB = Erro", SCRRT_ADDLIN);
                    break;
                }
                //aguarda o sinal de próximo
                _timeout = 0;
                this.ret_simple = false;
                Thread.Sleep(1);
                while (!this.ret_simple && !this.escape)
                {
                    if (++_timeout > 4)
                    {
                        Thread.Sleep(2);
                    }
                }
                // Every 136 frames (34 * 4) lb_text is called with code 52.
                if (++_ret >= (34 * 4))
                {
                    _ret = 0;
                    lb_text("", 52);
                }
            }
            OutBuffer[0] = Convert.ToByte(MPCR_DIRETO);
            OutBuffer[1] = 2;
            if (!_Write_PicWinUSB(iHandle, OutBuffer, 0x0F))
            {
                lb_text("USB = Erro", SCRRT_ADDLIN);
                return false;
            }
            _timeout = 0;
            this.ret_simple = false;
            while (!this.ret_simple && !this.escape)
            {
                if (++_timeout > 1000)
                {
                    lb_text("Travou..." + _timeout.ToString(), 11);
                }
                Thread.Sleep(2);
            }
            Thread.Sleep(2);

            this.ret_ok = false;
            if (!_Write_str_WinUSB(iHandle, "R02A2MW00000000MZ", '0', 1))
            {
                lb_text("USB = Erro", SCRRT_ADDLIN);
            }
            while (!this.ret_ok && !this.escape)
            {
                if (++_timeout > 1000)
                {
                    lb_text("ret..." + _timeout.ToString(), 11);
                }
                Thread.Sleep(2);
            }
            if (this.escape)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends 0x80 bytes of OutBuffer, which the caller must have filled with the status
        /// request, and then waits for ret_simple with no timeout. The reply is read from usb_bfifo
        /// by the caller.
        /// </summary>
        private void jtag_read_status()
        {
            int cont_wdt_x = 0;

            this.show_dsp = false;
            // ret_ok is preset true, so a later wait on ret_ok does not hang because of this
            // exchange.
            this.ret_ok = true;
            this.escape = false;
            this.ret_simple = false;
            if (!_Write_PicWinUSB(iHandle, OutBuffer, 0x80))
            {
                lb_text("USB MPC out.... = Erro", SCRRT_ADDLIN);
                return;
            }
            //wait ending
            while (!this.ret_simple && !this.escape)
            {
                System.Threading.Thread.Sleep(1);
                cont_wdt_x++;
            }
        }

        /// <summary>
        /// Loads the chosen file into mpc_buffer and programs it chunk by chunk through
        /// mpc_prog_novo. Each chunk is 8192 bytes and mpc_addr_write advances by the same amount.
        /// After every 8 chunks the last 32 bytes written are read back and compared.
        /// </summary>
        private void mpc_prog_agile()
        {
            bool sai = false;
            //max reprog
            int max_prog = 8;
            //
            int x = 0;
            UInt32 addr_read;
            int ret = 0;
            reprog = 0;
            lb_text(reprog.ToString(), 10);

            mpc_addr_write = 0x30000000;
            mpc_addr_buffer = 0;
            mpc_addr_read = mpc_addr_buffer;
            mpc_addr_write += mpc_addr_buffer;
            val = 0xFF000000;
            // Both an empty path and a missing file abort before anything is sent; a null path
            // also fails File.Exists.
            if (mpc_prog_dir == "")
            {
                this.lb_text(" Falha: Arquivo vazio !!! ", SCRRT_CLEAR);
                this.lb_text("", SCRRT_ADDLIN);
                this.lb_text(" Va em ABRIR e carregue um arquivo ", SCRRT_ADDLIN);
                this.lb_text("c:\\ ", 6);
                this.opd_openw95.FileName = "";
                return;
            }
            if (!File.Exists(mpc_prog_dir))
            {
                this.lb_text("Falha: Arquivo não Existe!!! ", SCRRT_CLEAR);
                this.lb_text("", SCRRT_ADDLIN);
                this.lb_text("Va em ABRIR e carregue um arquivo ", SCRRT_ADDLIN);
                this.lb_text("c:\\ ", 6);
                this.opd_openw95.FileName = "";
                return;
            }
            this.lb_text(mpc_prog_dir, 6);
            FileStream fs = new FileStream(mpc_prog_dir, FileMode.Open, FileAccess.Read);
            int filelen = (int)fs.Length;
            System.Array.Clear(this.mpc_buffer, 0, BUFFER_BFIFO_LEN);
            // At most BUFFER_BFIFO_LEN bytes are read, and the rest of the buffer stays zero from
            // the Clear above.
            fs.Read(mpc_buffer, x, Math.Min(filelen, BUFFER_BFIFO_LEN));
            fs.Close();
            if (filelen == 0)
            {
                this.lb_text("Erro: Arquivo vazio !!! ", SCRRT_ADDLIN);
                return;
            }
            //
            this.lb_text("i: " + DateTime.Now.ToString("hhmmss"), 8);
            this.lb_text("", 9);
            //

            this.lb_text(" Time init: " + DateTime.Now.ToString("hh:mm:ss"), SCRRT_CLEAR);
            this.lb_text("", SCRRT_ADDLIN);
            this.lb_text("Programando  Aguarde... ", SCRRT_ADDLIN);

            rcode = 0;
            // Sends the opening string command and waits with no timeout for ret_ok. Only escape
            // cancels before programming starts.
            if (!_Write_str_WinUSB(iHandle, "R02A2MW00000000MZ", '0', 1))
            {
                lb_text("USB = Erro", SCRRT_ADDLIN);
                return;
            }
            this.ret_ok = false;
            this.escape = false;
            while (!this.ret_ok && !this.escape)
            {
                System.Threading.Thread.Sleep(1);
            }
            if (escape)
            {
                this.lb_text("OP: Canselada!!!", SCRRT_ADDLIN);
                return;
            }
            System.Threading.Thread.Sleep(100);
            this.bar_rw = 0;
            this.lb_text("", 50);
            while (!sai)
            {
                // One successful call sends 17 frames of 480 bytes plus a 32-byte trailer, which
                // is 8192 bytes, and moves mpc_addr_buffer on by the same amount.
                if (mpc_prog_novo() == true)
                {
                    max_prog--;
                    mpc_addr_write += 8192;//0x00002000

                    // Start of the trailer just sent: the last 32 bytes of the chunk in
                    // mpc_buffer.
                    addr_read = mpc_addr_buffer - 32;
                    int erro = 0;
                    System.Threading.Thread.Sleep(20);
                    if (++ret == 8)
                    {
                        //read
                        ret = 0;
                        pbbfifo = 0;
                        // Reads one unit at that buffer offset and compares its first 32 bytes
                        // with mpc_buffer, using addr_read as a running index.
                        if (mpc_read_x256(addr_read, 1))
                        {
                            for (int i = 0; i < 32; i++)
                            {
                                if (usb_bfifo[i] != mpc_buffer[addr_read++])
                                {
                                    erro++;
                                }
                            }
                            //----------------------------------------------------
                            if (erro != 0)
                            {
                                max_prog = 1;
                                if (max_prog == 1)
                                {
                                    // Turns the write address back into an offset within the
                                    // image. After 8 chunks mpc_addr_write is 0x30010000, and
                                    // subtracting 0x30000000 + 8192 gives 0xE000, the offset of
                                    // the chunk that was checked.
                                    mpc_addr_write -= 0x30000000 + 8192;
                                    lb_text(" Erro no útimo Bloco 16K : " + mpc_addr_write.ToString("X8"), SCRRT_ADDLIN);
                                    lb_text(" PROG Erro =  verificação", SCRRT_ADDLIN);
                                    lb_text(" Esta versão não corrige, re-inicie, apague e programe ou", SCRRT_ADDLIN);
                                    lb_text(" Suestão: Pulse a fonte, inicie Apague e programe", SCRRT_ADDLIN);
                                    lb_text("", SCRRT_ADDLIN);
                                    lb_text(" Caso estiver dando muitos erros, verificar( FONTE 13.5V, NET e Ligações )", SCRRT_ADDLIN);
                                    sai = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    sai = true;
                    lb_text("Erro: mpc_Prog", SCRRT_ADDLIN);
                }
                //--------------------------------------
                //last 
                if (mpc_addr_buffer > this.max_prog)
                {
                    max_prog = 0;
                    sai = true;
                }
                if (escape == true)
                {
                    sai = true;
                }
                this.lb_text("", 54);
            }
            lb_text("", 50);
            if (max_prog != 0)
            {
                lb_text("Erro durante a programação", SCRRT_CLEAR);
                lb_text("Erro durante a programação", 1);
                return;
            }
            lb_text("", SCRRT_ADDLIN);
            lb_text(" Time end: " + DateTime.Now.ToString("hh:mm:ss"), SCRRT_ADDLIN);
            lb_text("", SCRRT_ADDLIN);
            lb_text("Programado com Sucesso", SCRRT_ADDLIN);
            lb_text("Programado com Sucesso", 1);
        }

        /// <summary>
        /// Sends one 8192-byte chunk in this order: driver, 'V' command, 17 data frames, trailer,
        /// exit command, driver, write-address command, status poll, driver. mpc_addr_buffer
        /// advances by 8192, and false is returned on any failed send or on cancel.
        /// </summary>
        private bool mpc_prog_novo()
        {
            string s = "W";
            bool ret = false;
            int count = 0;
            int addr = 0;
            UInt32 new_addr;
            int k;
            int y;
			//
			rcode = 0;
			addr_sdrv = 0;
			mpc5_send_drive_novo();
			System.Threading.Thread.Sleep(4);
			OutBuffer[0] = Convert.ToByte('0');
			OutBuffer[1] = Convert.ToByte('V');
			if (!mpc_out_hex())
			{
				this.lb_text("USB send V = Erro", SCRRT_ADDLIN);
				return false;
			}
			lb_text(mpc_addr_buffer.ToString("X6"), 1);
			System.Threading.Thread.Sleep(10);
			// 17 frames of 120 four-byte words each give 8160 bytes. The 32-byte trailer brings
			// the chunk to 8192.
			int n_frames = 17;
			while (!ret)
            {
                //header 
                OutBuffer[0] = Convert.ToByte('1');
                OutBuffer[1] = Convert.ToByte(' ');
                OutBuffer[2] = 0;
                OutBuffer[3] = 120;
                addr = 4;
                for (int i = 0; i < 120; i++)
                {
                    // No bounds check: the caller's limit must keep mpc_addr_buffer + 8192 within
                    // mpc_buffer, or indexing throws IndexOutOfRangeException.
                    OutBuffer[addr++] = mpc_buffer[mpc_addr_buffer++];
                    OutBuffer[addr++] = mpc_buffer[mpc_addr_buffer++];
                    OutBuffer[addr++] = mpc_buffer[mpc_addr_buffer++];
                    OutBuffer[addr++] = mpc_buffer[mpc_addr_buffer++];
                }
                this.ret_ok = false;
                if (!mpc_out_hex())
                {
                    this.lb_text("Prog Abortado!!!", SCRRT_ADDLIN);
                    ret = true;
                    return false;
                }
                if (++count == n_frames)
                {
                    ret = true;
                }
                Thread.Sleep(4);
            }
			//trailer 
			OutBuffer[0] = Convert.ToByte('0');
            OutBuffer[1] = Convert.ToByte(' ');
            OutBuffer[2] = 0;
            OutBuffer[3] = 8;
            addr = 4;
            for (int i = 0; i < 8; i++)
            {
                OutBuffer[addr++] = mpc_buffer[mpc_addr_buffer++];
                OutBuffer[addr++] = mpc_buffer[mpc_addr_buffer++];
                OutBuffer[addr++] = mpc_buffer[mpc_addr_buffer++];
                OutBuffer[addr++] = mpc_buffer[mpc_addr_buffer++];
            }
            this.ret_ok = false;
            if (!mpc_out_hex())
            {
                this.lb_text("Prog Abortado!!!", SCRRT_ADDLIN);
                ret = true;
                return false;
            }
            //Exit Host Mode...
            System.Threading.Thread.Sleep(4);
            OutBuffer[0] = Convert.ToByte('0');
            OutBuffer[1] = Convert.ToByte(' ');
            OutBuffer[2] = 1;
            if (!mpc_out_hex())
            {
                lb_text("Prog : Exit...", SCRRT_ADDLIN);
                return false;
            }
            //comand MPC
            System.Threading.Thread.Sleep(4);
            mpc5_send_drive_novo();
            System.Threading.Thread.Sleep(4);

            //--------------------------------
            new_addr = inverte_bytes(mpc_addr_write);
            s = "W";
            s += new_addr.ToString("X8");
            s += "000000000030000200F0FFFF0000846000040000MZ";
            this.escape = false;
            this.ret_ok = false;
            if (!_Write_str_WinUSB(iHandle, s, '0', 1))
            {
                lb_text("USB = Erro", SCRRT_ADDLIN);
                return false;
            }
            this.ret_ok = false;
            int contimeout = 0;
            System.Threading.Thread.Sleep(1);
            // After 10 checks, about 20 ms, the count is shown on each pass. The wait still has no
            // upper bound besides escape.
            while (!this.ret_ok && !this.escape)
            {
                if (++contimeout > 10)
                {
                    lb_text(" PG_ADDR " + contimeout.ToString(), 1);
                }
                System.Threading.Thread.Sleep(2);
            }
            if (this.escape)
            {
                this.lb_text("USB = wait addr", SCRRT_ADDLIN);
                return false;
            }
            //comand MPC
            mpc5_send_drive_novo();
            // Clears the spots in usb_bfifo that a stale reply could have left, before status
            // polling starts.
            hex_addr = 0; usb_bfifo[4] = 0; usb_bfifo[5] = 0;
            System.Threading.Thread.Sleep(20);
            k = 0;
            y = 0;
            // Polls until reply byte 0 or byte 1 equals 0x09. Past 20 tries the error text is
            // repeated on each pass, but polling continues until ESC sets escape.
            while ((k == 0) && !this.escape)
            {
                pbbfifo = 0;
                OutBuffer[0] = Convert.ToByte(GET_JSTATUS);
                OutBuffer[1] = Convert.ToByte('3');
                OutBuffer[2] = 0xA2;
                OutBuffer[3] = 0x11;
                OutBuffer[4] = 0x01;
                jtag_read_status();
                if (usb_bfifo[0] == 0x09)
                {
                    k++;
                }
                if (usb_bfifo[1] == 0x09)
                {
                    k++;
                }
                if (k == 0)
                {
                    System.Threading.Thread.Sleep(20);
                    if (++y > 20)
                    {
                        lb_text(" ERRO: ECU não responde...", SCRRT_CLEAR);
                        this.lb_text("", SCRRT_ADDLIN);
                        this.lb_text(" Salução: Verifique se Apagou memória", SCRRT_ADDLIN);
                        this.lb_text(" Cansel:  click ESC", SCRRT_ADDLIN);
                    }
                }
            }
            // k can stay 0 only if escape ended the poll.
            if (k == 0)
            {
                return false;
            }
            //open
            System.Threading.Thread.Sleep(20);
            mpc5_send_drive_novo();
            return true;
        }
        //--------------------------------------------------------
        //--------------------------------------------------------
        private bool mpc_out_hex()
        {
            int rx = 0;
            ret_ok = false;
            escape = false;
            if (!_Write_PicWinUSB(iHandle, OutBuffer, 0x0F))
            {
                lb_text("USB MPC out.... = Erro", SCRRT_ADDLIN);
                return false;
            }
            rx = 0;
            while (!ret_ok && !escape)
            {
                System.Threading.Thread.Sleep(1);
                rx++;
            }
            if (escape)
            {
                lb_text("USB MPC out.... = Canselado", 1);
                return false;
            }
            return true;
        }
    }
}
