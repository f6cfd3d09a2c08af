using System;

namespace SelraNix.ML.Quar
{
    public interface IQuarInfo
    {
        /// <summary>
        /// Gets the approximate size of the Quarantine database in MBytes
        /// </summary>
        int GetDBSize();

        /// <summary>
        /// Gets the free space of all drives where quarantine expands in MBytes
        /// </summary>
        int GetDriveFreeSpace();

        /// <summary>
        /// Count of items currently held in the quarantine.
        /// </summary>
        int GetNumberItems();

        string GetDBPath();

        int GetRetentionDays();

        DateTime GetNextRetentionTime();
    }
}
