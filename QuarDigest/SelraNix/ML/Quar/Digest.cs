namespace SelraNix.ML.Quar
{
	using System;
	using System.Configuration;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.Remoting.Lifetime;
	using System.Text;
	using System.Threading;

	using global::ML.Svc;
	using SelraNix.ML.Helpers;
	using SelraNix.ML.MECS;
	using SelraNix.ML.NS;

	[Serializable]
	class Digest : IServicePlugin
	{
		//
		// Interface implementation
		//

		string IServicePlugin.GetPluginName()
		{
			return "QuarDigest.DigestPlugin";
		}

		bool IServicePlugin.Init(IServiceHost host)
		{
			m_svcHost = host;

			Trace.WriteLine("QuarDigest module initializing...", CATEGORY);

			try
			{
				AppSettingsReader asr = new AppSettingsReader();

				m_sQuarUrl = (string)asr.GetValue("QuarDigestQuarUrl", typeof(System.String));

				// Determines all/email/role (a/e/r) lookup when multiple lives (ML) is enabled
				m_cDigestUserLookup =
					Convert.ToChar(asr.GetValue("DigestUserLookup", typeof(System.String)));

				m_sTesting = (string)asr.GetValue("QuarDigestTesting", typeof(System.String));

				m_sDigestPostmaster = (string)asr.GetValue("DigestPostmaster", typeof(System.String));
			}
			catch (Exception e)
			{
                Trace.WriteLine("ERROR:[Init] " + e.Message, CATEGORY);

				// Any single failed setting replaces all four with defaults, including those that
				// were read without error.
				m_sQuarUrl = "";
				m_cDigestUserLookup = '2';
				m_sTesting = "0";
				m_sDigestPostmaster = "";
			}

			Trace.WriteLine("QuarDigestQuarUrl: " + m_sQuarUrl, CATEGORY);
			Trace.WriteLine("DigestUserLookup: " + m_cDigestUserLookup, CATEGORY);
			Trace.WriteLine("QuarDigestTesting: " + m_sTesting, CATEGORY);
			Trace.WriteLine("DigestPostmaster: " + m_sDigestPostmaster, CATEGORY);
			Trace.WriteLine("QuarDigest module initialized", CATEGORY);

			return true;
		}

		bool	IServicePlugin.Start()
		{
			try
			{
				Trace.WriteLine("QuarDigest starting up ...", CATEGORY);

				// This will start the actual plugin
				Thread workerThread = new Thread(new ThreadStart(StartPlugin));
				workerThread.Name = "QuarDigestGen";
				// A foreground thread keeps the host process alive until Stop releases it.
				workerThread.IsBackground = false;

				// Initialize synchronization object before the thread runs, so that a Stop that
				// comes at once still finds it
				m_autoEvent = new AutoResetEvent(false);

				workerThread.Start();

				return true;
			}
			catch (Exception e)
			{
                Trace.WriteLine("ERROR: " + e.Message, CATEGORY);

				return false;
			}
		}

		void IServicePlugin.Stop()
		{
			Trace.WriteLine("QuarDigest unloading ...", CATEGORY);

			// Signal the autoEvent so that the thread can come out of the loop; the thread then
			// closes it
			m_autoEvent.Set();
		}

		/// <summary>
		/// The actual method that starts the plugin. Called from the thread
		/// </summary>
		private void StartPlugin()
		{
			try
			{
				Trace.WriteLine(
					String.Format("Lifetime Services information: LeaseTime {0}; LeaseManagerPollTime {1}; RenewOnCallTime {2}; SponsorshipTimeout {3}",
						LifetimeServices.LeaseTime, LifetimeServices.LeaseManagerPollTime,
						LifetimeServices.RenewOnCallTime, LifetimeServices.SponsorshipTimeout), CATEGORY);

				// Will help accessing configuration data
				m_config = MECS.Configuration.CreateInstance();

				TimerCallback timerDelegate = new TimerCallback(CheckDigestSchedule);

				// Creates a new timer set to execute in {TIME_INTERVAL} and indefinitely thereafter.
				Timer executionTimer =
					new Timer(timerDelegate, null, 0, TIME_INTERVAL);

				// be blocked and waiting for the AutoResetEvent
				m_autoEvent.WaitOne(Timeout.Infinite, false);

				// Allows The timer to be garbage collected.
				executionTimer.Dispose();
				m_autoEvent.Close();

				Trace.WriteLine("ScheduleTimer disposed...", CATEGORY);
			}
			catch( Exception e)
			{
				Trace.WriteLine("ERROR: " + e.Message, CATEGORY);
			}
		}

		/// <summary>
		/// The actual work is done here. Kept simple to avoid stale threads
		/// </summary>
		/// <param name="stateInfo">State information. Not used</param>
		private void CheckDigestSchedule(object  stateInfo )
		{
			// Overlapping timer ticks are dropped rather than queued. The flag is checked before
			// Monitor.Enter, so a late tick returns at once instead of blocking a pool thread.
			if( m_bInProgress )
			{
				Trace.WriteLine("Previous schedule is still in progress. Discarding this schedule...", CATEGORY);

				return;
			}

			m_bInProgress = true;

			Monitor.Enter(this);

			try
			{
				DateTime dtNow = DateTime.Now;

				if( m_config.GetIsUserQuarEnabled())
				{
					// Monday maps to 0 and Sunday to 6, so the array of schedule strings must be
					// stored Monday first, with seven entries.
					int iDay = GetDayOfWeekNumber(dtNow.DayOfWeek);
					string sScheduling = m_config.GetQuarantineUserScheduling()[iDay];

					Trace.WriteLine(
						String.Format("Scheduling for day of week [{0},{1}]: <{2}>",
						iDay, dtNow.DayOfWeek, sScheduling), CATEGORY);

					// Testing mode
					//
					bool bTestingMode = !String.Equals(m_sTesting, "0");

					Trace.WriteLine(
						String.Format("Values: bTestingMode[{0}] dtNow.Hour[{1}] dtNow.Minute[{2}]",
						bTestingMode, dtNow.Hour, dtNow.Minute), CATEGORY);

					// 120 seconds = 2 minutes
					if (bTestingMode || ((sScheduling[dtNow.Hour] == '1') && (dtNow.Minute < 2)))
					{
						DateTime dtLastSentQuarDigest;

						// Testing mode 2 will send multiple digest everytime
						if( String.Equals(m_sTesting, "2"))
							dtLastSentQuarDigest = new DateTime(1, 1, 1);
						else
							dtLastSentQuarDigest = m_config.GetLastSentQuarDigest();

						SendQuarantineEmails(dtLastSentQuarDigest, dtNow);
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, CATEGORY);
			}
			finally
			{
				m_bInProgress = false;
			}

			// Exit is outside the finally, but the catch above handles every exception, so the
			// lock is still released.
			Monitor.Exit(this);
		}

		private int GetDayOfWeekNumber(DayOfWeek dw)
		{
			switch( dw)
			{
				case DayOfWeek.Monday:
					return 0;
				case DayOfWeek.Tuesday:
					return 1;
				case DayOfWeek.Wednesday:
					return 2;
				case DayOfWeek.Thursday:
					return 3;
				case DayOfWeek.Friday:
					return 4;
				case DayOfWeek.Saturday:
					return 5;
				default: // Sunday
					return 6;
			}
		}

		/// <summary>
		/// Send quarantine emails
		/// </summary>
		private void SendQuarantineEmails(DateTime dtFrom, DateTime dtTo)
		{
			try
			{
				Trace.WriteLine("*** Triggering quarantine digest schedule ***", CATEGORY);

				ADUsersLookup adUsers =
					new ADUsersLookup(m_cDigestUserLookup);

				Dictionary<String, String> dList = GetRecipientList(adUsers);

				if( dList == null)
				{
					// A null list means the list could not be built, or that include mode has no
					// list configured. In both cases nothing is sent on this tick.
					Trace.WriteLine("No recipients available for digest", CATEGORY);

					return;
				}

				if( dList.Count == 0)
				{
					Trace.WriteLine("No recipients available for digest", CATEGORY);

					return;
				}

				// This will filter all the users that are disabled
				Dictionary<String, List<UserIdEmail>> finalStrucForRecp =
					adUsers.CheckQuarDigestUsers(dList);

				String sFinalXmlData;
				ArrayList alFirstQList;
				String sFinalRecipXmlData;

				// Quarantine URL: home.aspx URL
				string sQuarURL = m_config.GetQuarantineURL();

				// Every approve and preview link is built from this base URL, so without it
				// nothing is sent.
				if( String.IsNullOrEmpty( sQuarURL ) )
				{
					Trace.WriteLine("ERROR: Quarantine URL is empty/null", CATEGORY);
					return;
				}

				// Each user in the final list will get the digest only
				foreach (KeyValuePair<string, List<UserIdEmail>> userEm in finalStrucForRecp)
				{
					Trace.WriteLine(String.Format("======== Processing recipient: <{0}> ========", userEm.Key), CATEGORY);

					sFinalXmlData = "";

					// There might be multiple users for the same email address.
					// At this point, per SMTP, they'll get just 1 copy of the multiple
					// lives email. However, if ML is disabled, they'll each get a separate
					// email
					// finalStrucForRecp[email SMTP x] = {161,155,... } (where each 161 is 1 'user' record)
					foreach (UserIdEmail ue in userEm.Value)
					{
						// A null result means no items or a failed query, so that user adds
						// nothing to the mail.
						alFirstQList = GetQuarantineItemsForRecipient(ue.UserId, dtFrom, dtTo);

						// Wasn't able to retrieve quarantined items
						if( alFirstQList == null)
							continue;

						// '2' is also the fallback lookup mode, and in that mode each item also
						// carries its RECP list.
						if( m_cDigestUserLookup == '2')
							Trace.WriteLine("Aggregating " + alFirstQList.Count + " items from <" + ue.Email + "> mailbox", CATEGORY);

						// For each multiple lives user record
						sFinalRecipXmlData = BuildRecipientXmlData(ue, alFirstQList, sQuarURL);

						// A null section from BuildRecipientXmlData is skipped, so one bad user
						// does not empty the whole digest.
						if (!String.IsNullOrEmpty(sFinalRecipXmlData))
						{
							// Add to the final XML block
							sFinalXmlData += sFinalRecipXmlData;
						}
					}

					// When no user under this address had items, no mail is sent, but the
					// last-sent date after the loop is still updated.
					if (!String.IsNullOrEmpty(sFinalXmlData))
					{
						// Create final XML
						sFinalXmlData = BuildXmlData(sFinalXmlData, dtFrom, dtTo, sQuarURL);

						Trace.WriteLine("Sanitizing string...", CATEGORY );
						// This runs after the XML is fully built, so the values inside CDATA are
						// covered as well as the markup.
						sFinalXmlData = SanitizeString(sFinalXmlData);
						Trace.WriteLine("Sanitization ready", CATEGORY );

						// Start the notification directly
						NotificationObject no =
							new NotificationObject("http://templates.landetro.com/selranix/quardigest");

						try
						{
							Trace.WriteLine("Notification created...", CATEGORY);

							MessageEnvelope env = new MessageEnvelope();
							env.Sender = m_sDigestPostmaster;

							// If you explicitly specified Quarantine_DigestPostmaster, make sure
							// it exists or other wise send it using Administrator or CSSA.
							if (!IsDigestPostmasterValid(env.Sender))
							{
								env.Sender = m_config.GetAdministrator();
							}

							// The digest goes to the SMTP key, so several quarantine users that
							// share one address get their sections joined into a single mail.
							env.AddRecipient(userEm.Key);

							Trace.WriteLine(String.Format("Sending notification from {0} to {1}...", env.Sender, userEm.Key), CATEGORY);

							no.ResolveTemplates(sFinalXmlData);
							// ResolveTemplates has to run before Submit, because the template
							// needs the digest XML.
							no.Submit(env);

							Trace.WriteLine("Quarantine notification sent", CATEGORY);
						}
						finally
						{
							if( no != null)
							{
								// The notification is disposed even when Submit throws. The outer
								// catch then ends the whole run, so the remaining recipients are
								// not processed on this tick, and the last-sent date stays.
								no.Dispose();
							}
						}
					}
                    else
                    {
                        Trace.WriteLine("Discarding sending of notification...", CATEGORY);
                    }
				}

				// Reset the last sent quarantine digest date to dtTo once every recipient was
				// served, so a failure on the way sends the whole range again on the next run.
				m_config.SetLastSentQuarDigest(dtTo);
			}
			catch (Exception e)
			{
                Trace.WriteLine("ERROR:[CheckDigestSchedule] " + e.Message, CATEGORY);
			}
			finally
			{
				// CheckDigestSchedule resets this flag as well, so it is also cleared on the early
				// returns in this method.
				m_bInProgress = false;

				Trace.WriteLine("*********************************************",CATEGORY);
			}
		}

		/// <summary>
		/// To get the remote Quarantine object
		/// </summary>
		bool GetQuarObject()
		{
			try
			{
				// The remote proxy is created once and reused for the life of the plugin.
				// Activator.GetObject does not contact the server, so a bad URL only fails on the
				// first real call.
				if( m_quar == null )
				{
					Trace.WriteLine("Obtaining IQuar object...", CATEGORY);

					m_quar = (IQuar) Activator.GetObject(typeof(IQuar), m_sQuarUrl);

					if (m_quar == null)
					{
						Trace.WriteLine("ERROR: IQuar object is NULL", CATEGORY);
						return false;
					}

					Trace.WriteLine("IQuar object obtained.", CATEGORY);
				}

				return true;
			}
			catch (Exception e)
			{
                Trace.WriteLine("ERROR:[GetQuarObject] " + e.Message, CATEGORY);

				return false;
			}
		}

		/// <summary>
		/// Debugging purpose only. To output the array to Debug logs
		/// </summary>
		/// <param name="sMessage"></param>
		/// <param name="saList"></param>
		private void OutputArrayToDebugLogs(string sMessage, string[] saList)
		{
			try
			{
				string sDebug = "";

				// A null array throws here, and the catch only logs it.
				foreach (string s in saList)
				{
					sDebug += s + ";";
				}

				Trace.WriteLine(
					String.Format("--- {0} [Total:{1}] ---", sMessage, saList.Length), CATEGORY);

				Trace.WriteLine(sDebug, CATEGORY);
			}
			catch (Exception e)
			{
				Trace.WriteLine("ERROR: [OutputArrayToDebugLogs] " + e.Message, CATEGORY);
			}
		}

		private void OutputDictionaryToDebugLogs(string sMessage, Dictionary<String, String> dList)
		{
			try
			{
				String sDebug = "";

				foreach (KeyValuePair<String, String> kvpair in dList)
				{
					sDebug += String.Format("[{0},{1}] ", kvpair.Key, kvpair.Value);
				}

				Trace.WriteLine(
					String.Format("--- {0} [Total:{1}] ---", sMessage, dList.Count), CATEGORY);

				Trace.WriteLine(sDebug, CATEGORY);
			}
			catch (Exception e)
			{
				Trace.WriteLine("ERROR:[OutputDictionaryToDebugLogs] " + e.Message, CATEGORY);
			}
		}

		private Dictionary<String, String> GetRecipientList(ADUsersLookup adUsers)
		{
			try
			{
				Dictionary<String, String> allUsers = null;

				// Quarantine Users included list
				//
				// This is only applicable if user quarantine is ENABLED.
				// If that is enabled, then the following is relevant.
				//
				// If QuarantineUserList has non-zero entries (with or without wildcards), then use the following
				// algorithm.
				//
				// For each entry in the list, obtain ID from QuarDB.
				// if (ID is not empty) then place that in the OList list
				// else discard that entry
				//
				// See if that entry is a distribution list. If yes, then place all
				// other users in that distribution list to Quarantine
				//
				if (m_config.GetUserQuarUseUsersInList() == 1)
				{
					string[] slUsersToAdd;

					slUsersToAdd = m_config.GetQuarantineUserList();

					if( slUsersToAdd == null )
					{
						Trace.WriteLine("No users found to include", CATEGORY);
                         
						return null;
					}

					OutputArrayToDebugLogs("List of users (to include) from QuarantineUserList table", slUsersToAdd);

					if (GetQuarObject())
					{
						// OList has Key=Id, Value=email
						allUsers = new Dictionary<String, String>();

						foreach (string s in slUsersToAdd)
						{
							string sUserToAdd = s.ToLower().Trim();

							// Quarantine/Multiple lives user ID
							string sUserId = m_quar.GetUserId(sUserToAdd);

							if (!String.IsNullOrEmpty(sUserId))
							{
								// Keys are quarantine user IDs. Two list entries or an alias may
								// resolve to the same user: that user is kept once.
								allUsers[sUserId] = sUserToAdd;
							}
							else
							{
								Trace.WriteLine(
									String.Format("Discarding user [{0}] due to not having records in QuarDB", sUserToAdd), CATEGORY);
							}

							// Obtain any aliases for this user too
							//
							string[] slAliases = adUsers.GetAllUserAddresses(sUserToAdd);

							if (slAliases == null)
							{
								Trace.WriteLine("No aliases found for the user", CATEGORY);
								// A user with no aliases is still kept if their own ID was found
								// above.
								continue;
							}

							foreach (string sAlias in slAliases)
							{
								// Obtain ID for this email
								string tempAlias = sAlias.Trim();
								string userId = m_quar.GetUserId(tempAlias);

								if (!String.IsNullOrEmpty(userId))
								{
									allUsers[userId] = tempAlias;
								}
								else
								{
									Trace.WriteLine(String.Format("Discarding alias [{0}] due to not having records in QuarDB", tempAlias), CATEGORY);
								}
							}
						}
					}
				}

				// Quarantine Users excluded list
				//
				// This is only applicable if user quarantine is ENABLED.
				// If that is enabled, then the following is relevant.
				//
				// In the mail server config, quarantine email digest will only be
				// sent to the users that are NOT in the distro list.
				// So first filter the users according to this rule.
				//
				// 1. From the QuarDB users' table, get all users
				// 2. Obtain users to be excluded (QuarantineUserList table)
				//		* Remove entries for which there are no recerds in QuarDB
				// 3. Make differential list using dictionaries
				//
				if ( (m_config.GetUserQuarUseUsersInList() == 0) && (GetQuarObject()) )
				{
					// Get all users
					//
					allUsers = 
                        new Dictionary<String, String>(m_quar.GetAllUsers());

					OutputDictionaryToDebugLogs(
						"List of all users obtained from Quarantine DB", allUsers);

					// Users to be excluded
					//
					bool bEmptyList = false;
					string[] usersToExclude = m_config.GetQuarantineUserList();

					if (usersToExclude == null)
					{
						bEmptyList = true;
					}
					else if (usersToExclude.Length == 0)
					{
						bEmptyList = true;
					}

					if (bEmptyList)
					{
						Trace.WriteLine("No users found to exclude", CATEGORY);

						// An empty exclude list means every user in the quarantine store gets a
						// digest.
						return (allUsers);
					}

					OutputArrayToDebugLogs(
						"List of users (to exclude) from QuarantineUserList table", usersToExclude);

					// Array list will contain all the IDs from the allUsers
					// dictionary that have to be removed based on exceptions
					//
					List<String> alToDeleteIDs = new List<String>();

					foreach (string s in usersToExclude)
					{
						string tmpUser = s.ToLower().Trim();

						// Loop through all users
						foreach (KeyValuePair<String, String> kvpair in allUsers)
						{
							string tmpAllUser = kvpair.Value.ToLower().Trim();

							// The address is matched against the stored email value, not the ID,
							// so a user is excluded under every ID mapped to that address or to
							// one of its aliases.
							if (String.Equals(tmpUser, tmpAllUser, StringComparison.InvariantCultureIgnoreCase))
							{
								// Add this ID to the yet-to-be-removed list
								alToDeleteIDs.Add(kvpair.Key);
							}
						}

						// Now handle aliases

						string[] tmpAliases = adUsers.GetAllUserAddresses(tmpUser);

						if (tmpAliases != null)
						{
							OutputArrayToDebugLogs(
								"List of aliases (for " + tmpUser + ") to exclude", tmpAliases);

							foreach (string tmpAlias in tmpAliases)
							{
								string tmpAliasString = tmpAlias.ToLower().Trim();

								// Loop through all users
								foreach (KeyValuePair<String, String> kvpair in allUsers)
								{
									string tmpAllUser = kvpair.Value.ToLower().Trim();

									if (String.Equals(tmpAliasString, tmpAllUser, StringComparison.InvariantCultureIgnoreCase))
									{
										alToDeleteIDs.Add(kvpair.Key);
									}
								}
							}
						}
					}

					// Remove all IDs from the temporary array list
					//
					foreach (string sDel in alToDeleteIDs)
					{
						allUsers.Remove(sDel);
					}
				}

				if (allUsers != null)
				{
					OutputDictionaryToDebugLogs("List of final users to send quarantine email", allUsers);
				}

				return(allUsers);
			}
			catch( Exception e)
			{
                Trace.WriteLine("ERROR:[GetRecipientList] " + e.Message, CATEGORY);

				return(null);
			}
		}

		/// <summary>
		/// Gets quarantine items to be sent as digest
		/// </summary>
		private ArrayList GetQuarantineItemsForRecipient(string sUserId, DateTime dtFrom, DateTime dtTo)
		{
			IQuarSnapshot snap = null;

			try
			{
				Trace.WriteLine(String.Format("Obtaining quarantine items from {0} to {1}...", dtFrom, dtTo), CATEGORY);

				Filter fUser = new Filter("itemuser", sUserId, sUserId);
				// The date filter uses DateTime.ToString(), so the range is passed as text in the
				// current culture's format.
				Filter fDate = new Filter("itemdtrec", dtFrom.ToString(), dtTo.ToString());

				// Set to 1000 records per query (our MAX value). Let's hope we don't have
				// more than a thousand quarantine items to get deliverd to the same
				// recipient
				snap = m_quar.GetQuarSnapshot(1000);

				// Get the snapshot
				snap.Generate(fDate, fUser);

				ArrayList whatWeGot = null;

				if (snap.Pages > 0)
				{
					// Grab all the quarantined items (snap.Pages will always
					// be just 1, but we'll continue with this structure
					whatWeGot = new ArrayList(snap.Pages);

					for (int i = 1; i <= snap.Pages; i++)
					{
						whatWeGot.Add(snap.GetPage(i));
					}
				}
				else
				{
					Trace.WriteLine("No items found", CATEGORY);
				}

				// alFirstQList would be null if it could not find items
				// for the particular time
				return(whatWeGot);
			}
			catch( Exception e)
			{
				Trace.WriteLine("ERROR: [GetQuarantineItemsForRecipient] " + e.Message, CATEGORY);

				return(null);
			}
			finally
			{
				// Release the snapshot
				if (snap != null)
					((IDisposable)snap).Dispose();
			}
		}

		/// <summary>
		/// Xml reader will first read through a small hand-crafted XML data
		/// that includes date range, quarantine URL, etc. The rest of the
		/// data that is passed in sAllRecpXmlData will then be read
		/// </summary>
		private string BuildXmlData(string sAllRecpXmlData, DateTime dtFrom, DateTime dtTo, string sQuarURL)
		{
			try
			{
				StringBuilder sb = new StringBuilder(150);

				sb.Append("<DIGEST><DATE_RANGE>");

				// If from is less than 2, then both from and to are equal
				// Internal testing purpose only.
				if (dtFrom.Year > 1)
				{
					sb.AppendFormat("<START>{0}</START>", dtFrom.ToString());
				}

				sb.AppendFormat("<END>{0}</END></DATE_RANGE>", dtTo.ToString());

				// We'll used CDATA instead of UrlEncode (see #9161)
				sb.AppendFormat("<QUAR_URL><![CDATA[{0}]]></QUAR_URL>", sQuarURL);

				// Recipient XML data
				sb.AppendFormat("{0}</DIGEST>", sAllRecpXmlData);

				return( sb.ToString());
			}
			catch (Exception e)
			{
				Trace.WriteLine("ERROR:[BuildXmlData] " + e.Message, CATEGORY);

				return(null);
			}
		}

		private string BuildRecipientXmlData(UserIdEmail ue, ArrayList al, string  sQuarURL)
		{
			String sFinalXmlData;

			try
			{
				StringBuilder sb = new StringBuilder(150);

				sb.AppendFormat("<RECIPIENT><ADDRESS><![CDATA[{0}]]></ADDRESS><QUARANTINE>", EscapeCData(ue.Email));

				int iSecondQCount = 0;
				string sCategory = "3";			// Assume it is garbage

				foreach (QuarItemProps[] qips in al)
				{
					foreach (QuarItemProps qip in qips)
					{
						// Refer implementation of NSSender's RetrieveQueue() and
						// QuarantineService's CreateRequest() to find out what the
						// module numbers poped out to be
						//
						switch (qip.Module)
						{
							case 9:
								// CATEGORY_MALWARE = 1
								sCategory = "1";
								break;

							case 2:
							case 3:
							case 4:
							case 6:
								// Content threats = CATEGORY_THREATS = 2
								sCategory = "2";
								break;

							default:
								// All others = CATEGORY_OTHERS = 3
								sCategory = "3";
								break;
						}

						// NOTE: DO NOT PUT PREVIEW INSIDE MAIL NODE
						// Preview has to be put inside <ENABLEPREVIEW> tags (just below
						// the following line start) or you'll get (textbox) name or id
						// ... has already been assigned to an element error
						sb.AppendFormat("<MAIL date='{0}' category='{1}'>", qip.Received.ToString(), sCategory);

						// No need to check if user quarantine or properties are enabled
						// If we got here, they definitely are.
						sb.Append("<ENABLEPREVIEW><![CDATA[True]]></ENABLEPREVIEW>");
						sb.AppendFormat("<SENDER><![CDATA[{0}]]></SENDER>", EscapeCData(qip.Sender));

						if (m_cDigestUserLookup == '2')
						{
							// Write multiple recipient
							// No need for CDATA since there should be no huge recipient records,
							// but including it anyway for consistency
							sb.AppendFormat("<RECP><![CDATA[{0}]]></RECP>", EscapeCData(qip.Recipients));
						}

						// "N\A" is treated as a placeholder for a missing subject, and the SUBJECT
						// element is then left out.
						if (!String.IsNullOrEmpty(qip.Subject) && !qip.Subject.Equals("N\\A", StringComparison.InvariantCultureIgnoreCase))
						{
							sb.AppendFormat("<SUBJECT><![CDATA[{0}]]></SUBJECT>", EscapeCData(qip.Subject));
						}

						sb.AppendFormat("<MODULE><![CDATA[{0}]]></MODULE>", qip.Module);

						sb.AppendFormat("<REASON><![CDATA[{0}]]></REASON>", EscapeCData(qip.ThreatReport));

						// The actual URL has to be filled in just before sending the email
						// so that the hostname can be correctly resolved
						sb.AppendFormat("<APPROVE_URL><![CDATA[{0}]]></APPROVE_URL>", String.Format(APPROVE_URL, sQuarURL, qip.ID, ue.UserId));
						sb.AppendFormat("<PREVIEW_URL><![CDATA[{0}]]></PREVIEW_URL>", String.Format(PREVIEW_URL, sQuarURL, qip.ID, ue.UserId));

						sb.AppendFormat("<ID><![CDATA[{0}]]></ID>", qip.ID);
						sb.Append("</MAIL>");

						iSecondQCount++;
					}
				}

				// TOTAL counts the items across all pages for this user, not for the whole mail.
				sb.AppendFormat("</QUARANTINE><TOTAL><![CDATA[{0}]]></TOTAL></RECIPIENT>", iSecondQCount);

				Trace.WriteLine("Total items found: " + iSecondQCount, CATEGORY);

				sFinalXmlData = sb.ToString();
			}
			catch (Exception e)
			{
				Trace.WriteLine("ERROR:[BuildRecipientXmlData] " + e.Message, CATEGORY);

				sFinalXmlData = null;
			}

			return (sFinalXmlData);
		}		

        #region Helper methods

		/// <summary>
		/// Splits any "]]>" sequence so that the value stays inside its CDATA section
		/// </summary>
		private static string EscapeCData(object value)
		{
			// A null value converts to an empty string. For example, "a]]>b" becomes
			// "a]]]]><![CDATA[>b", which closes the section after "]]" and reopens it before ">".
			string s = Convert.ToString(value);

			if (s == null)
				return s;

			return s.Replace("]]>", "]]]]><![CDATA[>");
		}

        /// <summary>
		/// This helper function is used instead of RemoveControlCharacters (see below) as a fix
		/// for #39533, #39480 and potentially other charset related issues (dirty characters)
		/// Source: http://www.w3.org/TR/2006/REC-xml11-20060816/#charsets
		/// Source: http://en.wikipedia.org/wiki/ASCII
		/// </summary>
		private string SanitizeString(string s)
		{
			// Bad characters are replaced with a space rather than removed, so the output has
			// exactly the input's length.
			StringBuilder	sb	=	new	StringBuilder(s.Length);

			for	(int i = 0,	n =	s.Length; i < n; i++) 
			{
				char	ch = s[i];

				// In XML 1.1, only the restricted characters (#x1-#x1F) and #x0 are possibly invalid.
				if	(ch >=	0xd800 && ch <= 0xdbff)	
				{ 
					// Invalid	high	surrogate	unless	followed by	low	surrogate
					if (i +	1 <	n) 
					{	
						char nextCh	=	s[i	+ 1];
						if (nextCh <	0xdc00 || nextCh > 0xdfff)
						{ 
							ch	=	' '; // Invalid	low	surrogate 
						}
					} 
					else 
					{ // No	char for low surrogate
						ch	=	' '; 
					} 
				}

				// Restricted chars in XML 1.1
				else if	(ch	< ' ' && ch	!= '\t'	&& ch != '\r' && ch	!= '\n')
				{	
					ch = ' '; 
				}

				// orphaned low	surrogate
				else if	(ch	>= 0xdc00 && ch	<= 0xdfff) 
				{
					// Invalid	low	surrogate
					if (0 <	i) 
					{	
						char previousCh	=	s[i	- 1];
						if (previousCh < 0xd800	|| previousCh >	0xdbff)
						{ 
							ch	=	' '; // Invalid	high surrogate 
						}
					}
					else 
					{ // No	char for high surrogate
						ch	=	' '; 
					}
				}
				else if	(ch	== 0xffff || ch	== 0xfffe)
				{
					ch = ' ';
				}
				
				// Unicode	noncharacters	0xFDD0-0xFDEF
				else if	(ch	>= 	0xfdd0 && ch <=  0xfdef)
				{
					ch = ' ';
				}
					
				sb.Append(ch);
			}

			return(sb.ToString());
		}

		/// <summary>
		/// Remove control characters (doesn't work correctly if you pass \t or \r or \n)
		/// </summary>
		/// <param name="xmlStream"></param>
		/// <param name="dstStream"></param>
		/// <returns></returns>
		private int RemoveControlCharacters(System.IO.Stream xmlStream, System.IO.Stream dstStream)
		{
			StringBuilder sb = new StringBuilder();

			xmlStream.Position = 0;
			dstStream.SetLength(0);
			dstStream.Position = 0;

			StreamReader reader = new StreamReader(xmlStream);
			StreamWriter writer = new StreamWriter(dstStream);

			// As per XML specifications we need XML documents to be well formed.
			//
			// Without tag element (single enclosing parent tag), the info we just
			// created will not be well-formed.
			writer.Write("<DIGEST>");

			const int BUFSIZE = 1024;
			char[]    charBuffer = new char[BUFSIZE];
			long      lTotalBytesRead = 0;
			int iBytesRead = 0;
			int iBytesTransferred = 0;
			int iCharReceived = 0;

			// Read static data. Handle non-Unicode chars gracefully
			while((iBytesRead = reader.Read(charBuffer, 0, BUFSIZE)) > 0)
			{
				iBytesTransferred = 0;
				iCharReceived = 0;			// Reuse variable
				sb.Length = 0;

				for(; iBytesTransferred < iBytesRead; iBytesTransferred++)
				{
					int aChar = charBuffer[iBytesTransferred];		// Unicode character/status byte
					// Unlike SanitizeString, this also drops tab, CR and LF, since they are all at
					// or below 31.
					bool bValid = aChar > 31;	// 0-31 are control/status chars

					if(bValid)
					{
						try
						{
							sb.Append((char)aChar);
							iCharReceived++;
						}
						catch(Exception e)
						{
                            Trace.WriteLine(
								String.Format("Exception on char({0}) = <{1}>", aChar, (char) aChar), CATEGORY);
							Trace.WriteLine(e.Message, CATEGORY);
						}
					}
				}

				// Since we've loosely validated individual read, it's fine to go ahead and 
				// write them straight away into secondary stream
				try
				{
					// Actual Character that we've read and need to type cast it back to char so that
					// we can write straight into a writer stream
					char[] actChar = sb.ToString().ToCharArray();
					writer.Write(actChar, 0 , iCharReceived);
				}
				catch(Exception e)
				{
					Trace.WriteLine("Exception on writing <" + sb.ToString() + "> chunk to secondary stream", CATEGORY);
					Trace.WriteLine(e.Message, CATEGORY);
				}

				// This counts the characters that were read, not the ones written, so the return
				// value includes the dropped characters.
				lTotalBytesRead += iBytesTransferred;
			}

			writer.Write("</DIGEST>");
			writer.Flush();

			// The count is truncated to int, so inputs with more than int.MaxValue characters wrap
			// around.
			return((int)lTotalBytesRead);
		}

		private bool IsDigestPostmasterValid(string sEmail)
		{
			// Make sure it's not ""
			if (m_emailHelper.ExtractEmailAddress(sEmail).Length == 0)
			{
				if (m_emailHelper.GetException() != null)
				{
					Trace.WriteLine("ERROR:[ExtractEmailAddress] " + m_emailHelper.GetException().Message, CATEGORY);
				}

				return (false);
			}

			return (true);
		}

        #endregion

		#region Data members

		/// <summary>
		/// This is two minutes in milliseconds. The "Minute &lt; 2" window in CheckDigestSchedule
		/// depends on this value, so change the two together.
		/// </summary>
		private const int TIME_INTERVAL = 120000;
		private const string CATEGORY = "QuarDigest";
		/// <summary>
		/// {0} is the quarantine base URL, {1} is the item ID and {2} is the quarantine user ID.
		/// </summary>
		private const string APPROVE_URL = "{0}approve.aspx?id={1}&uid={2}";
		private const string PREVIEW_URL = "{0}preview.aspx?id={1}&uid={2}";

		private IServiceHost m_svcHost;
		private AutoResetEvent m_autoEvent;
		private bool m_bInProgress;
		private MECS.IConfiguration m_config;
		private string m_sQuarUrl;
		private IQuar m_quar;
		private string m_sDigestPostmaster;

		private char m_cDigestUserLookup = '2';
		private string m_sTesting = "0";
	    private EmailHelper m_emailHelper = new EmailHelper();
		
        #endregion

        // Shared objects
        public static object objLock = new Object();
    }
}
