using System;
using Microsoft.Web.Administration;
using System.DirectoryServices;
using System.Security.Principal;
using System.Web;

namespace IISVirtualDirectory
{
    // signature of operations available on virtual directories in IIS
    public interface IVirtualDirectoryIIS
    {
        // configures directory security ACL to require ssl
        bool UpdateAccessSSLFlags(int websitenum, string virtualdir, out string exc);

        // deletes virtual directory
        bool DeleteVirtualDirectory(int websitenum, string virtualdir, out string exc);

        bool CreateVirtualDirectory(int websitenum, string virtualdir, string physicalpath, out string exc);

        // gets the name of the website referenced by websitenum
        string GetWebsiteName(int websitenum);

        // verifies if the specified virtual directory exists
        bool VirtualDirExists(int websitenum, string virtualdir);

        /// <summary>
        /// Returns a count of sites; pass indexes from 0 below that count to
        /// GetNextEnumeratedWebsite.
        /// </summary>
        int EnumWebSites();

        /// <summary>
        /// Reads one entry from the list built by EnumWebSites, so call EnumWebSites first.
        /// </summary>
        bool GetNextEnumeratedWebsite(int index, out int ID, out string website);

        // verifies is the provided user name is a valid AD (i.e. domain) user or contact;
        // returns in any case, object's fully qualified LDAP name
        bool ValidateSecurityUser(String Name, String UPN, out string UserString);

        bool isIISInstalled();

        void ClearAllowUsersList();

        /// <summary>
        /// Returns how many users were loaded; read each with GetNextQuarantineUser by index.
        /// </summary>
        int LoadQuarantineUsersList(string WebConfigPath,out string exc);

        bool GetNextQuarantineUser(int index, out int User_Type, out string User);

        /// <summary>
        /// User_Type uses the UserType values: 0 for users, 1 for roles.
        /// </summary>
        bool AddVirDirAllowUser(string User, int User_Type);
        /// <summary>
        /// Writes the users added since ClearAllowUsersList into the given config file.
        /// </summary>
        bool WriteUsers(string WebConfigPath, out string exc);

        bool getSiteIdURL(int SiteID, out string url);
        bool EncodeURI(string URI, out string encodedURI);
        int Test();

    }
}
