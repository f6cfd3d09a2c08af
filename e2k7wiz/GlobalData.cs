/*
 * Holds settings and results as public, mutable fields with no logic of its own, so any code
 * holding the same instance reads and writes one shared state; only the CleanInstall property
 * wraps a private field.
 */
using System.Collections.Specialized;
using System.Reflection;
using System.Resources;
using Microsoft.Win32;

namespace E2007Install
{
	public class GlobalData
	{
		public GlobalData()
		{
		}

		public Assembly MyAssembly;
		public ResourceManager MyManager;



		public string ProductPath;
		public string SuitePath;

		public bool IsMailboxServer;
		public bool IsEdgeServer;
		public bool IsHubTransportServer;
		public bool IsUnifiedMessagingServer;
		public bool IsClientAccessServer;

		public int ModExch;

		/// <summary>
		/// Each success flag starts false and stays false until other code sets it.
		/// </summary>
		public bool InstallSubmittedAgentSuccess     = false;
		public bool InstallRoutedAgentSuccess        = false;
		public bool InstallSmtpAgentSuccess          = false;
		public bool InstallSmtp2AgentSuccess         = false;

		public string SMTPPickupFolder;
		public string SMTPReplayFolder;

		/// <summary>
		/// StringDictionary stores keys in lowercase, so lookups here ignore case.
		/// </summary>
		public StringDictionary AcceptedDomains    = new StringDictionary();
		public StringDictionary PerimeterIPList    = new StringDictionary();
		public string HostDNSName;
		public bool DNSServerUseDefault            = true;
		public string DNSServerCustom              = "";

		public e2k7.IE2kxBase pIE2kxBase;
		public bool MoveToExchangeFolder;

		private bool bClean = false;
		public bool CleanInstall
		{
			set	{ 	bClean	=   value; }
			get { return	bClean; }
		}

	}
}
