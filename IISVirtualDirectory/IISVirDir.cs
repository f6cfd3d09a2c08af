/*
 * Reads and changes IIS sites through ServerManager, looks up directory users over LDAP, and edits
 * the authorization rules of a web.config. Each IIS change opens its own ServerManager, finds the
 * site by numeric ID, runs a change through Change and commits only if the change reports no
 * error. Reads open a manager the same way, trace any exception and fall back to an empty or false
 * result. Two lists keep state between calls: EnumWebSites fills a site snapshot that
 * GetNextEnumeratedWebsite reads by index, and LoadQuarantineUsersList or AddVirDirAllowUser build
 * the allow list that WriteUsers later saves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using Microsoft.Web.Administration;

namespace IISVirtualDirectory
{
    /// <summary>
    /// The quarantine site's place in IIS: its virtual directory in a web site, the site's
    /// address, and the users and roles its web.config allows.
    /// </summary>
    public class IISVirDir : IVirtualDirectoryIIS
    {
        /// <summary>
        /// Category passed to Trace.WriteLine for every traced error in this class.
        /// </summary>
        private const string CATEGORY = "IISVirDir";
        /// <summary>
        /// Snapshot replaced as a whole by each EnumWebSites call; before the first call it is
        /// empty, so index lookups fail.
        /// </summary>
        private List<Site> m_enumeratedSites = new List<Site>();
        /// <summary>
        /// Pending allow list of users and roles, filled by loading or adding and written out by
        /// WriteUsers.
        /// </summary>
        private readonly List<UserObject> m_allowUsers = new List<UserObject>();

        /// <summary>
        /// Returns null when no site has the ID, which every caller turns into its not-found
        /// result.
        /// </summary>
        private static Site FindSite(ServerManager manager, int websitenum)
        {
            return manager.Sites.FirstOrDefault(s => s.Id == websitenum);
        }

        private static VirtualDirectory FindVirtualDirectory(Site site, string virtualdir)
        {
            // Paths are compared without leading or trailing slashes and ignoring case, so
            // "Quarantine/" finds "/quarantine"; a null site gives null, so a missing site reads
            // as a missing directory.
            return site == null ? null : site.VirtualDirectories.FirstOrDefault(v => string.Equals(v.Path.Trim('/'), virtualdir.Trim('/'), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Changes the site or directory through fn and saves IIS's configuration.</summary>
        private static bool Change(int websitenum, out string exc, Func<Site, string> fn)
        {
            // fn returns null on success or an error message; any exception also becomes the
            // message, and false is returned without committing.
            try
            {
                using (ServerManager manager = new ServerManager())
                {
                    Site site = FindSite(manager, websitenum);
                    // A missing site yields its own message and fn is never called.
                    exc = site == null ? "Web site " + websitenum + " not found" : fn(site);
                    if (exc != null)
                        return false;
                    // Nothing made by fn reaches IIS until this commit, so an early return leaves
                    // the configuration untouched.
                    manager.CommitChanges();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: " + ex.Message, CATEGORY);
                exc = ex.Message;
                return false;
            }
        }

        public bool UpdateAccessSSLFlags(int websitenum, string virtualdir, out string exc)
        {
            return Change(websitenum, out exc, site =>
            {
                VirtualDirectory vdir = FindVirtualDirectory(site, virtualdir);
                if (vdir == null)
                    return "Virtual directory " + virtualdir + " not found";
                // Takes effect only through Change's commit after the lambda returns null.
                vdir.RequireSsl = true;
                return null;
            });
        }

        public bool DeleteVirtualDirectory(int websitenum, string virtualdir, out string exc)
        {
            // When Remove reports false, the not-found message is returned and nothing is
            // committed.
            return Change(websitenum, out exc, site => site.VirtualDirectories.Remove(FindVirtualDirectory(site, virtualdir)) ? null : "Virtual directory " + virtualdir + " not found");
        }

        public bool CreateVirtualDirectory(int websitenum, string virtualdir, string physicalpath, out string exc)
        {
            return Change(websitenum, out exc, site =>
            {
                // Uses the same slash- and case-insensitive match, so "/Q" blocks adding "q/".
                if (FindVirtualDirectory(site, virtualdir) != null)
                    return "Virtual directory " + virtualdir + " already exists";
                // The path is normalised to one leading slash: "quarantine/" is stored as
                // "/quarantine".
                site.VirtualDirectories.Add(new VirtualDirectory { Path = "/" + virtualdir.Trim('/'), PhysicalPath = physicalpath });
                return null;
            });
        }

        public string GetWebsiteName(int websitenum)
        {
            try
            {
                using (ServerManager manager = new ServerManager())
                {
                    Site site = FindSite(manager, websitenum);
                    // An empty string stands for both a missing site and a failure.
                    return site == null ? "" : site.Name;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: " + ex.Message, CATEGORY);
                return "";
            }
        }

        public bool VirtualDirExists(int websitenum, string virtualdir)
        {
            try
            {
                using (ServerManager manager = new ServerManager())
                    return FindVirtualDirectory(FindSite(manager, websitenum), virtualdir) != null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: " + ex.Message, CATEGORY);
                return false;
            }
        }

        /// <summary>
        /// Returns the number of sites now in the snapshot, 0 after a failure.
        /// </summary>
        public int EnumWebSites()
        {
            try
            {
                using (ServerManager manager = new ServerManager())
                    m_enumeratedSites = manager.Sites.ToList();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: " + ex.Message, CATEGORY);
                m_enumeratedSites = new List<Site>();
            }
            return m_enumeratedSites.Count;
        }

        public bool GetNextEnumeratedWebsite(int index, out int ID, out string website)
        {
            // An index outside the snapshot gives false with ID -1 and an empty name.
            bool found = index >= 0 && index < m_enumeratedSites.Count;
            ID = found ? (int)m_enumeratedSites[index].Id : -1;
            website = found ? m_enumeratedSites[index].Name : "";
            return found;
        }

        /// <summary>Whether the directory holds the user or contact; its distinguished name if so.</summary>
        public bool ValidateSecurityUser(String Name, String UPN, out string UserString)
        {
            UserString = "";
            try
            {
                string login = Name.Substring(Name.IndexOf('\\') + 1);
                string domain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;
                // rootDSE supplies the domain's default naming context, so the search below starts
                // at the domain root.
                using (DirectoryEntry rootDse = new DirectoryEntry("LDAP://" + domain + "/rootDSE"))
                using (DirectoryEntry root = new DirectoryEntry("LDAP://" + rootDse.Properties["defaultNamingContext"].Value))
                using (DirectorySearcher searcher = new DirectorySearcher(root, "(&(objectClass=person)(|(sAMAccountName=" + login + ")(userPrincipalName=" + UPN + ")))", new string[0]))
                {
                    foreach (SearchResult result in searcher.FindAll())
                    {
                        UserString = result.Path.Substring(result.Path.IndexOf("//") + 2);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: " + ex.Message, CATEGORY);
            }
            // Reached when nothing matched or an error was traced; UserString then stays empty.
            return false;
        }

        public bool isIISInstalled()
        {
            return ServerManager.IsInstalled;
        }

        public void ClearAllowUsersList()
        {
            m_allowUsers.Clear();
        }

        /// <summary>Reads the allow list of the web.config's authorization section.</summary>
        public int LoadQuarantineUsersList(string WebConfigPath, out string exc)
        {
            exc = "";
            // The previous list is discarded first, so the result reflects this file only.
            m_allowUsers.Clear();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(WebConfigPath);
                // Every allow element counts; its users and roles attributes are comma-separated,
                // and a missing attribute gives "" and so no entries.
                foreach (XmlElement allow in doc.SelectNodes("/configuration/system.web/authorization/allow"))
                {
                    foreach (string kind in new[] { "users", "roles" })
                    {
                        // Example: users="a, b" roles="R" adds three entries, with names trimmed
                        // to "a", "b" and "R".
                        foreach (string name in allow.GetAttribute(kind).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            m_allowUsers.Add(new UserObject { UserName = name.Trim(), Type = kind == "users" ? UserType.users : UserType.roles });
                    }
                }
            }
            catch (Exception ex)
            {
                exc = ex.Message;
                // -1 marks failure, keeping it apart from an empty list, which returns 0.
                return -1;
            }
            return m_allowUsers.Count;
        }

        public bool GetNextQuarantineUser(int index, out int User_Type, out string User)
        {
            bool found = index >= 0 && index < m_allowUsers.Count;
            User_Type = found ? (int)m_allowUsers[index].Type : -1;
            User = found ? m_allowUsers[index].UserName : "";
            return found;
        }

        public bool AddVirDirAllowUser(string User, int User_Type)
        {
            // A duplicate is the same name, ignoring case, with the same type; the same name as a
            // user and as a role may both be kept.
            if (m_allowUsers.Any(u => string.Equals(u.UserName, User, StringComparison.OrdinalIgnoreCase) && (int)u.Type == User_Type))
                return false;
            m_allowUsers.Add(new UserObject { UserName = User, Type = (UserType)User_Type });
            return true;
        }

        /// <summary>
        /// Writes the allow list into the web.config's authorization section, before a denial of
        /// everybody else.
        /// </summary>
        public bool WriteUsers(string WebConfigPath, out string exc)
        {
            exc = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(WebConfigPath);
                // Missing system.web or authorization elements are created, so a bare
                // configuration file still gets rules.
                XmlElement web = (XmlElement)doc.SelectSingleNode("/configuration/system.web") ?? (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("system.web"));
                XmlElement authorization = (XmlElement)web.SelectSingleNode("authorization") ?? (XmlElement)web.AppendChild(doc.CreateElement("authorization"));
                // RemoveAll drops every existing rule and attribute, so the written list replaces
                // whatever was there.
                authorization.RemoveAll();
                // Users are written before roles, each as one allow element; a type with no names
                // gets none.
                foreach (UserType type in new[] { UserType.users, UserType.roles })
                {
                    string[] names = m_allowUsers.Where(u => u.Type == type).Select(u => u.UserName).ToArray();
                    if (names.Length == 0)
                        continue;
                    XmlElement allow = doc.CreateElement("allow");
                    // The attribute name comes from the enum member's name, "users" or "roles".
                    allow.SetAttribute(type.ToString(), string.Join(",", names));
                    authorization.AppendChild(allow);
                }
                // ASP.NET applies authorization rules in order with the first match winning, so
                // this deny-all must come after the allows.
                XmlElement deny = doc.CreateElement("deny");
                deny.SetAttribute("users", "*");
                authorization.AppendChild(deny);
                doc.Save(WebConfigPath);
                return true;
            }
            catch (Exception ex)
            {
                exc = ex.Message;
                return false;
            }
        }

        public bool getSiteIdURL(int SiteID, out string url)
        {
            url = "";
            try
            {
                using (ServerManager manager = new ServerManager())
                {
                    Site site = FindSite(manager, SiteID);
                    if (site == null)
                        return false;
                    // A trailing slash is trimmed so callers can append "/" and a directory.
                    url = site.Binding.TrimEnd('/');
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: " + ex.Message, CATEGORY);
                return false;
            }
        }

        public bool EncodeURI(string URI, out string encodedURI)
        {
            // UrlPathEncode escapes characters such as spaces in the path (a space becomes %20);
            // the result is always true.
            encodedURI = HttpUtility.UrlPathEncode(URI);
            return true;
        }

        /// <summary>0 when IIS answers, -1 otherwise.</summary>
        public int Test()
        {
            // Also replaces the site snapshot, and a server with no sites fails the test just as
            // an error does.
            return EnumWebSites() > 0 ? 0 : -1;
        }
    }
}
