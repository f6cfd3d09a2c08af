/*
 * Runs as a service plugin that periodically deletes old reporting rows. Init reads the tick
 * interval in minutes from app settings. Start launches a worker thread, which creates a timer
 * that calls CheckDBMaintenance first after one minute and then once per interval. Stop signals
 * the shared AutoResetEvent, and the worker then disposes the timer and closes the event. Each
 * tick fetches centralization and reporting settings through a remoting helper and, when allowed,
 * runs four deletes in one transaction against either SQL Server or Firebird, serialized by the
 * static objLock.
 */
using System;
using System.Data;
using FirebirdSql.Data.FirebirdClient;

using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;

using ML.Svc;
using System.Data.SqlClient;
using System.Configuration;

using MEC.Configuration.Base;
using System.Data.Common;


namespace SelraNix.ML.DB.Maint
{
    [Serializable]
    public class DBMaintClass : IServicePlugin
    {
        /// <summary>
        /// Category passed with every Trace message from this class, so its output can be filtered
        /// together.
        /// </summary>
        private const string CATEGORY = "DBMaint";

        /// <summary>
        /// Minutes between timer ticks. 360 is the fallback used when the setting cannot be read,
        /// and it becomes 360 * 60 * 1000 = 21,600,000 ms, six hours.
        /// </summary>
        private int m_iTimeInterval = 360;
        /// <summary>
        /// Shared by Stop and the worker thread: Stop sets it, and the worker waits on it and then
        /// closes it.
        /// </summary>
        private AutoResetEvent m_autoEvent;
        /// <summary>
        /// Assigned on each tick that reaches the retention step, and read by both purge routines,
        /// which therefore run only after that assignment.
        /// </summary>
        private ReportingConfigurationObj _reportingSettings = null;

        #region IServicePlugin Members
        public string GetPluginName()
        {
            return ("SelraNix.ML.DB.Maint.DBMaintClass");
        }

        /// <summary>
        /// The host argument is not used. Any failure to read or convert the setting, such as a
        /// missing key or non-numeric text, is traced and resets the interval to 360, so Init
        /// always returns true.
        /// </summary>
        public bool Init(IServiceHost host)
        {
            Trace.WriteLine("DBMaintClass module initializing ...", CATEGORY);
            try
            {
                AppSettingsReader appReader = new AppSettingsReader();
                m_iTimeInterval = Convert.ToInt32(appReader.GetValue("ReportingDBRetentionTimeInterval", typeof(string)));
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("ERROR[Init]:" + e.Message, CATEGORY);
                m_iTimeInterval = 360;
            }

            Trace.WriteLine("Time interval: " + m_iTimeInterval.ToString() + "mins", CATEGORY);

            return (true);
        }

        /// <summary>
        /// Returns false only if creating or starting the thread throws. Stop needs Start to have
        /// run first, because Start is where the event is created.
        /// </summary>
        public bool Start()
        {
            try
            {
                Trace.WriteLine("DBMaintClass starting up ...", CATEGORY);
                Thread thrdDisp = new Thread(new ThreadStart(PluginThread));
                thrdDisp.Name = "DBMaintClassThread";
                // A foreground thread keeps the process alive until Stop releases it.
                thrdDisp.IsBackground = false;
                // Created before the thread runs, so that a Stop that comes at once still finds it.
                m_autoEvent = new AutoResetEvent(false);
                thrdDisp.Start();

                return (true);
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("ERROR[Start]: " + e.Message, CATEGORY);
                return (false);
            }
        }

        /// <summary>
        /// Owns the timer for its whole life and blocks until Stop signals, so the timer exists
        /// exactly while this thread waits.
        /// </summary>
        private void PluginThread()
        {
            TimerCallback tcb = CheckDBMaintenance;

            // The due time of 60000 ms delays the first check by one minute, and the period
            // converts minutes to milliseconds. Per the Timer contract, a period of 0 fires the
            // callback once only. Callbacks run on thread-pool threads, so ticks can overlap,
            // which is what objLock guards against.
            System.Threading.Timer timer = new System.Threading.Timer(tcb, null, 60000, m_iTimeInterval * 60 * 1000);

            // A timeout of -1 waits with no limit.
            m_autoEvent.WaitOne(-1, false);

            //dispose of timer
            timer.Dispose();
            // Disposing the timer stops further ticks, but a tick already in progress is not
            // waited for.
            m_autoEvent.Close();

            Trace.WriteLine("ScheduleTimer disposed...", CATEGORY);
        }

        /// <summary>
        /// Returns right after signalling, without waiting for the worker thread to finish.
        /// </summary>
        public void Stop()
        {
            Trace.WriteLine("DBMaintClass stopping ...", CATEGORY);
            // The worker thread closes the event once it has seen it.
            m_autoEvent.Set();
        }
        /// <summary>
        /// Timer callback. Exceptions from the remoting lookup or from settings access are caught
        /// here and traced, so one failed tick does not stop later ones.
        /// </summary>
        private void CheckDBMaintenance(Object stateInfo)
        {
            try
            {
                Trace.WriteLine("RemotingActivator Before Init", CATEGORY);
                MEC.RemotingActivator oActivator = new MEC.RemotingActivator();
                Trace.WriteLine("IRemoting Before Init", CATEGORY);
                IRemotingHelper remotingObj = (IRemotingHelper)oActivator.GetObject(typeof(MEC.Configuration.Base.IRemotingHelper));
                Trace.WriteLine("IRemoting After Init: is null? " + (remotingObj == null).ToString(), CATEGORY);

                CentralizationObj _centralizedSettings = remotingObj.GetCentralizationSettings();
                Trace.WriteLine("Centralized Reporting Status: " + _centralizedSettings.ReportingSettings.Status.ToString(), CATEGORY);
                // Only the DeployTo and DeployFrom statuses lead to a purge. Every other status
                // just traces and returns.
                if (_centralizedSettings.ReportingSettings.Status == CentralizationStatus.DeployTo || _centralizedSettings.ReportingSettings.Status == CentralizationStatus.DeployFrom)
                {
                    Trace.WriteLine("DBMaint will clear the DB.", CATEGORY);

                    _reportingSettings = remotingObj.GetReportingSettingsWithRetention();
                    Trace.WriteLine("retentionPeriod in int: " + _reportingSettings.RetentionPeriod, CATEGORY);
                    // A retention period of zero or less turns purging off.
                    if (_reportingSettings.RetentionPeriod > 0)
                    {
                        Trace.WriteLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>", CATEGORY);
                        //get Retention Date
                        DateTime dtRetention = DateTime.Now.AddMonths(-_reportingSettings.RetentionPeriod).Date;
                        // The cutoff is local midnight of the day RetentionPeriod months back. For
                        // example, with a period of 3, a run at 14:00 on the 15th gives 00:00 on
                        // the 15th three months earlier. AddMonths clamps the day, so the 31st
                        // becomes the 30th when the target month is shorter.
                        Trace.WriteLine("Retention Date: " + dtRetention, CATEGORY);

                        // A purge already running elsewhere is left to finish alone.
                        if (!System.Threading.Monitor.TryEnter(objLock))
                        {
                            Trace.WriteLine("Another purge is running.", CATEGORY);
                            return;
                        }
                        // Only these two types do any work. Any other value leaves the switch
                        // without touching a database but still reaches the Exit below.
                        switch (_reportingSettings.ReportingDatabaseType)
                        {
                            case ReportingDatabaseType.SQLServer:
                                Trace.WriteLine("Clearing Sql Server", CATEGORY);
                                this.ReportsDB_SQLServer(dtRetention);
                                break;
                            case ReportingDatabaseType.Firebird:
                                Trace.WriteLine("Clearing Firebird Database", CATEGORY);
                                this.ReportsDB_Firebird(dtRetention);
                                break;
                        }
                        Trace.WriteLine("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<", CATEGORY);
                        // Released so that the next tick, from this instance or any other, can
                        // purge.
                        System.Threading.Monitor.Exit(objLock);
                    }
                    else
                    {
                        Trace.WriteLine("Reporting DB Retention is not enabled", CATEGORY);
                    }
                }
                else
                {
                    Trace.WriteLine("DBMaint will NOT clear the DB.", CATEGORY);
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("ERROR[CheckDBMaintenance]: " + e, CATEGORY);
            }
        }

        /// <summary>
        /// Builds a SQL-authentication connection string from the reporting settings and runs four
        /// deletes in one transaction. Malware, spam and email-user rows are removed before
        /// meces_processed, because their subqueries find the expired guids in meces_processed.
        /// Either all four commit together, or a failure rolls back every one of them.
        /// </summary>
        private void ReportsDB_SQLServer(DateTime dtRetention)
        {
            Trace.WriteLine("Reports backend: 1 [SQLServer]", CATEGORY);
            try
            {
                string strConn = string.Format("Data Source={0};Initial Catalog={1};User Id={2};Password={3};", _reportingSettings.SQLServer, _reportingSettings.Database, _reportingSettings.SQLUser, _reportingSettings.SQLPassword);
                using (SqlConnection conn = new SqlConnection(strConn))
                {
                    conn.Open();
                    using (SqlCommand cmd = conn.CreateCommand())
                    {
                        // The name only labels the transaction. All commands below join it through
                        // cmd.Transaction.
                        SqlTransaction trans = conn.BeginTransaction("SQLServerReportsDB");
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.CommandType = System.Data.CommandType.Text;

                        try
                        {
                            //create query
                            Trace.WriteLine("Retention Date: " + dtRetention.ToUniversalTime(), CATEGORY);
                            // Added once and reused, because each later statement only swaps
                            // CommandText and keeps the same @Remove parameter.
                            cmd.Parameters.AddWithValue("@Remove", dtRetention);
                            cmd.CommandText = "Delete from meces_malware where uniqueguid in (SELECT uniqueguid FROM meces_processed where datetime <@Remove)";
                            Trace.WriteLine(cmd.CommandText, CATEGORY);
                            Trace.WriteLine("Rows Delete: " + cmd.ExecuteNonQuery(), CATEGORY);
                            cmd.CommandText = "Delete from meces_spam where uniqueguid in (SELECT uniqueguid FROM meces_processed where datetime <@Remove)";
                            Trace.WriteLine(cmd.CommandText, CATEGORY);
                            Trace.WriteLine("Rows Delete: " + cmd.ExecuteNonQuery(), CATEGORY);

                            // Confirms in the trace that the parameter still holds the cutoff
                            // after two executions.
                            Trace.WriteLine("Retention Date in parameter: " + ((DateTime)cmd.Parameters[0].Value).ToUniversalTime(), CATEGORY);

                            // Email-user rows are matched by emailid against the uniqueguid of
                            // expired processed rows.
                            cmd.CommandText = "Delete from meces_emailusers where emailid in (SELECT uniqueguid FROM meces_processed where datetime <@Remove)";
                            Trace.WriteLine(cmd.CommandText, CATEGORY);
                            Trace.WriteLine("Rows Delete: " + cmd.ExecuteNonQuery(), CATEGORY);


                            // Runs last, since earlier deletes depend on these rows to find their
                            // targets.
                            cmd.CommandText = "Delete from meces_processed where datetime <@Remove";
                            Trace.WriteLine(cmd.CommandText, CATEGORY);
                            Trace.WriteLine("Rows Delete: " + cmd.ExecuteNonQuery(), CATEGORY);

                            trans.Commit();


                        }
                        catch (System.Exception e1)
                        {
                            // Handle exception.
                            Trace.WriteLine(string.Format("ERROR: Commit Exception Type: {0} Message: {1}", e1.GetType(), e1.Message), CATEGORY);
                            try
                            {
                                // A rollback that also fails is only traced, and the method then
                                // returns normally.
                                trans.Rollback();
                            }
                            catch (System.Exception e2)
                            {
                                Trace.WriteLine(string.Format("ERROR: Rollback Exception Type: {0} Message: {1}", e2.GetType(), e2.Message), CATEGORY);
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Covers failures outside the transaction, such as building the connection or
                // opening it.
                Trace.WriteLine("ERROR[ReportsDB_SQLServer]: " + e.Message, CATEGORY);
            }
        }

        /// <summary>
        /// Does the same four deletes, in the same order and in one transaction, against a Firebird
        /// database file. Identifiers are double-quoted because dialect 3 treats quoted names as
        /// case-sensitive, and that is how the lowercase table and column names are matched.
        /// </summary>
        private void ReportsDB_Firebird(DateTime dtRetention)
        {
            Trace.WriteLine("Reports backend: 2 [Firebird]", CATEGORY);
            try
            {
                // Connects to a server on the local machine at port 3050 with pooling off, opening
                // the file named by FirebirdPath.
                string fpConn = string.Format("User=SYSDBA;Password=masterkey;Database={0};DataSource=127.0.0.1;Port=3050;Dialect=3;Charset=NONE;Connection lifetime=15;Pooling=false;MinPoolSize=0;MaxPoolSize=50;Packet Size=8192;ServerType=1",
            _reportingSettings.FirebirdPath);
                using (FirebirdSql.Data.FirebirdClient.FbConnection fb = new FirebirdSql.Data.FirebirdClient.FbConnection(fpConn))
                {
                    fb.Open();
                    using (FirebirdSql.Data.FirebirdClient.FbCommand cmd = fb.CreateCommand())
                    {
                        FirebirdSql.Data.FirebirdClient.FbTransaction trans = fb.BeginTransaction("FirebirdReportsDB");
                        cmd.Connection = fb;
                        cmd.Transaction = trans;
                        cmd.CommandType = System.Data.CommandType.Text;

                        try
                        {
                            //create query
                            Trace.WriteLine("Retention Date: " + dtRetention.ToUniversalTime(), CATEGORY);

                            // As in the SQL Server routine, one parameter serves all four
                            // statements.
                            cmd.Parameters.AddWithValue("@Remove", dtRetention);
                            cmd.CommandText = "Delete from \"meces_malware\" where \"uniqueguid\" in (SELECT \"uniqueguid\" FROM \"meces_processed\" where \"datetime\" <@Remove)";
                            Trace.WriteLine(cmd.CommandText, CATEGORY);
                            Trace.WriteLine("Rows Delete: " + cmd.ExecuteNonQuery(), CATEGORY);
                            cmd.CommandText = "Delete from \"meces_spam\" where \"uniqueguid\" in (SELECT \"uniqueguid\" FROM \"meces_processed\" where \"datetime\" <@Remove)";
                            Trace.WriteLine(cmd.CommandText, CATEGORY);
                            Trace.WriteLine("Rows Delete: " + cmd.ExecuteNonQuery(), CATEGORY);


                            // Traces the parameter value after the first two deletes, as a check
                            // that the cutoff is unchanged.
                            Trace.WriteLine("Retention Date in parameter: " + ((DateTime)cmd.Parameters[0].Value).ToUniversalTime(), CATEGORY);

                            cmd.CommandText = "Delete from \"meces_emailusers\" where \"emailid\" in (SELECT \"uniqueguid\" FROM \"meces_processed\" where \"datetime\" <@Remove)";
                            Trace.WriteLine(cmd.CommandText, CATEGORY);
                            Trace.WriteLine("Rows Delete: " + cmd.ExecuteNonQuery(), CATEGORY);


                            cmd.CommandText = "Delete from \"meces_processed\" where \"datetime\" <@Remove";
                            Trace.WriteLine(cmd.CommandText, CATEGORY);
                            Trace.WriteLine("Rows Delete: " + cmd.ExecuteNonQuery(), CATEGORY);

                            trans.Commit();

                        }
                        catch (System.Exception e1)
                        {
                            // Handle exception.
                            Trace.WriteLine(string.Format("ERROR: Commit Exception Type: {0} Message: {1}", e1.GetType(), e1), CATEGORY);
                            try
                            {
                                // Undoes every delete run so far in this transaction, so partial
                                // purges are not kept.
                                trans.Rollback();
                            }
                            catch (System.Exception e2)
                            {
                                // Unlike the SQL Server routine, this routine logs the full
                                // exception text, not just the message.
                                Trace.WriteLine(string.Format("ERROR: Rollback Exception Type: {0} Message: {1}", e2.GetType(), e2), CATEGORY);
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Connection and open failures land here and are only traced.
                Trace.WriteLine("ERROR[Firebird]: " + e.Message, CATEGORY);
            }
        }

        /// <summary>
        /// Static, so one lock is shared by every instance of the class. TryEnter on it makes a
        /// tick skip its purge while another purge is still running.
        /// </summary>
        public static object objLock = new object();
        #endregion
    }
}
