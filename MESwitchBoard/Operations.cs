/*
 * Applies the option changes held in OptionsInfo to the running system. It stops Windows services,
 * changes component registration, registry values, config files or logs, and starts the services
 * again. The constructor builds the helpers and opens ResultForm modally, and LaunchWorkerThread
 * picks at most one worker by option priority and runs it on a new thread. Each worker sets the
 * culture, makes its change around a stop and start of the mail server service (and, for the log
 * and debug workers, of each product service), and ends by setting a summary text. All status,
 * progress and error boxes go through the one shared ResultForm.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;
using System.ComponentModel;
using LANDETRO.Common.Win.Localization;
using MESwitchBoard.Properties;
using System.Resources;
using Microsoft.Win32;

namespace MESwitchBoard
{
    public class Operations
    {
        #region Variables
        /// <summary>
        /// Trace category, so every log line from this class can be filtered together.
        /// </summary>
        private const string CATEGORY = "MESwitchBoard";
        /// <summary>
        /// Single dialog for progress, status text and error boxes during the whole run; the
        /// workers write to it from their background thread.
        /// </summary>
        private ResultForm m_rslt;
        /// <summary>
        /// Requested changes; -1 in a field means that setting is left alone.
        /// </summary>
        private OptionsInfo m_opt;
        private Helpers m_hlp;
        /// <summary>
        /// Service helper whose CurrentDependentServices list is read right after each StopService
        /// or StartService call, so each call and that read must stay paired.
        /// </summary>
        private ServicesHelper m_svc;
        /// <summary>
        /// Looks up localized status and message strings by key.
        /// </summary>
        private ComponentResourceManager m_resources;
        #endregion


        #region Public Methods
        /// <summary>
        /// Sets up the shared helpers, then opens the result dialog modally, so the constructor
        /// only returns once the dialog closes. m_resources is assigned before ShowDialog, so code
        /// that runs while the dialog is open can look up strings. The form receives this instance,
        /// which gives it access to the public methods here.
        /// </summary>
        public Operations(OptionsInfo opt, Helpers hlp)
        {
            m_opt = opt;
            m_hlp = hlp;
            m_svc = new ServicesHelper();
            m_rslt = new ResultForm(this);
            m_resources = new ComponentResourceManager(typeof(Resources));
            m_rslt.ShowDialog();
        }

        /// <summary>
        /// Chooses one worker by priority: ME processing first, then clearing logs, then debug
        /// logging and email copy together. Lower-priority options are ignored in that run. For
        /// example, EnableMEProcessing = 0 and ClearDebugLogs = 1 runs only the ME worker, in
        /// disable mode. If every option is -1, no thread starts. The work runs on a new foreground
        /// thread and this method returns right after Start.
        /// </summary>
        public void LaunchWorkerThread()
        {
            Trace.WriteLine("LaunchWorkerThread()", CATEGORY);

            try
            {
                ThreadStart ws = null;

                Trace.WriteLine("EnableMEProcessing: " + m_opt.EnableMEProcessing, CATEGORY);

                // Exchange 2007 or later is switched by one tool run; older versions register DLLs
                // and sinks step by step.
                if (m_opt.EnableMEProcessing > -1)
                {
                    // E2K7 or greater
                    if (m_hlp.ExchangeInstalled >= MSExchangeInstalled.Exchange2007)
                    {
                        ws = new ThreadStart(MEProcessing_E2K7_WorkerThread);
                    }
                    // E2K3 or prior
                    else
                    {
                        ws = new ThreadStart(MEProcessing_NonE2K7_WorkerThread);
                    }                    
                }
                else if (m_opt.ClearDebugLogs > -1)
                {
                    ws = new ThreadStart(ClearLogs_WorkerThread);
                }
                else if (m_opt.EnableDebugLogging > -1 || m_opt.KeepEmailCopy > -1)
                {
                    ws = new ThreadStart(EnableDebugKeepEmailCopy_WorkerThread);
                }


                if (ws != null)
                {
                    Thread WorkThread = new Thread(ws);
                    WorkThread.Start();
                }
            }
            catch (Exception ex)
            {
                // Covers only choosing and starting the thread; exceptions inside a worker are
                // caught by that worker.
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                m_rslt.ShowMessage(m_resources.GetString("MSG_InternalError"), m_resources.GetString("MSG_CaptionError"));
            }
        }
        #endregion

        #region Thread Worker Methods
        /// <summary>
        /// Each worker calls this first, so strings looked up on its new thread use the same
        /// product culture that Main applies on the UI thread.
        /// </summary>
        private void SetCulture()
        {
            LocalizationProvider localizationProvider = new LocalizationProvider();
            localizationProvider.ApplyCulture("ME15", "en-EN", LocalizationOrder.Product);
        }
        /// <summary>
        /// For versions before 2007: stops the mail server service, runs eight commands to add or
        /// remove the sinks, stops the service again, and starts it with its dependents. The eight
        /// commands are three regsvr32 DLL steps and five sinkadmin steps. A failing command ends
        /// the loop, but the service is still restarted. A failing stop ends the whole run and
        /// closes progress, leaving the services stopped.
        /// </summary>
        private void MEProcessing_NonE2K7_WorkerThread()
        {
            try
            {
                SetCulture();

                bool ok = false;
                bool AllOK = true;
                string sService;
                // The NonExchange2007 value picks the E2K3 service entry; any other version picks
                // the E55 entry.
                if (m_hlp.ExchangeInstalled == MSExchangeInstalled.NonExchange2007)
                {
                    sService = m_svc.ExchServices[(int)ServicesHelper.ExchServiceEntries.E2K3];
                }
                else
                {
                    sService = m_svc.ExchServices[(int)ServicesHelper.ExchServiceEntries.E55];
                }
                // STOP Services

                if (!StopServiceAndDependencies(sService))
                {
                    m_rslt.CloseProgress();
                    return;
                }
                m_rslt.AddProgress();

                // getting corresponding process for command-like run
                string[] AppNames =
                {
					"regsvr32",
					"regsvr32",
					"regsvr32",
					"sinkadmin",//aInboundSink
                    "sinkadmin",//aOutboundSink
                    "sinkadmin",//sInboundRCPT
                    "sinkadmin",//sInboundDATA
                    "sinkadmin" //sInboundBDAT
				};

                // The argument tables run parallel to AppNames. In the enable tables, entries 0–2
                // go to regsvr32 and entries 3–7 go to sinkadmin. The x64 table differs only in
                // its _x64 DLL names.
                string[] arg_values_e40 =
                {
                    "/s outboundsink.dll",
                    "/s transsinkin.dll",
                    "/s smtpinsink.dll",
                    "ainboundsink",
                    "aoutboundsink",
                    "asmtpinboundrcpt",
                    "asmtpinbounddata",
                    "asmtpinboundbdat"										
                };

                string[] arg_values_x64 =
                {
                    "/s outboundsink_x64.dll",
                    "/s transsinkin_x64.dll",
                    "/s smtpinsink_x64.dll",
                    "ainboundsink",
                    "aoutboundsink",
                    "asmtpinboundrcpt",
                    "asmtpinbounddata",
                    "asmtpinboundbdat"										
                };

                // The removal tables list the steps in reverse order: sinks are removed first,
                // then DLLs are unregistered. They therefore pair with AppNames read from its end.
                string[] arg_values_min_e40 =
                {
                    "rinboundsink",
                    "routboundsink",
                    "rsmtpinboundrcpt",
                    "rsmtpinbounddata",
                    "rsmtpinboundbdat",
                    "/s /u outboundsink.dll",
                    "/s /u transsinkin.dll",
                    "/s /u smtpinsink.dll"
                };

                string[] arg_values_min_x64 =
                {
                    "rinboundsink",
                    "routboundsink",
                    "rsmtpinboundrcpt",
                    "rsmtpinbounddata",
                    "rsmtpinboundbdat",
                    "/s /u outboundsink_x64.dll",
                    "/s /u transsinkin_x64.dll",
                    "/s /u smtpinsink_x64.dll"
                };


                // Any platform other than X86 uses the _x64 tables.
                Platform myPlatform = m_hlp.GetPlatform();
                Trace.WriteLine("Platform: " + myPlatform, CATEGORY);

                // A value of 1 enables. Any other value that reaches this point disables, since
                // LaunchWorkerThread only starts this worker for values above -1.
                if (m_opt.EnableMEProcessing == 1)
                {
                    Trace.WriteLine("*** OPERATION: Enabling ME processing [Non-E2K7] ***", CATEGORY);

                    m_rslt.SetText(m_resources.GetString("RES_EnableME"));
                    // Executing the manual steps...
                    for (int intCt = 0; intCt < arg_values_e40.Length; intCt++)
                    {                        
                        if (myPlatform == Platform.X86)
                        {
                            // The same index picks the program and its argument. Step 0 runs
                            // regsvr32 with the first DLL, and step 3 runs sinkadmin with the
                            // first sink argument.
                            ok = m_hlp.CreateProcess(AppNames[intCt], arg_values_e40[intCt]);
                        }
                        else
                        {
                            ok = m_hlp.CreateProcess(AppNames[intCt], arg_values_x64[intCt]);
                        }

                        // The first failed command ends the loop, so later steps don't run after a
                        // broken one. AllOK is cleared, but the service restart below still
                        // happens.
                        if (!ok)
                        {
                            m_rslt.ShowMessage(m_resources.GetString("MSG_EnableME_Error"), m_resources.GetString("RES_CaptionError"));
                            AllOK = false;
                            break;
                        }
                        m_rslt.AddProgress();
                    }
                }
                else
                {
                    Trace.WriteLine("*** OPERATION: Disabling ME processing [Non-E2K7] ***", CATEGORY);
                    m_rslt.SetText(m_resources.GetString("RES_DisableME"));
                    // Executing the manual steps...
                    for (int intCt = 0; intCt < arg_values_min_e40.Length; intCt++)
                    {                        
                        if (myPlatform == Platform.X86)
                        {
                            // AppNames is indexed from the end to match the reversed table. Step 0
                            // uses AppNames[7] (sinkadmin) with the first remove argument. Step 5
                            // uses AppNames[2] (regsvr32) with the first unregister argument.
                            ok = m_hlp.CreateProcess(AppNames[arg_values_min_e40.Length - 1 - intCt], arg_values_min_e40[intCt]);
                        }
                        else
                        {
                            ok = m_hlp.CreateProcess(AppNames[arg_values_min_x64.Length - 1 - intCt], arg_values_min_x64[intCt]);
                        }

                        if (!ok)
                        {
                            m_rslt.ShowMessage(m_resources.GetString("MSG_DisableME_Error"), m_resources.GetString("RES_CaptionError"));
                            AllOK = false;
                            break;
                        }
                        m_rslt.AddProgress();
                    }
                }

                // RESTART Services
                if (!StopServiceAndDependencies(sService))
                {
                    m_rslt.CloseProgress();
                    return;
                }
                m_rslt.AddProgress();
                // The service was stopped again just above, so this start begins from a stopped
                // state after the commands ran. A start failure only clears AllOK; the summary is
                // still written.
                if (!StartServiceAndDependencies(sService))
                {
                    AllOK = false;
                }
                m_rslt.AddProgress();
                // Progress is set to full directly, because the number of AddProgress calls varies
                // with the number of dependents and failures.
                m_rslt.SetProgressToMaximum();
                if (AllOK)
                {
                    m_rslt.SetText(m_resources.GetString("RES_ChangesApplied"));
                }
                else
                {
                    m_rslt.SetText(m_resources.GetString("RES_NotAllChangesApplied"));
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps an exception from escaping the worker thread, where it would
                // end the process. The dialog is left at full progress with the partial-change
                // text.
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                m_rslt.ShowMessage(m_resources.GetString("MSG_InternalError"), m_resources.GetString("MSG_CaptionError"));
                m_rslt.SetProgressToMaximum();
                m_rslt.SetText(m_resources.GetString("RES_NotAllChangesApplied"));
                return;
            }
        } // End of WorkerNonE2K7

        /// <summary>
        /// For Exchange 2007 or later: runs MEProc.exe once with -enable or -disable, then stops
        /// and starts the mail server service with its dependents. Unlike the older path, the
        /// change is made before the service is stopped. A failed tool run still lets the restart
        /// happen and only clears AllOK.
        /// </summary>
        private void MEProcessing_E2K7_WorkerThread()
        {
            try
            {
                SetCulture();

                bool ok = false, AllOK = true;

                if (m_opt.EnableMEProcessing == 1)
                {
                    Trace.WriteLine("*** OPERATION: Enabling ME processing [E2K7+] ***", CATEGORY);

                    m_rslt.SetText(m_resources.GetString("RES_EnableME"));
                    m_rslt.AddProgress();

                    if (!m_hlp.CreateProcess("MEProc.exe", "-enable"))
                    {
                        m_rslt.ShowMessage(m_resources.GetString("MSG_EnableME_Error"), m_resources.GetString("RES_CaptionError"));
                        AllOK = false;
                    }
                    else
                    {
                        m_rslt.AddProgress();
                    }
                }
                else
                {
                    Trace.WriteLine("*** OPERATION: Disabling ME processing [E2K7] ***", CATEGORY);
                    m_rslt.SetText(m_resources.GetString("RES_DisableME"));
                    m_rslt.AddProgress();
                    if (m_hlp.CreateProcess("MEProc.exe", "-disable") == false)
                    {
                        m_rslt.ShowMessage(m_resources.GetString("MSG_DisableME_Error"), m_resources.GetString("RES_CaptionError"));
                        AllOK = false;
                    }
                    else
                    {
                        m_rslt.AddProgress();
                    }
                }

                string sService;
                // Same version-based choice of service name as in the other workers.
                if (m_hlp.ExchangeInstalled == MSExchangeInstalled.NonExchange2007)
                {
                    sService = m_svc.ExchServices[(int)ServicesHelper.ExchServiceEntries.E2K3];
                }
                else
                {
                    sService = m_svc.ExchServices[(int)ServicesHelper.ExchServiceEntries.E55];
                }

                // STOP Services					
                if (!StopServiceAndDependencies(sService))
                {
                    // If stopping fails the run ends here without a summary text; only
                    // CloseProgress is called, and the service may stay stopped.
                    m_rslt.CloseProgress();
                    return;
                }
                m_rslt.AddProgress();

                // START Services				
                if (!StartServiceAndDependencies(sService))
                {
                    AllOK = false;
                }
                m_rslt.AddProgress();
                m_rslt.SetProgressToMaximum();

                if (AllOK)
                {
                    m_rslt.SetText(m_resources.GetString("RES_ChangesApplied"));
                }
                else
                {
                    m_rslt.SetText(m_resources.GetString("RES_NotAllChangesApplied"));
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                m_rslt.ShowMessage(m_resources.GetString("MSG_InternalError"), m_resources.GetString("MSG_CaptionError"));
                m_rslt.SetProgressToMaximum();
                m_rslt.SetText(m_resources.GetString("RES_NotAllChangesApplied"));
                return;
            }

        } // End of WorkerE2K7 METhod        


        /// <summary>
        /// Stops the mail server service and then each of the ME_SVCS_TOTAL product services, and
        /// deletes the debug logs when ClearDebugLogs is 1. It then starts the product services,
        /// followed by the mail server service. Any other value above -1 skips the deletion but
        /// still stops and restarts everything.
        /// </summary>
        private void ClearLogs_WorkerThread()
        {
            try
            {
                SetCulture();

                bool AllOK = true;
                string sService;
                if (m_hlp.ExchangeInstalled == MSExchangeInstalled.NonExchange2007)
                {
                    sService = m_svc.ExchServices[(int)ServicesHelper.ExchServiceEntries.E2K3];
                }
                else
                {
                    sService = m_svc.ExchServices[(int)ServicesHelper.ExchServiceEntries.E55];
                }

                // STOP Services					
                if (!StopServiceAndDependencies(sService))
                {
                    m_rslt.CloseProgress();
                    return;
                }
                // Any stop failure returns at once; services already stopped stay stopped.
                for (int Ct = 0; Ct < m_svc.ME_SVCS_TOTAL; Ct++)
                {
                    if (!StopServiceAndDependencies(m_svc.MEServices[Ct]))
                    {
                        m_rslt.CloseProgress();
                        return;
                    }
                }

                if (m_opt.ClearDebugLogs == 1)
                {
                    m_rslt.SetText(m_resources.GetString("RES_ClearLogs"));
                    Trace.WriteLine("*** OPERATION: Clearing debug logs ***", CATEGORY);
                    // A failed delete is reported and clears AllOK, but the services are still
                    // restarted.
                    if (m_hlp.DeleteDebugLogs() == false)
                    {
                        m_rslt.ShowMessage(m_resources.GetString("MSG_ClearLogs_Error"), m_resources.GetString("RES_CaptionError"));
                        AllOK = false;
                    }
                    else
                    {
                        m_rslt.AddProgress();
                    }
                }

                // START Services
                for (int Ct = 0; Ct < m_svc.ME_SVCS_TOTAL; Ct++)
                {
                    // Start failures don't end the loop, so every service gets a start attempt.
                    // The mail server service starts last, which is the reverse of the stop order.
                    if (!StartServiceAndDependencies(m_svc.MEServices[Ct]))
                    {
                        AllOK = false;
                    }
                }
                if (!StartServiceAndDependencies(sService))
                {
                    AllOK = false;
                }
                m_rslt.SetProgressToMaximum();
                if (AllOK)
                {
                    m_rslt.SetText(m_resources.GetString("RES_ChangesApplied"));
                }
                else
                {
                    m_rslt.SetText(m_resources.GetString("RES_NotAllChangesApplied"));
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                m_rslt.ShowMessage(m_resources.GetString("MSG_InternalError"), m_resources.GetString("MSG_CaptionError"));
                m_rslt.SetProgressToMaximum();
                m_rslt.SetText(m_resources.GetString("RES_NotAllChangesApplied"));
                return; // Not continue
            }
        } // End of ClearLogsMethod		

        /// <summary>
        /// Handles debug logging and the keep-copy setting in one run, since LaunchWorkerThread
        /// sends both here. Each option is applied only when it is above -1. Debug logging goes to
        /// the registry value Debug under Config and to the tracing settings of each .config file
        /// in the product folder and its MiddleLayer subfolder. Services are stopped before and
        /// restarted after, as in the log-clearing worker.
        /// </summary>
        private void EnableDebugKeepEmailCopy_WorkerThread()
        {
            try
            {
                SetCulture();

                bool AllOK = true;
                string sService;
                if (m_hlp.ExchangeInstalled == MSExchangeInstalled.NonExchange2007)
                {
                    sService = m_svc.ExchServices[(int)ServicesHelper.ExchServiceEntries.E2K3];
                }
                else
                {
                    sService = m_svc.ExchServices[(int)ServicesHelper.ExchServiceEntries.E55];
                }

                // STOP Services					
                if (!StopServiceAndDependencies(sService))
                {
                    m_rslt.CloseProgress();
                    return;
                }
                for (int Ct = 0; Ct < m_svc.ME_SVCS_TOTAL; Ct++)
                {
                    if (!StopServiceAndDependencies(m_svc.MEServices[Ct]))
                    {
                        m_rslt.CloseProgress();
                        return;
                    }
                }
                if (m_opt.EnableDebugLogging > -1)
                {
                    if (m_opt.EnableDebugLogging == 1)
                    {
                        m_rslt.SetText(m_resources.GetString("RES_EnableDebug"));
                        Trace.WriteLine("*** OPERATION: Enabling debug logging ***", CATEGORY);
                    }
                    else
                    {
                        m_rslt.SetText(m_resources.GetString("RES_DisableDebug"));
                        Trace.WriteLine("*** OPERATION: Disabling debug logging ***", CATEGORY);
                    }
                    // The option value itself (1, or whatever else it holds) is stored as a DWORD.
                    // A failed write is reported, but the config files are still updated.
                    if (m_hlp.WriteRegistryEntry(@"Config", "Debug", (Object)m_opt.EnableDebugLogging, RegistryValueKind.DWord) == false)
                    {
                        string s;
                        if (m_opt.EnableDebugLogging == 1)
                        {
                            s = m_resources.GetString("MSG_EnableDebug_Error");
                        }
                        else
                        {
                            s = m_resources.GetString("MSG_DisableDebug_Error");
                        }
                        m_rslt.ShowMessage(s, m_resources.GetString("RES_CaptionError"));
                        AllOK = false;
                    }
                    m_rslt.AddProgress();

                    string[] appConfigFiles;
                    string[] appConfigFilesMiddleLayer;
                    // Both folder listings must succeed before any file is touched. If either
                    // fails, no config file changes and a single error is shown.
                    bool FilesResult = m_hlp.GetAppConfigFiles(m_hlp.ProductFolder, "*.config", out appConfigFiles);
                    string ml_Folder = System.IO.Path.Combine(m_hlp.ProductFolder, "MiddleLayer");
                    bool FilesResult2 = m_hlp.GetAppConfigFiles(ml_Folder, "*.config", out appConfigFilesMiddleLayer);
                    if (FilesResult && FilesResult2)
                    {
                        bool skipError = false;

                        // A null list is treated as no files rather than as an error.
                        if (appConfigFiles != null)
                        {
                            foreach (string appFile in appConfigFiles)
                            {
                                // Path.Combine returns its second argument unchanged when that
                                // argument is rooted, so this works for bare names and full paths
                                // alike. Convert.ToBoolean maps 0 to false and any other value to
                                // true.
                                if (m_hlp.SetManagedTracingSettings(System.IO.Path.Combine(m_hlp.ProductFolder, appFile), Convert.ToBoolean(m_opt.EnableDebugLogging)) == false)
                                {
                                    string s;
                                    if (m_opt.EnableDebugLogging == 1)
                                    {
                                        s = m_resources.GetString("MSG_EnableDebug_Error");
                                    }
                                    else
                                    {
                                        s = m_resources.GetString("MSG_DisableDebug_Error");
                                    }
                                    m_rslt.ShowMessage(s, m_resources.GetString("RES_CaptionError"));
                                    AllOK = false;
                                    // skipError keeps the MiddleLayer loop from running after a
                                    // failure here. That limits the run to one error box and stops
                                    // further file changes.
                                    skipError = true;
                                    break;
                                }
                                m_rslt.AddProgress();
                            }
                        }

                        /* Middle Layer Folder */
                        if ((appConfigFilesMiddleLayer != null) && (skipError != true))
                        {
                            foreach (string appFileInMiddleLayer in appConfigFilesMiddleLayer)
                            {
                                // Same per-file update for the MiddleLayer folder; a failure ends
                                // this loop.
                                if (m_hlp.SetManagedTracingSettings(System.IO.Path.Combine(ml_Folder, appFileInMiddleLayer), Convert.ToBoolean(m_opt.EnableDebugLogging)) == false)
                                {
                                    string s;
                                    if (m_opt.EnableDebugLogging == 1)
                                    {
                                        s = m_resources.GetString("MSG_EnableDebug_Error");
                                    }
                                    else
                                    {
                                        s = m_resources.GetString("MSG_DisableDebug_Error");
                                    }
                                    m_rslt.ShowMessage(s, m_resources.GetString("RES_CaptionError"));
                                    AllOK = false;
                                    break;
                                }
                                m_rslt.AddProgress();
                            }
                        }/* Middle Layer Folder */
                    }
                    else
                    {
                        
                        string s;
                        if (m_opt.EnableDebugLogging == 1)
                        {
                            s = m_resources.GetString("MSG_EnableDebug_Error");
                        }
                        else
                        {
                            s = m_resources.GetString("MSG_DisableDebug_Error");
                        }
                        m_rslt.ShowMessage(s, m_resources.GetString("RES_CaptionError"));
                        AllOK = false;
                    }
                }
                // Applied independently of the debug setting, so one run can change both.
                if (m_opt.KeepEmailCopy > -1)
                {
                    if (m_opt.KeepEmailCopy == 1)
                    {
                        // Exchange 2007 or later stores the setting as SourceArchives in the
                        // product config file. Older versions store SinkMailArchive as a DWORD
                        // under the Config registry key. Progress advances even when the write
                        // fails.
                        m_rslt.SetText(m_resources.GetString("RES_KeepCopy"));
                        Trace.WriteLine("*** OPERATION: Enabling email copy ***", CATEGORY);
                        // Find out if E2K7 or not					
                        if (m_hlp.ExchangeInstalled >= MSExchangeInstalled.Exchange2007)
                        {
                            // write XML
                            if (m_hlp.WriteToProductConfigFile("SourceArchives", "1") == false)
                            {
                                m_rslt.ShowMessage(m_resources.GetString("MSG_KeepCopy_Error"), m_resources.GetString("RES_CaptionError"));
                                AllOK = false;
                            }
                            m_rslt.AddProgress();
                        }
                        else
                        {
                            // Write Registry
                            if (m_hlp.WriteRegistryEntry(@"Config", "SinkMailArchive", (Object)1, RegistryValueKind.DWord) == false)
                            {
                                m_rslt.ShowMessage(m_resources.GetString("MSG_KeepCopy_Error"), m_resources.GetString("RES_CaptionError"));
                                AllOK = false;
                            }
                            m_rslt.AddProgress();
                        }
                    }
                    else
                    {
                        // Writes 0 to the same two places used for enabling.
                        m_rslt.SetText(m_resources.GetString("RES_NoKeepCopy"));
                        Trace.WriteLine("*** OPERATION: Disabling email copy ***", CATEGORY);
                        // Find out if E2K7 or not
                        if (m_hlp.ExchangeInstalled >= MSExchangeInstalled.Exchange2007)
                        {
                            // write XML
                            if (m_hlp.WriteToProductConfigFile("SourceArchives", "0") == false)
                            {
                                m_rslt.ShowMessage(m_resources.GetString("MSG_NoKeepCopy_Error"), m_resources.GetString("RES_CaptionError"));
                                AllOK = false;
                            }
                            m_rslt.AddProgress();
                        }
                        else
                        {
                            // Write Registry
                            if (m_hlp.WriteRegistryEntry(@"Config", "SinkMailArchive", (Object)0, RegistryValueKind.DWord) == false)
                            {
                                m_rslt.ShowMessage(m_resources.GetString("MSG_NoKeepCopy_Error"), m_resources.GetString("RES_CaptionError"));
                                AllOK = false;
                            }
                            m_rslt.AddProgress();
                        }
                    }
                }

                // START Services
                for (int Ct = 0; Ct < m_svc.ME_SVCS_TOTAL; Ct++)
                {
                    // Product services start before the mail server service, reversing the stop
                    // order. Failures are collected in AllOK rather than ending the run.
                    if (!StartServiceAndDependencies(m_svc.MEServices[Ct]))
                    {
                        AllOK = false;
                    }
                }
                if (!StartServiceAndDependencies(sService))
                {
                    AllOK = false;
                }

                m_rslt.SetProgressToMaximum();
                if (AllOK)
                {
                    m_rslt.SetText(m_resources.GetString("RES_ChangesApplied"));
                }
                else
                {
                    m_rslt.SetText(m_resources.GetString("RES_NotAllChangesApplied"));
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                m_rslt.ShowMessage(m_resources.GetString("MSG_InternalError"), m_resources.GetString("MSG_CaptionError"));
                m_rslt.SetProgressToMaximum();
                m_rslt.SetText(m_resources.GetString("RES_NotAllChangesApplied"));
                return;
            }
        } // End of EnableDebugKeepEmailCopyMethod

        #endregion

        #region Private methods
        /// <summary>
        /// Stops the named service, then each name in CurrentDependentServices as read after that
        /// stop, showing the display name before each. It returns false at the first failure, after
        /// an error box, so callers just end their run; services stopped so far stay stopped. Any
        /// exception is logged, shown and turned into false.
        /// </summary>
        private bool StopServiceAndDependencies(string sServiceName)
        {
            try
            {
                string sDisplayName = m_svc.GetServiceDisplayName(sServiceName);
                m_rslt.SetText(string.Format(m_resources.GetString("RES_StopSvc"), sDisplayName));
                if (!m_svc.StopService(sServiceName))
                {
                    m_rslt.ShowMessage(string.Format(m_resources.GetString("MSG_CannotStopSvc"), sDisplayName), m_resources.GetString("MSG_CaptionError"));
                    return false;
                }
                m_rslt.AddProgress();

                // Stop Dependent Services
                if (m_svc.CurrentDependentServices != null)
                {
                    // A null list means there are no dependents to stop.
                    foreach (string sDSvc in m_svc.CurrentDependentServices)
                    {
                        sDisplayName = m_svc.GetServiceDisplayName(sDSvc);
                        m_rslt.SetText(string.Format(m_resources.GetString("RES_StopSvc"),sDisplayName));
                        if (!m_svc.StopService(sDSvc))
                        {
                            m_rslt.ShowMessage(string.Format(m_resources.GetString("MSG_CannotStopSvc"), sDisplayName), m_resources.GetString("MSG_CaptionError"));
                            return false;
                        }
                        m_rslt.AddProgress();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                m_rslt.ShowMessage(m_resources.GetString("MSG_InternalError"), m_resources.GetString("MSG_CaptionError"));
                return false;
            }
        }// End of Stop Service and Deps function
        /// <summary>
        /// Mirror of StopServiceAndDependencies: starts the named service first, then the names in
        /// CurrentDependentServices read after that start, so dependents come up after the service
        /// itself. The first failure shows an error and returns false, and the remaining dependents
        /// are not attempted.
        /// </summary>
        private bool StartServiceAndDependencies(string sServiceName)
        {
            try
            {
                string sDisplayName = m_svc.GetServiceDisplayName(sServiceName);
                m_rslt.SetText(string.Format(m_resources.GetString("RES_StartSvc"), sDisplayName));
                if (!m_svc.StartService(sServiceName))
                {
                    m_rslt.ShowMessage(string.Format(m_resources.GetString("MSG_CannotStartSvc"), sDisplayName), m_resources.GetString("MSG_CaptionError"));
                    return false;
                }
                m_rslt.AddProgress();

                // Start Dependent Services
                if (m_svc.CurrentDependentServices != null)
                {
                    // A null list means there are no dependents to start.
                    foreach (string sName in m_svc.CurrentDependentServices)
                    {
                        sDisplayName = m_svc.GetServiceDisplayName(sName);
                        m_rslt.SetText(string.Format(m_resources.GetString("RES_StartSvc"), sDisplayName));
                        if (!m_svc.StartService(sName))
                        {
                            m_rslt.ShowMessage(string.Format(m_resources.GetString("MSG_CannotStartSvc"), sDisplayName), m_resources.GetString("MSG_CaptionError"));
                            return false;
                        }
                        m_rslt.AddProgress();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                m_rslt.ShowMessage(m_resources.GetString("MSG_InternalError"), m_resources.GetString("MSG_CaptionError"));
                return false;
            }
        }// End of Start Service and Deps function
        #endregion
    }  // End of Operations class
}
