using System;
using SelraNix.ML.QAS.Plugins.webref;

namespace SelraNix.ML.QAS.Plugins
{
	/// <summary>
	/// What the move-to-Exchange-folder action needs for one item: the raw message, the target
	/// folder, the recipients, and the account and settings of the Exchange Web Services calls.
	/// </summary>
	public class MTEFInfoClass
	{
		public string MailboxFolder;
		public string RawDataFullPath;
		public System.Net.NetworkCredential Credentials;
		public ExchangeVersionType ExchangeVersion;
		public int AutoDiscoverMaxHops;
		public bool AllowSelfSignedCertificates;
		public string EWSUrl;
		public Array Recipients;
	}
}
