/*
 * Sets the thread culture for each session from a language stored in the registry. On the first
 * request of a session, it reads a registry path from the usekey value in the registrykey section
 * of registrykey_web.ini in the application folder. It appends "\Config", reads the language value
 * under HKLM, and looks for a matching entry in the QuarWebLangLocale app setting. The chosen
 * locale is cached in the session, so later requests only rebuild the CultureInfo, and any error
 * is traced and leaves the default culture.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Routing;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.Security;
using System.Diagnostics;
using System.Globalization;
using System.Configuration;

using Microsoft.Win32;


namespace SelraNix.Web.Quarantine
{
	public class Global : System.Web.HttpApplication
	{
		const string CATEGORY = "QuarWeb";


		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
		static extern int GetPrivateProfileString(String appName, String keyName, String Default, StringBuilder ReturnedString, int Size, String FileName);

		protected void Application_PreRequestHandlerExecute(Object sender, EventArgs e)
		{
			try
			{
				// Session can only be used when the handler asks for session state; for other
				// handlers this step is skipped.
				if ( (Context.Handler is IRequiresSessionState) || (Context.Handler is IReadOnlySessionState) )
				{

					if ( Session["QuarWebLocale"] == null )
					{
						String sCurrPath = System.Web.HttpContext.Current.Request.PhysicalApplicationPath;
						String sPath = Path.Combine(sCurrPath, "registrykey_web.ini");

						StringBuilder sbReg = new StringBuilder(1000, 1000);
						// Returns the number of characters copied; the empty default gives 0, so a
						// missing file or key skips the lookup.
						int iRetLen = GetPrivateProfileString("registrykey", "usekey", "", sbReg, 1000, sPath);
						if ( iRetLen > 0 )
						{
							sbReg.Append(@"\Config");
							String sCfgKey = sbReg.ToString();

							RegistryKey rkLocMachine = Registry.LocalMachine;
							RegistryKey rkConfigData = rkLocMachine.OpenSubKey(sCfgKey);
							if ( rkConfigData == null )
							{
								Trace.WriteLine("ERROR: Registry key NOT found: " + sCfgKey, CATEGORY);
								rkLocMachine.Close();
								return;
							}

							String sLangIdentifier = "language";
							String sLanguage = Convert.ToString(rkConfigData.GetValue(sLangIdentifier));
							rkConfigData.Close();
							rkLocMachine.Close();

							if ( !String.IsNullOrEmpty(sLanguage) )
							{
								String sLocale = "";
								String sReadVal = ConfigurationManager.AppSettings["QuarWebLangLocale"];
								if ( !String.IsNullOrEmpty(sReadVal) )
								{
									String[] sReadValArray = sReadVal.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
									foreach (String sLocVal in sReadValArray)
									{
										// The setting holds "language:locale" pairs separated by
										// ";", e.g. "german:de-DE;english:en-US". The first entry
										// that starts with the registry language wins, ignoring
										// case.
										if ( sLocVal.StartsWith(sLanguage, StringComparison.InvariantCultureIgnoreCase) )
										{
											String[] sLocValArray = sLocVal.Split(":".ToCharArray());
											sLocale = sLocValArray[1];

											// An unknown locale name throws here and ends up in
											// the catch below.
											Thread.CurrentThread.CurrentCulture = new CultureInfo(sLocale);
											Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
											// When no entry matches, nothing is cached, so the
											// lookup repeats on every request of the session.
											Session["QuarWebLocale"] = sLocale;
											break;
										}
									}
								}
							}
						}
					}
					else
					{
						String sLocale = Convert.ToString(Session["QuarWebLocale"]);
						if ( !String.IsNullOrEmpty(sLocale) )
						{
							Thread.CurrentThread.CurrentCulture = new CultureInfo(sLocale);
							Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ERROR[Global:Application_PreRequestHandlerExecute] " + ex.Message, CATEGORY);
			}
		}
	} // Global
}
