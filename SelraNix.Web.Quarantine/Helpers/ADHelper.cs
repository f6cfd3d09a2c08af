/*
 * Decides, for the signed-in web user, whether they count as a quarantine administrator and which
 * e-mail addresses belong to them, using Active Directory. The constructor records the lower-cased
 * login. CheckIfConnectedToDomain then fills two shared dictionaries from the computer's forest:
 * one maps NetBIOS names to DNS domain names, the other maps DNS domain names to LDAP paths.
 * CheckDomainPart uses the first dictionary to add a DNS-qualified alias for each account name, so
 * m_lstUserGroups holds both forms. UserIsQuarAdmin adds the role claims to that list and matches
 * it against the admin list fetched over remoting, while GetAllUserAddresses searches every domain
 * in the second dictionary for mail and proxy addresses.
 */
using System;
using System.Security.Principal;
using System.Web;
using System.Web.UI;
using System.Text;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Security.Claims;


namespace SelraNix.Web.Quarantine.Helpers
{
	public class ADHelper
	{
		#region Private constants

		private const string CATEGORY = "QuarWeb";

		/// <summary>
		/// Matches enabled person objects that have any mail value and the given account name; the
		/// bitwise-AND matching rule on userAccountControl with 2 drops disabled accounts, and {0}
		/// must already be escaped.
		/// </summary>
		private const string LDAP_FILTER_LOGON = "(&(objectClass=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2))" +
				"(mail=*)(samAccountName={0}))";
		/// <summary>
		/// Uses the same enabled-person test but matches either the primary mail or an smtp: proxy
		/// address; GetAllUserAddresses passes the same escaped address for both placeholders.
		/// </summary>
		private const string LDAP_FILTER_EMAIL = "(&(objectClass=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2))" +
				"(|(mail={0})(proxyaddresses=smtp:{1})))";

		#endregion


		#region Private properties

		/// <summary>
		/// Set only when fetching the admin list over remoting fails, so callers can tell that case
		/// apart from an ordinary "not admin" result.
		/// </summary>
		private bool m_bRemotingError;

		private String m_sCurrentUser;
		private String m_sNetbiosName;
		private String m_sDomainName;
		/// <summary>
		/// Becomes true only while the domain lookup runs, and is reset in its catch; it gates
		/// CheckDomainPart, the alias building in UserIsQuarAdmin and the directory search.
		/// </summary>
		private bool m_bIsConnectedToDomain;


		internal Boolean RemotingError
		{
			get
			{
				return m_bRemotingError;
			}
		} // RemotingError


		internal Boolean IsConnectedToDomain
		{
			get
			{
				return m_bIsConnectedToDomain;
			}
		} // IsConnectedToDomain

		#endregion


		#region Private attributes

		/// <summary>
		/// Holds the lower-cased login first, then translated role accounts and any DNS-qualified
		/// aliases; it is not deduplicated.
		/// </summary>
		private List<String> m_lstUserGroups = new List<String>();
		private StringDictionary m_sdDomains = new StringDictionary();
		/// <summary>
		/// Maps lower-cased NetBIOS names to DNS domain names; StringDictionary keys are
		/// case-insensitive, and a duplicate key makes Add throw.
		/// </summary>
		private StringDictionary m_sdNetbios = new StringDictionary();
		private String[] m_saPropsToLoad = { "mail", "proxyAddresses" };

		#endregion


		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="pg">Page object</param>
		internal ADHelper(Page pg)
		{
			// Failures are only logged, so the object can end up with a null login or partly
			// filled dictionaries.
			try
			{
				//
				// AD user/group info
				//
				m_sCurrentUser = pg.User.Identity.Name.ToLower().Trim();
				FileLog("Logged-in user: " + m_sCurrentUser);

				m_lstUserGroups.Add(m_sCurrentUser);

				// Must run before CheckDomainPart, which reads the NetBIOS map that this call
				// fills.
				CheckIfConnectedToDomain();
				m_sNetbiosName = NetUtil.GetMachineNetBiosDomain(null).ToLower().Trim();
				FileLog(String.Format("NetBIOS:[{0}]  Domain:[{1}]  Machine:[{2}]", m_sNetbiosName, m_sDomainName, Environment.MachineName));

				// Get domainname from user login
				//
				CheckDomainPart(m_sCurrentUser);
			}
			catch (Exception ex)
			{
				FileLog("ERROR:[ADHelper..ctor]" + ex.Message);
			}
		} // ADHelper

		#endregion


		#region Internal code


		internal bool UserIsQuarAdmin()
		{
			try
			{
				// If the role claims cannot be read, the method returns false without contacting
				// the configuration service.
				if ( GetLoggedOnUserGroups() )
				{
					String[] sQuarAdmins = null;
					try
					{
						//
						// Get admins from general settings
						//
						SelraNix.ML.MECS.IConfiguration remObject = ((SelraNix.ML.MECS.IConfiguration)
								Activator.GetObject(typeof(SelraNix.ML.MECS.IConfiguration), ConfigurationManager.AppSettings["ConfigServicesUrl"]));
						sQuarAdmins = remObject.GetQuarantineAdministrators();
					}
					catch (System.Runtime.Remoting.RemotingException ex)
					{
						FileLog("ERROR:[UserIsQuarAdmin] RemotingException:" + ex.Message);
						FileLog("ERROR: Cannot connect to MECS. Check ConfigServicesUrl in web.config");
						m_bRemotingError = true;
						return false;
					}

					if ( sQuarAdmins != null )
					{
						// Checks every account against every admin entry, and the first match
						// returns true.
						for (int i = 0; i < m_lstUserGroups.Count; i++)  // got the groups using Web AD impersonation, compare with config from quarantine
						{
							FileLog("Comparing usr/grp: " + m_lstUserGroups[i]);
							foreach (String sAdmin in sQuarAdmins)
							{
								FileLog("   with QuarAdmin: " + sAdmin);
								if ( String.Equals(m_lstUserGroups[i], sAdmin, StringComparison.InvariantCultureIgnoreCase) )
								{
									FileLog("User is QuarAdmin due to entry [" + sAdmin + "] found in config");
									return true;
								}
								else
								{
									// An entry without a backslash is qualified with the
									// computer's DNS domain, or with the machine name when
									// off-domain; e.g. entry "quaradmins" on "corp.example"
									// becomes "corp.example\quaradmins", which matches the alias
									// CheckDomainPart adds for "corp\quaradmins".
									if ( !sAdmin.Contains("\\") )
									{
										String sAdminSpec = "\\" + sAdmin;
										if ( m_bIsConnectedToDomain )
											sAdminSpec = m_sDomainName + sAdminSpec;
										else
											sAdminSpec = Environment.MachineName + sAdminSpec;
										FileLog("   also with alias " + sAdminSpec);
										if ( String.Equals(m_lstUserGroups[i], sAdminSpec, StringComparison.InvariantCultureIgnoreCase) )
										{
											FileLog("User is QuarAdmin due to entry [" + sAdminSpec + "] found in config");
											return true;
										}
									}
								}
							}
						}
					}
					else
					{
						FileLog("No QuarAdmins found in config");
					}
				}
				FileLog("User is NOT QuarAdmin");
				return false;
			}
			catch (Exception ex)
			{
				FileLog("ERROR:[UserIsQuarAdmin] " + ex.Message);
				return false;
			}
		} // UserIsQuarAdmin


		/// <summary>
		/// Returns the given address (or the logged-in user's) plus every primary and smtp proxy
		/// address of the matching accounts, lower-cased and without repeats. Off-domain, or after
		/// an exception, it returns the unchanged input as a single-element array, or null when
		/// there was no input.
		/// </summary>
		internal String[] GetAllUserAddresses(String sEmailAddress)
		{
			List<String> lstUserAddr;

			try
			{
				if ( m_bIsConnectedToDomain )
				{
					lstUserAddr = new List<String>();
					String sLDAP_FILTER;

					if ( !String.IsNullOrEmpty(sEmailAddress) )
					{
						String sInputEmail = sEmailAddress.ToLower().Trim();
						// Added first so the input is in the result even when the directory finds
						// nothing.
						lstUserAddr.Add(sInputEmail);

						FileLog("Getting primary/proxy emails for " + sInputEmail + "...");

						String sEscapedEmail = EscapeLdapFilterValue(sInputEmail);
						sLDAP_FILTER = String.Format(LDAP_FILTER_EMAIL, sEscapedEmail, sEscapedEmail);
					}
					else
					{
						FileLog("Getting primary/proxy emails for logged-in user...");

						int iPos = m_sCurrentUser.IndexOf('\\');
						String sNetbios = m_sCurrentUser.Substring(0, iPos);
						String sLogin = m_sCurrentUser.Substring(iPos + 1);

						sLDAP_FILTER = String.Format(LDAP_FILTER_LOGON, EscapeLdapFilterValue(sLogin));
					}

					// Each forest domain is queried in turn, and the hits from all domains are
					// merged into one list.
					foreach (DictionaryEntry kvPair in m_sdDomains)
					{
						String sDomainPath = Convert.ToString(kvPair.Value);
						FileLog("Querying " + sDomainPath);

						using (DirectoryEntry de = new DirectoryEntry(sDomainPath))
						{
							using (DirectorySearcher ds = new DirectorySearcher(de,	sLDAP_FILTER, m_saPropsToLoad))
							{
								// A non-zero page size makes the searcher fetch results in pages,
								// so large result sets are not cut at the server's size limit.
								ds.PageSize = 1000;
								using (SearchResultCollection results = ds.FindAll())
								foreach (SearchResult sr in results)
								{
									String sMail = "";
									String sProxy = "";

									ResultPropertyCollection propCollection = sr.Properties;
									foreach (String sPropName in propCollection.PropertyNames)
									{
										if ( String.Equals(sPropName, "mail", StringComparison.InvariantCultureIgnoreCase) )
										{
											foreach (String sEmail in propCollection[sPropName])
											{
												sMail = sEmail.ToLower().Trim();
												if ( !lstUserAddr.Contains(sMail) )
												{
													FileLog("Found primary address: " + sMail);
													lstUserAddr.Add(sMail);
												}
											}
										}

										if ( String.Equals(sPropName, "proxyAddresses", StringComparison.InvariantCultureIgnoreCase) )
										{
											foreach (String sEmail in propCollection[sPropName])
											{
												// The prefix test ignores case, so both "SMTP:" and
												// "smtp:" entries count, and the five prefix
												// characters are stripped.
												if ( sEmail.StartsWith("smtp:", StringComparison.InvariantCultureIgnoreCase) )
												{
													sProxy = sEmail.Substring(5).ToLower().Trim();
													if ( !lstUserAddr.Contains(sProxy) )
													{
														FileLog("Found proxy address: " + sProxy);
														lstUserAddr.Add(sProxy);
													}
												}
											}
										}
									}
									propCollection.Clear();
								}
							}
						}
					}
					return lstUserAddr.ToArray();
				}
			}
			catch (Exception exc)
			{
				FileLog("ERROR:[GetAllUserAddresses] " + exc.Message);
			}

			// This is the fallback for off-domain use or a failed search.
			if ( String.IsNullOrEmpty(sEmailAddress) )
				return null;

			String[] sRetArray = { sEmailAddress };
			return sRetArray;
		} // GetAllUserAddresses

		#endregion


		#region Private utility code


		private void FileLog(string sMessage)
		{
			Trace.WriteLine(sMessage, CATEGORY);
		}


		/// <summary>
		/// Replaces the characters that are special in LDAP filters with a backslash and two hex
		/// digits so they match literally; e.g. "a*b" becomes "a\2ab". Each character is handled
		/// once, so an inserted backslash is never escaped again.
		/// </summary>
		private static String EscapeLdapFilterValue(String sValue)
		{
			StringBuilder sbEscaped = new StringBuilder();
			foreach (char c in sValue)
			{
				switch (c)
				{
					case '\\':
						sbEscaped.Append(@"\5c");
						break;
					case '*':
						sbEscaped.Append(@"\2a");
						break;
					case '(':
						sbEscaped.Append(@"\28");
						break;
					case ')':
						sbEscaped.Append(@"\29");
						break;
					case '\0':
						sbEscaped.Append(@"\00");
						break;
					default:
						sbEscaped.Append(c);
						break;
				}
			}
			return sbEscaped.ToString();
		} // EscapeLdapFilterValue


		private bool GetLoggedOnUserGroups()
		{
			bool bRet;
			try
			{
				// Each role claim value is treated as an account name. If the identity is not a
				// ClaimsIdentity, the cast throws and the method returns false.
				foreach (IdentityReference ir in ((ClaimsIdentity)HttpContext.Current.User.Identity).FindAll(ClaimTypes.Role).Select(c => new NTAccount(c.Value)))
				{
					IdentityReference ntAcct = ir.Translate(typeof(NTAccount));
					m_lstUserGroups.Add(ntAcct.Value);
					CheckDomainPart(ntAcct.Value);
				}
				bRet = true;
			}
			catch (Exception ex)
			{
				FileLog("ERROR:[GetLoggedOnUserGroups] " + ex.Message);
				bRet = false;
			}
			return bRet;
		} // GetLoggedOnUserGroups


		/// <summary>
		/// If a name starts with a known NetBIOS prefix, adds a copy that uses the DNS domain
		/// instead; e.g. "CORP\Group1" with corp mapped to corp.example adds "corp.example\group1".
		/// The input is lower-cased to match the lower-case keys.
		/// </summary>
		private void CheckDomainPart(String sName)
		{
			try
			{
				if ( m_bIsConnectedToDomain && m_sdNetbios.Count > 0 )
				{
					String sLower = sName.ToLower().Trim();
					foreach (DictionaryEntry kvPair in m_sdNetbios)
					{
						if ( sLower.StartsWith(kvPair.Key.ToString() + "\\") )
						{
							string sDomain = sLower.Replace(kvPair.Key.ToString() + "\\", kvPair.Value.ToString() + "\\");
							FileLog("Adding account: " + sDomain);
							m_lstUserGroups.Add(sDomain);
						}
					}
				}
			}
			catch (Exception ex)
			{
				FileLog("ERROR:[CheckDomainPart] " + ex.Message);
			}
		} // CheckDomainPart


		/// <summary>
		/// GetComputerDomain throws on a machine that is not domain-joined. That failure, or any
		/// failure while reading a domain's rootDSE, lands in the catch, which clears the flag and
		/// the domain name.
		/// </summary>
		private void CheckIfConnectedToDomain()
		{
			try
			{
				Domain domCurrent = Domain.GetComputerDomain();
				m_sDomainName = domCurrent.Name;
				m_bIsConnectedToDomain = true;

				Forest forCurrent = domCurrent.Forest;
				DomainCollection doms = forCurrent.Domains;
				// Both maps are cleared so a repeated call does not fail on duplicate keys.
				m_sdDomains.Clear();
				m_sdNetbios.Clear();

				foreach (Domain dom in doms)
				{
					String sNetbios = NetUtil.GetMachineNetBiosDomain(dom.Name).ToLower().Trim();
					FileLog("Found NetBIOS: " + sNetbios + "," + dom.Name);
					m_sdNetbios.Add(sNetbios, dom.Name);

					String sLDAPpath = @"LDAP://{0}/rootDSE";
					sLDAPpath = String.Format(sLDAPpath, dom.Name);

					DirectoryEntry deRootDSE = new DirectoryEntry(sLDAPpath);
					using (deRootDSE)
					{
						// The defaultNamingContext of rootDSE is the domain's distinguished name,
						// so the stored path binds to the domain root without naming a server.
						sLDAPpath = "LDAP://" + deRootDSE.Properties["defaultNamingContext"].Value;
						FileLog("Found domain: " + dom.Name + "," + sLDAPpath);
						m_sdDomains.Add(dom.Name, sLDAPpath);
					}
				}
			}
			catch (Exception ex)
			{
				FileLog(ex.Message);
				m_sDomainName = "";
				m_bIsConnectedToDomain = false;
			}
		} // CheckIfConnectedToDomain


		#endregion
	} // ADHelper
}
