/*
 * Starts the device stand-in (stubs/board.py) on a pseudo terminal with a flash image, then
 * TELDAZO as Program.Main starts it, once for all tests; the tests work Form1's controls on its
 * UI thread and read what the screen and the stand-in show.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Sdk;

namespace TELDAZO.Tests
{
    /// <summary>
    /// Builds one fixture for every test class in the "board" collection. The constructor finds the
    /// folder holding stubs/board.py and writes a seeded 128 KiB flash image into a new temp
    /// folder. It starts board.py with python3 on that image and Port, sets PortName, runs the
    /// app's entry point on an STA thread and waits for lb_msg's expected text, then saves the
    /// first screen texts. Helpers reach Form1 fields by reflection, run control work on the UI
    /// thread and wait by polling. Dispose closes the form, stops board.py and deletes the files.
    /// </summary>
    [CollectionDefinition("board")]
    public class BoardCollection : ICollectionFixture<Board> { }

    /// <summary>
    /// xUnit makes one Board for the whole collection, so each test sees the flash image, screens
    /// and log that earlier tests left behind.
    /// </summary>
    public class Board : IDisposable
    {
        public const string Port = "/dev/ttyACM32";
        public readonly string Dir, Image;
        public readonly Form1 Form;
        public readonly string StartMain, StartHistory;
        public readonly Process StandIn;
        /// <summary>
        /// Holds the lines board.py prints, which are added from the output-reading thread, so each
        /// access locks it.
        /// </summary>
        readonly List<string> log = new List<string>();

        public Board()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd drops the separator that BaseDirectory ends with, so GetDirectoryName
            // removes a whole folder on each pass.
            while (!File.Exists(Path.Combine(root, "stubs", "board.py")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // a prepaid licence file that is no licence: get_lic_pre must refuse it
            File.WriteAllBytes("ATP_PREPAGO_0.lic", new byte[9 * 1024]);
            Dir = Path.Combine(Path.GetTempPath(), "teldazo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Image = Path.Combine(Dir, "flash.bin");
            // 0x20000 bytes (128 KiB) from seed 1; tests read this file back to learn what the
            // flash holds.
            File.WriteAllBytes(Image, Pattern(0x20000, 1));

            StandIn = Process.Start(new ProcessStartInfo("python3",
                "\"" + root + "/stubs/board.py\" --link " + Port + " --image \"" + Image + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            StandIn.OutputDataReceived += (s, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
            StandIn.BeginOutputReadLine();
            // List.Contains compares whole lines, so board.py must print exactly "board on
            // /dev/ttyACM32".
            Until(() => LogSince(0).Contains("board on " + Port), 10, () => "stand-in did not start");

            // PortName is set in memory before Main runs, so the app finds Port there.
            var settings = (ApplicationSettingsBase)typeof(Form1).Assembly
                .GetType("TELDAZO.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["PortName"] = Port;
            // Invoke with null arguments fits a Main without parameters; the background flag keeps
            // this thread from holding the test process open.
            var ui = new Thread(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Until(() => Application.OpenForms.Count > 0, 30, () => "Program did not show Form1");
            Form = (Form1)Application.OpenForms[0];
            // The screens are saved before any test clears them, so the start-up checks hold
            // whatever order the tests run in.
            WaitFor("lb_msg", "Inicializado e Pronto", 90);
            StartMain = Text("rtb_main");
            StartHistory = Text("rtb_historico");
        }

        public static byte[] Pattern(int length, int seed)
        {
            var bytes = new byte[length];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        public List<string> LogSince(int mark)
        {
            lock (log) return log.Skip(mark).ToList();
        }

        public int Mark
        {
            get { lock (log) return log.Count; }
        }

        public object Field(string name)
        {
            // Runs on the caller's thread; an unknown name makes GetField return null and GetValue
            // throw.
            return typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);
        }

        public T Ui<T>(Func<T> f)
        {
            // Blocks until f has run on the UI thread; assignments are written as expressions, or
            // return 0, so that they fit Func<T>.
            return (T)Form.Invoke(f);
        }

        public string Text(string control)
        {
            return Ui(() => ((Control)Field(control)).Text);
        }

        public void Choose(int ecu)
        {
            Ui(() => ((ComboBox)Field("comboBox1")).SelectedIndex = ecu);
        }

        public void Click(string control)
        {
            // BeginInvoke does not wait, so a long job or a modal dialog started by the click
            // leaves the test thread free to poll.
            Form.BeginInvoke((Action)(() =>
            {
                object c = Field(control);
                // Button.PerformClick does nothing while the button can't be selected, as on a
                // hidden tab page, so its tab is shown first; any field that is not a Button is
                // taken as a menu item.
                if (c is Control && ((Control)c).Parent is TabPage)
                    ((TabControl)Field("tabControl1")).SelectedTab = (TabPage)((Control)c).Parent;
                if (c is Button) ((Button)c).PerformClick();
                else ((ToolStripItem)c).PerformClick();
            }));
        }

        public void Key(Keys key)
        {
            var args = new object[] { new KeyEventArgs(key) };
            // Calls the form's protected key handlers directly, so its KeyDown and KeyUp code runs
            // with no real input or focus.
            Ui(() => typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args));
            Ui(() => typeof(Control).GetMethod("OnKeyUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args));
        }

        /// <summary>Clears the screen control, clicks, and waits until it shows the text.</summary>
        public string Run(string click, string text, int seconds, string control = "rtb_main")
        {
            // The control is cleared first so WaitFor can't match text from an earlier job; the
            // text returned may still be growing.
            Ui(() => { ((Control)Field(control)).Text = ""; return 0; });
            Click(click);
            return WaitFor(control, text, seconds);
        }

        /// <summary>File > ABRIR, with the file typed into the dialog that opd_openw95 shows.</summary>
        public void Open(string path)
        {
            Click("openToolStripMenuItem");
            var dialog = Field("opd_openw95");
            // Reads private FileDialog fields of opd_openw95 to reach its form, its file name box
            // and its open button.
            Func<string, object> inner = n => typeof(FileDialog).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
            Until(() => Ui(() => ((Form)inner("form")).Visible), 20, () => "no file dialog");
            var form = (Form)inner("form");
            form.Invoke((Action)(() =>
            {
                ((ComboBox)inner("fileNameComboBox")).Text = path;
                ((Button)inner("openSaveButton")).PerformClick();
            }));
            WaitFor("lb_arquivo", path, 10);
        }

        public string WaitFor(string control, string text, int seconds)
        {
            string now = "";
            // now keeps the last text read, so a timeout reports what the control held.
            Until(() => (now = Text(control)).Contains(text), seconds, () => control + " never showed \"" + text + "\" but: " + now);
            return now;
        }

        public static void Until(Func<bool> ok, int seconds, Func<string> what)
        {
            // Polls every 50 ms by wall clock; ok is tried before the deadline check, so a late
            // success still passes, and the message is built only on failure.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!ok())
            {
                if (DateTime.Now > end) throw new XunitException(what());
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Form.Invoke((Action)Form.Close);
            Thread.Sleep(300);
            // Sends SIGTERM through the kill command, then waits up to 5 s for board.py to exit.
            Process.Start("kill", "-TERM " + StandIn.Id).WaitForExit();
            StandIn.WaitForExit(5000);
            File.Delete("ATP_PREPAGO_0.lic");
            Directory.Delete(Dir, true);
        }
    }
}
