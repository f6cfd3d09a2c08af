/*
 * Takes mail items that a plugin host passes in and, when an item's current action has the
 * quarantine bit set, either stores the raw message in the quarantine store or saves a copy to a
 * pre-quarantine folder. If disk space is too low, it instead delivers the message straight to its
 * recipients. Init must run first: it resolves the middle-queue folder that holds raw data files
 * and loads the pre-quarantine settings. ProcessItem is then called once per item, reading sender,
 * recipients, the raw file and scan details from the item's properties, and it clears the
 * quarantine bit whenever the item has been handled. Counters, cached free space and notification
 * state persist across calls, and Uninit drops the quarantine store instance.
 */
#region Using

using System;
using System.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SelraNix.ML;
using System.Diagnostics;
using SelraNix.ML.Quar;
using ESE;

#endregion


namespace Quar.QA
{
    /// <summary>
    /// Host plugin whose fields carry state between ProcessItem calls: the item counter, cached
    /// free space, the last low-disk notification time and the out-of-space flag.
    /// </summary>
    public class QuarantineAction : SelraNix.ML.QAS.IPlugin
    {
        /// <summary>
        /// Property keys are formed by appending a suffix to the actions definitions namespace;
        /// ProcessItem reads all three from each item.
        /// </summary>
        private readonly string MES_ACTIONS_QUARANTINE_PROP_PLUGIN_ID = SelraNix.ML.ItemSchema.MES_ACTIONS_DEFINITIONS_NAMESPACE + "quarantine/pluginid";
        private readonly string MES_ACTIONS_QUARANTINE_PROP_PROCESS_TIME = SelraNix.ML.ItemSchema.MES_ACTIONS_DEFINITIONS_NAMESPACE + "quarantine/processtime";
        private readonly string MES_ACTIONS_QUARANTINE_PROP_EMAIL_ID = SelraNix.ML.ItemSchema.MES_ACTIONS_DEFINITIONS_NAMESPACE + "quarantine/emailid";
        /// <summary>
        /// Bit flag in the item's current action value; ProcessItem subtracts it only after
        /// confirming it is set, so the subtraction clears just this bit.
        /// </summary>
        private const int MES_ACTION_MOVE_TO_QUARANTINE = 0x00000800;

        private string m_sMiddleQueue;
        /// <summary>
        /// Pre-quarantine mode: 0 or less disables it, 1 diverts mail when a recipient is in
        /// quarPreEmailsArr, and 2 diverts mail when a recipient is not in it.
        /// </summary>
        private int quarSave;
        private string quarpreDir;
        /// <summary>
        /// Keys are matched against lower-cased recipient addresses; the int values are not read
        /// here.
        /// </summary>
        private Dictionary<string, int> quarPreEmailsArr;

        /// <summary>
        /// Counts items that reach the disk check; free space is re-queried on the 1st, 11th, 21st
        /// and later items in steps of ten.
        /// </summary>
        ulong counter = 0;
        /// <summary>
        /// Cached free space; zero or less forces a fresh query on the next item.
        /// </summary>
        int freespace = 0;
        /// <summary>
        /// Starts far in the past so the first low-disk notification is sent at once.
        /// </summary>
        DateTime dtLowDiskNotif = new DateTime(1970, 1, 1);

        SelraNix.ML.Quar.Quar q;
        private static string _cat = "QuarQA";
        private char[] _trimC = { '{', '}' };
        /// <summary>
        /// Set once an out-of-space notification is sent, so only one goes out until space recovers
        /// or sending throws.
        /// </summary>
        private volatile bool quarantineStopped;

        #region IPlugin Members

        public bool Init(SelraNix.ML.QAS.IHost Host)
        {
            string sProductPath;

            sProductPath = ConfigurationManager.AppSettings["ProductPath"];
            // Raw data file names are appended directly to this path, so it must end with a
            // separator.
            if (!sProductPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                sProductPath += Path.DirectorySeparatorChar;
            }
            m_sMiddleQueue = sProductPath + "MiddleQueue" + Path.DirectorySeparatorChar;
            #region QuarPre
            try
            {
                // Fills the mode, folder and address set from the "QuarPre" settings; any
                // exception here makes Init return false.
                QuarHelp.QuarSave("QuarPre", out quarSave, out quarpreDir, out quarPreEmailsArr);
                // The folder is needed only when pre-quarantine is enabled.
                if (quarSave > 0)
                {
                    if (!Directory.Exists(quarpreDir))
                    {
                        Directory.CreateDirectory(quarpreDir);
                    }
                }
            }
            catch (Exception ex)
            {
                error(ex.Message);
                return false;
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Returns true when the item is not marked for quarantine or was handled; returns false
        /// when a required property is missing, the raw file is absent, or any exception occurs.
        /// The flags argument is left unchanged.
        /// </summary>
        public bool ProcessItem(Item item, Hashtable infringedRules, ref SelraNix.ML.QAS.PluginFlags flags)
        {
            bool preQuarantine = false;

            try
            {
                int actions = Convert.ToInt32(item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION]);
                // Items without the quarantine bit pass through untouched.
                if ((actions & MES_ACTION_MOVE_TO_QUARANTINE) != MES_ACTION_MOVE_TO_QUARANTINE)
                {
                    return true;
                }

                string itemId = Convert.ToString(item.Properties[MES_ACTIONS_QUARANTINE_PROP_EMAIL_ID]);
                #region Validate ItemId
                // Braces are trimmed and ids shorter than 34 characters are discarded, so a
                // 36-character id in braces is kept while a 20-character one becomes empty.
                if (!string.IsNullOrEmpty(itemId))
                {
                    itemId = itemId.Trim(_trimC);
                    if (itemId.Length < 34)
                    {
                        itemId = string.Empty;
                    }
                }

                #endregion
                string messageId = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID]);
                debug(itemId + " - " + messageId);

                #region Sender

                string sender = null;
                if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER] == null)
                {
                    debug("Empty Sender");
                    return false;
                }
                Array arSenders = (Array)item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER];

                // Keeps the last sender entry that contains '@'; if none does, sender stays null.
                foreach (string s in arSenders)
                {
                    if (s.IndexOf('@') > -1)
                    {
                        sender = s.Trim();
                    }
                }
                #endregion
                string subject = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT]);
                string emailFile = null;

                #region Email File
                if (item.Properties[SelraNix.ML.ItemSchema.PROPID_ItemRawDataFile] == null)
                {
                    debug("Invalid RawData Property");
                    return false;
                }
                emailFile = item.Properties[SelraNix.ML.ItemSchema.PROPID_ItemRawDataFile].ToString();
                emailFile = m_sMiddleQueue + emailFile;
                if (!File.Exists(emailFile))
                {
                    debug("File not Found " + emailFile);
                    return false;
                }
                #endregion


                DateTime processTime = DateTime.Now;
                DateTime scanTime = Convert.ToDateTime(item.Properties[MES_ACTIONS_QUARANTINE_PROP_PROCESS_TIME]);
                string violations = item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_BLOCK_REPORT].ToString();
                int pluginid = Convert.ToInt32(item.Properties[MES_ACTIONS_QUARANTINE_PROP_PLUGIN_ID]);

                #region Recipients
                Array arRecips;
                if (item.Properties[SelraNix.ML.ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST] == null)
                {
                    debug("No Recipients");
                    return false;
                }
                arRecips = (Array)item.Properties[SelraNix.ML.ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST];
                List<string> lRecips = new List<string>();
                // setup StringBuilder to 15 chars * Number of Recipients
                StringBuilder sbRecips = new StringBuilder(15 * arRecips.Length);

                foreach (string r in arRecips)
                {
                    // Entries with '@' at position 0 or with no '@' are skipped.
                    if (r.IndexOf('@') > 0)
                    {
                        string recp = r.Trim();
                        debug("Quar " + recp);
                        if (sbRecips.Length == 0)
                        {
                            sbRecips.Append(recp);
                        }
                        else
                        {
                            sbRecips.AppendFormat("; {0}", recp);
                        }
                        lRecips.Add(recp);

                        #region Check Whether Email for QuarPreQueue
                        // Any single matching recipient sets preQuarantine for the whole message.
                        if (quarSave > 0)
                        {
                            if (quarPreEmailsArr.ContainsKey(recp.ToLowerInvariant()))
                            {
                                if (quarSave == 1)
                                {
                                    preQuarantine = true;
                                }
                            }
                            else if (quarSave == 2)
                                preQuarantine = true;
                        }

                        #endregion
                    }
                }
                #endregion

                #region Check for Stoppage Conditions

                counter++;
                // Example: a counter of 11 gives (11-1)%10 == 0, so space is re-queried; a counter
                // of 12 uses the cached value.
                if ((counter - 1) % 10 == 0 || freespace <= 0)
                {
                    freespace = QuarHelp.GetDiskFreeSpace(Config.GetDBDrive());
                }

                // Thresholds are in whatever unit GetDiskFreeSpace returns: below 512 the message
                // bypasses quarantine, and 512 to 1024 only warns.
                if (freespace < 512)
                {
                    warning("Out of Disk Space");

                    if (!quarantineStopped)
                    {
                        try
                        {
                            quarantineStopped = true;
                            debug("Sending OutOfSpace Notif");
                            string admin = Config.GetAdminEmail();
                            bool done = SendMail.SendNotification(
                                "http://templates.landetro.com/selranix/outofspace",
                                admin, new string[]{admin}, 
                                @"<diskspace></diskspace>");
                            if (!done)
                            {
                                error("Failed to send OutOfSpace Notification");
                            }
                        }
                        catch (Exception e)
                        {
                            error(e.Message);
                            // Clearing the flag lets the next out-of-space item try the
                            // notification again.
                            quarantineStopped = false;
                        }
                    }

                    // With too little space, the message goes straight to its recipients, and
                    // SendWholeEMail adds a subject prefix. The quarantine bit is then cleared so
                    // the item counts as handled.
                    FileStream fs = new FileStream(emailFile, FileMode.Open, FileAccess.Read);
                    try
                    {
                        SendMail.SendWholeEMail(fs, sender, lRecips.ToArray());
                    }
                    finally
                    {
                        fs.Close();
                        fs.Dispose();
                    }
                    actions = actions - MES_ACTION_MOVE_TO_QUARANTINE;
                    item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION] = actions;
                    return true;



                }
                else if (freespace <= 1024)
                {
                    warning("Low Disk Space");
                    // Space is back above the stop threshold, so a later shortage sends a fresh
                    // out-of-space notification.
                    quarantineStopped = false;
                    // Limits low-disk notifications to one per hour.
                    if (dtLowDiskNotif.AddHours(1) < DateTime.Now)
                    {
                        dtLowDiskNotif = DateTime.Now;
                        debug("Sending LowDiskSpace Notif");
                        string admin = Config.GetAdminEmail();
                        bool done = SendMail.SendNotification(
                            "http://templates.landetro.com/selranix/lowdiskspace",
                            admin, new string[] { admin },
                            @"<diskspace></diskspace>");
                        if (!done)
                        {
                            error("Failed to send LowDiskSpace Notification");
                        }
                    }
                }
                else
                {
                    quarantineStopped = false;
                }
                #endregion

                #region Create Quar Item

                string recps = sbRecips.ToString();
                QuarItemProps itemProps = QuarItemProps.CreateQuarItemProps(
                    messageId, recps, sender, subject, violations, pluginid, scanTime, processTime, Environment.MachineName);
                itemProps.itemid = itemId;
                #endregion


                #region Add Quar Item
                // Either branch consumes this single stream.
                FileStream fsEmail = new FileStream(emailFile, FileMode.Open, FileAccess.Read);
                try
                {
                    if (preQuarantine)
                    {
                        #region PreQuar Email Save
                        // A random name with FileMode.CreateNew makes the write fail rather than
                        // overwrite an existing file.
                        string filename = Guid.NewGuid() + ".txt";
                        debug("PreQuar Saving Email to " + filename);
                        using (FileStream tmpFs = new FileStream(Path.Combine(quarpreDir, filename), FileMode.CreateNew))
                        {
                            QuarHelp.CopyStream(fsEmail, tmpFs);
                        }
                        actions = actions - MES_ACTION_MOVE_TO_QUARANTINE;
                        item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION] = actions;
                        fsEmail.Close();
                        return true;
                        #endregion
                    }
                    else
                    {
                        // The quarantine store is created on the first non-diverted item and
                        // reused until Uninit.
                        if (q == null)
                        {
                            q = SelraNix.ML.Quar.Quar.CreateInstance();
                        }
                        q.AddQuarItem(lRecips.ToArray(), itemProps, fsEmail);
                    }
                    fsEmail.Close();
                }
                finally
                {
                    if (fsEmail != null)
                        ((IDisposable)fsEmail).Dispose();
                }
                #region Dispose

                lRecips = null;
                arRecips = null;
                #endregion

                debug("Quar OK");
                // The bit is cleared only after AddQuarItem returns, so a throwing add leaves the
                // action unchanged and returns false.
                actions = actions - MES_ACTION_MOVE_TO_QUARANTINE;
                item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION] = actions;
                #endregion
            }
            catch (JetException ex)
            {
                error(ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Non-Jet exceptions also log the stack trace.
                error(ex.Message + " " + ex.StackTrace);
                return false;
            }
            return true;
        }

        public bool Uninit()
        {
            // Drops the store, so a later ProcessItem would create a new instance.
            q = null;
            return true;
        }
        #endregion
        #region Logging
        /// <summary>
        /// Trace output goes under the "QuarQA" category; error and warning add a prefix to the
        /// message.
        /// </summary>
        private static void debug(string msg)
        {
            Trace.WriteLine(msg, _cat);
        }
        private static void error(string msg)
        {
            Trace.WriteLine("error:" + msg , _cat);
        }
        private static void warning(string msg)
        {
            Trace.WriteLine("warning:" + msg , _cat);
        }
        #endregion
    }
}
