/*
 * Enables visual styles and runs MainForm on an STA main thread until the form closes.
 */
using System;
using System.Windows.Forms;

namespace BelroRo
{
    class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
