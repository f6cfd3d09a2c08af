/*
 * Groups recipient user ids by email address, optionally checking each address against Active
 * Directory accounts. The constructor finds every domain in the computer's forest and records an
 * LDAP path for each; if that fails, directory lookup is switched off. With lookup on,
 * CheckQuarDigestUsers loads all enabled accounts' mail and smtp proxy addresses into a map from
 * address to primary address, keeps only recipients found there, and in mode '2' groups them by
 * primary address. With lookup off it only drops repeated addresses. GetAllUserAddresses queries
 * the same domains for one address's other addresses, and all progress and errors go to Trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;

namespace SelraNix.ML.Quar
{
    /// <summary>
    /// One recipient as handed in: the user id from the key of the input dictionary and the address
    /// from its value.
    /// </summary>
    internal class UserIdEmail
    {
        public string UserId;
        public string Email;
        public UserIdEmail(string sUserId, string sEmail)
        {
            UserId = sUserId;
            Email = sEmail;
        }
    }
    internal class ADUsersLookup
    {
        private const string CATEGORY = "QuarDigest";
        /// <summary>
        /// Matches person entries that have both a mail and a samAccountName value; the
        /// userAccountControl bitwise match leaves out entries whose disabled-account flag is set.
        /// </summary>
        private const string LDAP_FILTER_ALL = "(&(objectClass=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2))(mail=*)(samAccountName=*))";
        /// <summary>
        /// Matches enabled person entries whose mail equals {0} or that carry {1} as an smtp proxy
        /// address; both placeholders take the same escaped address.
        /// </summary>
        private const string LDAP_FILTER_EMAIL = "(&(objectClass=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2))(|(mail={0})(proxyaddresses=smtp:{1})))";

        /// <summary>
        /// A lookup mode of '0' disables all directory queries, '2' groups recipients by primary
        /// address, and any other value only filters out addresses not in AD.
        /// </summary>
        internal ADUsersLookup(char cDigestUserLookup)
        {
            m_cDigestUserLookup = cDigestUserLookup;

            // This can run here because field initializers run before the constructor body, so
            // m_sdDomains already exists when IsConnectedToDomain fills it.
            m_bIsConnectedToDomain = IsConnectedToDomain();
            if (!m_bIsConnectedToDomain)
            {
                // Forcing the mode to '0' makes every later call skip the directory, even if the
                // caller asked for a lookup.
                m_cDigestUserLookup = '0';
                Trace.WriteLine("Lookup of AD users will be disabled (DigestUserLookup=0)", CATEGORY);
            }
        }

        /// <summary>
        /// Example in mode '2', where AD maps alias@x to main@x: the input {u1: alias@x, u2:
        /// main@x} gives {main@x: [u1, u2]}. In mode '1' the same input gives two separate entries,
        /// alias@x and main@x.
        /// </summary>
        internal Dictionary<string, List<UserIdEmail>> CheckQuarDigestUsers(Dictionary<string, string> dictRecp)
        {
            Dictionary<string, List<UserIdEmail>> dictResult;

            if (m_bIsConnectedToDomain && m_cDigestUserLookup != '0')
            {
                // Reloads the address map on each call; entries already present are kept, because
                // keys are never overwritten.
                GetADUsers();
                dictResult = CheckUsersAndAggregate(dictRecp);
                OutputQuarDigestUsers(dictResult);
                return dictResult;
            }
            else
            {
                // Without lookup no address is rejected; only the first user id seen for each
                // address is kept.
                dictResult = CheckForDuplicates(dictRecp);
                OutputQuarDigestUsers(dictResult);
                return dictResult;
            }
        }

        /// <summary>
        /// Returns the other primary and proxy addresses of the entries that match sEmailAddress in
        /// any domain. It returns null when lookup is off, when nothing beyond the given address is
        /// found, or when a query throws.
        /// </summary>
        internal string [] GetAllUserAddresses(string sEmailAddress)
        {

		    try
		    {
                if (m_bIsConnectedToDomain && (m_cDigestUserLookup != '0'))
                {
                    string sMail = String.Empty;
                    string sProxy = String.Empty;
                    string sDomainName = String.Empty;

                    List<string> lstAllUserEmails = new List<string>();
                    // The original address goes in first so that the Contains checks below skip
                    // it, and it is removed again before returning.
                    lstAllUserEmails.Add(sEmailAddress); // include the original first

                    Trace.WriteLine("Getting primary/proxy emails for " + sEmailAddress + "...", CATEGORY);

                    // The address is escaped before it is formatted into the filter, so characters
                    // such as * or ( cannot change the LDAP query.
                    string sEscapedEmail = EscapeLdapFilterValue(sEmailAddress);
                    string sFilterEmails = String.Format(LDAP_FILTER_EMAIL, sEscapedEmail, sEscapedEmail);
                    foreach (System.Collections.DictionaryEntry entry in m_sdDomains)
                    {
                        sDomainName = Convert.ToString(entry.Value);

                        Trace.WriteLine("Querying " + sDomainName, CATEGORY);
                        using (DirectoryEntry deRootDse = new DirectoryEntry(sDomainName))
                        using (DirectorySearcher deSearch = new DirectorySearcher(deRootDse, sFilterEmails, m_saPropsToLoad))
                        {
                            // A nonzero page size makes the searcher fetch results in pages, so
                            // results beyond the server's size limit are still returned.
                            deSearch.PageSize = 1000;

                            using (SearchResultCollection results = deSearch.FindAll())
                            foreach (SearchResult sr in results)
                            {
                                sMail = String.Empty;
                                sProxy = String.Empty;

                                ResultPropertyCollection props = sr.Properties;

                                foreach (String name in props.PropertyNames)
                                {
                                    if (String.Equals(name, "mail", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        foreach (string s in props[name])
                                        {
                                            // Found addresses are lowercased and trimmed, and the
                                            // Contains check on the list is case-sensitive.
                                            sMail = s.ToLower().Trim();
                                            if (!lstAllUserEmails.Contains(sMail))
                                            {
                                                Trace.WriteLine("Found primary address: " + sMail, CATEGORY);
                                                lstAllUserEmails.Add(sMail);
                                            }
                                        }
                                    }

                                    if (String.Equals(name, "proxyAddresses", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        foreach (string s in props[name])
                                        {
                                            if (s.StartsWith("smtp:", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                sProxy = s.Substring(5).ToLower().Trim();

                                                if (!lstAllUserEmails.Contains(sProxy))
                                                {
                                                    Trace.WriteLine("Found proxy address: " + sProxy, CATEGORY);
                                                    lstAllUserEmails.Add(sProxy);
                                                }
                                            }
                                        }
                                    }
                                }// foreach
                                props.Clear();
                            }// foreach (SearchResult)
                        }// using
                    } // foreach

                    // Only the first exact match is removed, so the result lists only the other
                    // addresses found.
                    lstAllUserEmails.Remove(sEmailAddress);

                    if (lstAllUserEmails.Count > 0)
                        return lstAllUserEmails.ToArray();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR:[GetAllUserAddresses()] "+e.Message, CATEGORY);
            }
            return null;
        }

        /// <summary>
        /// Escapes the filter-special characters of RFC 4515 as backslash plus hex code, for
        /// example "a*b" becomes "a\2ab".
        /// </summary>
        private static string EscapeLdapFilterValue(string sValue)
        {
            if (sValue == null)
            {
                return sValue;
            }

            // The backslash must be replaced first; otherwise the backslashes written by the later
            // replacements would be escaped again, so * would end up as \5c2a.
            return sValue.Replace("\\", "\\5c")
                         .Replace("*", "\\2a")
                         .Replace("(", "\\28")
                         .Replace(")", "\\29")
                         .Replace("\0", "\\00");
        }

        /// <summary>
        /// Fills m_sdDomains with each domain name of the computer's forest mapped to an LDAP path
        /// of that domain's default naming context. It returns false on any exception, including a
        /// machine outside a domain.
        /// </summary>
        private bool IsConnectedToDomain()
        {
            try
            {
                Domain domainComputer = Domain.GetComputerDomain();
                Forest forest = domainComputer.Forest;
                DomainCollection domainCollection = forest.Domains;

                m_sdDomains.Clear();

                // The rootDSE of each domain is read only to learn its defaultNamingContext, which
                // becomes the search base later.
                String sRootDSEPath = "LDAP://{0}/rootDSE";
                foreach (Domain domain in domainCollection)
                {
                    String sDomainPath = String.Format(sRootDSEPath, domain.Name);
                    using (DirectoryEntry dsRootDSE = new DirectoryEntry(sDomainPath))
                    {
                        sDomainPath = "LDAP://" + dsRootDSE.Properties["defaultNamingContext"].Value;
                        Trace.WriteLine("Found domain: "+domain.Name+","+sDomainPath, CATEGORY);
                        // StringDictionary.Add throws on a repeated key, and that exception is
                        // caught below, making the method return false.
                        m_sdDomains.Add(domain.Name, sDomainPath);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Machine is not joined to Domain: " + ex.Message, CATEGORY);
                return false;
            }
        }

        /// <summary>
        /// Empties the address map when the object is finalized.
        /// </summary>
        ~ADUsersLookup()
        {
            m_sdADUsers.Clear();
        }

        /// <summary>
        /// Fills m_sdADUsers from every domain in m_sdDomains with each enabled account's
        /// addresses, each key mapped to that account's primary address. An exception stops the
        /// load and leaves whatever was read so far.
        /// </summary>
        private void GetADUsers()
        {
            try
            {
                string sPrimaryEmail = string.Empty;
                string sProxyEmail = string.Empty;

                string sDomainName = String.Empty;

                foreach (System.Collections.DictionaryEntry entry in m_sdDomains)
                {
                    sDomainName = Convert.ToString(entry.Value);

                    Trace.WriteLine("GetADUsers:Querying " + sDomainName, CATEGORY);

                    using (DirectoryEntry deRootDse = new DirectoryEntry(sDomainName))
                    using (DirectorySearcher deSearch = new DirectorySearcher(deRootDse, LDAP_FILTER_ALL, m_saPropsToLoad))
                    {
                        deSearch.PageSize = 1000;

                        using (SearchResultCollection results = deSearch.FindAll())
                        foreach (SearchResult sr in results)
                        {
                            sPrimaryEmail = "";
                            sProxyEmail = "";

                            ResultPropertyCollection props = sr.Properties;

                            // mail is read first, so each proxy address maps to the entry's primary
                            // address whatever order the directory returns the properties in.
                            foreach (String name in props.PropertyNames.Cast<String>().OrderBy(n => !String.Equals(n, "mail", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                if (String.Equals(name, "mail", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    foreach (string s in props[name])
                                    {
                                        // The mail value becomes a key that maps to itself, so a
                                        // recipient using the primary address resolves to that
                                        // same address.
                                        sPrimaryEmail += s;
                                        if (!m_sdADUsers.ContainsKey(sPrimaryEmail))
                                        {
                                            m_sdADUsers.Add(sPrimaryEmail, sPrimaryEmail);
                                        }
                                    }
                                }

                                if (String.Equals(name, "proxyAddresses", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    foreach (String s in props[name])
                                    {
                                        if (s.StartsWith("smtp:", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // The proxy address keeps its original case here, but
                                            // StringDictionary keys are case-insensitive, so
                                            // lookups of either case match.
                                            sProxyEmail = s.Substring(5);
                                            if (!m_sdADUsers.ContainsKey(sProxyEmail))
                                            {
                                                // Proxy addresses map to the primary address of the
                                                // same entry. Existing keys are never overwritten.
                                                m_sdADUsers.Add(sProxyEmail, sPrimaryEmail);
                                            }
                                        }
                                    }
                                }
                            }//foreach
                            props.Clear();
                        }
                    }
                }
                
            }
            catch( Exception e )
            {
                Trace.WriteLine("ERROR:[GetADUsers] "+e.Message, CATEGORY);
            }
        }

        /// <summary>
        /// Keeps only recipients whose address is a key in m_sdADUsers. In mode '2' the kept
        /// recipients are grouped under their primary address; otherwise one entry is kept per
        /// distinct address.
        /// </summary>
        private Dictionary<string, List<UserIdEmail>> CheckUsersAndAggregate(Dictionary<string, string> dictRecp)
        {
            Dictionary<string, List<UserIdEmail>> dictQuarUsers = new Dictionary<string, List<UserIdEmail>>();
            List<UserIdEmail> lstUser;
            string sPrimaryEmail;

            foreach (KeyValuePair<string, string> keyvalue in dictRecp)
            {
                try
                {
                    // Entries with an empty user id or address are skipped without any trace
                    // message.
                    if (!String.IsNullOrEmpty(keyvalue.Key) && !String.IsNullOrEmpty(keyvalue.Value))
                    {
                        // This check ignores case because of the StringDictionary, while the keys
                        // of dictQuarUsers are compared case-sensitively.
                        if (m_sdADUsers.ContainsKey(keyvalue.Value))//is it a valid AD user?
                        {
                            if (m_cDigestUserLookup == '2')//replace?
                            {
                                // The primary address keeps the case in which the directory
                                // returned it, so aliases of one account share a single key.
                                sPrimaryEmail = m_sdADUsers[keyvalue.Value];

                                if (dictQuarUsers.ContainsKey(sPrimaryEmail))
                                {
                                    lstUser = dictQuarUsers[sPrimaryEmail];
                                    lstUser.Add(new UserIdEmail(keyvalue.Key, keyvalue.Value));
                                }
                                else
                                {
                                    lstUser = new List<UserIdEmail>();
                                    lstUser.Add(new UserIdEmail(keyvalue.Key, keyvalue.Value));
                                    dictQuarUsers.Add(sPrimaryEmail, lstUser);
                                }
                            }
                            else//no replace
                            {
                                // Without grouping, the first user id seen for an address wins and
                                // later ones are dropped silently.
                                if (!dictQuarUsers.ContainsKey(keyvalue.Value))
                                {
                                    lstUser = new List<UserIdEmail>();
                                    lstUser.Add(new UserIdEmail(keyvalue.Key, keyvalue.Value));
                                    dictQuarUsers.Add(keyvalue.Value, lstUser);
                                }
                            }
                        }
                        else
                        {
                            Trace.WriteLine("User [" + keyvalue.Value + "] is discarded (not in AD)", CATEGORY);
                        }
                    }
                }
                catch(Exception e)
                {
                    // Any error is traced, and only that recipient is lost; the loop continues.
                    Trace.WriteLine("ERROR:[CheckUsersAndAggregate] On user [" + keyvalue.Key +","+ keyvalue.Value + "] "+e.Message, CATEGORY);
                }
            }

            return dictQuarUsers;
        }

        /// <summary>
        /// Keeps the first user id for each distinct non-empty address, with no directory check;
        /// the comparison is case-sensitive.
        /// </summary>
        private Dictionary<string, List<UserIdEmail>> CheckForDuplicates(Dictionary<string, string> dictRecp)
        {
            Dictionary<string, List<UserIdEmail>> dictQuarUsers = new Dictionary<string, List<UserIdEmail>>();
            List<UserIdEmail> lstUser;

            foreach (KeyValuePair<string, string> keyValue in dictRecp)
            {
                try
                {
                    if (!String.IsNullOrEmpty(keyValue.Key) && !String.IsNullOrEmpty(keyValue.Value) && !dictQuarUsers.ContainsKey(keyValue.Value))
                    {
                        lstUser = new List<UserIdEmail>();
                        lstUser.Add(new UserIdEmail(keyValue.Key, keyValue.Value));
                        dictQuarUsers.Add(keyValue.Value, lstUser);
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("ERROR:[CheckForDuplicates] On user [" + keyValue.Key + "," + keyValue.Value + "] " + e.Message, CATEGORY);
                }
            }

            return dictQuarUsers;
        }

        /// <summary>
        /// Writes every address in the map with its primary address to Trace.
        /// </summary>
        private void OutputADUsers()
        {
            Trace.WriteLine("=== List of AD Users ===", CATEGORY);

            foreach( System.Collections.DictionaryEntry entry in m_sdADUsers)
            {
                Trace.WriteLine(String.Format("Email:[{0}] PrimaryEmail:[{1}]", entry.Key, entry.Value), CATEGORY);
            }

            Trace.WriteLine("========================", CATEGORY);
        }

        /// <summary>
        /// Writes one line per group in the form "[key] --&gt; [email1][email2]".
        /// </summary>
        private void OutputQuarDigestUsers(Dictionary<string, List<UserIdEmail>> dQuarUsers)
        {
            Trace.WriteLine("=== List of QuarDigest Users ===", CATEGORY);

            foreach (KeyValuePair<string, List<UserIdEmail>> primEmails in dQuarUsers)
            {
                string sOutLine = "[" + primEmails.Key + "] --> ";

                foreach (UserIdEmail uid in primEmails.Value)
                {
                    sOutLine += "[" + uid.Email + "]";
                }

                Trace.WriteLine(sOutLine, CATEGORY);
            }

            Trace.WriteLine("================================", CATEGORY);
        }

        /// <summary>
        /// Lookup mode passed to the constructor, set to '0' when no domain is reachable.
        /// </summary>
        private char m_cDigestUserLookup;
        private bool m_bIsConnectedToDomain;
        
        //Contains all AD users, key contains complete address and data contains primary address
        private StringDictionary m_sdADUsers = new StringDictionary();

        /// <summary>
        /// Limits every search to the two attributes that the loops above read.
        /// </summary>
        private string[] m_saPropsToLoad = new string[] { "mail", "proxyAddresses" };
        /// <summary>
        /// Maps each forest domain name to the LDAP path used as its search base; filled by
        /// IsConnectedToDomain.
        /// </summary>
        private StringDictionary m_sdDomains = new StringDictionary();
    }
}
