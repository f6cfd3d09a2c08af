/*
 * Static helpers for the quarantine store. They count entries in an index, or the entries owned by
 * one user, through the ESE cursor calls. They also re-submit a stored message through the
 * notification service's messaging subsystem, with its spam header renamed. Trace output goes
 * under the "Quar" category.
 */
using System;
using System.Diagnostics;
using ESE;
using MEC;
using MEC.NotificationServices;
using SelraNix.ML.NS;
using System.Text;
using System.IO;

namespace SelraNix.ML.Quar
{
	internal class ExecuteCommand
	{
		private static string _cat = "Quar";
		/// <summary>
		/// Any negative result from the data layer comes back as -1, so callers can test for -1
		/// alone; zero and positive counts pass through unchanged.
		/// </summary>
		public static int IndexCount( QuarDAL qdal, string indexName )
		{
		    int count;
				count = qdal.IndexCount(qdal.qItemProps.tb_ID,
					indexName);
        if (count < 0)
				{
				  return -1;
        }
				else
				  return count;
		}

		public static long UserItemCount( QuarDAL qdal, string user )
		{
		    try
		    {
                debug("Counting Items for user " + user);
                int ret = ESE_Engine.SeekItemString(qdal.sessid, qdal.qItemOwners.tb_ID, "idx_itemuser", user);
			    
			    if (ret != 0)
			        throw new JetException("Failed to SeekItemString", ret );

			    ret = ESE_Engine.SeekItemEndString ( qdal.sessid, qdal.qItemOwners.tb_ID, user );

			    if (ret != 0)
			        throw new JetException("Failed to SeekEndString", ret );

			    // The seek leaves the cursor on the first record of the range set by the two seeks;
			    // counting steps forward until the move leaves the range.
				uint ncount = 0;
				// Each step counts the record it leaves, so a user with three items counts three.
				while ( ret == 0 )
				{
					ret = ESE_Engine.JetMove( qdal.sessid, qdal.qItemOwners.tb_ID, 1, 0 );
					ncount += 1;
				}

                debug("Index Contains: " + ncount);
                return Convert.ToInt64( ncount );
            }
            catch( Exception er )
		    {
                // Any failure lands here, including a nonzero status from either seek thrown
                // above, and is reported as -1, the same error value IndexCount uses.
                error("UserItemCount: " + er);
                return -1;
		    }
		}

		private static void debug(string msg)
		{
		    Trace.WriteLine(msg, _cat);
		}

		private static void warning(string msg)
		{
		    Trace.WriteLine("warning:" +msg, _cat);
		}
		
		private static void error(string msg)
		{
			Trace.WriteLine("error:" + msg, _cat);
		}

		public static void Approve(Stream fs, string sender, string[] recipients)
		{
			debug("Size: "+fs.Length);

			RemotingActivator a = new RemotingActivator();

			INotificationServices NSERV = (INotificationServices) a.GetObject(typeof(INotificationServices));
			
			MessagingSubsystem m_NSERV = NSERV.GetMessaging();

			int message = m_NSERV.CreateMessage();

			// The stream is copied in 10 KB chunks, and each chunk is decoded with the system
			// default encoding only to search it for the spam header.
			byte[] bytebuf = new byte[10*1024];

			int len = 1;

			while (len > 0)
			{
				len = fs.Read(bytebuf, 0, 10*1024);
				if (len <= 0)
					break;

				string buf = System.Text.Encoding.Default.GetString(bytebuf, 0, len);
				// A chunk holding the header is re-encoded after the rename, so the bytes written
				// can differ in length from len.
				if (buf.IndexOf("X-GFIME-MASPAM: SPAM", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					buf = buf.Replace("X-GFIME-MASPAM: SPAM","X-APPROVEDSPAM: SPAM");
					byte[] newbytebuf = System.Text.Encoding.Default.GetBytes(buf);
					m_NSERV.Write(message, newbytebuf);
					buf=null;
				}
				else
				{
					// A chunk shorter than 10 KB ends the loop after its first len bytes are
					// written; a 25 KB stream goes out as 10, 10 and 5 KB.
					if (len != 10*1024)
					{
						byte[] buffer1 = new byte[len];
						Array.Copy(bytebuf,buffer1,len);
						m_NSERV.Write(message, buffer1);
						break;
					}
					else
					{
						m_NSERV.Write(message, bytebuf);
					}
				}
			}
			// Flush follows the last Write and comes before the envelope is built and Submit is
			// called.
			m_NSERV.Flush(message);
			
			debug("Message Written");

			MessageEnvelope envelope = new MessageEnvelope();

			envelope.Sender = sender;

			foreach (string item in recipients )
				envelope.AddRecipient(item);

			m_NSERV.Submit(message, envelope);
		}

	}
}
