/*
 * Runs a setup wizard that reads which Exchange version is installed, loads the matching helper
 * object and then either removes transport agents or shows a sequence of pages. Main keeps all
 * shared state in one GlobalData object that it passes to every page it creates. GetModexch and
 * GetBaseRegistryKey find the version value through a registry path read from an INI file next to
 * the executable. AssemblyResolver loads Microsoft.Exchange assemblies from the Exchange install
 * folder when normal probing fails. check_iis fills in the quarantine URL when no URL is stored
 * yet.
 */
using System;
using E2007Install;
using Wizard.UI;
using System.Diagnostics;
using System.Resources;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Configuration;
using System.DirectoryServices;
using System.Security.Cryptography;
using System.Text;
using Exchange2007Setup;

namespace E2007Install
{
	public class program
	{
		private const string CATEGORY = "e2k7wizard";						// log category
		#region GetPrivateProfileString
		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] extern static uint GetPrivateProfileString(
		string lpAppName, 
		string lpKeyName,
		string lpDefault, 
		System.Text.StringBuilder lpReturnedString,
		uint nSize,
		string lpFileName);
		#endregion
        
        #region main() application method
		[STAThread]
		static void Main(string[] args)
		{
            System.Diagnostics.Trace.WriteLine("*** Starting E2k7 Wizard", CATEGORY);
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // The resolver is hooked before any Exchange type is touched. Without it, role
            // detection and the helper assemblies could not find the Microsoft.Exchange DLLs,
            // which live in the Exchange bin folder and not beside this executable.
            currentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);
            System.Windows.Forms.Application.EnableVisualStyles();
			GlobalData _GlobalData = new GlobalData();
			_GlobalData.MyAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			_GlobalData.MyManager = new ResourceManager("E2007Install.resources", _GlobalData.MyAssembly);
			
            _GlobalData.ProductPath = ConfigurationManager.AppSettings["ProductPath"];
            System.Diagnostics.Trace.WriteLine("ProductPath: " + _GlobalData.ProductPath, CATEGORY);
		
			bool CleanArg = false;
			bool MoveToExch = false;
            // Remoting is set up from the application's own .config file, with the second argument
            // turning off its security check, before any setup helper call is made.
            System.Runtime.Remoting.RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
            

            // The version has to be known before role detection, helper loading and argument
            // handling, because all three branch on it; -1 ends the program before any window
            // opens.
            _GlobalData.ModExch = GetModexch();
            if (_GlobalData.ModExch == -1)
            {
                System.Diagnostics.Trace.WriteLine("error: failed to detect Exchange", CATEGORY);
                return;
            }


                
    
            // Role flags and the helper object are set only for E2K7 and E2K10. For any other
            // value this block leaves pIE2kxBase unassigned, and the uninstall branch below is
            // guarded by the same test.
            if(_GlobalData.ModExch == (int)Exchange.E2K7 ||
                _GlobalData.ModExch == (int)Exchange.E2K10) 
            {
                _GlobalData.IsMailboxServer = SetupFeatureDetector.xs2knfo_setuphlp_ise2k7_mailboxserver();
                System.Diagnostics.Trace.WriteLine("IsMailboxServer: " + _GlobalData.IsMailboxServer, CATEGORY);
                _GlobalData.IsEdgeServer = SetupFeatureDetector.xs2knfo_setuphlp_ise2k7_edgeserver();
                System.Diagnostics.Trace.WriteLine("IsEdgeServer: " + _GlobalData.IsEdgeServer, CATEGORY);
                _GlobalData.IsHubTransportServer = SetupFeatureDetector.xs2knfo_setuphlp_ise2k7_hubtransportserver();
                System.Diagnostics.Trace.WriteLine("IsHubTransportServer: " + _GlobalData.IsHubTransportServer, CATEGORY);
                _GlobalData.IsUnifiedMessagingServer = SetupFeatureDetector.xs2knfo_setuphlp_unifiedmessagingserver();
                System.Diagnostics.Trace.WriteLine("IsUnifiedMessagingServer: " + _GlobalData.IsUnifiedMessagingServer, CATEGORY);
                _GlobalData.IsClientAccessServer = SetupFeatureDetector.xs2knfo_setuphlp_clientaccessserver();
                System.Diagnostics.Trace.WriteLine("IsClientAccessServer: " + _GlobalData.IsClientAccessServer, CATEGORY);

                // E2K7 servers and E2K10 Edge servers share the e2k7hlp implementation, which
                // needs the PowerShell snap-in name for its version. Other E2K10 roles get
                // e2k10hlp, and no snap-in is set for them.
                if (_GlobalData.ModExch == (int)Exchange.E2K7 || 
                    (_GlobalData.ModExch == (int)Exchange.E2K10 && _GlobalData.IsEdgeServer) )
                {
                    Assembly e2k7HlpAssembly = Assembly.Load("e2k7hlp");
                    _GlobalData.pIE2kxBase = (e2k7.IE2kxBase)e2k7HlpAssembly.CreateInstance("e2k7.e2k7hlp");
                    if (_GlobalData.ModExch == (int)Exchange.E2K7)
                    {
                        _GlobalData.pIE2kxBase.SetExchangePSSnapin("Microsoft.Exchange.Management.PowerShell.Admin");
                    }
                    else
                    {
                        _GlobalData.pIE2kxBase.SetExchangePSSnapin("Microsoft.Exchange.Management.PowerShell.E2010");
                    }
                }
                else
                {
                    Assembly e2k10HlpAssembly = Assembly.Load("e2k10hlp");
                    _GlobalData.pIE2kxBase = (e2k7.IE2kxBase)e2k10HlpAssembly.CreateInstance("e2k7.e2k10hlp");
                }
            }


			// Arguments are matched exactly and are case-sensitive. "uninstall" returns as soon as
			// it is reached, so any "clean" or "movetoexch" given before it has no effect.
			foreach (string strArg in args)
            {
				if (strArg == "uninstall")
                {
                    if (_GlobalData.ModExch == (int)Exchange.E2K7 ||
                        _GlobalData.ModExch == (int)Exchange.E2K10)
                    {
                        _GlobalData.HostDNSName = ExchangeSetupHelper.GetHostDNSName();

                        // Transport agents exist only on Edge or Hub Transport roles. All four are
                        // removed first, and the transport service is restarted once after the
                        // last removal.
                        if (_GlobalData.IsEdgeServer || _GlobalData.IsHubTransportServer) {
                            System.Diagnostics.Trace.WriteLine("Uninstalling LandetroAsRtSubmittedAgentIdentity", CATEGORY);
                            _GlobalData.pIE2kxBase.UninstallAgent("LandetroAsRtSubmittedAgent");
                            System.Diagnostics.Trace.WriteLine("Uninstalling LandetroAsRtRoutedAgentIdentity", CATEGORY);
                            _GlobalData.pIE2kxBase.UninstallAgent("LandetroAsRtRoutedAgent");
                            System.Diagnostics.Trace.WriteLine("Uninstalling LandetroAsSmtpAgentIdentity", CATEGORY);
                            _GlobalData.pIE2kxBase.UninstallAgent("LandetroAsSmtpAgent");
                            System.Diagnostics.Trace.WriteLine("Uninstalling LandetroAsSmtp2AgentIdentity", CATEGORY);
                            _GlobalData.pIE2kxBase.UninstallAgent("LandetroAsSmtp2Agent");
                            _GlobalData.pIE2kxBase.RestartTransportService();
                        }
                    }

                    return;
                }
				// "clean" sets two flags: the local one goes to CompletePage, and the GlobalData
				// one decides which pages are added below.
				if (strArg == "clean")
				{
					CleanArg = true;
					_GlobalData.CleanInstall = true;
				}
				if (strArg == "movetoexch")
					MoveToExch = true;
			}


			// Configure and start the wizard
			WizardSheet wizardSheet = new WizardSheet();
			wizardSheet.Text = _GlobalData.MyManager.GetString("WizardHeading");
			wizardSheet.Icon = (Icon)_GlobalData.MyManager.GetObject("ApplicationIcon");
			
            //Move To Exchange Only, no IIS or SMTP Inbound
            if(MoveToExch && _GlobalData.ModExch == (int)Exchange.E2K10 && _GlobalData.IsMailboxServer) {
                // This branch runs only with "movetoexch" on an E2K10 Mailbox server, and the
                // sheet then holds this single page. In every other case the flag is ignored and
                // the normal page sequence is built.
                wizardSheet.Pages.Add(new MoveToExchangePage(ref _GlobalData));
				
            }else{
                // On a non-clean run with no stored quarantine URL, check_iis may derive the URL
                // from an existing IIS virtual directory before the pages are built.
                if(_GlobalData.CleanInstall == false){
                    string strQuarantineURL = ExchangeSetupHelper.GetQuarantineURL();
                    if(strQuarantineURL == null || 
                        strQuarantineURL.Length == 0){
                        check_iis();
                    }else{
                        System.Diagnostics.Trace.WriteLine("Quarantine URL: " + ExchangeSetupHelper.GetQuarantineURL(), CATEGORY);
                    }
                }

                // Order gives the page order. A clean run on an E2K10 Mailbox server gets 10
                // pages: Welcome, DNS server, connectivity, collect info, accepted domain, SMTP
                // server, default action, move-to-Exchange, installation and complete. A non-clean
                // run gets 3: Welcome, installation and complete.
                wizardSheet.Pages.Add(new WelcomePage(ref _GlobalData));
				
                if(_GlobalData.CleanInstall){
                    wizardSheet.Pages.Add(new DNSServerPage(_GlobalData));
                    wizardSheet.Pages.Add(new InternetConnectivityPage(_GlobalData));
                    wizardSheet.Pages.Add(new CollectinfoPage(ref _GlobalData));
                    wizardSheet.Pages.Add(new AcceptedDomainPage(ref _GlobalData));
                    wizardSheet.Pages.Add(new SMTPServerPage(_GlobalData));
                }

				if(_GlobalData.CleanInstall)
					wizardSheet.Pages.Add(new DefaultASActionPage(_GlobalData));
			
                if( _GlobalData.CleanInstall &&
                    _GlobalData.ModExch == (int)Exchange.E2K10 && 
                    _GlobalData.IsMailboxServer)
                {
                    wizardSheet.Pages.Add(new MoveToExchangePage(ref _GlobalData));
                }
				
                wizardSheet.Pages.Add(new E2k7InstallationPage(ref _GlobalData));
                wizardSheet.Pages.Add(new CompletePage(ref _GlobalData, CleanArg));
            }


			// Button captions come from the same resource set as the heading, so they change with
			// the resource culture.
			wizardSheet.BackButton.Text		= _GlobalData.MyManager.GetString("BackButton");
			wizardSheet.NextButton.Text		= _GlobalData.MyManager.GetString("NextButton");
			wizardSheet.FinishButton.Text	= _GlobalData.MyManager.GetString("FinishButton");
			wizardSheet.CancelButton.Text	= _GlobalData.MyManager.GetString("CancelButton");

			System.Windows.Forms.Application.Run(wizardSheet);

        }
        #endregion

        /// <summary>
        /// Runs for every assembly that fails to load. The v14 Setup key is tried first, then the
        /// older Exchange Setup key. GetValue returns null for a missing key and "" for a missing
        /// value, and both count as not found. If neither key has a path, null is returned for
        /// every request, including requests for non-Exchange assemblies.
        /// </summary>
        static System.Reflection.Assembly AssemblyResolver(Object p, ResolveEventArgs args)
        {
            string strPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\v14\Setup", "MsiInstallPath", "");
            if (strPath == null || strPath.CompareTo("") == 0)
            {
                strPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Exchange\Setup", "MsiInstallPath", "");
                if (strPath == null || strPath.CompareTo("") == 0)
                {
                    System.Diagnostics.Trace.WriteLine("error: Exchange Path not found in Registry", CATEGORY);
                    return null;
                }
            }

            // Only the simple name is kept. For example, "Microsoft.Exchange.Data, Version=...,
            // Culture=neutral" becomes "Microsoft.Exchange.Data.dll" under the install path's bin
            // folder.
            if (args.Name.Contains("Microsoft.Exchange"))
            {
                return Assembly.LoadFrom(Path.Combine(strPath + @"\bin\", args.Name.Split(',')[0] + ".dll"));
            }

            return null;
        }

        private static int GetModexch()
        {
            // The registry value is cast to int, so "modexch" has to be stored as a DWORD. When the
            // key or value is absent, or registrykey.ini names no key, -1 comes back, and Main
            // treats that as "Exchange not detected" and exits.
            try
            {
                return (int)(Microsoft.Win32.Registry.GetValue(GetBaseRegistryKey() + @"\CONFIG", "modexch", -1) ?? -1);
            }
            catch (ArgumentException)
            {
                // Without usekey the path has no root key.
                return -1;
            }
        }

        /// <summary>
        /// Builds the HKLM path from "usekey" in registrykey.ini, which sits in the folder of
        /// e2k7wiz.exe. It returns an empty string when the path has no backslash or the INI entry
        /// is missing or empty, and GetModexch then finds no key.
        /// </summary>
        private static string GetBaseRegistryKey()
        {
            string strRegClientPath = Assembly.GetCallingAssembly().GetModule("e2k7wiz.exe").FullyQualifiedName;

            char[] seps = { '\\', Path.DirectorySeparatorChar };
            // Either separator is accepted. Cutting at the last one removes the file name, so
            // "C:\Tools\e2k7wiz.exe" becomes "C:\Tools", the folder searched for registrykey.ini.
            int intSep = strRegClientPath.LastIndexOfAny(seps);
            if(intSep != -1) {
                strRegClientPath = strRegClientPath.Substring(0, intSep);
                System.Text.StringBuilder lpReturnedString =  new System.Text.StringBuilder(500);
                // The buffer holds 500 characters, and a longer value is truncated. The return
                // value counts the characters copied, so an entry that is missing or empty gives
                // 0.
                uint lpRetVal =  GetPrivateProfileString("registrykey", "usekey", "", lpReturnedString, 500, Path.Combine(strRegClientPath, "registrykey.ini"));
                if(lpRetVal > 0) {
                    strRegClientPath = lpReturnedString.ToString();
                    // A usekey of "SOFTWARE\X" becomes "HKEY_LOCAL_MACHINE\SOFTWARE\X", and
                    // GetModexch then adds "\CONFIG".
                    strRegClientPath = @"HKEY_LOCAL_MACHINE\"+strRegClientPath;
                    return strRegClientPath;
                }else{
                    return "";
                }
            }else{
                return "";
            }
        }

        private static void check_iis()
        {
            System.Diagnostics.Trace.WriteLine("program::check_iis()", CATEGORY);

            IISVirtualDirectory.IISVirDir objIISVirDir = new IISVirtualDirectory.IISVirDir();
            // When IIS is missing, the user sees a message box, but Main still goes on to build
            // and run the wizard.
            if(objIISVirDir.isIISInstalled())
            {
                string strVirtualDir = ExchangeSetupHelper.GetQuarVirtualDirName();

                int siteId = ExchangeSetupHelper.GetQuarSiteId();
                // A site ID of -1 means no quarantine site is configured, so no URL is stored.
                if(siteId != -1) {



                    // An existing virtual directory is only detected here; nothing creates one. If
                    // the directory is missing, no URL is set.
                    if(objIISVirDir.VirtualDirExists(siteId, strVirtualDir)) {
                        System.Diagnostics.Trace.WriteLine("Microsoft IIS WWW virtual directory already exists", CATEGORY);

                        string strSiteUrl;
                        objIISVirDir.getSiteIdURL(siteId, out strSiteUrl);

                        // The URL is the site URL followed by "/", the directory name and "/". A
                        // site URL "base" with directory "q" gives "base/q/", which is stored for
                        // that site ID.
                        strSiteUrl += "/";
                        strSiteUrl += strVirtualDir;
                        strSiteUrl += "/";

                        ExchangeSetupHelper.SetQuarURL(siteId, strSiteUrl);

                    }

                }else{
                    System.Diagnostics.Trace.WriteLine("site ID not configured", CATEGORY);
                }
            }else{
                System.Diagnostics.Trace.WriteLine("error: Microsoft IIS WWW not installed", CATEGORY);
                System.Windows.Forms.MessageBox.Show(resources.DANOIIS, resources.WizardHeading);
            }
        }

	}
}
