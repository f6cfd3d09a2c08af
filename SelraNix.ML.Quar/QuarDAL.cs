/*
 * Stores quarantined items in an ESE database through the ESE_Engine wrapper, using six tables:
 * item properties with raw data, owner rows that link items to user ids, users that map e-mail
 * addresses to ids, server names, a single-row clock and a single-row schema number. QuarInit must
 * run first on each object. It sets up the process-wide engine instance once, begins this object's
 * session, and either creates the database and tables or upgrades an older schema. It then caches
 * table and column ids in the q* fields that every other method reads. Inserts and deletes each
 * run in short transactions that roll back on failure, and ExecCommand combines these calls for
 * counting, deleting and releasing items. QuarUnInit closes one object's tables, database and
 * session, while PrepareShutDown and ShutDown stop and terminate the shared instance.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.CompilerServices;
using ESE;
using System.Diagnostics;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace SelraNix.ML.Quar
{
	/// <summary>
	/// Database access class. This class will handle all the DAL routines
	/// </summary>
	internal class QuarDAL : IQuar
	{
        /// <summary>
        /// Engine instance handle shared by every QuarDAL in the process. -1 means no instance has
        /// been set up. QuarInit fills it under _obj, and ShutDown sets it back to -1 after
        /// terminating. It stays 0 on the isWin2000 path, because JetCreateInstance is skipped
        /// there.
        /// </summary>
        static int instance = -1;

        /// <summary>
        /// Page size in bytes handed to JET_paramDatabasePageSize. The cache size below is counted
        /// in these pages, so the two values must change together.
        /// </summary>
        private const int _PageSize = 8192;
        /// <summary>
        /// Default cache of 256 MB expressed in pages: 268435456 / 8192 = 32768. The constructor
        /// replaces it only when QuarESECacheSize holds a usable value.
        /// </summary>
        private readonly int _CacheSize = 256 * 1024 * 1024 / _PageSize;

		/// <summary>
		/// Session handle of this object, begun in QuarInit and reset to 0 by QuarUnInit. Every JET
		/// call in this class runs in it, so all calls made through one object share one session
		/// and its transaction state.
		/// </summary>
		internal int sessid;
		/// <summary>
		/// Database handle from JetCreateDatabase or JetOpenDatabase, used to create tables and to
		/// look up column ids by table name. QuarUnInit closes it and sets it to 0.
		/// </summary>
		private int pdbid;
        /// <summary>
        /// Set to true by QuarUnInit. Nothing in this class reads it or sets it back to false.
        /// </summary>
        public volatile bool inUse = false; 

        /// <summary>
        /// Per-object lock guarding allServerNames and the server-name insert at the end of
        /// AddQuarItemProps.
        /// </summary>
        private object serverLock = new object();
        /// <summary>
        /// Upper-case server names known to this object. QuarInit loads them from the servernames
        /// table on the first init, and AddQuarItemProps extends the list after each insert or
        /// database hit, so names already known skip the database lookup.
        /// </summary>
        List<string> allServerNames;

        /// <summary>
        /// Process-wide lock around the body of QuarInit, so only one object at a time sets up the
        /// shared instance and creates or upgrades the database file.
        /// </summary>
        private static object _obj = new object();
        /// <summary>
        /// Process-wide lock in AddQuarItem that makes the check-then-create of a user row run on
        /// one thread at a time.
        /// </summary>
        private static object _objAddUserLock = new object();
        /// <summary>
        /// Trace category used by debug, warning and error.
        /// </summary>
        private static string _cat = "Quar";

        /// <summary>
        /// Table and column ids for each table. OpenTables treats a tb_ID of 0 as not loaded and
        /// fetches the ids by name. QuarUnInit closes any open table and resets its tb_ID to 0.
        /// </summary>
        internal QuarServerNames qServerNames = new QuarServerNames();
        internal QuarItemPropsInfo qItemProps = new QuarItemPropsInfo();
        internal QuarItemOwnersInfo qItemOwners = new QuarItemOwnersInfo();
        private QuarClockInfo qClock = new QuarClockInfo();
        private QuarUserPropsInfo qUsers = new QuarUserPropsInfo();
        private QuarSchema qSchema = new QuarSchema();
        /// <summary>
        /// Address-to-user-id cache shared by all objects. GetUserId fills it only on a database
        /// hit, under a lock on the dictionary itself. Keys are the exact strings passed in, so a
        /// differently cased address would be a separate entry.
        /// </summary>
        private static Dictionary<string, string> resolveUserID = new Dictionary<string,string>();

        /// <summary>
        /// Initialize Quar DB		
        /// </summary>
        public QuarDAL()
        {
            // Optional cache size in megabytes from the application config. A missing, empty or
            // unparsable value, or one below 50, keeps the 256 MB default.
            string strCache = ConfigurationManager.AppSettings["QuarESECacheSize"];
            if (!string.IsNullOrEmpty(strCache))
            {
                int cacheSize = 0;
                if (int.TryParse(strCache, out cacheSize) && cacheSize >= 50)
                {
                    // Converts megabytes to pages. For example, 100 gives 100 * 1024 * 1024 / 8192
                    // = 12800 pages. The product is taken in long, as 2048 MB or more overflows an
                    // int.
                    _CacheSize = (int)(((long)cacheSize * 1024 * 1024) / _PageSize);
                }
            }         
        }

		/// <summary>
		/// Initialize Quar
		/// </summary>
        public void QuarInit()
		{
            // Set when the OS minor version is 0 and the major version is not 6; for example 5.0
            // sets it and 6.0 does not. It decides whether a separate instance is created, whether
            // tuple indexes are built on creation, and which schema number is written for a new
            // database.
            bool isWin2000 = false;
            OperatingSystem osInfo = System.Environment.OSVersion;

            if ((osInfo.Version.Minor == 0) && (osInfo.Version.Major != 6))
            {
                isWin2000 = true;
            }

            // The Logs folder sits beside the database file. The temp, log and system path
            // parameters below all point at it.
            string databaseFile = Config.GetDBPath();
		    string logFilesPath = Path.Combine(Path.GetDirectoryName(databaseFile), "Logs");

            //for now dont allow multiple process to init quar
            //not sure i would get apart well

            lock (_obj)
            {
                // Created inside the lock, before any parameter points the engine at it.
                if(!Directory.Exists(logFilesPath))
                {
                    Directory.CreateDirectory(logFilesPath);
                }

		        int result;
		        
                debug("QuarInit...");

                result = 0;

                // Only the first object to init, or the first one after ShutDown, sets up the
                // engine. Later objects skip straight to beginning their own session on the shared
                // instance.
                if (instance == -1)
                {
                    // Page size and cache size are set here, before JetCreateInstance is called
                    // and while instance still holds -1.
                    result = ESE_Engine.JetSetSystemParameter(ref instance, 0, ESE_Engine.SystemParams.JET_paramDatabasePageSize, _PageSize, null);
                    if (result != 0) throw new JetException("Set PageSize Param", result);

                    result = ESE_Engine.JetSetSystemParameter(ref instance, 0, ESE_Engine.SystemParams.JET_paramCacheSizeMax, _CacheSize, null);
                    if (result != 0) throw new JetException("Set CacheSizeMax Param", result);

                    // Reset to 0 so JetCreateInstance can write the new handle into it. On the
                    // isWin2000 path it stays 0, and every later call uses that value.
                    instance = 0;

                    if (!isWin2000)
                    {
                        result = ESE_Engine.JetCreateInstance(ref instance, "MEQUARESE");
                        if (result != 0) throw new JetException("Failed to CreateInstance", result);
                    }

                    result = ESE_Engine.JetSetSystemParameter(ref instance, 0, ESE_Engine.SystemParams.JET_paramTempPath, 0, logFilesPath);
                    if (result != 0) throw new JetException("Set Temp Path Param", result);
                    result = ESE_Engine.JetSetSystemParameter(ref instance, 0, ESE_Engine.SystemParams.JET_paramLogFilePath, 0, logFilesPath);
                    if (result != 0) throw new JetException("Set Logs Path Param", result);
                    result = ESE_Engine.JetSetSystemParameter(ref instance, 0, ESE_Engine.SystemParams.JET_paramSystemPath, 0, logFilesPath);
                    if (result != 0) throw new JetException("Set System Path Param", result);
                    // Turns circular logging on; Convert.ToInt32(true) passes 1.
                    result = ESE_Engine.JetSetSystemParameter(ref instance, 0, ESE_Engine.SystemParams.JET_paramCircularLog, Convert.ToInt32(true), null);
                    if (result != 0) throw new JetException("Set CircularLog Param", result);
                    result = ESE_Engine.JetSetSystemParameter(ref instance, 0, ESE_Engine.SystemParams.JET_paramMaxVerPages, 4096, null);
                    if (result != 0) throw new JetException("Set MaxVerPages Param", result);
                    result = ESE_Engine.JetSetSystemParameter(ref instance, 0, ESE_Engine.SystemParams.JET_paramDbExtensionSize, 1024, null);
                    if (result != 0) throw new JetException("Set DBExtensionSize Param", result);

                    // JetInit must come after every instance parameter above. Any failure from
                    // here on throws while instance is no longer -1, so a later QuarInit goes
                    // straight to JetBeginSession.
                    result = ESE_Engine.JetInit(ref instance);
                    if (result != 0) throw new JetException("Failed to Init", result);

                    debug("Created Instance");
                }

                // Each object gets its own session on the shared instance, and sessid is used by
                // every later call.
                result = ESE_Engine.JetBeginSession(instance, ref sessid, null, null);
                if (result != 0) throw new JetException("Failed to Begin Session", result);

                // First run: with no database file present, the file is created with every table
                // and index, then closed and reopened.
                if (!File.Exists(databaseFile))
                {
                    debug("Creating Database: " + databaseFile);
                    
                    // Both flags keep their zero values unless JetCreateDatabase succeeds.
                    JET_GRBIT indexTuplesGRBit = 0;
                    int createDBGRBit = 0;

                    try
                    {
                        result = ESE_Engine.JetCreateDatabase(sessid, databaseFile, null, out pdbid, JET_GRBIT.None);
                        if (result != 0) throw new JetException("Failed to Create DB", result);

                        // After a successful create, the subject, recipient and sender indexes use
                        // the tuple flag, and 33 reaches CreateSchemaVersion as the stored schema
                        // number. UpgradeDatabase also stops after writing 33, so a new file and
                        // an upgraded one end at the same number.
                        indexTuplesGRBit = JET_GRBIT.IndexTuples;
                        createDBGRBit = 33;

                        // On the isWin2000 path, tuple indexing is dropped and 2 is written as the
                        // schema number instead.
                        if(isWin2000)
                        {
                            warning("Windows 2000 - No Tuples");
                            indexTuplesGRBit = JET_GRBIT.None;
                            createDBGRBit = 2;
                        }

                        debug("Creating Database...OK");
					    
                        // Builds all six tables and their indexes inside a transaction of its own.
                        CreateTablesIndexes(createDBGRBit, (int)indexTuplesGRBit);

					    result = ESE_Engine.JetCommitTransaction(sessid, JET_GRBIT.WaitLastLevel0Commit);
					    if (result != 0) throw new JetException("Failed to Commit", result);
					    // Ending everything right after creation resets every q* tb_ID to 0, so
					    // OpenTables below reloads all ids through the reopened database. The
					    // instance itself stays up.
					    QuarUnInit();

                        System.Threading.Thread.Sleep(200);
                    }
                    catch (JetException)
                    {
                        // On a JET failure the tables, database and session are released before
                        // the exception goes up, so no half-open session is left on this object.
                        QuarUnInit();
                        throw; // rethrow
                    }

                    // A new session replaces the one QuarUnInit ended. ConnectDB then attaches and
                    // opens the newly created file in it.
                    result = ESE_Engine.JetBeginSession(instance, ref sessid, null, null);
                    if (result != 0) throw new JetException("Failed to Begin Session", result);

                    debug("Connecting DB...");
                    ConnectDB(databaseFile);
                    debug("Connecting DB...ok");
                    OpenTables();
                }
                else
                {
                    // Existing file: attach and open it, then upgrade it when the stored schema
                    // number is 32 or lower.
                    debug("Connecting DB...");
                    ConnectDB(databaseFile);
                    debug("Connecting DB...ok");

                    try
                    {
                        int currentVer = GetSchemaVersion();
												
                        // Example: a stored 33 skips this block. A stored 31 goes through
                        // UpgradeDatabase, which writes 32 and then 33 before returning.
                        if (currentVer <= 32)
                        {                            
                            debug("Upgrading needed - " + currentVer);
                            UpgradeDatabase(currentVer, (int)JET_GRBIT.IndexTuples);
                            // As after creation, the session is ended and restarted so the tables
                            // are reopened with ids read after the schema change.
                            QuarUnInit();

                            System.Threading.Thread.Sleep(200);

                            result = ESE_Engine.JetBeginSession(instance, ref sessid, null, null);
							if (result != 0) throw new JetException("Failed to Begin Session", result);

							debug("Connecting DB...");
							ConnectDB(databaseFile);
							debug("Connecting DB...ok");

                            debug("Upgraded successfully");
                        }
                    }
                    catch (JetException exj)
                    {
                        debug("Error: upgrading - " + exj);
                        QuarUnInit();
                        throw;
                    }

                    // Runs for both upgraded and current databases, and loads only the tables
                    // whose tb_ID is still 0.
                    debug("Open tables after upgrade...");
                    OpenTables();
                    debug("Open tables after upgrade...ok");
                }

                // Server names are read once per object. A second QuarInit on the same object
                // keeps the list it already holds.
                if (allServerNames == null)
                {
                    allServerNames = GetAllServernames();
                }
                
            }
        
            debug("QuarInit...OK");

		}		

        /// <summary>
        /// Creates every table and then the indexes in one transaction on sessid. The first
        /// argument is the number CreateSchemaVersion stores, and the second is the grbit given to
        /// the subject, recipient and sender indexes. Index keys use ESE's double-null-terminated
        /// key strings, where + means ascending and - descending. Any exception rolls back and
        /// rethrows; if the rollback itself fails, a JetException wrapping the first exception is
        /// thrown instead.
        /// </summary>
        private void CreateTablesIndexes(int schemaVersion, int indexTuplesGRBit)
        {
            try
            {
                int result = ESE_Engine.JetBeginTransaction(sessid);
                if (result != 0) throw new JetException("Failed to Begin Transaction", result);

                // The returned infos replace the q* fields, so these tables stay open under the
                // new ids for later calls.
                qItemProps = CreateItemProps();
                qItemOwners = CreateItemOwners();
                qClock = CreateClock();
                qUsers = CreateUsersProps();
                qServerNames = CreateServerNames();
                CreateSchemaVersion(schemaVersion);

                debug("Tables Created");

                // Create Indexes

                ESE_Engine.CreateIndex(sessid, qItemProps.tb_ID, "+itemid\0\0", "idx_itemid", 0);
                // itemidshort is the only descending index, matching what IndexType reports for
                // it.
                ESE_Engine.CreateIndex(sessid, qItemProps.tb_ID, "-itemidshort\0\0", "idx_itemidshort", 0);
                ESE_Engine.CreateIndex(sessid, qItemProps.tb_ID, "+itemdtrec\0\0", "idx_itemdtrec", 0);
                ESE_Engine.CreateIndex(sessid, qItemProps.tb_ID, "+itemmodule\0\0", "idx_itemmodule", 0);
                ESE_Engine.CreateIndex(sessid, qItemProps.tb_ID, "+itemage\0\0", "idx_itemage", 0);
                ESE_Engine.CreateIndex(sessid, qItemProps.tb_ID, "+itemservername\0\0", "idx_itemservername", 0);
                // Only these three text indexes take the tuple grbit; all the others pass 0.
                ESE_Engine.CreateIndex(sessid, qItemProps.tb_ID, "+itemsubject\0\0", "idx_itemsubject", indexTuplesGRBit);
                ESE_Engine.CreateIndex(sessid, qItemProps.tb_ID, "+itemrecipients\0\0", "idx_itemrecipients", indexTuplesGRBit);
                ESE_Engine.CreateIndex(sessid, qItemProps.tb_ID, "+itemsender\0\0", "idx_itemsender", indexTuplesGRBit);

                debug("ItemProps Indexes Created");

                ESE_Engine.CreateIndex(sessid, qUsers.tb_ID, "+useremail\0\0", "idx_useremail", 0);
                ESE_Engine.CreateIndex(sessid, qUsers.tb_ID, "+userid\0\0", "idx_userid", 0);

                debug("UserProps Indexes Created");

                ESE_Engine.CreateIndex(sessid, qItemOwners.tb_ID, "+itemid\0\0", "idx_itemid", 0);
                ESE_Engine.CreateIndex(sessid, qItemOwners.tb_ID, "+itemuser\0\0", "idx_itemuser", 0);
                // Two-column key of itemid then itemuser. DeleteQuarItemOwner uses it to find the
                // one owner row of one item.
                ESE_Engine.CreateIndex(sessid, qItemOwners.tb_ID, "+itemid\0itemuser\0\0", "idx_itemiditemuser", 0);

                debug("ItemOwners Indexes Created");

                ESE_Engine.CreateIndex(sessid, qServerNames.tb_ID, "+servername\0\0", "idx_servername", 0);

                // LazyFlush commits without waiting for the log to be flushed.
                result = ESE_Engine.JetCommitTransaction(sessid, JET_GRBIT.LazyFlush);
                if (result != 0) throw new JetException("Failed to Commit", result);
            }
            catch (Exception ex)
            {
                // Rollback runs for any exception, including failures raised inside CreateIndex
                // and AddColumn, which return no code here.
                int result = ESE_Engine.JetRollback(sessid, JET_GRBIT.None);
                if (result != 0) throw new JetException("Failed to Rollback", result, ex);
                throw; // rethrow
            }
        }

        /// <summary>
        /// Moves the schema forward one step per call. It applies the change for currentVersion
        /// when that number matches one of three QuarSchemaVersion values, writes currentVersion +
        /// 1 into quarschema, and calls itself while currentVersion is below 32. Example starting
        /// from 31: writes 32, recurses with 32, writes 33 and stops. A version with no matching
        /// branch only gets its number raised. Errors are logged and rethrown to QuarInit.
        /// </summary>
        private void UpgradeDatabase(int currentVersion, int indexTuplesGRBit)
        {
            try
            {
                int newVer = currentVersion + 1;
                int maxVer = 32;
                int result = 0;

                if (currentVersion == (int)QuarSchemaVersion.Win2003)
                {
                    debug("Deleting existing sender index...");
                    // Table ids may still be 0 before OpenTables has run, so the itemprops ids are
                    // fetched here first.
                    if (qItemProps.tb_ID == 0)
                    {
                        qItemProps = GetQuarItemPropsTableInfo();
                    }

                    // JET_errIndexNotFound is logged as expected. Every other code, success or
                    // not, takes the deletion log path and the upgrade goes on.
                    int errorCode = ESE_Engine.DeleteIndex(sessid, qItemProps.tb_ID, "idx_itemsender");
                    if (errorCode == (int)ESE.Win32Error.JET_errIndexNotFound)
                    {
                        debug("Index did not exist...ok");
                    }
                    else
                    {
                        debug("Deleting existing sender index...ok");
                    }

                    debug("Deleting existing recipient index...");
                    errorCode = ESE_Engine.DeleteIndex(sessid, qItemProps.tb_ID, "idx_itemrecipients");
                    if (errorCode == (int)ESE.Win32Error.JET_errIndexNotFound)
                    {
                        debug("Index did not exist...ok");
                    }
                    else
                    {
                        debug("Deleting existing recipient index...ok");
                    }

                    debug("Creating sender index...");
                    // Both indexes are rebuilt with the grbit QuarInit passes, which is the tuple
                    // flag.
                    ESE_Engine.CreateIndex(sessid, qItemProps.tb_ID, "+itemsender\0\0", "idx_itemsender", indexTuplesGRBit);
                    debug("Creating sender index...ok");

                    debug("Creating recipients index...");
                    ESE_Engine.CreateIndex(sessid, qItemProps.tb_ID, "+itemrecipients\0\0", "idx_itemrecipients", indexTuplesGRBit);
                    debug("Creating recipients index...");

                    debug("Indexes Created ok");
                }
                else if (currentVersion == (int)QuarSchemaVersion.Win2008R1GA)
                {
                    // For this version the itemservername column and its index are added to
                    // itemprops. GetQuarItemPropsTableInfo reads that column only when it exists,
                    // so files that lack it still load.
                    if (qItemProps.tb_ID == 0)
                    {
                        qItemProps = GetQuarItemPropsTableInfo();
                    }

                    // Add servername column
                    ESE_Engine.AddColumn(sessid, qItemProps.tb_ID, JET_coltyp.LongText, "itemservername", 1000, false, true);

                    // Create Index
                    ESE_Engine.CreateIndex(sessid, qItemProps.tb_ID, "+itemservername\0\0", "idx_itemservername", 0);
                }
                else if (currentVersion == (int)QuarSchemaVersion.Win2008R2Alpha)
                {
                    // Create new ServerNames Table
                    qServerNames.tb_ID = 0;
                    // The new table's handle is kept only in this local variable, and
                    // qServerNames.tb_ID was zeroed above, so OpenTables later looks the table up
                    // by name.
                    int newTableID = 0;
                    result = ESE_Engine.JetCreateTable(sessid, pdbid, "servernames", 2, 0, out newTableID);

                    if (result != 0) throw new JetException("Failed to Create Table", result);

                    // Create ServerNames Table Columns
                    qServerNames.pCol_servername = ESE_Engine.AddColumn(sessid, newTableID, JET_coltyp.LongText, "servername", 1000, false, true);

                    // Create Index
                    ESE_Engine.CreateIndex(sessid, newTableID, "+servername\0\0", "idx_servername", 0);
                    debug("CreateServerNames..OK");
                }

                debug("Preparing schema number update...");
                // The stored number is replaced in place rather than added as a new row, so
                // quarschema keeps one row for GetSchemaVersion's MoveFirst to read.
                qSchema = GetQuarSchemaTableInfo();
				result = ESE_Engine.JetPrepareUpdate(sessid, qSchema.tb_ID, ESE_Engine.JET_prep.Replace);
                if (result != 0) throw new JetException("Failed to Prepare Update", result);

                ESE_Engine.SetColumnLong(sessid, qSchema.tb_ID, qSchema.pCol_schema, newVer);
                result = ESE_Engine.JetUpdate(sessid, qSchema.tb_ID, IntPtr.Zero, 0, IntPtr.Zero);
                if (result != 0) throw new JetException("Failed to Update", result);

                debug(string.Format("Preparing schema number update...ok - {0}",newVer));

                // The number of calls is 32 minus the starting version plus one; a start of 32
                // writes 33 once and stops.
                if (currentVersion < maxVer)
                {
                    currentVersion = newVer;
                    UpgradeDatabase(currentVersion, indexTuplesGRBit);
                }
            }
            catch (Exception ex)
            {
                error(string.Format("Upgrade DB - {0}",ex));
                throw; // rethrow
            }
        }

        /// <summary>
        /// Attaches the file to the instance, accepting JET_wrnDatabaseAttached when it is already
        /// attached, then opens it in this session to set pdbid.
        /// </summary>
        private void ConnectDB(string databaseFile)
        {           
            int result = ESE_Engine.JetAttachDatabase(sessid, databaseFile, ATTACH_DATABASE.None);

            if (result != (int)Win32Error.JET_wrnDatabaseAttached && result != 0)
            {
                throw new JetException("Failed to Attach DB", result);
            }

            result = ESE_Engine.JetOpenDatabase(sessid, databaseFile, null, out pdbid, ATTACH_DATABASE.None);
            if (result != 0) throw new JetException("Failed to Open DB", result);

            // The schema version is read here only for the log.
            int ver = GetSchemaVersion();
            debug("Schema Version " + ver);
        }

        /// <summary>
        /// Loads ids only for tables still at tb_ID 0. It can therefore run after creation, after
        /// an upgrade or after QuarUnInit without reopening tables that are already open.
        /// </summary>
        private void OpenTables()
        {
            debug("Get Table Properties");

            if (qItemProps.tb_ID == 0)
                qItemProps = GetQuarItemPropsTableInfo();

            if (qItemOwners.tb_ID == 0)
                qItemOwners = GetQuarItemOwnersTableInfo();

            if (qClock.tb_ID == 0)
                qClock = GetQuarClockTableInfo();

            if (qUsers.tb_ID == 0)
                qUsers = GetQuarUserPropsTableInfo();

            if (qSchema.tb_ID == 0)
                qSchema = GetQuarSchemaTableInfo();

            // Unlike the other loaders, a failure here is logged and returns a freshly constructed
            // info, so a database without the servernames table still opens.
            if (qServerNames.tb_ID == 0)
                qServerNames = GetQuarServernameTableInfo();
        }

        /// <summary>
        /// Returns the type of the index - asc(1) or desc(-1). All strings use asc here (+1)
        /// </summary>
        /// <param name="indexName">Index name</param>
        /// <returns>1 - Acending; -1 - Descending</returns>
        internal static int IndexType(string indexName)
        {
            // Covers the itemprops and itemowners index columns. itemidshort is descending, as
            // created with "-itemidshort", and all the others are ascending. Any other name,
            // itemservername included, throws.
            switch (indexName)
            {
                case "itemid":
                    return 1; //asc
                case "itemidshort":
                    return -1; //des                
                case "itemdtrec":
                    return 1; // asc
                case "itemuser":
                    return 1; // asc
                case "itemmodule":
                    return 1; // asc
                case "itemage":
                    return 1; // asc
                case "itemsubject":
                    return 1; // asc
                case "itemsender":
                    return 1; // asc
                case "itemrecipients":
                    return 1; // asc
                default:
                    // throw an exception
                    throw new Exception("Unknown Index Name");
            }
        }

        /// <summary>
        /// Returns the column ID of a field based on the itempropsinfo object.
        /// </summary>
        /// <param name="fieldname">Name of field in QuarItemProps and QuarItemPropsInfo e.g. itemid</param>
        /// <param name="itempropsinfo">QuarItemPropsInfo object</param>
        /// <returns>Column ID</returns>
        internal static int GetColumnIDForFieldName(string fieldname, QuarItemPropsInfo itempropsinfo)
        {
            // Names not listed here, such as itemuser and itemservername, give -1.
            switch (fieldname)
            {
                case "itemid":
                    return itempropsinfo.pCol_itemID;
                case "itemidshort":
                    return itempropsinfo.pCol_itemIdShort;
                case "itemsender":
                    return itempropsinfo.pCol_itemSender;
                case "itemrecipients":
                    return itempropsinfo.pCol_itemRecipients;
                case "itemsubject":
                    return itempropsinfo.pCol_itemSubject;
                case "itemmsgid":
                    return itempropsinfo.pCol_itemMsgID;
                case "itemdtsent":
                    return itempropsinfo.pCol_itemDTSent;
                case "itemdtrec":
                    return itempropsinfo.pCol_itemDTReceived;
                case "itemmodule":
                    return itempropsinfo.pCol_itemModule;
                case "itemthreatr":
                    return itempropsinfo.pCol_itemThreatReport;
                case "itemage":
                    return itempropsinfo.pCol_itemAge;
                case "itemdata":
                    return itempropsinfo.pCol_itemData;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Returns the column type of a field.
        /// </summary>
        /// <param name="fieldname">e.g. itemid</param>
        /// <returns>column type value</returns>
        internal static int GetDataTypeForFieldName(string fieldname)
        {
            // Fixed-size and binary fields return JET_coltyp values cast to int. The long text
            // fields itemsender, itemrecipients, itemsubject, itemthreatr and itemservername
            // return the literal 210, and unknown names return -1.
            switch (fieldname)
            {
                case "itemid":
                    return (int)ESE.JET_coltyp.Text;
                case "itemidshort":
                    return (int)ESE.JET_coltyp.Long;
                case "itemsender":
                    return 210;
                case "itemrecipients":
                    return 210;
                case "itemsubject":
                    return 210;
                case "itemmsgid":
                    return (int)ESE.JET_coltyp.Text;
                case "itemdtsent":
                    return (int)ESE.JET_coltyp.DateTime;
                case "itemdtrec":
                    return (int)ESE.JET_coltyp.DateTime;
                case "itemmodule":
                    return (int)ESE.JET_coltyp.Long;
                case "itemuser":
                    return (int)ESE.JET_coltyp.Text;
                case "itemthreatr":
                    return 210;
                case "itemage":
                    return (int)ESE.JET_coltyp.Long;
                case "itemdata":
                    return (int)ESE.JET_coltyp.LongBinary;
                case "itemservername":
                    return 210;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Uninitialize Quar - Will close all the handles and free up resources
        /// </summary>
		public void QuarUnInit()
		{
            // Closes each open table in this session, then the database, then ends the session.
            // Tables whose tb_ID is 0 are skipped. A failed close throws and leaves the later
            // handles open. The shared instance is left running; PrepareShutDown and ShutDown deal
            // with it.
            int result;
            inUse = true;

            debug("Quar UnInit");

            // Each table id is zeroed after closing, so OpenTables and a later QuarUnInit treat
            // that table as closed.
            if (qClock.tb_ID > 0)
            {
                result = ESE_Engine.JetCloseTable(sessid, qClock.tb_ID);
                if (result != 0) throw new JetException("Failed to Close Clock Table", result);
                qClock.tb_ID = 0;
            }


            if (qUsers.tb_ID > 0)
            {
                result = ESE_Engine.JetCloseTable(sessid, qUsers.tb_ID);
                if (result != 0) throw new JetException("Failed to Close Users Table", result);
                qUsers.tb_ID = 0;
            }

            if (qItemOwners.tb_ID > 0)
            {
                result = ESE_Engine.JetCloseTable(sessid, qItemOwners.tb_ID);
                if (result != 0) throw new JetException("Failed to Close Owners Table", result);
                qItemOwners.tb_ID = 0;
            }

            if (qItemProps.tb_ID > 0)
            {
                result = ESE_Engine.JetCloseTable(sessid, qItemProps.tb_ID);
                if (result != 0) throw new JetException("Failed to Close ItemProps Table", result);
                qItemProps.tb_ID = 0;
            }

            if (qServerNames.tb_ID > 0)
            {
                result = ESE_Engine.JetCloseTable(sessid, qServerNames.tb_ID);
                if (result != 0) throw new JetException("Failed to Close ServerNames Table", result);
                qServerNames.tb_ID = 0;
            }

            // The database is closed only after every table on it has been closed.
            result = ESE_Engine.JetCloseDatabase(sessid, pdbid, JET_GRBIT.None);
            if (result != 0) throw new JetException("Failed to Close DB", result);
            pdbid = 0;

            // One retry after 500 ms before the JetEndSession error is thrown. sessid is reset
            // only once the session has ended.
            result = ESE_Engine.JetEndSession(sessid, JET_GRBIT.None);
            if (result != 0) 
            {
				debug("Failed to JetEndSession...trying again");
				System.Threading.Thread.Sleep(500);

                result = ESE_Engine.JetEndSession(sessid, JET_GRBIT.None);
                if (result != 0) 
                    throw new JetException("Failed to End Session", result);
            }
            sessid = 0;			
            debug("Quar UnInit...OK");
		}

        /// <summary>
        /// Calls the stop call matching the version check used in QuarInit: the global
        /// JetStopService on the isWin2000 path, otherwise JetStopServiceInstance on the shared
        /// instance. Does nothing while instance is 0 or -1.
        /// </summary>
        public static void PrepareShutDown()
        {
            if (instance > 0)
            {
                int result;

                OperatingSystem osInfo = System.Environment.OSVersion;

                if ((osInfo.Version.Minor == 0) && (osInfo.Version.Major != 6))
                {
                    result = ESE_Engine.JetStopService();
                    if (result != 0) throw new JetException("Failed to StopService", result);
                }
                else
                {
                    result = ESE_Engine.JetStopServiceInstance(instance);
                    if (result != 0) throw new JetException("Failed to StopService", result);
                }

                debug("Quar StopService...OK");
            }
        }
        
        /// <summary>
        /// Terminates the shared instance and sets it back to -1, so the next QuarInit sets the
        /// engine up again. It ends no sessions itself. Does nothing while instance is 0 or -1.
        /// </summary>
        public static void ShutDown()
        {
            if (instance > 0)
            {               
                int result;

                result = ESE_Engine.JetTerm2(instance, JET_GRBIT.None);
                if (result != 0) throw new JetException("Failed to Term", result);
                instance = -1;
                debug("Quar ShutDown...OK");
            }
        }
		
        /// <summary>
        /// Creates itemprops with its thirteen columns and returns their ids, leaving the table
        /// open. Called only from CreateTablesIndexes, inside its transaction. Some column sizes
        /// exceed the TrimStr limits in AddQuarItemProps, for example 4000 for itemsender against a
        /// 2000-character trim.
        /// </summary>
        private QuarItemPropsInfo CreateItemProps()
        {
            debug("CreateItemProps");
            QuarItemPropsInfo qi = new QuarItemPropsInfo();
            qi.tb_ID = 0;

            int result = ESE_Engine.JetCreateTable(sessid, pdbid, "itemprops", 2, 0, out qi.tb_ID);
            if (result != 0) throw new JetException("Failed to Create Table", result);

            qi.pCol_itemID = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.Text, "itemid", 40);
            qi.pCol_itemIdShort = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.Long, "itemidshort", 4, true);
            qi.pCol_itemSender = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.LongText, "itemsender", 4000, false, true);
            qi.pCol_itemRecipients = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.LongText, "itemrecipients", 4000, false, true);
            qi.pCol_itemSubject = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.LongText, "itemsubject", 4000, false, true);
            qi.pCol_itemMsgID = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.Text, "itemmsgid", 255);
            qi.pCol_itemDTSent = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.DateTime, "itemdtsent", 8);
            qi.pCol_itemDTReceived = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.DateTime, "itemdtrec", 8);
            qi.pCol_itemModule = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.Long, "itemmodule", 4);
            qi.pCol_itemThreatReport = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.LongText, "itemthreatr", 2000, false, true);
            qi.pCol_itemAge = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.Long, "itemage", 4);
            // itemdata is a long binary column sized at 200 * 1024 * 1024 = 209715200 bytes.
            qi.pCol_itemData = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.LongBinary, "itemdata", 200 * 1024 * 1024);
            qi.pCol_itemServerName = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.LongText, "itemservername", 1000, false, true);

            debug("CreateItemProps..OK");

            return qi;
        }
		
        /// <summary>
        /// Creates itemowners with itemid and itemuser text columns; each row links one item to one
        /// user id.
        /// </summary>
        private QuarItemOwnersInfo CreateItemOwners()
        {
            debug("CreateItemOwners");
            QuarItemOwnersInfo qi = new QuarItemOwnersInfo();
            qi.tb_ID = 0;

            int result = ESE_Engine.JetCreateTable(sessid, pdbid, "itemowners", 2, 0, out qi.tb_ID);
            if (result != 0) throw new JetException("Failed to Create Table", result);

            qi.pCol_itemID = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.Text, "itemid", 40);
            qi.pCol_itemUser = ESE_Engine.AddColumn(sessid, qi.tb_ID, JET_coltyp.Text, "itemuser", 40);

            debug("CreateItemOwners..OK");

            return qi;
        }
		
        /// <summary>
        /// Creates quarclock and inserts its only row with clock = 1. GetClockTime reads that row
        /// and IncClockTime replaces it.
        /// </summary>
        private QuarClockInfo CreateClock()
        {
            debug("CreateClock");
            QuarClockInfo qc = new QuarClockInfo();
            qc.tb_ID = 0;

            int result = ESE_Engine.JetCreateTable(sessid, pdbid, "quarclock", 2, 0, out qc.tb_ID);
            if (result != 0) throw new JetException("Failed to Create Table", result);

            qc.pCol_clock = ESE_Engine.AddColumn(sessid, qc.tb_ID, JET_coltyp.Long, "clock", 4);

            result = ESE_Engine.JetPrepareUpdate(sessid, qc.tb_ID, ESE_Engine.JET_prep.Insert);
            if (result != 0) throw new JetException("Failed to Prepare Update", result);

            ESE_Engine.SetColumnLong(sessid, qc.tb_ID, qc.pCol_clock, 1);
            result = ESE_Engine.JetUpdate(sessid, qc.tb_ID, IntPtr.Zero, 0, IntPtr.Zero);
            if (result != 0) throw new JetException("Failed to Update", result);

            debug("CreateClock..OK");

            return qc;
        }

        /// <summary>
        /// Creates quarschema with one row holding ver, then closes it. Later readers reopen the
        /// table by name through GetColumns.
        /// </summary>
        private void CreateSchemaVersion(int ver)
        {
            int tableID = 0;
            int result = ESE_Engine.JetCreateTable(sessid, pdbid, "quarschema", 2, 0, out tableID);
            if (result != 0) throw new JetException("Failed to Create Table", result);

            int columnID = 0;
            columnID = ESE_Engine.AddColumn(sessid, tableID, JET_coltyp.Long, "schema", 4);

            result = ESE_Engine.JetPrepareUpdate(sessid, tableID, ESE_Engine.JET_prep.Insert);
            if (result != 0) throw new JetException("Failed to Prepare Update", result);

            ESE_Engine.SetColumnLong(sessid, tableID, columnID, ver);
            result = ESE_Engine.JetUpdate(sessid, tableID, IntPtr.Zero, 0, IntPtr.Zero);
            if (result != 0) throw new JetException("Failed to Update", result);

            result = ESE_Engine.JetCloseTable(sessid, tableID);
            if (result != 0) throw new JetException("Failed to Close Table", result);
        }

        /// <summary>
        /// Creates the users table with useridu, useremail and userid columns and returns their
        /// ids.
        /// </summary>
        private QuarUserPropsInfo CreateUsersProps()
        {
            debug("CreateUsersProps");
            QuarUserPropsInfo qu = new QuarUserPropsInfo();
            qu.tb_ID = 0;

            int result = ESE_Engine.JetCreateTable(sessid, pdbid, "users", 2, 0, out qu.tb_ID);
            if (result != 0) throw new JetException("Failed to Create Table", result);

            qu.pCol_userIDUnique = ESE_Engine.AddColumn(sessid, qu.tb_ID, JET_coltyp.Long, "useridu", 4, true);
            qu.pCol_userEmailAddress = ESE_Engine.AddColumn(sessid, qu.tb_ID, JET_coltyp.Text, "useremail", 255);
            qu.pCol_userId = ESE_Engine.AddColumn(sessid, qu.tb_ID, JET_coltyp.Text, "userid", 40);

            debug("CreateUsersProps..OK");

            return qu;
        }

        /// <summary>
        /// The same table and column that UpgradeDatabase adds to older files.
        /// </summary>
        private QuarServerNames CreateServerNames()
        {
            debug("CreateServerNames");
            QuarServerNames qs = new QuarServerNames();
            qs.tb_ID = 0;

            int result = ESE_Engine.JetCreateTable(sessid, pdbid, "servernames", 2, 0, out qs.tb_ID);
            if (result != 0) throw new JetException("Failed to Create Table", result);            
            qs.pCol_servername = ESE_Engine.AddColumn(sessid, qs.tb_ID, JET_coltyp.LongText, "servername", 1000, false, true);
            debug("CreateServerNames..OK");

            return qs;
        }

        /// <summary>
        /// Reads the single schema row: opens quarschema by name, moves to its first record, reads
        /// the long value and closes the table, so no handle is left open. A failed move, as on an
        /// empty table, throws.
        /// </summary>
        public int GetSchemaVersion()
		{
			Hashtable htCols = ESE_Engine.GetColumns(sessid, pdbid, "quarschema");
			int tblID = (int)htCols["table_id"];
			int columnID = (int)htCols["schema"];

			int criteriaCount = ESE_Engine.JetMove(sessid, tblID, ESE_Engine.JET_Move.MoveFirst, 0);
			if (criteriaCount != 0) throw new JetException("Failed to Move", criteriaCount);

			int ver = ESE_Engine.GetColumnLong(sessid, tblID, columnID);

			int result = ESE_Engine.JetCloseTable(sessid, tblID);
			if (result != 0) throw new JetException("Failed to Close Table", result);

			return ver;
        }

        /// <summary>
        /// Each Get*TableInfo loader looks up the table and column ids by name through GetColumns.
        /// The table id stays open until QuarUnInit closes it.
        /// </summary>
        private QuarClockInfo GetQuarClockTableInfo()
        {
            QuarClockInfo qCI = new QuarClockInfo();
            Hashtable htCols = ESE_Engine.GetColumns(sessid, pdbid, "quarclock");
            qCI.tb_ID = (int)htCols["table_id"];
            qCI.pCol_clock = (int)htCols["clock"];

            return qCI;
        }

        private QuarItemPropsInfo GetQuarItemPropsTableInfo()
        {
            QuarItemPropsInfo qIPI = new QuarItemPropsInfo();
            Hashtable htCols = ESE_Engine.GetColumns(sessid, pdbid, "itemprops");
            qIPI.tb_ID = (int)htCols["table_id"];
            qIPI.pCol_itemID = (int)htCols["itemid"];
            qIPI.pCol_itemIdShort = (int)htCols["itemidshort"];
            qIPI.pCol_itemSender = (int)htCols["itemsender"];
            qIPI.pCol_itemRecipients = (int)htCols["itemrecipients"];
            qIPI.pCol_itemSubject = (int)htCols["itemsubject"];
            qIPI.pCol_itemMsgID = (int)htCols["itemmsgid"];
            qIPI.pCol_itemDTSent = (int)htCols["itemdtsent"];
            qIPI.pCol_itemDTReceived = (int)htCols["itemdtrec"];
            qIPI.pCol_itemModule = (int)htCols["itemmodule"];
            qIPI.pCol_itemThreatReport = (int)htCols["itemthreatr"];
            qIPI.pCol_itemAge = (int)htCols["itemage"];
            qIPI.pCol_itemData = (int)htCols["itemdata"];
            // itemservername exists only after the upgrade that adds it, so it is read only when
            // present; otherwise the field keeps its default.
            if (htCols.ContainsKey("itemservername"))
            {
                qIPI.pCol_itemServerName = (int)htCols["itemservername"];
            }

            return qIPI;
        }

        private QuarItemOwnersInfo GetQuarItemOwnersTableInfo()
        {
            QuarItemOwnersInfo qOI = new QuarItemOwnersInfo();
            Hashtable htCols = ESE_Engine.GetColumns(sessid, pdbid, "itemowners");
            qOI.tb_ID = (int)htCols["table_id"];
            qOI.pCol_itemID = (int)htCols["itemid"];
            qOI.pCol_itemUser = (int)htCols["itemuser"];

            return qOI;
        }

        private QuarUserPropsInfo GetQuarUserPropsTableInfo()
        {
            QuarUserPropsInfo qUI = new QuarUserPropsInfo();
            Hashtable htCols = ESE_Engine.GetColumns(sessid, pdbid, "users");
            qUI.tb_ID = (int)htCols["table_id"];
            qUI.pCol_userIDUnique = (int)htCols["useridu"];
            qUI.pCol_userEmailAddress = (int)htCols["useremail"];
            qUI.pCol_userId = (int)htCols["userid"];

            return qUI;
        }

        private QuarServerNames GetQuarServernameTableInfo()
        {
            QuarServerNames qsn = new QuarServerNames();
            
            try
            {
                Hashtable htCols = ESE_Engine.GetColumns(sessid, pdbid, "servernames");                
                qsn.tb_ID = (int)htCols["table_id"];
                qsn.pCol_servername = (int)htCols["servername"];
            }
            catch (JetException jex)
            {
                // Locked-table and missing-table errors are matched by message prefix and not
                // logged, while other failures are logged. In every case the method returns
                // instead of throwing.
                if (!jex.Message.StartsWith("Failed to open table JET_errTableLocked") && !jex.Message.StartsWith("Failed to open table JET_errObjectNotFound"))
                {
                    error(jex.ToString());
                }
            }
            catch (Exception ex)
            {
                error(ex.ToString());
            }

            return qsn;
        }

        private QuarSchema GetQuarSchemaTableInfo()
        {
            QuarSchema qS = new QuarSchema();
            Hashtable htCols = ESE_Engine.GetColumns(sessid, pdbid, "quarschema");
            qS.tb_ID = (int)htCols["table_id"];
            qS.pCol_schema = (int)htCols["schema"];
            return qS;
        }

        /// <summary>
        /// Cuts str to its first len characters in place; null and shorter strings are left as they
        /// are. Example: a 2500-character sender with len 2000 keeps characters 0 to 1999.
        /// </summary>
        private static void TrimStr(ref string str, int len)
        {
            if (str != null && str.Length > len)
            {
                str = str.Substring(0, len);
            }
        }
       
        /// <summary>
        /// Opens a new QuarStream on fname. AddQuarItem closes streams of this type itself once
        /// they are stored.
        /// </summary>
        public void GetQuarStream(string fname, out Stream strm)
        {
            strm = new QuarStream(fname);
        }

        /// <summary>
        /// Stores one item and links it to each address in emails. An empty itemid is replaced by a
        /// new GUID string before anything is written. The current clock value, not an incremented
        /// one, is saved as the item's age. A QuarStream is closed and disposed here after the
        /// insert, while other streams stay with the caller.
        /// </summary>
        public void AddQuarItem(string[] emails, QuarItemProps quarItemProps, Stream strm)
        {
            if (string.IsNullOrEmpty(quarItemProps.itemid)) { quarItemProps.itemid = Guid.NewGuid().ToString(); };

            debug("AddQuarItem: " + quarItemProps.itemid);

            int clock = GetClockTime();

            AddQuarItemProps(quarItemProps.itemid, quarItemProps.itemsender, quarItemProps.itemrecipients, quarItemProps.itemsubject,
                quarItemProps.itemmsgid, quarItemProps.dtsent, quarItemProps.dtrec, quarItemProps.module, quarItemProps.threatreport,
                clock, strm, quarItemProps.itemservername);

            if (strm != null && strm as QuarStream != null)
            {
                debug("Stream is QuarStream - Closing");
                strm.Close();
                strm.Dispose();
            }

            // Each entry adds one owner row, so an address listed twice produces two owner rows
            // for the same user.
            foreach (string email in emails)
            {
                // Addresses are lower-cased before lookup and storage, so cache keys and users
                // rows share one case.
                string emailadd = email.ToLowerInvariant();
                string userid = GetUserId(emailadd);
                if (String.IsNullOrEmpty(userid))
                {
                    lock (_objAddUserLock)
                    {
                        // Second lookup inside the lock, because another thread may have added the
                        // user between the first lookup and taking the lock. A user just added is
                        // not in the cache yet, so this lookup finds it in the table.
                        userid = GetUserId(emailadd);
                        if (String.IsNullOrEmpty(userid))
                        {
                            debug("User not found " + emailadd);
                            userid = Guid.NewGuid().ToString();
                            AddQuarUserProps(emailadd, userid);
                        }
                        else
                        {
                            debug("User now found " + emailadd);
                        }
                    }
                }

                // Owner rows are added one transaction each, after the item row has been
                // committed. A failure here leaves the item and any earlier owner rows stored.
                AddQuarOwnerProps(quarItemProps.itemid, userid);
            }

            debug("AddQuarItem...OK");
		}
		
        /// <summary>
        /// Inserts one itemprops row in its own transaction and then records the server name. The
        /// dtquar argument is written to the itemdtsent column. Text is trimmed to fixed lengths,
        /// dates are cut to whole seconds, and the server name is stored upper-case. A null
        /// itemServerName throws inside the try, so the insert is rolled back.
        /// </summary>
        private void AddQuarItemProps(string itemid, string itemsender, string itemrecipients, string itemsubject, string itemmsgid, DateTime dtquar, DateTime dtrec, int module, string threatreport, int age, Stream strm, string itemServerName)
        {
            TrimStr(ref itemsender, 2000);
            TrimStr(ref itemrecipients, 2000);
            TrimStr(ref threatreport, 1000);
            TrimStr(ref itemsubject, 2000);
            TrimStr(ref itemmsgid, 255);

            // Example: 10:15:30.875 is stored as 10:15:30.
            dtquar = truncateMilliSeconds(dtquar);
            dtrec = truncateMilliSeconds(dtrec);

            QuarItemPropsInfo itemPropsInfo = qItemProps;

            // prepare to update
            int result = ESE_Engine.JetBeginTransaction(sessid);
            if (result != 0) throw new JetException("Failed to Begin Transaction", result);

            try
            {
                result = ESE_Engine.JetPrepareUpdate(sessid, itemPropsInfo.tb_ID, ESE_Engine.JET_prep.Insert);
                if (result != 0) throw new JetException("Failed to Prepare Update", result);

                ESE_Engine.SetColumnString(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemID, itemid);
                ESE_Engine.SetColumnStringW(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemSender, itemsender);
                ESE_Engine.SetColumnStringW(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemRecipients, itemrecipients);
                ESE_Engine.SetColumnStringW(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemSubject, itemsubject);
                ESE_Engine.SetColumnString(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemMsgID, itemmsgid);
                ESE_Engine.SetColumnDateTime(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemDTSent, dtquar);
                ESE_Engine.SetColumnDateTime(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemDTReceived, dtrec);
                ESE_Engine.SetColumnLong(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemModule, module);
                ESE_Engine.SetColumnStringW(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemThreatReport, threatreport);
                ESE_Engine.SetColumnLong(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemAge, age);
                ESE_Engine.SetColumnStringW(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemServerName, itemServerName.ToUpper());

                // With no stream, the itemdata column is left unset.
                if (strm != null)
                {
                    ESE_Engine.SetColumnStream(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemData, strm);
                }
                
                result = ESE_Engine.JetUpdate(sessid, itemPropsInfo.tb_ID, IntPtr.Zero, 0, IntPtr.Zero);
                if (result != 0) throw new JetException("Failed to Update", result);

                result = ESE_Engine.JetCommitTransaction(sessid, JET_GRBIT.LazyFlush);
                if (result != 0) throw new JetException("Failed to Commit", result);
            }
            catch (Exception ex)
            {
                error(ex.ToString());
                result = ESE_Engine.JetRollback(sessid, JET_GRBIT.None);
                if (result != 0) throw new JetException("Failed to Rollback", result, ex);
                throw; // rethrow
            }

            // Server-name bookkeeping runs after the item commit and under serverLock. Any
            // exception inside is logged and swallowed, so it never fails or undoes the item
            // insert.
            lock (serverLock)
            {
                try
                {
                    debug("AddServerName");
                    // Matching ignores case because both sides are upper-cased. A name missing
                    // from the list goes on to the database lookup.
                    bool needsAdding = allServerNames.Where(serverName => serverName.ToUpper() == itemServerName.ToUpper()).Count() == 0;

                    if (needsAdding)
                    {
                        result = ESE_Engine.SeekItemStringW(sessid, qServerNames.tb_ID, "idx_servername", itemServerName.ToUpper());

                        // Any result other than record-not-found, whether success or an error,
                        // counts as already stored: the name is cached and the method returns
                        // without inserting.
                        if (result != (int)ESE.Win32Error.JET_errRecordNotFound)
                        {
                            debug("AddServerName... Item already in DB");
                            allServerNames.Add(itemServerName.ToUpper());
                            return;
                        }

                        result = ESE_Engine.JetBeginTransaction(sessid);
                        if (result != 0) throw new JetException("Failed to Begin Transaction", result);

                        try
                        {
                            result = ESE_Engine.JetPrepareUpdate(sessid, qServerNames.tb_ID, ESE_Engine.JET_prep.Insert);
                            if (result != 0) throw new JetException("Failed to Prepare Update", result);

                            ESE_Engine.SetColumnStringW(sessid, qServerNames.tb_ID, qServerNames.pCol_servername, itemServerName.ToUpper());

                            result = ESE_Engine.JetUpdate(sessid, qServerNames.tb_ID, IntPtr.Zero, 0, IntPtr.Zero);
                            if (result != 0) throw new JetException("Failed to Update", result);

                            result = ESE_Engine.JetCommitTransaction(sessid, JET_GRBIT.LazyFlush);
                            if (result != 0) throw new JetException("Failed to Commit", result);
                        }
                        catch (Exception ex)
                        {
                            error(ex.ToString());
                            result = ESE_Engine.JetRollback(sessid, JET_GRBIT.None);
                            if (result != 0) throw new JetException("Failed to Rollback", result, ex);
                            throw; // rethrow
                        }

                        // The name is cached only after its insert commits, so a rolled-back
                        // insert is tried again with the next item that carries the same name.
                        allServerNames.Add(itemServerName.ToUpper());
                        debug("AddServerName...OK");
                    }
                    else
                    {
                        debug("AddServerName... Item already in DB");
                    }
                }
                catch (Exception ex)
                {
                    error("Error: " + ex);
                }
            }
        }

        /// <summary>
        /// Inserts one users row in its own transaction, with the address trimmed to 255
        /// characters. It checks for no existing row, so AddQuarItem looks the address up first,
        /// and it does not update the resolveUserID cache.
        /// </summary>
        public void AddQuarUserProps(string emailAddress, string userId)
        {
            TrimStr(ref emailAddress, 255);

            debug("AddUser " + emailAddress);

            QuarUserPropsInfo userInfo = qUsers;

            // prepare to update
            int result = ESE_Engine.JetBeginTransaction(sessid);
            if (result != 0) throw new JetException("Failed to Begin Transaction", result);

            try
            {
                result = ESE_Engine.JetPrepareUpdate(sessid, userInfo.tb_ID, ESE_Engine.JET_prep.Insert);
                if (result != 0) throw new JetException("Failed to Prepare Update", result);

                ESE_Engine.SetColumnString(sessid, userInfo.tb_ID, userInfo.pCol_userEmailAddress, emailAddress);
                ESE_Engine.SetColumnString(sessid, userInfo.tb_ID, userInfo.pCol_userId, userId);

                result = ESE_Engine.JetUpdate(sessid, userInfo.tb_ID, IntPtr.Zero, 0, IntPtr.Zero);
                if (result != 0) throw new JetException("Failed to Update", result);

                result = ESE_Engine.JetCommitTransaction(sessid, JET_GRBIT.LazyFlush);
                if (result != 0) throw new JetException("Failed to Commit", result);
            }
            catch (Exception ex)
            {
                error(ex.ToString());
                result = ESE_Engine.JetRollback(sessid, JET_GRBIT.None);
                if (result != 0) throw new JetException("Failed to Rollback", result, ex);
                throw; // rethrow
            }

            debug("AddUser...OK");
        }

		/// <summary>
		/// Inserts one itemowners row for the item and user id in its own transaction, without
		/// checking for an existing row.
		/// </summary>
		private void AddQuarOwnerProps(string itemid, string itemuser)
		{
            debug("AddOwner " + itemid + " " + itemuser);

            QuarItemOwnersInfo oPropsInfo = qItemOwners;

            // prepare to update
            int result = ESE_Engine.JetBeginTransaction(sessid);
            if (result != 0) throw new JetException("Failed to Begin Transaction", result);

            try
            {
                result = ESE_Engine.JetPrepareUpdate(sessid, oPropsInfo.tb_ID, ESE_Engine.JET_prep.Insert);
                if (result != 0) throw new JetException("Failed to Prepare Update", result);

                ESE_Engine.SetColumnString(sessid, oPropsInfo.tb_ID, oPropsInfo.pCol_itemID, itemid);
                ESE_Engine.SetColumnString(sessid, oPropsInfo.tb_ID, oPropsInfo.pCol_itemUser, itemuser);

                result = ESE_Engine.JetUpdate(sessid, oPropsInfo.tb_ID, IntPtr.Zero, 0, IntPtr.Zero);
                if (result != 0) throw new JetException("Failed to Update", result);

                result = ESE_Engine.JetCommitTransaction(sessid, JET_GRBIT.LazyFlush);
                if (result != 0) throw new JetException("Failed to Commit", result);
            }
            catch (Exception ex)
            {
                error(ex.ToString());
                result = ESE_Engine.JetRollback(sessid, JET_GRBIT.None);
                if (result != 0) throw new JetException("Failed to Rollback", result, ex);
                throw; // rethrow
            }

            debug("AddOwner...OK");
		}

        /// <summary>
        /// Seeks itemprops through idx_itemid and copies the columns into a new QuarItemProps;
        /// itemdata is not read here, since GetItemData returns it as a stream. A missing item
        /// returns an empty QuarItemProps, which callers detect by its empty itemid. If the fetched
        /// itemid differs from the one requested, ApplicationException is thrown rather than
        /// returning another item's data.
        /// </summary>
        public QuarItemProps GetQuarItemProps(string itemid)
        {
            QuarItemPropsInfo itemPropsInfo = qItemProps;
            
            int result = ESE_Engine.SeekItemString(sessid, itemPropsInfo.tb_ID, "idx_itemid", itemid);
            if (result == (int)ESE.Win32Error.JET_errRecordNotFound)
            {
                // item not found
                return new QuarItemProps();
            }
            if (result != 0) throw new JetException("Error finding Item", result);
						
			// fetch the item
            QuarItemProps qip = new QuarItemProps();
            qip.itemid = ESE_Engine.GetColumnString(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemID, 255);
			if (qip.itemid != itemid)
				throw new System.ApplicationException("FATAL ERROR: Incorrect ITEMID fetched");

            qip.itemidshort = ESE_Engine.GetColumnLong(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemIdShort);
            qip.itemsender = ESE_Engine.GetColumnStringW(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemSender, 4000);
            qip.itemrecipients = ESE_Engine.GetColumnStringW(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemRecipients, 4000);
            qip.itemsubject = ESE_Engine.GetColumnStringW(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemSubject, 4000);
            qip.itemmsgid = ESE_Engine.GetColumnString(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemMsgID, 255);
            qip.dtsent = ESE_Engine.GetColumnDateTime(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemDTSent);
            qip.dtrec = ESE_Engine.GetColumnDateTime(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemDTReceived);
            qip.module = ESE_Engine.GetColumnLong(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemModule);
            qip.threatreport = ESE_Engine.GetColumnStringW(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemThreatReport, 2000);
            qip.age = ESE_Engine.GetColumnLong(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemAge);
            qip.itemservername = ESE_Engine.GetColumnStringW(sessid, itemPropsInfo.tb_ID, itemPropsInfo.pCol_itemServerName, 1000);

            return qip;
		}

        /// <summary>
        /// Walks servernames from the first row until JetMove stops returning success, upper-casing
        /// each name. An empty table gives an empty list, because the first move fails.
        /// </summary>
        public List<string> GetAllServernames()
        {
            debug("GetAllServernames");
            List<string> servernames = new List<string>();
            int result = ESE_Engine.JetMove(sessid, qServerNames.tb_ID, ESE_Engine.JET_Move.MoveFirst, 0);

            while (result == (int)ESE.Win32Error.JET_errSuccess)
            {
                string servername = ESE_Engine.GetColumnStringW(sessid, qServerNames.tb_ID, qServerNames.pCol_servername, 1000);
                servernames.Add(servername.ToUpper());
                result = ESE_Engine.JetMove(sessid, qServerNames.tb_ID, ESE_Engine.JET_Move.MoveNext, 0);
            }

            // Every name is upper-cased first, so Distinct also drops entries that differed only
            // in case.
            servernames = servernames.Distinct().ToList();
            debug("GetAllServernames...OK " + servernames.Count);
            return servernames;
        }

        /// <summary>
        /// Returns the user id for an exact address string, first from the shared cache, otherwise
        /// through idx_useremail. A miss returns string.Empty and is not cached, so a user added
        /// later is found on the next call. The lock is released during the seek; the ContainsKey
        /// check before Add stops two threads that both missed from adding the same key, which
        /// would throw.
        /// </summary>
        public string GetUserId(string emailAddress)
        {
            lock (resolveUserID)
            {
                string userId;
                if (resolveUserID.TryGetValue(emailAddress, out userId))
                {
                    return userId;
                }
            }

            debug("GetUserId " + emailAddress);

            QuarUserPropsInfo userInfo = qUsers;

            int result = ESE_Engine.SeekItemString(sessid, userInfo.tb_ID, "idx_useremail", emailAddress);
            if (result == (int)ESE.Win32Error.JET_errRecordNotFound)
            {
                return string.Empty;
            }
            if (result != 0) throw new JetException("Error finding Item", result);

            string foundUserID = ESE_Engine.GetColumnString(sessid, userInfo.tb_ID, userInfo.pCol_userId, 40);
            debug("GetUserId " + foundUserID);
            lock (resolveUserID)
            {
                if (!resolveUserID.ContainsKey(emailAddress))
                {
                    resolveUserID.Add(emailAddress, foundUserID);
                }
            }
            return foundUserID;
        }		

        /// <summary>
        /// Reverse lookup through idx_userid, with no cache. Returns string.Empty when the id has
        /// no row.
        /// </summary>
        public string GetUserAddress(string userId)
        {
            debug("GetUserAddress " + userId);

            QuarUserPropsInfo userInfo = qUsers;
            int result = ESE_Engine.SeekItemString(sessid, userInfo.tb_ID, "idx_userid", userId);
            if (result == (int)ESE.Win32Error.JET_errRecordNotFound)
            {
                return string.Empty;
            }
            if (result != 0) throw new JetException("Error finding Item", result);

            string emailAddress = ESE_Engine.GetColumnString(sessid, userInfo.tb_ID, userInfo.pCol_userEmailAddress, 255);
            debug("GetUserAddress " + emailAddress);

            return emailAddress;
        }

        /// <summary>
        /// Returns every user id owning itemid, or null rather than an empty array when the item
        /// has no owner row. After the seek, SeekItemEndString is called with the same id, and rows
        /// are read for as long as JetMove reports success.
        /// </summary>
        public string[] GetQuarItemUsers(string itemid)
        {
            debug("GetQuarItemUsers " + itemid);
            int result = ESE_Engine.SeekItemString(sessid, qItemOwners.tb_ID, "idx_itemid", itemid);
            if (result == (int)ESE.Win32Error.JET_errRecordNotFound) return null;
            if (result != 0) throw new JetException("Error finding Item", result);

            // result is always 0 at this point, because any nonzero code either returned or threw
            // above.
            if (result == 0)
            {
                result = ESE_Engine.SeekItemEndString(sessid, qItemOwners.tb_ID, itemid);
            }

            List<string> users = new List<string>();
            while (result == (int)ESE.Win32Error.JET_errSuccess)
            {
                string userid = ESE_Engine.GetColumnString(sessid, qItemOwners.tb_ID, qItemOwners.pCol_itemUser, 40);
                users.Add(userid);
                result = ESE_Engine.JetMove(sessid, qItemOwners.tb_ID, ESE_Engine.JET_Move.MoveNext, 0);
            }

            string[] result2 = users.ToArray();

            debug("GetQuarItemUsers...OK " + result2.Length);
            return result2;
        }

        /// <summary>
        /// Builds a map from user id to address over the whole users table. When one address
        /// appears in several rows, only the first row's id is kept. Dictionary.Add throws if the
        /// same user id appears with two different addresses.
        /// </summary>
        public Dictionary<string, string> GetAllUsers()
        {
            debug("GetAllUsers");
            QuarUserPropsInfo userInfo = qUsers;

            Dictionary<string, string> result = new Dictionary<string, string>(); // indexed by user id - result to return
            Dictionary<string, bool> resultByAddress = new Dictionary<string, bool>(); // indexed by email address - keep track of what's in result

            int dbResult = ESE_Engine.JetMove(sessid, userInfo.tb_ID, ESE_Engine.JET_Move.MoveFirst, 0);
            
            while (dbResult == (int)ESE.Win32Error.JET_errSuccess)
            {
                string userId = ESE_Engine.GetColumnString(sessid, userInfo.tb_ID, userInfo.pCol_userId, 40);
                string emailAddress = ESE_Engine.GetColumnString(sessid, userInfo.tb_ID, userInfo.pCol_userEmailAddress, 255);

                if (!resultByAddress.ContainsKey(emailAddress))
                {
                    resultByAddress.Add(emailAddress, true); 
                    result.Add(userId, emailAddress); // add user to result
                }
                
                dbResult = ESE_Engine.JetMove(sessid, userInfo.tb_ID, ESE_Engine.JET_Move.MoveNext, 0);
            }

            // clear out dictionaries to make life easier for GC
            resultByAddress.Clear();
            resultByAddress = null;

            debug("GetAllUsers " + result.Count);

            return result;
        }

        /// <summary>
        /// Sets strm to the itemdata stream, or leaves it null when the item is missing; other seek
        /// errors throw. ExecCommand's approve paths close the stream after use.
        /// </summary>
        public void GetItemData(string itemId, out Stream strm)
		{
			strm = null;

			debug("GetItemData...");			
            
			int result = ESE_Engine.SeekItemString(sessid, qItemProps.tb_ID, "idx_itemid", itemId);
            if (result == (int)ESE.Win32Error.JET_errRecordNotFound) return;
            if (result != 0) throw new JetException("Error finding Item", result);

            Stream itemData = ESE_Engine.GetColumnStream(sessid, qItemProps.tb_ID,	qItemProps.pCol_itemData);
            // Rewound so the caller reads from the first byte.
            itemData.Seek(0, SeekOrigin.Begin);

            debug("GetItemData...OK");

			strm = itemData;
		}

        /// <summary>
        /// With a user, removes that owner row and deletes the item row only when no owner row
        /// remains; without a user, deletes the item row and then every owner row. Example: for an
        /// item owned by A and B, a call with A removes A's row, finds B and returns true; a later
        /// call with B finds no owners, deletes the item row and returns true.
        /// </summary>
        public bool DeleteQuarItem(string itemid, string user)
        {
            debug("DeleteQuarItem: " + itemid);

            bool deleteItem = false;

            bool retVal = true;
            if (!String.IsNullOrEmpty(user))
            {
                // False when that owner row did not exist or its delete failed. This value is
                // returned only while other owners remain.
                retVal = DeleteQuarItemOwner(itemid, user);                
            }
            else
            {
                deleteItem = true;
            }

            // Checks whether any owner row is left. If none is, the item row is deleted too, even
            // when a user was given.
            int result = ESE_Engine.SeekItemString(sessid, qItemOwners.tb_ID, "idx_itemid", itemid);
            if (result == (int)ESE.Win32Error.JET_errRecordNotFound) deleteItem = true;

            if (deleteItem)
            {
                result = ESE_Engine.SeekItemString(sessid, qItemProps.tb_ID, "idx_itemid", itemid);
                // A missing item row returns false here, even when owner rows were removed above.
                if (result == (int)ESE.Win32Error.JET_errRecordNotFound) return false;
                if (result != 0) throw new JetException("Error finding Item", result);

                //now delete!
                result = ESE_Engine.JetBeginTransaction(sessid);
                if (result != 0) throw new JetException("Failed to Begin Transaction", result);

                try
                {
                    result = ESE_Engine.JetDelete(sessid, qItemProps.tb_ID);
                    if (result != 0) throw new JetException("Error Deleting QuarItem", result);
                    result = ESE_Engine.JetCommitTransaction(sessid, JET_GRBIT.LazyFlush);
                    if (result != 0) throw new JetException("Failed to Commit", result);
                }
                catch (Exception ex)
                {
                    error(ex.ToString());
                    result = ESE_Engine.JetRollback(sessid, JET_GRBIT.None);
                    if (result != 0) throw new JetException("Failed to Rollback", result, ex);
                    throw; // rethrow
                }

                debug("DeleteQuarItem...OK");

                // Owner rows are removed afterwards only on the no-user path. With a user, the
                // last owner row was already deleted above.
                if (String.IsNullOrEmpty(user))
                {
                    return DeleteQuarItemAllOwners(itemid);
                }

                return true;
            }

            return retVal;
        }

        /// <summary>
        /// Deletes the owner rows of itemid in one transaction, starting at the row found by the
        /// seek and moving on until JetMove stops reporting success. Returns false when none exist,
        /// or when a delete or the commit fails; in that case it rolls back instead of throwing.
        /// </summary>
        private bool DeleteQuarItemAllOwners(string itemid)
        {
            debug("DeleteQuarAllOwners: " + itemid);
            int result = ESE_Engine.SeekItemString(sessid, qItemOwners.tb_ID, "idx_itemid", itemid);
            if (result == (int)ESE.Win32Error.JET_errRecordNotFound) return false;
            if (result != 0) throw new JetException("Error finding Item", result);

            if (result == 0)
            {
                result = ESE_Engine.SeekItemEndString(sessid, qItemOwners.tb_ID, itemid);
            }

            //now delete!
            result = ESE_Engine.JetBeginTransaction(sessid);
            if (result != 0) throw new JetException("Failed to Begin Transaction", result);
            try
            {
                // result holds the 0 from JetBeginTransaction on entry, so the first delete always
                // runs.
                while (result == (int)ESE.Win32Error.JET_errSuccess)
                {
                    result = ESE_Engine.JetDelete(sessid, qItemOwners.tb_ID);
                    if (result != 0) throw new JetException("Error Deleting Owner", result);
                    result = ESE_Engine.JetMove(sessid, qItemOwners.tb_ID, ESE_Engine.JET_Move.MoveNext, 0);
                }

                result = ESE_Engine.JetCommitTransaction(sessid, JET_GRBIT.LazyFlush);
                if (result != 0) throw new JetException("Failed to Commit", result);

                debug("DeleteQuarAllOwners...OK");
            }
            catch (Exception ex)
            {
                error(ex.ToString());
                result = ESE_Engine.JetRollback(sessid, JET_GRBIT.None);
                if (result != 0) throw new JetException("Failed to Rollback", result, ex);
                return false; // fail silently
            }

            return true;
        }

        /// <summary>
        /// Finds the single row for this itemid and user through the two-column idx_itemiditemuser
        /// index and deletes it. A missing row or a failed delete returns false, while seek errors
        /// throw.
        /// </summary>
        private bool DeleteQuarItemOwner(string itemid, string user)
        {
            debug("DeleteQuarOwner: " + user);
            int result = ESE_Engine.SeekItemStringString(sessid, qItemOwners.tb_ID, "idx_itemiditemuser", itemid, user);
            if (result == (int)ESE.Win32Error.JET_errRecordNotFound) return false;
            if (result != 0) throw new JetException("Error finding Item", result);            

            //now delete!
            result = ESE_Engine.JetBeginTransaction(sessid);
            if (result != 0) throw new JetException("Failed to Begin Transaction", result);
            try
            {                
                result = ESE_Engine.JetDelete(sessid, qItemOwners.tb_ID);
                if (result != 0) throw new JetException("Error Deleting Owner", result);                

                result = ESE_Engine.JetCommitTransaction(sessid, JET_GRBIT.LazyFlush);
                if (result != 0) throw new JetException("Failed to Commit", result);

                debug("DeleteQuarOwner...OK");
            }
            catch (Exception ex)
            {
                error(ex.ToString());
                result = ESE_Engine.JetRollback(sessid, JET_GRBIT.None);
                if (result != 0) throw new JetException("Failed to Rollback", result, ex);
                return false;// deliberately fail silently
            }

            return true;
        }
        
        /// <summary>
        /// Reads the one quarclock row, which starts at 1 on creation. A failed move to that row
        /// throws.
        /// </summary>
        public int GetClockTime()
		{			
			int result = ESE_Engine.JetMove(sessid, qClock.tb_ID, ESE_Engine.JET_Move.MoveFirst, 0);
			if (result != 0) throw new JetException("Failed to Move", result);

			int clock = ESE_Engine.GetColumnLong(sessid, qClock.tb_ID, qClock.pCol_clock);

            return clock;
		}

		/// <summary>
		/// Increments the clock by deleting its row and inserting clock + 1 in one transaction, so
		/// a failure rolls back to the old value. Example: a stored 7 becomes 8, and 8 is returned.
		/// The old value is read before the transaction begins.
		/// </summary>
		public int IncClockTime()
		{
			int clock = GetClockTime();			

			int result = ESE_Engine.JetMove(sessid, qClock.tb_ID, ESE_Engine.JET_Move.MoveFirst, 0);
			if (result != 0) throw new JetException("Failed to Move", result);

			result = ESE_Engine.JetBeginTransaction(sessid);
			if (result != 0) throw new JetException("Failed to Begin Transaction", result);
			
            try // We want to rollback if there are any exceptions
			{
				// The row is replaced rather than updated in place, so the table still holds
				// exactly one row after the commit.
				result = ESE_Engine.JetDelete(sessid, qClock.tb_ID);
				if (result != 0) throw new JetException("Failed to Delete", result);

                result = ESE_Engine.JetPrepareUpdate(sessid, qClock.tb_ID, ESE_Engine.JET_prep.Insert);
				if (result != 0) throw new JetException("Failed to Prepare Update", result);

				ESE_Engine.SetColumnLong(sessid, qClock.tb_ID, qClock.pCol_clock, clock + 1);
				result = ESE_Engine.JetUpdate(sessid, qClock.tb_ID, IntPtr.Zero, 0, IntPtr.Zero);
				if (result != 0) throw new JetException("Failed to Update", result);
				
				result = ESE_Engine.JetCommitTransaction(sessid, JET_GRBIT.LazyFlush);
				if (result != 0) throw new JetException("Failed to Commit", result);
			}
			catch (Exception ex)
			{
                error(ex.ToString());
				result = ESE_Engine.JetRollback(sessid, JET_GRBIT.None);
				if (result != 0) throw new JetException("Failed to Rollback", result, ex);
                throw; // rethrow
			}
			
			return clock + 1;
		}

        /// <summary>
        /// Starts or stops a batch defragmentation of this session's database. name is empty, and
        /// passes and intervalPasses go by reference, so the engine may change them. A nonzero
        /// result throws.
        /// </summary>
        internal void Defragment(bool start)
        {
            string name = String.Empty;
            uint passes = 0;
            uint intervalPasses = 3600;
            int actionCode = 0;

            if (start)
            {
                actionCode = (int)JetDefrag.JET_bitDefragmentBatchStart;
                debug("Starting Defrag...");
            } 
            else
            {
                actionCode = (int)JetDefrag.JET_bitDefragmentBatchStop;
                debug("Stopping... Defrag");
            }

            int result = ESE_Engine.JetDefragment(sessid, pdbid, name, ref passes, ref intervalPasses, actionCode);
            if (result != 0) throw new JetException("Defragmenting Failed", result);       
            debug("Defrag ... OK");
        }

        /// <summary>
        /// Counts records in the index named idx_ plus indexName. JET_errNoCurrentRecord from
        /// switching index gives 0, and every exception is logged and also gives 0, so a failure
        /// looks the same as an empty index. Convert.ToInt32 throws for a count above int.MaxValue,
        /// and that case also ends as 0.
        /// </summary>
        internal int IndexCount(int tbid, string indexName)
        {
            try
            {
                debug("Counting Items in index " + indexName);
                Int32 tmp = (int)ESE.JET_GRBIT.None;
                // idx_ is prepended here, so callers pass the bare field name; for example
                // itemsubject selects idx_itemsubject.
                int result = ESE_Engine.JetSetCurrentIndex2(sessid, tbid, "idx_" + indexName, tmp);

                if (result == (int)ESE.Win32Error.JET_errNoCurrentRecord) return 0;
                if (result != 0) throw new JetException("Failed to set current index " + indexName, result);

                uint count = 0;
                result = ESE_Engine.JetIndexRecordCount(sessid, qItemProps.tb_ID, ref count, (int)ESE.JET_GRBIT.None);

                return Convert.ToInt32(count);
            }
            catch (Exception ex)
            {
                error("IndexCount Failed: " + ex);
                return 0;
            }
        }


		/// <summary>
		/// Hands this object, with its session and open table ids, to a new QuarSnapshotDAL
		/// together with itemsPerPage.
		/// </summary>
		public IQuarSnapshot GetQuarSnapshot(int itemsPerPage)
		{
			return new QuarSnapshotDAL(this, itemsPerPage);
		}

        /// <summary>
        /// Dispatches on an exact, case-sensitive command string; what input, input2 and input3
        /// hold depends on the command. Unknown commands log a warning and return false. The
        /// approve commands catch every exception and return false. The delete commands let
        /// argument and database errors reach the caller, except deleteall, which logs each failing
        /// item and carries on.
        /// </summary>
        public bool ExecCommand(string command, object input, object input2, object input3, out object output)
        {
            output = null;

            if (command == "indexcount")
            {
                int count = ExecuteCommand.IndexCount(this, input as string);
                // A negative count returns false with output left null; otherwise output is the
                // boxed int.
                if (count < 0) return false;
                output = count;
                return true;
            }
            else if (command == "useritemcount")
            {
                // Always returns true; the count comes from ExecuteCommand.UserItemCount with
                // input read as a string.
                output = ExecuteCommand.UserItemCount(this, input as string);
                return true;
            }
            else if (command == "deleteall")
            {
                output = null;

                // input must be a string[] of item ids. The cast throws for any other type, and a
                // null array throws when enumerated.
                string[] itemids = (string[])input;

                int delcount = 0;
                debug("Delete All...");
                foreach (string itemid in itemids)
                {
                    try
                    {
                        // A null user deletes the item and all its owners. Only calls returning
                        // true are counted, so three ids with one missing give 2.
                        if (DeleteQuarItem(itemid, null)) delcount++;
                    }
                    catch (Exception ex)
                    {
                        error(ex.ToString());
                    }
                }
                debug("Delete All...OK");
                output = delcount;
                return true;
            }
            else if (command == "deleteforall")
            {
                // input is the item id and input2 the user id. A null or non-string input2 makes
                // DeleteQuarItem remove the item for every owner.
                string itemid = input as string;
                string username = input2 as string;

                debug(string.Format("Deleting Item: {0} from user: {1}",itemid,username));

                if (DeleteQuarItem(itemid, username))
                {
                    debug(string.Format("Deleted Item: {0} from user: {1}", itemid, username));
                    return true;
                }
                else
                {
                    error(string.Format("Failed to Delete Item: {0} from user: {1}", itemid, username));
                    return false;
                }
            }
            else if (command == "deleteformultipleuser")
            {
                string itemid = input as string;
                if (string.IsNullOrEmpty(itemid)) { throw new ArgumentException("Null Input"); }

                List<string> userNames;
                // input2 must be a List<string>; an array or any other type throws
                // ArgumentException.
                if ((userNames = input2 as List<string>) == null) { throw new ArgumentException("Null Input2"); }

                debug(string.Format("Deleting Item: {0} from users: {1}",itemid,userNames.Count));

                QuarItemProps qip = GetQuarItemProps(itemid);
                // A missing item returns false before any owner is touched.
                if (string.IsNullOrEmpty(qip.itemid))
                {
                    warning("Deleting Item: NOT FOUND " + itemid);
                    return false;
                }

                Stream strm = null;
                GetItemData(itemid, out strm);

                string[] users = GetQuarItemUsers(itemid);

                // No owner rows throws ApplicationException, which nothing on this path catches.
                if (users == null) throw new ApplicationException("Email has NO Users");

                List<string> filteredUsers = new List<string>();

                // Each owner id is compared with each name in input2, ignoring case through
                // ToLower. A name repeated in the list adds that owner twice, and the second
                // delete then returns false and logs a warning.
                foreach (string user in users)
                {
                    foreach(string u in userNames)
                    {
                        if (u.ToLower() == user.ToLower())
                        {
                            filteredUsers.Add(user);
                        }
                    }
                }

                if (filteredUsers.Count <= 0)
                {
                    warning("Delete Item: USER NOT FOUND " + userNames);
                    return false;
                }

                bool deleteOperations = false;

                foreach (string user in filteredUsers)
                {
                    if (DeleteQuarItem(itemid, user))
                    {
                        debug(string.Format("Deleted Item: {0} from user: {1}",itemid,user));
                        deleteOperations = true;
                    }
                    else
                    {
                        warning(string.Format("Failed to Delete Item: {0} from user: {1}", itemid, user));
                    }
                }                
                
                // The command succeeds when at least one owner delete succeeded.
                if (!deleteOperations)
                {
                    error(string.Format("Failed to Delete Item: {0}",itemid));
                }

                return deleteOperations;
            }
            else if (command == "approveall" || command == "approveuser")
            {                
                // approveall releases the item to every owner's address and deletes it completely.
                // approveuser releases it to the one owner whose id equals input2 exactly, case
                // included, and deletes only that owner row. Any exception, including the argument
                // checks, is logged and returns false.
                try
                {
                    string itemid = input as string;
                    if (string.IsNullOrEmpty(itemid)) { throw new ArgumentException("Null Input"); }

                    string userid = null;

                    if (command == "approveuser")
                    {
                        userid = input2 as string;
                        if (string.IsNullOrEmpty(userid)) { throw new ArgumentException("Null Input2"); }
                    }

                    debug("Approving Item: " + itemid);

                    QuarItemProps qip = GetQuarItemProps(itemid);
                    if (string.IsNullOrEmpty(qip.itemid))
                    {
                        warning("Approving Item: NOT FOUND " + itemid);
                        return false;
                    }

                    Stream strm = null;
                    GetItemData(itemid, out strm);

                    string[] users = GetQuarItemUsers(itemid);

                    if (users == null) throw new ApplicationException("Email has NO Users");

                    List<string> froms = new List<string>(users.Length);

                    foreach (string user in users)
                    {
                        // approveuser stops at its first match. approveall adds one address per
                        // owner, which is string.Empty for an id that has no users row.
                        if (command == "approveuser" && user == userid)
                        {
                            froms.Add(GetUserAddress(user));
                            break;
                        }
                        else if (command == "approveall")
                        {
                            froms.Add(GetUserAddress(user));
                        }
                    }

                    // No matching owner, such as approveuser with an id that does not own the
                    // item, returns false without releasing anything.
                    if (froms.Count <= 0)
                    {
                        warning("Approving Item: USER NOT FOUND " + userid);
                        return false;
                    }

                    debug("From : " + qip.itemsender + " To: " + froms.Count);

                    ExecuteCommand.Approve(strm, qip.itemsender, froms.ToArray());

                    // The stream is closed after Approve returns and before any delete runs.
                    strm.Close();
                    strm.Dispose();

                    // The result of DeleteQuarItem is not checked; the command reports success
                    // once Approve has returned.
                    if (command == "approveall")
                    {
                        DeleteQuarItem(itemid, null);
                    }
                    else
                    {
                        foreach (string user in users)
                        {
                            if (command == "approveuser" && user == userid)
                            {
                                DeleteQuarItem(itemid, user);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    error("Failed to Approve: " + ex);
                    return false;
                }
                debug("Item Approved");
                return true;
            }
            else if (command == "approvemultipleusers")
            {
                // Matches owners to the names in input2 ignoring case, releases the item once to
                // all matched addresses, then deletes each matched owner row. When the last owner
                // goes, DeleteQuarItem also deletes the item row.
                try
                {
                    string itemid = input as string;
                    if (string.IsNullOrEmpty(itemid)) { throw new ArgumentException("Null Input"); }
                    
                    List<string> userNames;
                    if ((userNames = input2 as List<string>) == null) { throw new ArgumentException("Null Input2"); }

                    debug("Approving Item: " + itemid);

                    QuarItemProps qip = GetQuarItemProps(itemid);
                    if (string.IsNullOrEmpty(qip.itemid))
                    {
                        warning("Approving Item: NOT FOUND " + itemid);
                        return false;
                    }

                    Stream strm = null;
                    GetItemData(itemid, out strm);

                    string[] users = GetQuarItemUsers(itemid);

                    if (users == null) throw new ApplicationException("Email has NO Users");

                    List<string> filteredUsers = new List<string>();
                    List<string> froms = new List<string>(users.Length);
                                        
                    foreach (string user in users)
                    {
                        foreach(string u in userNames)
                        {
                            if (u.ToLower() == user.ToLower())
                            {
                                filteredUsers.Add(user);
                                // addresses are added in the same order as filteredUsers, so a
                                // name listed twice adds its address twice.
                                froms.Add(GetUserAddress(user));
                            }
                        }
                    }

                    if (froms.Count <= 0)
                    {
                        warning("Approving Item: USER NOT FOUND " + userNames);
                        return false;
                    }

                    debug("From : " + qip.itemsender + " To: " + froms.Count);

                       ExecuteCommand.Approve(strm, qip.itemsender, froms.ToArray());

                    // Closed before the deletes, and the last owner delete also removes the item
                    // row this stream was read from.
                    strm.Close();
                    strm.Dispose();
                   
                    foreach (string user in filteredUsers)
                    {
                        DeleteQuarItem(itemid, user);                        
                    }

                    foreach (string from in froms)
                    {
                        debug("Item Approved for: " + from);
                    }
                }
                catch (Exception ex)
                {
                    error("Failed to Approve: " + ex);
                    return false;
                }

                return true;
            }
            else if (command == "approvesender")
            {
                try
                {
                    debug("input is null: " + (input == null));
                    debug("input3 is null: " + (input3 == null));

                    // input2 carries the item id for this command. input and input3 only feed the
                    // log lines and locals here, and input3 is passed through to the approveall
                    // call.
                    string originaluser = input as string;
                    string senderstr = Convert.ToString(input3); 
                    string itemid = input2 as string;

                    if (string.IsNullOrEmpty(itemid)) { throw new ArgumentException("ItemID Null"); }

                    debug("ApproveSender: " + originaluser + " > " + itemid);

                    // Delegates to approveall, so the item is released to all owners and deleted.
                    // A failure there is logged and returned.
                    bool res = ExecCommand("approveall", itemid, null, input3, out output);
                    if(!res)
                    {
                        error("Failed to Approve");
                        return false;
                    }

                    debug("ApproveSender...OK");
                }
                catch (Exception ex)
                {
                    error("Failed to approve sender " + ex);
                    return false;
                }
                return true;
            }            
 
            warning("Unknown Command: " + command);
            return false;
        }       

        /// <summary>
        /// Overload for commands that need no third input; it passes null for input3.
        /// </summary>
        public bool ExecCommand(string command, object input, object input2, out object output)
        {
            return ExecCommand(command, input, input2, null, out output);
        }
       
        /// <summary>
        /// Opens rawDataFile for reading and stores it through the stream overload. A FileStream is
        /// not a QuarStream, so that overload leaves it open, and the using block closes it even
        /// when the insert throws.
        /// </summary>
        public void AddQuarItem(string[] emailAddresses, QuarItemProps quarItemProps, string rawDataFile)
        {
            debug("QuarDAL AddQuarItem: " + rawDataFile);
            using (FileStream fs = File.OpenRead(rawDataFile))
            {
                AddQuarItem(emailAddresses, quarItemProps, fs);
            }
        }        

        /// <summary>
        /// Drops the sub-second part of the ticks, where one second is 10,000,000 ticks. For
        /// example 637,000,000,012,345,678 ticks become 637,000,000,010,000,000. The new DateTime
        /// has DateTimeKind.Unspecified, whatever Kind dt had.
        /// </summary>
        private static DateTime truncateMilliSeconds(DateTime dt)
        {
            long ticks = dt.Ticks;
            ticks -= ticks % TimeSpan.TicksPerSecond;
            return new DateTime(ticks);
        }

        /// <summary>
        /// Writes to Trace under the Quar category; warning and error add their prefix to the same
        /// channel.
        /// </summary>
        private static void debug(string msg)
        {
            Trace.WriteLine(msg, _cat);
        }

        private static void warning(string msg)
        {
            Trace.WriteLine("warning:" + msg, _cat);
        }

        private static void error(string msg)
        {
            Trace.WriteLine("error:" + msg, _cat);
        }
    }
}
