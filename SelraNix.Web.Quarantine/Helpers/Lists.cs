/*
 * Holds the fixed option lists the quarantine pages offer: sender/recipient scopes, date ranges,
 * spam-filter codes and page sizes. The getters return the static arrays themselves, so a caller
 * that writes an element changes that list for every later request.
 */
using System;

#pragma warning disable 1591

namespace SelraNix.Web.Quarantine.Helpers
{
	public static class Lists
	{
		private static String[] m_saSendRecpSearch = { "Any", "SendOrRecp", "Send", "Recp" };
		private static String[] m_saDateTimeSearch = { "AnyDateTime", "LastDay", "Last7Days", "Last30Days", "CustomDateRange" };
		private static String[] m_saSpamFilterSearch = {
				"Any", "EMAILBL", "HC", "KC", "BA", "IPDNSBL", "SPF", "DH", "URIDNSBL", "NS", "PHISHURLBL", "SR" };
		private static String[] m_saItemsPerPageValues = { "10", "25", "50", "100", "150", "200", "250" };


		internal static String[] SendRecpSearch { get { return m_saSendRecpSearch; } }
		internal static String[] DateTimeSearch { get { return m_saDateTimeSearch; } }
		internal static String[] SpamFilterSearch { get { return m_saSpamFilterSearch; } }
		internal static String[] ItemsPerPageValues { get { return m_saItemsPerPageValues; } }
	}
}

#pragma warning restore 1591
