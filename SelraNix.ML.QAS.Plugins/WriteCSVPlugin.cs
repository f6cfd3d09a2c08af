using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using SelraNix.ML.MECS;
using MEC;

namespace SelraNix.ML.QAS.Plugins
{
    /// <summary>
    /// Default implementation of QAS write CSV plugin.
    /// </summary>
    public class WriteCSVPlugin : IPlugin
    {
        private readonly IRemotingActivator _activator;
        private readonly IConfigurationManagerService _configurationManager;
        private readonly ICsvWriterService _writer;

        /// <summary>
        /// Parameterless constructor for the host. It wires up the real activator, configuration
        /// and file writer. Tests can pass their own through the other constructor.
        /// </summary>
        public WriteCSVPlugin()
            : this(new RemotingActivator(), new ConfigurationManagerService(), new CsvWriterService())
        {
        }

        #region Declaration
        const string CATEGORY = "QAS.WriteCSV";
        const string DIVIDER = "==========================================================================";
        //Integer constant holding the current action ID the plugin implements.
        private readonly int ACTIONID = ItemSchema.MES_ACTION_WRITE_CSV_RECORD;

        IHost m_host;               //Reference to the host
        SelraNix.ML.MECS.IConfiguration m_config; //Reference to the configuration object

        private string m_sMiddleQueue = "";
        private string m_sProductPath = "";
        #endregion

        #region Constructor
        public WriteCSVPlugin(IRemotingActivator activator, IConfigurationManagerService configurationManager, ICsvWriterService writer)
        {
            this._activator = activator;
            this._configurationManager = configurationManager;
            this._writer = writer;
        }
        #endregion

        #region IPlugin Implementation
        /// <summary>
        /// Called by the dashboard host to initialize the plugin.
        /// Never throw an exception from this function.
        /// </summary>
        /// <param name="Host">The host interface</param>
        /// <returns>Returns true if successful or false otherwise.</returns>
        public bool Init(IHost Host)
        {
            Trace.WriteLine(string.Format("WriteCSVPlugin [PluginId:{0}] initialized.", ACTIONID), CATEGORY);

            m_host = Host;

            //Product path
            m_sProductPath = this.GetAppSetting("ProductPath");
 
            //MiddleQueue
            m_sMiddleQueue = this.GetAppSetting("AntispamMiddleQueuePath");
            // If no middle queue path is configured, it defaults to a MiddleQueue folder under the
            // product path.
            if (string.IsNullOrEmpty(m_sMiddleQueue))
            {
                m_sMiddleQueue = Path.Combine(m_sProductPath, "MiddleQueue");
            }

            //Normalize
            if (!m_sProductPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                m_sProductPath = m_sProductPath + Path.DirectorySeparatorChar;

            if (!m_sMiddleQueue.EndsWith(@"\"))
                m_sMiddleQueue = m_sMiddleQueue + @"\";

            Trace.WriteLine("Product path = <" + m_sProductPath + ">", CATEGORY);
            Trace.WriteLine("MiddleQueue path = <" + m_sMiddleQueue + ">", CATEGORY);


            // ExecuteAction reads rotation settings from m_config on every write, so Init must run
            // before any item is processed.
            m_config = _activator.GetObject<SelraNix.ML.MECS.IConfiguration>();

            //Initialization successful
            return true;
        }

        /// <summary>
        /// Virtual so a subclass can supply settings without the configuration manager. It returns
        /// whatever the indexer gives for a missing key.
        /// </summary>
        protected virtual string GetAppSetting(string key)
        {
            return this._configurationManager.AppSettings[key];
        }

        /// <summary>
        /// Called by the dashboard host to unintialize the plugin before the dashboard module is unloaded.
        /// </summary>
        /// <returns>Returns true if successful or false otherwise</returns>
        /// <remarks>
        /// If your plugin objects require to clean up before the dashboard modules is ready to unload then implement this function. 
        /// Otherwise simply return a true to indicate successful unintialization.
        /// </remarks>
        public bool Uninit()
        {
            Trace.WriteLine("WriteCSVPlugin uninitialized.", CATEGORY);
            return true;
        }

        /// <summary>
        /// Called by the dashboard host to process an item and check for infringed rules.
        /// Note that ProcessItem() will not be called unless the item has an infringed rule object with your plugin registered as 
        /// a rule plugin.
        /// </summary>
        /// <returns>Returns true if the item was processed successfully or false otherwise.</returns>
        /// <remarks>Follow these steps for using the default processing logic:
        /// 1. Loop through the infringed rule objects and search for your own plugin registered as a rule plugin? If not found, exit.
        /// 2. If the item action is marked as being triggered while your action ID is not in the processed list then proceed.
        /// 3. Execute your action for this item.
        /// 4. Add your action ID into the processed action flags
        /// 5. If you are delaying the sending of item until a later time and moving the item to different queues then make sure
        ///    Remove the item from the submission if required.
        /// </remarks>
        public bool ProcessItem(Item item, Hashtable infringedRules, ref PluginFlags flags)
        {
            // Every exception from processing is traced and turned into false. The host never sees
            // an exception from this method.
            try
            {
                //Start the actual plugin algorithm
                this.DoProcessItem(item, out flags);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
                return false;
            }
        }

        /// <summary>
        /// Handles the per-rule action and the global action in that order. Each can write its own
        /// row to its own file. Returns true if either side built its arguments, even when the
        /// write failed.
        /// </summary>
        internal bool DoProcessItem(Item item, out PluginFlags flags)
        {
            flags = PluginFlags.PLUGIN_NONE;
            bool trace_divider = true;          //on by default
            bool executed = false;

            string sMessageID = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID]);

            //Current Action
            int current = Convert.ToInt32(item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION]);
            // The current action value is a bit set, and this plugin acts only when its own bit is
            // set.
            if ((current & this.ACTIONID) == this.ACTIONID)
            {
                Trace.WriteLine(DIVIDER, CATEGORY);
                trace_divider = false;
                Trace.WriteLine(string.Format("------- Message-Id {0} is getting processed for CURRENT action -------", sMessageID), CATEGORY);

                //get all the required parameters for execution
                WriteCSVInfoClass wcsv = this.GetCurrentActionProperties(item);
                //execute the processing algorithm
                if (wcsv != null)
                {
                    // The bit is cleared only after a successful write. A failed write leaves it
                    // set on the item.
                    if (this.ExecuteAction(wcsv))
                    {
                        //Remove action from the CurrentActions
                        Trace.WriteLine("Removing action from the current actions flag...", CATEGORY);
                        // Subtraction clears the bit only because the check above proved it is
                        // set. Without that check, this would corrupt other bits.
                        current = current - this.ACTIONID;
                        item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION] = current;
                    }
                    executed = true;
                }
            }

            // Without a current-action run and without the global trigger flag, the global action
            // is skipped and false is returned.
            bool trigger_global = Convert.ToBoolean(item.Properties[ItemSchema.MES_ACTIONS_PROP_TRIGGER_GLOBAL_ACTION]);
            if (!executed && !trigger_global)
            {
                //Insufficient params are going to exit the remaining part of the code
                return false;
            }

            //Global Actions
            int global = Convert.ToInt32(item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION]);
            if ((global & this.ACTIONID) == this.ACTIONID)
            {
                // The divider is printed once per item, even if both actions run.
                if (trace_divider)
                {
                    Trace.WriteLine(DIVIDER, CATEGORY);
                }

                Trace.WriteLine(string.Format("------- Message-Id {0} is getting processed for GLOBAL action -------", sMessageID), CATEGORY);

                WriteCSVInfoClass wcsv = this.GetGlobalActionProperties(item);
                if (wcsv != null)
                {
                    if (this.ExecuteAction(wcsv))
                    {
                        //Remove action from the GlobalActions
                        Trace.WriteLine("Removing action from the global actions flag...", CATEGORY);
                        // Same rule as for the current action: subtract only because the bit was
                        // checked.
                        global = global - this.ACTIONID;
                        item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION] = global;
                    }
                    executed = true;
                }
            }
            return executed;
        }

        /// <summary>
        /// Returns action's properties retrieved from the MES_ACTIONS_PROP_CURRENT_ACTION item property.
        /// </summary>
        /// <returns></returns>
        private WriteCSVInfoClass GetCurrentActionProperties(Item item)
        {
            // Returns null when the per-rule log file property is missing or blank, or when the
            // row can't be built. The caller then skips the write.
            WriteCSVInfoClass wcsv = new WriteCSVInfoClass();

            //Let's get the source name
            Trace.WriteLine("Obtaining the logfile...", CATEGORY);

            //Check if property is set
            if (item.Properties[ItemSchema.MES_ACTIONS_WRITECSV_PROP_LOG_FILE] == null)
            {
                Trace.WriteLine("ERROR: Unspecified log filename!", CATEGORY);
                return null;
            }

            //Get the property
            wcsv.LogFileName = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_WRITECSV_PROP_LOG_FILE]);

            //Check if it's empty
            if (wcsv.LogFileName.Trim().Length == 0)
            {
                Trace.WriteLine("ERROR: Specified log filename is empty!", CATEGORY);
                return null;
            }

            Trace.WriteLine("Log filename: " + wcsv.LogFileName, CATEGORY);

            wcsv.LogLine = this.BuildArguments(item);
            if (wcsv.LogLine == null)
            {
                return null;
            }

            return wcsv;
        }

        /// <summary>
        /// Returns action's properties retrieved from the MES_ACTIONS_PROP_GLOBAL_ACTION item property.
        /// </summary>
        /// <returns></returns>
        private WriteCSVInfoClass GetGlobalActionProperties(Item item)
        {
            // Same as GetCurrentActionProperties, but reads the log file from the global action
            // property.
            WriteCSVInfoClass wcsv = new WriteCSVInfoClass();

            //Let's get the source name
            Trace.WriteLine("Obtaining the logfile from the global action logfile property...", CATEGORY);

            //Check if property is set
            if (item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_LOG_FILE] == null)
            {
                Trace.WriteLine("ERROR: Unspecified log filename!", CATEGORY);
                return null;
            }

            //Get the property
            wcsv.LogFileName = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_LOG_FILE]);

            //Check if it's empty
            if (wcsv.LogFileName.Trim().Length == 0)
            {
                Trace.WriteLine("ERROR: Specified log filename is empty!", CATEGORY);

                return null;
            }

            Trace.WriteLine("Log filename: " + wcsv.LogFileName, CATEGORY);

            wcsv.LogLine = this.BuildArguments(item);
            if (wcsv.LogLine == null)
            {
                return null;
            }

            return wcsv;
        }

        /// <summary>
        /// Resolves the target path, optionally rotates the file, then appends the row. Returns
        /// false on any exception, and the caller then leaves the action bit set.
        /// </summary>
        private bool ExecuteAction(WriteCSVInfoClass wcsv)
        {
            Trace.WriteLine("----WriteCSV ExecuteAction ----", CATEGORY);
            Trace.WriteLine("m_sProductPath: " + m_sProductPath, CATEGORY);

            // Serializing a critical section to ensure that logging is not
            // going on in parallel and therefore, the the log rotation date/time
            // criteria is met properly.
            lock (this)
            {
                try
                {
                    string sFullPath = wcsv.LogFileName;
                    Trace.WriteLine("FullPath: " + sFullPath, CATEGORY);

                    // A name with no backslash, or one starting with a backslash, counts as a bare
                    // file name and goes under the product Logs folder. Example: "spam.csv"
                    // becomes "<ProductPath>Logs\spam.csv".
                    if (sFullPath.IndexOf("\\") <= 0) //Windows style
                    {
                        //Prepend the product path & log folder
                        sFullPath = Path.Combine(m_sProductPath + "Logs", sFullPath);
                        Trace.WriteLine("FullPath Updated: " + sFullPath, CATEGORY);
                    }

                    //Just make sure that the directory exists, if not, create it
                    string sLogDir = Path.GetDirectoryName(sFullPath);
                    Trace.WriteLine("sLogDir: " + sLogDir, CATEGORY);

                    // Rotation is checked only when the folder already existed. A folder created
                    // just now can't yet hold a file to rotate.
                    if (!Directory.Exists(sLogDir))
                    {
                        Trace.WriteLine("Creating folder: " + sLogDir, CATEGORY);
                        Directory.CreateDirectory(sLogDir);
                    }
                    else
                    {
                        if (m_config.GetIsLogRotationEnabled())
                        {
                            // Rotation works on the resolved full path, not on the configured
                            // name.
                            wcsv.LogFileName = sFullPath;
                            // The result is not checked. If rotation fails, the row is still
                            // appended to the current file.
                            this.CheckLogRotationCriteria(wcsv);
                        }
                    }

                    // If rotation just moved the file away, this write starts a new file. Its
                    // first row then becomes the new creation timestamp.
                    this._writer.Write(sFullPath, wcsv.LogLine);
                    return true;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
                    return false;
                }
            }
        }


        /// <summary>
        /// function to build the arguments required by the configured action.
        /// </summary>
        /// <returns></returns>
        private string BuildArguments(Item item)
        {
            try
            {
                Trace.WriteLine("Building arguments...", CATEGORY);

                string outStr = "";
                string format = "\"{0}\",";

                StringBuilder logStr = new StringBuilder();

                //TimeStamp
                DateTime now = DateTime.Now;
                // The timestamp must stay first and keep this exact format. GetFileCreationTime
                // reads it back from the file's first line with the same pattern.
                logStr.AppendFormat("\"{0:MM/dd/yy HH:mm:ss}\",", now);

                //Action Module name
                if (item.Properties[ItemSchema.MES_ACTIONS_PROP_ACTIONING_MODULE_NAME] != null)
                {
                    outStr = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_ACTIONING_MODULE_NAME]);
                    logStr.AppendFormat(format, EscapeCsvField(outStr));
                }

                //From
                if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER] != null)
                {
                    outStr = "";
                    string one = "";

                    // The sender property is cast to an array of strings. Entries that are blank
                    // or have no '@' are dropped.
                    Array senders = (Array)item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER];
                    foreach (string email in senders)
                    {
                        one = email.Trim();
                        if ((one.Length != 0) && (one.IndexOf('@') > -1))
                        {
                            outStr += one;  //multiple values in this field will break the CSV format
                        }
                    }

                    logStr.AppendFormat(format, EscapeCsvField(outStr));
                }

                //To
                if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST] != null)
                {
                    StringBuilder sbOut = new StringBuilder();
                    string one = "";

                    Array receps = (Array)item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST];
                    int ctr = 0;
                    foreach (string email in receps)
                    {
                        one = email.Trim();
                        if ((one.Length != 0) && (one.IndexOf('@') != -1))
                        {
                            // Recipients are joined with commas inside a single quoted field, so
                            // they stay one CSV column.
                            if (ctr > 0)
                            {
                                sbOut.Append(',');
                            }

                            sbOut.Append(one);
                            ctr++;
                        }
                    }

                    logStr.AppendFormat(format, EscapeCsvField(sbOut.ToString()));
                }

                //Subject
                if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT] != null)
                {
                    outStr = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT]);
                    logStr.AppendFormat(format, EscapeCsvField(outStr));
                }

                //Action string
                if (item.Properties[ItemSchema.MES_ACTIONS_WRITECSV_PROP_ACTION_STRING] != null)
                {
                    outStr = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_WRITECSV_PROP_ACTION_STRING]);
                    logStr.AppendFormat(format, EscapeCsvField(outStr));
                }

                //Remarks
                if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_BLOCK_REPORT] != null)
                {
                    outStr = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_BLOCK_REPORT]);
                    logStr.AppendFormat(format, EscapeCsvField(outStr));
                }

                //SMTP Message-Id
                if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID] != null)
                {
                    outStr = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID]);
                    // The message id is the last field and gets no trailing comma. Every earlier
                    // field ends with one.
                    logStr.AppendFormat(@"""{0}""", EscapeCsvField(outStr));
                }


                Trace.WriteLine("Arguments ready.", CATEGORY);

                return logStr.ToString();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
                return null;
            }
        }


        /// <summary>
        /// checks if log rotation should occur based on criteria and 
        /// performs the log rotation if so.
        /// </summary>
        private bool CheckLogRotationCriteria(WriteCSVInfoClass wcsv)
        {
            try
            {
                if (File.Exists(wcsv.LogFileName))
                {
                    bool isLogRotationOccurring = false;
                    FileInfo fi = new FileInfo(wcsv.LogFileName);

                    DateTime creation = GetFileCreationTime(wcsv.LogFileName);
                    // For daily rotation, the limit is the last millisecond of the day the file
                    // was started.
                    DateTime threshold = new DateTime(creation.Year, creation.Month, creation.Day, 23, 59, 59, 999);

                    // Rotation decides from the creation timestamp in the first row and the
                    // current time or size. It does not use the file system's creation time.
                    LogRotationCriteria criteria = m_config.GetLogRotationCriteria();
                    if (criteria == LogRotationCriteria.Size)
                    {
                        Trace.WriteLine(string.Format("Log Rotation is enabled on file size [{0}Mb].", m_config.GetLogRotationLimit()), CATEGORY);

                        // The limit is in megabytes. Example: 5 gives 5 * 1024 * 1024 = 5242880
                        // bytes. This is int arithmetic, so the limit must stay under 2048.
                        int threshold_size = m_config.GetLogRotationLimit() * 1024 * 1024; //in bytes
                        if (fi.Length >= threshold_size)
                        {
                            Trace.WriteLine(string.Format("Log file size [{0}] exceeds threshold [{1}].", fi.Length, threshold_size), CATEGORY);
                            isLogRotationOccurring = true;
                        }
                    }
                    else if (criteria == LogRotationCriteria.Time)
                    {
                        Trace.WriteLine("Log Rotation is enabled on time period.", CATEGORY);

                        DateTime now = DateTime.Now;
                        // The same limit setting is read here as a period value instead of a size.
                        switch ((LogRotationTimePeriod)m_config.GetLogRotationLimit())
                        {
                            case LogRotationTimePeriod.Daily:
                                Trace.WriteLine(
                                    string.Format("{0} Criteria - Dates[Threshold,Current]: <{1:yyyy-MM-dd|HH:mm:ss.fff},{2:yyyy-MM-dd|HH:mm:ss.fff}>",
                                                    "DAILY", threshold, now),
                                CATEGORY);

                                if (now > threshold)
                                {
                                    Trace.WriteLine("Log file is a day (or more) old.", CATEGORY);
                                    isLogRotationOccurring = true;
                                }
                                break;
                            case LogRotationTimePeriod.Weekly:
                                threshold = EndOfWeek(creation);

                                Trace.WriteLine(
                                    string.Format("{0} Criteria - Dates[Threshold,Current]: <{1:yyyy-MM-dd|HH:mm:ss.fff},{2:yyyy-MM-dd|HH:mm:ss.fff}>",
                                                    "WEEKLY", threshold, now),
                                CATEGORY);

                                if (now > threshold)
                                {
                                    Trace.WriteLine("Log file is a week (or more) old [EndOfWeek-comparison].", CATEGORY);
                                    isLogRotationOccurring = true;
                                }
                                break;
                            case LogRotationTimePeriod.Monthly:
                                // The month is compared before the year. From December to January,
                                // the month test fails and the year test triggers the rotation.
                                if (now.Month > creation.Month)
                                {
                                    Trace.WriteLine(string.Format("[Created month, Now month] {0},{1}", now.Month, creation.Month), CATEGORY);
                                    Trace.WriteLine("Log file is a month (or more) old [Month-comparison].", CATEGORY);
                                    isLogRotationOccurring = true;
                                }
                                else if (now.Year > creation.Year)
                                {
                                    Trace.WriteLine(string.Format("[Created year, Now year] {0},{1}", now.Year, creation.Year), CATEGORY);
                                    Trace.WriteLine("Log file is a month (or more) old [Year-comparison].", CATEGORY);
                                    isLogRotationOccurring = true;
                                }
                                break;
                        }
                    }

                    if (isLogRotationOccurring)
                    {
                        DateTime lastModification = fi.LastWriteTime;
                        // Only the trailing extension is cut; a name without one is kept whole.
                        string backupName = fi.FullName.Substring(0, fi.FullName.Length - fi.Extension.Length);
                        // The backup name is the base name plus the first-row time and the
                        // last-write time. Example: a.csv becomes
                        // a_yyyyMMdd-HHmm_yyyyMMdd-HHmm.csv. A second rotation within the same
                        // minutes would try to reuse a name.
                        backupName = string.Format("{0}_{1:yyyyMMdd-HHmm}_{2:yyyyMMdd-HHmm}{3}",
                            backupName, creation, lastModification, fi.Extension);

                        Trace.WriteLine("Backing up logfile to " + backupName, CATEGORY);
                        // Moving the file, rather than copying it, leaves no file at the path, so
                        // the next write starts a fresh log.
                        File.Move(wcsv.LogFileName, backupName);

                        Trace.WriteLine("Logfile backup done successfully.", CATEGORY);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: [CheckLogRotationCriteria] " + ex.Message, CATEGORY);

                return false;
            }
        }

        // Doubles embedded quotes and flattens line breaks so the value stays within one quoted CSV field.
        private static string EscapeCsvField(string value)
        {
            if (value == null)
            {
                return "";
            }

            return value.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Reads the first row's timestamp as the log's start time. On any failure, such as an
        /// empty file, a null first line or another format, it returns the current time, and then
        /// time-based rotation does not fire.
        /// </summary>
        private DateTime GetFileCreationTime(string sLogFileName)
        {
            try
            {
                //Get the file's creation date time from the first record.
                string line = "";
                
                using(StreamReader sr = new StreamReader(sLogFileName))
                {
                    line = sr.ReadLine();
                }

                //Extract the dat value
                string[] s = line.Split(",".ToCharArray(), 2);
                // Strips the surrounding quotes written by BuildArguments.
                s[0] = s[0].Substring(1, s[0].Length - 2);
                Trace.WriteLine("Date to parse: " + s[0], CATEGORY);

                string dateformat = "MM/dd/yy HH:mm:ss";
                // The format uses "/" and ":", which are culture-dependent separators. Parsing
                // uses the current culture, like the writer, so both sides must run under the same
                // culture.
                DateTime dt = DateTime.ParseExact(s[0], dateformat, System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat);

                return dt;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR [GetFileCreationTime()]: " + ex.Message, CATEGORY);

                DateTime now = DateTime.Now;
                Trace.WriteLine("WARNING: Returning creation date as " + now, CATEGORY);

                return now;
            }
        }


        // Returns the first day of the week that the specified
        // date is in. 
        private DateTime StartOfWeek(DateTime dt)
        {
            System.Globalization.CultureInfo ci = Thread.CurrentThread.CurrentCulture;
            DayOfWeek fdow = ci.DateTimeFormat.FirstDayOfWeek;
            // Example: with Monday as the first day, a Sunday gives 0 - 1 = -1, which becomes 6,
            // so the week starts six days earlier.
            int offset = dt.DayOfWeek - fdow;
            if (offset < 0)
            {
                offset += 7;
            }

            DateTime SOW = dt.AddDays(-1 * offset).Date;
            return SOW;
        }

        // Returns the last day of the week that the specified
        // date is in.
        private DateTime EndOfWeek(DateTime dt)
        {
            DateTime SOW = StartOfWeek(dt);
            DateTime EOW = SOW.AddDays(6);

            // The week runs until its last millisecond, so a file rotates only after that week's
            // first day per the current culture has passed.
            return new DateTime(EOW.Year, EOW.Month, EOW.Day, 23, 59, 59, 999); //until end of day
        }
        #endregion
    }
}
