using System;
using System.IO;
using System.Configuration;
using SelraNix.ML.QAS.Plugins.webref;
using MEC;
using E2007Install;

namespace SelraNix.ML.QAS.Plugins
{
	/// <summary>
	/// A plugin for MTEF using Exchange Web Services
	/// </summary>
	public class MTEFPlugin : IPlugin
	{
		// The action id that this plugin handles
		private readonly int ACTIONID = ItemSchema.MES_ACTION_MOVE_TO_EXCHANGE_FOLDER;
		// Trace Category
		private const string CATEGORY = "QAS.MTEF";
		// Trace divider
		private const string DIVIDER = "==========================================================================";

		//
		// Hash passphrase
		//
		private const string PASSPHRASE = "<PASS_PHRASE>";

		//
		// Initilization vector (VI) with length of 16 characters
		//
		private string sInitVector = "@1B2c3D4e5F6g7H8";

		//
		// Hash salt value
		//
		private const string SALTVALUE = "<SALT_VALUE>";

		// Hash algoritm to use
		private string sHashAlgorithm = "SHA1";

		// Number of password iterations 
		private int iPasswordIterations = 2;


		// Key size 
		private int iKeySize = 256;
		/// <summary>
		/// Plugin Host
		/// </summary>
		private IHost m_host;

		/// <summary>
		/// The product path or installation folder
		/// </summary>
		private string m_sProductPath = null;

		/// <summary>
		/// Middle Queue path
		/// </summary>
		private string m_sMiddleQueue = null;
		
		/// <summary>
		/// The GEF configuration utility object
		/// </summary>
		private SelraNix.ML.MECS.IConfiguration m_config = null;

		#region Initialization

		/// <summary>
		/// Initializes the plugin and reads any neccessary parameters
		/// </summary>
		/// <param name="Host"></param>
		/// <returns></returns>
		public bool Init(IHost Host)
		{
			System.Diagnostics.Trace.WriteLine(string.Format("MTEFPlugin_ExchWS [PluginId:{0}] initialized.", ACTIONID), CATEGORY);

			// Get the GEF object interface
			m_host = Host;

			m_sProductPath = ConfigurationManager.AppSettings["ProductPath"];
			m_sMiddleQueue = ConfigurationManager.AppSettings["AntispamMiddleQueuePath"];

			if(string.IsNullOrEmpty(m_sMiddleQueue))
			{
				// Defaults to a MiddleQueue folder under the product path. Path.Combine adds the
				// separator between the two parts if one is needed.
				m_sMiddleQueue = Path.Combine(m_sProductPath, "MiddleQueue");
			}

			// A trailing separator is required because the raw data filename is later appended by
			// plain concatenation. For example, "C:\Prod" becomes "C:\Prod\MiddleQueue\".
			if (!m_sProductPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				m_sProductPath += Path.DirectorySeparatorChar;
			if (!m_sMiddleQueue.EndsWith(Path.DirectorySeparatorChar.ToString()))
				m_sMiddleQueue += Path.DirectorySeparatorChar;

			System.Diagnostics.Trace.WriteLine("Product path = <" + m_sProductPath +">", CATEGORY);
			System.Diagnostics.Trace.WriteLine("MiddleQueue path = <" + m_sMiddleQueue + ">", CATEGORY);

			// Create new configuration uitlity object
			m_config = SelraNix.ML.MECS.Configuration.CreateInstance();

			// Init always reports success.
			return true;
		}

		/// <summary>
		/// Uinitialize the plugin
		/// </summary>
		/// <returns></returns>
		public bool Uninit()
		{
			System.Diagnostics.Trace.WriteLine("MTEFPlugin_ExchWS uninitialized.", CATEGORY);
			return true;
		}

		#endregion


		#region Implementation of IPlugin

		/// <summary>
		/// Process each item that passes through this queue
		/// </summary>
		/// <param name="item"></param>
		/// <param name="infringedRules"></param>
		/// <param name="flags"></param>
		/// <returns></returns>
		public bool ProcessItem(Item item, System.Collections.Hashtable infringedRules, ref PluginFlags flags)
		{
			// Flags says we won't do anything at all
			flags = PluginFlags.DOESNT_NEED_RAW_DATA;

			string sMessageId = System.Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID]);
			// A null property converts to 0, so no action bit is set and the item passes through
			// unchanged.
			int iActions = System.Convert.ToInt32(item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION]);
			
			try
			{
				//
				// We only process our current action
				//
				if( (iActions & ACTIONID) == ACTIONID )
				{
					System.Diagnostics.Trace.WriteLine(DIVIDER, CATEGORY);
					System.Diagnostics.Trace.WriteLine(string.Format("------- Message-Id {0} is getting processed for CURRENT action -------", sMessageId), CATEGORY);

					// Check for item deletion

					if( (iActions & ItemSchema.MES_ACTION_DELETE)==ItemSchema.MES_ACTION_DELETE)
					{
						System.Diagnostics.Trace.WriteLine("Item was deleted.", CATEGORY);
						// A deleted item counts as handled, but its action bit is left as it was.
						return true;
					}

					//
					// Create our MTEF information structure that we will pass to execute our actions
					//
					MTEFInfoClass mtef = new MTEFInfoClass();

					//
					// Get the mailbox folder
					//
					System.Diagnostics.Trace.WriteLine("Getting the mailbox folder...", CATEGORY);

					if(item.Properties[ItemSchema.MES_ACTIONS_MVEXCH_PROP_FOLDER] == null)
					{
						System.Diagnostics.Trace.WriteLine("ERROR: Unspecified folder!", CATEGORY);		
						// Early failures return false without touching CURRENT_ACTION or
						// TRIGGER_GLOBAL_ACTION, so the action bit stays set.
						return false;
					}

					mtef.MailboxFolder = System.Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_MVEXCH_PROP_FOLDER]);
					if( mtef.MailboxFolder.Trim().Length == 0)
					{
						System.Diagnostics.Trace.WriteLine("ERROR: Specified folder is empty!", CATEGORY);				
						return false;
					}
					System.Diagnostics.Trace.WriteLine("MES_ACTIONS_MVEXCH_PROP_FOLDER=" + mtef.MailboxFolder, CATEGORY);

					//
					// Get the raw data filename (we will use this to access the file directly)
					//
					System.Diagnostics.Trace.WriteLine("Getting raw data filename...", CATEGORY);

					if(item.Properties[ItemSchema.PROPID_ItemRawDataFile] == null)
					{
						System.Diagnostics.Trace.WriteLine("ERROR: Raw data filename not found!", CATEGORY);				
						return false;
					}

					string sRawDataFile = item.Properties[ItemSchema.PROPID_ItemRawDataFile].ToString();
					System.Diagnostics.Trace.WriteLine("Raw filename = <" + sRawDataFile + ">", CATEGORY);

					// Append to middle queue path
					mtef.RawDataFullPath = m_sMiddleQueue + sRawDataFile;

					System.Diagnostics.Trace.WriteLine("Get the web services credentials...", CATEGORY);

					string sDomainUsername = null;
					string sPassword64 = null;

					try
					{
						m_config.GetMoveToExchangeUsernamePassword(out sDomainUsername, out sPassword64);
					}
					catch(Exception eConfiguration)
					{
						System.Diagnostics.Trace.WriteLine("ERROR: GetMoveToExchangeUsernamePassword() " + eConfiguration.Message, CATEGORY);								
						return false;
					}

					//* Parse domain from username
					string sDomain = null;
					string sUsername = null;
					if (!ParseDomainAndUsername(sDomainUsername, out sDomain, out sUsername))
					{
						System.Diagnostics.Trace.WriteLine(string.Format("ERROR: Parsing domain & username from [{0}]", sDomainUsername), CATEGORY);								
						return false;
					}


					System.Diagnostics.Trace.WriteLine("Processing password...", CATEGORY);

					string sPassword = null;

					try
					{
						// The passphrase, salt, hash name, iteration count, vector and key size
						// are passed as one set. They must stay in step with whatever produced the
						// stored value.
						sPassword	= EncDec.Decrypt(sPassword64, PASSPHRASE, SALTVALUE, sHashAlgorithm, iPasswordIterations, sInitVector, iKeySize );
					}
					catch(Exception eDecrypt)
					{
						System.Diagnostics.Trace.WriteLine("ERROR: " + eDecrypt.Message + " " + eDecrypt.InnerException, CATEGORY);					
						return false;
					}


					mtef.Credentials = new System.Net.NetworkCredential(sUsername, sPassword, sDomain);

					//
					// Get Exchange version and other parameters from the App.config file
					//
					string sExchangeVersion = System.Convert.ToString(ConfigurationManager.AppSettings["MTEFWSExchangeVersionType"]);
					// Any value other than "exchange2010", compared case-insensitively, falls back
					// to Exchange2007_SP1.
					if(sExchangeVersion.Equals("exchange2010", StringComparison.CurrentCultureIgnoreCase))
					{
						mtef.ExchangeVersion = ExchangeVersionType.Exchange2010;
					}
					else
					{
						mtef.ExchangeVersion = ExchangeVersionType.Exchange2007_SP1;
					}
					System.Diagnostics.Trace.WriteLine("Exchange version: " + sExchangeVersion, CATEGORY);

					// A missing setting converts to 0.
					mtef.AutoDiscoverMaxHops = System.Convert.ToInt32(ConfigurationManager.AppSettings["MTEFAutoDiscoverMaxHops"]);
					// A missing setting converts to false.
					mtef.AllowSelfSignedCertificates = System.Convert.ToBoolean(ConfigurationManager.AppSettings["MTEFAllowSelfSignedCertificates"]);

					mtef.EWSUrl = System.Convert.ToString(ConfigurationManager.AppSettings["MTEFExchangeWebServicesUrl"]);
					System.Diagnostics.Trace.WriteLine("EWS url: " + mtef.EWSUrl, CATEGORY);

					//
					// Get all recipients for the item which was passed to us
					//
					System.Diagnostics.Trace.WriteLine("Getting the recipients...", CATEGORY);

					if(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST] == null)
					{
						System.Diagnostics.Trace.WriteLine("ERROR: Recipients not found", CATEGORY);				
						return false;
					}

					mtef.Recipients = (Array)item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST];
					System.Diagnostics.Trace.WriteLine("MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST (recipients) found", CATEGORY);

					//
					// And now execute our action :-)
					//
					if( ExecuteAction(item, mtef) )
					{
						// Finally, remove our action and set the current actions flag
						System.Diagnostics.Trace.WriteLine("Removing action from the current actions flag...", CATEGORY);
						// Subtracting is the same as clearing the bits, because the test above
						// confirmed every bit of ACTIONID is set. It must run only once per pass,
						// or other action bits would be changed.
						iActions = iActions - ACTIONID;
						item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION] = iActions;
						item.Properties[ItemSchema.MES_ACTIONS_PROP_TRIGGER_GLOBAL_ACTION] = false;
					}
					else
					{
						// Add our action to the global action flag
						System.Diagnostics.Trace.WriteLine("Triggering the Global actions flag...", CATEGORY);
						// On failure the global action is triggered, and the recipient list now
						// holds only the failed mailboxes. The action bit is still cleared, so
						// this plugin does not retry the item.
						item.Properties[ItemSchema.MES_ACTIONS_PROP_TRIGGER_GLOBAL_ACTION] = true;

						// Finally, remove our action and set the current actions flag
						System.Diagnostics.Trace.WriteLine("Removing action from the current actions flag...", CATEGORY);
						iActions = iActions - ACTIONID;
						item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION] = iActions;
					}
				}

				// Returns true whether or not this action applied to the item. False is returned
				// only for errors.
				return true;
			}
			catch(Exception e)
			{
				System.Diagnostics.Trace.WriteLine(string.Format("ERROR:[ProcessItem] {0} Source:{1} ", e.Message, e.Source), CATEGORY);
				System.Diagnostics.Trace.WriteLine("ERROR Stack Trace: " + e.StackTrace, CATEGORY);
				Exception eInner = e.InnerException;
				if (eInner != null)
				{
					System.Diagnostics.Trace.WriteLine(string.Format("ERROR: InnerException:{0} Source:{1} ",  eInner.Message, eInner.Source), CATEGORY);
					System.Diagnostics.Trace.WriteLine("ERROR InnerException Stack Trace: " + eInner.StackTrace, CATEGORY);
				}
				return false;
			}
		}

		/// <summary>
		/// Execute our action
		/// </summary>
		/// <param name="item">The item being processed</param>
		/// <param name="mtef">Raw data path, recipients, folder, credentials and Exchange settings</param>
		/// <returns>True if operation succeeded</returns>
		private bool ExecuteAction(Item item, MTEFInfoClass mtef)
		{
			try
			{
				//
				// Use webservice helper class
				//
				string sFailedRecipients =  "";
				ADHelper adhelper = new ADHelper();
				WSBindingHelper wsbindingHelper = new WSBindingHelper(mtef);

				//
				// Walk through all specified recipients in our item and move the mail to their mailbox
				//
				if (mtef.Recipients == null)
				{
					System.Diagnostics.Trace.WriteLine("ERROR: No recipients found!", CATEGORY);				
					return false;
				}


				// Walk through each e-mail address
				// 
				foreach(string sRecipient in mtef.Recipients)
				{
					// Execute webservice call to this recipient
					string sMailbox = sRecipient.Trim();
					// Blank entries and entries without '@' are skipped without being counted as
					// failures.
					if (sMailbox.Length != 0 && sMailbox.IndexOf('@') != -1)
					{
						// Each recipient has its own try, so one failing mailbox does not stop the
						// rest.
						try
						{
							System.Diagnostics.Trace.WriteLine(string.Format("--- Executing action on mailbox [{0}] ---", sMailbox), CATEGORY);

							// Lookup the primary e-mail address of this recipient
							sMailbox = adhelper.GetPrimaryAddress(sMailbox);

							// Autodiscover...
							bool bReturn = wsbindingHelper.AutoDiscoverAndBind(sMailbox);
							if ( bReturn == true)
							{
								// Find the folder in the mailbox
								WSFindHelper wsfindHelper	= new WSFindHelper(wsbindingHelper.Binding);
								FolderIdType folderIdType	= wsfindHelper.FindFolder(mtef.MailboxFolder);
								if (folderIdType != null)
								{
									// Now that we have the folder id, we create the item from MIME
									WSCreateHelper wscreateHelper = new WSCreateHelper(wsbindingHelper.Binding);
									// Every recipient gets the same raw MIME file from the middle
									// queue.
									wscreateHelper.CreateItemFromMIME(mtef.RawDataFullPath, folderIdType);
								}
								else 
								{
									System.Diagnostics.Trace.WriteLine("ERROR: folderIdType=null", CATEGORY);
									// Records the primary address from the lookup, not the address
									// as originally listed.
									sFailedRecipients = sFailedRecipients + sMailbox + ";";
								}
							}
							else
							{
								System.Diagnostics.Trace.WriteLine("ERROR: AutoDiscover() returned false", CATEGORY);
								sFailedRecipients = sFailedRecipients + sMailbox + ";";
							}
						}
						catch (Exception e)
						{
							// sMailbox is the original address if the lookup threw, and the
							// primary address after that.
							System.Diagnostics.Trace.WriteLine(string.Format("ERROR:[on processing recipient {0}] {1}", sMailbox, e.Message), CATEGORY);
							sFailedRecipients = sFailedRecipients + sMailbox + ";";
						}
					}
				}

				//
				// Redirect failed recipients if there are any 
				//
				if (sFailedRecipients.Length > 0)
				{
					char[] delimiters = ";".ToCharArray();
					sFailedRecipients = sFailedRecipients.TrimEnd(delimiters);
					System.Diagnostics.Trace.WriteLine("List of failed recipients: " + sFailedRecipients, CATEGORY);
					// The failed list replaces the recipient list, so later handling sees only
					// these mailboxes. For example, "a@x;b@y;" is trimmed to "a@x;b@y" and splits
					// into two entries. Without TrimEnd, Split would add a trailing empty entry.
					item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST] = sFailedRecipients.Split(delimiters);
					return false;
				}

				return true;
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine("ERROR:[ExecuteAction] " + e.Message, CATEGORY);
				return false;
			}
		}

		/// <summary>
		/// Parses the domain from the string representation of the mailbox username
		/// </summary>
		/// <param name="sDomainUsername"></param>
		/// <returns></returns>
		private bool ParseDomainAndUsername( string sDomainUsername, out string sDomain, out string sUsername)
		{
			System.Diagnostics.Trace.WriteLine("Parsing domain from username...", CATEGORY);
			// Both outputs are assigned before the try, so the catch path also leaves them null.
			sDomain = sUsername = null;

			try
			{
				string[] saParam = null;

				// Check for domain\username format
				if (sDomainUsername.IndexOf('\\') > -1)
				{
					// Only the first two segments are used: "CORP\jdoe" gives domain CORP and user
					// jdoe.
					saParam = sDomainUsername.Split("\\".ToCharArray());
					sDomain = saParam[0].Trim();
					sUsername = saParam[1].Trim();
				}
				// Check for username@domain format
				else if (sDomainUsername.IndexOf('@') > -1)
				{
					// Splits at every '@' but keeps only the first two parts: "user@dom" gives
					// user "user" and domain "dom".
					saParam = sDomainUsername.Split("@".ToCharArray());
					sDomain = saParam[1].Trim();
					sUsername = saParam[0].Trim();
				}

				System.Diagnostics.Trace.WriteLine(string.Format("Domain:{0} Username:{1}", sDomain, sUsername), CATEGORY);

				// A name in neither format gives no user, which is a failure.
				return sUsername != null;
			}
			
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine("ERROR:[ParseDomainAndUsername] " + e.Message, CATEGORY);
				return false;
			}

		}

		#endregion // IPlugin
	}
}
