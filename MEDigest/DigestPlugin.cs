/*
 * Runs a service plugin that, on a two-minute timer, decides whether an administrator or user spam
 * digest is due, fetches the digest XML through interop calls, strips control characters from it,
 * wraps it in a SPAMDIGEST document with the date range and submits it as a templated
 * notification. Init reads the app settings and extends PATH. Start launches a foreground worker
 * thread that loads the configuration and runs the timer until Stop sets the shared event. Each
 * tick runs CheckDigestSchedule, which asks GetStartDate whether each digest is due and then picks
 * the plain user-list path or the directory lookup path. MEDigestContext holds the paired source
 * and destination memory streams that each digest's XML passes through on its way into the mail.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.DirectoryServices;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.InteropServices;
using System.Xml;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32;

using LANDETRO.Common;
using ML.Svc;
using SelraNix.ML;
using SelraNix.ML.NS;
using SelraNix.ML.MECS;
using SelraNix.ML.Helpers;

namespace MEDigest 
{
	/// <summary>
	/// Holds the host, configuration, stop event and in-progress flag, which are shared by the
	/// host's Init/Start/Stop calls, the worker thread and the timer callbacks. Init runs before
	/// Start, and Start before Stop, because Stop sets the event that Start creates.
	/// </summary>
	[Serializable]
    internal class DigestPlugin : IServicePlugin 
    {
        /// <summary>
        /// Timer period in milliseconds: 120000 ms is two minutes, the same width as the Minute
        /// &lt; 2 windows that GetStartDate tests.
        /// </summary>
        private const int    TIME_INTERVAL		= 120000;
        /// <summary>
        /// Category passed with every trace line this plugin writes.
        /// </summary>
        private const string CATEGORY			= "MEDigest";
        private const string FILE_ADMIN			= "admin_digest";
        private const string FILE_USER			= "user_digest"; 

        private IServiceHost        m_svcHost;      
        /// <summary>
        /// Created on the worker thread in StartPlugin before the timer starts. Every timer
        /// callback reads it for digest flags, schedule values, users, domains and the
        /// administrator address.
        /// </summary>
        private IConfiguration      m_config;
        /// <summary>
        /// Stop event shared by Start, Stop and the worker thread: Stop sets it, StartPlugin waits
        /// on it, then disposes the timer and closes the event.
        /// </summary>
        private AutoResetEvent      m_autoEvent;
        /// <summary>
        /// Set while a timer callback runs digests, so a tick that arrives during a long run is
        /// dropped instead of queued behind it.
        /// </summary>
        private bool                m_bInProgress;
        
        /// <summary>
        /// Read from the TempPath app setting in Init.
        /// </summary>
        private string  m_sTempPath;
        /// <summary>
        /// Sender address from the DigestPostmaster setting. When it does not yield an address,
        /// each send falls back to the configured administrator.
        /// </summary>
        private string  m_sDigestPostmaster;
        /// <summary>
        /// '0' selects the plain user-list digest and any other value selects the directory lookup
        /// path. Init falls back to '2' on any settings error, and CheckDigestSchedule switches it
        /// to '0' once a domain check fails.
        /// </summary>
        private char    m_cDigestUserLookup = '2';

        /// <summary>
        /// Shared by every address check. Its GetException result is read right after
        /// ExtractEmailAddress to report why an address was rejected.
        /// </summary>
        private EmailHelper m_emailHelper = new EmailHelper();

        public DigestPlugin() {
        }

        #region IServicePlugin Members

        string IServicePlugin.GetPluginName() 
        {
            return "MEDigest.DigestPlugin";
        }

        bool IServicePlugin.Init(IServiceHost host) 
        {
            m_svcHost = host;

            Trace.WriteLine("ME15 Digest module initializing ...", CATEGORY);
           
            try
            {                
                // AppSettingsReader throws when a key is missing or cannot be converted. Any such
                // failure lands in the catch below, which resets both the lookup mode and the
                // postmaster even when only a later read failed.
                AppSettingsReader reader = new AppSettingsReader();                
                m_sTempPath = reader.GetValue("TempPath", typeof(string)).ToString(); 
                string sProductPath = reader.GetValue("ProductPath", typeof(string)).ToString();

                //
                // Append path for reporter.dll's dependencies
                //
                string sOldPath = Environment.GetEnvironmentVariable("PATH");
                // Example: ProductPath C:\Prod gives C:\Prod\Reporter. It is added to this
                // process's PATH only, not to the machine setting.
                string sAppPathReporter = sProductPath + "\\Reporter";
                // Contains is a plain substring test, so the folder is appended only once even if
                // Init runs again.
                if (sOldPath.Contains(sAppPathReporter) == false)
                {
                    string sSeparator = "";
                    // A separator is added only when one is missing. PATH "C:\a;" becomes
                    // "C:\a;C:\Prod\Reporter", while "C:\a" gets a semicolon inserted first.
                    if (sOldPath.TrimEnd().EndsWith(";") == false) {
                        sSeparator = ";";
                    }

                    Environment.SetEnvironmentVariable("PATH", sOldPath + sSeparator + sAppPathReporter);
                }
                
                // Convert.ToChar on a string needs exactly one character, so a value such as "10"
                // throws and sends Init to the defaults.
                m_cDigestUserLookup = Convert.ToChar(reader.GetValue("DigestUserLookup", typeof(string)));
                m_sDigestPostmaster = Convert.ToString(reader.GetValue("DigestPostmaster", typeof(string)));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR:[Init] " + ex.Message, CATEGORY);
                // Defaults after any failure: directory lookup mode '2' and no postmaster, so
                // every digest sender falls back to the administrator.
                m_cDigestUserLookup = '2';
                m_sDigestPostmaster = "";
            }

            Trace.WriteLine("DigestUserLookup: " + m_cDigestUserLookup, CATEGORY);
            Trace.WriteLine("DigestPostmaster: " + m_sDigestPostmaster, CATEGORY);
            Trace.WriteLine("ME15 Digest module initialized", CATEGORY);

            // Init reports success even after a settings error, so the host goes on to Start.
            return true;
        }
        
        /// <summary>
        /// Returns false only if creating or starting the worker thread throws.
        /// </summary>
        bool IServicePlugin.Start() 
        {
            try 
            {
                Trace.WriteLine("ME15 Digest starting up ...", CATEGORY);
                // The work runs on its own thread so Start returns at once. That thread creates
                // the configuration itself and then blocks until Stop.
                Thread thread = new Thread(new ThreadStart(this.StartPlugin));

                thread.Name				= "MEDigestGen";
                // A foreground thread keeps the process alive until Stop releases the wait in
                // StartPlugin.
                thread.IsBackground		= false;

                // Created before the thread runs, so that a Stop that comes at once still finds it.
                m_autoEvent		= new AutoResetEvent(false);
				
                thread.Start();
				
                return true;
            } 
            catch (Exception ex) 
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                return false;
            } 
        }

        /// <summary>
        /// Stop does not wait for the worker thread. The timer is disposed on that thread after its
        /// wait ends.
        /// </summary>
        void IServicePlugin.Stop() 
        {
            Trace.WriteLine("ME15 Digest unloading ...", CATEGORY);
            
            // Signalize worker thread you are about to exit; the thread then closes the event.
            m_autoEvent.Set();
        }

        #endregion                           
        
        /// <summary>
        /// Worker thread body: logs and changes the remoting lease default, creates the
        /// configuration, starts the schedule timer and then waits for Stop. Any exception during
        /// this setup is only traced and ends the thread.
        /// </summary>
        private void StartPlugin() 
        {
            try 
            {
                // Logs the current remoting lifetime defaults before one of them is changed below.
                Trace.WriteLine(string.Format("Lifetime Services information: LeaseTime {0}; LeaseManagerPollTime {1}; RenewOnCallTime {2}; SponsorshipTimeout {3}"
                    , LifetimeServices.LeaseTime
                    , LifetimeServices.LeaseManagerPollTime
                    , LifetimeServices.RenewOnCallTime
                    , LifetimeServices.SponsorshipTimeout), CATEGORY);

                // Sets the default initial lease time of remoting objects to 15 minutes. Only
                // leases created after this line use the new value.
                LifetimeServices.LeaseTime      = new TimeSpan(0, 15, 0);

                // The configuration has to exist before the timer is created, because the first
                // callback fires immediately.
                m_config		= SelraNix.ML.MECS.Configuration.CreateInstance();
                
                // Create an inferred delegate that invokes methods for the timer.
                TimerCallback tcb	= new TimerCallback(this.CheckDigestSchedule);

                // A due time of 0 runs CheckDigestSchedule at once on a thread-pool thread, then
                // every two minutes. Callbacks can overlap, which is why CheckDigestSchedule
                // checks m_bInProgress and takes a lock.
                Timer         timer	= new Timer(tcb, null, 0, TIME_INTERVAL);

                // -1 waits with no timeout. The timer is used again only after this line, which
                // keeps it referenced for the whole wait.
                m_autoEvent.WaitOne(-1, false);

                // Disposing stops further ticks, but a callback that is already running can still
                // finish after this.
                timer.Dispose();
                m_autoEvent.Close();
                Trace.WriteLine("ScheduleTimer disposed...", CATEGORY);
            }
            catch (Exception ex)
            {
                // A failure before the wait leaves no timer running, so no digests are produced.
                Trace.WriteLine(ex.Message, CATEGORY);                
            }
        }

        /// <summary>
        /// Copies xmlStream into dstStream without any character whose code is 0 to 31, including
        /// tab, CR and LF, reading 1024 characters at a time. Example:
        /// "&lt;a&gt;\r\n\t&lt;b/&gt;&lt;/a&gt;" comes out as "&lt;a&gt;&lt;b/&gt;&lt;/a&gt;". Both
        /// streams are rewound and dstStream is truncated first. The return value counts characters
        /// read, dropped ones included, not bytes.
        /// </summary>
        private static int RemoveControlCharacters(Stream xmlStream, Stream dstStream) 
        {
            StringBuilder sbBuff    = new StringBuilder();
            Int32 iTotalBytes       = 0;

            // Reset position to beginning.
            xmlStream.Position      = 0;
            
            dstStream.SetLength(0);// Clear any data that may be present.
            dstStream.Position      = 0;

            // Neither the reader nor the writer is disposed, because that would close the
            // underlying streams the caller still reads. The reader's default UTF-8 decoding
            // matches the default StreamWriter that fills the source in MEDigestContext.
            StreamReader reader     = new StreamReader(xmlStream);
            StreamWriter writer     = new StreamWriter(dstStream);
            Char[] charBuff         = new Char[1024]; // Use internal buffer of 1024 chars.
            Int32 x                 = 0;
            Int32 iBytesLoc         = 0;
            Int32 iBytesCount       = 0;

            // Read all the data using a 1K buffer.
            while ((x = reader.Read(charBuff, 0, 1024)) > 0)
            {
                // Per-chunk counters: iBytesLoc walks the characters read, iBytesCount counts the
                // ones kept, and the builder holds only this chunk's kept text.
                iBytesLoc           = 0;
                iBytesCount         = 0;
                sbBuff.Length       = 0;

                while (iBytesLoc < x)
                {
                    Int32 iChar     = charBuff[iBytesLoc];
                    
                    // Codes above 31 are kept, so non-ASCII characters pass through as well. Only
                    // the C0 control range is dropped.
                    if (iChar > 31) 
                    {
                        try 
                        {
                            // Append Character.
                            sbBuff.Append((char) iChar);
                            iBytesCount++;
                        }
                        catch(Exception ex) 
                        {
                            // If appending a character fails, it is traced and that character is
                            // left out. The rest of the chunk carries on.
                            Trace.WriteLine(string.Format("Exception on char({0}) = <{1}>", iChar, (char) iChar), CATEGORY);
                            Trace.WriteLine(ex.Message, CATEGORY);
                        }
                    }
                    
                    iBytesLoc++;
                }

                // Write data                                
                try 
                {
                    char[] tmpChar      = sbBuff.ToString().ToCharArray();
                    // Writes only the kept count. For example, 1024 characters read with 10
                    // controls among them writes 1014.
                    writer.Write(tmpChar, 0, iBytesCount);
                }
                catch (Exception ex) 
                {
                    // A failed chunk write is traced and the loop continues, so the output then
                    // lacks that chunk.
                    Trace.WriteLine("Exception on writing <" + sbBuff.ToString() + "> chunk to secondary stream", CATEGORY);
                    Trace.WriteLine(ex.Message, CATEGORY);
                }

                // Adds every character read in this chunk, kept or not, so the total equals the
                // source length in characters.
                iTotalBytes        += iBytesLoc;
            }
            
			// Flush pushes the buffered characters into dstStream. Without it the caller would
			// read a destination that is partly empty.
			writer.Flush();
            return iTotalBytes;
        }

        /// <summary>
        /// Fetches the administrator digest XML for startDate to endDate through interop, cleans
        /// it, wraps it with the date range and mails it to the configured administrator. The
        /// interop struct is freed only when the fetch returned 0. Streams are closed whether or
        /// not the send succeeded.
        /// </summary>
        private void DoAdminDigest(object stateInfo, DateTime startDate, DateTime endDate) 
        {	            
            Trace.WriteLine("===== Start Admin Digest =====", CATEGORY);
					
            DigestInterop.DigestContextStructure ctx    = new DigestInterop.DigestContextStructure();
            DigestInterop.AdminData digestAdmin         = new DigestInterop.AdminData();            

            // Dates cross the interop boundary as OLE Automation doubles: whole days since that
            // format's epoch, with the time of day as the fraction, so noon ends in .5.
            ctx.dStartDate       = startDate.ToOADate();
            ctx.dEndDate         = endDate.ToOADate();
            
            // A property counts as enabled only when it equals 1; any other value turns that
            // section off.
            bool bPrintTotals           = (m_config.GetAdminDigestProperty(AdminDigest.INCLUDE_TOTALS        ) == 1);
            ctx.bTotals                 = bPrintTotals;
            
            bool bPrintSpamDist         = (m_config.GetAdminDigestProperty(AdminDigest.INCLUDE_SPAMDIST     ) == 1);
            ctx.bSpamDistribution       = bPrintSpamDist;            
            
            Trace.WriteLine(string.Format("bPrintTotals={0},bPrintSpamDist={1}", bPrintTotals, bPrintSpamDist), CATEGORY);
            
            /// XSLT Src data structure.		
            MEDigestContext mecTransform            = null;
            // ------------------------
            Trace.WriteLine("--- Getting admin digest xml data ---", CATEGORY);

            // Only 0 is treated as success. On success the code reads digestAdmin.xmlData as a
            // UTF-16 string and later hands the struct back to FreeAdminDigestData.
            int iRetVal = DigestInterop.GetAdminDigestXML(ref ctx, ref digestAdmin);
            if (iRetVal == 0) 
            {
                try 
                {
					Trace.WriteLine("Admin digest retrieved successfully", CATEGORY);
                        
                    //////////////////////////////////////
                    // Preprocess the source xml (remove control characters)                    
                    mecTransform                        = new MEDigestContext();
                    //
					mecTransform.srcBuf.SetLength(0);// Clear any data that may be present.
					mecTransform.srcBuf.Position        = 0;                             
                    
                    // The string is copied into managed memory here, so freeing the interop data
                    // in the finally does not affect what is sent.
                    string returnString                 = Marshal.PtrToStringUni(digestAdmin.xmlData);
					Trace.WriteLine("Writing to srcWriter...", CATEGORY);
                    // The text goes through srcWriter so that RemoveControlCharacters can read it
                    // back from srcBuf. The Flush is needed because the writer buffers.
                    mecTransform.srcWriter.Write(returnString);
                    mecTransform.srcWriter.Flush();
                    
                    //
                    // Strip invalid characters.
                    //
					Trace.WriteLine("Processing xml for control chars...", CATEGORY);
                    // Most character codes below 32 are not allowed in XML 1.0 documents. This
                    // pass also removes tab, CR and LF.
                    RemoveControlCharacters(mecTransform.srcBuf, mecTransform.dstBuf);						
					Trace.WriteLine("Xml processing ready", CATEGORY);                        

					//
					// Send notification to administrator. Use extension from local template collection.
					//
					Trace.WriteLine("Creating notification object ...", CATEGORY);
					// The using block disposes the notification object on every path, including a
					// failed Submit.
					using (NotificationObject n = new NotificationObject("http://templates.landetro.com/selranix/digest")) 
					{			
						Trace.WriteLine("Notification created", CATEGORY);
                        //
                        // Prepare message envelope.
                        //
						MessageEnvelope env		= new MessageEnvelope();
                        // The postmaster setting is tried first, and the administrator becomes the
                        // sender if it does not parse as an address. In this method the
                        // administrator is always the only recipient.
                        env.Sender              = m_sDigestPostmaster;
                        if (IsDigestPostmasterValid(env.Sender) == false) {
                            env.Sender          = m_config.GetAdministrator();
                        }
                        //
						env.AddRecipient		(m_config.GetAdministrator());
                        //
                        // Prepare xml content
                        //
						Trace.WriteLine("Building admin digest xml string...", CATEGORY);
                        StringBuilder sbXML     = new StringBuilder();

						// The cleaned digest fragment goes after DATE_RANGE inside one SPAMDIGEST
						// root. The dates are formatted in the worker thread's current UI culture.
						sbXML.AppendFormat("<SPAMDIGEST><DATE_RANGE><START>{0}</START><END>{1}</END></DATE_RANGE>"
                            , startDate.ToString(Thread.CurrentThread.CurrentUICulture)
                            , endDate.ToString(Thread.CurrentThread.CurrentUICulture));
                        
                        // Process our read data					
                        mecTransform.dstBuf.Position    = 0;
                        // Reads the cleaned text from the rewound destination buffer. The cleanup
                        // pass left that buffer at its end, so the rewind just above is required.
                        string sDigestXml                   = mecTransform.dstReader.ReadToEnd();
                        sbXML.Append(sDigestXml);
                            
                        sbXML.Append("</SPAMDIGEST>");
                        string sXML = sbXML.ToString();
                       
                        // Templates are resolved against the assembled XML before the envelope is
                        // submitted. An exception from either step lands in the catch and is only
                        // traced.
                        n.ResolveTemplates  (sXML);
						n.Submit			(env);
						Trace.WriteLine     (string.Format("Admin notification sent: {0} => {1}",env.Sender, m_config.GetAdministrator()), CATEGORY);
					}
                }
                catch (Exception ex) 
                {
                    Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                }
                finally
                {
                    // Cleanup transform data structures.
                    Trace.WriteLine("Closing streams...", CATEGORY);
                    // mecTransform stays null if the context constructor failed, hence the check.
                    if (mecTransform != null) {
                        mecTransform.CloseStreams();
                    }

                    Trace.WriteLine("Freeing admin digest data ...", CATEGORY);
                    // Runs even when cleaning or sending failed, so the interop data is released
                    // once for each successful fetch.
                    DigestInterop.FreeAdminDigestData(ref digestAdmin);	// Free data from interop
                }
            } 
            else {
                // On a nonzero result the struct is never passed to FreeAdminDigestData.
                Trace.WriteLine     ("Error: Failed to create administration digest ...", CATEGORY);
            }		
			Trace.WriteLine("===== End Admin digest =====", CATEGORY);
        }/// DoAdminDigest()

		/// <summary>
		/// Plain user path: builds a semicolon list from the configured users and asks the interop
		/// side for the recipient list in include or exclude mode. Then, for each recipient in a
		/// local domain, it fetches, cleans and mails that user's digest separately. iRetVal keeps
		/// the last fetch result, or -1 after an outer exception, and drives the closing error
		/// trace.
		/// </summary>
		private void DoUserDigest(object stateInfo, DateTime startDate, DateTime endDate) 
        {
            // -------------------
            int iRetVal         = 0;
            // -------------------
            DigestInterop.DigestContextStructure ctx = new DigestInterop.DigestContextStructure();
            
            ctx.dStartDate      = startDate.ToOADate();
            ctx.dEndDate        = endDate.ToOADate();
                    
            Trace.WriteLine("===== Executing digest for users =====", CATEGORY);
            
            bool bPrintTotals   = (m_config.GetUserDigestProperty(UserDigest.INCLUDE_TOTALS        ) == 1);
            ctx.bTotals         = bPrintTotals;
            
            bool bPrintSpamDist = (m_config.GetUserDigestProperty(UserDigest.INCLUDE_SPAMDIST      ) == 1);
            ctx.bSpamDistribution = bPrintSpamDist;
            
            bool bPrintSpamList = (m_config.GetUserDigestProperty(UserDigest.INCLUDE_SPAMLIST      ) == 1);
            ctx.bSpamList       = bPrintSpamList;
            
            // True means the configured list is an include list and false means an exclude list,
            // as the trace below shows.
            bool bIncludeUsers  = (m_config.GetUserDigestProperty(UserDigest.INCLUDE_USERSLIST     ) == 1);
            ctx.bIncludeUsers   = true;

            // Process only those mailboxes included in 'Include' list.                        
            ArrayList arlUsersList      = m_config.GetUsersList();
            StringBuilder sbUsersList   = new StringBuilder();
            //
            if (arlUsersList.Count == 0) // No users.
            {
                // An empty include list means nobody gets a digest, so the method returns before
                // any interop call.
                if (bIncludeUsers == true) {
                    // -----------------------------------------------------------
                    Trace.WriteLine("Warning: No users are included.", CATEGORY);
                    // -----------------------------------------------------------
                    return; // -->
                }
                // ------------
                // Send to all.
                // ------------
            } 
            else // Have users.
            {                       
                // Join example: users a@x and b@y give "a@x;b@y", with no trailing separator.
                bool bFirst = true;
                foreach (string sUser in arlUsersList) 
                {
                    if (bFirst == true) {
                        bFirst = false;
                    } 
                    else {
                        sbUsersList.Append(";");
                    }

                    sbUsersList.Append(sUser);
                }
                
                Trace.WriteLine(string.Format("{0}[{1}]"
                    , (bIncludeUsers == true ? "SendOnlyTo" : "Exclude")
                    , sbUsersList), CATEGORY);

                // From here on the list is only needed as the joined text.
                arlUsersList.Clear      ();
                arlUsersList            = null;
            }

            Trace.WriteLine("Processing of recipients list ready", CATEGORY);

            /// params done - call ME 2.x digest interop
            IntPtr returnPtr = IntPtr.Zero;
            try
            {
                // GetUserList -----------------------
                returnPtr                   = DigestInterop.GetUserList(bIncludeUsers, sbUsersList.ToString());
                // A null pointer is only traced. The finally then skips FreeUserList because
                // returnPtr is still zero.
                if (returnPtr == IntPtr.Zero)
                {
                    // -------------------------
                    Trace.WriteLine("GetUserList returned null", CATEGORY);
                    // -------------------------
                }
                else
                {		
					// Extract list of recipients from unmanaged memory.
					string sList            = Marshal.PtrToStringUni(returnPtr);
					// An empty recipient list ends the run without sending any mail.
					if (sList.Length == 0) 
					{
						// --------------------------------------------------------
						Trace.WriteLine(string.Format("Warning: Email address list empty"), CATEGORY);
						// --------------------------------------------------------
					} 
					else 
					{
						// -----------------------------------------------------------------
						Trace.WriteLine(string.Format("Email list retrieved: {0}", sList), CATEGORY);
						// -----------------------------------------------------------------
						ArrayList alLocalDomains    = m_config.GetLocalDomains();
						// Split keeps empty and padded entries: "a@x; b@y;" yields "a@x", " b@y"
						// and an empty entry. VerifyUserEmailAddress trims each entry and rejects
						// the empty one, which has no '@'.
						string[] arrRecipients      = sList.Split(new char[]{';'});
						// The sender is resolved once for the whole run, with the administrator as
						// the fallback.
						string sFrom                = m_sDigestPostmaster;
                        if (IsDigestPostmasterValid(sFrom) == false) {
                            sFrom                   = m_config.GetAdministrator();
                        }
						//
						// Process list of recipients.
						//
						Trace.WriteLine("Starting send-out of recipients digest", CATEGORY);
						foreach (string s in arrRecipients) 
						{
							// Only addresses whose domain matches a configured local domain get a
							// digest; the others are traced and skipped.
							if (VerifyUserEmailAddress(s, alLocalDomains) == true) 
							{
                                DigestInterop.UserData digestUser   = new DigestInterop.UserData();
                                // The interop lookup and the trace use the trimmed address, while
                                // the envelope below gets the entry as split.
                                digestUser.userAddress              = s.Trim();
                                //
								// --------------------------------------------------------------
								Trace.WriteLine("--- Getting user digest for user: " + s.Trim() + " ---", CATEGORY);
								// --------------------------------------------------------------
                                iRetVal                             = DigestInterop.GetUserDigestXML(ref ctx, ref digestUser);
								// Each recipient gets a fresh context and StringBuilder, so
								// nothing from one user's digest reaches the next.
								if (iRetVal == 0) 
                                {
                                    /// XSLT Src data structure.										
                                    MEDigestContext mecTransform    = null;
                                    StringBuilder sbXML             = new StringBuilder();
                                    //
								    // -------------------------------------------------------
								    Trace.WriteLine("User digest retrieved successfully", CATEGORY);
								    // -------------------------------------------------------
                                    //
									// ####################
									try 
									{
										//////////////////////////////////////
										// Preprocess the source xml (remove control characters)                    
                                        mecTransform                                = new MEDigestContext();
                                        //
									    mecTransform.srcBuf.SetLength(0);// Clear any data that may be present.
									    mecTransform.srcBuf.Position                = 0;                             
									    
                                        // Copied to managed memory before FreeUserDigestData runs
                                        // in the finally.
                                        string returnString                         = Marshal.PtrToStringUni(digestUser.xmlData);
									    Trace.WriteLine("Writing to srcWriter...", CATEGORY);

                                        mecTransform.srcWriter.Write(returnString);
                                        mecTransform.srcWriter.Flush();
                                        
                                        //
                                        // Strip invalid characters.
                                        //
									    Trace.WriteLine("Processing xml for control chars...", CATEGORY);
                                        RemoveControlCharacters(mecTransform.srcBuf, mecTransform.dstBuf);						
									    Trace.WriteLine("Xml processing ready", CATEGORY);                        
											
										//
										// Send notification to the user. Use extension from local template collection.
										//
										Trace.WriteLine("Creating notification object ...", CATEGORY);
										using (NotificationObject notifyObj = new NotificationObject("http://templates.landetro.com/selranix/digest")) 
										{			
											Trace.WriteLine("Notification created", CATEGORY);
											// Prepare message envelope.
											MessageEnvelope env         = new MessageEnvelope();
                                            env.Sender                  = sFrom;
                                            //
											env.AddRecipient		    (s);
                                            //
											sbXML.Length                = 0;
											Trace.WriteLine("Building user digest xml string...", CATEGORY);

											// Same SPAMDIGEST layout as the admin digest:
											// DATE_RANGE first, then the cleaned fragment.
											sbXML.AppendFormat("<SPAMDIGEST><DATE_RANGE><START>{0}</START><END>{1}</END></DATE_RANGE>"
												, startDate.ToString(Thread.CurrentThread.CurrentUICulture)
												, endDate.ToString(Thread.CurrentThread.CurrentUICulture));
											
	                                        // Process our read data					
		                                    mecTransform.dstBuf.Position        = 0;
	                                        string sDigestXml                       = mecTransform.dstReader.ReadToEnd();
		                                    sbXML.Append(sDigestXml);
											
											sbXML.Append("</SPAMDIGEST>");
											string sXML = sbXML.ToString();

                                            notifyObj.ResolveTemplates  (sXML);
											notifyObj.Submit			(env);
											Trace.WriteLine             (string.Format("User notification sent: {0} => {1}",env.Sender, s), CATEGORY);
										}// end using NotificationObject
									} 
									catch (Exception ex) 
									{
                                        // A failure for one user is logged and the loop moves on
                                        // to the next recipient.
                                        DebugHelper.LogError(ex, CATEGORY);
									}
                                    // ####################
                                    finally
                                    {
                                        // Cleanup transform data structures.
                                        Trace.WriteLine("Closing streams...", CATEGORY);
                                        if (mecTransform != null) {
                                            mecTransform.CloseStreams();
                                        }
										
										Trace.WriteLine("Freeing user digest data ...", CATEGORY);
										// Reached only on the success branch, so the struct is
										// freed once for each fetch that returned 0.
										DigestInterop.FreeUserDigestData(ref digestUser);								
                                    } 
                                    // #################
                                }// end iRetVal == 0
								//
                                Thread.Sleep(200);
                            }// VerifyUserEmailAddress
                        }// foreach (string s in arrRecipients)
                            
						Trace.WriteLine("Send-out of recipients digest finished", CATEGORY);											
					}				
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogError(ex, CATEGORY);
                // An exception outside the per-user try, such as one in the split or the domain
                // lookup, marks the run as failed with -1.
                iRetVal             = -1;
            }
			finally {
                // The user list pointer is released whatever happened after GetUserList returned
                // it.
                if (returnPtr != IntPtr.Zero) {
					Trace.WriteLine("Freeing user list...", CATEGORY);
                    DigestInterop.FreeUserList(returnPtr);
                }
			}
					
            // A nonzero value means the last per-user fetch failed or an outer exception occurred.
            // Failures of earlier users are not reflected here.
            if (iRetVal != 0) {
                // -----------------------------------------------------
                Trace.WriteLine("Error: CreateDigestData(user) returned " + iRetVal, CATEGORY);
                // -----------------------------------------------------
            }
            // -------------------------------
            Trace.WriteLine("===== End User digest =====", CATEGORY);
            // -------------------------------
        }/// DoUserDigest()

        /// <summary>
        /// Directory lookup path: normalises the configured users and lets ADUsersLookup return a
        /// map from a recipient address to a list of addresses. It fetches and cleans a digest for
        /// every address in a recipient's list, then mails all those fragments together in one
        /// SPAMDIGEST to that recipient. Contexts for one recipient collect in alTransforms and are
        /// closed as their text is copied.
        /// </summary>
        private void DoUserDigestWithADUserLookup(DateTime startDate, DateTime endDate)
        {
            DigestInterop.DigestContextStructure ctx = new DigestInterop.DigestContextStructure();            

            ctx.dStartDate      = startDate.ToOADate();
            ctx.dEndDate        = endDate.ToOADate();
                    
            Trace.WriteLine("===== Executing digest for users (ADUserLookup) =====", CATEGORY);
            
            bool bPrintTotals   = (m_config.GetUserDigestProperty(UserDigest.INCLUDE_TOTALS        ) == 1);
            ctx.bTotals         = bPrintTotals;
            
            bool bPrintSpamDist = (m_config.GetUserDigestProperty(UserDigest.INCLUDE_SPAMDIST      ) == 1);
            ctx.bSpamDistribution = bPrintSpamDist;
            
            bool bPrintSpamList = (m_config.GetUserDigestProperty(UserDigest.INCLUDE_SPAMLIST      ) == 1);
            ctx.bSpamList       = bPrintSpamList;
            
            bool bIncludeUsers  = (m_config.GetUserDigestProperty(UserDigest.INCLUDE_USERSLIST     ) == 1);
            ctx.bIncludeUsers   = true;

            // Process only those mailboxes included in 'Include' list.                        
            ArrayList arlUsersList      = m_config.GetUsersList();
            string[]  arrUsers          = null;
            //
            if (arlUsersList == null) 
            {
                // -----------------------------------------------------------
                Trace.WriteLine("Warning: No users are included.", CATEGORY);
                // -----------------------------------------------------------
                return; // -->
            }

            // A null list has already returned above. An empty include list returns here, while an
            // empty exclude list continues with arrUsers still null.
            if (arlUsersList.Count == 0) // No users.
            {
                if (bIncludeUsers == true) {
                    // -----------------------------------------------------------
                    Trace.WriteLine("Warning: No users are included.", CATEGORY);
                    // -----------------------------------------------------------
                    return; // -->
                }
                // ------------
                // Send to all.
                // ------------
            } 
            else // Have users.
            {                       
                string sUserList           = "";
				arrUsers                = new string[arlUsersList.Count];
                for (int i=0; i<arlUsersList.Count; i++) 
                {
                    arrUsers[i]         = Convert.ToString(arlUsersList[i]).ToLower().Trim();
                    sUserList             += arrUsers[i] + ";";
                }
                
                Trace.WriteLine(string.Format("{0}[{1}]"
                    , (bIncludeUsers == true ? "SendOnlyTo" : "Exclude")
                    , sUserList), CATEGORY);
            }

            /// params done - perform ADUser lookups and get users.
            try
            {
                // Unlike the connection check in CheckDigestSchedule, this instance is given the
                // local domains.
                ADUsersLookup aG    = new ADUsersLookup(m_cDigestUserLookup, m_config.GetLocalDomains());                
                // Each key becomes one mail recipient, and each string in its list becomes one
                // GetUserDigestXML call whose output goes into that recipient's mail.
                Dictionary<string, List<string>> dRDAlias = aG.CheckSpamDigestUsers(bIncludeUsers, arrUsers);                
                //
						string sFrom                = m_sDigestPostmaster;
                        if (IsDigestPostmasterValid(sFrom) == false) {
                            sFrom                   = m_config.GetAdministrator();
                        }

						//
						// Process list of recipients.
						//
						Trace.WriteLine("Starting send-out of recipients digest", CATEGORY);

						// One builder is shared by all recipients and is reset before each use.
						StringBuilder sbXML         = new StringBuilder();
						// Holds the cleaned contexts of the current key only, so fragments never
						// carry over to the next recipient's mail.
						ArrayList alTransforms      = new ArrayList();

						foreach (KeyValuePair<string, List<string>> kvp in dRDAlias)
						{
							Trace.WriteLine(string.Format("======== Processing recipient: <{0}> ========", kvp.Key), CATEGORY);

							// Generate stream for each user
							foreach (string s in kvp.Value)
							{
                                // A fresh struct for each address. The finally hands it to
                                // FreeUserDigestData even when the fetch did not return 0.
                                DigestInterop.UserData digestUser   = new DigestInterop.UserData();
                                digestUser.userAddress              = s;
								//
								// --------------------------------------------------------------
								Trace.WriteLine("Getting user digest for alias: " + s, CATEGORY);
								// --------------------------------------------------------------
								try
								{
									int iRetVal = DigestInterop.GetUserDigestXML(ref ctx, ref digestUser);
									// Only a fetch that returns 0 adds a context. A failed address
									// contributes no fragment, and a recipient whose every fetch
									// failed still gets a mail holding only DATE_RANGE.
									if (iRetVal == 0) 
									{
										// -------------------------------------------------------
										Trace.WriteLine("User digest retrieved successfully", CATEGORY);
										// -------------------------------------------------------
										/// XSLT Src data structure.										
										MEDigestContext mecTransform    = new MEDigestContext();
										//
										mecTransform.srcBuf.SetLength   (0);// Clear any data that may be present.
										mecTransform.srcBuf.Position    = 0;                             
										//
										string returnString                 = Marshal.PtrToStringUni(digestUser.xmlData);

										mecTransform.srcWriter.Write    (returnString);
										mecTransform.srcWriter.Flush    ();
										//
										// Strip invalid characters.
										//
										Trace.WriteLine("Starting XML preprocessing...", CATEGORY);
										RemoveControlCharacters(mecTransform.srcBuf, mecTransform.dstBuf);
										Trace.WriteLine("XML preprocessing is ready.", CATEGORY);

										// The context stays open in the list until its text is
										// copied into the mail below.
										alTransforms.Add(mecTransform);
									}
								}
								catch (Exception ex)
								{
									Trace.WriteLine("ERROR: On user < " + digestUser.userAddress + ">", CATEGORY);
                                    DebugHelper.LogError(ex, CATEGORY);
								}
								finally
								{
									// Runs for every address, whatever GetUserDigestXML returned
									// or threw.
									DigestInterop.FreeUserDigestData(ref digestUser);
								}
							}

							Trace.WriteLine("Creating notification object ...", CATEGORY);
							try
							{
								using (NotificationObject notifyObj = new NotificationObject("http://templates.landetro.com/selranix/digest"))
								{
									Trace.WriteLine("Notification created", CATEGORY);
									// Prepare message envelope.
									MessageEnvelope env         = new MessageEnvelope();
									env.Sender                  = sFrom;
									// The mail goes to the dictionary key, not to the individual
									// addresses whose digests it contains.
									env.AddRecipient		    (kvp.Key);
									//
									sbXML.Length                = 0;
									sbXML.AppendFormat("<SPAMDIGEST><DATE_RANGE><START>{0}</START><END>{1}</END></DATE_RANGE>"
										, startDate.ToString(Thread.CurrentThread.CurrentUICulture)
										, endDate.ToString(Thread.CurrentThread.CurrentUICulture));

									// Fragments are appended in the order the addresses appear in
									// the key's list.
									foreach (MEDigestContext mec in alTransforms)
									{
										// Process our read data					
										mec.dstBuf.Position				= 0;
										string sDigestXml					= mec.dstReader.ReadToEnd();
										sbXML.Append(sDigestXml);

										// Each context is closed right after its text is appended; the
										// list is cleared below, or in the catch when the mail fails.
										mec.CloseStreams();
									}

									sbXML.Append("</SPAMDIGEST>");
									string sXML = sbXML.ToString();
									
									notifyObj.ResolveTemplates  (sXML);
									notifyObj.Submit			(env);
									Trace.WriteLine             (string.Format("User notification sent: {0} => {1}",env.Sender, kvp.Key), CATEGORY);
									//
									alTransforms.Clear();
									//
									Thread.Sleep(200);
								}// using (NotificationObject notifyObj...
							}
							catch (Exception ex)
							{
								// One recipient's failure does not keep the others from their digest.
								Trace.WriteLine("ERROR: On recipient < " + kvp.Key + ">", CATEGORY);
								DebugHelper.LogError(ex, CATEGORY);
								alTransforms.Clear();
							}
						}// foreach (KeyValuePair
					
						Trace.WriteLine("Send-out of recipients digest finished", CATEGORY);
            }
            catch (Exception ex)
            {
                // Catches failures of the lookup itself, which end the run with no further mails.
                DebugHelper.LogError(ex, CATEGORY);
            }
			
            // -------------------------------
            Trace.WriteLine("===== End User digest =====", CATEGORY);
            // -------------------------------
        }/// DoUserDigestWithADUserLookup

		private bool VerifyUserEmailAddress(string sEmailAddress, ArrayList alLocalDomains) 
		{
			try 
			{
                string sAddress       = sEmailAddress.Trim();
                if (IsDigestPostmasterValid(sAddress) == false) {
                    // Not valid.
                    return false;
                }

				/// extract domain
				int iPos            = sAddress.IndexOf('@');
				if (iPos == -1) {
					return false;//-->
				}

				string sDomain      = sAddress.Substring(iPos + 1);
				//
				// Check and compare domains.
				//
				foreach (string s in alLocalDomains)	{
					if (s.Trim().Equals(sDomain, StringComparison.CurrentCultureIgnoreCase)) {
						return true;
					}
				}

				Trace.WriteLine(string.Format("Discarding <{0}> since it is not in local domains", sAddress), CATEGORY);
				return false;		
			}
			catch (Exception ex) 
			{
                Trace.WriteLine("ERROR: [VerifyUserEmailAddress] " + ex.Message, CATEGORY);
				return false;
			}
		}/// VerifyUserEmailAddress()

        /// <summary>
        /// An address counts as valid when ExtractEmailAddress returns any text at all. The
        /// helper's stored exception, if there is one, is only traced. Used both for the postmaster
        /// setting and for each recipient address.
        /// </summary>
        private bool IsDigestPostmasterValid(string sEmail) 
        {
            if (m_emailHelper.ExtractEmailAddress(sEmail).Length == 0) {                
                if (m_emailHelper.GetException()!=null) {
                    // ----------------------------------------------------------------------------------------
                    Trace.WriteLine("ERROR:[ExtractEmailAddress] " + m_emailHelper.GetException().Message, CATEGORY);
                    // ----------------------------------------------------------------------------------------
                }
                return false;
            }            
            return true;
        }/// IsDigestPostmasterValid()

        /// <summary>
        /// Timer callback: skips the tick when a previous one is still running, otherwise checks
        /// whether the admin and user digests are due and runs them. Both digests share one
        /// dEndDate, so on a tick where both run they cover the same end instant.
        /// </summary>
        private void CheckDigestSchedule (Object stateInfo) 
        {
            // Checked before taking the monitor, so an overlapping tick returns at once instead of
            // blocking a thread-pool thread for the length of a digest run.
            if (m_bInProgress == true) {
                // ------------------------------------------------
                Trace.WriteLine("Previous schedule is still in progress. Discarding this schedule...", CATEGORY);
                // ------------------------------------------------
                return;//-->
            }
            
            m_bInProgress = true;
            // Locking the plugin instance makes digest runs take turns even if two ticks pass the
            // flag check together.
            Monitor.Enter(this);                                                                   
            try 
            {
                DateTime dEndDate        = DateTime.Now;
                // A digest runs only when GetStartDate returns true, and then with the start date
                // it set.
                DateTime dStartDate      = DateTime.Now;// Placeholder.

                // Check if we should generate administrator digest
                try 
                {
                    // Admin errors are caught here so the user digest still runs on the same tick.
                    if (m_config.GetAdminDigestProperty(AdminDigest.ADMIN_ACTIVE) == 1) 
                    {
                        // Get start date based on previous 'End Date'
                        if (this.GetStartDate( true, dEndDate, ref dStartDate) == true) {
                            DoAdminDigest(null, dStartDate, dEndDate);
                        }
                    } // if
                } 
                catch (Exception ex) 
                {
                    DebugHelper.LogError(ex, CATEGORY);
                }

                // Check if we should generate user digest.
                if (m_config.GetUserDigestProperty(UserDigest.USER_ACTIVE) == 1)
                {
                    // Get start date based on previous 'End Date'
                    if (this.GetStartDate(false, dEndDate, ref dStartDate) == true)
                    {
                        // '0' means the plain list path; any other value first checks the domain
                        // connection.
                        if (m_cDigestUserLookup == '0')
                        {
                            // ----------------------------------------
                            DoUserDigest(null, dStartDate, dEndDate);
                            // ----------------------------------------
                        }
                        else
                        {
                            // Check state of ADUser Lookup services
                            ADUsersLookup aG    = new ADUsersLookup(m_cDigestUserLookup, null);
                            // This instance has no local domains and serves only the connection
                            // check. If the check fails, the field is set to '0', so later ticks
                            // take the plain path until Init reads the setting again.
                            if (aG.IsConnectedToDomain(false) == true)
                            {
                                // ----------------------------
                                DoUserDigestWithADUserLookup(dStartDate, dEndDate);
                                // ----------------------------
                            }
                            else 
                            {
                                // Disable ADUser check
                                m_cDigestUserLookup = '0';
                                // -----------------------------------------------------------------------
                                Trace.WriteLine("Lookup of AD users will be disabled (DigestUserLookup=0)", CATEGORY);
                                // -----------------------------------------------------------------------

                                // ----------------------------------------
                                DoUserDigest(null, dStartDate, dEndDate);
                                // ----------------------------------------                                
                            }
                        }
                    }
                }
            }
            catch(Exception ex) 
            {                
                Trace.WriteLine(ex.Message, CATEGORY);
            } 
            finally 
            {
                // Cleared in the finally so that an exception does not block all later ticks.
                m_bInProgress = false;
            }
            Monitor.Exit(this);
        }/// CheckDigestSchedule()

        /// <summary>
        /// Decides whether a digest is due at endDate and, if so, sets startDate one period back.
        /// Bumper 10 fires on every tick. Any bumper value other than 1, 2, 3 or 10 never fires.
        /// Daily, weekly and monthly schedules fire only in the first two minutes of hour hourVal,
        /// a window as wide as the timer period.
        /// </summary>
        private bool GetStartDate(bool bIsAdmin, DateTime endDate, ref DateTime startDate) 
        {            
            byte bumperVal;
            byte hourVal, firstValueVal;

            if (bIsAdmin == true) 
            {
                // Property values are cast to byte, so only their low eight bits count.
                bumperVal       = (byte) m_config.GetAdminDigestProperty(AdminDigest.ADMIN_BUMPER          );                
                hourVal         = (byte) m_config.GetAdminDigestProperty(AdminDigest.ADMIN_START_HOUR       );
                firstValueVal   = (byte) m_config.GetAdminDigestProperty(AdminDigest.ADMIN_START_FIRSTVALUE);
            } 
            else 
            {
                bumperVal       = (byte) m_config.GetUserDigestProperty(UserDigest.USER_BUMPER          );                
                hourVal         = (byte) m_config.GetUserDigestProperty(UserDigest.USER_START_HOUR      );
                firstValueVal   = (byte) m_config.GetUserDigestProperty(UserDigest.USER_START_FIRSTVALUE);
            }

            switch  (bumperVal) 
            {                
                case 1: // Daily
                    // Example: hour 6 and a tick at 06:01 give a start of 06:01 the previous day
                    // and an end of 06:01 today.
                    if (endDate.Hour == hourVal && endDate.Minute < 2) {
                        // -------------------------------------
                        Trace.WriteLine("Daily schedule triggered...", CATEGORY);
                        // -------------------------------------

                        // Need to determine the start date.
                        startDate	= endDate.AddDays(-1);
                        return true;// -->
                    }
                    break;

                case 2: // Weekly                    
                    // DayOfWeek numbers Sunday as 0, so a stored 7 is treated as Sunday too, and 1
                    // to 6 map to Monday to Saturday.
                    if (firstValueVal == 7) {
                        firstValueVal = 0;
                    }

                    // Example: first value 1 and hour 8 fire on a Monday tick at 08:00 or 08:01,
                    // covering the previous seven days.
                    if (Convert.ToByte(endDate.DayOfWeek) == firstValueVal && endDate.Hour == hourVal && endDate.Minute < 2) {
                        // --------------------------------------
                        Trace.WriteLine("Weekly schedule triggered...", CATEGORY);
                        // --------------------------------------

                        // Need to determine the start date.                                                
                        startDate   = endDate.AddDays(-7);
                        return true;// -->
                    }
                    break;

                case 3: // Monthly
                    // Here the first value is a day of the month: 15 with hour 0 fires at 00:00 or
                    // 00:01 on the 15th and covers one calendar month back.
                    if (endDate.Day == firstValueVal && endDate.Hour == hourVal && endDate.Minute < 2) {
                        // ---------------------------------------
                        Trace.WriteLine("Monthly schedule triggered...", CATEGORY);
                        // ---------------------------------------

                        // Need to determine the start date.
                        startDate   = endDate.AddMonths(-1);
                        return true;// -->
                    }
                    break;

                // Testing mode ignores the hour and day: every tick returns true with a 60-month
                // range, so a digest goes out every two minutes.
                case 10: // Testing
                    // Need to determine the start date.                    
                    //-------------------------------------------
                    Trace.WriteLine("Testing (5yrs) schedule triggered...", CATEGORY);
                    //-------------------------------------------
                    startDate   = endDate.AddMonths(-60);
                    return true;// -->
            }

            // Any other bumper value, or a tick outside the window, leaves startDate untouched and
            // reports the digest as not due.
            return false;
        }/// GetStartDate()
    }/// END DigestPlugin CLASS ///////////////////////////////

    //#############################################################################################
    // MEDigestContext Class
    //#############################################################################################
    internal class MEDigestContext 
    {
        /// <summary>
        /// Source buffer, filled through srcWriter and read by RemoveControlCharacters. Callers
        /// call SetLength(0) and rewind it before writing.
        /// </summary>
        public MemoryStream srcBuf;        
        public StreamWriter srcWriter;
        
        /// <summary>
        /// Destination buffer, written by RemoveControlCharacters and read back through dstReader
        /// after a rewind.
        /// </summary>
        public MemoryStream dstBuf;
        public StreamReader dstReader;

        /// <summary>
        /// Pairs each buffer with its writer or reader for one digest's XML. Each instance serves a
        /// single fetch and is not read again after CloseStreams.
        /// </summary>
        public MEDigestContext() 
        {
            // Start with 1MB stream            
            srcBuf      = new MemoryStream  (1024*1024);
            dstBuf      = new MemoryStream  (         0);

            srcWriter   = new StreamWriter  (srcBuf);
            dstReader   = new StreamReader  (dstBuf);
        }

        /// <summary>
        /// Closes all four members, after which the cleaned text can no longer be read. Callers
        /// therefore copy it out with dstReader before calling this.
        /// </summary>
        public void CloseStreams() 
        {
            if (srcBuf != null) {
                srcBuf.Close();
            }
            if (srcWriter != null) {
                srcWriter.Close();
            }

            if (dstBuf != null) {
                dstBuf.Close();
            }            
            if (dstReader != null) {
                dstReader.Close();
            }
        }

    }// MEDigestContext
}// MEDigest
