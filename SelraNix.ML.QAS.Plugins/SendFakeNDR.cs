using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections;
using System.Configuration;
using System.Net;

using SelraNix.ML;
using SelraNix.ML.NS;

namespace SelraNix.ML.QAS.Plugins
{
	class NDRInfoClass
	{
		public string[] Recipients;
		public string DnsName = "";
		public string MachineName = "";
		public string HostName = "";
		public string RecipientsList = "";
		public string Sender = "";
		public string Subject = "";
		public string RawDataFullPath = "";
		public string Postmaster = "";
		public string ALK = "";
	}

	/// <summary>
	/// The SendFakeNDRPlugin class
	/// </summary>
	public class SendFakeNDRPlugin: IPlugin
	{
		private readonly int ACTIONID = ItemSchema.MES_ACTION_SEND_FAKE_NDR;
		private const string CATEGORY = "QAS.SendFakeNDR";
		private const string DIVIDER = "==========================================================================";

		private IHost	m_host = null;
		private String	m_sProductPath;
		private String	m_sMiddleQueue;
		private uint	m_uiCounter = 0;
		
		/// <summary>
		/// Constructor
		/// </summary>
		public SendFakeNDRPlugin()
		{
		}

		/// <summary>
		/// Initiallizes the plugin.
		/// </summary>
		/// <param name="Host">Host object</param>
		/// <returns>Success of this operation</returns>
		public bool Init(IHost Host)
		{
			Trace.WriteLine(String.Format("SendFakeNDRPlugin [PluginId:{0}] initialized.", ACTIONID), CATEGORY);

			m_host = Host;

			// Get product path
			m_sProductPath = ConfigurationManager.AppSettings["ProductPath"];
			if (!m_sProductPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				m_sProductPath += Path.DirectorySeparatorChar;
			}
			Trace.WriteLine("Product path = <"+m_sProductPath+">", CATEGORY);
			
			// Construct path for Middle Queue
			m_sMiddleQueue = m_sProductPath + "MiddleQueue" + Path.DirectorySeparatorChar;
			Trace.WriteLine("MiddleQueue path = <"+m_sMiddleQueue+">", CATEGORY);

			
			return true;
		}

		/// <summary>
		/// Uninitializes the plugin.
		/// </summary>
		/// <returns>Success of this operation</returns>
		public bool Uninit()
		{
			Trace.WriteLine("SendFakeNDRPlugin uninitialized.", CATEGORY);

			return true;
		}
      
		/// <summary>
		/// Processes an item.
		/// </summary>
		/// <param name="item">The item to process</param>
      /// <param name="infringedRules">The infringed rules</param>
      /// <param name="flags">Flags for the SelraNix system</param>
		public bool ProcessItem(Item item, Hashtable infringedRules, ref PluginFlags flags)
		{
			try
			{
				// Flags are reset before anything else, so the host sees PLUGIN_NONE even when an
				// exception makes this method return false.
				flags = PluginFlags.PLUGIN_NONE;

				string sMesID = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID]);

				int iCurrentActions = Convert.ToInt32(item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION]);

				// Look for messages with CURRENT Send Fake NDR action
				if ((iCurrentActions & this.ACTIONID) == this.ACTIONID)
				{
					Trace.WriteLine(DIVIDER, CATEGORY);
					Trace.WriteLine(String.Format("------- Message-Id {0} is getting processed for CURRENT action -------", sMesID), CATEGORY);

					// Get the properties of the CURRENT action
					NDRInfoClass ndr = this.GetCurrentActionProperties(item);
					if (ndr != null)
					{
						if (this.ExecuteAction(ndr))
						{
							// Kill current action flag
							Trace.WriteLine("Removing action from the current actions flag...", CATEGORY);
							// Subtracting is the same as clearing the bits here, because the check
							// above proved they are set. This runs only when every notice was
							// built and submitted. After a failure the flag stays set on the item.
							iCurrentActions -= this.ACTIONID;
							item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION] = iCurrentActions;
						}
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				// Any exception ends in false and the action flag is left as it was.
				Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
				return false;
			}
		}

		/// <summary>
		/// Returns the properties of the CURRENT action of the message
		/// </summary>
		private NDRInfoClass GetCurrentActionProperties(Item item)
		{
			try
			{
				NDRInfoClass ndr = new NDRInfoClass();

				// Get sender
				Trace.WriteLine("Getting the mail sender...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER] == null)
				{
					Trace.WriteLine("ERROR:Mail sender not found!", CATEGORY);
					return null;
				}
            
				Array aSender = (Array)item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER];
				string sTmp = "";
				foreach (string sAddress in aSender)
				{
					if (sAddress != null)
					{
						sTmp = sAddress.Trim();
						if (sTmp.Length > 0 && sTmp.IndexOf('@') != -1)
						{
							// The first address is the sender the notice goes to.
							ndr.Sender = sTmp;
							break;
						}
					}
				}
				Trace.WriteLine("Mail sender: " + ndr.Sender, CATEGORY);
            
				// Get recipients
				Trace.WriteLine("Getting the recipients list...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST] == null)
				{
					Trace.WriteLine("ERROR: Recipients list not found!", CATEGORY);
					return null;
				}
				
				Array aRecipients = (Array)item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST];
				int count = 0;
				sTmp = "";
				foreach (string sAddress in aRecipients)
				{
					if (sAddress != null)
					{
						sTmp = sAddress.Trim();
						if (sTmp.Length > 0 && sTmp.IndexOf('@') != -1)
						{
							if (count > 0)
							{
								ndr.RecipientsList += ",";
							}
							ndr.RecipientsList += sTmp;
							count++;

							Trace.WriteLine("Recipient: " + sAddress, CATEGORY);
						}
					}
				}
				// One notice is sent per entry. The list holds only trimmed addresses that contain
				// '@', joined with commas in the order they arrived; with none, no notice is sent.
				ndr.Recipients = ndr.RecipientsList.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

				// Get local recipients
				Trace.WriteLine("Getting the local recipients...", CATEGORY);
				// A missing local-recipients property rejects the whole item, even though its
				// contents are only traced.
				if (item.Properties[ItemSchema.MES_ACTIONS_SENDNDR_PROP_LOCAL_RECIPIENTS] == null)
				{
					Trace.WriteLine("ERROR: Local recipients not found!", CATEGORY);
					return null;
				}

				Array aLocalRecipients = (Array)item.Properties[ItemSchema.MES_ACTIONS_SENDNDR_PROP_LOCAL_RECIPIENTS];
				
				sTmp = "";
				foreach (string sAddress in aLocalRecipients)
				{
					if (sAddress != null)
					{
						sTmp += sAddress.Trim() + ";";
					}
				}
				if (sTmp.Length > 0)
				{
					Trace.WriteLine("Local recipients: " + sTmp, CATEGORY);
				}
				else
				{
					Trace.WriteLine("No local recipients found.", CATEGORY);
				}

				
				// Get subject
				Trace.WriteLine("Getting the subject...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT] == null)
				{
					Trace.WriteLine("ERROR: Subject not found!", CATEGORY);
					return null;
				}
				ndr.Subject = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT]);
				Trace.WriteLine("Subject: " + ndr.Subject, CATEGORY);

				
				// Get raw filename
				string sRawFileName = Convert.ToString(item.Properties[ItemSchema.PROPID_ItemRawDataFile]);
				Trace.WriteLine("Raw filename = <"+sRawFileName+">", CATEGORY);

				ndr.RawDataFullPath = m_sMiddleQueue + sRawFileName;

				// ALK
				Trace.WriteLine("Checking ALK value...", CATEGORY);
				if (item.Properties[ItemSchema.MES_ACTIONS_PROP_ALK] != null)
				{
					ndr.ALK = Convert.ToString(item.Properties[ItemSchema.MES_ACTIONS_PROP_ALK]);
					Trace.WriteLine("ALK value: " + ndr.ALK, CATEGORY);
				}
				else
				{
					ndr.ALK = "";
				}
				
				// Get machine name and parse it
				ndr.HostName = Dns.GetHostName();
				Trace.WriteLine("machine_name_host: " + ndr.HostName, CATEGORY);

				ndr.MachineName = Dns.GetHostEntry(ndr.HostName).HostName;
				Trace.WriteLine("machine_name: " + ndr.MachineName, CATEGORY);

				// This takes the DNS suffix from the fully qualified name. For example, host "mx1"
				// resolving to "mx1.example.org" gives "example.org". The +1 skips the dot. When
				// the resolved name is no longer than the host name, DnsName stays empty.
				if (ndr.MachineName.Length > ndr.HostName.Length)
				{
					ndr.DnsName = ndr.MachineName.Substring(ndr.HostName.Length+1);
				}
				Trace.WriteLine("machine_name_dns: " + ndr.DnsName, CATEGORY);

				// Get NDR address
				Trace.WriteLine("Getting the postmaster...", CATEGORY);
				string sPostmaster = ConfigurationManager.AppSettings.Get("SendFakeNDRPostmaster");
				if (String.IsNullOrEmpty(sPostmaster))
				{
					ndr.Postmaster = "postmaster@" + ndr.MachineName;
				}
				else
				{
					ndr.Postmaster = sPostmaster;
				}
				Trace.WriteLine("Postmaster address: " + ndr.Postmaster, CATEGORY);
					
				return ndr;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
				return null;
			}
		}

		
		/// <summary>
		/// Executes the action.
		/// </summary>
		private bool ExecuteAction(NDRInfoClass ndr)
		{
			try
			{
				FileStream buffFile = null;
				Byte[] buff = null;
				string sFileName = "";
				string sXmlData = "";

				// Send a NDR for each recipient
				foreach (string sMimeRecipient in ndr.Recipients)
				{
					// Create an attachment name
					// The counter is shared by every call on this instance, so the lock keeps
					// attachment names unique when items are processed concurrently. The name is
					// padded to at least five digits: 1 gives "ATT00001.dat", and 123456 gives
					// "ATT123456.dat".
					lock (this)
					{
						this.m_uiCounter += 1;
						Trace.WriteLine("ndr_counter = " + this.m_uiCounter, CATEGORY);
						sFileName = String.Format("ATT{0:00000}.dat",this.m_uiCounter);
					}

					// Notification
					Trace.WriteLine("Creating notification object...", CATEGORY);
					// Each recipient gets its own notification object, which is disposed when that
					// recipient's notice ends.
					using (NotificationObject ndrNotification = new NotificationObject("http://templates.landetro.com/selranix/ndr"))
					{
						// Create delivery-status message
						Trace.WriteLine("Creating delivery-status report...", CATEGORY);
						buff = CreateDeliveryStatusAttachment(sMimeRecipient, ndr.MachineName);
						if (buff == null)
						{
							// Returning here stops the remaining recipients. Notices already
							// submitted for earlier recipients are not recalled, and the action
							// flag stays set.
							return false;
						}
						
						// Attach the delivery-status message
						Trace.WriteLine("Attaching report...", CATEGORY);
						using (AttachmentObject attachment = ndrNotification.AddAttachment("message/delivery-status", sFileName))
						{
							attachment.Write(buff);
							attachment.Flush();
						}


						// Load the original message
						Trace.WriteLine("Loading original message...", CATEGORY);
						try
						{
							buffFile = new FileStream(ndr.RawDataFullPath,FileMode.Open);
							// Convert.ToInt32 throws on files over int.MaxValue bytes. The outer
							// catch turns that into false.
							buff = ReadFully(buffFile, Convert.ToInt32(buffFile.Length));
						}
						finally
						{
							if (buffFile != null)
							{
								buffFile.Close();
							}
						}

						if (buff == null)
						{
							return false;
						}

						// Attach the original message
						Trace.WriteLine("Attaching message...", CATEGORY);
						// The original message is attached under the subject as its name, so an
						// empty subject gives an empty attachment name.
						using (AttachmentObject attachment = ndrNotification.AddAttachment("message/rfc822", ndr.Subject))
						{
							attachment.Write(buff);
							attachment.Flush();
						}

						// Add ALK property
						if (ndr.ALK.Length > 0)
						{
							ndrNotification.AddProperty("ALK", ndr.ALK);
						}

						// Create message envelope
						MessageEnvelope envelope = new MessageEnvelope();

						// Set sender = ndr.Postmaster
						envelope.Sender = ndr.Postmaster;
						// Set recipient to sender-mail-address
						envelope.AddRecipient(ndr.Sender);

						Trace.WriteLine(String.Format("Notification is being sent from {0} to {1}", ndr.Postmaster, ndr.Sender), CATEGORY);

						// Build XML data string
						sXmlData = this.BuildXmlData(ndr, sMimeRecipient);
					
						// Resolve NDR templates
						ndrNotification.ResolveTemplates(sXmlData);
						Trace.WriteLine("Templates resolved.", CATEGORY);

						// Send NDR to generator
						ndrNotification.Submit(envelope);
						Trace.WriteLine("Notification submitted.", CATEGORY);
					}	
				} // foreach				

				// Final result
				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
				return false;
			}
		}

		private string BuildXmlData(NDRInfoClass ndr, string sRecipient)
		{
			// Sanitize subject
			Trace.WriteLine("Sanitizing subject...", CATEGORY);
			string sSubject = this.SanitizeString(ndr.Subject);
			
			// Build XML data
			StringBuilder sb = new StringBuilder("<NDR>");
			sb.AppendFormat("<SUBJECT>{0}</SUBJECT>", CDataSection(sSubject));
			// DateTime.Now.ToString() uses local time and the current culture's format.
			sb.AppendFormat("<DATE>{0}</DATE>", CDataSection(DateTime.Now.ToString()));
			sb.AppendFormat("<RECIPIENT>{0}</RECIPIENT>", CDataSection(sRecipient));
			sb.AppendFormat("<MIME_RECIPIENTS>{0}</MIME_RECIPIENTS>", CDataSection(ndr.RecipientsList));
			sb.AppendFormat("<MACHINE_NAME>{0}</MACHINE_NAME>", CDataSection(ndr.MachineName));
			sb.Append("</NDR>");

			return sb.ToString();
		}

		/// <summary>
		/// Wraps text in a CDATA section, splitting any "]]>" it contains
		/// </summary>
		private static string CDataSection(string s)
		{
			if (s == null)
			{
				s = "";
			}
			// A "]]>" in the text would end the section early, so it is split across two sections.
			// For example, "a]]>b" becomes "<![CDATA[a]]]]><![CDATA[>b]]>", which still reads back
			// as "a]]>b".
			return "<![CDATA[" + s.Replace("]]>", "]]]]><![CDATA[>") + "]]>";
		}

		private string CheckInvalidFileNameChars(string sFileName)
		{
			try
			{
				bool bInvalid = false;
				// Each invalid character is replaced one-for-one by '_', so the result is always
				// the same length as the input. The method returns null only when an exception is
				// thrown, such as on a null input.
				StringBuilder fixedFilename = new StringBuilder(sFileName.Length);
				char [] invalid = System.IO.Path.GetInvalidFileNameChars();
				for(int i = 0; i < sFileName.Length; i++)
				{
					bInvalid = false;
					foreach(char c in invalid)
					{
						if (sFileName[i] == c)
						{
							bInvalid = true;
							break;
						}
					}
					if (bInvalid)
					{
						fixedFilename.Append('_');
					}
					else
					{
						fixedFilename.Append(sFileName[i]);
					}
				}
				return(fixedFilename.ToString());
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
				return null;
			}
		}
		

		private byte[] CreateDeliveryStatusAttachment(string sRecipient, string sMachineName)
		{
			try
			{
				StringBuilder sb = new StringBuilder(100);

				// The blank line ends the per-message fields, and the fields after it describe one
				// recipient. Status 5.1.1 is a permanent failure code, so the notice reads as a
				// hard bounce.
				sb.AppendFormat("Reporting-MTA: dns; {0}\r\n\r\n", sMachineName);
				sb.AppendFormat("Final-Recipient: RFC822; {0}\r\n", sRecipient);
				sb.AppendFormat("Action: {0}\r\nStatus: 5.1.1\r\n", "failed");
				sb.AppendFormat("X-Supplementary-Info: {0}\r\n", sMachineName);
				sb.AppendFormat("X-Display-Name: {0}\r\n\r\n", sRecipient);
				// The report is UTF-8 encoded, so non-ASCII addresses become multibyte sequences.
				return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
				return null;
			}

		}

		private byte[] ReadFully(Stream stream, int initialLength)
		{
			try
			{
				// If we've been passed an unhelpful initial length, just
				// use 32K.
				if (initialLength < 1)
				{
					// A zero or negative length falls back to a 32768-byte start buffer. The
					// buffer still grows as needed.
					initialLength = 32768;
				}

				byte[] buffer = new byte[initialLength];
				int read=0;

				int chunk;
				while ( (chunk = stream.Read(buffer, read, buffer.Length-read)) > 0)
				{
					read += chunk;

					// If we've reached the end of our buffer, check to see if there's
					// any more information
					if (read == buffer.Length)
					{
						// When the buffer is exactly full, one byte is probed before doubling. A
						// stream whose length matched the hint then returns the buffer as-is,
						// without another allocation or copy.
						int nextByte = stream.ReadByte();

						// End of stream? If so, we're done
						if (nextByte==-1)
						{                    
							return buffer;
						}

						// For example, a 32768-byte buffer grows to 65536. The probed byte goes at
						// index 32768, and read moves past it.
						byte[] newBuffer = new byte[buffer.Length*2];
						System.Array.Copy(buffer, newBuffer, buffer.Length);
						newBuffer[read]=(byte)nextByte;
						buffer = newBuffer;
						read++;
					}
				}
				// The result is trimmed to the bytes actually read. A stream that gave less than
				// initialLength still yields an array of the exact size.
				byte[] ret = new byte[read];
				System.Array.Copy(buffer, ret, read);
				return ret;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
				return null;
			}
		}

		/// <summary>
		/// Sanitizes a string according to the XML 1.0 specification directives
		/// </summary>
		private string SanitizeString(string s)
		{	
			/* XML 1.0 section 2.2 Characters */
			StringBuilder cs = new StringBuilder(s.Length);
			for(int i = 0, j = s.Length; 
				i < j; i++)
			{
				// Each char maps to exactly one output char, so the length is preserved. Invalid
				// chars become spaces rather than being removed.
				char c = s[i];
				// Replace the char with a space if it is not in the accepted ranges
				/*
				 * see 1.0 2e section 2.2 for details
				 * [#x1-#xD7FF] | [#xE000-#xFFFD] | [#x10000-#x10FFFF]
				 * */
						
				if ( 0xD800 <= c && c <= 0xDBFF ) 
				{
					// check for high surrogate
					if( i + 1 < j) 
					{
						// A high surrogate is kept only when a low surrogate follows it. The low
						// one is then kept by the check below, because its predecessor is a high
						// surrogate.
						if(!(0xDC00 <= s[i+1] && s[i+1] <= 0xDFFF)) 
						{
							// no low surrogate
							c = ' ';
						}
					}
					else 
					{
						// end of string
						// no low surrogate
						c = ' ';
					}

				}
				else if( c < 0x20 
					&& c != '\t' 
					&& c != '\r' 
					&& c != '\n') 
				{
					// control characters
					// except tab, cr, lf			
					c = ' ';
				}
				else if( 0xDC00 <= c && c <= 0xDFFF ) 
				{
					// Don't allow attempted low surrogates marking
					// check for low surrogate
					if(i > 0)
					{
						// A low surrogate is kept only when the char before it in the input is a
						// high surrogate. This looks at the original string, not at a char already
						// replaced with a space.
						if(!(0xD800 <= s[i-1] && s[i-1] <= 0xDBFF)) 
						{
							// no high surrogate
							c = ' ';
						}
					}
					else
					{
						// start to string
						// no high surrogate
						c = ' ';
					}
				}
				else if(c == 0xFFFF || c == 0xFFFE) 
				{
					// FFFE and FFFF are invalid
					c = ' ';
				}
				else if(0xFDD0 <= c && c <= 0xFDEF) 
				{
					// FDD0 to FDEF are noncharacters
					c = ' ';
				}

				cs.Append(c);
			}
			return cs.ToString();
		}	
	}
}
