/*
 * Forwards a queued mail whenever the forward-email action bits are set on an item. ProcessItem
 * checks the current action flags and, only when the global trigger is true, the global flags.
 * Each matching case builds a ForwardMailInfoClass from the item's properties and passes it to
 * ExecuteAction. ExecuteAction copies the raw file from the middle queue into a MessageObject,
 * resets its headers and submits it with a new envelope. A successful forward clears the bits from
 * that flag property on the item. Init must run first, since it sets the queue path and
 * configuration that the later steps read.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Collections;

using System.IO;


using MEC;
using MEC.NotificationServices;
using SelraNix.ML.NS;
using SelraNix.ML.MECS;
using SelraNix.ML.Helpers;
namespace SelraNix.ML.QAS.Plugins
{
	public class ForwardMailPlugin : IPlugin
	{
		private const string CATEGORY						= "QAS.ForwardMail";
		private const string DIVIDER						= "==========================================================================";
		/// <summary>
		/// Mask tested against both the current and the global action flags; every bit in it must
		/// be set for this plugin to act.
		/// </summary>
		private readonly int ACTIONID						= ItemSchema.MES_ACTION_FORWARD_EMAIL;

		private IHost							m_host;
		private string							m_sProductPath;
		/// <summary>
		/// Raw message directory; after Init it ends with a separator, so each raw file name is
		/// simply appended.
		/// </summary>
		private string							m_sMiddleQueue;

        /// <summary>
        /// Reused for each sender check; every ExtractEmailAddress call resets the exception that
        /// CheckEmailAddress reads right after it.
        /// </summary>
        private EmailHelper m_emailHelper                = new EmailHelper();
        /// <summary>
        /// Supplies the administrator address used as sender when the forward sender cannot be
        /// parsed.
        /// </summary>
        private IConfiguration                  m_config;

		/// <summary>
		/// Performs initialization tasks.  Should never fail unless fatal error.
		/// </summary>
		/// <returns>true if successful, else false</returns>
		public bool Init(IHost Host)
		{
			Trace.WriteLine(String.Format("ForwardMailPlugin [PluginId:{0}] initialized.", ACTIONID), CATEGORY);
			
			m_host = Host;
			// ProductPath must be set, as it is tested with EndsWith below; a missing or empty
			// AntispamMiddleQueuePath falls back to its MiddleQueue subfolder.
			m_sProductPath       = ConfigurationManager.AppSettings["ProductPath"];
			m_sMiddleQueue       = ConfigurationManager.AppSettings["AntispamMiddleQueuePath"];
			if (String.IsNullOrEmpty(m_sMiddleQueue))
				m_sMiddleQueue	= Path.Combine(m_sProductPath, "MiddleQueue");


			// Raw data paths are built by plain concatenation (m_sMiddleQueue + file name), so the
			// trailing separator is required.
			if (!m_sProductPath.EndsWith("\\"))		m_sProductPath		+= "\\";	
			// Example: a queue path of D:\Q becomes D:\Q\, so raw file a.eml resolves to
			// D:\Q\a.eml.
			if (!m_sMiddleQueue.EndsWith(Path.DirectorySeparatorChar.ToString()))		m_sMiddleQueue		+= Path.DirectorySeparatorChar;	

			Trace.WriteLine("Product path = <" + m_sProductPath + ">", CATEGORY);
			Trace.WriteLine("MiddleQueue path = <" + m_sMiddleQueue + ">", CATEGORY);

            m_config = SelraNix.ML.MECS.Configuration.CreateInstance();
			return true;
		}

		public bool Uninit()
		{
			Trace.WriteLine("ForwardMailPlugin uninitialized.", CATEGORY);
			return true;
		}
		
		/// <summary>
		/// Returns false only when an exception escapes; a forward that fails or lacks properties
		/// leaves its bits set and still returns true.
		/// </summary>
		public bool ProcessItem(Item item, Hashtable infringedRules, ref PluginFlags flags)
		{
			try
			{
				flags = PluginFlags.PLUGIN_NONE;
				// Keeps the divider from being traced twice when one item is handled for both
				// current and global actions.
				bool bFirst = true;

				string sMsgId = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID]);
				// A missing action property converts to 0, so no bits match and the current branch
				// is skipped.
				int actions   = Convert.ToInt32(item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION]);

				if ((actions & ACTIONID) == ACTIONID)
				{
					Trace.WriteLine(DIVIDER, CATEGORY);
					bFirst = false;

					Trace.WriteLine(String.Format("------- Message-Id {0} is getting processed for CURRENT action -------", sMsgId), CATEGORY);

					ForwardMailInfoClass fwd = GetCurrentActionProperties(item);

					if (fwd != null && ExecuteAction(fwd))
					{
						// Remove action from current action flag
						Trace.WriteLine("Removing action from the current actions flag...", CATEGORY);
						// Subtracting equals clearing the bits here because the mask test proved
						// all of them set: for a mask of 2, actions 6 becomes 4.
						actions -= ACTIONID;
						item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION] = actions;
					}
				}

				// A missing trigger property converts to false, so global handling is skipped.
				bool bTriggerGlobal = Convert.ToBoolean(item.Properties[ItemSchema.MES_ACTIONS_PROP_TRIGGER_GLOBAL_ACTION]);
				if (!bTriggerGlobal)
					return true;

				int gactions = Convert.ToInt32(item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION]);

				if ((gactions & ACTIONID) == ACTIONID)
				{
					if (bFirst)
						Trace.WriteLine(DIVIDER, CATEGORY);

					Trace.WriteLine(String.Format("------- Message-Id {0} is getting processed for GLOBAL action -------", sMsgId), CATEGORY);

					ForwardMailInfoClass fwd = GetGlobalActionProperties(item);

					if (fwd != null && ExecuteAction(fwd))
					{
						// Remove action from global action flag
						Trace.WriteLine("Removing action from the global actions flag...", CATEGORY);
						gactions -= ACTIONID;
						item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION] = gactions;
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);

				// Never fail
				return false;
			}
		}
		
		/// <summary>
		/// Retrieves actions defined in the POLICY
		/// </summary>
		private ForwardMailInfoClass GetCurrentActionProperties(Item item)
		{
			// Reads the policy forward details: recipient, sender, subject and raw file name are
			// required and a null one returns null; a present but empty value is accepted, and ALK
			// defaults to empty.
			try
			{
				ForwardMailInfoClass	fmInfo		= new ForwardMailInfoClass();
				
				Trace.WriteLine("Getting the forward recipient...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_FORWARD_PROP_SMTP_TO] == null)
				{
					Trace.WriteLine("ERROR: Forward recipient not found!", CATEGORY);
					return null;
				}
				else
					fmInfo.FwdRecipient = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_FORWARD_PROP_SMTP_TO]);
	
				Trace.WriteLine("Forward recipient: " + fmInfo.FwdRecipient, CATEGORY);
		
				Trace.WriteLine("Getting the forward sender...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_FORWARD_PROP_SMTP_FROM] == null)
				{
					Trace.WriteLine("ERROR: Forward sender not found!", CATEGORY);
					return null;
				}
				else
					fmInfo.FwdSender = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_FORWARD_PROP_SMTP_FROM]);
	
				Trace.WriteLine("Forward sender: " + fmInfo.FwdSender, CATEGORY);

				Trace.WriteLine("Getting the forward subject...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_FORWARD_PROP_SUBJECT] == null)
				{
					Trace.WriteLine("ERROR: Forward subject not found!", CATEGORY);
					return null;
				}
				else
					fmInfo.FwdSubject = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_FORWARD_PROP_SUBJECT]);

				Trace.WriteLine("Forward subject: " + fmInfo.FwdSubject, CATEGORY);

				Trace.WriteLine("Getting raw data filename...", CATEGORY);
				if (item.Properties[ItemSchema.PROPID_ItemRawDataFile] == null)
				{
					Trace.WriteLine("ERROR: Raw data filename not found!", CATEGORY);
					return null;
				}

				string sFileName	= Convert.ToString(item.Properties[ItemSchema.PROPID_ItemRawDataFile]);
			
				Trace.WriteLine("Raw filename = <" + sFileName + ">", CATEGORY);
				fmInfo.RawDataFullPath	= m_sMiddleQueue + sFileName;

				// Not checked; a missing id converts to an empty string.
				fmInfo.MessageId		= Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID]);
			
				// Get ALK
				Trace.WriteLine("Checking ALK value...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_ALK] != null)
				{
					fmInfo.ALK = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_ALK]);
					Trace.WriteLine("ALK value: " + fmInfo.ALK, CATEGORY);
				}
				else
					fmInfo.ALK = "";
	
				return fmInfo;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
				return null;
			}
		}

		/// <summary>
		/// Retrieves actions defined in the SETTINGS>PROTECTION CENTER
		/// </summary>
		private ForwardMailInfoClass GetGlobalActionProperties(Item item)
		{
			// Unlike the policy reader, the sender comes from an array and the subject may come
			// from any of three properties.
			try
			{
				ForwardMailInfoClass	fmInfo		= new ForwardMailInfoClass();

				// Get the RECIPIENT
				Trace.WriteLine("Getting the forward recipient from the global action details...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_RECIPIENT] == null)
				{
					Trace.WriteLine("ERROR: Forward recipient not found!", CATEGORY);
					return null;
				}

	            fmInfo.FwdRecipient = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_RECIPIENT]);
	
				Trace.WriteLine("Forward recipient: " + fmInfo.FwdRecipient, CATEGORY);
	
				// Get the SENDER
				Trace.WriteLine("Getting the forward sender...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_SENDER] == null)
				{
					Trace.WriteLine("ERROR: Forward sender not found!", CATEGORY);
					return null;
				}
				else
				{
					// The property must hold an array of strings; any other shape throws and the
					// catch returns null.
					Array		frwd	= (Array)item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_SENDER];

					// Only elements containing '@' are kept, trimmed; with none, the sender stays
					// empty and ExecuteAction falls back to the administrator.
					foreach(string s in frwd)
					{
						if (s.IndexOf('@') > -1)
						{
							fmInfo.FwdSender += s.Trim();
						}
					}
				}
	
				Trace.WriteLine("Forward sender: " + fmInfo.FwdSender, CATEGORY);

				// Get the SUBJECT
				Trace.WriteLine("Getting the forward subject...", CATEGORY);
				// Each later non-empty property overrides the earlier one, so the forward subject
				// wins over the mail subject, which wins over the global subject; if all are
				// empty, null is returned.
				string		sSubject	= System.String.Empty;
			
				if(item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_SUBJECT] != null)
				{
					sSubject	= Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_SUBJECT]);
					if (!String.IsNullOrEmpty(sSubject))
						fmInfo.FwdSubject = sSubject;
				}
				if(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT] != null)
				{
					sSubject	= Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT]);
					if (!String.IsNullOrEmpty(sSubject))
						fmInfo.FwdSubject = sSubject;
				}
				if(item.Properties[ItemSchema.MES_ACTIONS_FORWARD_PROP_SUBJECT] != null)
				{
					sSubject	= Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_FORWARD_PROP_SUBJECT]);
					if (!String.IsNullOrEmpty(sSubject))
						fmInfo.FwdSubject = sSubject;
				}
				if(String.IsNullOrEmpty(fmInfo.FwdSubject))
				{
					Trace.WriteLine("ERROR: Forward subject not found!", CATEGORY);
					return null;
				}

				Trace.WriteLine("Forward subject: " + fmInfo.FwdSubject, CATEGORY);

				Trace.WriteLine("Getting raw data filename...", CATEGORY);
				if (item.Properties[ItemSchema.PROPID_ItemRawDataFile] == null)
				{
					Trace.WriteLine("ERROR: Raw data filename not found!", CATEGORY);
					return null;
				}

				string sFileName	= item.Properties[ItemSchema.PROPID_ItemRawDataFile].ToString();
			
				Trace.WriteLine("Raw filename = <" + sFileName + ">", CATEGORY);
				fmInfo.RawDataFullPath	= m_sMiddleQueue + sFileName;

				fmInfo.MessageId		= Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID]);
			
				// Get ALK
				Trace.WriteLine("Checking ALK value...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_ALK] != null)
				{
					fmInfo.ALK = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_ALK]);
					Trace.WriteLine("ALK value: " + fmInfo.ALK, CATEGORY);
				}
				else
					fmInfo.ALK = "";
	
				return fmInfo;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
				return null;
			}
		}

		private bool ExecuteAction(ForwardMailInfoClass fwd)
		{
			// Declared outside the using block so the finally clause can close the file on every
			// path, including a failed submit.
			FileStream		rd				= null;

			try
			{
				Trace.WriteLine("Creating message object...", CATEGORY);
				using (MessageObject mo = new MessageObject())
				{
					Trace.WriteLine("Reading from raw data file...", CATEGORY);
					rd					= new FileStream(fwd.RawDataFullPath, FileMode.Open);

					Trace.WriteLine("Writing to message object...", CATEGORY);
					// Copies in 5120-byte chunks and stops at the first read shorter than a chunk:
					// a 12000-byte file is written as 5120, 5120 and 1760 bytes, while a
					// 10240-byte file ends when the third read returns 0.
					byte[] buffer		= new byte[5120];
					int count			= 1;

					while (count > 0)
					{
						count			= rd.Read(buffer, 0, 5120);
						if (count <= 0)
							break;

						if (count != 5120)
						{
							// Write is given the whole array, so the last chunk is copied into an
							// exact-size array to leave out stale bytes from the previous read.
							byte[] buffer2	= new byte[count];
							Array.Copy(buffer, buffer2, count);
							mo.Write(buffer2);
							break;
						}

						mo.Write(buffer);
					}

					mo.Flush();

					mo["subject"]			= fwd.FwdSubject;

					Trace.WriteLine("Renaming Message-ID to Old-Message-ID...", CATEGORY);
					mo["Old-Message-ID"]	= fwd.MessageId;
					mo["Message-ID"]		= "";

					// The ALK property is added only when a value was read.
					if (fwd.ALK.Length > 0)
						mo.AddProperty("ALK", fwd.ALK);

					MessageEnvelope me = new MessageEnvelope();
					string sSender;
					if (CheckEmailAddress(fwd.FwdSender, out sSender))
						me.Sender = sSender;
					else
					{
						Trace.WriteLine("Sender is invalid; replacing with administrator email: " + m_config.GetAdministrator(), CATEGORY);
						me.Sender = m_config.GetAdministrator();
					}
					// The recipient is passed on without any address check.
					me.AddRecipient(fwd.FwdRecipient);

					Trace.WriteLine(String.Format("Forwarding mail from {0} to {1}...", fwd.FwdSender, fwd.FwdRecipient), CATEGORY);
					try
					{ 
						mo.Submit(me);
						Trace.WriteLine("Action executed successfully", CATEGORY);
						return true;
					}
					catch
					{
						// Rethrows so the outer catch logs message, stack trace and source and
						// returns false.
						Trace.WriteLine("ERROR: The mail submission for pickup service failed.", CATEGORY);
						throw;
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ERROR: Message: " + ex.Message, CATEGORY);
				Trace.WriteLine("ERROR: Stack Trace: " + ex.StackTrace, CATEGORY);
				Trace.WriteLine("ERROR: Source: " + ex.Source, CATEGORY);
				return false;
			}
			finally
			{
				if (rd != null)
					rd.Close();
			}
		}

		/// <summary>
		/// True when ExtractEmailAddress yields a non-empty address; an empty or unparsable input
		/// returns false, and the helper's exception is traced only if extraction threw.
		/// </summary>
		private bool CheckEmailAddress(string sEmail, out string sExtractedEmail)
		{
			sExtractedEmail = m_emailHelper.ExtractEmailAddress(sEmail);
			if (sExtractedEmail.Length == 0)
			{
				if (m_emailHelper.GetException() != null)
					Trace.WriteLine("ERROR:[ExtractEmailAddress] " + m_emailHelper.GetException().Message, CATEGORY);
				return false;
			}
			return true;
		}
	}
}
