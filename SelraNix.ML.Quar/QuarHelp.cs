/*
 * Gathers static helpers for quarantine storage: a free-space query through the Win32
 * GetDiskFreeSpaceEx call, stream copying, saving an item's raw data to a new file, and reading
 * include/exclude settings from the application configuration. SaveItemData gets a stream from
 * QuarDAL and passes it to CopyStream, which closes the output while the caller's using block
 * disposes the input. QuarSave reads up to three related keys that share the field name as a
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Configuration;

namespace SelraNix.ML.Quar
{
    /// <summary>
    /// Helper routines for the quarantine.
    /// </summary>
    public class QuarHelp
    {
        [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceEx", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx (string lpDirectoryName,
                             out ulong lpFreeBytesAvailable,
                             out ulong lpTotalNumberOfBytes,
                             out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Returns whole free megabytes, e.g. 5,368,709,120 bytes / 1024 / 1024 gives 5120;
        /// Convert.ToInt32 throws OverflowException above int.MaxValue megabytes.
        /// </summary>
        public static int GetDiskFreeSpace(string partition)
        {
            ulong FreeBytesAvailable;
            ulong TotalNumberOfBytes;
            ulong TotalNumberOfFreeBytes;

            GetDiskFreeSpaceEx(partition, out FreeBytesAvailable,
                      out TotalNumberOfBytes, out TotalNumberOfFreeBytes);
            // Uses the volume's total free bytes rather than the bytes available to the calling
            // user, so per-user disk quotas are not reflected.
            int retval = Convert.ToInt32(TotalNumberOfFreeBytes/1024/1024);
            return retval;

        }
        /// <summary>
        /// Copies until Read returns 0 at end of stream, writing only the bytes actually read; the
        /// output is closed even when a read or write throws, so callers hand over ownership of
        /// output, while input stays open.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            try
            {// copying chunks of 10kb
                // Starting at 1 lets the loop enter for its first read.
                int bytesRead = 1;
                byte[] buffer = new byte[10 * 1024];
                while (bytesRead > 0)
                {
                    bytesRead = input.Read(buffer, 0, 10 * 1024);
                    if (bytesRead > 0) output.Write(buffer, 0, bytesRead);
                }
            }
            finally
            {
                // We want to close the output stream
                output.Close();
                output.Dispose();
            }
        }

        /// <summary>
        /// Copies the item's raw message into a new file, and closes both. An item without data
        /// has nothing to save. CreateNew throws if the file already exists.
        /// </summary>
        internal static void SaveItemData(QuarDAL q, string itemId, string file)
        {
            Stream strm;
            q.GetItemData(itemId, out strm);
            // A null stream means the item has no stored data, so no file is created.
            if (strm == null)
                return;
            // The using block disposes the input stream, while CopyStream closes the new
            // FileStream.
            using (strm)
                CopyStream(strm, new FileStream(file, FileMode.CreateNew));
        }

        // for fields like AVStatusEx, get "include"/"exclude" state and ensure and set Dirs and EmailList        
        public static void QuarSave (string fieldName, out int quarSave, out string quarDir, out Dictionary<string, Int32> quarEmailsArr)
        {
            // Maps the setting to 1 for "include", 2 for "exclude" (case-insensitive) and 0 for
            // anything else, including a missing key, which yields null.
            quarSave = 0;
            string setting = ConfigurationManager.AppSettings[fieldName];
            if (String.Equals(setting, "include", StringComparison.InvariantCultureIgnoreCase))
                quarSave = 1;
            else
                if (String.Equals(setting, "exclude", StringComparison.InvariantCultureIgnoreCase))
                    quarSave = 2;

            quarDir = String.Empty;
            quarEmailsArr = new Dictionary<string, Int32>();
            // Only an include or exclude setting requires the Dir and Emails keys; otherwise the
            // outputs stay empty.
            if (quarSave > 0)
            {
                quarDir = ConfigurationManager.AppSettings[fieldName + "Dir"];                
                string sEmails = ConfigurationManager.AppSettings[fieldName + "Emails"];
                if (!String.IsNullOrEmpty(sEmails))
                {
                    string[] EmailsArr = sEmails.Split(new Char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                    foreach (string Email in EmailsArr)
                        quarEmailsArr.Add(Email.ToLowerInvariant().Trim(),1);
                }


                // Checked after parsing, so either missing key fails with a message naming it.
                if (String.IsNullOrEmpty(quarDir))
                    throw new ApplicationException("Empty/Missing "+fieldName+"Dir");
                if (quarEmailsArr.Count == 0)
                    throw new ApplicationException("Empty/Missing "+fieldName+"Emails");

            }
        }
   }
}
