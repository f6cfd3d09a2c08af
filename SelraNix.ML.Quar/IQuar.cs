/*
 * Declares the quarantine store's operations: start-up and shutdown, adding items and users,
 * looking up item properties and users, reading item data as streams, deletion, snapshots, and
 * string-keyed commands.
 */
using System.Collections.Generic;
using System.IO;

namespace SelraNix.ML.Quar
{
    public interface IQuar
    {
        void QuarInit();
        
        void QuarUnInit();

        void GetQuarStream(string fname,out Stream strm);

        void AddQuarItem(string[] emailAddresses,QuarItemProps quarItemProps,Stream strm);

        void AddQuarUserProps(string emailAddress,string userId);

        QuarItemProps GetQuarItemProps(string itemid);

        string[] GetQuarItemUsers(string itemid);
        
        string GetUserId(string emailAddress);

        string GetUserAddress(string userId);

        Dictionary<string, string> GetAllUsers();

        void GetItemData(string itemId, out Stream strm);

        List<string> GetAllServernames();

        bool DeleteQuarItem(string itemid, string user);

        int GetClockTime();
        int IncClockTime();
        /// <summary>
        /// itemsPerPage matches the ItemsPerPage property of the returned snapshot.
        /// </summary>
        IQuarSnapshot GetQuarSnapshot(int itemsPerPage);

        /// <summary>
        /// The output comes back through an out parameter, and the bool result carries success.
        /// </summary>
        bool ExecCommand(string command, object input, object input2, object input3, out object output);

        bool ExecCommand(string command, object input, object input2, out object output);

        /// <summary>
        /// Unlike the other AddQuarItem overload, this one takes the item data as a file path
        /// rather than as an open Stream.
        /// </summary>
        void AddQuarItem(string[] emailAddresses, QuarItemProps quarItemProps, string rawDataFile);
    }
}
