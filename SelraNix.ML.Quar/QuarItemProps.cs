/*
 * Holds one quarantined item's metadata as public lowercase fields and exposes most of them
 * through read-only properties. age and dtsent have no property.
 */
using System;

namespace SelraNix.ML.Quar
{
    /// <summary>
    /// [Serializable] means binary serialization writes the public fields, not the properties.
    /// </summary>
    [Serializable]
    public class QuarItemProps
    {
        
        public string itemid;
        public int itemidshort;
        public string itemsender;
        public string itemrecipients;
        public string itemsubject;
        public string itemmsgid;
        public DateTime dtsent;
        public DateTime dtrec;
        public int module;
        public string threatreport;
        public int age;
        public string itemservername;

        /// <summary>
        /// itemid, itemidshort and age are not set here, so they stay null, 0 and 0 until the
        /// caller assigns them.
        /// </summary>
        public static QuarItemProps CreateQuarItemProps(string messageId,string recipients,string sender, string subject,string blockreport,int moduleid, DateTime dtrec, DateTime dtsent, string servername) 
        {
            QuarItemProps quarprop = new QuarItemProps();
            quarprop.itemmsgid = messageId;
            quarprop.itemrecipients = recipients;
            quarprop.itemsender = sender;
            quarprop.itemsubject = subject;
            quarprop.threatreport = blockreport;
            quarprop.module = moduleid;
            quarprop.dtrec = dtrec;
            quarprop.dtsent = dtsent;
            quarprop.itemservername = servername;
            return quarprop;
        }

        public string ID { get { return itemid; } }
        public int ShortID { get { return itemidshort; } }
        public string Sender { get { return itemsender; } }
        public string Recipients { get { return itemrecipients; } }
        public string Subject { get { return itemsubject; } }
        public string MsgID { get { return itemmsgid; } }
        public DateTime Received { get { return dtrec; } }

        public string ReceivedSTR
        {
            get
            {
                // Any year before 1900 gives an empty string. For example, a dtrec left at its
                // default of DateTime.MinValue, year 1, shows as empty instead of a date.
                if (dtrec.Year < 1900) return string.Empty;
                // DateTime.ToString() formats with the current culture, so the text changes from
                // machine to machine.
                return dtrec.ToString();
            }
        }

        public int Module { get { return module; } }
        public string ThreatReport { get { return threatreport; } }
        public string ServerName { get { return itemservername; } }
    }
    
}
