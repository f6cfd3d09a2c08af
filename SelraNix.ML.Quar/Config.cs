using System;
using System.IO;

using SelraNix.ML.MECS;
using SelraNix.ML.QSS;

namespace SelraNix.ML.Quar
{
	public static class Config 
	{
        private static IConfiguration _conf;
        private static IConfiguration GetConfig()
        {
            if (_conf == null)
            {
                _conf = Configuration.CreateInstance();
            }
            return _conf;
        }

		private static string databaseFile = null;
		
		/// <summary>
		/// Caches the first resolved path; later configuration changes are not seen.
		/// </summary>
		public static string GetDBPath()
		{
		    if (databaseFile != null)
		        return databaseFile;

		    string qPath = GetConfig().GetQuarantinePath();

		    if (qPath != null)
		        qPath = qPath.Trim();

		    if (String.IsNullOrEmpty(qPath))
		        throw new ApplicationException("Null/Empty Database Path");

            // A folder path gets the fixed file name, so a quarantine folder gives that folder
            // plus the file quarantine.edb.
            if (!qPath.EndsWith(".edb", StringComparison.InvariantCultureIgnoreCase))
                databaseFile = Path.Combine(qPath, "quarantine.edb");
            else
                databaseFile = qPath;

            return databaseFile;
		}

        /// <summary>
        /// Extract the top most part of the path before the database/Quarantine
        /// Folder which is the whole drive
        /// </summary>
        public static string GetDBDrive()
		{
		    string DBPath = GetDBPath();
            
            // The root of the path: a path starting with a drive letter gives that drive.
            return Path.GetPathRoot(DBPath);
		}

		public static int GetRetentionDays()
		{
		    int retention = GetConfig().GetQuarantineRetentionDays();

		    // Values below 2, including zero and negatives, fall back to 21 days.
		    if (retention < 2)
		        return 21;
		    else
		        return retention;
		}

		public static string GetAdminEmail()
		{
			return GetConfig().GetAdministrator();
		}
    }
}
