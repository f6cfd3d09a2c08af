/*
 * Serves quarantine statistics to remote callers as a MarshalByRefObject whose lease never
 * expires. The item count is cached in quarCount and refreshed by countTimer_Elapsed on demand
 * from GetNumberItems, with a refresh interval that grows with the count. The other methods read
 * the database path, size, drive free space and retention days from Config, and derive the next
 * retention time from the Quar instance's lastRetention.
 */
using System;
using System.IO;


namespace SelraNix.ML.Quar
{
    public class QuarInfo:MarshalByRefObject, IQuarInfo
    {

        private static QuarInfo _instance;
        private Quar quar;

        private volatile bool performingCount; 
        static private object _classLock=typeof(QuarInfo);
        private int quarCount= -100;
        private DateTime dtCountTimer = DateTime.Now;
        /// <summary>
        /// Only the first instance is stored in _instance and receives qw; a later instance is not
        /// stored and leaves quar unset.
        /// </summary>
        public QuarInfo (Quar qw){
            lock (_classLock)
                {
                if (_instance == null)
                    {
                    _instance = this;
                    this.quar = qw;
                }
            }
        }
        /// <summary>
        /// The performingCount flag makes overlapping calls return at once, and the lock serializes
        /// the query; any exception is swallowed, so quarCount keeps its previous value, -100 if no
        /// count has succeeded.
        /// </summary>
        private void countTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // can count more than 1 run if this takes very long
            if (performingCount)
                return;

            try
            {
                lock (this)
                {
                    performingCount = true;
                    object objQuarCount;
                    quar.ExecCommand("indexcount", "itemidshort", null, out objQuarCount);
                    int Count = Convert.ToInt32(objQuarCount);
                    quarCount = Count;
                }
            }
            catch (System.Exception)
            {
                // do not pass this up
            }
            finally
            {
                performingCount = false;
            }


        }
        
        /// <summary>
        /// Returning null gives an infinite remoting lease.
        /// </summary>
        public override object InitializeLifetimeService()
        {// Live forever
            return null;
        }
        public int GetDBSize()
        {
            string dbPath = Config.GetDBPath();
            FileInfo fInfo = new FileInfo(dbPath);
            // Integer division gives whole megabytes, e.g. 52,428,800 bytes gives 50.
            int retval = Convert.ToInt32(fInfo.Length/1024/1024);
            return retval;
        }
        
        public int GetDriveFreeSpace()
        {
            string dbDrive = Config.GetDBDrive();
            int retval = QuarHelp.GetDiskFreeSpace(dbDrive);
            return retval;
        }
        
        /// <summary>
        /// The refresh interval is 30 seconds below 100 items, 1 minute below 500, 5 minutes below
        /// 1000 and 10 minutes otherwise. For example, with 750 items last counted at 10:00:00, a
        /// call at 10:04 returns the cached value and one after 10:05 recounts.
        /// </summary>
        public int GetNumberItems()
        {
            int iM5 = 10;
            int iS60 = 0;
            if (quarCount < 100)
            {
                iM5 = 0;
                iS60 = 30;
            }
            else
            if (quarCount < 500)
            {
                iM5 = 1;
                iS60 = 0;
            }
            else
            if (quarCount < 1000)
            {
                iM5 = 5;
                iS60 = 0;
            }

            // -100 marks that no count has been taken, so the count runs at once; if it fails,
            // later calls keep retrying.
            if (quarCount == -100)
            {
                this.countTimer_Elapsed(null, null);
                dtCountTimer = DateTime.Now;
            }
            else
                if (DateTime.Now.Subtract(new TimeSpan(0, iM5, iS60)) > dtCountTimer)
                {
                    this.countTimer_Elapsed(null, null);
                    dtCountTimer = DateTime.Now;
                }

            return quarCount;
        }
        public string GetDBPath()
        {
            string retval = Config.GetDBPath();
            return retval;
        }

        public int GetRetentionDays()
        {
            // shows how many days to keep quarantined items
            int days = Config.GetRetentionDays();
            return days;
        }

        public DateTime GetNextRetentionTime()
        {
            // shows when next retention is executing
            DateTime lastRetention = this.quar.lastRetention;
            // A year of 1990 or earlier, such as the default DateTime, is treated as no retention
            // run yet, so the estimate is two hours from now.
            if (lastRetention.Year <= 1990)
                return DateTime.Now.AddMinutes(120);
            else
            {
                // The result is the last run plus 120 minutes. Example: last run at 10:00 gives
                // 12:00. A past time means the run is overdue.
                // verify retention each 2 hours
                return lastRetention.AddMinutes(120);
            }
        }
    }
}
