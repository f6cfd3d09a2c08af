// Stand-in for Telerik UI for ASP.NET AJAX: the script and AJAX managers are plain controls, and
// the date-time picker is a text box whose posted value, read in the picker's culture, is its
// selected date.
using System;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Telerik.Web.UI
{
	/// <summary>
	/// Renders nothing, whereas Telerik's RadScriptManager derives from ASP.NET's ScriptManager and
	/// registers page scripts.
	/// </summary>
	public class RadScriptManager : Control
	{
	}

	public class RadAjaxManager : Control
	{
	}

	public class RadCalendar
	{
		public string CellDayFormat { get; set; }
		public string ColumnHeaderImage { get; set; }
		public string ColumnHeaderText { get; set; }
		public string DateRangeSeparator { get; set; }
		public string FastNavigationNextImage { get; set; }
		public string FastNavigationNextText { get; set; }
		public string FastNavigationPrevImage { get; set; }
		public string FastNavigationPrevText { get; set; }
		public string NavigationNextImage { get; set; }
		public string NavigationNextText { get; set; }
		public string NavigationPrevImage { get; set; }
		public string NavigationPrevText { get; set; }
		public string RowHeaderImage { get; set; }
		public string RowHeaderText { get; set; }
		public string ToolTip { get; set; }
		public string ViewSelectorImage { get; set; }
		public string ViewSelectorText { get; set; }
	}

	public class DateInput
	{
		public string Label { get; set; }
		public string ToolTip { get; set; }
	}

	public class PopupButton
	{
		public string ToolTip { get; set; }
	}

	public class RadTimeView
	{
		public string Caption { get; set; }
		public CultureInfo Culture { get; set; }
		public string HeaderText { get; set; }
		public string ToolTip { get; set; }
	}

	/// <summary>
	/// Renders one text input with no calendar or time popup; the Calendar, DateInput, popup button
	/// and TimeView settings are only stored.
	/// </summary>
	public class RadDateTimePicker : WebControl, IPostBackDataHandler
	{
		public RadDateTimePicker()
			: base( HtmlTextWriterTag.Input )
		{
		}

		public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
		public RadCalendar Calendar { get; } = new RadCalendar();
		public DateInput DateInput { get; } = new DateInput();
		public PopupButton DatePopupButton { get; } = new PopupButton();
		public PopupButton TimePopupButton { get; } = new PopupButton();
		public RadTimeView TimeView { get; } = new RadTimeView();

		public DateTime? SelectedDate
		{
			get { return ( DateTime? ) ViewState[ "SelectedDate" ]; }
			set { ViewState[ "SelectedDate" ] = value; }
		}

		protected override void AddAttributesToRender( HtmlTextWriter writer )
		{
			writer.AddAttribute( HtmlTextWriterAttribute.Type, "text" );
			writer.AddAttribute( HtmlTextWriterAttribute.Name, UniqueID );
			writer.AddAttribute( HtmlTextWriterAttribute.Value, SelectedDate.HasValue ? SelectedDate.Value.ToString( "g", Culture ) : "" );
			base.AddAttributesToRender( writer );
		}

		public bool LoadPostData( string postDataKey, System.Collections.Specialized.NameValueCollection postCollection )
		{
			DateTime date;
			DateTime? posted = DateTime.TryParse( postCollection[ postDataKey ], Culture, DateTimeStyles.None, out date ) ? date : ( DateTime? ) null;
			bool changed = posted != SelectedDate;
			SelectedDate = posted;
			return changed;
		}

		/// <summary>
		/// Does nothing here, whereas Telerik's picker raises its SelectedDateChanged event from
		/// this call.
		/// </summary>
		public void RaisePostDataChangedEvent()
		{
		}
	}
}
