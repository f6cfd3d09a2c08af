using System;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;

namespace Dashboard
{
	/// <summary>The MTA log columns the user shows. The values are kept in the registry.</summary>
	[Flags]
	public enum MTASelectedColoumns
	{
		ReceivedTime = 1,
		ProcessedTime = 2,
		EngineID = 4,
		MessageID = 8,
		Sender = 16,
		Recipients = 32,
		Subject = 64,
		Description = 128
	}

	/// <summary>How a column sorts: as dates or as text.</summary>
	public enum SortType
	{
		Temporal,
		Alphabetic
	}

	/// <summary>
	/// Orders list view rows by the text of one column (0 is the item's own text), as dates or as
	/// text, ascending or descending.
	/// </summary>
	public class CompareListViewItems : IComparer
	{
		public int column = -1;

		public SortType SortType { get; set; }

		public SortOrder SortOrder { get; set; }

		public int Compare(object x, object y)
		{
			if (column < 0 || SortOrder == SortOrder.None)
				return 0;
			string a = Cell((ListViewItem)x);
			string b = Cell((ListViewItem)y);
			int result;
			DateTime dateA, dateB;
			if (SortType == SortType.Temporal && DateTime.TryParse(a, CultureInfo.CurrentCulture, DateTimeStyles.None, out dateA)
				&& DateTime.TryParse(b, CultureInfo.CurrentCulture, DateTimeStyles.None, out dateB))
				result = dateA.CompareTo(dateB);
			else
				result = string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
			return SortOrder == SortOrder.Descending ? -result : result;
		}

		private string Cell(ListViewItem item)
		{
			return column < item.SubItems.Count ? item.SubItems[column].Text : "";
		}
	}

	/// <summary>
	/// Marks the sorted column of a list view with an arrow in its header text.
	/// </summary>
	public static class ListViewSortIcon
	{
		private const string UP = " ▲";
		private const string DOWN = " ▼";

		public static void SetSortIcons(ListView listView, ref int previouslySortedColumn, int newColumn)
		{
			if (previouslySortedColumn >= 0 && previouslySortedColumn < listView.Columns.Count)
				listView.Columns[previouslySortedColumn].Text = Plain(listView.Columns[previouslySortedColumn].Text);
			if (newColumn >= 0 && newColumn < listView.Columns.Count)
			{
				CompareListViewItems sorter = listView.ListViewItemSorter as CompareListViewItems;
				bool descending = sorter != null && sorter.SortOrder == SortOrder.Descending;
				listView.Columns[newColumn].Text = Plain(listView.Columns[newColumn].Text) + (descending ? DOWN : UP);
			}
			previouslySortedColumn = newColumn;
		}

		private static string Plain(string text)
		{
			return text.EndsWith(UP) || text.EndsWith(DOWN) ? text.Substring(0, text.Length - UP.Length) : text;
		}
	}
}
