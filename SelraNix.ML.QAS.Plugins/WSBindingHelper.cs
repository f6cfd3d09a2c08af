/*
 * Produces an EWS binding for one mailbox from the settings in MTEFInfoClass. Construct with the
 * info first, then call AutoDiscoverAndBind, and read Binding only after it returns true. A
 * configured URL is used as given; only without one is Autodiscover queried, starting from the
 * mailbox's domain.
 */
using System;
using System.Net;
using SelraNix.ML.QAS.Plugins.webref;
using EWS = SelraNix.ML.AST.EWSPFolders.EWS;

namespace SelraNix.ML.QAS.Plugins
{
	/// <summary>
	/// Binds to the Exchange Web Services of a mailbox, as the configured account impersonating
	/// the mailbox's owner.
	/// </summary>
	public class WSBindingHelper
	{
		private const string CATEGORY = "QAS.MTEF";
		private readonly MTEFInfoClass m_info;

		public WSBindingHelper(MTEFInfoClass info)
		{
			m_info = info;
			if (info.AllowSelfSignedCertificates)
				ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
		}

		/// <summary>
		/// This stays null until AutoDiscoverAndBind succeeds, and a failed call leaves any earlier
		/// binding in place.
		/// </summary>
		public ExchangeServiceBinding Binding { get; private set; }

		/// <summary>
		/// Binds to the configured EWS URL, or else to the one the mailbox's domain publishes
		/// through Autodiscover, following at most AutoDiscoverMaxHops redirections.
		/// </summary>
		public bool AutoDiscoverAndBind(string mailbox)
		{
			string url = m_info.EWSUrl;
			if (String.IsNullOrEmpty(url))
				url = AutoDiscover(mailbox);
			if (String.IsNullOrEmpty(url))
				return false;
			Binding = new ExchangeServiceBinding();
			Binding.Url = url;
			Binding.Credentials = m_info.Credentials;
			Binding.RequestServerVersionValue = new EWS.RequestServerVersion();
			// Any version other than Exchange2010 is requested as Exchange2007_SP1.
			Binding.RequestServerVersionValue.Version = m_info.ExchangeVersion == ExchangeVersionType.Exchange2010 ? EWS.ExchangeVersionType.Exchange2010 : EWS.ExchangeVersionType.Exchange2007_SP1;
			Binding.ExchangeImpersonation = new EWS.ExchangeImpersonationType();
			Binding.ExchangeImpersonation.ConnectingSID = new EWS.ConnectingSIDType();
			// Impersonation is by the primary SMTP address, so the server acts on that mailbox
			// with the configured credentials.
			Binding.ExchangeImpersonation.ConnectingSID.PrimarySmtpAddress = mailbox;
			return true;
		}

		private string AutoDiscover(string mailbox)
		{
			// Escaping the address keeps characters such as '&' or '<' from breaking the request
			// XML.
			string request = "<Autodiscover xmlns=\"http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006\"><Request>"
				+ "<EMailAddress>" + System.Security.SecurityElement.Escape(mailbox) + "</EMailAddress>"
				+ "<AcceptableResponseSchema>http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a</AcceptableResponseSchema></Request></Autodiscover>";
			// The host is "autodiscover." followed by the part after '@'. Without an '@', IndexOf
			// gives -1 and the whole string is used.
			string url = "https://autodiscover." + mailbox.Substring(mailbox.IndexOf('@') + 1) + "/autodiscover/autodiscover.xml";
			// With a limit of 2, up to three requests are made, so two redirects are followed; a
			// third redirect ends the loop and returns null.
			for (int hop = 0; hop <= m_info.AutoDiscoverMaxHops; hop++)
			{
				try
				{
					WebClient client = new WebClient();
					client.Credentials = m_info.Credentials;
					client.Headers[HttpRequestHeader.ContentType] = "text/xml";
					System.Xml.XmlDocument response = new System.Xml.XmlDocument();
					response.LoadXml(client.UploadString(url, request));
					System.Xml.XmlNamespaceManager ns = new System.Xml.XmlNamespaceManager(response.NameTable);
					ns.AddNamespace("a", "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a");
					// A redirectUrl answer sends the next pass to its URL. Otherwise the EXCH
					// protocol's EwsUrl is the result, or null if there is none.
					System.Xml.XmlNode redirect = response.SelectSingleNode("//a:Account[a:Action='redirectUrl']/a:RedirectUrl", ns);
					if (redirect == null)
					{
						System.Xml.XmlNode ews = response.SelectSingleNode("//a:Protocol[a:Type='EXCH']/a:EwsUrl", ns);
						return ews == null ? null : ews.InnerText;
					}
					url = redirect.InnerText;
				}
				catch (Exception e)
				{
					System.Diagnostics.Trace.WriteLine("ERROR:[AutoDiscover] " + url + ": " + e.Message, CATEGORY);
					// Any failure (network, HTTP or XML) logs the URL it was trying and gives up
					// at once, without trying further hops.
					return null;
				}
			}
			return null;
		}
	}
}
