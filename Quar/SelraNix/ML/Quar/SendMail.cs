/*
 * Sends mail through the notification services API. SendWholeEMail copies a raw message stream
 * into a new message in 5 KB blocks, flushes it, puts "[SPAM] " before its subject and submits it,
 * while SendNotification resolves a template URL with an XML payload and submits the result. Both
 * address a MessageEnvelope with one sender and each listed recipient. SendWholeEMail lets
 * exceptions reach its caller, but SendNotification logs them and returns false.
 */
#region Using

using SelraNix.ML.NS;
using System.Diagnostics;
using SelraNix.ML;

#endregion


namespace SelraNix.ML.Quar
{
    class SendMail
    {
        /// <summary>
        /// Shares its category with QuarantineAction, so both classes log under the same name.
        /// </summary>
        private static  string _cat = "QuarQA";
        /// <summary>
        /// Reads the stream from its current position to the end.
        /// </summary>
        public static void SendWholeEMail(System.IO.Stream fs, string sender, string[] recipients)
        {
            // The length is only logged and does not bound the read loop.
            long iSize = fs.Length;
            NotificationServices ns = (NotificationServices)NotificationServices.CreateInstance();
            MessagingSubsystem msm = ns.GetMessaging();
            int iMessageId = msm.CreateMessage();
            byte[] buf = new byte[5 * 1024];
            int count = 1;
            while (count > 0)
            {
                count = fs.Read(buf, 0, 5 * 1024);
                if (count > 0)
                {
                    // A short read is copied and the loop goes on until a read returns nothing,
                    // since a stream may return less than asked before its end. A full 5 KB block
                    // is written without copying. For example, 12,000 bytes read from a file
                    // produces two 5,120-byte writes and one 1,760-byte write.
                    if (count != 5 * 1024)
                    {
                        byte[] tmpBuff = new byte[count];
                        System.Array.Copy(buf, tmpBuff, count);
                        msm.Write(iMessageId, tmpBuff);
                        continue;
                    }
                    else
                    {
                        msm.Write(iMessageId, buf);
                        continue;
                    }
                }
                else
                {
                    break;
                }
            }
            msm.Flush(iMessageId);
            debug("Message Written " + iSize.ToString());
            string messageSubject = msm.GetHeader(iMessageId, "subject");
            // The subject is read back from the written message, so "Hello" becomes "[SPAM]
            // Hello".
            msm.SetHeader(iMessageId, "subject", "[SPAM] " + messageSubject);
            MessageEnvelope me = new MessageEnvelope();
            me.Sender = sender;
            foreach (string recipient in recipients)
            {
                me.AddRecipient(recipient);
            }
            msm.Submit(iMessageId, me);
        }

        /// <summary>
        /// Returns true once Submit succeeds; any failure while creating, resolving or submitting
        /// is logged and gives false.
        /// </summary>
        public static bool SendNotification(string url, string sender, string[] recipients, string xml)
        {
            try
            {
                NotificationServices ns = (NotificationServices)NotificationServices.CreateInstance();
                NotificationSubsystem nss = ns.GetNotifications();
                int notificationId = nss.CreateNotification(url);
                nss.ResolveTemplates(notificationId, xml);
                MessageEnvelope me = new MessageEnvelope();
                me.Sender = sender;
                foreach (string recipient in recipients)
                {
                    me.AddRecipient(recipient);
                }
                nss.Submit(notificationId, me);
                return true;
            }
            catch (System.Exception ex)
            {
                error(ex.Message);
                return false;
            }
        }

        private static void debug(string msg)
        {
            Trace.WriteLine(msg, _cat);
        }

        private static void error(string msg)
        {
            Trace.WriteLine("error:" + msg, _cat);
        }
    }
}
