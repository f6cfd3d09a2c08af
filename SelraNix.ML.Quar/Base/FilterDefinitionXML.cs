/*
 * Holds a set of quarantine filter criteria and turns it into an XML string and back with
 * XmlSerializer. Serialize writes the object as UTF-8 XML into memory and returns it as text;
 * Deserialize reads such text back into a new instance with DTD processing turned off.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace SelraNix.ML.Quar.Base
{
    [Serializable]
    public class FilterDefinitionXML
    {
        public string Sender { get; set; }
        public string Plugin { get; set; }
        public string Subject { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public List<String> Recipients { get; set; }
        public Boolean SenderORRecipient { get; set; }
        public Boolean UseCustomDateRange { get; set; }
        public int CustomDateRange { get; set; }
        public string ServerName { get; set; }

        /// <summary>
        /// Plugin stays null, and StartDate and EndDate stay at DateTime.MinValue, while the list
        /// and the other strings start out empty.
        /// </summary>
        public FilterDefinitionXML()
        {
            Recipients = new List<String>();
            UseCustomDateRange = false;
            CustomDateRange = 0;
            Sender = String.Empty;
            Subject = String.Empty;
            ServerName = String.Empty;
        }

        /// <summary>
        /// Obj must be a FilterDefinitionXML, because the serializer is built for that type and
        /// XmlSerializer throws InvalidOperationException for any other type.
        /// </summary>
        public static string Serialize(Object Obj)
        {

            XmlSerializer serializer = new XmlSerializer(typeof(FilterDefinitionXML));
            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, System.Text.Encoding.UTF8);
            writer.Namespaces = true;

            serializer.Serialize(writer, Obj);
            writer.Close();
            stream.Close();
            // GetBuffer returns the whole internal buffer, which can hold unused zero bytes past
            // the written length, and the UTF-8 writer puts a byte-order mark in front of the XML.
            string strsession = System.Text.Encoding.UTF8.GetString(stream.GetBuffer());

            // Cutting from the first '<' to the last '>' drops the byte-order mark at the front
            // and the zero padding at the end.
            strsession = strsession.Substring(strsession.IndexOf('<'));
            strsession = strsession.Substring(0, strsession.LastIndexOf('>') + 1);
            return (strsession);
        }

        public static FilterDefinitionXML Deserialize(string Xml)
        {
            XmlSerializer szer = new XmlSerializer(typeof(FilterDefinitionXML));
            StringReader stream = new StringReader(Xml);
            XmlTextReader reader = new XmlTextReader(stream);
            // Input that contains a DTD makes the reader throw XmlException, and with no resolver
            // no external resources are fetched.
            reader.DtdProcessing = DtdProcessing.Prohibit;
            reader.XmlResolver = null;
            FilterDefinitionXML org = (FilterDefinitionXML)szer.Deserialize(reader);
            reader.Close();
            stream.Close();
            return org;
        }

    }

}
