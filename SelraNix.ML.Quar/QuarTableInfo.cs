/*
 * Declares plain value types whose public int fields pair a tb_ID with a set of pCol_ values for
 * several quarantine tables. None has methods or constructors, so each field starts at 0 until
 * set, and a copied struct changes independently of the original.
 */
using SelraNix.ML.QSS;
using SelraNix.ML.Quar.Base;

namespace SelraNix.ML.Quar
{
    #region Read-OnlyDataStruct
    public struct QuarUserPropsInfo
    {
        public int tb_ID;
        public int pCol_userIDUnique;
        public int pCol_userId;
        public int pCol_userEmailAddress;
    }
    public struct QuarItemOwnersInfo
    {
        public int tb_ID;
        public int pCol_itemID;
        public int pCol_itemUser;
    }
    /// <summary>
    /// Carries thirteen pCol_ fields besides tb_ID, the widest of these structs.
    /// </summary>
    public struct QuarItemPropsInfo
    {
        public int tb_ID;
        public int pCol_itemID;
        public int pCol_itemIdShort;
        public int pCol_itemSender;
        public int pCol_itemRecipients;
        public int pCol_itemSubject;
        public int pCol_itemMsgID;
        public int pCol_itemDTSent;
        public int pCol_itemDTReceived;
        public int pCol_itemModule;
        public int pCol_itemThreatReport;
        public int pCol_itemAge;
        public int pCol_itemData;
        public int pCol_itemServerName;
    }

    public struct QuarClockInfo
    {
        public int tb_ID;
        public int pCol_clock;
    }

    public struct QuarSchema
    {
        public int tb_ID;
        public int pCol_schema;
    }

    public struct QuarServerNames
    {
        public int tb_ID;
        public int pCol_servername;
    }
    #endregion Read-OnlyDataStruct
}
