/*
 * Turns a configured address list into the spam digest recipient map, with CheckSpamDigestUsers as
 * the entry point. When the machine is in a domain and lookup is enabled,
 * IsConnectedToDomain(true) first fills m_sdDomains with one search root per forest domain.
 * GetADUsers then reads every matching entry under those roots into m_sdADUsers as
 * alias-to-primary pairs, and the include or exclude method combines that map with the list to
 * build the result. Otherwise the list is only trimmed, checked against m_alLocalDomains and
 * deduplicated, and every result maps a key to a list of addresses that is traced before it is
 * returned.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using SelraNix.ML.Helpers;
using System.DirectoryServices.ActiveDirectory;

namespace MEDigest
{
    /// <summary>
    /// Builds a map from every directory mail and smtp proxy address to that user's primary mail,
    /// and uses it to produce the digest recipient list. m_cDigestUserLookup '0' skips the
    /// directory; '2' groups aliases under the primary.
    /// </summary>
    internal class ADUsersLookup
    {
        /// <summary>
        /// Trace category shared by every log line in this class, so its output can be filtered as
        /// one group.
        /// </summary>
        private const string CATEGORY = "MEDigest";
        /// <summary>
        /// Any value other than '0' and '2' still reads the directory, but gives each address its
        /// own single-item entry.
        /// </summary>
        private Char m_cDigestUserLookup;
        /// <summary>
        /// Only person entries with both mail and samAccountName present are returned, minus
        /// entries that match the negated userAccountControl clause.
        /// </summary>
        private const string LDAP_FILTER = "(&(objectClass=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2))(mail=*)(samAccountName=*))";
        /// <summary>
        /// Local domain names passed in by the caller; entries are trimmed when compared, and the
        /// finalizer clears this same list object.
        /// </summary>
        private ArrayList m_alLocalDomains;
        /// <summary>
        /// Maps each address to the primary mail of its directory entry, and a primary maps to
        /// itself. StringDictionary stores the keys lowercased. GetADUsers fills it, and
        /// ExcludeUsersAndAggregate shrinks it in place.
        /// </summary>
        private StringDictionary m_sdADUsers = new StringDictionary();
        /// <summary>
        /// Limits the loaded attributes to the two that GetADUsers reads.
        /// </summary>
        private string[] m_saPropsToLoad = new string[] { "mail", "proxyAddresses" };
        /// <summary>
        /// Used by VerifyEmailAddressAndLocalDomains to extract an address and to report the
        /// helper's recorded error.
        /// </summary>
        EmailHelper m_emailHelper = new EmailHelper();
        /// <summary>
        /// Domain name to LDAP search root, rebuilt by IsConnectedToDomain(true) and read by
        /// GetADUsers; it stays empty until that call, so GetADUsers alone finds nothing.
        /// </summary>
        private StringDictionary m_sdDomains = new StringDictionary();

        /// <summary>
        /// Only stores the mode and the domain list; nothing is read from the directory until
        /// CheckSpamDigestUsers runs.
        /// </summary>
        internal ADUsersLookup(Char cDigestUserLookup, ArrayList alLocalDomains)
        {
            m_cDigestUserLookup = cDigestUserLookup;
            m_alLocalDomains = alLocalDomains;
        }

        /// <summary>
        /// Returns true when the computer's domain can be read. With bGetDomains it also rebuilds
        /// m_sdDomains for every domain in the forest; a failure on any one domain makes it return
        /// false, while the domains added before that failure stay in the map.
        /// </summary>
        internal bool IsConnectedToDomain(bool bGetDomains)
        {
            try
            {
                // Throws when the machine is not in a domain, which the catch turns into false.
                Domain oComputerDomain = Domain.GetComputerDomain();
                if (bGetDomains)
                {
                    DomainCollection dcDomains = oComputerDomain.Forest.Domains;
                    // Clearing first lets the method run again, because StringDictionary.Add
                    // throws on a key that is already present.
                    m_sdDomains.Clear();
                    string sMask = @"LDAP://{0}/rootDSE";
                    foreach (Domain oDomain in dcDomains)
                    {
                        // For a domain named corp.local this gives the rootDSE path of corp.local;
                        // a naming context of DC=corp,DC=local then becomes the search root, the
                        // LDAP prefix followed by DC=corp,DC=local.
                        string sUrl = string.Format(sMask, oDomain.Name);
                        using (DirectoryEntry deDomain = new DirectoryEntry(sUrl))
                        {
                            // Each domain's rootDSE is read to get its default naming context,
                            // which becomes the search root later used by GetADUsers.
                            sUrl = "LDAP://" + deDomain.Properties["defaultNamingContext"].Value;
                            Trace.WriteLine("Found domain: " + oDomain.Name + "," + sUrl, CATEGORY);
                            m_sdDomains.Add(oDomain.Name, sUrl);
                        }
                    }
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("Machine is not joined to Domain: " + ex.Message, CATEGORY);
                return false;
            }
        }

        /// <summary>
        /// Adds the alias-to-primary pairs from each domain root to m_sdADUsers without clearing it
        /// first. One try covers all domains, so an error in one domain stops the ones after it,
        /// while the pairs already added are kept.
        /// </summary>
        private void GetADUsers()
        {
            try
            {
                foreach (DictionaryEntry currDomain in m_sdDomains)
                {
                    string sDomain = Convert.ToString(currDomain.Value);
                    Trace.WriteLine("GetADUsers:Querying " + sDomain, CATEGORY);
                    using (DirectoryEntry ldapRoot = new DirectoryEntry(sDomain))
                    {
                        using (DirectorySearcher ds = new DirectorySearcher(ldapRoot, LDAP_FILTER, m_saPropsToLoad))
                        {
                            // A nonzero PageSize makes the searcher page results, so more entries
                            // than the server's per-query limit can be returned.
                            ds.PageSize = 1000;
                            using (SearchResultCollection results = ds.FindAll())
                            foreach (SearchResult sr in results)
                            {
                                string sMail = "";
                                string sProxyAddress = "";
                                ResultPropertyCollection rpc = sr.Properties;
                                // mail is read first, so each proxy address maps to the entry's
                                // primary address whatever order the directory returns them in.
                                foreach (string sPropKey in rpc.PropertyNames.Cast<string>().OrderBy(n => !string.Equals(n, "mail", System.StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    if (string.Equals(sPropKey, "mail", System.StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // The map keys are case-insensitive but the stored values
                                        // keep their original case; the first address seen wins on
                                        // duplicates.
                                        foreach (string entry in rpc[sPropKey])
                                        {
                                            // sMail is appended to, not assigned, so a
                                            // multi-valued mail attribute would produce a joined
                                            // string as the key.
                                            sMail += entry;

                                            if (!m_sdADUsers.ContainsKey(sMail))
                                            {
                                                m_sdADUsers.Add(sMail, sMail);
                                            }
                                        }
                                    }
                                    if (string.Equals(sPropKey, "proxyAddresses", System.StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        foreach (string entry in rpc[sPropKey])
                                        {
                                            // Only "smtp:" entries are kept, matched
                                            // case-insensitively, so both primary ("SMTP:") and
                                            // secondary addresses become aliases of sMail. Other
                                            // address types are skipped.
                                            if (entry.StartsWith("smtp:", System.StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                // Removes the five-character "smtp:" prefix and
                                                // keeps the address after it.
                                                sProxyAddress = entry.Substring(5);

                                                // The entry's own SMTP: primary is already present
                                                // from the mail step, so it is skipped. An alias
                                                // already claimed by an earlier entry or domain
                                                // keeps that earlier primary.
                                                if (!m_sdADUsers.ContainsKey(sProxyAddress))
                                                {
                                                    m_sdADUsers.Add(sProxyAddress, sMail);
                                                }
                                            }
                                        }
                                    }
                                }
                                rpc.Clear();
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("ERROR:[GetADUsers] " + ex.Message, CATEGORY);
            }
        }

        /// <summary>
        /// With bIncludeUsers, saEmailAddrs names the addresses to keep; otherwise it names the
        /// addresses to remove from all directory users. The domain check runs first, even in mode
        /// '0', and it refreshes m_sdDomains before GetADUsers reads it.
        /// </summary>
        internal Dictionary<string, List<string>> CheckSpamDigestUsers(bool bIncludeUsers, string[] saEmailAddrs)
        {
            // The directory is only used when the machine is joined to a domain and lookup is
            // enabled. Otherwise the list is just checked for format, local domains and
            // duplicates.
            if (IsConnectedToDomain(true) && m_cDigestUserLookup != '0')
            {
                // The directory is read on every call; pairs from earlier calls on the same
                // instance stay in m_sdADUsers because the map is not cleared.
                GetADUsers();
                Dictionary<string, List<string>> oUsers = null;
                if (bIncludeUsers) oUsers = IncludeOnlyUsersAndAggregate(saEmailAddrs);
                else oUsers = ExcludeUsersAndAggregate(saEmailAddrs);
                OutputSpamDigestUsers(oUsers);
                return oUsers;
            }
            else
            {
                // A null saEmailAddrs throws in the fallback and is not caught here, so the
                // exception reaches the caller.
                Dictionary<string, List<string>> oUsers = CheckForDuplicatesAndLocalDomains(saEmailAddrs);
                OutputSpamDigestUsers(oUsers);
                return oUsers;
            }
        }

        private bool VerifyEmailAddressAndLocalDomains(string sEmail)
        {
            try
            {
                // The domain is taken from the input after its first '@', not from the extracted
                // address.
                if (m_emailHelper.ExtractEmailAddress(sEmail).Length > 0)
                {
                    // With no '@', nAt is -1 and Substring(0) compares the whole input as the
                    // domain.
                    int nAt = sEmail.IndexOf('@');
                    string sDomain = sEmail.Substring(nAt + 1);
                    foreach (string sDomainDB in m_alLocalDomains)
                    {
                        if (sDomainDB.Trim().Equals(sDomain, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            return true;
                        }
                    }
                    Trace.WriteLine(string.Format("Discarding <{0}> since it is not in local domains", sEmail), CATEGORY);
                }
                else
                {
                    // The helper's error is logged only when it has one recorded; the format
                    // message is logged in either case.
                    if (m_emailHelper.GetException() != null)
                        Trace.WriteLine("ERROR:[ExtractEmailAddress] " + m_emailHelper.GetException().Message, CATEGORY);
                    Trace.WriteLine(string.Format("Discarding <{0}> because it is not in correct email format", sEmail), CATEGORY);
                }
                return false;
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("ERROR:[VerifyEmailAddressAndLocalDomains] " + ex.Message, CATEGORY);
                return false;
            }
        }

        /// <summary>
        /// Keeps only listed addresses that pass the format and domain checks and exist in the
        /// directory, then adds every other alias of the same primary.
        /// </summary>
        internal Dictionary<string, List<string>> IncludeOnlyUsersAndAggregate(string[] saEmailAddrs)
        {
            // A null saEmailAddrs returns this empty map, and null or empty items are skipped.
            Dictionary<string, List<string>> dNewSaEmailAddrs = new Dictionary<string, List<string>>();
            if (saEmailAddrs != null)
            {
                foreach (string sEmail in saEmailAddrs)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(sEmail))
                        {
                            string sCurrEmail = sEmail.Trim();
                            if (VerifyEmailAddressAndLocalDomains(sCurrEmail))
                            {
                                // The lookup ignores case because m_sdADUsers is a
                                // StringDictionary, so an address listed in any case finds its
                                // directory entry.
                                if (m_sdADUsers.ContainsKey(sCurrEmail))
                                {
                                    string sPrimaryAddress = m_sdADUsers[sCurrEmail];

                                    // Mode '2' produces one entry per primary listing all its
                                    // aliases. Other modes produce one single-item entry per
                                    // address.
                                    if (m_cDigestUserLookup == '2')
                                    {
                                        if (dNewSaEmailAddrs.ContainsKey(sPrimaryAddress))
                                        {
                                            List<string> lstPrimaryEmails = dNewSaEmailAddrs[sPrimaryAddress];
                                            // An address listed twice is aggregated once.
                                            if (!lstPrimaryEmails.Contains(sCurrEmail))
                                                lstPrimaryEmails.Add(sCurrEmail);
                                            dNewSaEmailAddrs[sPrimaryAddress] = lstPrimaryEmails;
                                        }
                                        else
                                        {
                                            List<string> lstPrimaryEmails = new List<string>();
                                            lstPrimaryEmails.Add(sCurrEmail);
                                            dNewSaEmailAddrs.Add(sPrimaryAddress, lstPrimaryEmails);
                                        }
                                    }
                                    else
                                    {
                                        if (!dNewSaEmailAddrs.ContainsKey(sCurrEmail))
                                        {
                                            List<string> lstPrimaryEmails = new List<string>();
                                            lstPrimaryEmails.Add(sCurrEmail);
                                            dNewSaEmailAddrs.Add(sCurrEmail, lstPrimaryEmails);
                                        }
                                    }

                                    foreach (string sEntry in m_sdADUsers.Keys)
                                    {
                                        // This comparison is case-sensitive, unlike the
                                        // case-insensitive one in ExcludeUsersAndAggregate.
                                        if (m_sdADUsers[sEntry].Equals(sPrimaryAddress))
                                        {
                                            if (m_cDigestUserLookup == '2')
                                            {
                                                // In mode '2' the primary's list was created or
                                                // found just above for this address, so this index
                                                // lookup succeeds.
                                                List<string> lstPrimaryEmails = dNewSaEmailAddrs[sPrimaryAddress];
                                                if (!lstPrimaryEmails.Contains(sEntry))
                                                {
                                                    lstPrimaryEmails.Add(sEntry);
                                                }
                                                dNewSaEmailAddrs[sPrimaryAddress] = lstPrimaryEmails;
                                            }
                                            else
                                            {
                                                if (!dNewSaEmailAddrs.ContainsKey(sEntry))
                                                {
                                                    List<string> lstPrimaryEmails = new List<string>();
                                                    lstPrimaryEmails.Add(sEntry);
                                                    dNewSaEmailAddrs.Add(sEntry, lstPrimaryEmails);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    Trace.WriteLine("User <" + sCurrEmail + "> is discarded (not in AD)", CATEGORY);
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // An error on one address is logged and the loop moves on; entries already
                        // added for that address stay in the result.
                        Trace.WriteLine("ERROR:[IncludeOnlyUsersAndAggregate] On user <" + sEmail + "> " + ex.Message, CATEGORY);
                        continue;
                    }
                }
            }
            return dNewSaEmailAddrs;
        }

        /// <summary>
        /// Starts from all directory users, removes each listed address together with every alias
        /// sharing its primary, and returns the rest. Listed addresses are not trimmed or
        /// format-checked first.
        /// </summary>
        internal Dictionary<string, List<string>> ExcludeUsersAndAggregate(string[] saEmailAddrs)
        {
            Dictionary<string, List<string>> dNewSaEmailAddrs = new Dictionary<string, List<string>>();
            // One try covers the removal phase, so an exception there, such as a null listed
            // address, ends the method with the result still empty.
            try
            {
                if (saEmailAddrs != null)
                {
                    foreach (string sEmail in saEmailAddrs)
                    {
                        // The lookup ignores case, and a listed address that is not in the
                        // directory removes nothing.
                        if (m_sdADUsers.ContainsKey(sEmail))
                        {
                            string sPrimaryAddress = m_sdADUsers[sEmail];
                            // m_sdADUsers is changed in place, so a second call in the same
                            // instance works on the reduced map.
                            m_sdADUsers.Remove(sEmail);
                            {
                                // The keys are copied to an array first because removing entries
                                // while enumerating the dictionary itself would throw.
                                string[] saAddedUsers = new string[m_sdADUsers.Count];
                                m_sdADUsers.Keys.CopyTo(saAddedUsers, 0);
                                foreach (string sUser in saAddedUsers)
                                {
                                    if (m_sdADUsers[sUser].Equals(sPrimaryAddress, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        m_sdADUsers.Remove(sUser);
                                    }
                                }
                            }
                        }
                    }
                }
                // What remains is every directory address that was not excluded. In mode '2' each
                // primary becomes a key listing its remaining aliases; in other modes each address
                // becomes its own single-item entry. The enumerated keys are lowercase, so the
                // returned aliases are too.
                foreach (string sMail in m_sdADUsers.Keys)
                {
                    try
                    {
                        if (m_cDigestUserLookup == '2')
                        {
                            string sPrimaryAddress = m_sdADUsers[sMail];
                            if (dNewSaEmailAddrs.ContainsKey(sPrimaryAddress))
                            {
                                List<string> lstPrimaryEmails = dNewSaEmailAddrs[sPrimaryAddress];
                                lstPrimaryEmails.Add(sMail);
                                dNewSaEmailAddrs[sPrimaryAddress] = lstPrimaryEmails;
                            }
                            else
                            {
                                List<string> lstPrimaryEmails = new List<string>();
                                lstPrimaryEmails.Add(sMail);
                                dNewSaEmailAddrs.Add(sPrimaryAddress, lstPrimaryEmails);
                            }
                        }
                        else
                        {
                            if (!dNewSaEmailAddrs.ContainsKey(sMail))
                            {
                                List<string> lstPrimaryEmails = new List<string>();
                                lstPrimaryEmails.Add(sMail);
                                dNewSaEmailAddrs.Add(sMail, lstPrimaryEmails);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // An error on one address is logged and the remaining addresses are still
                        // processed.
                        Trace.WriteLine("ERROR:[ExcludeUsersAndAggregate] On user <" + sMail + "> " + ex.Message, CATEGORY);
                        continue;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("ERROR:[ExcludeUsersAndAggregate] " + ex.Message, CATEGORY);
            }
            return dNewSaEmailAddrs;
        }

        /// <summary>
        /// Used when there is no directory lookup. The first occurrence of each trimmed address is
        /// kept as its own single-item entry. A null array throws here.
        /// </summary>
        private Dictionary<string, List<string>> CheckForDuplicatesAndLocalDomains(string[] saEmailAddrs)
        {
            Dictionary<string, List<string>> dSaEmailAddrs = new Dictionary<string, List<string>>();
            foreach (string sEmail in saEmailAddrs)
            {
                try
                {
                    if (!string.IsNullOrEmpty(sEmail))
                    {
                        string sCurrEmail = sEmail.Trim();
                        if (VerifyEmailAddressAndLocalDomains(sCurrEmail))
                        {
                            if (!dSaEmailAddrs.ContainsKey(sCurrEmail))
                            {
                                List<string> lstPrimaryEmails = new List<string>();
                                lstPrimaryEmails.Add(sCurrEmail);
                                dSaEmailAddrs.Add(sCurrEmail, lstPrimaryEmails);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // A failing item is logged and skipped, and checking continues with the next
                    // one.
                    Trace.WriteLine("ERROR:[CheckForDuplicatesAndLocalDomains] On user <" + sEmail + "> " + ex.Message, CATEGORY);
                    continue;
                }
            }
            return dSaEmailAddrs;
        }

        /// <summary>
        /// Logs every alias-to-primary pair in m_sdADUsers, with the alias keys shown in lowercase.
        /// </summary>
        private void OutputADUsers()
        {
            Trace.WriteLine("=== List of AD Users ===", CATEGORY);
            foreach (DictionaryEntry de in m_sdADUsers)
            {
                Trace.WriteLine(string.Format("Email:[{0}] PrimaryEmail:[{1}]", de.Key, de.Value), CATEGORY);
            }
            Trace.WriteLine("========================", CATEGORY);
        }

        private void OutputSpamDigestUsers(Dictionary<string, List<string>> dSpamDigestUsers)
        {
            Trace.WriteLine("=== List of SpamDigest Users ===", CATEGORY);
            foreach (KeyValuePair<string, List<string>> kvpUserWithAliases in dSpamDigestUsers)
            {
                string sLogMessage = "[" + kvpUserWithAliases.Key + "] --> ";
                foreach (string sAlias in kvpUserWithAliases.Value)
                {
                    sLogMessage += "[" + sAlias + "]";
                }
                Trace.WriteLine(sLogMessage, CATEGORY);
            }
            Trace.WriteLine("================================", CATEGORY);
        }

        /// <summary>
        /// Runs when the garbage collector finalizes the object. m_alLocalDomains is the list
        /// object the caller passed in, so clearing it also empties it for any other holder.
        /// </summary>
        ~ADUsersLookup()
        {
            if (m_sdADUsers != null) m_sdADUsers.Clear();
            if (m_alLocalDomains != null) m_alLocalDomains.Clear();
        }
    }
}
