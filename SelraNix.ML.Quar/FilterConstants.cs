/*
 * Defines comparison kinds and the field-name strings used in filters.
 */
using System.Xml.Serialization;

namespace SelraNix.ML.Quar
{
    /// <summary>
    /// The values are fixed explicitly at 0 through 4, so numeric values that have been stored keep
    /// their meaning.
    /// </summary>
    public enum CompareFields { Equal = 0, LessThan = 1, LessThanEqual = 2, GreaterThan = 3, GreaterThanEqual = 4 };

    public static class FilterConstants
    {
        /// <summary>
        /// Several of these strings are the same as QuarItemProps field names, such as itemidshort,
        /// itemsender, itemsubject, itemrecipients and itemservername.
        /// </summary>
        public const string ITEM_SHORT_ID = "itemidshort";
        public const string ITEM_DATETIME_RECIEVED = "itemdtrec";
        public const string ITEM_PLUGIN = "itemmodule";
        public const string ITEM_AGE = "itemage";
        public const string ITEM_SUBJECT = "itemsubject";
        public const string ITEM_SENDER = "itemsender";
        public const string ITEM_RECIPIENTS = "itemrecipients";
        public const string ITEM_USER = "itemuser";
        public const string ITEM_SERVERNAME = "itemservername";
    }
}
