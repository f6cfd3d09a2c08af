/*
 * Runs a Windows Forms dashboard that polls a DashboardPluginConnection for service states, a mail
 * transfer log, a second text log, license status, counters and charts, and shows them on three
 * tabs. The constructor sets the UI culture from a registry value, builds the controls and reads
 * the registry root from an ini file beside the assembly; Load restores saved settings, connects
 * and starts the master thread. MasterTimer ticks every 500 ms and, while connected and no filter
 * text is being typed, starts the log, status and license polls every sixth tick (about 3 s) and
 * statistics every 600 ticks, joining the threads before the next tick. Workers hand most control
 * updates to the UI thread through InvokeForUI, which blocks until the call has run and is skipped
 * once closing starts. Socket or remoting errors disable the UI until the status poll sees the
 * service at index 1 running again. Closing signals the master thread, and the closed form writes
 * its settings back to the registry.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;
using System.Reflection;
using System.Configuration;
using System.Runtime.Remoting;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Net.Sockets;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using Microsoft.Win32;
using SelraNix.ML.MEDashBoardPlugin;
using Dashboard.Properties;
using Telerik.Charting.Styles;

namespace Dashboard
{
	public class MainForm : Form
	{
		/// <summary>
		/// Category name passed to most Trace.WriteLine calls here, so the dashboard's trace lines
		/// can be told apart in a listener's output.
		/// </summary>
		private const string CATEGORY = "DashBoard";

		/// <summary>
		/// True until the end of MainForm_Load. The menu and combo-box change handlers return at
		/// once while it is set, so restoring saved checks and the initial combo index at startup
		/// starts no reload and no statistics thread.
		/// </summary>
		private bool formLoading = true;
		/// <summary>
		/// Whether the filter group box is shown. FiltersLabel_Click flips it and moves the list
		/// view by the group's height each time, so the flag and the list's position must stay in
		/// step.
		/// </summary>
		private bool filtersEnabled;
		/// <summary>
		/// Set by UpdateServicesStatus when it re-enables the UI because the service at index 1
		/// runs again. The next incremental MTA poll clears it and throws away the batch it just
		/// fetched; a full fetch clears it without discarding anything.
		/// </summary>
		private bool managedAttendantRestarted;

		/// <summary>
		/// Selected index of the period combo box, cast by the statistics methods to
		/// FilterDurationType. It stays 0 until the user picks another entry after load, since the
		/// handler ignores changes made while loading.
		/// </summary>
		private int cmbCountersFilterIndex;

		/// <summary>
		/// True until UpdateMTALogUI first runs with the Status tab selected. That first batch is
		/// added with a progress bar, inside BeginUpdate/EndUpdate, and with a sort when it starts
		/// at row 0; later batches take the plain branch.
		/// </summary>
		private bool mtaLogProgressBar = true;
		/// <summary>
		/// Whether the form is usable. Only Enable_ui and Disable_ui change it, on the UI thread;
		/// the timer and poll methods read it to skip starting polls and UI updates while the form
		/// is disabled.
		/// </summary>
		private bool uiEnabled = true;

		public ListView lstMTA;

		/// <summary>
		/// Connection object used by every fetch; Connect closes any earlier instance and replaces
		/// it.
		/// </summary>
		private DashboardPluginConnection m_PluginConnection;

		/// <summary>
		/// Set by Connect: true once Init returns, false when it throws. While it is false, each
		/// MasterTimer tick tries to connect again instead of polling.
		/// </summary>
		private bool connected;
		/// <summary>
		/// Held while one MTA log run builds listViewItemArray and hands it to the UI thread, so a
		/// timer poll and a menu reload cannot interleave building and adding rows from that shared
		/// list.
		/// </summary>
		private static object mtaLogLock = new object();
		/// <summary>
		/// Serialises the full reloads queued by the column and mail-filter menus; timer polls do
		/// not take it.
		/// </summary>
		private static object mtaLogReloadLock = new object();
		/// <summary>
		/// Serialises UpdateStatistics between the timer's thread and threads started by the period
		/// combo box, so one openDB/closeDB pair and one set of chart updates runs at a time.
		/// </summary>
		private static object graphsLock = new object();

		/// <summary>
		/// Registry path under HKEY_LOCAL_MACHINE, read from registrykey.ini in the constructor;
		/// the version, build and revision values are read below it.
		/// </summary>
		private string registryroot = string.Empty;
		/// <summary>
		/// registryroot plus \DASHBOARD: the key where the tab, auto-scroll, column, mail-type and
		/// column-width settings are saved and restored.
		/// </summary>
		private string dashboardregistryroot = string.Empty;
		/// <summary>
		/// Filled by GetRegistryVersionInfo in Load; version and build go to the About box,
		/// revision and build into the feedback address.
		/// </summary>
		private string buildnumber = string.Empty;
		private string version = string.Empty;
		private string revision = string.Empty;
		/// <summary>
		/// True until the first UpdateP2ELog that reads without an exception; while it is true,
		/// both log views scroll to their last line after each poll whatever the auto-scroll option
		/// says.
		/// </summary>
		private bool firstP2EPoll = true;
		/// <summary>
		/// Makes the first MTA poll fetch the whole log instead of only new items.
		/// </summary>
		private bool firstMTAPoll = true;
		/// <summary>
		/// Passed to UpdateP2E on the first request only, and cleared once that call returns, so a
		/// first call that throws is repeated as a first request.
		/// </summary>
		private bool firstP2ERequest = true;

		/// <summary>
		/// Last column given a sort icon, updated by ListViewSortIcon.SetSortIcons through a ref
		/// argument; -1 means no column yet.
		/// </summary>
		private int previouslySortedColumn = -1;

		/// <summary>
		/// Language name from the registry, empty when the key or value is missing; SetCulture maps
		/// it to a UI culture.
		/// </summary>
		private string m_language = string.Empty;

		/// <summary>
		/// Folder from the ProductPath app setting, used by LaunchProgram both as the base of
		/// relative paths and as the working directory.
		/// </summary>
		private string m_ProductPath = string.Empty;

		/// <summary>
		/// Which MTA columns are shown. This default applies when the registry has no saved value;
		/// GetRegistrySettings may overwrite it, and it is written back as an int on close.
		/// </summary>
		private MTASelectedColoumns mtaselectedcoloumns = MTASelectedColoumns.ProcessedTime |
																											MTASelectedColoumns.EngineID |
																											MTASelectedColoumns.Sender |
																											MTASelectedColoumns.Recipients |
																											MTASelectedColoumns.Subject |
																											MTASelectedColoumns.Description;

		/// <summary>
		/// Mail types saved as MTAEMAILFILTER. At load it sets the type menu checks; rows
		/// themselves are filtered by reading those menu checks, not this field.
		/// </summary>
		private LogEntryMessageType mtaemailfilter = LogEntryMessageType.Delivered |
																									LogEntryMessageType.Blocked |
																									LogEntryMessageType.Whitelisted |
																									LogEntryMessageType.Failed;

		/// <summary>
		/// Directions used at load to set the two direction menu checks. Unlike the type flags, it
		/// is not read from or written to the registry.
		/// </summary>
		private LogEntryMessageDirection mtaemaildirection = LogEntryMessageDirection.Inbound |
																												 LogEntryMessageDirection.Outbound;

		/// <summary>
		/// Recomputed by FiltersState each tick: false when any of the four filter boxes changed
		/// since the previous tick. While it is false, UpdateMTALog rebuilds the view from entry 0
		/// and MasterTimer runs the 3-second polls on that tick.
		/// </summary>
		private bool allFiltersMatch = true;

		/// <summary>
		/// Per-field flags, true when the box text equals the text seen on the previous tick. When
		/// one is false, FilterMTALog recomputes that field's match for every entry in its range.
		/// </summary>
		private bool subjectFilterMatch = true;

		private bool senderFilterMatch = true;

		private bool msgIdFilterMatch = true;

		private bool recipientFilterMatch = true;

		/// <summary>
		/// Text of each filter box as of the last FiltersState call, compared with the box on every
		/// tick to detect an edit.
		/// </summary>
		private string subjectFilter = string.Empty;

		private string msgIdFilter = string.Empty;

		private string senderFilter = string.Empty;

		private string recipientFilter = string.Empty;

		//Declare the variables
		private Telerik.Charting.Styles.Unit m_LastLegendWidth;
		/// <summary>
		/// Series taken from the designer-built charts: index 0 of the bar chart, and 0, 1 and 2
		/// (inbound, outbound, spam) of the line chart.
		/// </summary>
		private Telerik.Charting.ChartSeries emailSeries;
		private Telerik.Charting.ChartSeries inboundSeries;
		private Telerik.Charting.ChartSeries outboundSeries;
		private Telerik.Charting.ChartSeries spamSeries;
		/// <summary>
		/// Item collections filled one item at a time on the UI thread by GenerateBarGraphItem and
		/// GenerateLineGraphItem, then attached to a series. The line collection is replaced before
		/// each of the three series.
		/// </summary>
		private Telerik.Charting.ChartSeriesItemsCollection barGraphSeries;
		private Telerik.Charting.ChartSeriesItemsCollection lineGraphSeries;
		/// <summary>
		/// Threads started by the timer methods and the combo handler. MasterTimer joins each
		/// non-null one before its next tick; FormClosing aborts them if the master thread does not
		/// stop in time.
		/// </summary>
		private Thread p2eLogThread;
		private Thread mtaLogThread;
		private Thread statisticsThread;
		private Thread licenseStatusThread;
		/// <summary>
		/// Latest services-status array from the connection, read by index 0 to 5 in
		/// UpdateServicesStatusUI, so it must hold at least six entries.
		/// </summary>
		private IServiceStatus[] servicesStatus;
		/// <summary>
		/// Set first thing in FormClosing. It is volatile because worker threads read it in
		/// InvokeForUI to stop marshalling calls to a closing form.
		/// </summary>
		private volatile bool formClosing;
		/// <summary>
		/// Created unsignalled, so MasterTimer's wait times out on every tick; FormClosing sets it
		/// to end the loop.
		/// </summary>
		private ManualResetEvent stopEvent;
		/// <summary>
		/// The MasterTimer thread: created in the constructor, started at the end of MainForm_Load.
		/// </summary>
		private Thread master;


		/// <summary>
		/// Raw batch returned by the connection for the current MTA poll; it is a field, so
		/// concurrent runs share it.
		/// </summary>
		ArrayList mtaTempLogEntries;
		/// <summary>
		/// Complete MTA entries held for the current log file. Full fetches and file changes
		/// replace it; incremental polls append, and its old count is where the next poll starts
		/// filtering.
		/// </summary>
		List<MTALogEntry> mtaLogEntries;

		/// <summary>
		/// Rows built by GenerateListViewItemArray for the current range, read by UpdateMTALogUI
		/// under mtaLogLock.
		/// </summary>
		List<ListViewItem> listViewItemArray;

		/// <summary>
		/// True from a filter keystroke until filtersTimer elapses; MasterTimer skips all work on
		/// ticks while it is true.
		/// </summary>
		private bool filtersTextChanging;

		/// <summary>
		/// One-shot 1500 ms timer restarted on every filter keystroke; its Elapsed handler runs on
		/// a pool thread and clears filtersTextChanging.
		/// </summary>
		private System.Timers.Timer filtersTimer;

		//Used to sort columns of listview
		private CompareListViewItems comparer;

		/// <summary>
		/// Delegate types that let worker threads pass typed methods and arguments to InvokeForUI,
		/// which needs a Delegate for Control.Invoke.
		/// </summary>
		private delegate void ListViewOrderDelegate(int column, SortType sortType);

		private delegate void GenericUIDelegate();

		private delegate void ShowUpdatingIconDelegate(bool On);
		
		private delegate void EnableDisableUI();

		private delegate void UpdateEmailCountsDelegate(int IncomingEmails, int SpamEmails, int OutgoingEmails);

		private delegate void GenericUIDelegateObject(object sender);
		
		private delegate void LineChartSeriesItemDelegate(Telerik.Charting.ChartSeriesItem chartSeriesItem);

		private delegate void BarChartSeriesItemDelegate(Telerik.Charting.ChartSeriesItem chartSeriesItem, Color chartSeriesItemColor);

		private delegate void BarGraphYAxisDelegate(int step, int maxval, int labels, int labelstep);

		private delegate void ChartAxisItemDelegate(Telerik.Charting.ChartAxisItem chartAxisItem);

		private delegate void LineGraphYAxisItemDelegate(int labels, int labelstep, int step);

		private delegate void LineChartSeriesDelegate(Telerik.Charting.ChartSeries lineGraph, Telerik.Charting.ChartSeriesItemsCollection lineGraphSeries);

		private delegate void GenericUIDelegateInt(int value);

		private delegate void LicenseStatusDelegate(ToolStripItemDisplayStyle toolStripItemDisplayStyle, Image toolStripItemImage, string toolStripItemText);

		private delegate void GenericUIDelegateString(string entry);

		private delegate void GenericUIDelegateBool(bool flag);

		#region Constructors

		//Constructor
		public MainForm()
		{		
			// The order of setup matters: the language is read and the UI culture set before
			// InitializeComponent, because ApplyResources there picks localized strings by the
			// current UI culture; the registry root must be read before Load uses it.
			Trace.WriteLine("Starting DashBoard", CATEGORY);

			ReadLanguageSetting();

			//set the culture
			SetCulture();

			// Required for Windows Form Designer support
			InitializeComponent();

			// The designer gives both pages a transparent BackColor; turning off the visual-style
			// background lets that colour be used.
			tabPageStatus.UseVisualStyleBackColor = false;
			tabPageStatistics.UseVisualStyleBackColor = false;

			// The same comparer stays installed for the form's life; SortColumn only changes its
			// column, type and order before calling Sort.
			comparer = new CompareListViewItems();
			lstMTA.ListViewItemSorter = comparer;

			// formLoading is still true, so the SelectedIndexChanged this raises does not start a
			// statistics thread.
			cmbCountersFilter.SelectedIndex = 0;	//Set this to index 0 = 'Last 24 Hours'

			//need to get the registry key
			String _myPath = Path.GetDirectoryName( Assembly.GetExecutingAssembly ().Location );

			// The call's result is read back from _keyStr, a 1024-character buffer of spaces; the
			// padding is trimmed and then the single character at the first NUL, if any, is
			// removed.
			String _keyStr = new string( ' ', 1024 );
			StatisticsServerObject.GetPrivateProfileString( "registrykey", "usekey", "", _keyStr, 1024, _myPath + Path.DirectorySeparatorChar + "registrykey.ini" );
			_keyStr = _keyStr.Trim();

			//for some reason there's a null char that doesn't show ...
			int _endIndex = _keyStr.IndexOf( (char)0 );
			if ( -1 != _endIndex )
			{
				_keyStr = _keyStr.Remove( _endIndex, 1 );
			}
			registryroot = _keyStr;
			dashboardregistryroot = _keyStr;
			dashboardregistryroot += @"\DASHBOARD";

			//Needed for the client to be able to listen for call backs
			RemotingConfiguration.Configure( AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false );
	
			stopEvent = new ManualResetEvent( false );

			// Created but not started: MainForm_Load starts it after the settings are restored and
			// the first connection attempt has been made.
			master = new Thread( new ThreadStart( MasterTimer ) );
		}

		#endregion

		#region Events

		private void MainForm_Load(object sender, EventArgs e)
		{
			// Defaults used when GetRegistrySettings finds no key; it overwrites both through ref.
			int _TabIndex = 0;
			bool _AutoScroll = false;
			GetRegistrySettings(ref _TabIndex, ref _AutoScroll);
			GetRegistryVersionInfo();

			// The saved tab index also picks the toolbar button, since the first three toolbar
			// items are the tab buttons in tab order. Setting SelectedIndex can raise
			// TabMainSelectedIndexChanged, which checks the matching button through UIPageChange.
			tabMain.SelectedIndex = _TabIndex;
			ToolStripButton selectedButton = (ToolStripButton)toolStrip.Items[_TabIndex];
			selectedButton.Checked = true;

			autoScrollToolStripMenuItem.Checked = _AutoScroll;

			// These run while formLoading is true, so the CheckStateChanged events raised by
			// restoring menu checks return early instead of reloading the log. Menu checks come
			// first, then the column headers are rebuilt from the same flags.
			Update_mtaselectedcoloumns_ui_from_setting();
			Update_mtaemailfilter_ui_from_setting();

			Update_mta_column_headers_from_setting();

			groupFilters.Visible = false;
	
			// Startup is true, so a socket error here shows no message box; the master thread
			// keeps retrying while connected is false.
			Connect("localhost",true);

			m_ProductPath = ConfigurationManager.AppSettings["ProductPath"];

			// Cleared before the master thread starts, so from here on menu and combo changes take
			// effect.
			formLoading  = false;

			master.Start(); 

			// One-shot debounce timer for the filter boxes; see FiltersTextChanged.
			filtersTimer = new System.Timers.Timer(1500);
			filtersTimer.AutoReset = false;
			filtersTimer.Elapsed += new ElapsedEventHandler(FiltersTimerElapsed);
		}

		private void ReadLanguageSetting()
		{	
			// The key is looked up under Wow6432Node first, then under the native path. If neither
			// exists, or the key has no language value, m_language is empty and SetCulture leaves
			// the culture unchanged.
			using(RegistryKey _hklm = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\LANDETRO\ME15\config"))
			{
				if(_hklm == null)
				{
					using(RegistryKey _syshklm = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LANDETRO\ME15\config"))
					{
						if(_syshklm == null)
						{ 
							Trace.WriteLine("failed to read language setting", CATEGORY );
						}
						else
						{
							m_language = (string)_syshklm.GetValue("language", string.Empty);
						}
					}

				}
				else
				{
					m_language = (string)_hklm.GetValue("language", string.Empty);
				}	
			}
			
		}

		private void SetCulture()
		{
			 // Only the UI culture changes, which selects localized resources; number and date
			 // formatting keep the thread's culture. Any other value, including an empty one,
			 // leaves the UI culture as it was. Example: "German" and "GERMAN" both lower to
			 // "german" and select de-DE.
			 if (m_language.ToLower() == "german")
			 { 
				 Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
				 return;
			 }
			 else if (m_language.ToLower() == "spanish")
			 {
				 Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-ES");
				 return;
			 }
			 else if (m_language.ToLower() == "italian")
			 {
			     Thread.CurrentThread.CurrentUICulture = new CultureInfo("it-IT");
					return;
			 }
			 else if (m_language.ToLower() == "russian")
			 {
				 Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru-RU");
				 return;
			 }
		}

		/// <summary>
		/// Settings live under HKEY_LOCAL_MACHINE in dashboardregistryroot. A missing key is
		/// created, which needs write access there, and the defaults apply.
		/// </summary>
		private void GetRegistrySettings(ref int TabIndex, ref bool AutoScroll)
		{

			RegistryKey hklm = Registry.LocalMachine;
			RegistryKey hksm = hklm.OpenSubKey(dashboardregistryroot);

			//if key not there then create 
			if (hksm == null)
			{
				//create key
				hksm = hklm.CreateSubKey(dashboardregistryroot, RegistryKeyPermissionCheck.ReadWriteSubTree);
				TabIndex = 0;
				AutoScroll = false;
			}
			else
			{
				// GetValue returns null for a missing value and the cast then throws, so values
				// are read in a fixed order and later ones are skipped. Example: with
				// MTAEMAILFILTER missing, the tab, auto-scroll and column flags are read, then the
				// catch resets the tab to 0 and auto-scroll to false while the column flags keep
				// what was read.
				try
				{
					TabIndex = (int)hksm.GetValue("TABINDEX");
					int _autoscroll = (int)hksm.GetValue("AUTOSCROLL");
					if (_autoscroll == 0) AutoScroll = false;
					else AutoScroll = true;

					mtaselectedcoloumns = (MTASelectedColoumns)hksm.GetValue("MTASELECTEDCOLOUMNS") ;

					mtaemailfilter = (LogEntryMessageType)hksm.GetValue("MTAEMAILFILTER");
				}
				catch (Exception)
				{
					AutoScroll = false;
					TabIndex = 0;
				}

				////MTA RESIZE WIDTH OF COLUMNS
				try
				{
					string[] Array;
					// Widths are stored as a multi-string of at least eight numbers in the order
					// SetRegistrySettings writes them. Shorter arrays are ignored; a non-numeric
					// entry throws, keeps the widths already set and is traced.
					Array = (string[])hksm.GetValue("MTACOLOUMNSWIDTH");

					if ((Array != null) && (Array.Length >= 8))
					{
						clmReceivedTime.Width = Convert.ToInt32(Array[0]);
						clmProcessedTime.Width = Convert.ToInt32(Array[1]);
						clmEngineType.Width = Convert.ToInt32(Array[2]);
						clmMessageID.Width = Convert.ToInt32(Array[3]);
						clmSender.Width = Convert.ToInt32(Array[4]);
						clmRecipients.Width = Convert.ToInt32(Array[5]);
						clmSubject.Width = Convert.ToInt32(Array[6]);
						clmDescription.Width = Convert.ToInt32(Array[7]);
					}
				}
				catch (Exception se)
				{
					Trace.WriteLine("error: retrieving MTACOLOUMNSWIDTH: " + se.Message, CATEGORY);
				}
			}
			// Closes the key opened or created in either branch.
			hksm.Close();
		}

		/// <summary>
		/// Reads major and minor from a subkey of registryroot, and build and revision from
		/// registryroot itself. A minor of 0 is left out: major 4 with minor 0 gives "4", with
		/// minor 2 gives "4.2". The keys and values must exist, with MajorVer, MinorVer and Build
		/// stored as DWORDs; a missing one throws out of MainForm_Load.
		/// </summary>
		private void GetRegistryVersionInfo()
		{
			RegistryKey hklm = Registry.LocalMachine;
			RegistryKey hksm = hklm.OpenSubKey(registryroot + @"\StandardSchema\ME\ProductName");

			int _major = (int)hksm.GetValue("MajorVer");
			int _minor = (int)hksm.GetValue("MinorVer");
			if (_minor == 0)
			{
				this.version = _major.ToString();
			}
			else
			{
				this.version = _major.ToString() + "." + _minor.ToString();
			}

			hksm = hklm.OpenSubKey(registryroot);
			int _buildnum = (int)hksm.GetValue("Build");
			this.buildnumber = _buildnum.ToString();
			this.revision = hksm.GetValue("Revision").ToString();
		}

		/// <summary>
		/// Opens the settings key for writing, creating it if needed, and saves the tab index,
		/// auto-scroll as 1 or 0, the column and mail-type flags as ints, and eight column widths
		/// as a multi-string in the fixed order GetRegistrySettings reads. Widths are saved for all
		/// eight headers, including ones not shown.
		/// </summary>
		private void SetRegistrySettings(int TabIndex, bool AutoScroll)
		{

			RegistryKey hklm = Registry.LocalMachine;
			RegistryKey hksm = hklm.OpenSubKey(dashboardregistryroot, true);
			// save the data somewhere

			//if key not there then create 
			if (hksm == null)
			{
				//create key
				hksm = hklm.CreateSubKey(dashboardregistryroot, RegistryKeyPermissionCheck.ReadWriteSubTree);
			}

			hksm.SetValue("TABINDEX", TabIndex);

			if (AutoScroll == true) hksm.SetValue("AUTOSCROLL", 1);
			else hksm.SetValue("AUTOSCROLL", 0);

			int _selectedcoloumns = (int)mtaselectedcoloumns;
			hksm.SetValue("MTASELECTEDCOLOUMNS", _selectedcoloumns);

			_selectedcoloumns = (int)mtaemailfilter;
			hksm.SetValue("MTAEMAILFILTER", _selectedcoloumns);

			//WIDTH OF MTA LOG COLUMNS
			string[] cw_Array = new string[8];
			cw_Array[0] = clmReceivedTime.Width.ToString();
			cw_Array[1] = clmProcessedTime.Width.ToString();
			cw_Array[2] = clmEngineType.Width.ToString();
			cw_Array[3] = clmMessageID.Width.ToString();
			cw_Array[4] = clmSender.Width.ToString();
			cw_Array[5] = clmRecipients.Width.ToString();
			cw_Array[6] = clmSubject.Width.ToString();
			cw_Array[7] = clmDescription.Width.ToString(); 
			hksm.SetValue("MTACOLOUMNSWIDTH", cw_Array, RegistryValueKind.MultiString);
			hksm.Close();
		}

		/// <summary>
		/// Closes any earlier connection, then builds and initialises a new one; connected becomes
		/// true only if Init returns. A SocketException shows a message box unless Startup is true;
		/// any other exception is only traced. When MasterTimer retries with Startup false, the box
		/// is shown on the master thread, which waits there until it is dismissed.
		/// </summary>
		private void Connect(string machine, bool Startup)
		{
			// ensure we close if already open
			if (m_PluginConnection != null)
			{
				m_PluginConnection.Close();
			}

			// connect
			try
			{
				m_PluginConnection = new DashboardPluginConnection();
				m_PluginConnection.Init();
				connected = true;
			}
			catch (System.Net.Sockets.SocketException exception)
			{
				connected = false;
				if (!Startup)
				{
					MessageBox.Show(exception.Message, "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);	
				}		
			}
			catch (Exception exception)
			{
				connected = false;
				Trace.WriteLine("error: Connect: Error whilst trying to connect to server: " + exception.Message + exception.StackTrace, CATEGORY);
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread on each 3-second tick, even while the UI is disabled,
		/// because this is where a disabled form turns itself back on.
		/// </summary>
		private void UpdateServicesStatus(object stateInfo)
		{
			try
			{
				servicesStatus = m_PluginConnection.getGFIservicesStatus();

				// Index 1 is the service whose running state decides whether the UI is usable. If
				// it runs while the UI is off, the UI is re-enabled and the next incremental MTA
				// poll is told to drop its batch.
				if (servicesStatus[1].GetServicecontrollerstatus() == ServiceControllerStatus.Running)
				{
					if (!uiEnabled)
					{
						EnableUI();
						managedAttendantRestarted = true;
					}
				}						
			}
			catch (SocketException soe)
			{
				// Connection failures disable the UI and fall through; once Disable_ui has run,
				// uiEnabled is false, so the icons below are not refreshed.
				DisableUI();
			}
			catch (RemotingException re)
			{
				DisableUI();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: UpdateServicesStatus: updating service status: "  + ex.ToString(), CATEGORY);
				// The array may not have been fetched at all, so there is nothing to show.
				return;
			}

			// Invoke is synchronous, so the servicesStatus read on the UI thread is the array
			// fetched above. A failed fetch has returned before this point.
			if (uiEnabled)
			{
				GenericUIDelegate uiDelegate =  new GenericUIDelegate(UpdateServicesStatusUI);
				InvokeForUI( uiDelegate );
			}
			Trace.WriteLine("UpdateServicesStatus: Finished performing services status updates."  , CATEGORY);	 
		}


		/// <summary>
		/// Maps entries 0 to 5 to six status icons in fixed order. Any state other than Running,
		/// such as StartPending or Paused, shows the stopped image.
		/// </summary>
		private void UpdateServicesStatusUI()
		{
			if (servicesStatus[0].GetServicecontrollerstatus() == ServiceControllerStatus.Running)
			{
				this.pictureBoxListServer.Image = Resources.Started;
			}
			else
			{
				this.pictureBoxListServer.Image = Resources.Stopped;
			}

			// Managed Attendant service
			if (servicesStatus[1].GetServicecontrollerstatus() == ServiceControllerStatus.Running)
			{
				this.pictureBoxManagedAttentdantService.Image = Resources.Started;
			}
			else
			{
				this.pictureBoxManagedAttentdantService.Image = Resources.Stopped;
			}

			// legacy attendant service
			if (servicesStatus[2].GetServicecontrollerstatus() == ServiceControllerStatus.Running)
			{
				this.pictureBoxLegacyAttendant.Image = Resources.Started;
			}
			else
			{
				this.pictureBoxLegacyAttendant.Image = Resources.Stopped;
			}

			// engine agent service
			if (servicesStatus[3].GetServicecontrollerstatus() == ServiceControllerStatus.Running)
			{
				this.pictureBoxEnterproseAgent.Image = Resources.Started;
			}
			else
			{
				this.pictureBoxEnterproseAgent.Image = Resources.Stopped;
			}

			// p2e service
			if (servicesStatus[4].GetServicecontrollerstatus() == ServiceControllerStatus.Running)
			{
				this.pictureBoxP2E.Image = Resources.Started;
			}
			else
			{
				this.pictureBoxP2E.Image = Resources.Stopped;
			}

			// iisadmin service
			if (servicesStatus[5].GetServicecontrollerstatus() == ServiceControllerStatus.Running)
			{
				this.pictureBoxIISAdmin.Image = Resources.Started;							
			}
			else
			{
				this.pictureBoxIISAdmin.Image = Resources.Stopped;
			}
		}

		#region UpdateMTALog

		/* When true get all the items from the MTA log file instead of just the oldest ones */
		private void UpdateMTALog(object threadParam)
		{
			// False for timer polls, true for the full reloads queued by the column and
			// mail-filter menus.
			bool _checkall = Convert.ToBoolean(threadParam);
			// Index in mtaLogEntries from which this run filters entries, builds rows and appends
			// them to the list view; 0 means the view is rebuilt.
			int _listViewStart = 0;

			if (m_PluginConnection != null)
			{
				// The menus' full reloads run one at a time. Polls never take this lock, so a
				// reload that hangs while the host stops holds up no poll, and only pool threads
				// take it, so the UI thread they invoke is never waiting for it.
				if (_checkall) Monitor.Enter(mtaLogReloadLock);
				try
				{
					mtaTempLogEntries = new ArrayList();

					// A full fetch replaces the entry list, so the view is rebuilt from row 0, and
					// emptied of the rows an earlier reload may have added since a menu cleared it.
					if ((_checkall) || (firstMTAPoll))
					{
						InvokeForUI(new GenericUIDelegate(UpdateMTALogClearUI));
						mtaLogEntries = new List<MTALogEntry>();
						//get all items for MTA log
						mtaTempLogEntries = m_PluginConnection.UpdateMTAAllItems();
 
						firstMTAPoll = false;
						_listViewStart = 0;
						managedAttendantRestarted = false;
					}
					else
					{
					    bool _fileChanged = false;
						//get latest items in mta log
					    mtaTempLogEntries = m_PluginConnection.UpdateMTA(out _fileChanged);

					    // The connection reports that the log file changed, so the held entries no
					    // longer match it: the view and the list start again from row 0.
					    if (_fileChanged)
					    {
                            GenericUIDelegate uiDelegate = UpdateMTALogClearUI;
                            InvokeForUI(uiDelegate);
                            mtaLogEntries = new List<MTALogEntry>();
                            _listViewStart = 0;
					    }
					    else
					    {
                            // Only entries added by this poll are processed. Example: with 120
                            // entries held and 5 complete entries fetched, entries 120 to 124 are
                            // filtered and turned into at most 5 new rows.
                            _listViewStart = mtaLogEntries.Count;
					    }
					}

					//check here to ensure ME 15 managed service has been restarted
					if (managedAttendantRestarted)
					{
						managedAttendantRestarted = false;
						mtaTempLogEntries.Clear();
					}

					// Becomes true once at least one complete entry was added; FilterMTALog then
					// recomputes all four match flags for the range instead of only the changed
					// ones.
					bool isAllUpdated = false;
					//for each entry, add only ones which are complete
					for (int i = 0; i < mtaTempLogEntries.Count; i++)
					{
						MTALogEntry _logEntry = (MTALogEntry)mtaTempLogEntries[i];
						// Incomplete entries are skipped in this run and only traced; this method
						// keeps no copy of them.
						if (_logEntry.isComplete)
						{
							mtaLogEntries.Add(_logEntry);
							isAllUpdated = true;
						}
						else
						{
							Trace.WriteLine("warning: UpdateMTALog: item not complete", CATEGORY);
						}
					}

					//Set listview start pointer back to start
					if (!allFiltersMatch)
					{
						_listViewStart = 0;
					}

					//FILTER LIST HERE
					FilterMTALog(_listViewStart,isAllUpdated);

                    // Building rows and appending them happen under one lock, because
                    // listViewItemArray is a shared field that another run would otherwise replace
                    // between the two steps.
                    lock (mtaLogLock)
                    {
                        GenerateListViewItemArray(_listViewStart);

                        //ensure listview gets updated from the start if _viweStart is 0                       
                        GenericUIDelegateInt uiDelegateInt = new GenericUIDelegateInt(UpdateMTALogUI);
                        InvokeForUI(uiDelegateInt, new object[] { _listViewStart });
                    }

					// firstP2EPoll keeps the view scrolling to the bottom until the first P2E
					// poll succeeds.
					if ((autoScrollToolStripMenuItem.Checked) || (firstP2EPoll))
					{
						GenericUIDelegate uiDelegate =  new GenericUIDelegate(UpdateMTALogUIIndex);   
						InvokeForUI( uiDelegate);   
					}
					Trace.WriteLine("UpdateMTALog: Finished performing MTA Log entries.", CATEGORY);
				}
				catch (SocketException soe)
				{
					// Connection failures disable the UI until a later status poll re-enables it;
					// other errors are traced and the next tick tries again.
					DisableUI();
				}
				catch (RemotingException re)
				{
					DisableUI();
				}
				catch (Exception ex)
				{
					Trace.WriteLine("error: UpdateMTALog: " + ex.ToString(), CATEGORY);
				}
				finally
				{
					if (_checkall) Monitor.Exit(mtaLogReloadLock);
				}

			}
		}

		private void UpdateMTALogClearUI()
		{
            lstMTA.Items.Clear();
		}

		/// <summary>
		/// Runs on the UI thread. The first batch shown on the Status tab gets a progress bar sized
		/// to the row count and stepped once per row, plus the default sort when the batch starts
		/// at row 0; mtaLogProgressBar is then cleared so later batches are simply appended.
		/// </summary>
		private void UpdateMTALogUI(int pointer)
		{
			if ((tabMain.SelectedIndex == 0) && (mtaLogProgressBar))
			{
				toolStripProgressBar.Enabled = true;
				toolStripProgressBar.Maximum = listViewItemArray.Count;
				toolStripProgressBar.Visible = true;

				lstMTA.BeginUpdate();
				for (int i = 0; i < listViewItemArray.Count; i++)
				{
					lstMTA.Items.Add(listViewItemArray[i]);
					toolStripProgressBar.PerformStep();
				}
				
				// A start of 0 means the view was rebuilt, so the sort is reset to the first
				// column ascending.
				if (pointer == 0) SortDefaultColumn();
				lstMTA.EndUpdate();

				toolStripProgressBar.Enabled = false;
				toolStripProgressBar.Visible = false;
				mtaLogProgressBar = false;
			}
			else
			{
				for (int i = 0; i < listViewItemArray.Count; i++)
				{
					lstMTA.Items.Add(listViewItemArray[i]);
				}
			}
		}

		/// <summary>
		/// Scrolls the last row into view when auto-scroll is on or no P2E poll has succeeded yet;
		/// an empty list is left alone.
		/// </summary>
		private void UpdateMTALogUIIndex()
		{
			lstMTA.EndUpdate();
			if (lstMTA.Items.Count > 0) lstMTA.Items[lstMTA.Items.Count - 1].EnsureVisible();
		}

		/* Filter all items from pointer to end of List */
		private void FilterMTALog(int pointer, bool updated)
		{
			// For each entry from pointer on, sets four match flags by a case-insensitive
			// substring search of the box text in the matching field; an empty box matches
			// everything. A field is recomputed only if its box changed this tick or new entries
			// arrived. Example: subject "Weekly Report" with box text "report" gives IndexOf 7, so
			// SearchableSubject is true.
			for (int i = pointer; i < mtaLogEntries.Count; i++)
			{
				MTALogEntry _mtaLogEntry = mtaLogEntries[i];

				// When no box changed and nothing new arrived, the flags computed earlier are
				// kept.
				if ((!allFiltersMatch) || (updated))
				{
					//SUBJECT FILTER
					//*******************
					if ((!subjectFilterMatch) || (updated))
					{
						if (txtBoxSubject.Text.Length > 0)
						{
							int startindex = _mtaLogEntry.Subject.IndexOf(txtBoxSubject.Text, StringComparison.CurrentCultureIgnoreCase);
							if (startindex > -1) _mtaLogEntry.SearchableSubject = true;
							else _mtaLogEntry.SearchableSubject = false;
						}
						else
						{
							_mtaLogEntry.SearchableSubject = true;
						}
					}


					//SENDER FILTER
					//*******************
					if ((!senderFilterMatch) || (updated))
					{
						if (txtBoxSender.Text.Length > 0)
						{
							int startindex = _mtaLogEntry.Sender.IndexOf(txtBoxSender.Text, StringComparison.CurrentCultureIgnoreCase);
							if (startindex > -1) _mtaLogEntry.SearchableSender = true;
							else _mtaLogEntry.SearchableSender = false;
						}
						else
						{
							_mtaLogEntry.SearchableSender = true;
						}
					}


					//MSGID FILTER
					//*******************
					if ((!msgIdFilterMatch) || (updated))
					{
						if (txtBoxMessageId.Text.Length > 0)
						{
							int startindex = _mtaLogEntry.MessageID.IndexOf(txtBoxMessageId.Text, StringComparison.CurrentCultureIgnoreCase);
							if (startindex > -1) _mtaLogEntry.SearchableMessageId = true;
							else _mtaLogEntry.SearchableMessageId = false;
						}
						else
						{
							_mtaLogEntry.SearchableMessageId = true;
						}
					}

					//RECIPIENT FILTER
					//*******************
					if ((!recipientFilterMatch) || (updated))
					{
						if (txtBoxRecipient.Text.Length > 0)
						{
							int startindex = _mtaLogEntry.Recipient.IndexOf(txtBoxRecipient.Text, StringComparison.CurrentCultureIgnoreCase);
							if (startindex > -1) _mtaLogEntry.SearchableRecipient = true;
							else _mtaLogEntry.SearchableRecipient = false;
						}
						else
						{
							_mtaLogEntry.SearchableRecipient = true;
						}
					}
				}
			} //end for
		}

		/// <summary>
		/// Builds rows for entries from pointer on that pass three tests: the mail type's menu item
		/// is checked, the direction's menu item is checked, and all four match flags are true. The
		/// menu items are read directly, so a change shows on the next build. On an exception the
		/// rows built so far are kept and the error is traced.
		/// </summary>
		private void GenerateListViewItemArray(int pointer)
		{
			try
			{
				//EMAIL FILTER CHANGES
				bool showdelivered = MenuItemDeliveredEmail.CheckState == CheckState.Checked;
				bool showblocked = MenuItemBlockedEmail.CheckState == CheckState.Checked;
				bool showwhitelisted = MenuItemWhitelistedEmail.CheckState == CheckState.Checked;
				bool showfailed = MenuItemFailedEmail.CheckState == CheckState.Checked;
				bool showinbound = MenuItemInboundEmail.CheckState == CheckState.Checked;
				bool showoutbound = MenuItemOutboundEmail.CheckState == CheckState.Checked;

				listViewItemArray = new List<ListViewItem>();

				for (int i = pointer; i < mtaLogEntries.Count; i++)
				{
					//Get list view item
					MTALogEntry _mtaLogEntry = mtaLogEntries[i];

					//Show all filters here
					if ((_mtaLogEntry.MessageType == LogEntryMessageType.Delivered && showdelivered == true) ||
							(_mtaLogEntry.MessageType == LogEntryMessageType.Blocked && showblocked == true) ||
							(_mtaLogEntry.MessageType == LogEntryMessageType.Whitelisted && showwhitelisted == true) ||
							(_mtaLogEntry.MessageType == LogEntryMessageType.Failed && showfailed == true))
					{
						if ((_mtaLogEntry.MessageDirection == LogEntryMessageDirection.Inbound && showinbound == true) ||
								(_mtaLogEntry.MessageDirection == LogEntryMessageDirection.Outbound && showoutbound == true))
						{
							if ((_mtaLogEntry.SearchableSubject == true) &&
									(_mtaLogEntry.SearchableMessageId == true) &&
									(_mtaLogEntry.SearchableSender == true) &&
									(_mtaLogEntry.SearchableRecipient == true))
							{
								listViewItemArray.Add( GenerateListViewItem(_mtaLogEntry) );
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("warning: GenerateListViewItemArray:  problem when generating ListView item: " + ex.Message + ex.StackTrace, CATEGORY);
			}
		}

		/// <summary>
		/// Builds one row with a cell per header in the list's current column order, picking each
		/// value by the header's Tag, so cell indexes line up with the column indexes the sorter
		/// uses. With no columns the empty item is returned.
		/// </summary>
		private ListViewItem GenerateListViewItem(MTALogEntry LogEntry)
		{
			ListViewItem _mtalogitem = new ListViewItem();
			bool first = true;
			foreach (ColumnHeader ch in lstMTA.Columns)
			{
				string tag = (string)ch.Tag;
				string value = "";
				switch (tag)
				{
					case "ProcessedTime":
						value = LogEntry.ProcessedTime.ToString();
						break;
					case "Sender":
						value = LogEntry.Sender;
						break;
					case "Recipients":
						value = LogEntry.Recipient;
						break;
					case "Subject":
						value = LogEntry.Subject;
						break;
					case "Description":
						value = LogEntry.Description;
						break;
					case "ReceivedTime":
						value = LogEntry.ReceivedTime.ToString();
						break;
					case "MessageID":
						value = LogEntry.MessageID;
						break;
					case "EngineType":
						// Engine IDs other than these two leave the cell empty.
						if (LogEntry.EngineID == LogEntryEngineID.SmtpData) value = Resources.SMTP_Data;
						else if (LogEntry.EngineID == LogEntryEngineID.FullEmail) value = Resources.Full_Email;	
						break;
				}

				//Add the first item
				if (first)
				{
					// The first column's value becomes the item text and carries the icon; image
					// indexes 0 to 3 are the info, action, whitelist and error icons of
					// imageListMTALogging. Other types get no icon set here.
					_mtalogitem = new ListViewItem(value);
					
					// mta icon logging
					if (LogEntry.MessageType == LogEntryMessageType.Delivered)
                    {
                        _mtalogitem.ImageIndex = 0;
                    }
                    else if (LogEntry.MessageType == LogEntryMessageType.Blocked)
                    {
                        _mtalogitem.ImageIndex = 1;
                    }
                    else if (LogEntry.MessageType == LogEntryMessageType.Whitelisted)
                    {
                        _mtalogitem.ImageIndex = 2;
                    }
                    else if (LogEntry.MessageType == LogEntryMessageType.Failed)
                    {
                        _mtalogitem.ImageIndex = 3;
                    }
					first = false;
				}																	
				else _mtalogitem.SubItems.Add(value);
			}
            return _mtalogitem;
		}
		#endregion

		private void UpdateP2ELog()
		{
			// Runs on its own thread on each 3-second tick. Connection failures disable the UI; if
			// the reply is null, GetP2ELog fails with a NullReferenceException that is only
			// traced.
			try
			{
				GetP2ELog();
				// firstP2EPoll is cleared only after a successful read, so a failed first read keeps the
				// scroll-to-end behaviour for both logs.
				firstP2EPoll = false;

			}
			catch (SocketException soe)
			{
				DisableUI();
			}
			catch (RemotingException re)
			{
				DisableUI();
			}
			catch (NullReferenceException nre)
			{
				Trace.WriteLine("error: UpdateP2ELog: "  + nre.Message, CATEGORY);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: UpdateP2ELog: "  + ex.ToString(), CATEGORY);
			}

			Trace.WriteLine("UpdateP2ELog: Finished performing P2E Log entries.", CATEGORY);			
		}

		/// <summary>
		/// Splits the reply on CRLF and adds each non-empty line to the list box with one UI call
		/// per line; text after the last CRLF is added too. Example: "a\r\n\r\nb" adds "a", skips
		/// the empty line and adds "b" as the tail.
		/// </summary>
		private void GetP2ELog()
		{
			string logentries = m_PluginConnection.UpdateP2E(firstP2ERequest);
			firstP2ERequest = false;

			string logentry = "";
			bool changed = false;

			int i = logentries.IndexOf("\r\n");
			while (i != -1)
			{
				logentry = logentries.Substring(0,i);
				logentries = logentries.Remove(0, i + 2);
				i = logentries.IndexOf("\r\n");
				if (logentry.Length > 0) 
				{
					changed = true; // any data logged in this time period lets load the UI			
					GenericUIDelegateString uiDelegateString = new GenericUIDelegateString(UpdateP2ELogUI);
					InvokeForUI(uiDelegateString, new object[] { logentry });
				}
			}
			if ((i == -1) && (logentries.Length > 0)) 
            {
				changed = true; // any data logged in this time period lets load the UI			
				GenericUIDelegateString uiDelegateString = new GenericUIDelegateString(UpdateP2ELogUI);	
				InvokeForUI(uiDelegateString, new object[] { logentries });
            }

			// Scrolling happens only when at least one line was added.
			if (changed)
			{
				if (autoScrollToolStripMenuItem.Checked || firstP2EPoll)
				{
					GenericUIDelegate uiDelegate =  new GenericUIDelegate(UpdateP2ELogUIIndex);
					InvokeForUI( uiDelegate );  
				}
			}			
		}

		/// <summary>
		/// Also steps the status-bar progress bar once per line.
		/// </summary>
		private void UpdateP2ELogUI(string entry)
		{
			lstP2ELogging.Items.Add(entry);
			toolStripProgressBar.PerformStep();
		}

		private void UpdateP2ELogUIIndex()
		{
			// Selecting the last line scrolls the list box to it.
			if (lstP2ELogging.Items.Count > 0) lstP2ELogging.SelectedIndex = lstP2ELogging.Items.Count - 1;
		}
		
		private void UpdateP2ELogClearUI()
		{
			lstP2ELogging.Items.Clear();
		}

		/// <summary>
		/// Runs the polling loop on its own thread until stopEvent is set. The first tick runs both
		/// the statistics and the 3-second polls; every wait is 500 ms, so 6 ticks are about 3
		/// seconds and 600 about 300 seconds, plus the time spent joining.
		/// </summary>
		private void MasterTimer()
		{
			int count = 0;
			int waitduration = 500;
			bool first = true;
			try
			{
				//run update loop while waiting for exit event from main app
				while ( stopEvent.WaitOne( waitduration, false ) == false)
				{
					if (connected)
					{
						// While the user is typing in a filter box the whole tick is skipped, so
						// no polls run until 1.5 s after the last keystroke.
						if (!filtersTextChanging)
						{
							Trace.WriteLine("MasterTimer: executed.", "DashBoard");
							count++;
							// After 600 ticks count goes back to 0, and 0 % 6 is 0, so the
							// 3-second polls also run on that tick.
							if ((first) || (count == 600))
							{
								Timer300secEventElapsed();
								count = 0;
							}

							// Compares the filter boxes with their last text; a change clears the
							// list view and makes the 3-second polls run on this tick whatever the
							// count.
							FiltersState();

							//run every 3 seconds so that filter speed is fast
							if ((first) || (count % 6 == 0) || (!allFiltersMatch))
							{
								Timer3secEventElapsed();
							}

							// Waits for each thread started so far before the next tick, so polls
							// do not pile up. Work queued to the thread pool, such as the services
							// status, is not waited for.
							if (p2eLogThread != null)
								p2eLogThread.Join();
							if (mtaLogThread != null)
								mtaLogThread.Join();
							if (statisticsThread != null)
								statisticsThread.Join();
							if (licenseStatusThread != null)
								licenseStatusThread.Join();
							if (first)
							{
								waitduration = 500;
								first = false;
							}
						}
					}
					else
					{
						// Not connected: try again on every tick, with message boxes allowed for
						// socket errors.
						if ((m_PluginConnection == null) || (!connected))
						{
							Trace.WriteLine("error: MasterTimer: PluginConnection is null or Connected is " + connected, CATEGORY);
							Trace.WriteLine("error: MasterTimer: Trying to connect again...", CATEGORY);
							Connect("localhost",false);
						}
					}
					
				}
			}
			catch (Exception ex)
			{
				// Any exception that reaches here ends the loop for good, so polling stops for the
				// rest of the form's life.
				Trace.WriteLine("error: General Execption in Master Timer: " + ex.ToString(), CATEGORY);
			}
			Trace.WriteLine("MasterTimer: stopped.", CATEGORY);
		}

		private void Timer3secEventElapsed()
		{
			// The services status is queued on every call so a disabled UI can recover; the MTA,
			// P2E and license polls each get a new thread only while the UI is enabled, and the
			// fields then point at the newest threads.
			ThreadPool.QueueUserWorkItem(UpdateServicesStatus);
			if (uiEnabled)
			{
				mtaLogThread = new Thread(new ParameterizedThreadStart(UpdateMTALog));
				mtaLogThread.Start(false);

				p2eLogThread = new Thread(new ThreadStart(UpdateP2ELog));
				p2eLogThread.Start();
	
				licenseStatusThread = new Thread(new ThreadStart(UpdateLicenseStatus));
				licenseStatusThread.Start();
			}
		}

		private void Timer300secEventElapsed()
		{
			// Starts the statistics thread only while the UI is enabled; a disabled form skips
			// that 300-second slot.
			if (uiEnabled)
			{
				statisticsThread = new Thread(new ThreadStart(UpdateStatistics));
				statisticsThread.Start();
			}
		}

		private void Update_mtaselectedcoloumns_setting_from_ui()
		{
			// Rebuilds the column flags from the eight menu checks, starting from none.
			mtaselectedcoloumns = 0;
			if (MenuItemReceivedTime.CheckState == CheckState.Checked)
				mtaselectedcoloumns = mtaselectedcoloumns | MTASelectedColoumns.ReceivedTime;
			if (MenuItemProcessedTime.CheckState == CheckState.Checked)
				mtaselectedcoloumns = mtaselectedcoloumns | MTASelectedColoumns.ProcessedTime;
			if (MenuItemEngineID.CheckState == CheckState.Checked)
				mtaselectedcoloumns = mtaselectedcoloumns | MTASelectedColoumns.EngineID;
			if (MenuItemMSGID.CheckState == CheckState.Checked)
				mtaselectedcoloumns = mtaselectedcoloumns | MTASelectedColoumns.MessageID;
			if (MenuItemSender.CheckState == CheckState.Checked)
				mtaselectedcoloumns = mtaselectedcoloumns | MTASelectedColoumns.Sender;
			if (MenuItemRecipients.CheckState == CheckState.Checked)
				mtaselectedcoloumns = mtaselectedcoloumns | MTASelectedColoumns.Recipients;
			if (MenuItemSubject.CheckState == CheckState.Checked)
				mtaselectedcoloumns = mtaselectedcoloumns | MTASelectedColoumns.Subject;
			if (MenuItemDescription.CheckState == CheckState.Checked)
				mtaselectedcoloumns = mtaselectedcoloumns | MTASelectedColoumns.Description;
		}

		private void Update_mtaselectedcoloumns_ui_from_setting()
		{
			// Mirrors the flags onto the menu checks; used at load, while formLoading keeps the
			// resulting CheckStateChanged events from reloading the log.
			if ((mtaselectedcoloumns & MTASelectedColoumns.ReceivedTime) == MTASelectedColoumns.ReceivedTime)
				MenuItemReceivedTime.CheckState = CheckState.Checked;
			else
				MenuItemReceivedTime.CheckState = CheckState.Unchecked;

			if ((mtaselectedcoloumns & MTASelectedColoumns.ProcessedTime) == MTASelectedColoumns.ProcessedTime)
				MenuItemProcessedTime.CheckState = CheckState.Checked;
			else
				MenuItemProcessedTime.CheckState = CheckState.Unchecked;

			if ((mtaselectedcoloumns & MTASelectedColoumns.EngineID) == MTASelectedColoumns.EngineID)
				MenuItemEngineID.CheckState = CheckState.Checked;
			else
				MenuItemEngineID.CheckState = CheckState.Unchecked;

			if ((mtaselectedcoloumns & MTASelectedColoumns.MessageID) == MTASelectedColoumns.MessageID)
				MenuItemMSGID.CheckState = CheckState.Checked;
			else
				MenuItemMSGID.CheckState = CheckState.Unchecked;

			if ((mtaselectedcoloumns & MTASelectedColoumns.Sender) == MTASelectedColoumns.Sender)
				MenuItemSender.CheckState = CheckState.Checked;
			else
				MenuItemSender.CheckState = CheckState.Unchecked;

			if ((mtaselectedcoloumns & MTASelectedColoumns.Recipients) == MTASelectedColoumns.Recipients)
				MenuItemRecipients.CheckState = CheckState.Checked;
			else
				MenuItemRecipients.CheckState = CheckState.Unchecked;

			if ((mtaselectedcoloumns & MTASelectedColoumns.Subject) == MTASelectedColoumns.Subject)
				MenuItemSubject.CheckState = CheckState.Checked;
			else
				MenuItemSubject.CheckState = CheckState.Unchecked;

			if ((mtaselectedcoloumns & MTASelectedColoumns.Description) == MTASelectedColoumns.Description)
				MenuItemDescription.CheckState = CheckState.Checked;
			else
				MenuItemDescription.CheckState = CheckState.Unchecked;
		}

		private void Update_mtaemailfilter_setting_from_ui()
		{
			// Rebuilds the saved type flags from the four type menu checks, starting from None.
			mtaemailfilter = LogEntryMessageType.None;
			if (MenuItemDeliveredEmail.CheckState == CheckState.Checked)
				mtaemailfilter = mtaemailfilter | LogEntryMessageType.Delivered;
			if (MenuItemBlockedEmail.CheckState == CheckState.Checked)
				mtaemailfilter = mtaemailfilter | LogEntryMessageType.Blocked;
			if (MenuItemWhitelistedEmail.CheckState == CheckState.Checked)
				mtaemailfilter = mtaemailfilter | LogEntryMessageType.Whitelisted;
			if (MenuItemFailedEmail.CheckState == CheckState.Checked)
				mtaemailfilter = mtaemailfilter | LogEntryMessageType.Failed;
			if (MenuItemInboundEmail.CheckState == CheckState.Checked)
				mtaemaildirection = mtaemaildirection | LogEntryMessageDirection.Inbound;
			if (MenuItemOutboundEmail.CheckState == CheckState.Checked)
				mtaemaildirection = mtaemaildirection | LogEntryMessageDirection.Outbound;
		}

		private void Update_mtaemailfilter_ui_from_setting()
		{
			// Mirrors the saved type flags and the direction flags onto the six menu checks.
			if ((mtaemailfilter & LogEntryMessageType.Delivered) == LogEntryMessageType.Delivered)
				MenuItemDeliveredEmail.CheckState = CheckState.Checked;
			else
				MenuItemDeliveredEmail.CheckState = CheckState.Unchecked;
			if ((mtaemailfilter & LogEntryMessageType.Blocked) == LogEntryMessageType.Blocked)
				MenuItemBlockedEmail.CheckState = CheckState.Checked;
			else
				MenuItemBlockedEmail.CheckState = CheckState.Unchecked;
			if ((mtaemailfilter & LogEntryMessageType.Whitelisted) == LogEntryMessageType.Whitelisted)
				MenuItemWhitelistedEmail.CheckState = CheckState.Checked;
			else
				MenuItemWhitelistedEmail.CheckState = CheckState.Unchecked;
			if ((mtaemailfilter & LogEntryMessageType.Failed) == LogEntryMessageType.Failed)
				MenuItemFailedEmail.CheckState = CheckState.Checked;
			else
				MenuItemFailedEmail.CheckState = CheckState.Unchecked;
			
			if ((mtaemaildirection & LogEntryMessageDirection.Inbound) == LogEntryMessageDirection.Inbound)
				MenuItemInboundEmail.CheckState = CheckState.Checked;
			else
				MenuItemInboundEmail.CheckState = CheckState.Unchecked;
			if ((mtaemaildirection & LogEntryMessageDirection.Outbound) == LogEntryMessageDirection.Outbound)
				MenuItemOutboundEmail.CheckState = CheckState.Checked;
			else
				MenuItemOutboundEmail.CheckState = CheckState.Unchecked;
		}

		private void Update_mta_column_headers_from_setting()
		{
			// Clears and re-adds the designer's header objects for the selected flags in a fixed
			// order: received time, processed time, engine, message ID, sender, recipients,
			// subject, description. The header objects keep their widths while hidden, and this
			// order, not the designer's, decides cell order in GenerateListViewItem.
			lstMTA.Columns.Clear();
			if ((mtaselectedcoloumns & MTASelectedColoumns.ReceivedTime) == MTASelectedColoumns.ReceivedTime)
				lstMTA.Columns.Add(clmReceivedTime);
			if ((mtaselectedcoloumns & MTASelectedColoumns.ProcessedTime) == MTASelectedColoumns.ProcessedTime)
				lstMTA.Columns.Add(clmProcessedTime);
			if ((mtaselectedcoloumns & MTASelectedColoumns.EngineID) == MTASelectedColoumns.EngineID)
				lstMTA.Columns.Add(clmEngineType);
			if ((mtaselectedcoloumns & MTASelectedColoumns.MessageID) == MTASelectedColoumns.MessageID)
				lstMTA.Columns.Add(clmMessageID);
			if ((mtaselectedcoloumns & MTASelectedColoumns.Sender) == MTASelectedColoumns.Sender)
				lstMTA.Columns.Add(clmSender);
			if ((mtaselectedcoloumns & MTASelectedColoumns.Recipients) == MTASelectedColoumns.Recipients)
				lstMTA.Columns.Add(clmRecipients);
			if ((mtaselectedcoloumns & MTASelectedColoumns.Subject) == MTASelectedColoumns.Subject)
				lstMTA.Columns.Add(clmSubject);
			if ((mtaselectedcoloumns & MTASelectedColoumns.Description) == MTASelectedColoumns.Description)
				lstMTA.Columns.Add(clmDescription);
		}



		private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Shows the About box modally with the version and build read at load.
			About _about = new About(version, buildnumber);
			_about.ShowDialog();
		}


		/* 'Safe' invoking for the calling object on which MainForm is indirectly derived*/
		private void InvokeForUI( Delegate method, params object[] objects )
		{
			// Control.Invoke blocks the worker until the delegate has run on the UI thread, and
			// runs it directly when already there. Once formClosing is set nothing is marshalled,
			// so workers do not wait on a UI thread that is itself waiting in FormClosing for the
			// master thread. A disposed form is only traced; other exceptions, including ones
			// thrown by the delegate, reach the caller.
			if( !formClosing )
			{
				try
				{
					Invoke( method, objects );
				}
				catch( ObjectDisposedException ode) 
				{
					//do nothing
					Trace.WriteLine("warning: InvokeForUI: MainForm was disposed: " + ode.Message, CATEGORY);
				}
			}  
		}

		/* Force the UI enabled */
		private void EnableUI()
		{
			GenericUIDelegate uiDelegate = new GenericUIDelegate(Enable_ui);
			this.InvokeForUI( uiDelegate );
		}

		/* Force the UI disabled */
		private void DisableUI()
		{
			GenericUIDelegate uiDelegate = new GenericUIDelegate(Disable_ui);
			this.InvokeForUI( uiDelegate );
		}

		/* Force the UI to disable */
		private void Disable_ui()
		{
			// Does nothing when already disabled. Items[1] of the menu strip is the Options menu;
			// the tabs and the toolbar are disabled too, and the status label shows the error icon
			// with the not-running message until Enable_ui hides it.
			if (uiEnabled)
			{
				this.menuStrip1.Items[1].Enabled = false;
				this.tabMain.Enabled = false;
				this.toolStrip.Enabled = false;

				toolStripStatusLabel1.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
				toolStripStatusLabel1.Image = this.imageListStatusBar.Images[1];
				toolStripStatusLabel1.Text = Dashboard.Properties.Resources.MANATTENDANTNOTRUNNING;

				//this checks for bug in the latest state attendant...
				pictureBoxManagedAttentdantService.Image = Resources.Stopped;

				uiEnabled = false;
				Trace.WriteLine("error: Disable_ui: UI forced disabled.", CATEGORY);
			}
		}

		/* Force the UI to enable */
		private void Enable_ui()
		{
			// Hides the status label but leaves its text; the next license poll sets it again.
			if (!uiEnabled)
			{
				this.menuStrip1.Items[1].Enabled = true;
				this.tabMain.Enabled = true;
				this.toolStrip.Enabled = true;

				toolStripStatusLabel1.DisplayStyle = ToolStripItemDisplayStyle.None;

				uiEnabled = true;
				Trace.WriteLine("Enable_ui: UI forced enabled.", CATEGORY);
			}
		}

		/* Sort a column in the listview */
		private void SortColumn(object sender, ColumnClickEventArgs e)
		{
			// Time columns sort by time, all others alphabetically, chosen by the header Tag.
			// Clicking the sorted column again flips the order; any other column starts ascending.
			// Example: Subject clicked twice sorts ascending, then descending; clicking Sender
			// next sorts Sender ascending.
			try
			{
				if ((lstMTA.Columns[e.Column].Tag.ToString().CompareTo("ProcessedTime") == 0) ||
						(lstMTA.Columns[e.Column].Tag.ToString().CompareTo("ReceivedTime") == 0))
				{
					comparer.SortType = SortType.Temporal;
				}
				else
				{
					comparer.SortType = SortType.Alphabetic;
				} 

				//check for same sort
				if (e.Column == comparer.column)
				{
					//reverse sort
					if (comparer.SortOrder == SortOrder.Ascending)
					{
						comparer.SortOrder = SortOrder.Descending;
						lstMTA.Sorting = SortOrder.Descending;
					}
					else
					{
						comparer.SortOrder = SortOrder.Ascending;
						lstMTA.Sorting = SortOrder.Ascending;
					}
				}
				else //standard sort
				{
					comparer.column = e.Column;
					lstMTA.Sorting = SortOrder.Ascending;
					comparer.SortOrder = SortOrder.Ascending;
				}

				ListViewSortIcon.SetSortIcons(this.lstMTA, ref previouslySortedColumn, e.Column);

				//finally sort
				lstMTA.Sort();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SortColumn: failed sorting column: " + e.Column + " with message " +ex.Message, CATEGORY);
			}
		}

		/* Sorts the default column */
		private void SortDefaultColumn()
		{
			// Setting column to -1 first makes column 0 count as a new column in SortColumn, so
			// the result is column 0 ascending whatever was sorted before.
			ColumnClickEventArgs e = new ColumnClickEventArgs(0);
			comparer.column = -1;
			SortColumn(lstMTA, e);
		}


		/////*************** FILTER EVENTS*******************//////

		private void FiltersState()
		{
			// Runs on the master thread every tick. Example: the subject box changes from "inv" to
			// "invoice": subjectFilter takes the new text, subjectFilterMatch and allFiltersMatch
			// become false, the list view is cleared and the next UpdateMTALog refilters from
			// entry 0; on the following tick the text matches again and all flags are true.
			allFiltersMatch = true;

			//SUBJECT FILTER
			//*******************
			if (txtBoxSubject.Text.CompareTo(subjectFilter) != 0)
			{
				//subject filter change
				Trace.WriteLine("FiltersState: txtBoxSubject no match.", CATEGORY);
				subjectFilter = txtBoxSubject.Text;
				subjectFilterMatch = false;
			}
			else
			{
				subjectFilterMatch = true;
			}

			//MSGID FILTER
			//*******************
			if (txtBoxMessageId.Text.CompareTo(msgIdFilter) != 0)
			{
				//message id filter change
				Trace.WriteLine("FiltersState: txtBoxMessageId no match.", CATEGORY);
				msgIdFilter = txtBoxMessageId.Text;
				msgIdFilterMatch = false;
			}
			else
			{
				msgIdFilterMatch = true;
			}

			//SENDER FILTER
			//*******************
			if (txtBoxSender.Text.CompareTo(senderFilter) != 0)
			{
				//sender filter change
				Trace.WriteLine("FiltersState: txtBoxSender no match.", CATEGORY);
				senderFilter = txtBoxSender.Text;
				senderFilterMatch = false;
			}
			else
			{
				senderFilterMatch = true;
			}

			//RECIPIENT FILTER
			//*******************
			if (txtBoxRecipient.Text.CompareTo(recipientFilter) != 0)
			{
				//recipient filter change
				Trace.WriteLine("FiltersState: txtBoxRecipient no match.", CATEGORY);
				recipientFilter = txtBoxRecipient.Text;
				recipientFilterMatch = false;
			}
			else
			{
				recipientFilterMatch = true;
			}

			//IF WE HAVE ONE SEARCH FOR ALL
			//if any are false, clear list as search will be reperformed
			allFiltersMatch = subjectFilterMatch && senderFilterMatch && msgIdFilterMatch && recipientFilterMatch;
			if (!allFiltersMatch)
			{
				GenericUIDelegate genDelegate = new GenericUIDelegate(UpdateMTALogClearUI);
				InvokeForUI(genDelegate);
			}
		}

		private void CmbCountersFilterUIEnable(bool enable)
		{
			if (enable) 
			{
				cmbCountersFilter.Enabled = true;
			}
			else 
			{
				cmbCountersFilter.Enabled = false;
			}
		}

		#endregion

		#region FormUIEvents

		private void FiltersTextChanged(object sender, EventArgs e)
		{
			// Debounce: each keystroke stops and restarts the 1.5 s one-shot timer. Example: five
			// keys 300 ms apart keep the flag set until 1.5 s after the fifth key, and
			// FiltersState then sees one combined change.
			filtersTimer.Stop();
			filtersTextChanging = true;

			Trace.WriteLine("FiltersTextChanged: filtersTextChanging: " + filtersTextChanging, CATEGORY);
			filtersTimer.Start();
		}

		private void FiltersTimerElapsed(object sender, ElapsedEventArgs e)
		{
			filtersTextChanging = false;

			Trace.WriteLine("FiltersTimerElapsed: filtersTextChanging: " + filtersTextChanging, CATEGORY);
		}

		private void ExitToolStripMenuItem_Click(object sender, System.EventArgs e)
		{	   
			// Closes the connection before exiting; Application.Exit still raises the form's
			// closing events, which stop the master thread and save the settings.
			m_PluginConnection.Close();
			Application.Exit();
		}

		private void ToolStripMenuItemOpen_Click(object sender, System.EventArgs e)
		{
			// Copies the selected rows as text: cells joined by single spaces, each row ended by
			// CRLF. Example: a row with cells "x" and "y" gives "x y\r\n". Nothing is copied when
			// no row is selected.
			string _clipboardData = "";

			foreach (ListViewItem _mtaLogEntry in lstMTA.SelectedItems)
			{
				for (int i = 0; i < _mtaLogEntry.SubItems.Count; i++)
				{
					_clipboardData += _mtaLogEntry.SubItems[i].Text;
					if (i != (_mtaLogEntry.SubItems.Count - 1)) _clipboardData += ' ';
				}
				_clipboardData += "\r\n";
			}

			if (_clipboardData.Length > 0)
			{
				Clipboard.SetText(_clipboardData);
			}
		}

		private void ShowUpdatingIcon(bool On)
		{
			if (On == true)
			{
				this.Cursor = Cursors.WaitCursor;
			}
			else
			{
				this.Cursor = Cursors.Default;
			}
		}

		private void MainForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			// formClosing is set before anything waits, so workers stop marshalling to this
			// thread. If the master thread reports Running, it gets up to 6 seconds after
			// stopEvent is set; if it has not ended by then, it and any worker in the Running
			// state are aborted and their fields cleared.
			formClosing = true;
			try
			{
				if (stopEvent != null)
				{
					stopEvent.Set();
					if (master != null)
					{
						if (master.ThreadState == System.Threading.ThreadState.Running)
						{
							if (!master.Join(6000))
							{
								master.Abort();
								master = null;
								if (p2eLogThread != null)
								{
									if (p2eLogThread.ThreadState == System.Threading.ThreadState.Running)
									{
										p2eLogThread.Abort();
										p2eLogThread = null;
									}
								}
								if (mtaLogThread != null)
								{
									if (mtaLogThread.ThreadState == System.Threading.ThreadState.Running)
									{
										mtaLogThread.Abort();
										mtaLogThread = null;
									}
								}
								if (statisticsThread != null)
								{
									if (statisticsThread.ThreadState == System.Threading.ThreadState.Running)
									{
										statisticsThread.Abort();
										statisticsThread = null;
									}
								}
								if (licenseStatusThread != null)
								{
									if (licenseStatusThread.ThreadState == System.Threading.ThreadState.Running)
									{
										licenseStatusThread.Abort();
										licenseStatusThread = null;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: MainForm_FormClosing exception: " + ex.ToString(), CATEGORY);
			}
		}

		private void MainForm_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
		{
			// Save the keys for later when the form is reopened.
			SetRegistrySettings(tabMain.SelectedIndex, autoScrollToolStripMenuItem.Checked);
		}

		private void MenuItemSelectColumns_StateChanged(object sender, EventArgs e)
		{
			// Ignored during load. Unchecking the item of the last visible column, or an
			// indeterminate state, re-checks the item and stops; setting Checked raises this
			// handler again with the item checked, which then reloads with the same columns.
			if(formLoading)
				return;
			ToolStripMenuItem _source = (ToolStripMenuItem)sender;
			if ((lstMTA.Columns.Count == 1 && _source.CheckState == CheckState.Unchecked) ||
					(_source.CheckState == CheckState.Indeterminate))
			{
				_source.Checked = true;
				// stop the user from unchecking all menu items
				return;
			}
			// Called on the UI thread, so Invoke runs UpdateMenuItemSelectColumns at once.
			GenericUIDelegate uiDelegate =  new GenericUIDelegate(UpdateMenuItemSelectColumns);
			InvokeForUI( uiDelegate );
		}

		private void UpdateMenuItemSelectColumns()
		{
			// The order matters: rows are cleared, the flags are read from the menu, the headers
			// are rebuilt, the default sort is set, and then the log is reloaded in full on a pool
			// thread, which waits for an earlier reload and invokes the UI as the polls do: the UI
			// thread never waits on mtaLogLock, which a poll holds while it invokes the UI.
			lstMTA.Items.Clear();
			Update_mtaselectedcoloumns_setting_from_ui();
			Update_mta_column_headers_from_setting();
			SortDefaultColumn();
			ThreadPool.QueueUserWorkItem(UpdateMTALog, true);
		}

		private void MenuItemLogFilter_StateChanged(object sender, EventArgs e)
		{
			if(formLoading)
				return;
			ToolStripMenuItem _source = (ToolStripMenuItem)sender;

			// Keeps at least one direction shown. Example: Inbound checked, Outbound unchecked,
			// user unchecks Inbound: Outbound is re-checked, its own change event reloads the log,
			// and the view shows outbound mail only. The four mail types have no such guard, so
			// all can be unchecked and the list stays empty.
			if ((_source.Name.CompareTo("MenuItemInboundEmail") == 0) &
					( _source.CheckState == CheckState.Unchecked ) &
					( MenuItemOutboundEmail.CheckState == CheckState.Unchecked ))
			{
				MenuItemOutboundEmail.CheckState = CheckState.Checked;
				return;
			}
			else if ((_source.Name.CompareTo("MenuItemOutboundEmail") == 0) &
					( _source.CheckState == CheckState.Unchecked ) &
					( MenuItemInboundEmail.CheckState == CheckState.Unchecked ))
			{
				MenuItemInboundEmail.CheckState = CheckState.Checked;
				return;
			}

			GenericUIDelegate uiDelegate =  new GenericUIDelegate(UpdateMenuItemLogFilter);
			InvokeForUI( uiDelegate );
		}

		private void UpdateMenuItemLogFilter()
		{
			// Clears the rows at once, stores the type flags and queues a full reload on a pool
			// thread, which rebuilds the rows from the new menu checks.
			lstMTA.Items.Clear();
			Update_mtaemailfilter_setting_from_ui();
			ThreadPool.QueueUserWorkItem(UpdateMTALog, true);
		}

		private void CmbCountersFilter_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Ignored during load. Stores the new period and starts a statistics thread at once
			// instead of waiting for the 300-second slot; graphsLock keeps it from overlapping a
			// timer run.
			if(formLoading)
				return;
			Trace.WriteLine("CountersFilter: Trigger filter change.", CATEGORY);
			cmbCountersFilterIndex = cmbCountersFilter.SelectedIndex;

			statisticsThread = new Thread(new ThreadStart(UpdateStatistics));
			statisticsThread.Start();
		}


		private void FiltersUIEnable(bool enable)
		{
			if (enable)
			{
				txtBoxMessageId.Enabled = true;
				txtBoxRecipient.Enabled = true;
				txtBoxSender.Enabled = true;
				txtBoxSubject.Enabled = true;
			}
			else
			{
				txtBoxMessageId.Enabled = false;
				txtBoxRecipient.Enabled = false;
				txtBoxSender.Enabled = false;
				txtBoxSubject.Enabled = false;
			}
		}

		private void ToolStripBtnClick(object sender, EventArgs e)
		{		
			// Toolbar clicks and tab changes both end in UIPageChange; on the UI thread Invoke
			// runs it at once.
			GenericUIDelegateObject genericUIDelegateObject = new GenericUIDelegateObject(UIPageChange);
			this.InvokeForUI(genericUIDelegateObject, new object[]{sender});			
		}
		
		private void TabMainSelectedIndexChanged(object sender, EventArgs e)
		{
			ToolStripBtnClick(tabMain, e);			
		}

		
		private void UIPageChange(object sender)
		{
			// Finds the target page from a toolbar button's AccessibleName or from the tab
			// control's index, then selects the tab and checks only its button. Selecting a tab
			// from a button can raise SelectedIndexChanged, which comes back here with the tab
			// control and sets the same state. The Feedback button changes no page; it opens a
			// feedback address carrying the revision and build through the shell.
			string tabname = string.Empty;
			int pageindex = -1;

			if (sender.GetType() == typeof(ToolStripButton))
			{
				ToolStripButton item = sender as ToolStripButton;
				if (item != null)
				{
					tabname = item.AccessibleName.ToString();
				}
			}			
			else if (sender.GetType() == typeof(TabControl))
			{
				TabControl item = sender as TabControl;
				if (item != null)
				{
					pageindex = item.SelectedIndex;
				}
			} 

			//set relative properties such as button, tag and tab
			if (tabname.CompareTo("Status") == 0 || pageindex == 0)
			{
				tabMain.SelectedIndex = 0;
				this.tsBtnStatus.Checked = true;
				this.tsBtnStatistics.Checked = false;
				this.tsBtnP2E.Checked = false;
				
			}
			else if (tabname.CompareTo("Statistics") == 0 || pageindex == 1)
			{
				tabMain.SelectedIndex = 1;
				this.tsBtnStatus.Checked = false;
				this.tsBtnStatistics.Checked = true;
				this.tsBtnP2E.Checked = false;
			}
			else if (tabname.CompareTo("POP2Exchange") == 0 || pageindex == 2)
			{
				tabMain.SelectedIndex = 2;
				this.tsBtnStatus.Checked = false;
				this.tsBtnStatistics.Checked = false;
				this.tsBtnP2E.Checked = true;
			} 
			else if (tabname.CompareTo("Feedback") == 0)
			{
				string url = "http://www.feedback.example/app/productfeedback/?pid=ME15&vid="+ this.revision  + "&build="+this.buildnumber;
				ProcessStartInfo info = new ProcessStartInfo();
				info.Verb = "open";
				info.FileName = url;
				info.UseShellExecute=true;
				Process.Start(info);
			}
		
		}

		private void FiltersLabel_Click(object sender, EventArgs e)
		{
			// Shows or hides the filter boxes. Showing moves the list to y 190 and shrinks it by
			// the group's height; hiding first empties all four boxes, which starts the debounced
			// refilter, then moves the list up and grows it by the same height. The arrow icons
			// are image-list indexes 5 and 4.
			if (!filtersEnabled)
			{
				Point newListViewLocation = new Point(8,190);
				lstMTA.Location = newListViewLocation;
				Size size = lstMTA.Size;
				Size newListViewSize = new Size(size.Width, lstMTA.Size.Height - groupFilters.Size.Height);
				lstMTA.Size = newListViewSize;

				label10.Text = Resources.HideFilters;
				pictureBoxArrow.Image = imageListMTALogging.Images[5];
				groupFilters.Visible = true;

				filtersEnabled = true;
			}
			else
			{
				//Clears the filter form
				txtBoxMessageId.Text = string.Empty;
				txtBoxRecipient.Text = string.Empty;
				txtBoxSender.Text = string.Empty;
				txtBoxSubject.Text = string.Empty;

				Point newListViewLocation = new Point(8,190-groupFilters.Size.Height);
				lstMTA.Location = newListViewLocation;
				Size size = lstMTA.Size;
				Size newListViewSize = new Size(size.Width, lstMTA.Size.Height + groupFilters.Size.Height);
				lstMTA.Size = newListViewSize;

				label10.Text = Resources.ShowFilters;
				pictureBoxArrow.Image = imageListMTALogging.Images[4];
				groupFilters.Visible = false;

				filtersEnabled = false;
			}
		}

		private void LaunchProgram(string strProgram)
		{
			try
			{
				// ProductPath comes from the app config. If it is missing, Combine throws, and
				// the error is traced below.
				string _strProductPath = Path.Combine(m_ProductPath, strProgram);
			
				ProcessStartInfo _processInfo = new ProcessStartInfo();
				_processInfo.Verb = "open";
				_processInfo.FileName = _strProductPath;
				_processInfo.WorkingDirectory= m_ProductPath;
				_processInfo.UseShellExecute=true;
				Process.Start (_processInfo);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: LaunchProgram exception: " + ex.ToString(), CATEGORY);					
			}
		}

		private void landeTroMailEssentialsConfigurationToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Each of these menu items opens a path relative to ProductPath through LaunchProgram.
			LaunchProgram("mescfg.msc");
		}

		private void landeTroMailEssentialsReportsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			LaunchProgram("Reporter\\MEReports.exe");
		}

		private void landeTroMailEssentialsTroubleshooterToolStripMenuItem_Click(object sender, EventArgs e)
		{
			LaunchProgram("trouble.exe");
		}

		private void landeTroMailEssentialsGettingStartedGuideToolStripMenuItem_Click(object sender, EventArgs e)
		{
			LaunchProgram("depguide.chm");
		}

		private void landeTroMailEssentialsPostInstallGuideToolStripMenuItem_Click(object sender, EventArgs e)
		{
			LaunchProgram("Help\\meqsg.html");
		}

		private void landeTroMailEssentialsManualToolStripMenuItem_Click(object sender, EventArgs e)
		{
			LaunchProgram("manual.chm");
		}

		#endregion

		#region Graphs & Counts
		private void UpdateStatistics()
		{
			// Disables the period combo, then under graphsLock opens the database, updates the
			// counts, the line chart and the bar chart, and closes it; the combo is re-enabled in
			// finally. The three update methods catch their own errors, so closeDB is reached
			// unless openDB itself fails. The combo index is passed on as a FilterDurationType
			// value.
			try
			{
				GenericUIDelegateBool uiDelegateBool = new GenericUIDelegateBool(CmbCountersFilterUIEnable);
				InvokeForUI(uiDelegateBool, new object[] { false });

				//need to control access to this section to prevent side effects between threads
				lock(graphsLock)
				{
					m_PluginConnection.openDB();
					UpdateCounts(cmbCountersFilterIndex);

					GenerateLineGraphs(cmbCountersFilterIndex);
					GenerateBarGraph(cmbCountersFilterIndex);
					m_PluginConnection.closeDB();
				}
			}
			catch (SocketException soe)
			{
				DisableUI();
			}
			catch (RemotingException re)
			{
				DisableUI();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: UpdateStatistics: " + ex.ToString(), CATEGORY);
			}
			finally
			{
				try
				{
					GenericUIDelegateBool uiDelegateBool = new GenericUIDelegateBool(CmbCountersFilterUIEnable);
					InvokeForUI(uiDelegateBool, new object[] { true });
					Trace.WriteLine("UpdateStatistics: Finished statistics updates.", CATEGORY);	
				}
				catch (Exception ex)
				{
					Trace.WriteLine("error: UpdateStatistics: Error whilst re-enabling the Filters combobox:" + ex.ToString() , CATEGORY);
				}
			}
		}
		#region UpdateCounts
		
		private void UpdateCounts(object Stateinfo)
		{
			try
			{	
				// The combo index arrives boxed as object and is cast to FilterDurationType; the
				// three counts are then shown through one UI call.
				FilterDurationType filter = (FilterDurationType)Stateinfo;

				// 0=inbound 1=spam 2=outbound
				int[] _data = m_PluginConnection.getEmailsCounts(filter);				

				UpdateEmailCountsDelegate uiDelegate = new UpdateEmailCountsDelegate(UpdateCountsLabels);
				InvokeForUI(uiDelegate, new object[] { _data[0], _data[1], _data[2] }); 
			}
			catch (System.Net.Sockets.SocketException se)
			{
				Trace.WriteLine("error: updateCounts() : " + se.ToString());
				DisableUI();
			}
			catch (RemotingException re)
			{
				Trace.WriteLine("error: updateCounts() : " + re.Message);
				DisableUI();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: updateCounts() : " + ex.ToString());
			}
		}

		private void UpdateCountsLabels(int IncomingEmails, int SpamEmails, int OutgoingEmails)
		{
			// Runs on the UI thread. On the Statistics tab it also shows the progress bar with a
			// maximum of 100 for the chart steps that follow; RefreshLineChart hides it again.
			lblIncoming.Text = Resources.Incoming_email + ": " + IncomingEmails;
			lblSpam.Text = Resources.SPAM_email + ": " + SpamEmails;
			lblOutbound.Text = Resources.Outgoing_email + ": " + OutgoingEmails;

			if(tabMain.SelectedIndex == 1)
			{
				toolStripProgressBar.Enabled = true;
				toolStripProgressBar.Maximum = 100;
				toolStripProgressBar.Visible = true;
			}
		}

		#endregion


		#region GenerateBarGraph
		private void BarChart_Resize(object sender, EventArgs e)
		{
			// Acts only when the legend width changed since the last call. A legend under 150 px
			// gets a right plot margin of 160 px, otherwise 260 px. Example: a legend width of 140
			// gives a margin of 160.
			if (BarChart.Legend.Appearance.Dimensions.Width != m_LastLegendWidth)
			{
				if	(BarChart.Legend.Appearance.Dimensions.Width.Value < Telerik.Charting.Styles.Unit.Pixel(150).Value)
					BarChart.PlotArea.Appearance.Dimensions.Margins.Right = Telerik.Charting.Styles.Unit.Pixel(150+10);
				else
					BarChart.PlotArea.Appearance.Dimensions.Margins.Right = Telerik.Charting.Styles.Unit.Pixel(250+10);

				m_LastLegendWidth = BarChart.Legend.Appearance.Dimensions.Width;
				BarChart.Refresh();
			}
		}

		/* Generates data for the bar graph */
		private void GenerateBarGraph(object stateInfo)
		{
			// Fetches one count per module, skips the ninth, and adds the rest as bars at
			// consecutive X positions with colours that match the designer's legend markers.
			// Example: with 12 counts, the bars get X 0 to 10 and the tenth count lands at X 8 in
			// blue. The UI steps run in order: clear, items, attach series, blank X labels,
			// refresh.
			try
			{
			//set common properties
				m_LastLegendWidth = BarChart.Legend.Appearance.Dimensions.Width;

				FilterDurationType filter = (FilterDurationType)stateInfo;
				

				//SET CHART PROPERTIES
				emailSeries = BarChart.Series[0];

				GenericUIDelegate uiDelegate = new GenericUIDelegate(GenerateBarGraphInit);
				InvokeForUI(uiDelegate);

				//GET DATA FILTERED BY GRAPH COUNTERS FILTER
				int[] _barGraphData = m_PluginConnection.getModuleCounts(filter);

				barGraphSeries = new Telerik.Charting.ChartSeriesItemsCollection();

				int _barcount = 0;
				//GENERATE BAR GRAPH
				for (int i = 0; i < _barGraphData.Length; i++)
				{
					if ((i+1) != 9)
					{						
						Telerik.Charting.ChartSeriesItem _datapoint = new Telerik.Charting.ChartSeriesItem();
						Color _datapointcolor = Color.Black;
						_datapoint.YValue = _barGraphData[i];
						_datapoint.XValue = _barcount;
						// Zero bars get no value label, so only counts above zero are printed on
						// the logarithmic axis.
						if (_barGraphData[i] > 0) 
						{
							_datapoint.Label.TextBlock.Text = _barGraphData[i].ToString();
						}
						// Positions past the twelfth keep the default black.
						switch (i + 1)
						{
							case 1 :
								_datapointcolor = Color.Orange;
								break;
							case 2 :
								_datapointcolor = Color.Gold;
								break;
							case 3 :
								_datapointcolor = Color.Black;
								break;
							case 4 :
								_datapointcolor = Color.Sienna;
								break;
							case 5 :
								_datapointcolor = Color.Red;
								break;
							case 6 :
								_datapointcolor = Color.Tan;
								break;
							case 7 :
								_datapointcolor = Color.DeepSkyBlue;
								break;
							case 8 :
								_datapointcolor = Color.Purple;
								break;
							//skip 9 as this is Total
							case 10 :
								_datapointcolor = Color.Blue;
								break;
							case 11 :
								_datapointcolor = Color.Green;
								break;
							case 12 :
								_datapointcolor = Color.Gray;
								break;
						}

						//put in delegate function
						BarChartSeriesItemDelegate barChartDelegate = new BarChartSeriesItemDelegate(GenerateBarGraphItem);
						InvokeForUI(barChartDelegate, new object[] { _datapoint, _datapointcolor });
						_barcount++;
					}
				}

					//Add Series using a delgate to find the label caption
					GenericUIDelegate uiDelegateSeries = new GenericUIDelegate(GenerateBarGraphSeries);
					InvokeForUI(uiDelegateSeries); 
					
					//SET X AXIS FOR NEW DATA
					GenericUIDelegate uiDelegateXAxis = new GenericUIDelegate(GenerateBarGraphXAxis);
					InvokeForUI(uiDelegateXAxis); 

					GenericUIDelegate uiDelegateRefresh = new GenericUIDelegate(RefreshBarChart);
					InvokeForUI(uiDelegateRefresh); 
			}
			catch (System.Net.Sockets.SocketException se)
			{
				DisableUI();
			}
			catch (RemotingException re)
			{
				DisableUI();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: GenerateBarGraph() : " + ex.ToString(), CATEGORY);
			}
		}

		/* GUI safe calling */
		private void GenerateBarGraphInit()
		{ 
			// Clears the old bars before new ones are added; the new items are collected
			// separately and attached by GenerateBarGraphSeries.
			this.BarChart.PlotArea.XAxis.AutoScale = false;
			this.BarChart.PlotArea.YAxis.IsLogarithmic = true;
			this.emailSeries.Items.Clear();
		}

		/* GUI safe calling */
		private void GenerateBarGraphItem(Telerik.Charting.ChartSeriesItem dataItem, Color dataItemColor)
		{
			dataItem.Appearance.FillStyle.MainColor = dataItemColor;
			dataItem.Appearance.FillStyle.SecondColor = Color.Black;
			this.barGraphSeries.Add(dataItem);
			toolStripProgressBar.PerformStep();
		}

		/* GUI safe calling */
		private void GenerateBarGraphXAxis()
		{
			//SET X AXIS TO BLANKS
			this.BarChart.PlotArea.XAxis.Items.Clear();
			// Twelve blank labels at values 0 to 11 replace any earlier X labels; the designer
			// hides X labels on this chart.
			for (int i = 0; i < 12; i++)
			{
				Telerik.Charting.ChartAxisItem _axisitem = new Telerik.Charting.ChartAxisItem(" ");
				_axisitem.Value = i;
				this.BarChart.PlotArea.XAxis.Items.Add(_axisitem);
			}
		}

		/* GUI safe calling */
		private void GenerateBarGraphSeries()
		{
			this.emailSeries.AddItem(barGraphSeries);
			this.emailSeries.DefaultLabelValue = "";
			toolStripProgressBar.PerformStep();
		}

		/* GUI safe calling */
		private void RefreshBarChart()
		{
			this.BarChart.Refresh();
		}
		#endregion

		#region GenerateLineGraph
		/* Generates and Draws the red and green lined graphs */
		private void GenerateLineGraphs(object stateInfo)
		{
			// Names the three series, lays out X labels for the period, fetches the three data
			// arrays, chooses a Y scale from their common maximum and adds each series point by
			// point through the UI thread.
			try 
			{
				//set everything up...
				//MARKERS
				this.LineChart.Series[0].Name = Resources.INBOUND;
				this.LineChart.Series[1].Name = Resources.OUTBOUND;
				this.LineChart.Series[2].Name = Resources._SPAM;

				int xAxisStep = 1;

				FilterDurationType filter = (FilterDurationType)stateInfo;

				//SET CHART PROPERTIES
				inboundSeries = LineChart.Series[0];
				outboundSeries = LineChart.Series[1];
				spamSeries = LineChart.Series[2];
				//Set axis props
				LineChart.PlotArea.XAxis.AutoScale = false;
				LineChart.PlotArea.YAxis.AutoScale = true;
				LineChart.PlotArea.XAxis.LayoutMode = Telerik.Charting.Styles.ChartAxisLayoutMode.Normal;

				//need to clear existing items on the main form
				GenericUIDelegate uiDelegate = new GenericUIDelegate(GenerateLineGraphsInit);
				InvokeForUI(uiDelegate);

				//X AXIS VALUES
				switch (filter)
				{
					// 24 hourly labels from today's midnight in 12-hour form, then a closing
					// "12:00AM" at 24, with every fourth label shown. Example: hour 0 gives "00:00
					// AM", 12 gives "12:00 PM", 13 gives "01:00 PM". The loop ends when adding an
					// hour wraps the hour back to 0.
					case FilterDurationType.Last24Hours:
						DateTime tempDate1 = DateTime.Today;
						do
						{
							int _hour = tempDate1.Hour;
							if (_hour > 12) _hour = _hour - 12;
							string _textFormat = String.Format("{0:D2}", _hour);
							if (tempDate1.Hour < 12) _textFormat = _textFormat + ":00 AM";
							else _textFormat = _textFormat + ":00 PM";


							Telerik.Charting.ChartAxisItem _item = new Telerik.Charting.ChartAxisItem(_textFormat);
							_item.Value = tempDate1.Hour;

							//put in delegate
							ChartAxisItemDelegate chartDelegate = new ChartAxisItemDelegate(GenerateLineGraphsXAxisItem);
							InvokeForUI(chartDelegate, new object[] { _item });

							//add one hour to tempDate1
							tempDate1 = tempDate1.AddHours(1);	
						}
						while (tempDate1.Hour > 0);
						
						Telerik.Charting.ChartAxisItem _lastitem = new Telerik.Charting.ChartAxisItem("12:00AM");
						_lastitem.Value = 24;				

						//put in delegate
						ChartAxisItemDelegate lastchartDelegate = new ChartAxisItemDelegate(GenerateLineGraphsXAxisItem);
						InvokeForUI(lastchartDelegate, new object[] { _lastitem });
						xAxisStep = 4;
						break;
					// Seven labels, Sunday to Saturday, at values 0 to 6, since DayOfWeek counts
					// from Sunday.
					case FilterDurationType.LastWeek:
						for (int i = 0; i < 7; i++)
						{
							DayOfWeek _day = (DayOfWeek)i;
							Telerik.Charting.ChartAxisItem _item = new Telerik.Charting.ChartAxisItem(Get_week_day_localized_string(_day));
							_item.Value = i;

							//put in delegate
							ChartAxisItemDelegate chartDelegate = new ChartAxisItemDelegate(GenerateLineGraphsXAxisItem);
							InvokeForUI(chartDelegate, new object[] { _item });
						}
						break;
					// One two-digit label per day of the current calendar month, at values 0 to
					// the day count minus 1.
					case FilterDurationType.LastMonth:
						int _daysInCurrentMonth = DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month);
						DateTime date1 = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
						for (int i = 0; i < _daysInCurrentMonth; i++)
						{
							string _day = date1.ToString("dd");
							Telerik.Charting.ChartAxisItem _item = new Telerik.Charting.ChartAxisItem(_day);
							_item.Value = i;

							//put in delegate
							ChartAxisItemDelegate chartDelegate = new ChartAxisItemDelegate(GenerateLineGraphsXAxisItem);
							InvokeForUI(chartDelegate, new object[] { _item });
							date1 = date1.AddDays(1);
						}
						break;
				}

				GenericUIDelegateInt uiDelegate1 = new GenericUIDelegateInt(GenerateLineGraphsStep);
				InvokeForUI(uiDelegate1, new object[] { xAxisStep });

				//DATA POINTS
				int _max = 0; //max value for graph
				int[] _datapointsInbound = m_PluginConnection.getInboundEmails(filter);
				int[] _datapointsOutbound = m_PluginConnection.getOutboundEmails(filter);
				int[] _datapointsSpam = m_PluginConnection.getSpamEmails(filter);

				for (int i = 0; i < _datapointsInbound.Length; i++)
				{
					if (_datapointsInbound[i] > _max ) _max = _datapointsInbound[i];
				}

				for (int i = 0; i < _datapointsOutbound.Length; i++)
				{
					if (_datapointsOutbound[i] > _max ) _max = _datapointsOutbound[i];
				}

				for (int i = 0; i < _datapointsSpam.Length; i++)
				{
					if (_datapointsSpam[i] > _max ) _max = _datapointsSpam[i];
				}

				//exact max will be the largest y value from arrays, so set max value into 10 equal steps
				//MaxMin Scaling

				LineChart.PlotArea.YAxis.AutoScale = true;
				int _roundtozero = 1;
				// All values zero: a fixed axis from 0 to 10 in steps of 1.
				if (_max == 0)
				{
					//put in delegate
					GenericUIDelegate yAxisitemDelegate = new GenericUIDelegate(GenerateLineGraphsYAxisItem);
					InvokeForUI(yAxisitemDelegate);
				}
				else if (_max > 3500 && Convert.ToInt32(LineChart.PlotArea.Chart.Appearance.Dimensions.Height.Value) > 10)
				{
					//-40 to leave room for bottom x axis labels, labels are 30 pixels high
					int _inclabels = Convert.ToInt32(LineChart.PlotArea.Chart.Appearance.Dimensions.Height.Value) - 10 - 30;
				
					_roundtozero = GetYAxisStep(_max,_inclabels);
					int _maxlabels = (_inclabels / 30) + 1;
					int _roundtozero2 = GetYAxisStep(_inclabels,_maxlabels);

					LineGraphYAxisItemDelegate yAxisitemDelegate = new LineGraphYAxisItemDelegate(GenerateLineGraphsYAxisItem);
					InvokeForUI(yAxisitemDelegate, new object[] { _maxlabels, _roundtozero2, _roundtozero });
				}
				

				//PERFORM LINE GRAPH INBOUND (BLUE)
				//*******************
				lineGraphSeries = new Telerik.Charting.ChartSeriesItemsCollection();
				for (int i = 0; i < _datapointsInbound.Length; i++)
				{
					Telerik.Charting.ChartSeriesItem dataPoint = new Telerik.Charting.ChartSeriesItem();
					// Integer division: with step 20, a count of 7210 plots as 360.
					dataPoint.YValue = (_datapointsInbound[i] / _roundtozero);
					dataPoint.XValue = i;

					//put in delegate as delegates assigned based on UI event handling
					LineChartSeriesItemDelegate lineChartDelegate = new LineChartSeriesItemDelegate(GenerateLineGraphItem);
					InvokeForUI(lineChartDelegate, new object[] { dataPoint });
				}
				//put in delegate
				LineChartSeriesDelegate lineSeriesDelegate = new LineChartSeriesDelegate(GenerateLineGraphSeries);
				InvokeForUI(lineSeriesDelegate, new object[] { inboundSeries, lineGraphSeries });

				//PERFORM LINE GRAPH OUTBOUND (GREEN)
				//*******************
				lineGraphSeries = new Telerik.Charting.ChartSeriesItemsCollection();
				for (int i = 0; i < _datapointsOutbound.Length; i++)
				{
					Telerik.Charting.ChartSeriesItem dataPoint = new Telerik.Charting.ChartSeriesItem();
					dataPoint.YValue = (_datapointsOutbound[i] / _roundtozero) ;
					dataPoint.XValue = i;

					//put in delegate as delegates assigned based on UI event handling
					LineChartSeriesItemDelegate lineChartDelegate = new LineChartSeriesItemDelegate(GenerateLineGraphItem);
					InvokeForUI(lineChartDelegate, new object[] { dataPoint });
				}
				//put in delegate
				LineChartSeriesDelegate lineSeriesDelegate2 = new LineChartSeriesDelegate(GenerateLineGraphSeries);
				InvokeForUI(lineSeriesDelegate2, new object[] { outboundSeries, lineGraphSeries });

				//PERFORM LINE GRAPH SPAM DETECTED (RED)
				//*******************
				lineGraphSeries = new Telerik.Charting.ChartSeriesItemsCollection();
				for (int i = 0; i < _datapointsSpam.Length; i++)
				{
					Telerik.Charting.ChartSeriesItem dataPoint = new Telerik.Charting.ChartSeriesItem();
					dataPoint.YValue = (_datapointsSpam[i] / _roundtozero);
					dataPoint.XValue = i;

					//put in delegate as delegates assigned based on UI event handling
					LineChartSeriesItemDelegate lineChartDelegate = new LineChartSeriesItemDelegate(GenerateLineGraphItem);
					InvokeForUI(lineChartDelegate, new object[] { dataPoint });
				}
				//put in delegate
				LineChartSeriesDelegate lineSeriesDelegate3 = new LineChartSeriesDelegate(GenerateLineGraphSeries);
				InvokeForUI(lineSeriesDelegate3, new object[] { spamSeries, lineGraphSeries });

				GenericUIDelegate uiDelegateRefresh = new GenericUIDelegate(RefreshLineChart);
				InvokeForUI(uiDelegateRefresh); 
			}
			catch (System.Net.Sockets.SocketException se)
			{
				DisableUI();
			}
			catch (RemotingException re)
			{
				DisableUI();
			}
			catch (Exception ex)
			{				
				Trace.WriteLine("error: GenerateLineGraphs() : " + ex.ToString(), CATEGORY);
			}
		}

		/* GUI safe calling */
		private void GenerateLineGraphsInit()
		{
			LineChart.PlotArea.XAxis.Items.Clear();
			LineChart.PlotArea.YAxis.Items.Clear();
			inboundSeries.Items.Clear();
			outboundSeries.Items.Clear();
			spamSeries.Items.Clear();
		}

		/* GUI safe calling */
		private void GenerateLineGraphsXAxisItem(Telerik.Charting.ChartAxisItem labelItem)
		{
			this.LineChart.PlotArea.XAxis.Items.Add(labelItem);
		}

		/* GUI safe calling */
		private void GenerateLineGraphsStep(int xAxisStep)
		{
			LineChart.PlotArea.XAxis.LabelStep = xAxisStep;
		}

		/* Works out y step value to make (Labels + 1) steps */
		/* 'density' influences whether we step to integers, tens, hundreds, thousands etc */
		private int GetYAxisStep(int MaxValue, int Labels)
		{
			// Rounds MaxValue up at its second digit, divides by Labels, and when that leaves a
			// remainder retries with one label fewer and then raises the step in whole units.
			// Example: 7250 becomes 7300; 7300 / 360 leaves 100 and 7300 / 359 still leaves a
			// remainder, so the step starts at 20, rises to 30 and 30 is returned. 7200 / 360
			// divides exactly and returns 20.
			int density;
			int power = 1000000000;

			while(true) 
			{
				if (MaxValue / power > 0) break;
				if (power <= 1) break;
				power = power / 10;
			}

			// density is the leading digit of MaxValue and power its place value: 7250 gives 7 and
			// 1000.
			density = MaxValue/power;

			int leftOver = 0;

			//This makes arithmetic complete - the round up to nearest
			//10^n function, stops errors related to floating point issues
			//i.e. 5/2=1, rather than 2.
			if((leftOver = MaxValue % power) > 0)
			{
				// Rounds up to the next multiple of power / 10: 7250 leaves 250, which is 2
				// hundreds plus 50, so it becomes 7000 + 300 = 7300.
				int power2 = power/10;
				int rem2 = leftOver/power2;	

				if((leftOver % power2) > 0)
					rem2++;

				MaxValue = density*power + (rem2*power2);
		
			}

			density = MaxValue/power;

			int _lineStep = MaxValue/Labels;

			//We round up/step from the last value
			if (MaxValue % Labels > 0)
			{
				Labels--;
				_lineStep = MaxValue/Labels; 

				if(MaxValue%Labels > 0)
				{
					//This removes the effect of using a fractional step
					//It ensures complete equal-size steps. Useful for markers
					int x = _lineStep;

					while(true) 
					{
						if ((_lineStep / power) > 0)
						{
							density = _lineStep/power;
							break;
						}
						power = power/ 10;
					}	

					//This makes arithmetic complete - the round up to nearest
					//10^n function, stops errors related to floating point issues
					//i.e. 5/2=1, rather than 2.
					if((leftOver = _lineStep % power) > 0)
					{
						int power2 = power/10;
						int rem2 = leftOver/power2;	
	
						if((leftOver % power2) > 0)
							rem2++;
					
						x = density*power + (rem2*power2);
		
					}
			
					if (power > 10) power = power / 10;

					// Example: starting at x = 20 with Labels 359 and MaxValue 7300, 20 × 359 /
					// 7300 is 0, so x rises by power 10 to 30, where the quotient is 1 and the
					// loop stops.
					for (int i = 1; i < int.MaxValue; i++)
					{
						if((x*Labels/MaxValue) > 0 && 
							(x*Labels/MaxValue) + ((x*Labels)%MaxValue) < x*(MaxValue + 1))
							break;
						else
							x = x + power;
					}
			
					_lineStep = x;
				}
			}
			return _lineStep;
		}

		/* Returns localized string of weekday  */
		private string Get_week_day_localized_string(DayOfWeek i)
		{
			// Maps each DayOfWeek to its localized resource string; any value outside the seven
			// days gives an empty string.
			if (i == DayOfWeek.Monday)
			    return Resources.MONDAY; // =1;
			else	if (i == DayOfWeek.Tuesday)
			    return Resources.TUESDAY; //=2;
			else	if (i == DayOfWeek.Wednesday)
			    return Resources.WEDNESDAY; // =3;
			else	if (i == DayOfWeek.Thursday)
			    return Resources.THURSDAY; // =4;
			else	if (i == DayOfWeek.Friday)
			    return Resources.FRIDAY; // =5;
			else	if (i == DayOfWeek.Saturday)
			    return Resources.SATURDAY; // =6;
			else	if (i == DayOfWeek.Sunday)
			    return Resources.SUNDAY; // =0;

			return "";
		}

		/* GUI safe calling */
		private void GenerateLineGraphsYAxisItem()
		{
			//DEFAULT YAXIS ITEMS
			this.LineChart.PlotArea.YAxis.AutoScale = false;
			LineChart.PlotArea.YAxis.AddRange(0d, 10d, 1d);
			toolStripProgressBar.PerformStep();
		}

		/* GUI safe calling */
		private void GenerateLineGraphsYAxisItem(int labels, int labelstep, int step)
		{
			//AUTO YAXIS ITEM
			this.LineChart.PlotArea.YAxis.AutoScale = false;
			// Adds labels + 1 labels starting from 0; each sits at i × labelstep in scaled units
			// and shows i × labelstep × step in real counts.
			for (int i = 0 ; i <= labels ; i++)
			{
				Telerik.Charting.ChartAxisItem _item = new Telerik.Charting.ChartAxisItem((i * labelstep * step).ToString());
				_item.Value = i * labelstep;
				this.LineChart.PlotArea.YAxis.Items.Add(_item);
				toolStripProgressBar.PerformStep();
			}
		}

		/* GUI safe calling */
		private void GenerateLineGraphItem(Telerik.Charting.ChartSeriesItem dataItem)
		{
			// Adds to whichever collection the field holds at the moment of the call;
			// GenerateLineGraphs replaces it before each series.
			this.lineGraphSeries.Add(dataItem);
			toolStripProgressBar.PerformStep();
		}

		/* GUI safe calling */
		private void GenerateLineGraphSeries(Telerik.Charting.ChartSeries lineGraph, Telerik.Charting.ChartSeriesItemsCollection lineGraphSeries)
		{
			// The parameter hides the field of the same name; the collection passed in is the one
			// attached.
			lineGraph.AddItem(lineGraphSeries);
			lineGraph.DefaultLabelValue = "";	
			toolStripProgressBar.PerformStep();
		}

		/* GUI safe calling */
		private void RefreshLineChart()
		{
			// Also hides the progress bar that UpdateCountsLabels showed.
			this.LineChart.Refresh();
			toolStripProgressBar.Enabled = false;
			toolStripProgressBar.Visible = false;
		}
		#endregion
		#endregion

		#region License Status
		/// <summary>
		/// Asks the connection for the license state. A Warning state shows image 0 with the
		/// returned text, Error shows image 1 with it, and any other state or a false return hides
		/// the label. Any exception shows the error image with the not-running message instead.
		/// </summary>
		private void UpdateLicenseStatus()
		{
			try
			{
				ServiceStatusIcon licenseStatusIcon = default(ServiceStatusIcon);
				string licenseStatusString = string.Empty;

				if (m_PluginConnection.getLicenseStatus(ref licenseStatusIcon, ref licenseStatusString))
				{
					// Set the status strip with the license status
					toolStripStatusLabel1.Text = licenseStatusString;

					if (licenseStatusIcon == ServiceStatusIcon.Warning)
					{
						LicenseStatusDelegate licenseStatusDelegate = new LicenseStatusDelegate(UpdateLicenseStatusUI);
						InvokeForUI(licenseStatusDelegate, new object[] { ToolStripItemDisplayStyle.ImageAndText, imageListStatusBar.Images[0], licenseStatusString });
					}
					else if (licenseStatusIcon == ServiceStatusIcon.Error)
					{
						LicenseStatusDelegate licenseStatusDelegate = new LicenseStatusDelegate(UpdateLicenseStatusUI);
						InvokeForUI(licenseStatusDelegate, new object[] { ToolStripItemDisplayStyle.ImageAndText, imageListStatusBar.Images[1], licenseStatusString });
					}
					else
					{
						LicenseStatusDelegate licenseStatusDelegate = new LicenseStatusDelegate(UpdateLicenseStatusUI);
						InvokeForUI(licenseStatusDelegate, new object[] { ToolStripItemDisplayStyle.None, null, string.Empty });
					}
				}
				else
				{
					LicenseStatusDelegate licenseStatusDelegate = new LicenseStatusDelegate(UpdateLicenseStatusUI);
					InvokeForUI(licenseStatusDelegate, new object[] { ToolStripItemDisplayStyle.None, null, string.Empty });
				}
			}
			catch (Exception ex)
			{
				// If an exception has occurred assume the process is shutting down.
				try
				{
					Trace.WriteLine("error: UpdateLicenseStatus: " + ex.ToString(), CATEGORY);
					LicenseStatusDelegate licenseStatusDelegate = new LicenseStatusDelegate(UpdateLicenseStatusUI);
					InvokeForUI(licenseStatusDelegate, new object[] { ToolStripItemDisplayStyle.ImageAndText, imageListStatusBar.Images[1], Resources.MANATTENDANTNOTRUNNING });
				}
				catch (Exception ex2)
				{
					Trace.WriteLine("error: UpdateLicenseStatus: Error whilst setting Managed Service not running message:" + ex2.ToString() , CATEGORY);
				}
			}
			Trace.WriteLine("UpdateLicenseStatus: Finished performing license update.", CATEGORY);
		}

		private void UpdateLicenseStatusUI(ToolStripItemDisplayStyle toolStripItemDisplayStyle, Image toolStripItemImage, string toolStripItemText)
		{
			toolStripStatusLabel1.DisplayStyle = toolStripItemDisplayStyle;
			toolStripStatusLabel1.Image = toolStripItemImage;
			toolStripStatusLabel1.Text = toolStripItemText;
		}
		#endregion

		#region Windows Form Designer generated code

		/// <summary>
		/// Container for components that need disposing, such as the image lists and the context
		/// menu; Dispose releases it.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Several controls below are found by index elsewhere: menuStrip1.Items[1] is the Options
		/// menu, toolStrip.Items[0] to [2] are the tab buttons, and image-list indexes pick the
		/// status and log icons.
		/// </summary>
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.TabControl tabMain;
		private System.Windows.Forms.TabPage tabPageStatus;
		private System.Windows.Forms.TabPage tabPageStatistics;
		private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox cmbCountersFilter;
		private System.Windows.Forms.GroupBox grpCounters;
		private System.Windows.Forms.Label lblSpam;
		private System.Windows.Forms.Label lblOutbound;
		private System.Windows.Forms.Label lblIncoming;
		private Telerik.WinControls.UI.RadChart LineChart;
		private Telerik.WinControls.UI.RadChart BarChart;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ToolStripMenuItem optionsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem autoScrollToolStripMenuItem;
		private System.Windows.Forms.PictureBox pictureBoxIcon;
		private System.Windows.Forms.TabPage tabPOP2Exch;
		private System.Windows.Forms.ListBox lstP2ELogging;
		private System.Windows.Forms.ToolStripMenuItem selectColumnsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem MenuItemProcessedTime;
		private System.Windows.Forms.ToolStripMenuItem MenuItemSender;
		private System.Windows.Forms.ToolStripMenuItem MenuItemRecipients;
		private System.Windows.Forms.ToolStripMenuItem MenuItemSubject;
		private System.Windows.Forms.ToolStripMenuItem MenuItemDescription;
		private System.Windows.Forms.ToolStripMenuItem MenuItemReceivedTime;
		private System.Windows.Forms.ToolStripMenuItem MenuItemMSGID;
		private System.Windows.Forms.ToolStripMenuItem MenuItemEngineID;
		private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem logFilterToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem MenuItemDeliveredEmail;
		private System.Windows.Forms.ToolStripMenuItem MenuItemBlockedEmail;
		private System.Windows.Forms.ToolStripMenuItem MenuItemWhitelistedEmail;
		private System.Windows.Forms.ToolStripMenuItem MenuItemFailedEmail;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.PictureBox pictureBoxEmailIn;
		private System.Windows.Forms.PictureBox pictureBoxEmailSpam;
		private System.Windows.Forms.PictureBox pictureBoxEmailOut;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.ImageList imageListMTALogging;
		private System.Windows.Forms.ImageList imageListStatusBar;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemOpen;
		private System.Windows.Forms.ToolStripMenuItem programsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem landeTroMailEssentialsConfigurationToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem landeTroMailEssentialsReportsToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem landeTroMailEssentialsTroubleshooterToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem landeTroMailEssentialsGettingStartedGuideToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem landeTroMailEssentialsPostInstallGuideToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem landeTroMailEssentialsManualToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar;
		private System.Windows.Forms.PictureBox pictureBoxP2E;
		private System.Windows.Forms.Label lblService2;
		private System.Windows.Forms.PictureBox pictureBoxIISAdmin;
		private System.Windows.Forms.Label lblService1;
		private System.Windows.Forms.PictureBox pictureBoxLegacyAttendant;
		private System.Windows.Forms.Label lblService5;
		private System.Windows.Forms.PictureBox pictureBoxEnterproseAgent;
		private System.Windows.Forms.Label lblService4;
		private System.Windows.Forms.PictureBox pictureBoxListServer;
		private System.Windows.Forms.Label lblService3;
		private System.Windows.Forms.Label lblService6;
		private System.Windows.Forms.PictureBox pictureBoxManagedAttentdantService;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TextBox txtBoxRecipient;
		private System.Windows.Forms.TextBox txtBoxMessageId;
		private System.Windows.Forms.TextBox txtBoxSender;
		private System.Windows.Forms.TextBox txtBoxSubject;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.ToolStrip toolStrip;
		private System.Windows.Forms.ToolStripButton tsBtnStatus;
		private System.Windows.Forms.ToolStripButton tsBtnStatistics;
		private System.Windows.Forms.ToolStripButton tsBtnP2E;
		private System.Windows.Forms.GroupBox groupServices;
		private System.Windows.Forms.GroupBox groupFilters;
		public System.Windows.Forms.ColumnHeader clmSender;
		public System.Windows.Forms.ColumnHeader clmRecipients;
		public System.Windows.Forms.ColumnHeader clmSubject;
		public System.Windows.Forms.ColumnHeader clmDescription;
		public System.Windows.Forms.ColumnHeader clmProcessedTime;
		public System.Windows.Forms.ColumnHeader clmReceivedTime;
		public System.Windows.Forms.ColumnHeader clmMessageID;
		public System.Windows.Forms.ColumnHeader clmEngineType;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.ToolStripButton tsBtnFeedback;
		private System.Windows.Forms.PictureBox pictureBoxArrow;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripMenuItem MenuItemInboundEmail;
		private System.Windows.Forms.ToolStripMenuItem MenuItemOutboundEmail;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposes the container's components when called from Dispose(); base.Dispose then
			// disposes the child controls.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Designer-built layout: creates and places the controls, applies resources for the UI
		/// culture set before it runs, and wires the event handlers. The list view's initial
		/// columns are replaced at load by Update_mta_column_headers_from_setting, the bar chart's
		/// eleven legend markers use the colours GenerateBarGraph gives its bars, and the
		/// image-list key order fixes the indexes the code uses.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            Telerik.Charting.Styles.Corners corners1 = new Telerik.Charting.Styles.Corners();
            Telerik.Charting.Styles.ChartMargins chartMargins1 = new Telerik.Charting.Styles.ChartMargins();
            Telerik.Charting.Styles.Corners corners2 = new Telerik.Charting.Styles.Corners();
            Telerik.Charting.ChartSeries chartSeries1 = new Telerik.Charting.ChartSeries();
            Telerik.Charting.ChartSeries chartSeries2 = new Telerik.Charting.ChartSeries();
            Telerik.Charting.ChartSeries chartSeries3 = new Telerik.Charting.ChartSeries();
            Telerik.Charting.Styles.Corners corners3 = new Telerik.Charting.Styles.Corners();
            Telerik.Charting.Styles.ChartMargins chartMargins2 = new Telerik.Charting.Styles.ChartMargins();
            Telerik.Charting.LabelItem labelItem1 = new Telerik.Charting.LabelItem();
            Telerik.Charting.LabelItem labelItem2 = new Telerik.Charting.LabelItem();
            Telerik.Charting.LabelItem labelItem3 = new Telerik.Charting.LabelItem();
            Telerik.Charting.LabelItem labelItem4 = new Telerik.Charting.LabelItem();
            Telerik.Charting.LabelItem labelItem5 = new Telerik.Charting.LabelItem();
            Telerik.Charting.LabelItem labelItem6 = new Telerik.Charting.LabelItem();
            Telerik.Charting.LabelItem labelItem7 = new Telerik.Charting.LabelItem();
            Telerik.Charting.LabelItem labelItem8 = new Telerik.Charting.LabelItem();
            Telerik.Charting.LabelItem labelItem9 = new Telerik.Charting.LabelItem();
            Telerik.Charting.LabelItem labelItem10 = new Telerik.Charting.LabelItem();
            Telerik.Charting.LabelItem labelItem11 = new Telerik.Charting.LabelItem();
            Telerik.Charting.Styles.Corners corners4 = new Telerik.Charting.Styles.Corners();
            Telerik.Charting.ChartSeries chartSeries4 = new Telerik.Charting.ChartSeries();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoScrollToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.logFilterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemDeliveredEmail = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemBlockedEmail = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemWhitelistedEmail = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemFailedEmail = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.selectColumnsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemReceivedTime = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemProcessedTime = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemEngineID = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemMSGID = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemSender = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemRecipients = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemSubject = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemDescription = new System.Windows.Forms.ToolStripMenuItem();
            this.programsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.landeTroMailEssentialsConfigurationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.landeTroMailEssentialsReportsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.landeTroMailEssentialsTroubleshooterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.landeTroMailEssentialsGettingStartedGuideToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.landeTroMailEssentialsPostInstallGuideToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.landeTroMailEssentialsManualToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tabMain = new System.Windows.Forms.TabControl();
            this.tabPageStatus = new System.Windows.Forms.TabPage();
            this.pictureBoxArrow = new System.Windows.Forms.PictureBox();
            this.label10 = new System.Windows.Forms.Label();
            this.groupFilters = new System.Windows.Forms.GroupBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.txtBoxRecipient = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.txtBoxMessageId = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.txtBoxSender = new System.Windows.Forms.TextBox();
            this.txtBoxSubject = new System.Windows.Forms.TextBox();
            this.groupServices = new System.Windows.Forms.GroupBox();
            this.pictureBoxP2E = new System.Windows.Forms.PictureBox();
            this.pictureBoxManagedAttentdantService = new System.Windows.Forms.PictureBox();
            this.lblService2 = new System.Windows.Forms.Label();
            this.lblService6 = new System.Windows.Forms.Label();
            this.pictureBoxIISAdmin = new System.Windows.Forms.PictureBox();
            this.lblService3 = new System.Windows.Forms.Label();
            this.lblService1 = new System.Windows.Forms.Label();
            this.pictureBoxListServer = new System.Windows.Forms.PictureBox();
            this.pictureBoxLegacyAttendant = new System.Windows.Forms.PictureBox();
            this.lblService4 = new System.Windows.Forms.Label();
            this.lblService5 = new System.Windows.Forms.Label();
            this.pictureBoxEnterproseAgent = new System.Windows.Forms.PictureBox();
            this.lstMTA = new System.Windows.Forms.ListView();
            this.clmProcessedTime = new System.Windows.Forms.ColumnHeader();
            this.clmSender = new System.Windows.Forms.ColumnHeader();
            this.clmRecipients = new System.Windows.Forms.ColumnHeader();
            this.clmSubject = new System.Windows.Forms.ColumnHeader();
            this.clmDescription = new System.Windows.Forms.ColumnHeader();
            this.clmReceivedTime = new System.Windows.Forms.ColumnHeader();
            this.clmMessageID = new System.Windows.Forms.ColumnHeader();
            this.clmEngineType = new System.Windows.Forms.ColumnHeader();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItemOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.imageListMTALogging = new System.Windows.Forms.ImageList(this.components);
            this.label2 = new System.Windows.Forms.Label();
            this.tabPageStatistics = new System.Windows.Forms.TabPage();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.pictureBoxIcon = new System.Windows.Forms.PictureBox();
            this.LineChart = new Telerik.WinControls.UI.RadChart();
            this.BarChart = new Telerik.WinControls.UI.RadChart();
            this.grpCounters = new System.Windows.Forms.GroupBox();
            this.pictureBoxEmailOut = new System.Windows.Forms.PictureBox();
            this.pictureBoxEmailSpam = new System.Windows.Forms.PictureBox();
            this.pictureBoxEmailIn = new System.Windows.Forms.PictureBox();
            this.lblSpam = new System.Windows.Forms.Label();
            this.lblOutbound = new System.Windows.Forms.Label();
            this.lblIncoming = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.cmbCountersFilter = new System.Windows.Forms.ComboBox();
            this.tabPOP2Exch = new System.Windows.Forms.TabPage();
            this.label5 = new System.Windows.Forms.Label();
            this.lstP2ELogging = new System.Windows.Forms.ListBox();
            this.imageListStatusBar = new System.Windows.Forms.ImageList(this.components);
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.toolStrip = new System.Windows.Forms.ToolStrip();
            this.tsBtnStatus = new System.Windows.Forms.ToolStripButton();
            this.tsBtnStatistics = new System.Windows.Forms.ToolStripButton();
            this.tsBtnP2E = new System.Windows.Forms.ToolStripButton();
            this.tsBtnFeedback = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.MenuItemInboundEmail = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemOutboundEmail = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip1.SuspendLayout();
            this.tabMain.SuspendLayout();
            this.tabPageStatus.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxArrow)).BeginInit();
            this.groupFilters.SuspendLayout();
            this.groupServices.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxP2E)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxManagedAttentdantService)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIISAdmin)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxListServer)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLegacyAttendant)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxEnterproseAgent)).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            this.tabPageStatistics.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LineChart)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.BarChart)).BeginInit();
            this.grpCounters.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxEmailOut)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxEmailSpam)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxEmailIn)).BeginInit();
            this.tabPOP2Exch.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.toolStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.optionsToolStripMenuItem,
            this.programsToolStripMenuItem,
            this.helpToolStripMenuItem});
            resources.ApplyResources(this.menuStrip1, "menuStrip1");
            this.menuStrip1.Name = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.AutoToolTip = true;
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            resources.ApplyResources(this.fileToolStripMenuItem, "fileToolStripMenuItem");
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            resources.ApplyResources(this.exitToolStripMenuItem, "exitToolStripMenuItem");
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.ExitToolStripMenuItem_Click);
            // 
            // optionsToolStripMenuItem
            // 
            this.optionsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.autoScrollToolStripMenuItem,
            this.logFilterToolStripMenuItem,
            this.toolStripSeparator2,
            this.selectColumnsToolStripMenuItem});
            this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            resources.ApplyResources(this.optionsToolStripMenuItem, "optionsToolStripMenuItem");
            // 
            // autoScrollToolStripMenuItem
            // 
            this.autoScrollToolStripMenuItem.CheckOnClick = true;
            this.autoScrollToolStripMenuItem.Name = "autoScrollToolStripMenuItem";
            resources.ApplyResources(this.autoScrollToolStripMenuItem, "autoScrollToolStripMenuItem");
            // 
            // logFilterToolStripMenuItem
            // 
            this.logFilterToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuItemDeliveredEmail,
            this.MenuItemBlockedEmail,
            this.MenuItemWhitelistedEmail,
            this.MenuItemFailedEmail,
            this.toolStripSeparator4,
            this.MenuItemInboundEmail,
            this.MenuItemOutboundEmail});
            this.logFilterToolStripMenuItem.Name = "logFilterToolStripMenuItem";
            resources.ApplyResources(this.logFilterToolStripMenuItem, "logFilterToolStripMenuItem");
            // 
            // MenuItemDeliveredEmail
            // 
            this.MenuItemDeliveredEmail.Checked = true;
            this.MenuItemDeliveredEmail.CheckOnClick = true;
            this.MenuItemDeliveredEmail.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemDeliveredEmail.Name = "MenuItemDeliveredEmail";
            resources.ApplyResources(this.MenuItemDeliveredEmail, "MenuItemDeliveredEmail");
            this.MenuItemDeliveredEmail.CheckStateChanged += new System.EventHandler(this.MenuItemLogFilter_StateChanged);
            // 
            // MenuItemBlockedEmail
            // 
            this.MenuItemBlockedEmail.Checked = true;
            this.MenuItemBlockedEmail.CheckOnClick = true;
            this.MenuItemBlockedEmail.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemBlockedEmail.Name = "MenuItemBlockedEmail";
            resources.ApplyResources(this.MenuItemBlockedEmail, "MenuItemBlockedEmail");
            this.MenuItemBlockedEmail.CheckStateChanged += new System.EventHandler(this.MenuItemLogFilter_StateChanged);
            // 
            // MenuItemWhitelistedEmail
            // 
            this.MenuItemWhitelistedEmail.Checked = true;
            this.MenuItemWhitelistedEmail.CheckOnClick = true;
            this.MenuItemWhitelistedEmail.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemWhitelistedEmail.Name = "MenuItemWhitelistedEmail";
            resources.ApplyResources(this.MenuItemWhitelistedEmail, "MenuItemWhitelistedEmail");
            this.MenuItemWhitelistedEmail.CheckStateChanged += new System.EventHandler(this.MenuItemLogFilter_StateChanged);
            // 
            // MenuItemFailedEmail
            // 
            this.MenuItemFailedEmail.Checked = true;
            this.MenuItemFailedEmail.CheckOnClick = true;
            this.MenuItemFailedEmail.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemFailedEmail.Name = "MenuItemFailedEmail";
            resources.ApplyResources(this.MenuItemFailedEmail, "MenuItemFailedEmail");
            this.MenuItemFailedEmail.CheckStateChanged += new System.EventHandler(this.MenuItemLogFilter_StateChanged);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            // 
            // selectColumnsToolStripMenuItem
            // 
            this.selectColumnsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuItemReceivedTime,
            this.MenuItemProcessedTime,
            this.MenuItemEngineID,
            this.MenuItemMSGID,
            this.MenuItemSender,
            this.MenuItemRecipients,
            this.MenuItemSubject,
            this.MenuItemDescription});
            this.selectColumnsToolStripMenuItem.Name = "selectColumnsToolStripMenuItem";
            resources.ApplyResources(this.selectColumnsToolStripMenuItem, "selectColumnsToolStripMenuItem");
            // 
            // MenuItemReceivedTime
            // 
            this.MenuItemReceivedTime.Checked = true;
            this.MenuItemReceivedTime.CheckOnClick = true;
            this.MenuItemReceivedTime.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemReceivedTime.Name = "MenuItemReceivedTime";
            resources.ApplyResources(this.MenuItemReceivedTime, "MenuItemReceivedTime");
            this.MenuItemReceivedTime.CheckStateChanged += new System.EventHandler(this.MenuItemSelectColumns_StateChanged);
            // 
            // MenuItemProcessedTime
            // 
            this.MenuItemProcessedTime.Checked = true;
            this.MenuItemProcessedTime.CheckOnClick = true;
            this.MenuItemProcessedTime.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemProcessedTime.Name = "MenuItemProcessedTime";
            resources.ApplyResources(this.MenuItemProcessedTime, "MenuItemProcessedTime");
            this.MenuItemProcessedTime.CheckStateChanged += new System.EventHandler(this.MenuItemSelectColumns_StateChanged);
            // 
            // MenuItemEngineID
            // 
            this.MenuItemEngineID.Checked = true;
            this.MenuItemEngineID.CheckOnClick = true;
            this.MenuItemEngineID.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemEngineID.Name = "MenuItemEngineID";
            resources.ApplyResources(this.MenuItemEngineID, "MenuItemEngineID");
            this.MenuItemEngineID.CheckStateChanged += new System.EventHandler(this.MenuItemSelectColumns_StateChanged);
            // 
            // MenuItemMSGID
            // 
            this.MenuItemMSGID.Checked = true;
            this.MenuItemMSGID.CheckOnClick = true;
            this.MenuItemMSGID.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemMSGID.Name = "MenuItemMSGID";
            resources.ApplyResources(this.MenuItemMSGID, "MenuItemMSGID");
            this.MenuItemMSGID.CheckStateChanged += new System.EventHandler(this.MenuItemSelectColumns_StateChanged);
            // 
            // MenuItemSender
            // 
            this.MenuItemSender.Checked = true;
            this.MenuItemSender.CheckOnClick = true;
            this.MenuItemSender.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemSender.Name = "MenuItemSender";
            resources.ApplyResources(this.MenuItemSender, "MenuItemSender");
            this.MenuItemSender.CheckStateChanged += new System.EventHandler(this.MenuItemSelectColumns_StateChanged);
            // 
            // MenuItemRecipients
            // 
            this.MenuItemRecipients.Checked = true;
            this.MenuItemRecipients.CheckOnClick = true;
            this.MenuItemRecipients.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemRecipients.Name = "MenuItemRecipients";
            resources.ApplyResources(this.MenuItemRecipients, "MenuItemRecipients");
            this.MenuItemRecipients.CheckStateChanged += new System.EventHandler(this.MenuItemSelectColumns_StateChanged);
            // 
            // MenuItemSubject
            // 
            this.MenuItemSubject.Checked = true;
            this.MenuItemSubject.CheckOnClick = true;
            this.MenuItemSubject.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemSubject.Name = "MenuItemSubject";
            resources.ApplyResources(this.MenuItemSubject, "MenuItemSubject");
            this.MenuItemSubject.CheckStateChanged += new System.EventHandler(this.MenuItemSelectColumns_StateChanged);
            // 
            // MenuItemDescription
            // 
            this.MenuItemDescription.Checked = true;
            this.MenuItemDescription.CheckOnClick = true;
            this.MenuItemDescription.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemDescription.Name = "MenuItemDescription";
            resources.ApplyResources(this.MenuItemDescription, "MenuItemDescription");
            this.MenuItemDescription.CheckStateChanged += new System.EventHandler(this.MenuItemSelectColumns_StateChanged);
            // 
            // programsToolStripMenuItem
            // 
            this.programsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.landeTroMailEssentialsConfigurationToolStripMenuItem,
            this.landeTroMailEssentialsReportsToolStripMenuItem,
            this.toolStripSeparator1,
            this.landeTroMailEssentialsTroubleshooterToolStripMenuItem});
            this.programsToolStripMenuItem.Name = "programsToolStripMenuItem";
            resources.ApplyResources(this.programsToolStripMenuItem, "programsToolStripMenuItem");
            // 
            // landeTroMailEssentialsConfigurationToolStripMenuItem
            // 
            this.landeTroMailEssentialsConfigurationToolStripMenuItem.Name = "landeTroMailEssentialsConfigurationToolStripMenuItem";
            resources.ApplyResources(this.landeTroMailEssentialsConfigurationToolStripMenuItem, "landeTroMailEssentialsConfigurationToolStripMenuItem");
            this.landeTroMailEssentialsConfigurationToolStripMenuItem.Click += new System.EventHandler(this.landeTroMailEssentialsConfigurationToolStripMenuItem_Click);
            // 
            // landeTroMailEssentialsReportsToolStripMenuItem
            // 
            this.landeTroMailEssentialsReportsToolStripMenuItem.Name = "landeTroMailEssentialsReportsToolStripMenuItem";
            resources.ApplyResources(this.landeTroMailEssentialsReportsToolStripMenuItem, "landeTroMailEssentialsReportsToolStripMenuItem");
            this.landeTroMailEssentialsReportsToolStripMenuItem.Click += new System.EventHandler(this.landeTroMailEssentialsReportsToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // landeTroMailEssentialsTroubleshooterToolStripMenuItem
            // 
            this.landeTroMailEssentialsTroubleshooterToolStripMenuItem.Name = "landeTroMailEssentialsTroubleshooterToolStripMenuItem";
            resources.ApplyResources(this.landeTroMailEssentialsTroubleshooterToolStripMenuItem, "landeTroMailEssentialsTroubleshooterToolStripMenuItem");
            this.landeTroMailEssentialsTroubleshooterToolStripMenuItem.Click += new System.EventHandler(this.landeTroMailEssentialsTroubleshooterToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.landeTroMailEssentialsGettingStartedGuideToolStripMenuItem,
            this.landeTroMailEssentialsPostInstallGuideToolStripMenuItem,
            this.landeTroMailEssentialsManualToolStripMenuItem,
            this.toolStripSeparator3,
            this.aboutToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            resources.ApplyResources(this.helpToolStripMenuItem, "helpToolStripMenuItem");
            // 
            // landeTroMailEssentialsGettingStartedGuideToolStripMenuItem
            // 
            this.landeTroMailEssentialsGettingStartedGuideToolStripMenuItem.Name = "landeTroMailEssentialsGettingStartedGuideToolStripMenuItem";
            resources.ApplyResources(this.landeTroMailEssentialsGettingStartedGuideToolStripMenuItem, "landeTroMailEssentialsGettingStartedGuideToolStripMenuItem");
            this.landeTroMailEssentialsGettingStartedGuideToolStripMenuItem.Click += new System.EventHandler(this.landeTroMailEssentialsGettingStartedGuideToolStripMenuItem_Click);
            // 
            // landeTroMailEssentialsPostInstallGuideToolStripMenuItem
            // 
            this.landeTroMailEssentialsPostInstallGuideToolStripMenuItem.Name = "landeTroMailEssentialsPostInstallGuideToolStripMenuItem";
            resources.ApplyResources(this.landeTroMailEssentialsPostInstallGuideToolStripMenuItem, "landeTroMailEssentialsPostInstallGuideToolStripMenuItem");
            this.landeTroMailEssentialsPostInstallGuideToolStripMenuItem.Click += new System.EventHandler(this.landeTroMailEssentialsPostInstallGuideToolStripMenuItem_Click);
            // 
            // landeTroMailEssentialsManualToolStripMenuItem
            // 
            this.landeTroMailEssentialsManualToolStripMenuItem.Name = "landeTroMailEssentialsManualToolStripMenuItem";
            resources.ApplyResources(this.landeTroMailEssentialsManualToolStripMenuItem, "landeTroMailEssentialsManualToolStripMenuItem");
            this.landeTroMailEssentialsManualToolStripMenuItem.Click += new System.EventHandler(this.landeTroMailEssentialsManualToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            resources.ApplyResources(this.aboutToolStripMenuItem, "aboutToolStripMenuItem");
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // tabMain
            // 
            resources.ApplyResources(this.tabMain, "tabMain");
            this.tabMain.Controls.Add(this.tabPageStatus);
            this.tabMain.Controls.Add(this.tabPageStatistics);
            this.tabMain.Controls.Add(this.tabPOP2Exch);
            this.tabMain.Name = "tabMain";
            this.tabMain.SelectedIndex = 0;
            this.tabMain.SelectedIndexChanged += new System.EventHandler(this.TabMainSelectedIndexChanged);
            // 
            // tabPageStatus
            // 
            this.tabPageStatus.BackColor = System.Drawing.Color.Transparent;
            this.tabPageStatus.Controls.Add(this.pictureBoxArrow);
            this.tabPageStatus.Controls.Add(this.label10);
            this.tabPageStatus.Controls.Add(this.groupFilters);
            this.tabPageStatus.Controls.Add(this.groupServices);
            this.tabPageStatus.Controls.Add(this.lstMTA);
            this.tabPageStatus.Controls.Add(this.label2);
            resources.ApplyResources(this.tabPageStatus, "tabPageStatus");
            this.tabPageStatus.Name = "tabPageStatus";
            this.tabPageStatus.UseVisualStyleBackColor = true;
            // 
            // pictureBoxArrow
            // 
            resources.ApplyResources(this.pictureBoxArrow, "pictureBoxArrow");
            this.pictureBoxArrow.Image = global::Dashboard.Properties.Resources.ArrowUp;
            this.pictureBoxArrow.Name = "pictureBoxArrow";
            this.pictureBoxArrow.TabStop = false;
            // 
            // label10
            // 
            resources.ApplyResources(this.label10, "label10");
            this.label10.Cursor = System.Windows.Forms.Cursors.Hand;
            this.label10.Name = "label10";
            this.label10.Click += new System.EventHandler(this.FiltersLabel_Click);
            // 
            // groupFilters
            // 
            this.groupFilters.Controls.Add(this.label6);
            this.groupFilters.Controls.Add(this.label7);
            this.groupFilters.Controls.Add(this.txtBoxRecipient);
            this.groupFilters.Controls.Add(this.label8);
            this.groupFilters.Controls.Add(this.txtBoxMessageId);
            this.groupFilters.Controls.Add(this.label9);
            this.groupFilters.Controls.Add(this.txtBoxSender);
            this.groupFilters.Controls.Add(this.txtBoxSubject);
            resources.ApplyResources(this.groupFilters, "groupFilters");
            this.groupFilters.Name = "groupFilters";
            this.groupFilters.TabStop = false;
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // txtBoxRecipient
            // 
            resources.ApplyResources(this.txtBoxRecipient, "txtBoxRecipient");
            this.txtBoxRecipient.Name = "txtBoxRecipient";
            this.txtBoxRecipient.TextChanged += new System.EventHandler(this.FiltersTextChanged);
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // txtBoxMessageId
            // 
            resources.ApplyResources(this.txtBoxMessageId, "txtBoxMessageId");
            this.txtBoxMessageId.Name = "txtBoxMessageId";
            this.txtBoxMessageId.TextChanged += new System.EventHandler(this.FiltersTextChanged);
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            // 
            // txtBoxSender
            // 
            resources.ApplyResources(this.txtBoxSender, "txtBoxSender");
            this.txtBoxSender.Name = "txtBoxSender";
            this.txtBoxSender.TextChanged += new System.EventHandler(this.FiltersTextChanged);
            // 
            // txtBoxSubject
            // 
            resources.ApplyResources(this.txtBoxSubject, "txtBoxSubject");
            this.txtBoxSubject.Name = "txtBoxSubject";
            this.txtBoxSubject.TextChanged += new System.EventHandler(this.FiltersTextChanged);
            // 
            // groupServices
            // 
            this.groupServices.Controls.Add(this.pictureBoxP2E);
            this.groupServices.Controls.Add(this.pictureBoxManagedAttentdantService);
            this.groupServices.Controls.Add(this.lblService2);
            this.groupServices.Controls.Add(this.lblService6);
            this.groupServices.Controls.Add(this.pictureBoxIISAdmin);
            this.groupServices.Controls.Add(this.lblService3);
            this.groupServices.Controls.Add(this.lblService1);
            this.groupServices.Controls.Add(this.pictureBoxListServer);
            this.groupServices.Controls.Add(this.pictureBoxLegacyAttendant);
            this.groupServices.Controls.Add(this.lblService4);
            this.groupServices.Controls.Add(this.lblService5);
            this.groupServices.Controls.Add(this.pictureBoxEnterproseAgent);
            resources.ApplyResources(this.groupServices, "groupServices");
            this.groupServices.Name = "groupServices";
            this.groupServices.TabStop = false;
            // 
            // pictureBoxP2E
            // 
            resources.ApplyResources(this.pictureBoxP2E, "pictureBoxP2E");
            this.pictureBoxP2E.Name = "pictureBoxP2E";
            this.pictureBoxP2E.TabStop = false;
            // 
            // pictureBoxManagedAttentdantService
            // 
            resources.ApplyResources(this.pictureBoxManagedAttentdantService, "pictureBoxManagedAttentdantService");
            this.pictureBoxManagedAttentdantService.Name = "pictureBoxManagedAttentdantService";
            this.pictureBoxManagedAttentdantService.TabStop = false;
            // 
            // lblService2
            // 
            resources.ApplyResources(this.lblService2, "lblService2");
            this.lblService2.Name = "lblService2";
            // 
            // lblService6
            // 
            resources.ApplyResources(this.lblService6, "lblService6");
            this.lblService6.Name = "lblService6";
            // 
            // pictureBoxIISAdmin
            // 
            resources.ApplyResources(this.pictureBoxIISAdmin, "pictureBoxIISAdmin");
            this.pictureBoxIISAdmin.Name = "pictureBoxIISAdmin";
            this.pictureBoxIISAdmin.TabStop = false;
            // 
            // lblService3
            // 
            resources.ApplyResources(this.lblService3, "lblService3");
            this.lblService3.Name = "lblService3";
            // 
            // lblService1
            // 
            resources.ApplyResources(this.lblService1, "lblService1");
            this.lblService1.Name = "lblService1";
            // 
            // pictureBoxListServer
            // 
            resources.ApplyResources(this.pictureBoxListServer, "pictureBoxListServer");
            this.pictureBoxListServer.Name = "pictureBoxListServer";
            this.pictureBoxListServer.TabStop = false;
            // 
            // pictureBoxLegacyAttendant
            // 
            resources.ApplyResources(this.pictureBoxLegacyAttendant, "pictureBoxLegacyAttendant");
            this.pictureBoxLegacyAttendant.Name = "pictureBoxLegacyAttendant";
            this.pictureBoxLegacyAttendant.TabStop = false;
            // 
            // lblService4
            // 
            resources.ApplyResources(this.lblService4, "lblService4");
            this.lblService4.Name = "lblService4";
            // 
            // lblService5
            // 
            resources.ApplyResources(this.lblService5, "lblService5");
            this.lblService5.Name = "lblService5";
            // 
            // pictureBoxEnterproseAgent
            // 
            resources.ApplyResources(this.pictureBoxEnterproseAgent, "pictureBoxEnterproseAgent");
            this.pictureBoxEnterproseAgent.Name = "pictureBoxEnterproseAgent";
            this.pictureBoxEnterproseAgent.TabStop = false;
            // 
            // lstMTA
            // 
            resources.ApplyResources(this.lstMTA, "lstMTA");
            this.lstMTA.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.clmProcessedTime,
            this.clmSender,
            this.clmRecipients,
            this.clmSubject,
            this.clmDescription,
            this.clmReceivedTime,
            this.clmMessageID,
            this.clmEngineType});
            this.lstMTA.ContextMenuStrip = this.contextMenuStrip1;
            this.lstMTA.FullRowSelect = true;
            this.lstMTA.Name = "lstMTA";
            this.lstMTA.SmallImageList = this.imageListMTALogging;
            this.lstMTA.UseCompatibleStateImageBehavior = false;
            this.lstMTA.View = System.Windows.Forms.View.Details;
            this.lstMTA.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.SortColumn);
            // 
            // clmProcessedTime
            // 
            this.clmProcessedTime.Tag = "ProcessedTime";
            resources.ApplyResources(this.clmProcessedTime, "clmProcessedTime");
            // 
            // clmSender
            // 
            this.clmSender.Tag = "Sender";
            resources.ApplyResources(this.clmSender, "clmSender");
            // 
            // clmRecipients
            // 
            this.clmRecipients.Tag = "Recipients";
            resources.ApplyResources(this.clmRecipients, "clmRecipients");
            // 
            // clmSubject
            // 
            this.clmSubject.Tag = "Subject";
            resources.ApplyResources(this.clmSubject, "clmSubject");
            // 
            // clmDescription
            // 
            this.clmDescription.Tag = "Description";
            resources.ApplyResources(this.clmDescription, "clmDescription");
            // 
            // clmReceivedTime
            // 
            this.clmReceivedTime.Tag = "ReceivedTime";
            resources.ApplyResources(this.clmReceivedTime, "clmReceivedTime");
            // 
            // clmMessageID
            // 
            this.clmMessageID.Tag = "MessageID";
            resources.ApplyResources(this.clmMessageID, "clmMessageID");
            // 
            // clmEngineType
            // 
            this.clmEngineType.Tag = "EngineType";
            resources.ApplyResources(this.clmEngineType, "clmEngineType");
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemOpen});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
            // 
            // toolStripMenuItemOpen
            // 
            this.toolStripMenuItemOpen.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripMenuItemOpen.Name = "toolStripMenuItemOpen";
            resources.ApplyResources(this.toolStripMenuItemOpen, "toolStripMenuItemOpen");
            this.toolStripMenuItemOpen.Click += new System.EventHandler(this.ToolStripMenuItemOpen_Click);
            // 
            // imageListMTALogging
            // 
            this.imageListMTALogging.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListMTALogging.ImageStream")));
            this.imageListMTALogging.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListMTALogging.Images.SetKeyName(0, "Log_Info.ico");
            this.imageListMTALogging.Images.SetKeyName(1, "Log_Action.ico");
            this.imageListMTALogging.Images.SetKeyName(2, "Log_Whitelist.ico");
            this.imageListMTALogging.Images.SetKeyName(3, "Log_Error.ico");
            this.imageListMTALogging.Images.SetKeyName(4, "ArrowUp.ico");
            this.imageListMTALogging.Images.SetKeyName(5, "ArrowDown.ico");
            this.imageListMTALogging.Images.SetKeyName(6, "Blank.ico");
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // tabPageStatistics
            // 
            this.tabPageStatistics.BackColor = System.Drawing.Color.Transparent;
            this.tabPageStatistics.Controls.Add(this.label4);
            this.tabPageStatistics.Controls.Add(this.label3);
            this.tabPageStatistics.Controls.Add(this.pictureBoxIcon);
            this.tabPageStatistics.Controls.Add(this.LineChart);
            this.tabPageStatistics.Controls.Add(this.BarChart);
            this.tabPageStatistics.Controls.Add(this.grpCounters);
            this.tabPageStatistics.Controls.Add(this.label1);
            this.tabPageStatistics.Controls.Add(this.cmbCountersFilter);
            resources.ApplyResources(this.tabPageStatistics, "tabPageStatistics");
            this.tabPageStatistics.Name = "tabPageStatistics";
            this.tabPageStatistics.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // pictureBoxIcon
            // 
            resources.ApplyResources(this.pictureBoxIcon, "pictureBoxIcon");
            this.pictureBoxIcon.Name = "pictureBoxIcon";
            this.pictureBoxIcon.TabStop = false;
            // 
            // LineChart
            // 
            resources.ApplyResources(this.LineChart, "LineChart");
            this.LineChart.AutoLayout = true;
            this.LineChart.ChartTitle.Appearance.Border.Color = System.Drawing.Color.DimGray;
            corners1.BottomLeft = Telerik.Charting.Styles.CornerType.Rounded;
            corners1.BottomRight = Telerik.Charting.Styles.CornerType.Rounded;
            corners1.RoundSize = 6;
            corners1.TopLeft = Telerik.Charting.Styles.CornerType.Rounded;
            corners1.TopRight = Telerik.Charting.Styles.CornerType.Rounded;
            this.LineChart.ChartTitle.Appearance.Corners = corners1;
            this.LineChart.ChartTitle.Appearance.Dimensions.Margins = chartMargins1;
            this.LineChart.ChartTitle.Appearance.FillStyle.GammaCorrection = false;
            this.LineChart.ChartTitle.Appearance.FillStyle.MainColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.LineChart.ChartTitle.Appearance.Position.AlignedPosition = Telerik.Charting.Styles.AlignedPositions.Top;
            this.LineChart.ChartTitle.TextBlock.Appearance.TextProperties.Font = new System.Drawing.Font("Verdana", 11.25F);
            this.LineChart.ChartTitle.TextBlock.Text = resources.GetString("LineChart.ChartTitle.TextBlock.Text");
            this.LineChart.DefaultType = Telerik.Charting.ChartSeriesType.Line;
            this.LineChart.Legend.Appearance.Border.Color = System.Drawing.Color.DimGray;
            this.LineChart.Legend.Appearance.ItemTextAppearance.TextProperties.Color = System.Drawing.Color.DimGray;
            this.LineChart.Name = "LineChart";
            this.LineChart.PlotArea.Appearance.Border.Color = System.Drawing.Color.DimGray;
            corners2.BottomLeft = Telerik.Charting.Styles.CornerType.Rounded;
            corners2.BottomRight = Telerik.Charting.Styles.CornerType.Rounded;
            corners2.RoundSize = 6;
            corners2.TopLeft = Telerik.Charting.Styles.CornerType.Rounded;
            corners2.TopRight = Telerik.Charting.Styles.CornerType.Rounded;
            this.LineChart.PlotArea.Appearance.Corners = corners2;
            this.LineChart.PlotArea.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            this.LineChart.PlotArea.Appearance.FillStyle.MainColor = System.Drawing.Color.White;
            this.LineChart.PlotArea.XAxis.Appearance.MajorGridLines.Color = System.Drawing.Color.DimGray;
            this.LineChart.PlotArea.XAxis.Appearance.MajorGridLines.Width = 0F;
            this.LineChart.PlotArea.XAxis.AxisLabel.TextBlock.Appearance.TextProperties.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Bold);
            this.LineChart.PlotArea.XAxis.MinValue = 1D;
            this.LineChart.PlotArea.YAxis.Appearance.MajorGridLines.Color = System.Drawing.Color.DimGray;
            this.LineChart.PlotArea.YAxis.AxisLabel.TextBlock.Appearance.TextProperties.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Bold);
            this.LineChart.PlotArea.YAxis.MaxValue = 100D;
            this.LineChart.PlotArea.YAxis.Step = 10D;
            this.LineChart.PlotArea.YAxis2.AxisLabel.TextBlock.Appearance.TextProperties.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Bold);
            chartSeries1.Appearance.Border.Color = System.Drawing.Color.DimGray;
            chartSeries1.Appearance.FillStyle.MainColor = System.Drawing.Color.Blue;
            chartSeries1.Appearance.FillStyle.SecondColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(247)))), ((int)(((byte)(221)))));
            chartSeries1.Name = "Inbound";
            chartSeries1.Type = Telerik.Charting.ChartSeriesType.Line;
            chartSeries2.Appearance.Border.Color = System.Drawing.Color.DimGray;
            chartSeries2.Appearance.FillStyle.MainColor = System.Drawing.Color.ForestGreen;
            chartSeries2.Appearance.FillStyle.SecondColor = System.Drawing.Color.FromArgb(((int)(((byte)(231)))), ((int)(((byte)(231)))), ((int)(((byte)(231)))));
            chartSeries2.Name = "Outbound";
            chartSeries2.Type = Telerik.Charting.ChartSeriesType.Line;
            chartSeries3.Appearance.Border.Color = System.Drawing.Color.DimGray;
            chartSeries3.Appearance.FillStyle.MainColor = System.Drawing.Color.Red;
            chartSeries3.Appearance.FillStyle.SecondColor = System.Drawing.Color.FromArgb(((int)(((byte)(249)))), ((int)(((byte)(249)))), ((int)(((byte)(249)))));
            chartSeries3.Name = "Spam";
            chartSeries3.Type = Telerik.Charting.ChartSeriesType.Line;
            this.LineChart.Series.AddRange(new Telerik.Charting.ChartSeries[] {
            chartSeries1,
            chartSeries2,
            chartSeries3});
            this.LineChart.Skin = "Classic";
            // 
            // BarChart
            // 
            resources.ApplyResources(this.BarChart, "BarChart");
            this.BarChart.AutoLayout = true;
            this.BarChart.ChartTitle.Appearance.Border.Color = System.Drawing.Color.DimGray;
            corners3.BottomLeft = Telerik.Charting.Styles.CornerType.Rounded;
            corners3.BottomRight = Telerik.Charting.Styles.CornerType.Rounded;
            corners3.RoundSize = 6;
            corners3.TopLeft = Telerik.Charting.Styles.CornerType.Rounded;
            corners3.TopRight = Telerik.Charting.Styles.CornerType.Rounded;
            this.BarChart.ChartTitle.Appearance.Corners = corners3;
            chartMargins2.Bottom = ((Telerik.Charting.Styles.Unit)(resources.GetObject("chartMargins2.Bottom")));
            chartMargins2.Left = ((Telerik.Charting.Styles.Unit)(resources.GetObject("chartMargins2.Left")));
            chartMargins2.Right = ((Telerik.Charting.Styles.Unit)(resources.GetObject("chartMargins2.Right")));
            chartMargins2.Top = ((Telerik.Charting.Styles.Unit)(resources.GetObject("chartMargins2.Top")));
            this.BarChart.ChartTitle.Appearance.Dimensions.Margins = chartMargins2;
            this.BarChart.ChartTitle.Appearance.FillStyle.GammaCorrection = false;
            this.BarChart.ChartTitle.Appearance.FillStyle.MainColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.BarChart.ChartTitle.Appearance.Position.AlignedPosition = Telerik.Charting.Styles.AlignedPositions.Top;
            this.BarChart.ChartTitle.TextBlock.Appearance.TextProperties.Font = new System.Drawing.Font("Verdana", 11.25F);
            this.BarChart.ChartTitle.TextBlock.Text = resources.GetString("BarChart.ChartTitle.TextBlock.Text");
            this.BarChart.Legend.Appearance.Border.Color = System.Drawing.Color.DimGray;
            this.BarChart.Legend.Appearance.Border.Visible = false;
            this.BarChart.Legend.Appearance.ItemTextAppearance.AutoTextWrap = Telerik.Charting.Styles.AutoTextWrap.WrapAnyWord;
            this.BarChart.Legend.Appearance.ItemTextAppearance.TextProperties.Color = System.Drawing.Color.DimGray;
            this.BarChart.Legend.Appearance.ItemTextAppearance.TextProperties.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            labelItem1.Marker.Appearance.Border.Color = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(0)))));
            labelItem1.Marker.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            labelItem1.Marker.Appearance.FillStyle.MainColor = System.Drawing.Color.Orange;
            labelItem1.Marker.Visible = true;
            labelItem1.TextBlock.Appearance.TextProperties.Color = System.Drawing.Color.DimGray;
            labelItem1.TextBlock.Text = resources.GetString("resource.Text");
            labelItem2.Marker.Appearance.Border.Color = System.Drawing.Color.Gold;
            labelItem2.Marker.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            labelItem2.Marker.Appearance.FillStyle.MainColor = System.Drawing.Color.Gold;
            labelItem2.Marker.Visible = true;
            labelItem2.TextBlock.Appearance.TextProperties.Color = System.Drawing.Color.DimGray;
            labelItem2.TextBlock.Text = resources.GetString("resource.Text1");
            labelItem3.Marker.Appearance.Border.Color = System.Drawing.Color.Black;
            labelItem3.Marker.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            labelItem3.Marker.Appearance.FillStyle.MainColor = System.Drawing.Color.Black;
            labelItem3.Marker.Visible = true;
            labelItem3.TextBlock.Appearance.TextProperties.Color = System.Drawing.Color.DimGray;
            labelItem3.TextBlock.Text = resources.GetString("resource.Text2");
            labelItem4.Marker.Appearance.Border.Color = System.Drawing.Color.Sienna;
            labelItem4.Marker.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            labelItem4.Marker.Appearance.FillStyle.MainColor = System.Drawing.Color.Sienna;
            labelItem4.Marker.Visible = true;
            labelItem4.TextBlock.Appearance.TextProperties.Color = System.Drawing.Color.DimGray;
            labelItem4.TextBlock.Text = resources.GetString("resource.Text3");
            labelItem5.Marker.Appearance.Border.Color = System.Drawing.Color.Red;
            labelItem5.Marker.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            labelItem5.Marker.Appearance.FillStyle.MainColor = System.Drawing.Color.Red;
            labelItem5.Marker.Visible = true;
            labelItem5.TextBlock.Appearance.TextProperties.Color = System.Drawing.Color.DimGray;
            labelItem5.TextBlock.Text = resources.GetString("resource.Text4");
            labelItem6.Marker.Appearance.Border.Color = System.Drawing.Color.Tan;
            labelItem6.Marker.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            labelItem6.Marker.Appearance.FillStyle.MainColor = System.Drawing.Color.Tan;
            labelItem6.Marker.Visible = true;
            labelItem6.TextBlock.Appearance.TextProperties.Color = System.Drawing.Color.DimGray;
            labelItem6.TextBlock.Text = resources.GetString("resource.Text5");
            labelItem7.Marker.Appearance.Border.Color = System.Drawing.Color.DeepSkyBlue;
            labelItem7.Marker.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            labelItem7.Marker.Appearance.FillStyle.MainColor = System.Drawing.Color.DeepSkyBlue;
            labelItem7.Marker.Visible = true;
            labelItem7.TextBlock.Appearance.TextProperties.Color = System.Drawing.Color.DimGray;
            labelItem7.TextBlock.Text = resources.GetString("resource.Text6");
            labelItem8.Marker.Appearance.Border.Color = System.Drawing.Color.Purple;
            labelItem8.Marker.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            labelItem8.Marker.Appearance.FillStyle.MainColor = System.Drawing.Color.Purple;
            labelItem8.Marker.Visible = true;
            labelItem8.TextBlock.Appearance.TextProperties.Color = System.Drawing.Color.DimGray;
            labelItem8.TextBlock.Text = resources.GetString("resource.Text7");
            labelItem9.Marker.Appearance.Border.Color = System.Drawing.Color.Blue;
            labelItem9.Marker.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            labelItem9.Marker.Appearance.FillStyle.MainColor = System.Drawing.Color.Blue;
            labelItem9.Marker.Visible = true;
            labelItem9.TextBlock.Appearance.TextProperties.Color = System.Drawing.Color.DimGray;
            labelItem9.TextBlock.Text = resources.GetString("resource.Text8");
            labelItem10.Marker.Appearance.Border.Color = System.Drawing.Color.Green;
            labelItem10.Marker.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            labelItem10.Marker.Appearance.FillStyle.MainColor = System.Drawing.Color.Green;
            labelItem10.Marker.Visible = true;
            labelItem10.TextBlock.Appearance.TextProperties.Color = System.Drawing.Color.DimGray;
            labelItem10.TextBlock.Text = resources.GetString("resource.Text9");
            labelItem11.Marker.Appearance.Border.Color = System.Drawing.Color.Gray;
            labelItem11.Marker.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            labelItem11.Marker.Appearance.FillStyle.MainColor = System.Drawing.Color.Gray;
            labelItem11.Marker.Visible = true;
            labelItem11.TextBlock.Appearance.TextProperties.Color = System.Drawing.Color.DimGray;
            labelItem11.TextBlock.Text = resources.GetString("resource.Text10");
            this.BarChart.Legend.Items.AddRange(new Telerik.Charting.LabelItem[] {
            labelItem1,
            labelItem2,
            labelItem3,
            labelItem4,
            labelItem5,
            labelItem6,
            labelItem7,
            labelItem8,
            labelItem9,
            labelItem10,
            labelItem11});
            this.BarChart.Name = "BarChart";
            this.BarChart.PlotArea.Appearance.Border.Color = System.Drawing.Color.DimGray;
            corners4.BottomLeft = Telerik.Charting.Styles.CornerType.Rounded;
            corners4.BottomRight = Telerik.Charting.Styles.CornerType.Rounded;
            corners4.RoundSize = 6;
            corners4.TopLeft = Telerik.Charting.Styles.CornerType.Rounded;
            corners4.TopRight = Telerik.Charting.Styles.CornerType.Rounded;
            this.BarChart.PlotArea.Appearance.Corners = corners4;
            this.BarChart.PlotArea.Appearance.FillStyle.FillType = Telerik.Charting.Styles.FillType.Solid;
            this.BarChart.PlotArea.Appearance.FillStyle.MainColor = System.Drawing.Color.White;
            this.BarChart.PlotArea.XAxis.Appearance.LabelAppearance.Visible = false;
            this.BarChart.PlotArea.XAxis.Appearance.MajorGridLines.Color = System.Drawing.Color.DimGray;
            this.BarChart.PlotArea.XAxis.Appearance.MajorGridLines.Width = 0F;
            this.BarChart.PlotArea.XAxis.AxisLabel.TextBlock.Appearance.TextProperties.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Bold);
            this.BarChart.PlotArea.XAxis.MinValue = 1D;
            this.BarChart.PlotArea.YAxis.Appearance.MajorGridLines.Color = System.Drawing.Color.DimGray;
            this.BarChart.PlotArea.YAxis.AxisLabel.TextBlock.Appearance.TextProperties.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Bold);
            this.BarChart.PlotArea.YAxis.MaxValue = 100D;
            this.BarChart.PlotArea.YAxis.Step = 10D;
            this.BarChart.PlotArea.YAxis2.AxisLabel.TextBlock.Appearance.TextProperties.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Bold);
            chartSeries4.Appearance.Border.Color = System.Drawing.Color.DimGray;
            chartSeries4.Appearance.FillStyle.MainColor = System.Drawing.Color.Blue;
            chartSeries4.Appearance.FillStyle.SecondColor = System.Drawing.Color.Navy;
            chartSeries4.Appearance.LegendDisplayMode = Telerik.Charting.ChartSeriesLegendDisplayMode.ItemLabels;
            chartSeries4.Name = "Mail";
            this.BarChart.Series.AddRange(new Telerik.Charting.ChartSeries[] {
            chartSeries4});
            this.BarChart.Skin = "Classic";
            this.BarChart.Resize += new System.EventHandler(this.BarChart_Resize);
            // 
            // grpCounters
            // 
            resources.ApplyResources(this.grpCounters, "grpCounters");
            this.grpCounters.Controls.Add(this.pictureBoxEmailOut);
            this.grpCounters.Controls.Add(this.pictureBoxEmailSpam);
            this.grpCounters.Controls.Add(this.pictureBoxEmailIn);
            this.grpCounters.Controls.Add(this.lblSpam);
            this.grpCounters.Controls.Add(this.lblOutbound);
            this.grpCounters.Controls.Add(this.lblIncoming);
            this.grpCounters.Name = "grpCounters";
            this.grpCounters.TabStop = false;
            // 
            // pictureBoxEmailOut
            // 
            resources.ApplyResources(this.pictureBoxEmailOut, "pictureBoxEmailOut");
            this.pictureBoxEmailOut.Name = "pictureBoxEmailOut";
            this.pictureBoxEmailOut.TabStop = false;
            // 
            // pictureBoxEmailSpam
            // 
            resources.ApplyResources(this.pictureBoxEmailSpam, "pictureBoxEmailSpam");
            this.pictureBoxEmailSpam.Name = "pictureBoxEmailSpam";
            this.pictureBoxEmailSpam.TabStop = false;
            // 
            // pictureBoxEmailIn
            // 
            resources.ApplyResources(this.pictureBoxEmailIn, "pictureBoxEmailIn");
            this.pictureBoxEmailIn.Name = "pictureBoxEmailIn";
            this.pictureBoxEmailIn.TabStop = false;
            // 
            // lblSpam
            // 
            resources.ApplyResources(this.lblSpam, "lblSpam");
            this.lblSpam.Name = "lblSpam";
            // 
            // lblOutbound
            // 
            resources.ApplyResources(this.lblOutbound, "lblOutbound");
            this.lblOutbound.Name = "lblOutbound";
            // 
            // lblIncoming
            // 
            resources.ApplyResources(this.lblIncoming, "lblIncoming");
            this.lblIncoming.Name = "lblIncoming";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // cmbCountersFilter
            // 
            this.cmbCountersFilter.FormattingEnabled = true;
            this.cmbCountersFilter.Items.AddRange(new object[] {
            resources.GetString("cmbCountersFilter.Items"),
            resources.GetString("cmbCountersFilter.Items1"),
            resources.GetString("cmbCountersFilter.Items2")});
            resources.ApplyResources(this.cmbCountersFilter, "cmbCountersFilter");
            this.cmbCountersFilter.Name = "cmbCountersFilter";
            this.cmbCountersFilter.SelectedIndexChanged += new System.EventHandler(this.CmbCountersFilter_SelectedIndexChanged);
            // 
            //tabPOP2Exch
            // 
            resources.ApplyResources(this.tabPOP2Exch, "tabPOP2Exch");
            this.tabPOP2Exch.Controls.Add(this.label5);
            this.tabPOP2Exch.Controls.Add(this.lstP2ELogging);
            this.tabPOP2Exch.Name = "tabPOP2Exch";
            this.tabPOP2Exch.UseVisualStyleBackColor = true;

            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // lstP2ELogging
            // 
            resources.ApplyResources(this.lstP2ELogging, "lstP2ELogging");
            this.lstP2ELogging.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lstP2ELogging.FormattingEnabled = true;
            this.lstP2ELogging.Name = "lstP2ELogging";
            // 
            // imageListStatusBar
            // 
            this.imageListStatusBar.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListStatusBar.ImageStream")));
            this.imageListStatusBar.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListStatusBar.Images.SetKeyName(0, "eventlogWarn.ico");
            this.imageListStatusBar.Images.SetKeyName(1, "eventlogError.ico");
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripProgressBar});
            resources.ApplyResources(this.statusStrip1, "statusStrip1");
            this.statusStrip1.Name = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            resources.ApplyResources(this.toolStripStatusLabel1, "toolStripStatusLabel1");
            // 
            // toolStripProgressBar
            // 
            resources.ApplyResources(this.toolStripProgressBar, "toolStripProgressBar");
            this.toolStripProgressBar.Name = "toolStripProgressBar";
            this.toolStripProgressBar.Step = 1;
            this.toolStripProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // toolStrip
            // 
            this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsBtnStatus,
            this.tsBtnStatistics,
            this.tsBtnP2E,
            this.tsBtnFeedback});
            resources.ApplyResources(this.toolStrip, "toolStrip");
            this.toolStrip.Name = "toolStrip";
            // 
            // tsBtnStatus
            // 
            resources.ApplyResources(this.tsBtnStatus, "tsBtnStatus");
            this.tsBtnStatus.Name = "tsBtnStatus";
            this.tsBtnStatus.Click += new System.EventHandler(this.ToolStripBtnClick);
            // 
            // tsBtnStatistics
            // 
            resources.ApplyResources(this.tsBtnStatistics, "tsBtnStatistics");
            this.tsBtnStatistics.Name = "tsBtnStatistics";
            this.tsBtnStatistics.Click += new System.EventHandler(this.ToolStripBtnClick);
            // 
            // tsBtnP2E
            // 
            resources.ApplyResources(this.tsBtnP2E, "tsBtnP2E");
            this.tsBtnP2E.Name = "tsBtnP2E";
            this.tsBtnP2E.Click += new System.EventHandler(this.ToolStripBtnClick);
            // 
            // tsBtnFeedback
            // 
            resources.ApplyResources(this.tsBtnFeedback, "tsBtnFeedback");
            this.tsBtnFeedback.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tsBtnFeedback.Image = global::Dashboard.Properties.Resources.Question;
            this.tsBtnFeedback.Name = "tsBtnFeedback";
            this.tsBtnFeedback.Click += new System.EventHandler(this.ToolStripBtnClick);
            //
            // toolStripSeparator4
            //
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            resources.ApplyResources(this.toolStripSeparator4, "toolStripSeparator4");
            // 
            // MenuItemInboundEmail
            // 
            this.MenuItemInboundEmail.Checked = true;
            this.MenuItemInboundEmail.CheckOnClick = true;
            this.MenuItemInboundEmail.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemInboundEmail.Name = "MenuItemInboundEmail";
            resources.ApplyResources(this.MenuItemInboundEmail, "MenuItemInboundEmail");
            this.MenuItemInboundEmail.CheckStateChanged += new System.EventHandler(this.MenuItemLogFilter_StateChanged);
            // 
            // MenuItemOutboundEmail
            // 
            this.MenuItemOutboundEmail.Checked = true;
            this.MenuItemOutboundEmail.CheckOnClick = true;
            this.MenuItemOutboundEmail.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuItemOutboundEmail.Name = "MenuItemOutboundEmail";
            resources.ApplyResources(this.MenuItemOutboundEmail, "MenuItemOutboundEmail");
            this.MenuItemOutboundEmail.CheckStateChanged += new System.EventHandler(this.MenuItemLogFilter_StateChanged);
            // 
			// MainForm
			// 
			resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.toolStrip);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.tabMain);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainForm";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.tabMain.ResumeLayout(false);
            this.tabPageStatus.ResumeLayout(false);
            this.tabPageStatus.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxArrow)).EndInit();
            this.groupFilters.ResumeLayout(false);
            this.groupFilters.PerformLayout();
            this.groupServices.ResumeLayout(false);
            this.groupServices.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxP2E)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxManagedAttentdantService)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIISAdmin)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxListServer)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLegacyAttendant)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxEnterproseAgent)).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            this.tabPageStatistics.ResumeLayout(false);
            this.tabPageStatistics.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LineChart)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.BarChart)).EndInit();
            this.grpCounters.ResumeLayout(false);
            this.grpCounters.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxEmailOut)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxEmailSpam)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxEmailIn)).EndInit();
            this.tabPOP2Exch.ResumeLayout(false);
            this.tabPOP2Exch.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.toolStrip.ResumeLayout(false);
            this.toolStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
		}

		#endregion
	}
}
