/*
 * Starts the program: it turns on visual styles, makes controls draw text with GDI TextRenderer by
 * default, and runs Form1 until it closes.
 */
using System;
using System.Windows.Forms;

namespace TELDAZO
{
    internal static class Program
    {
        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
