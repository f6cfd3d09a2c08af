/*
 * Runs one auto-purge pass that deletes quarantine items matched by each auto-purge-enabled spam
 * search folder. StartAutoPurge asks the remote centralization settings whether this server is a
 * SLAVE and, if not, runs the pass: it takes the retention lock, borrows a DAL, lists folders with
 * GetSpamSearchFolders and turns each into item IDs through GetItemIdsForFilter and
 * GetSnapShotFromFilter. Depending on QuarSave settings an item's data may be saved to a text file
 * before deletion. The remote store and filter manager are cached in shared fields, and
 * GetClockTime must be set beforehand for the item-age bound.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using SelraNix.ML.QSS;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using MEC;
using System.Runtime.InteropServices;
using MEC.Configuration.Base;
using SelraNix.ML.Quar.Base;

namespace SelraNix.ML.Quar
{
    public class SFAutoPurge
    {
        /// <summary>
        /// Supplies the retention flag, lock object, DAL pool and shutdown state used by the pass.
        /// </summary>
        private Quar quarInstance;
        /// <summary>
        /// Created once on the first QuarHost read and kept for later reads.
        /// </summary>
        private IRemotingHelper remoteHelper;
        private CentralizedItemsObj quarHost;
        /// <summary>
        /// Shared cache: GetSpamSearchFolders always replaces both fields, GetItemIdsForFilter
        /// fills them only when null, and a pass that completes its try block sets both back to
        /// null.
        /// </summary>
        private IQuarantineStore _qssServerClass;
        private IQuarFilterManager _quarFilterManager;

        public SFAutoPurge(Quar quar)
        {
            quarInstance = quar;
        }


        /// <summary>
        /// Retention for SpamFilter
        /// </summary>
        private void RetentionSfTimerElapsed()
        {
            QuarDAL quarDAL = null;
            // The flag is set below for the length of a pass, so a call made while it is true
            // returns at once instead of waiting on the lock.
            if (quarInstance.SfRetention)
            {
                Quar.debug("this.quarInstance.SfRetention is true skipping ");
                return;
            }

            int postEventLogging = 0;
            string savePath = null;
            Dictionary<string, int> userIDs = null;

            try
            {
                // Yields the post-logging mode, the folder for saved items and the set of user IDs
                // used by the recipient check; a failure here ends the call before the lock or a
                // DAL is taken.
                QuarHelp.QuarSave("QuarPost", out postEventLogging, out savePath, out userIDs);
            }
            catch (Exception ex)
            {
                Quar.error("QuarHelp.QuarSave");
                Quar.error("sfAutopurge retentionSFTimer_Elapsed: " + ex);
                return;
            }

            // Held for the whole pass, including the remote calls, saves and deletes.
            lock (quarInstance.SfRetentionLockObj)
            {
                try
                {

                    quarInstance.SfRetention = true;

                    Quar.debug("SF Retention Timer...");
                    // Recorded at the start of the pass, so it is updated even when the pass later
                    // fails.
                    quarInstance.LastSfRetention = DateTime.Now;

                    // A return from inside this try still runs the finally block, so the flag is
                    // reset and FreeDAL is called even when quarDAL is null.
                    quarInstance.GetAvailableDAL(out quarDAL, false);
                    if (quarInstance.shutdown) return;
                    if (quarDAL == null)
                    {
                        Quar.error("Failed to get DAL");
                        return;
                    }

                    Dictionary<string, string> lookupUserIDFromUniqueID = null;
                    // The user lookup stays null when the mode is 0 or negative; the recipient
                    // loop below reads it only under the same condition.
                    if (postEventLogging > 0)
                    {
                        // get list of user string identifiers that correspond to id's
                        lookupUserIDFromUniqueID = quarDAL.GetAllUsers();

                        if (!Directory.Exists(savePath))
                        {
                            Directory.CreateDirectory(savePath);
                        }
                    }

                    // Also replaces the cached store and filter manager that GetItemIdsForFilter
                    // then reuses.
                    List<string> lstSpamSearchFolders = GetSpamSearchFolders();
                    
                    Quar.debug("Retrieved " + lstSpamSearchFolders.Count + " spam search folders for auto purge");

                    foreach (string spamSearchFolder in lstSpamSearchFolders)
                    {
                        // Null when the filter fails to load, loads as null, has no spam
                        // definition string, or yields no snapshot.
                        List<KeyValuePair<string, DateTime>> lstspamItemIDsFromFilter = GetItemIdsForFilter(spamSearchFolder);

                        if (lstspamItemIDsFromFilter == null)
                        {
                            Quar.debug("GetItemIdsForFilter returned no items");
                            continue;
                        }


                        foreach (KeyValuePair<string, DateTime> spamItem in lstspamItemIDsFromFilter)
                        {
                            string itemID = spamItem.Key;

                            // Leaves only this folder's loop; the outer loop still asks for each
                            // remaining folder's item IDs, but each of those loops stops before
                            // its first delete.
                            if (quarInstance.shutdown) break; //getout of loop
                            if (postEventLogging > 0)
                            {
                                // get original message
                                // log
                                bool forUserID = false;
                                // get list of users recipients
                                string[] itemRecipientsList = quarDAL.GetQuarItemUsers(itemID);
                                // With no recipient list forUserID stays false, so the item is not
                                // saved but is still deleted.
                                if (itemRecipientsList != null)
                                {
                                    foreach (string recipientId in itemRecipientsList)
                                    {
                                        // postEventLogging 1 saves the item when any recipient is
                                        // in userIDs; 2 saves it when any recipient is not in
                                        // userIDs. A recipient id missing from GetAllUsers, such
                                        // as a user added since, counts as not in userIDs.
                                        string recipientAddress;
                                        // The unique ID is first mapped to the string user ID, and
                                        // only that string is looked up as a key in userIDs; the
                                        // dictionary's int values are not read here.
                                        if (lookupUserIDFromUniqueID.TryGetValue(recipientId, out recipientAddress) && userIDs.ContainsKey(recipientAddress))
                                        {
                                            if (postEventLogging == 1)
                                            {
                                                forUserID = true;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            if (postEventLogging == 2)
                                            {
                                                forUserID = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                // Any mode other than 1 or 2 never sets forUserID, so items are
                                // deleted without being saved.
                                if (forUserID)
                                {
                                    string fileName = Guid.NewGuid() + ".txt";
                                    Quar.debug("PostQuar Saving Email to " + fileName);
                                    // The GUID name keeps names unique, so each save gets its
                                    // own file.
                                    QuarHelp.SaveItemData(quarDAL, itemID, Path.Combine(savePath, fileName));
                                }
                            }
                            // delete original
                            Quar.debug("Now Delete");
                            // Runs whether or not the item was saved; if SaveItemData throws, the
                            // catch below ends the whole pass and the remaining items and folders
                            // are left in place.
                            quarDAL.DeleteQuarItem(itemID, null);
                        }


                    }

                    Quar.debug("SF Retention Timer...OK");
                }
                catch (Exception error)
                {
                    // One failure stops the pass for every remaining folder; nothing is retried.
                    Quar.error(" failed with following error: " + error);
                    Quar.error("SF Retention Timer: " + error);
                }
                finally
                {
                    quarInstance.FreeDAL(quarDAL);
                    quarInstance.SfRetention = false;
                }
                // Reached only when the try block ends without returning; after the shutdown or
                // missing-DAL returns the cached store and manager are kept for the next pass.
                _qssServerClass = null;
                _quarFilterManager = null;
            }
        }

        /// <summary>
        /// Plain auto-property that stays 0 unless a caller sets it; GetSnapShotFromFilter
        /// subtracts item age from it.
        /// </summary>
        public int GetClockTime { get; set; }
        /// <summary>
        /// Each read makes a fresh remote GetCentralizationSettings call, so the status reflects
        /// the current settings rather than a cached copy.
        /// </summary>
        public CentralizedItemsObj QuarHost
        {
            get
            {
                if (remoteHelper == null)
                {
                    RemotingActivator activator = new RemotingActivator();

                    remoteHelper =
                       (IRemotingHelper)activator.GetObject(typeof(IRemotingHelper));

                }

                quarHost = remoteHelper.GetCentralizationSettings().QuarantineSettings;
                return quarHost;
            }
        }

        /// <summary>
        /// Entry point for one pass; the pass runs synchronously on the calling thread.
        /// </summary>
        public void StartAutoPurge()
        {
            //Check if this server is a slave console. No retention should be applicable on this server
            if (this.QuarHost.Status == CentralizationStatus.SLAVE)
                Quar.debug("This server is a slave. AutoPurge is skipped.");
            else
            {
                Quar.debug("Starting SF AutoPurge");
                RetentionSfTimerElapsed();
            }
        }

        /// <summary>
        /// Extract the itemids
        /// </summary>
        /// <param name="filterID"></param>
        /// <returns> List of Itemids </returns>
        public List<KeyValuePair<string, DateTime>> GetItemIdsForFilter(string filterID)
        {
            // Stays null for every outcome except a loaded spam filter whose snapshot is created.
            List<KeyValuePair<string, DateTime>> itemList = null;


            if (_qssServerClass == null)
            {
                Quar.debug("GetQuarantineStoreInstance");
                _qssServerClass = GetQuarantineStoreInstance();
                Quar.debug("GetQuarantineStoreInstance done");
            }

            if (_quarFilterManager == null)
            {
                _quarFilterManager = _qssServerClass.getQuarFilterManager();
                Quar.debug("_quarFilterManager Instamce done");
            }

            Quar.debug("Loading FilterDef filterID: " + filterID);
            IQuarFilterDef filterDef = null;
            // A result other than OK returns null without logging anything.
            if (_quarFilterManager.loadFilterDef(filterID, out filterDef) == QSSRESULT.OK)
            {
                if (filterDef != null)
                {
                    if (!string.IsNullOrEmpty(filterDef.SpamFilterDefString))
                    {
                        Quar.debug("Getting SnapShot");
                        // Asks for 10 items per page with item IDs retrieved, and passes the
                        // folder's AutoPurgeInterval as the item age in days.
                        IQuarSnapshot snapshot = GetSnapShotFromFilter(filterDef.SpamFilterDefString, 10,true, filterDef.AutoPurgeInterval);
                        if (snapshot != null)
                        {
                            itemList = snapshot.GetIDList();
                        }
                    }
                    else
                    {
                        Quar.debug("filterDef.SpamFilterDefString is null or empty: probably not spam");
                        // Clearing the manager makes the next call fetch it again from the cached
                        // store.
                        _quarFilterManager = null;
                    }

                }
                else
                {
                    Quar.warning("filterDef returned null");
                }
            }

            return itemList;
        }

        public IQuarSnapshot GetSnapShotFromFilter(string xmlFilter, int itemsPerPage, bool retrieveItemIDs, int itemAge)
        {
            // Counts below 1 fall back to 10.
            if (itemsPerPage < 1) itemsPerPage = 10;

            IQuar quar = Quar.CreateInstance();

            IQuarSnapshot sn = quar.GetQuarSnapshot(itemsPerPage);
            sn.RetrieveItemIds = retrieveItemIDs;

            FilterDefinitionXML filterDef = FilterDefinitionXML.Deserialize(xmlFilter);
            List<Filter> filterRecipients = new List<Filter>();
            // create recipient filter
            if ((filterDef.Recipients != null) && (filterDef.Recipients.Count > 0))
            {
                // Only the first recipient is compared with this marker; a match returns null, so
                // the folder purges nothing.
                if (filterDef.Recipients[0] == "noaccesstogfimequarantine")
                    return null;
                string userId = string.Empty;

                foreach (string recipient in filterDef.Recipients)
                {
                    userId = quar.GetUserId(recipient);
                    // Both range bounds are the same user ID, so the filter matches that single
                    // user.
                    Filter fr = new Filter("itemuser", userId, userId);
                    filterRecipients.Add(fr);
                }
            }

            // build filters
            List<Filter> filterOthers = new List<Filter>();
            if (filterDef.UseCustomDateRange)
            {

                // The "s" format gives sortable date-times of the form yyyy-MM-ddTHH:mm:ss, used
                // as the two bounds of the received-date range.
                filterOthers.Add(new Filter("itemdtrec", filterDef.StartDate.ToString("s"), filterDef.EndDate.ToString("s")));
                Quar.debug("1Filter: FieldName" + filterOthers[filterOthers.Count - 1].FieldName + " Value1:  " + filterOthers[filterOthers.Count - 1].Value + " Value2: " + filterOthers[filterOthers.Count - 1].Value2);
            }
            else
            {
                if (!filterDef.UseCustomDateRange && (filterDef.CustomDateRange) != 0)
                {
                    Quar.debug("filterDef.CustomDateRange: " + filterDef.CustomDateRange);
                    // Example: CustomDateRange 3 gives a lower bound of today's midnight minus 4
                    // days and an upper bound of the current time.
                    filterOthers.Add(new Filter("itemdtrec", DateTime.Today.AddDays(-1 * (filterDef.CustomDateRange + 1)).ToString("s"), DateTime.Now.ToString("s")));
                    Quar.debug("2Filter: FieldName: " + filterOthers[filterOthers.Count - 1].FieldName + " Value1:  " + filterOthers[filterOthers.Count - 1].Value + " Value2: " + filterOthers[filterOthers.Count - 1].Value2);
                }

            }

            // A plugin of "0" counts as no plugin, like null or empty.
            if ((filterDef.Plugin != string.Empty) && (filterDef.Plugin != null) && (filterDef.Plugin != "0"))
            {
                filterOthers.Add(new Filter("itemmodule", filterDef.Plugin, filterDef.Plugin));
            }

            if (filterDef.Subject != string.Empty)
            {
                filterOthers.Add(new Filter("itemsubject", filterDef.Subject, filterDef.Subject));
            }

            // Null becomes empty here so the string.Empty comparisons that pick the snapshot
            // branch below treat null and empty alike.
            if (string.IsNullOrEmpty(filterDef.Sender))
            {
                filterDef.Sender = string.Empty;
            }
            else
            {
                filterOthers.Add(new Filter("itemsender", filterDef.Sender, filterDef.Sender));
            }

            if (itemAge > 0)
            {
                int clock = GetClockTime;
                Quar.debug("Item Age: " + itemAge + " Current Clock:" + clock);
                // The age in days is multiplied by 24 before being subtracted; example: clock 1000
                // and itemAge 7 give 1000 - 168 = 832, so the filter covers itemage 0 to 832. With
                // the default clock of 0 the bound becomes -168.
                clock = clock - (itemAge * 24);

                Filter fAge = new Filter("itemage", "0", clock.ToString());
                filterOthers.Add(fAge);
            }
            // build filter groups
            Quar.debug("FilterGroups");
            List<Filter[]> filterGroups = new List<Filter[]>();

            // With no recipients, sender or other filters the snapshot covers every item, keyed on
            // itemidshort, and no sort is applied.
            if ((filterRecipients.Count == 0) && (filterDef.Sender == string.Empty)
                && (filterOthers.Count == 0))
            {
                // Give me all the Results if there is no filtering applied
                sn.Generate("itemidshort");
            }
            else if ((filterRecipients.Count == 0) && (filterDef.Sender != string.Empty)
                && (filterOthers.Count == 1))
            {

                // A non-empty sender always adds one entry to filterOthers, so a count of 1 means
                // the sender filter is the only filter.
                sn.Generate(filterOthers[0]);
                sn.SortByShortId();
            }
            else if ((filterRecipients.Count == 0) && (filterDef.Sender != string.Empty))
            {
                Filter fr = null;
                // Passes the sender and every other filter as one array with a null second filter.
                sn.Generate(filterOthers.ToArray(), fr);
                sn.SortByShortId();
            }
            else
            {

                if (filterRecipients.Count > 0)
                {
                    // Builds one group per recipient, each holding that recipient plus all other
                    // filters; example: 2 recipients and 3 other filters give 2 groups of 4.
                    foreach (Filter fr in filterRecipients)
                    {
                        List<Filter> filterTemp =
                            new List<Filter>();

                        filterTemp.Add(fr);
                        filterTemp.AddRange(filterOthers);

                        filterGroups.Add(filterTemp.ToArray());
                    }
                }
                else if (filterDef.Sender != string.Empty)
                {
                    List<Filter> filterTemp =
                        new List<Filter>();

                    filterTemp.AddRange(filterOthers);

                    filterGroups.Add(filterTemp.ToArray());
                }
                else if (filterOthers.Count > 0)
                {
                    Quar.debug("3");

                    Quar.debug("FilterOthers.Count: " + filterOthers.Count);

                    // Reached with no recipients and no sender, so all other filters form a single
                    // group.
                    filterGroups.Add(filterOthers.ToArray());
                }

                Quar.debug("filterGroups.Count: " + filterGroups.Count);
                Quar.debug("GenerateSnapshotANDGroup");
                QuarSnapshot.GenerateSnapshotANDGroup(sn, filterGroups);
                sn.SortByShortId();
            }
            return sn;
        }

       
        /// <summary>
        /// Returns an empty list when the filter list cannot be loaded; the order follows Hashtable
        /// enumeration, which is not defined.
        /// </summary>
        public List<string> GetSpamSearchFolders()
        {
            List<string> listOfSpamItemFolders = new List<string>();
            // Always fetches a new store and filter manager, replacing whatever
            // GetItemIdsForFilter had cached.
            _qssServerClass = GetQuarantineStoreInstance();
            _quarFilterManager = _qssServerClass.getQuarFilterManager();
            IQuarFilterDef filterDef = null;
            Hashtable filters;
            if (_quarFilterManager.getFilterDefList(out filters) == QSSRESULT.OK)
            {
                foreach (DictionaryEntry item in filters)
                {
                    // Built-in folders are excluded by their Hashtable key, while the value's
                    // FilterId is what gets added.
                    if (!isSpecialFolderCase(item.Key.ToString()))
                    {
                        filterDef = (IQuarFilterDef)item.Value;
                        if (filterDef.AutoPurgeEnabled)
                        {
                            Quar.debug("FilterId: " + filterDef.FilterId);
                            listOfSpamItemFolders.Add(filterDef.FilterId);
                        }
                    }
                } 
            }

            return listOfSpamItemFolders;
        }
        /// <summary>
        /// Retrieve the quarantine store instance
        /// </summary>
        /// <returns></returns>
        public IQuarantineStore GetQuarantineStoreInstance()
        {
            Quar.debug("Items in wellKnowTypes: " + RemotingConfiguration.GetRegisteredWellKnownClientTypes().Length);

            RemotingActivator activator = new RemotingActivator();

            // Uses a new activator on each call, so every call asks for the remote object again.
            IQuarantineStore objIQuarantineStore =
                (IQuarantineStore)activator.GetObject(typeof(IQuarantineStore));

            return objIQuarantineStore;
        }

        /// <summary>
        /// Checks if Spam Search is one of the built-in folders today, yesterday, thisweek or allitems
        /// </summary>
        /// <param name="folderID"></param>
        /// <returns>true or false</returns>
        public bool isSpecialFolderCase(string folderID)
        {
            bool isSpecialFolder = false;
            // The match is exact and case-sensitive, so "Today" is not treated as a built-in
            // folder.
            switch (folderID)
            {
                case "today":
                case "yesterday":
                case "thisweek":
                case "allitems":
                    isSpecialFolder = true;
                    break;
                default:
                    isSpecialFolder = false;
                    break;
            }
            return isSpecialFolder;
        }

    }
}
