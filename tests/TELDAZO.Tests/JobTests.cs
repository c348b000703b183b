/*
 * One test a job, each through Form1 as Program starts it and the device
 * stand-in, then the error paths that the code itself answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace TELDAZO.Tests
{
    /// <summary>
    /// Drives Form1's buttons, menu entries and keys through the shared Board, then checks screen
    /// text, Form1 fields, board.py log lines and the flash image file. All tests share one form,
    /// one board.py process and one image, and xUnit sets no order for them. So Run clears the
    /// screen control before its click, most log checks look only past a Mark taken first, and
    /// expected dumps are read from the image when checked. The last tests take an empty ECU choice
    /// or a deleted file and expect the app's own failure text.
    /// </summary>
    [Collection("board")]
    public class JobTests
    {
        readonly Board b;

        public JobTests(Board board)
        {
            b = board;
        }

        /// <summary>
        /// Builds the expected text of one dump row from the image as it is now: for 0x8000 it
        /// gives "8000: " followed by the 16 bytes from there as 32 hex digits.
        /// </summary>
        string DumpLine(uint addr)
        {
            byte[] image = File.ReadAllBytes(b.Image);
            return addr.ToString("X4") + ": " + BitConverter.ToString(image, (int)addr, 16).Replace("-", "");
        }

        [Fact]
        public void StartUpConnectsLoadsTheAppAndRunsInDemo()
        {
            Assert.Contains("USB: Conectado", b.Text("lb_usb"));
            Assert.Equal("ID= 1A2B3C4D", b.Text("tbx_id"));
            Assert.Contains("Licença não encontrada", b.StartMain);
            Assert.Contains("Pode funcionar no modo DEMO = 64k ~ BASE = 0x8000", b.StartMain);
            Assert.Contains("App... On", b.StartHistory);
            var log = b.LogSince(0);
            // Expects exactly 19 loader lines, with "app run" after the last of them; a missing
            // "app run" gives -1 and fails.
            Assert.Equal(19, log.Count(l => l.StartsWith("loader ")));
            Assert.True(log.IndexOf("app run") > log.FindLastIndex(l => l.StartsWith("loader ")));

            // a board that stops answering during the app load: ESC ends it, and it fails
            Process.Start("kill", "-STOP " + b.StandIn.Id).WaitForExit();
            try
            {
                // loader_exe runs off the UI thread; 500 ms after it starts, Escape must end it
                // within 5 s with the result false.
                var load = Task.Run(() => b.Form.loader_exe());
                Thread.Sleep(500);
                b.Key(Keys.Escape);
                Assert.True(load.Wait(5000) && !load.Result);
            }
            finally
            {
                Process.Start("kill", "-CONT " + b.StandIn.Id).WaitForExit();
                Thread.Sleep(300);
            }
        }

        [Fact]
        public void ChoosingAnEcuSetsItsSizeAndTheDemoWindow()
        {
            b.Choose(1);
            // Field returns boxed values, so each literal carries the field's type: int for
            // mpc_size and max_read, uint for the base and max_prog.
            Assert.Equal(2, b.Field("mpc_size"));
            Assert.Equal(0x8000u, b.Field("mpc_base_addr"));
            Assert.Equal(0xFFFF, b.Field("max_read"));
            Assert.Equal(0xFFFFu, b.Field("max_prog"));
        }

        [Fact]
        public void ConnectReadsTheEcuIdAndDumpsItsData()
        {
            b.Choose(0);
            string screen = b.Run("button1", "Digite:", 60);
            Assert.StartsWith(DumpLine(0x8000), screen);
        }

        [Fact]
        public void EcuDataDumpsFromTheBase()
        {
            string screen = b.Run("button2", "Digite:", 60);
            // 256 rows of 16 bytes cover 0x1000 bytes from 0x8000, and splitting on newlines adds
            // three more pieces.
            Assert.Equal(256 + 3, screen.Split('\n').Length);
            Assert.StartsWith(DumpLine(0x8000), screen);
        }

        [Fact]
        public void ReadSavesTheDemoWindowToAFile()
        {
            b.Choose(0);
            string screen = b.Run("button3", "Time end", 60);
            // " Guardado em: " is 14 characters, so Substring(14) leaves the path; the saved file
            // must equal image bytes 0x8000 through 0x17FFF.
            string path = screen.Split('\n').First(l => l.StartsWith(" Guardado em: ")).Substring(14);
            Assert.Contains(@"Lidos\VW_", path);
            Assert.Equal(File.ReadAllBytes(b.Image).Skip(0x8000).Take(0x10000), File.ReadAllBytes(path));
        }

        [Fact]
        public void OpenAndProgramWritesTheFileIntoTheFlash()
        {
            b.Choose(0);
            // button5 erases first, as the erase test shows, so the flash starts out all FF.
            b.Run("button5", "Digite:", 60);
            byte[] file = Board.Pattern(0x10000, 6);
            string path = Path.Combine(b.Dir, "prog.cod");
            File.WriteAllBytes(path, file);
            b.Open(path);
            b.Run("button4", "Programado com Sucesso", 120);
            // The file must sit at image offset 0, and only its 0x10000 bytes are compared.
            Assert.Equal(file, File.ReadAllBytes(b.Image).Take(0x10000));

            // programmed again with other data and no erase: the flash can't take it
            File.WriteAllBytes(path, Board.Pattern(0x10000, 7));
            b.Run("button4", "Erro durante a programação", 120);
        }

        [Fact]
        public void EraseLeavesTheFlashAllFF()
        {
            b.Choose(0);
            int mark = b.Mark;
            string screen = b.Run("button5", "Digite:", 60);
            // Expects an exact "erase" line after the mark, all 0x20000 image bytes at 0xFF, and a
            // first dump row of 32 F digits.
            Assert.Contains("erase", b.LogSince(mark));
            Assert.True(File.ReadAllBytes(b.Image).All(x => x == 0xFF));
            Assert.StartsWith("8000: " + new string('F', 32), screen);
        }

        [Fact]
        public void DriverReloadResetsTheEcuAndLoadsTheLinkAgain()
        {
            b.Choose(0);
            int mark = b.Mark;
            string screen = b.Run("button8", "Digite:", 60);
            var log = b.LogSince(mark);
            // IndexOf finds the first match: "reset" must appear, and the first "link" must come
            // after it.
            Assert.True(log.IndexOf("link") > log.IndexOf("reset") && log.IndexOf("reset") >= 0);
            Assert.StartsWith(DumpLine(0x8000), screen);
        }

        [Fact]
        public void Erall12StepRunsItsScript()
        {
            int mark = b.Mark;
            b.Run("toolStripMenuItem1", "ERALL12 = ok", 30);
            Assert.Contains("cmd R02A2MW00000000M", b.LogSince(mark));
        }

        [Fact]
        public void ScriptProgramStreamsTheScript()
        {
            int mark = b.Mark;
            b.Run("fileToolStripMenuItem1", "Prog = Sucesso", 30);
            Assert.Contains("prog done", b.LogSince(mark));
            Assert.StartsWith("PGT = ", b.Text("lb_msg"));
            Assert.Equal(2, b.LogSince(mark).Count(l => l.StartsWith("cmd R02A2M")));
        }

        [Fact]
        public void PinTestSendsThePatternAndListsThePins()
        {
            int mark = b.Mark;
            // This job writes to rtb_cfg; "pins 2" may reach the log after the screen text, so it
            // is polled on its own.
            string screen = b.Run("btn_tstpins", "Faça 2x listas", 10, "rtb_cfg");
            Board.Until(() => b.LogSince(mark).Contains("pins 2"), 5, () => "no pins at the stand-in");
            Assert.Contains("P14 ~ 21:   =  3.6v", screen);
        }

        [Fact]
        public void PowerFollowsTheBoardOnThenOff()
        {
            int mark = b.Mark;
            Assert.Equal("Power 13.536 V", b.Run("bt_power", "Power 13.", 10, "lb_pwr"));
            b.Run("bt_power", "baixa! 0 mV", 10, "lb_pwr");
            // Only log lines starting "power" are kept, in order: exactly one on, then one off.
            Assert.Equal(new[] { "power on", "power off" }, b.LogSince(mark).Where(l => l.StartsWith("power")));
        }

        [Fact]
        public void BoardUpdateSendsEveryLineAndClearsTheCount()
        {
            // The expected count is one less than the length of boot_loader_rom31; the count and
            // an empty lb_update are polled together.
            int lines = ((string[])b.Field("boot_loader_rom31")).Length - 1;
            b.Key(Keys.Escape); // a cancel left from an earlier job
            int mark = b.Mark;
            b.Click("bt_update");
            Board.Until(() => b.LogSince(mark).Count(l => l.StartsWith("update ")) == lines && b.Text("lb_update") == "", 60,
                () => "update did not send its " + lines + " lines");
        }

        [Fact]
        public void PrepaidLicenceIsRefusedAndTheSessionStaysInDemo()
        {
            Assert.Contains("License get tipo error", b.StartHistory);
            Assert.Contains("DEMO = 64k", b.StartMain);
            Assert.False((bool)b.Field("timer_prepago"));
            Assert.Equal(0u, b.Field("t_pre"));
        }

        [Fact]
        public void EscapeCancelsARead()
        {
            b.Choose(0);
            // Every text contains "", so this Run returns at once, having only started the read.
            b.Run("button3", "", 1);
            // Escape is pressed on each poll until the read either reports a cancel or saves; a
            // read that saves first fails the assert that follows.
            Board.Until(() =>
            {
                b.Key(Keys.Escape);
                string s = b.Text("rtb_main");
                return s.Contains("Canselada") || s.Contains("Guardado");
            }, 60, () => "read neither ended nor was cancelled");
            Assert.Contains("OP: Canselada pelo usuario", b.Text("rtb_main"));
            Assert.False((bool)b.Field("gkey"));
        }

        [Fact]
        public void ConnectWithoutAnEcuAsksForOne()
        {
            b.Choose(-1);
            b.Run("button1", "Falha: Escolha uma ECU", 10);
        }

        [Fact]
        public void ReadWithoutAnEcuAsksForOneAndLeavesTheOpenFile()
        {
            byte[] file = Board.Pattern(0x100, 8);
            string path = Path.Combine(b.Dir, "open.cod");
            File.WriteAllBytes(path, file);
            b.Open(path);
            b.Choose(-1);
            b.Run("button3", "Falha: Escolha uma ECU", 10);
            Assert.Equal(file, File.ReadAllBytes(path));
        }

        [Fact]
        public void EraseWithoutAnEcuSendsNoEraseAndFails()
        {
            b.Choose(-1);
            int mark = b.Mark;
            b.Run("button5", "Size: ????", 10);
            // After "Size: ????" the failure may take up to 30 s more, and no "erase" line may
            // reach board.py.
            b.WaitFor("rtb_main", "Falha: não apagou", 30);
            Assert.DoesNotContain("erase", b.LogSince(mark));
        }

        [Fact]
        public void ProgramWithAFileThatIsGoneFails()
        {
            string path = Path.Combine(b.Dir, "gone.cod");
            File.WriteAllBytes(path, new byte[16]);
            b.Open(path);
            // The file is deleted after Open, so lb_arquivo still names a file that is gone when
            // button4 runs.
            File.Delete(path);
            b.Run("button4", "Falha: Arquivo não Existe", 10);
        }
    }
}
