/*
 * Hosts the quarantine store as a remotable service that pools QuarDAL database access points
 * behind a 14-slot semaphore and a lock on the pool list. Each public lookup or update takes a DAL
 * with GetAvailableDAL, forwards the call to it, and hands it back with FreeDAL in a finally
 * block. Init must run first: it starts InitDB on its own thread, which opens the first DALs and
 * then sets dalsInited so ordinary callers stop getting the not-initialized exception, and it
 * starts five timers for the clock, stream cleanup, retention, defragmentation and search-folder
 * purge. UnInit sets shutdown, stops the timers, waits for busy DALs, closes them and shuts the
 * database engine down.
 */
namespace SelraNix.ML.Quar
{
    using System;
    using System.Collections.Generic;            
    using System.IO;
    /// <summary>
    /// Derives from MarshalByRefObject so remote callers reach this object by reference rather than
    /// receiving a copy.
    /// </summary>
    public class Quar : System.MarshalByRefObject, IQuar, global::ML.Remoting.IRemotingComponent
    {
        /// <summary>
        /// typeof(Quar) is used as the monitor for both the constructor and CreateInstance, so both
        /// check and set _instance under the same lock.
        /// </summary>
        private static Object _classLock = typeof(Quar);
        internal static string _cat = "Quar";
        private const int maxDals = 14;                                                         // maximum number of accesss points to the quar database
        public const int _RetentionInterval = 120;

        /// <summary>
        /// Holds the first Quar ever constructed; later constructions leave it unchanged, and the
        /// search-folder purge hands this instance, not the current object, to SFAutoPurge.
        /// </summary>
        private static Quar _instance;

        private System.Timers.Timer clockTimer;
        private System.Timers.Timer retentionTimer;
        private System.Timers.Timer defragTimer;
        private System.Timers.Timer cleanupTimer;
        /// <summary>
        /// Set only by UnInit and read by GetAvailableDAL, the clock timer and the retention loop;
        /// volatile so timer threads see the write without taking a lock.
        /// </summary>
        internal volatile bool shutdown = false;
        private QuarInfo quarInfo = null;
        private System.Timers.Timer retentionSFTimer;
        internal volatile bool SfRetention = false;
        internal object SfRetentionLockObj = new object();
        internal DateTime LastSfRetention = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        /// <summary>
        /// True while a retention pass runs; both the timer handler and the runretentionnow command
        /// return early when it is set.
        /// </summary>
        internal volatile bool _retention = false;
        /// <summary>
        /// Stamped at the start of each retention pass, before the clock check that may skip the
        /// pass.
        /// </summary>
        internal DateTime lastRetention = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        internal object _retentionLockObj = new object();
        /// <summary>
        /// Because the semaphore is named, any process that opens "QuarDALCount" shares the same 14
        /// slots; if it already exists, the counts given here are ignored.
        /// </summary>
        private System.Threading.Semaphore dalcount = new System.Threading.Semaphore(maxDals, maxDals, "QuarDALCount");
        /// <summary>
        /// Stamped only after Defragment(true) returns, and only if it did not throw.
        /// </summary>
        private DateTime lastDefragStart = new DateTime(2000, 1, 1, 0, 0, 0, 0);
        /// <summary>
        /// Grows only when every pooled DAL is busy, so in this process it stays at or below
        /// maxDals entries; guarded by locking on the list itself.
        /// </summary>
        internal List<QuarDAL> quarDals = new List<QuarDAL>();

        private MEC.Configuration.Base.IRemotingHelper remoteHelper;
        private MEC.Configuration.Base.CentralizedItemsObj quarHost;
        /// <summary>
        /// The remoting helper is resolved once, but the quarantine settings are fetched again on
        /// every read, so a changed centralization status is seen on the next retention pass.
        /// </summary>
        public MEC.Configuration.Base.CentralizedItemsObj QuarHost
        {
            get 
            {
                
                if (remoteHelper == null)
                {
                    MEC.RemotingActivator ra = new MEC.RemotingActivator();
                    remoteHelper = (MEC.Configuration.Base.IRemotingHelper)ra.GetObject(typeof(MEC.Configuration.Base.IRemotingHelper));
                }
                quarHost = remoteHelper.GetCentralizationSettings().QuarantineSettings;
                return quarHost;
        }}

        /// <summary>
        /// Streams returned by GetItemData, keyed by a fresh GUID string; cleanupTimer closes and
        /// drops entries older than 10 minutes.
        /// </summary>
        private Dictionary<string, StreamDTContainer> itemDataStreams = new Dictionary<string, StreamDTContainer>();

        /// <summary>
        /// Pairs a stream with its registration time so the cleanup timer can age it out.
        /// </summary>
        private class StreamDTContainer
        {
            //var's
            private System.IO.Stream _stream = null;
            private DateTime _dt = DateTime.Now;

            //ctor
            public StreamDTContainer(System.IO.Stream s, DateTime dt)
            {
                _stream = s;
                _dt = dt;
            }

            /// <summary>
            /// The field initializer has already set _dt to DateTime.Now, so this form stamps the
            /// construction time.
            /// </summary>
            public StreamDTContainer(System.IO.Stream s)
            {
                _stream = s;
            }

            //methods&props
            public System.IO.Stream FStream
            {
                get { return _stream; }
            }

            public DateTime DTCreate
            {
                get { return _dt; }
            }
        }

        /// <summary>
        /// Returns an instance
        /// </summary>
        public Quar()
        {
            // Only the first instance is kept; constructing more Quar objects does not replace it.
            lock (_classLock)
            {
                if(_instance == null)
                {
                    _instance = this;
                }
            }
        }

        /// <summary>
        /// Returning null gives the remoting lease an infinite lifetime, so the service object is
        /// never collected while remote clients hold references.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }
        /// <summary>
        /// Returns the stored instance, constructing one only if none exists yet.
        /// </summary>
        public static Quar CreateInstance()
        {
            lock (_classLock)
            {
                if (_instance == null)
                {
                    _instance = new Quar();
                    
                }
            }
            return _instance;
        }


        /// <summary>
        /// Hands out a pooled QuarDAL, holding one semaphore slot per caller, with at most maxDals
        /// (14) out at once. On return q is null if shutdown is set or creating a new DAL failed
        /// with a non-JET exception. A JetException is rethrown to the caller with q null; a
        /// failed creation gives its slot back either way. Every caller must
        /// pass q to FreeDAL in a finally block, even when q is null.
        /// </summary>
        internal void GetAvailableDAL(out QuarDAL q, Boolean skipCheck = false)
        {
            q = null;

            // Checked before WaitOne, so a caller arriving after shutdown never blocks on the
            // semaphore.
            if (shutdown) return;
            // In this class only InitDB passes skipCheck, because it must open DALs before
            // dalsInited is set.
            if (!dalsInited && !skipCheck) throw new ApplicationException("Quarantine not initialized!");

            // wait until there is an spot in the queue
            dalcount.WaitOne();

            // enter critical section
            lock (quarDals)
            {
                // Checked again under the lock because UnInit may have started while this thread
                // waited for a slot.
                if (shutdown) return;

                // check for a freed up access point
                for (int i = 0; i < quarDals.Count; i++)
                {
                    // The first idle DAL in list order is reused, so a new one is opened only when
                    // every pooled DAL is busy.
                    if (!quarDals[i].inUse)
                    {
                        q = quarDals[i];
                        q.inUse = true;
                        break;
                    }
                }

                // create a new access point
                if (q == null)
                {
                    // QuarInit runs while the pool lock is held, so other callers wait for the new
                    // DAL to open or fail.
                    q = new QuarDAL();
                    try
                    {
                        q.QuarInit();
                    }
                    catch (ESE.JetException e)
                    {
                        // Each JET error code only selects a log message; every branch then
                        // reaches the same release and rethrow.
                        if (e.ErrorCode == -1216)
                        {
                            error("Database Error! Rename the Logs Folder'");
                        }
                        else if (e.ErrorCode == -1018)
                        {
                            error("Database Error! Repair the Database using 'esentutl.exe /p quarantine.edb'");
                        }
                        else if (e.ErrorCode == (int)ESE.JET_Error.TableLocked)
                        {
                            debug("Table Locked...will try again later " + e.ToString());
                        }
                        else if (e.ErrorCode == (int)ESE.JET_Error.ObjectNotFound)
                        {
                            debug("Table NOT Found...Delete database and try again " + e.ToString());
                        }
                        else if (e.ErrorCode == -1101)
                        {
                            error(e.ToString());
                        }
                        else
                        {
                            error("Database Error! Try Repairing the Database using esentutl.exe : " + e);
                        }
                        // The failed DAL is not pooled: its semaphore slot is released here, and
                        // the caller's FreeDAL(null) returns at once.
                        q = null;
                        dalcount.Release();
                        throw e;
                    }
                    catch (Exception e)
                    {
                        error("Failed to Initialise Quar " + e);
                        // A failed creation returns null and releases the semaphore slot it took.
                        q = null;
                        dalcount.Release();
                        return;
                    }

                    // The new DAL goes to this caller at once and joins the pool for later reuse.
                    q.inUse = true;
                    quarDals.Add(q);
                }
            }
            return;
        }

        internal void FreeDAL(QuarDAL q)
        {
            // Null is ignored without a Release, so a failed GetAvailableDAL that already gave its
            // slot back is not released twice.
            if (q == null) return;
            // inUse is cleared before the slot is released, so a caller woken by Release finds
            // this DAL idle instead of opening another.
            q.inUse = false;
            // add spot back to queue
            dalcount.Release();
        }

        //
        // QARW interface - not used here
        //
        public void QuarInit()
        {
            // The interface lifecycle calls are refused; the service is started and stopped only
            // through Init and UnInit.
            throw new ApplicationException("QuarInit Method Not Allowed");
        }

        public void QuarUnInit()
        {
            throw new ApplicationException("QuarUnInit Method Not Allowed");
        }

        //
        // IQuarLookup
        //

        public void GetQuarStream(String fname, out System.IO.Stream strm)
        {
            // Shared pattern of the lookups below: q is null until GetAvailableDAL assigns it, so
            // FreeDAL in the finally does nothing if no DAL was obtained.
            QuarDAL q = null;
            try
            {
                GetAvailableDAL(out q);
                q.GetQuarStream(fname, out strm);
            }
            finally 
            {
                FreeDAL(q);
            }
        }

        /// <summary>
        /// Adds one item for the given addresses on a pooled DAL; the stream overload is also the
        /// target of the file-path overload further down.
        /// </summary>
        public void AddQuarItem(String[] emailAddresses, QuarItemProps quarItemProps, System.IO.Stream strm)
        {
            QuarDAL q = null;
            try
            {
                GetAvailableDAL(out q);
                q.AddQuarItem(emailAddresses, quarItemProps, strm);
            }
            finally
            {
                FreeDAL(q);
            }
        }

        public void AddQuarUserProps(string emailAddress, string userId)
        {
            QuarDAL q = null;
            try
            {
                GetAvailableDAL(out q);
                q.AddQuarUserProps(emailAddress, userId);
            }
            finally
            {
                FreeDAL(q);
            }
        }

        /// <summary>
        /// The return value is computed before the finally runs, so the DAL is freed only after the
        /// lookup completes.
        /// </summary>
        public QuarItemProps GetQuarItemProps(String itemid)
        {
            QuarDAL q = null;
            try
            {
                GetAvailableDAL(out q);
                return q.GetQuarItemProps(itemid);
            }
            finally
            {
                FreeDAL(q);
            }
        }

        /// <summary>
        /// Looks up a user id by e-mail address; GetUserAddress below does the reverse mapping.
        /// </summary>
        public String GetUserId(String emailAddress)
        {
            QuarDAL q = null;
            try
            {
                GetAvailableDAL(out q);
                String ret = q.GetUserId(emailAddress);
                return ret;
            }
            finally
            {
                FreeDAL(q);
            }
        }

        public String GetUserAddress(String userId)
        {
            QuarDAL q = null;
            try
            {
                GetAvailableDAL(out q);
                String ret = q.GetUserAddress(userId);
                return ret;
            }
            finally
            {
                FreeDAL(q);
            }
        }

        /// <summary>
        /// Returns the user ids tied to an item; the retention pass uses the same DAL call to
        /// decide on post-quar copies.
        /// </summary>
        public String[] GetQuarItemUsers(String itemid)
        {
            QuarDAL q = null;
            try
            {
                GetAvailableDAL(out q);
                String[] ret = q.GetQuarItemUsers(itemid);
                return ret;
            }
            finally
            {
                FreeDAL(q);
            }
        }

        public Dictionary<string, string> GetAllUsers()
        {
            QuarDAL q = null;
            try
            {
                GetAvailableDAL(out q);
                return q.GetAllUsers();
            }
            finally
            {
                FreeDAL(q);
            }
        }

        /// <summary>
        /// Besides returning the item's stream, registers the same stream object in
        /// itemDataStreams, so cleanupTimer closes it about 10 to 20 minutes later whether or not
        /// the caller has finished with it.
        /// </summary>
        public void GetItemData(String itemId, out System.IO.Stream strm)
        {
            QuarDAL q = null;
            try
            {
                GetAvailableDAL(out q);
                q.GetItemData(itemId, out strm);
                // A null stream is not registered.
                if (strm == null)
                {
                    return;
                }
                // The GUID key only keeps entries distinct; it is not handed back to the caller.
                Guid g = Guid.NewGuid();
                string ss = g.ToString();

                bool fLocked = false;
                try
                {
                    // The ref flag form makes Exit run only if Enter actually took the lock.
                    System.Threading.Monitor.Enter(itemDataStreams, ref fLocked);//lock
                    itemDataStreams.Add(ss, new StreamDTContainer(strm));//alloc
                }
                finally
                {
                    if (fLocked)
                        System.Threading.Monitor.Exit(itemDataStreams);//release the lock
                }
            }
            finally 
            {
                FreeDAL(q);
            }
        }

        /// <summary>
        /// ret is assigned inside the try and read after the finally; if GetAvailableDAL throws,
        /// the exception leaves before ret is read.
        /// </summary>
        public List<string> GetAllServernames()
        {
            QuarDAL q = null;
            List<string> ret;
            try
            {
                GetAvailableDAL(out q);
                ret = q.GetAllServernames();
            }
            finally 
            {
                FreeDAL(q);
            }
            return ret;
        }


        /// <summary>
        /// user is passed through to the DAL; the retention pass calls the same DAL method with
        /// null.
        /// </summary>
        public bool DeleteQuarItem(String itemid, String user)
        {
            QuarDAL q = null;
            try
            {
                GetAvailableDAL(out q);
                return q.DeleteQuarItem(itemid, user);
            }
            finally 
            {
                FreeDAL(q);
            }
        }

        /// <summary>
        /// Reads the clock value that clockTimer advances once an hour; retention turns its day
        /// count into the same hourly units.
        /// </summary>
        public int GetClockTime()
        {
            QuarDAL tsptrQ = null;
            try
            {
                GetAvailableDAL(out tsptrQ);
                return tsptrQ.GetClockTime();
            }
            finally    
            {
                FreeDAL(tsptrQ);
            }
        }

        public int IncClockTime()
        {
            // Callers cannot advance the clock through the service; only clockTimer does, via the
            // DAL.
            throw new ApplicationException("Method Not Allowed");
        }

        /// <summary>
        /// The snapshot is given a null DAL, so it does not take a slot from this pool.
        /// </summary>
        public IQuarSnapshot GetQuarSnapshot(int itemsPerPage)
        {
            // note: the snapshot will create one extra access point all on its own
            QuarSnapshotDAL ss = new QuarSnapshotDAL(null, itemsPerPage);
            return new QuarSnapshot(this, ss);
        }

        /// <summary>
        /// Two commands are handled here without a DAL; any other command is forwarded to a pooled
        /// DAL.
        /// </summary>
        public bool ExecCommand(String command, Object input, Object input2, out Object output)
        {
            if (command == "quarinfo")
            {
                // QuarInfo is created on the first request and the same object is returned
                // afterwards.
                if (quarInfo == null) quarInfo = new QuarInfo(this);
                output = quarInfo;
                return true;
            }
            else if (command == "runretentionnow")
            {
                output = true;
                // Output false means a pass is already running and nothing new was started.
                if (_retention)
                {
                    output = false;
                    return true;
                }

                debug("Running Retention now...");
                // Runs the whole retention pass synchronously on the caller's thread before
                // returning.
                retentionTimer_Elapsed(null, null);
                return true;
            }

            QuarDAL q = null;
            try
            {
                GetAvailableDAL(out q);
                return q.ExecCommand(command, input, input2, out output);
            }
            finally
            {
                FreeDAL(q);
            }
        }

        /// <summary>
        /// Returns true right away; the DALs are opened later on the InitDB thread, and until then
        /// calls without skipCheck throw.
        /// </summary>
        public bool Init(String ConfigDir)
        {
            debug("Init");

            // initialize internal databases
            System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(InitDB));
            t.Start();

            //clockTimer
            clockTimer = new System.Timers.Timer();
            clockTimer.Elapsed += new System.Timers.ElapsedEventHandler(clockTimer_Elapsed);
            // The clock advances once per hour, which the retention pass relies on when it
            // multiplies days by 24.
            clockTimer.Interval = 60000 * 60; // 60 minutes
            clockTimer.AutoReset = true;
            clockTimer.Start();

            cleanupTimer = new System.Timers.Timer();
            cleanupTimer.Elapsed += new System.Timers.ElapsedEventHandler(cleanupTimer_Elapsed);
            // Streams registered by GetItemData are checked every 10 minutes.
            cleanupTimer.Interval = 60000 * 10; // 10 minutes
            cleanupTimer.AutoReset = true;
            cleanupTimer.Start();

            //retentionTimer
            retentionTimer = new System.Timers.Timer();
            retentionTimer.Elapsed += new System.Timers.ElapsedEventHandler(retentionTimer_Elapsed);
            // With AutoReset set, a new pass can fire while the last one runs; the _retention flag
            // and lock handle that.
            retentionTimer.Interval = 60000 * 60 * 2; // 2 hours
            retentionTimer.AutoReset = true;
            retentionTimer.Start();

            defragTimer = new System.Timers.Timer();
            defragTimer.Elapsed += new System.Timers.ElapsedEventHandler(defragTimer_Elapsed);
            defragTimer.Interval = 3600000.0 * 6; // 6 hrs
            defragTimer.AutoReset = true;
            defragTimer.Start();

            retentionSFTimer = new System.Timers.Timer();
            retentionSFTimer.Elapsed += new System.Timers.ElapsedEventHandler(retentionSFTimer_Elapsed);
            try
            {
                System.Configuration.AppSettingsReader ar = new System.Configuration.AppSettingsReader();
                Object timeOut = ar.GetValue("SFAutoPurge", typeof(string));
                // The setting is in minutes; for example "30" gives 30 * 60 * 1000 = 1,800,000 ms.
                // A missing key, a non-numeric value or a result the timer rejects ends in the
                // catch.
                retentionSFTimer.Interval = Convert.ToInt32(timeOut) * 60 * 1000;//convert to milli
                debug("Search Folder Retention Timer: " + (retentionSFTimer.Interval / 1000.0 / 60.0) + " minutes");
            }
            catch (Exception e)
            {
                error("Cannot Get Search Folder Retention Timer using default 720 minutes: " + e);
                // 720 minutes is 43,200,000 ms.
                retentionSFTimer.Interval = 720 * 60000;//twice a day
            }
            retentionSFTimer.AutoReset = true;
            retentionSFTimer.Start();

            debug("Init..OK");
            return true;
        }


        /// <summary>
        /// Creates a new purger on each tick, gives it the current clock value, and starts it on
        /// this timer thread.
        /// </summary>
        private void retentionSFTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            debug("SF AutoPurge timer elapsed");
            SFAutoPurge p = new SFAutoPurge(_instance);
            p.GetClockTime = this.GetClockTime();
            p.StartAutoPurge();
            p = null;
        }
        /// <summary>
        /// Set by InitDB once its DALs are opened; until then GetAvailableDAL throws for callers
        /// that do not pass skipCheck.
        /// </summary>
        private volatile bool dalsInited = false;
        private void retentionTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // When quarantine is centralized on a remote host, no retention runs here.
            if (QuarHost.Status == MEC.Configuration.Base.CentralizationStatus.remote) return;

            QuarDAL q = null;
            // A pass already in progress means this tick does nothing.
            if (_retention) return; // Added to mimic QSS feature

            // get list of post-quar users
            int pqEnable;
            String pqPath;
            Dictionary<String, int> postQuarUsers;

            try
            {
                // Loads the post-quar mode, the folder for saved copies and the listed addresses;
                // any failure skips the whole pass.
                QuarHelp.QuarSave("QuarPost",out pqEnable, out pqPath, out postQuarUsers);
            }
            catch (Exception ex)
            {
                error("QuarWorker rent" + ex);
                return;
            }


            // retention
            lock (_retentionLockObj)
            {
                // The lock serializes passes, and the finally below clears _retention and frees
                // the DAL even on the early returns.
                try
                {
                    _retention = true;

                    debug("Retention Timer...");
                    lastRetention = System.DateTime.Now;

                    // determine if anything in the database needs to be deleted
                    int currentTime = GetClockTime();
                    int retentionTime = Config.GetRetentionDays();
                    // Clock ticks are hours, so days times 24 moves the clock back to the cutoff;
                    // with clock 1000 and 30 days, 1000 - 720 = 280 and items aged 280 or less go.
                    // With clock 500 the result is -220, so the pass is skipped.
                    currentTime -= (retentionTime) * 24;
                    if (currentTime <= 0)
                    {
                        debug("Retention Timer...skipping");
                        return;
                    }

                    GetAvailableDAL(out q);

                    if (shutdown) return;
                    if (q == null)
                    {
                        error("Failed to get DAL");
                        return;
                    }


                    // Uses the DAL this pass already holds, with pages of 50 items.
                    IQuarSnapshot ss = new QuarSnapshotDAL(q, 50);
                    // The filter selects the items whose itemage is at or below the cutoff, and every
                    // selected item is deleted below.
                    ss.Generate("itemage", new Filter("itemage", currentTime.ToString(), currentTime.ToString()), CompareFields.LessThanEqual);
                    debug("Deleting items <= " + currentTime);

                    // Put in a list to avoid problems with deleting and retained records
                    List<KeyValuePair<String, DateTime>> l = new List<KeyValuePair<string, DateTime>>();
                    l.AddRange(ss.GetIDList());
                    if (ss is IDisposable) ((IDisposable)ss).Dispose();

                    Dictionary<string, string> users = null;
                    // pqEnable 0 or less skips every post-quar step, and then only deletion
                    // happens.
                    if (pqEnable > 0)
                    {
                        // Maps a user id to an address. The post-quar check below takes an id
                        // missing from this map, such as a user added since, as not listed.
                        users = q.GetAllUsers();
                        // The save folder is created on demand, so a missing path does not stop
                        // the pass.
                        if (!System.IO.Directory.Exists(pqPath))
                            System.IO.Directory.CreateDirectory(pqPath);
                    }

                    foreach (KeyValuePair<String, DateTime> kvp in l)
                    {
                        // check shutdown
                        String id = kvp.Key;

                        if (shutdown)
                        {
                            break;
                        }

                        // With pqEnable 1 the first user whose address appears in postQuarUsers
                        // sets saveCopy; with pqEnable 2 the first user that does not pass that
                        // test sets it.
                        if (pqEnable > 0) // post quar
                        {
                            bool saveCopy = false;
                            string[] id_users = q.GetQuarItemUsers(id);
                            if (id_users != null)
                            {
                                foreach (string id_u in id_users)
                                {
                                    string id_address;
                                    if (users.TryGetValue(id_u, out id_address) && postQuarUsers.ContainsKey(id_address))
                                    {
                                        if (pqEnable == 1)// 1:only to-addres, 2:to or cc-address
                                        {
                                            saveCopy = true;
                                            break;
                                        }
                                    }
                                    else if (pqEnable == 2)
                                    {
                                        saveCopy = true;
                                        break;
                                    }
                                }
                            }
                            if (saveCopy)// save email 
                            {
                                // A fresh GUID file name means saved copies never overwrite one
                                // another.
                                String fileName = System.Guid.NewGuid() + ".txt";

                                debug("PostQuar Saving Email to " + fileName);

                                // copy file from stream
                                QuarHelp.SaveItemData(q, id, System.IO.Path.Combine(pqPath, fileName));

                            }
                        }
                        // Each item is deleted whether or not a copy was saved.
                        q.DeleteQuarItem(id, null);
                    }

                    debug("Retention Timer...OK");
                }
                catch (Exception ex)
                {
                    error("Retention Timer: " + ex);
                }
                finally
                {
                    // FreeDAL accepts null, covering the returns that happen before a DAL is
                    // taken.
                    FreeDAL(q);
                    _retention = false;
                }
            }
        }

        /// <summary>
        /// Runs under the same lock GetItemData takes, so registration and cleanup never
        /// interleave.
        /// </summary>
        private void cleanupTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // check streams
            lock (itemDataStreams)
            {
                if (itemDataStreams.Count > 0)
                {
                    // Keys are copied first because removing from a Dictionary while enumerating
                    // it throws.
                    List<string> l = new List<string>();
                    foreach (string key in itemDataStreams.Keys)
                    {
                        l.Add(key);
                    }

                    for (int i = 0; i < l.Count; i++)
                    {
                        String key = l[i];
                        DateTime dt = itemDataStreams[key].DTCreate;
                        // With a stream registered at 12:00, a tick at 12:08 keeps it and a tick
                        // at 12:18 closes it.
                        if ((dt.AddMinutes(10) < System.DateTime.Now))
                        {
                            try
                            {
                                System.IO.Stream strm = itemDataStreams[key].FStream;
                                if (strm.CanRead)
                                {
                                    strm.Close();
                                    strm.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                error("Failed to Cleanup Stream: " + ex);
                            }
                            // The entry is removed even when closing failed or the stream was no
                            // longer readable.
                            itemDataStreams.Remove(key);
                        }
                    }

                    l.Clear();
                }
            }
        }

        private void defragTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs every 6 hours on a pooled DAL; errors are only logged.
            QuarDAL q = null;
            try
            {
                debug("Defragment Start");
                GetAvailableDAL(out q);
                q.Defragment(true);

                lastDefragStart = System.DateTime.Now;

                debug("Defragment Start..OK");
            }
            catch (Exception ex)
            {
                error("Defrag Exception " + ex);
            }
            finally
            {
                FreeDAL(q);
            }
        }

        /// <summary>
        /// Safe to call only after Init, since it stops the timers Init created.
        /// </summary>
        public void UnInit()
        {
            // From here on GetAvailableDAL returns null, so the timers and new callers stop taking
            // DALs.
            shutdown = true;
            debug("Quar UnInit");

            // Note that this call recovers db engine resources such as file handles, but not session handles
            try
            {
                QuarDAL.PrepareShutDown();
            }
            catch (ESE.JetException e)
            {
                error("Prepare ShutDown failed: " + e);
            }

            // stop timer
            clockTimer.Stop();
            cleanupTimer.Stop();
            retentionTimer.Stop();
            defragTimer.Stop();
            retentionSFTimer.Stop();

            // let all threads using the db quit
            System.Threading.Thread.Sleep(500);

            // Logged count covers every DAL opened since start, idle or busy.
            debug("NumberDALS: " + quarDals.Count);

            lock (quarDals)
            {
                foreach (QuarDAL q in quarDals)
                {
                    try
                    {
                        int count = 0;
                        // The pool lock stays held while polling, so callers waiting on the lock
                        // get it only after teardown and then return null because shutdown is set.
                        while (q.inUse == true)
                        {
                            if (count++ % 20 == 0)//every 8 secs
                                debug("Waiting DAL in use...");
                            System.Threading.Thread.Sleep(400);
                            if (count > 200)//80 secs
                                break;//dont wait forever
                        }
                        // QuarUnInit is called even when the wait gave up on a DAL still in use.
                        q.QuarUnInit();
                    }
                    catch (Exception e)
                    {
                        error("QuarUnInit Error: " + e);
                    }
                }
                // The list is emptied so no closed DAL can be handed out again.
                quarDals.Clear();
            }

            // Note this call shuts down the whole db engine
            try
            {
                // Runs after every DAL is closed, since it stops the whole database engine.
                QuarDAL.ShutDown();
                debug("Quar UnInit..OK");
            }
            catch (ESE.JetException e)
            {
                error("ShutDown failed: " + e);
            }

        }

        /// <summary>
        /// On each tick the persisted clock moves forward by one step through a pooled DAL.
        /// </summary>
        private void clockTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            QuarDAL tsptrQ = null;
            try
            {
                if (shutdown) return;
                GetAvailableDAL(out tsptrQ);
                // A null DAL means shutdown began or a new DAL failed to open; that hour's step is
                // skipped.
                if (tsptrQ == null)
                {
                    warning("Clock Update Skipped");
                    return;
                }

                int clockTime = tsptrQ.IncClockTime();
                debug("Clock Time: " + clockTime);
            }
            catch (Exception ex)
            {
                error("Increment Clock Failed: " + ex);
            }
            finally
            {
                FreeDAL(tsptrQ);
            }
        }

        /// <summary>
        /// Runs on the thread started by Init and holds the pool lock; the nested lock in
        /// GetAvailableDAL is taken again by the same thread, which Monitor allows.
        /// </summary>
        private void InitDB()
        {
            try
            {
                // Grab all the available DALs to force initialisation after
                // everything is ready

                lock (quarDals)
                {
                    debug("InitDB...");
                    System.Collections.Generic.List<QuarDAL> l = new System.Collections.Generic.List<QuarDAL>();

                    try
                    {
                        // maxDals / 2 is 7; each DAL stays held while the next is requested, so
                        // none is idle and seven separate DALs are opened.
                        for (int i = 0; i < maxDals / 2; i++)
                        {
                            try
                            {
                                QuarDAL tsptrQ = null;
                                GetAvailableDAL(out tsptrQ, true);
                                if (tsptrQ != null) l.Add(tsptrQ);
                            }
                            catch (ESE.JetException e)
                            {
                                // A locked table ends the loop early without rethrowing; any other
                                // JET error goes to the outer catch.
                                if (e.ErrorCode == (int)ESE.JET_Error.TableLocked)//table locked, dont finish boot 
                                {
                                    return;
                                }
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        // Free access points
                        foreach (QuarDAL q in l)
                        {
                            FreeDAL(q);
                        }
                        // Set in the finally, so ordinary callers are let in even after an early
                        // return or an error.
                        dalsInited = true;
                    }
                }
                debug("InitDB...OK");
            }
            catch (Exception ex)
            {
                // Startup failures are logged at debug level only.
                debug("Start Exception " + ex);
            }
        }

        /// <summary>
        /// All three log helpers write to Trace under the "Quar" category; warning and error only
        /// add a prefix.
        /// </summary>
        internal static void debug(String msg)
        {
            System.Diagnostics.Trace.WriteLine(msg, _cat);
        }

        internal static void warning(String msg)
        {
            System.Diagnostics.Trace.WriteLine("warning:" + msg, _cat);
        }

        internal static void error(String msg)
        {
            System.Diagnostics.Trace.WriteLine("error:" + msg, _cat);
        }

        //
        // RemoteInterface
        //

        #region IQuar Members


        public void AddQuarItem(string[] emailAddresses, QuarItemProps quarItemProps, string rawDataFile)
        {
            debug("QuarWorker AddQuarItem: " + rawDataFile);

            // The file is opened read-only and closed by the using block once AddQuarItem returns.
            using (FileStream file = System.IO.File.OpenRead(rawDataFile))
            {
                AddQuarItem(emailAddresses, quarItemProps, file);
            }
        }
        #endregion

        #region IQuar Members


        public bool ExecCommand(string command, object input, object input2, object input3, out object output)
        {
            // A null third input falls back to the three-argument overload, which handles the same
            // two built-in commands.
            if (input3 == null)
            {
                return this.ExecCommand(command, input, input2, out output);
            }
            if (command == "quarinfo")
            {
                if (quarInfo == null) quarInfo = new QuarInfo(this);
                output = quarInfo;
                return true;
            }
            else if (command == "runretentionnow")
            {
                output = true;
                if (_retention)
                {
                    output = false;
                    return true;
                }

                debug("Running Retention now...");
                retentionTimer_Elapsed(null, null);
                return true;
            }

            QuarDAL q = null;
            try
            {
                GetAvailableDAL(out q);
                return q.ExecCommand(command, input, input2, input3, out output);
            }
            finally
            {
                FreeDAL(q);
            }
        }

        #endregion
    }
}
