using System;
using System.Windows.Forms;
using TalvaFen.Forms;

namespace TalvaFen
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment, for example for the clipboard that the
        /// diagnosis dialog copies to.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
