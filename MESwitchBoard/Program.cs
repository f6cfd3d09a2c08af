/*
 * Starts the switchboard as a single instance across all sessions. The first process configures
 * remoting and culture, checks the mail server install through Helpers, and runs SwitchBoardForm.
 * A later process instead brings the running window forward, or shows a message when that window
 * can't be found. The user32 imports serve only that lookup and restore.
 */
using System;
using System.Windows.Forms;
using LANDETRO.Common.Win.Localization;
using MESwitchBoard.Properties;
using System.ComponentModel;
using System.Threading;
using System.Runtime.InteropServices;

namespace MESwitchBoard
{
    static class Launcher
    {
        #region Main Method
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createdNew;
            // The Global\ prefix makes the name machine-wide, so a copy started in another user
            // session also gets createdNew as false. Ownership is not requested; creating the
            // named mutex alone marks the first instance.
            Mutex appMutex = new Mutex(false, @"Global\Fabrikam MailEssentials SwitchBoard", out createdNew);
            if (createdNew)
            {
                // Remoting settings come from this application's own config file; the false
                // argument turns off security enforcement for that configuration.
                System.Runtime.Remoting.RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);

                LocalizationProvider localizationProvider = new LocalizationProvider();
                localizationProvider.ApplyCulture("ME15", "en-EN", LocalizationOrder.Product);

                // Helper methods        
                Helpers help = new Helpers();

                // If exchange not present or we couldn't read the main registry key then prompt the user.
                if (help.ExchangeInstalled == MSExchangeInstalled.Error || !help.RegistryKeyLoaded)
                {
                    // Startup ends here when Helpers reports an Exchange error or could not load
                    // its registry key; the main form is never shown.
                    ComponentResourceManager ResResources = new ComponentResourceManager(typeof(MESwitchBoard.Properties.Resources));

                    MessageBox.Show(ResResources.GetString("MSG_InitFailed"), ResResources.GetString("MSG_Caption_MESwitchboard"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SwitchBoardForm(help));
            }
            else
            {
                ComponentResourceManager ResResources = new ComponentResourceManager(typeof(MESwitchBoard.Properties.Resources));
                // find the running window and put it in the foreground
                IntPtr ptrHwnd = FindWindow(null, ResResources.GetString("MSG_Caption_MESwitchboard"));
                // FindWindow matches on caption text only. A zero handle means no such top-level
                // window was found on this desktop, which leads to the other-session message.
                if (ptrHwnd != IntPtr.Zero)
                {
                    // A minimized window is restored first, since bringing it forward alone would
                    // leave it minimized.
                    if (IsIconic(ptrHwnd))
                        OpenIcon(ptrHwnd);
                    SetForegroundWindow(ptrHwnd);
                }
                else
                {                    
                    MessageBox.Show(ResResources.GetString("MSG_ProcessRunOtherSession"), ResResources.GetString("MSG_Caption_MESwitchboard"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // Keeps the mutex referenced until Main ends, so it can't be collected and its name
            // released while the form is running.
            GC.KeepAlive(appMutex);
        }
        #endregion

        #region Native methods
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern bool OpenIcon(IntPtr hwnd);
        #endregion

    } // End of Program class
}
