using System;
using System.DirectoryServices;

namespace SelraNix.ML.QAS.Plugins
{
	/// <summary>
	/// Looks up recipients in Active Directory.
	/// </summary>
	public class ADHelper
	{
		private const string CATEGORY = "QAS.MTEF";
		private const string LDAP_FILTER_EMAIL = "(|(mail={0})(proxyAddresses=smtp:{0}))";

		/// <summary>
		/// The primary address (mail) of the directory object that has the given address, or the
		/// address itself when none has it.
		/// </summary>
		public string GetPrimaryAddress(string smtp)
		{
			try
			{
				using (DirectoryEntry root = new DirectoryEntry(""))
				using (DirectorySearcher search = new DirectorySearcher(root, String.Format(LDAP_FILTER_EMAIL, smtp.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29")), new string[] { "mail" }))
				{
					foreach (SearchResult result in search.FindAll())
					{
						if (result.Properties["mail"].Count > 0)
							return result.Properties["mail"][0].ToString();
					}
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine("ERROR:[GetPrimaryAddress] " + e.Message, CATEGORY);
			}
			return smtp;
		}
	}
}
