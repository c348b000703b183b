/*
 * Drives a USB-attached target by sending text commands and script lines with _Write_str_WinUSB,
 * and raw 128-byte buffers with _Write_PicWinUSB. After each write the code blocks, polling, until
 * an acknowledgement flag turns true or escape is set. Scripts come from files read line by line
 * or from string lists that end at a "FIM" entry, and most senders join consecutive lines into
 * chunks that each get a trailing "Z". The flags ret_ok and ret_simple are cleared before a write
 * and only read afterwards, so something outside these loops must set them. The same holds for
 * escape, while str_addr and addr_sdrv keep positions in str_out across calls. mpc_set_addr_read
 * and inverte_bytes reverse the byte order of 32-bit addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TELDAZO
{
    public partial class Form1 : Form
    {


        public delegate void updatelabel();



        /// <summary>
        /// Sends OutBuffer and blocks, polling every millisecond, until ret_ok turns true or escape
        /// is set. It returns false on a failed write or a cancel. Clearing escape first means only
        /// a cancel raised during this wait counts.
        /// </summary>
        private bool mpc_out()
        {
            int cont = 0;
            ret_ok = false;
            escape = false;

            if (!_Write_PicWinUSB(iHandle, OutBuffer, 128))
            {
                lb_text("USB MPC out.... = Erro", SCRRT_ADDLIN);
                return false;
            }

            cont = 0;
            while (!ret_ok && !escape)
            {
                Thread.Sleep(1);
                cont++;
            }
            if (escape)
            {
                lb_text("USB MPC out.... = Canselado", 1);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same as mpc_out, but the wait ends on ret_simple instead of ret_ok, so the caller picks
        /// which acknowledgement flag completes the exchange.
        /// </summary>
        private bool mpc_outs()
        {
            int cont = 0;
            ret_simple = false;
            escape = false;

            if (!_Write_PicWinUSB(iHandle, OutBuffer, 128))
            {
                lb_text("USB MPC out.... = Erro", SCRRT_ADDLIN);
                return false;
            }

            cont = 0;
            while (!ret_simple && !escape)
            {
                Thread.Sleep(1);
                cont++;
            }
            if (escape)
            {
                lb_text("USB MPC out.... = Canselado", 1);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks fdrive from index 0 up to the "FIM" entry, joining entries into one string.
        /// Whenever the next entry would bring the joined length to 52 or more, it sends the string
        /// with a trailing "Z", and the entry that overflowed starts the next chunk. Example:
        /// entries of 20, 20 and 15 characters join to 40, then 40+15=55 sends those 40 characters
        /// and keeps the 15-character entry. At "FIM" what is still joined goes out as the last
        /// chunk.
        /// </summary>
        private void mpc_send_drivelist(string[] fdrive)
        {
            string rd = " ",
                   ld = "0",
                   fd = "";
            int ls = 0, line_str = 0, cont = 0, fdc = 0, line=0;

            // str_addr is a shared cursor, so it is reset before this list is walked.
            str_addr = 0;
            List<string> fnfdrive = new List<string>(fdrive);

            while (rd != "FIM" && !escape)
            {
                ld = fnfdrive[str_addr++];
                rd = ld;
                line++;
                ls = ld.Length;
                fdc += ls;

                if (rd == "FIM" || (line_str + ls) >= 52)
                {
                    fd += "Z";
                    // Cleared before the write so that only an acknowledgement arriving after this
                    // chunk ends the wait below.
                    ret_ok = false;
                    if (!_Write_str_WinUSB(iHandle, fd, '0', 1))
                    {
                        lb_text("USB = Erro", SCRRT_ADDLIN);
                    }
                    cont = 0;
                    while (!ret_ok && !escape)
                    {
                        lb_text(cont.ToString(), 1);
                        Thread.Sleep(2);
                        cont++;
                    }
                    // On cancel the unsent chunk is shown and the rest of the list is dropped.
                    if (escape)
                    {
                        lb_text(fd, SCRRT_ADDLIN);
                        return;
                    }
                    fd = ld;
                    line_str = ld.Length;

                }
                else
                {
                    line_str += ls;
                    fd += ld;
                }
            }
        }


        /// <summary>
        /// File version of the same packing: it reads fdrive line by line, flushes at 52 characters
        /// and waits for ret_ok every 2 ms. When ReadLine reports end of file, it also sends
        /// whatever is still buffered as a final chunk.
        /// </summary>
        private void mpc_send_drive(string fdrive)
        {
            string rd = " ",
                    ld = "0",
                    fd = "";
            int ls = 0, line_str = 0, cont = 0, fdc = 0,line = 0;

        openFileDialog1.FileName = fdrive;
            StreamReader ler = new StreamReader(fdrive);
            while (rd != null && !escape)
            {
                ld = ler.ReadLine();
                rd = ld;
                // End of file: the remaining buffer plus "Z" goes out as the last chunk and then
                // the loop ends.
                if (rd == null)
                {
                    fd += "Z";
                    ret_ok = false;
                    if (!_Write_str_WinUSB(iHandle, fd, '0', 1))
                    {
                        lb_text("USB = Erro", SCRRT_ADDLIN);
                    }
                    cont = 0;
                    while (!ret_ok && !escape)
                    {
                        lb_text(cont.ToString(), 1);
                        Thread.Sleep(2);
                        cont++;
                    }
                    if (escape) { lb_text(fd, SCRRT_ADDLIN); break; }
                    break;
                }
                line++;
                ls = ld.Length;
                fdc += ls;

                if ((line_str + ls) >= 52)
                {
                    fd += "Z";
                    ret_ok = false;
                    if (!_Write_str_WinUSB(iHandle, fd, '0', 1))
                    {
                        lb_text("USB = Erro", SCRRT_ADDLIN);
                    }
                    cont = 0;
                    while (!ret_ok && !escape)
                    {
                        lb_text(cont.ToString(), 1);
                        Thread.Sleep(2);
                        cont++;
                    }
                    if (escape) 
                    {
                        lb_text(fd, SCRRT_ADDLIN);
                        break;
                    }
                    fd = ld;
                    line_str = ld.Length;

                }
                else
                {
                    line_str += ls;
                    fd += ld;
                }
            }
            ler.Close();
        }
        /// <summary>
        /// Sends str_out entries one per write, starting at addr_sdrv, with no joining. "TM" and
        /// "TTM" entries are never sent; they pause for 100 ms and 5 s. addr_sdrv has already moved
        /// past "FIM" when the loop stops and is not reset here, so a later call resumes with the
        /// entry after it.
        /// </summary>
        private void mpc5_send_drive_novo()
        {
            string rd = " ";
            int cont2 = 0, ltotal2 = 0;

            while (rd != "FIM" && !escape)
            {
                rd = str_out[addr_sdrv++];
                if (rd == "FIM") break;
                ltotal2++;
                if (rd == "TM")
                {
                    Thread.Sleep(100);
                    continue;
                }
                if (rd == "TTM")
                {
                    Thread.Sleep(5000);
                    continue;
                }
                rd += "Z";
                ret_ok = false;
                if (!_Write_str_WinUSB(iHandle, rd, '0', 1))
                {
                    lb_text("USB = Erro", SCRRT_ADDLIN);
                }
                Thread.Sleep(1);
                cont2 = 0;
                while (!ret_ok && !escape)
                {
                    // After 40 polls the count is shown so a slow acknowledgement is visible; the
                    // wait itself keeps going until ret_ok or escape.
                    if ((++cont2) > 40)
                        lb_text(" SENDDRV " + cont2.ToString(), 1);
                    Thread.Sleep(2);
                }
                if (escape) break;
            }

        }

        /// <summary>
        /// File counterpart of mpc5_send_drive_novo: each line is sent on its own with a trailing
        /// "Z", "TM" and "TTM" lines pause, and a "FIM" line or the end of the file ends the
        /// transfer. ltotal2 counts the lines read, pause lines included. It is shown with the file
        /// name once an acknowledgement takes more than 20 polls.
        /// </summary>
        private void mpc5_send_drive(string fdrive)
        {
            string rd = " ",
                    ld = "0";
            int cont2 = 0, ltotal2 = 0;

            StreamReader ler = new StreamReader(fdrive);
            while (rd != "FIM" && !escape)
            {
                ld = ler.ReadLine();
                rd = ld;
                if (rd == "FIM" || rd == null) break;
                ltotal2++;
                if (ld == "TM")
                {
                    Thread.Sleep(100);
                    continue;
                }
                if (ld == "TTM")
                {
                    ld = "";
                    Thread.Sleep(5000);
                    continue;
                }
                ld += "Z";
                ret_ok = false;
                if (!_Write_str_WinUSB(iHandle, ld, '0', 1))
                {
                    lb_text("USB = Erro", SCRRT_ADDLIN);
                }
                Thread.Sleep(10);
                cont2 = 0;
                while (!ret_ok && !escape)
                {
                    if ((++cont2) > 20)
                        lb_text(" Travou : ESC = Canselar " + cont2.ToString() + " L:" + ltotal2.ToString() + fdrive, 1);
                    Thread.Sleep(3);
                }
                if (escape) { ler.Close(); break; }
            }
            ler.Close();
        }

        /// <summary>
        /// Sends the loader section of str_out. It first skips from index 0 to the "START_LD"
        /// marker, then sends each following entry on its own until "FIM". "TM" pauses 100 ms and
        /// "BAR" entries are skipped. bar starts at 5 and grows by one per acknowledged entry, with
        /// lb_text code 53 issued after each step.
        /// </summary>
        private void mpc_load_drive()
        {
            string rd = " ";
            int cont2 = 0, ltotal2 = 0;

            lb_text("", 50);
            str_addr = 0;
            bar = 5;
            lb_text("", 53);

            // This scan stops only on the marker or on escape, so str_out must contain "START_LD".
            while (rd != "START_LD" && !escape)
            {
                rd = str_out[str_addr++];
                if (escape)
                    break;
            }

            if (escape == true)
            {
                lb_text("busca: START_LD", 52);
                return;
            }


            Thread.Sleep(1);
            rd = "";
            while (rd != "FIM" && !escape)
            {
                rd = str_out[str_addr++];
                if (rd == "FIM") break;
                ltotal2++;
                if (rd == "TM")
                {
                    Thread.Sleep(100);
                    continue;
                }
                if (rd == "BAR")
                    continue;
                rd += "Z";
                // Each write has 4 ms before and after it, plus another 4 ms when the
                // acknowledgement came within 8 polls. This keeps a gap between writes even when
                // the target answers at once.
                Thread.Sleep(4);
                ret_ok = false;
                if (!_Write_str_WinUSB(iHandle, rd, '0', 1))
                {
                    lb_text("USB = Erro", SCRRT_ADDLIN);
                    // Here a failed write ends the whole transfer instead of only reporting and
                    // moving on.
                    return;
                }
                Thread.Sleep(4);
                cont2 = 0;
                while (!ret_ok && !escape)
                {
                    // Past 1000 polls, each poll also sleeps 100 ms and shows the count with the
                    // current str_addr, so long stalls are polled more slowly.
                    if ((++cont2) > 1000)
                    {
                        lb_text(" SENDDRVL " + cont2.ToString() + " + " + str_addr.ToString(), 1);

                        Thread.Sleep(100);
                    }

                    Thread.Sleep(1);
                }
                if (escape) break;
                if (cont2 < 8) Thread.Sleep(4);
                lb_text("", 53);
                bar++;
            }
            lb_text("", 50);
        }


        /// <summary>
        /// Joins loader_mpc entries into chunks below 52 characters, the same way as
        /// mpc_send_drivelist. It then resets pgt and vbar and reports whether the load finished or
        /// was aborted. escape is not cleared here, so a cancel still set from an earlier wait
        /// makes the loop exit at once and report an abort.
        /// </summary>
        private void mpc_loader_drive(string[] loader_mpc)
        {
            string rd = " ",
                   ld = "0",
                   fd = "";
            int ls = 0, line_str = 0, cont = 0, fdc = 0;

            vbar = 0;
            str_addr = 0;

            List<string> fnfdrive = new List<string>(loader_mpc);
            lb_text("Carregando driver...", 1);
            while (rd != "FIM" && !escape)
            {
                ld = fnfdrive[str_addr++];
                rd = ld;
                ls = ld.Length;
                fdc += ls;

                if (rd == "FIM" || (line_str + ls) >= 52)
                {
                    fd += "Z";
                    ret_ok = false;
                    if (!_Write_str_WinUSB(iHandle, fd, '0', 1))
                    {
                        lb_text("USB = Erro", SCRRT_ADDLIN);
                    }
                    cont = 0;
                    while (!ret_ok && !escape)
                    {
                        Thread.Sleep(2);
                        cont++;
                    }
                    if (escape)
                    {
                        lb_text(fd, SCRRT_ADDLIN);
                        break;
                    }
                    fd = ld;
                    line_str = ld.Length;

                }
                else
                {
                    line_str += ls;
                    fd += ld;
                }
            }
            // pgt is zeroed so that mpc_pgt counts runs from 1 again after each loader transfer.
            pgt = 0;
            if (escape)
            {
                lb_text("Loader = Abortado...", 1);
            }
            else
            {
                lb_text("Loader = Sucesso", 1);
            }
            vbar = 0;
            lb_text("", 20);
        }


        /// <summary>
        /// Streams the fixed file pg_ft.quatezo, resolved against the current working directory,
        /// with the same 52-character packing and final flush as mpc_send_drive. It then clears
        /// ret_ok, waits for the board's next one (the end of programming) and increments pgt,
        /// which counts runs since the last mpc_loader_drive.
        /// </summary>
        private void mpc_pgt()
        {
            string rd = " ",
                    ld = "0",
                    fd = "";
            int ls = 0, line_str = 0, cont = 0, fdc = 0,line = 0;

            

            openFileDialog1.FileName = "pg_ft.quatezo";
            StreamReader ler = new StreamReader(openFileDialog1.FileName);
            while (rd != null && !escape)
            {
                ld = ler.ReadLine();
                rd = ld;
                if (rd == null)
                {
                    fd += "Z";
                    ret_ok = false;
                    if (!_Write_str_WinUSB(iHandle, fd, '0', 1))
                    {
                        lb_text("USB = Erro", SCRRT_ADDLIN);
                    }
                    cont = 0;
                    while (!ret_ok && !escape)
                    {
                        lb_text(cont.ToString(), 1);
                        Thread.Sleep(1);
                        cont++;
                    }
                    if (escape) { lb_text(fd, SCRRT_ADDLIN); break; }
                    break;
                }
                line++;
                ls = ld.Length;
                fdc += ls;

                if ((line_str + ls) >= 52)
                {
                    fd += "Z";
                    ret_ok = false;
                    if (!_Write_str_WinUSB(iHandle, fd, '0', 1))
                    {
                        lb_text("USB = Erro", SCRRT_ADDLIN);
                    }
                    cont = 0;
                    while (!ret_ok && !escape)
                    {
                        lb_text(cont.ToString(), 1);
                        Thread.Sleep(1);
                        cont++;
                    }
                    if (escape)
                    {
                        lb_text(fd, SCRRT_ADDLIN); break;
                    }
                    fd = ld;
                    line_str = ld.Length;

                }
                else
                {
                    line_str += ls;
                    fd += ld;
                }
            }
            ler.Close();

            // The reader is already closed at this point, so an early return here leaves no file
            // open.
            if (escape) {
                lb_text("Prog = Abortado...", SCRRT_ADDLIN);
                return;
            }

            ret_ok = false;
            lb_text("Aguardando programar...", SCRRT_ADDLIN);
            while (!ret_ok && !escape)
            {
                lb_text(cont.ToString(), 1);
                Thread.Sleep(1);
                cont++;
            }
            pgt+= 1;
            lb_text("PGT = " + pgt.ToString(), 1);
            if (escape) { lb_text("Prog = Abortado...", SCRRT_ADDLIN); return; }
            lb_text("Prog = Sucesso", SCRRT_ADDLIN);

        }

        /// <summary>
        /// Sends "LMZ", then passes each frame returned by read_frame back out, flushing when the
        /// next frame would bring the chunk to 60 characters or more. A "Z" frame is appended to
        /// the buffer and ends the loop. That buffer is then sent, followed after 10 ms by "HMZ",
        /// and each write waits on ret_ok.
        /// </summary>
        private void mpc_boot()
        {
            int cont = 0;
            string rd = "0",
                    fd = "";
            int ls = 0, line_str = 0, fdc = 0;

            pfra = 0;

            if (!_Write_str_WinUSB(iHandle, "LMZ", '0', 1))
            {
                lb_text("USB = Erro", SCRRT_ADDLIN);
            }

            Thread.Sleep(100);
            // The loop condition looks only at the frame value, so it ends only when read_frame
            // yields "Z"; escape only shortens the acknowledgement waits inside it.
            while (rd != "Z")
            {
                rd = read_frame();

                if (rd == "Z") {
                    fd += "Z";
                    continue;
                }
                ls = rd.Length;
                fdc += ls;

                if ((line_str + ls) >= 60)
                {
                    fd += "Z";
                    ret_ok = false;
                    if (!_Write_str_WinUSB(iHandle, fd, '0', 1))
                    {
                        lb_text("USB = Erro", SCRRT_ADDLIN);
                    }
                    cont = 0;
                     while (!ret_ok && !escape)
                    {
                        lb_text(cont.ToString(), 1);
                        Thread.Sleep(1);
                        cont++;
                    }
                    fd = rd;
                    line_str = rd.Length;

                }
                else
                {
                    line_str += ls;
                    fd += rd;
                }
            }

            // The buffer already ends with the "Z" appended when the last frame arrived, so no
            // terminator is added here.
            ret_ok = false;
            if (!_Write_str_WinUSB(iHandle, fd, '0', 1))
            {
                lb_text("USB = Erro", SCRRT_ADDLIN);
            }

            // cont is not reset before this wait, so the count shown keeps growing from earlier
            // waits.
            while (!ret_ok && !escape)
            {
                lb_text(cont.ToString(), 1);
                Thread.Sleep(1);
                cont++;
            }
            Thread.Sleep(10);
            ret_ok = false;
            if (!_Write_str_WinUSB(iHandle, "HMZ", '0', 1))
            {
                lb_text("USB = Erro", SCRRT_ADDLIN);
            }

            while (!ret_ok && !escape)
            {
                lb_text(cont.ToString(), 1);
                Thread.Sleep(1);
                cont++;
            }
            if (escape) lb_text("boot = Abortado...", 1);
        }

        /// <summary>
        /// Reverses the byte order of addr and places it, as eight hex digits, between two fixed
        /// command strings, then waits on ret_ok. Example: 0x12345678 becomes 0x78563412 and is
        /// written as "78563412", the same result as inverte_bytes(addr).
        /// </summary>
        private bool mpc_set_addr_read(UInt32 addr)
        {
            // inverte ordem como passada
            string fd = "R7CA0MW13MW";
            UInt32 uw = 0;
            UInt32 is_addr;

            is_addr = addr;
            // Shifting left by 24 moves the low byte to the top; the higher bytes fall out of the
            // 32-bit value, e.g. 0x12345678 gives 0x78000000.
            is_addr <<= 24;
            uw |= is_addr;

            //segundo nibble
            is_addr = addr;
            is_addr &= 0xff00;
            // Example: 0x5600 shifted left by 8 gives 0x560000.
            is_addr <<= 8;
            uw |= is_addr;

            //terceiro nibble
            is_addr = addr;
            is_addr &= 0xff0000;
            // Example: 0x340000 shifted right by 8 gives 0x3400.
            is_addr >>= 8;
            uw |= is_addr;

            //ultimo nibble
            is_addr = addr;
            is_addr &= 0xff000000;
            // Example: 0x12000000 shifted right by 24 gives 0x12.
            is_addr >>= 24;
            uw |= is_addr;


            ret_ok = false;
            // Clearing escape here means a cancel from an earlier operation does not abort this
            // address setup.
            escape = false;

            // X8 pads to eight uppercase hex digits, so leading zeros stay, e.g. addr 0x10 swaps
            // to 0x10000000 and prints "10000000".
            fd += uw.ToString("X8");
            fd += "MW0FMW0080C090MZ";

            if (!_Write_str_WinUSB(iHandle, fd, '0', 1))
            {
                lb_text("USB = Erro", SCRRT_ADDLIN);
                return false;
            }
            Thread.Sleep(1);
            uw = 0;
            while (!ret_ok && !escape)
            {
                Thread.Sleep(2);
                uw++;
            }
            if (escape)
            {
                lb_text("Boot read = Erro", SCRRT_ADDLIN);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reverses the four bytes of a 32-bit value by masking and shifting each byte to its
        /// mirrored position, and applying it twice returns the input. Example: 0x12345678 gives
        /// 0x78563412.
        /// </summary>
        UInt32 inverte_bytes(UInt32 addr)
        {
            UInt32 is_addr, normal_addr;

            is_addr = addr;
            // The top byte needs no mask, because shifting right by 24 already discards the lower
            // three bytes.
            is_addr >>= 24;
            normal_addr = is_addr;

            is_addr = addr;
            is_addr &= 0xff0000;
            is_addr >>= 8;
            normal_addr |= is_addr;

            is_addr = addr;
            is_addr &= 0xff00;
            is_addr <<= 8;
            normal_addr |= is_addr;

            is_addr = addr;
            is_addr &= 0xff;
            is_addr <<= 24;
            normal_addr |= is_addr;
            return normal_addr;
        }
    }
}
