using System;
using System.Windows.Forms;

namespace Dashboard
{
    static class Launcher
    {
        /// <summary>
        /// The main entry point for the application. MainForm configures remoting itself.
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
