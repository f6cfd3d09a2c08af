using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// Runs Dashboard.exe's MainForm in an application domain of its own, whose .config is the
	/// shipped one pointed at the test host, and works its controls on its UI thread.
	/// </summary>
	public class DashboardDriver : MarshalByRefObject
	{
		/// <summary>
		/// Set on the UI thread once the form is constructed; Start polls it from the calling
		/// thread until it is non-null.
		/// </summary>
		private Form m_form;

		public void Start()
		{
			// A WinForms form needs an STA thread running its own message loop, and
			// Application.Run blocks that thread until the form closes, so it cannot be the
			// caller's thread, which must return to the test.
			Thread ui = new Thread( () =>
			{
				m_form = new Dashboard.MainForm();
				Application.Run( m_form );
			} );
			ui.SetApartmentState( ApartmentState.STA );
			// Background, so a form still running does not keep the process alive.
			ui.IsBackground = true;
			ui.Start();
			// Loaded once its Load handler has read the settings and started polling.
			while( m_form == null || !m_form.IsHandleCreated || ( bool ) Field( "formLoading" ) )
				Thread.Sleep( 100 );
		}

		/// <summary>
		/// Control.Invoke runs the delegate on the form's UI thread, blocks until it returns and
		/// hands back its result as object; the cast restores the type. Actions with no result of
		/// their own return a dummy value so they fit Func&lt;T&gt;.
		/// </summary>
		private T OnUi<T>( Func<T> read )
		{
			return ( T ) m_form.Invoke( read );
		}

		private object Field( string name )
		{
			// Finds the form's field by name, public or not; a name matching no field makes
			// GetField return null, and the GetValue call then throws.
			return typeof( Dashboard.MainForm ).GetField( name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance ).GetValue( m_form );
		}

		/// <summary>The colour of each service light, list server first.</summary>
		public string[] Lights()
		{
			// Reads one pixel at (8, 8) of each light's image; Color.Name of such a pixel is its
			// ARGB value in hex, so tests compare strings. A light with no image gives null.
			return OnUi( () => new[] { "pictureBoxListServer", "pictureBoxManagedAttentdantService", "pictureBoxLegacyAttendant", "pictureBoxEnterproseAgent", "pictureBoxP2E", "pictureBoxIISAdmin" }
				.Select( p => ( ( Bitmap ) ( ( PictureBox ) Field( p ) ).Image )?.GetPixel( 8, 8 ).Name ).ToArray() );
		}

		/// <summary>The MTA log's rows, their cells joined by '|'.</summary>
		public string[] MTARows()
		{
			// Each row becomes its cell texts joined by '|', so a log line ending
			// "Delivered\tDelivered\tInbound" reads "...|Delivered|Delivered|Inbound" and tests
			// can search rows with plain Contains.
			return OnUi( () => ( ( ListView ) Field( "lstMTA" ) ).Items.Cast<ListViewItem>().Select( i => string.Join( "|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select( s => s.Text ) ) ).ToArray() );
		}

		public string Text( string control )
		{
			return OnUi( () =>
			{
				object o = Field( control );
				// Status strip labels are ToolStripItems, not Controls, so they are read through
				// their own Text.
				return o is ToolStripItem ? ( ( ToolStripItem ) o ).Text : ( ( Control ) o ).Text;
			} );
		}

		public string[] Items( string listBox )
		{
			return OnUi( () => ( ( ListBox ) Field( listBox ) ).Items.Cast<object>().Select( i => i.ToString() ).ToArray() );
		}

		public bool Enabled( string control )
		{
			return OnUi( () => ( ( Control ) Field( control ) ).Enabled );
		}

		public void SetText( string textBox, string text )
		{
			// The assignment's value is the string, so the lambda still fits Func<T>.
			OnUi( () => ( ( TextBox ) Field( textBox ) ).Text = text );
		}

		public void Click( string item )
		{
			OnUi( () =>
			{
				( ( ToolStripItem ) Field( item ) ).PerformClick();
				return true;
			} );
		}

		public void SortBy( int column )
		{
			// Calls the form's private SortColumn with a null sender, as a click on that column's
			// header would.
			OnUi( () => typeof( Dashboard.MainForm ).GetMethod( "SortColumn", BindingFlags.NonPublic | BindingFlags.Instance ).Invoke( m_form, new object[] { null, new ColumnClickEventArgs( column ) } ) );
		}

		public void Select( string comboBox, int index )
		{
			// Setting SelectedIndex raises SelectedIndexChanged, so the form reacts as it would to
			// a user's choice.
			OnUi( () => ( ( ComboBox ) Field( comboBox ) ).SelectedIndex = index );
		}

		/// <summary>The bars of the bar chart.</summary>
		public int Bars()
		{
			return OnUi( () => ( ( Telerik.WinControls.UI.RadChart ) Field( "BarChart" ) ).Series[ 0 ].Items.Count );
		}

		/// <summary>Makes the main form, as Dashboard.exe does first, and tells whether it could.</summary>
		public bool Opens()
		{
			bool opened = false;
			// Runs on an STA thread of its own and is joined, so the result is known when Opens
			// returns; any exception from the constructor counts as not opening.
			Thread ui = new Thread( () =>
			{
				try
				{
					new Dashboard.MainForm().Dispose();
					opened = true;
				}
				catch( Exception )
				{
				}
			} );
			ui.SetApartmentState( ApartmentState.STA );
			ui.Start();
			ui.Join();
			return opened;
		}

		public void Close()
		{
			// Runs the form's Exit menu handler with null sender and arguments, so the form ends
			// as a user's Exit would end it.
			OnUi( () => typeof( Dashboard.MainForm ).GetMethod( "ExitToolStripMenuItem_Click", BindingFlags.NonPublic | BindingFlags.Instance ).Invoke( m_form, new object[] { null, null } ) );
		}
	}

	[Collection( "Host" )]
	public class DashboardTests : IDisposable
	{
		private readonly HostFixture m_host;
		private readonly AppDomain m_domain;
		private readonly DashboardDriver m_dashboard;

		public DashboardTests( HostFixture host )
		{
			m_host = host;
			// The Dashboard reads these logs from the product folder: mta.log has ten
			// tab-separated fields per line, and the two pop2exchange lines come back as list
			// items.
			string logs = Path.Combine( host.ProductPath, "Logs" );
			Directory.CreateDirectory( logs );
			File.WriteAllLines( Path.Combine( logs, "mta.log" ), new[] {
				"2026-12-14 09:00:00\t2026-12-14 09:00:01\tSmtpData\t<a1@x>\tspam@x.example\tbob@corp.example\tCheap watches\tKeyword checking\tBlocked\tInbound",
				"2026-12-14 09:02:00\t2026-12-14 09:02:01\tSmtpData\t<b1@x>\tspam@x.example\tbob@corp.example\tHeld\tKeyword checking\tQuarantined\tInbound",
				"14.12.2026 09:03\t2026-12-14 09:03:01\tSmtpData\t<b2@x>\tspam@x.example\tbob@corp.example\tDated\tKeyword checking\tBlocked\tInbound",
				"2026-12-14 09:05:00\t2026-12-14 09:05:02\tFullEmail\t<a2@x>\talice@corp.example\tpartner@y.example\tMinutes\tDelivered\tDelivered\tOutbound",
				"2026-12-14 09:07:00\t2026-12-14 09:07:03\tFullEmail\t<a3@x>\tnews@z.example\talice@corp.example\tAgenda\tDelivered\tDelivered\tInbound" } );
			File.WriteAllText( Path.Combine( logs, "pop2exchange.log" ), "09:00 Downloaded 2 messages\r\n09:01 Delivered to bob@corp.example\r\n" );

			// The Dashboard reads registrykey.ini beside its exe.
			File.Copy( Path.Combine( host.HostDir, "stubs", "data", "registrykey.ini" ), Path.Combine( host.HostDir, "registrykey.ini" ), true );
			// The edited config goes into the product folder and becomes the new domain's
			// configuration file, while ApplicationBase stays at HostDir so the Dashboard's
			// assemblies load from there.
			string config = Path.Combine( host.ProductPath, "Dashboard.exe.config" );
			XmlDocument doc = new XmlDocument();
			doc.Load( Path.Combine( host.HostDir, "Dashboard.exe.config" ) );
			( ( XmlElement ) doc.SelectSingleNode( "//appSettings/add[@key='ProductPath']" ) ).SetAttribute( "value", host.ProductPath );
			XmlElement client = ( XmlElement ) doc.SelectSingleNode( "//client/wellknown" );
			// Only the first client wellknown entry is edited: its URL's ":8085/" becomes ":" plus
			// the host's free port plus "/".
			client.SetAttribute( "url", client.GetAttribute( "url" ).Replace( ":8085/", ":" + host.Port + "/" ) );
			doc.Save( config );
			m_domain = AppDomain.CreateDomain( "Dashboard", null, new AppDomainSetup { ApplicationBase = host.HostDir, ConfigurationFile = config } );
			// The driver is created inside the Dashboard domain; because it derives from
			// MarshalByRefObject, the test holds a proxy and each call on it runs in that domain.
			m_dashboard = ( DashboardDriver ) m_domain.CreateInstanceAndUnwrap( typeof( DashboardDriver ).Assembly.FullName, typeof( DashboardDriver ).FullName );
			m_dashboard.Start();
		}

		public void Dispose()
		{
			// The form is closed while its domain is still loaded; only then is the domain, with
			// its UI thread, unloaded.
			m_dashboard.Close();
			AppDomain.Unload( m_domain );
		}

		/// <summary>Waits up to 15 seconds for the Dashboard to show what the test expects.</summary>
		private static T Until<T>( Func<T> read, Func<T, bool> done )
		{
			// Reads once, then up to 150 more times 100 ms apart. The last value is returned even
			// when done never held, so the assertion that follows reports what the form actually
			// showed.
			T value = read();
			for( int wait = 0; !done( value ) && wait < 150; wait++ )
			{
				Thread.Sleep( 100 );
				value = read();
			}
			return value;
		}

		[Fact]
		public void TheStatusTabShowsTheServicesAndTheLicence()
		{
			string services = Path.Combine( m_host.StandInDir, "services.txt" );
			string[] seeded = File.ReadAllLines( services );
			// Replaces the IIS Admin line with one marked Stopped; the seeded lines are written
			// back in finally.
			File.WriteAllLines( services, seeded.Where( l => !l.StartsWith( "IISAdmin\t" ) ).Concat( new[] { "IISAdmin\tIIS Admin Service\tStopped\tAutomatic\t" } ) );
			try
			{
				Assert.Equal( new[] { "ff008000", "ff008000", "ff008000", "ff008000", "ff008000", "ffff0000" }, Until( m_dashboard.Lights, l => l.Last() == "ffff0000" ) );
			}
			finally
			{
				File.WriteAllLines( services, seeded );
			}
			Assert.Equal( "The licence key is not valid.", Until( () => m_dashboard.Text( "toolStripStatusLabel1" ), t => t.Length > 0 ) );
		}

		[Fact]
		public void TheMTALogFiltersByTypeAndTextAndSorts()
		{
			Assert.Equal( 3, Until( m_dashboard.MTARows, r => r.Length == 3 ).Length );

			// The first click cuts the list to two rows and a second click brings back all three,
			// so the item toggles a filter.
			m_dashboard.Click( "MenuItemBlockedEmail" );
			Assert.All( Until( m_dashboard.MTARows, r => r.Length == 2 ), r => Assert.Contains( "|Delivered", r ) );

			m_dashboard.SetText( "txtBoxSender", "ALICE" );
			Assert.Contains( "alice@corp.example", Assert.Single( Until( m_dashboard.MTARows, r => r.Length == 1 ) ) );

			m_dashboard.SetText( "txtBoxSender", "" );
			m_dashboard.Click( "MenuItemBlockedEmail" );
			Until( m_dashboard.MTARows, r => r.Length == 3 );
			m_dashboard.SortBy( 0 );
			string[] ascending = m_dashboard.MTARows();
			m_dashboard.SortBy( 0 );
			Assert.Equal( Enumerable.Reverse( ascending ), m_dashboard.MTARows() );

			// Two menu changes one right after the other, the second queued on the UI thread while
			// the first runs: after the last, each entry shows once.
			Thread first = new Thread( () => m_dashboard.Click( "MenuItemBlockedEmail" ) );
			first.Start();
			m_dashboard.Click( "MenuItemBlockedEmail" );
			first.Join();
			// Two more toggles, starting from three rows, return to three.
			Until( m_dashboard.MTARows, r => r.Length == 3 );
			// The pause lets any late refresh from either click land before the count is checked
			// again.
			Thread.Sleep( 2000 );
			Assert.Equal( 3, m_dashboard.MTARows().Length );
		}

		[Fact]
		public void TheStatisticsCountTheReportingDatabaseForEachRange()
		{
			using( ReportingDatabase db = new ReportingDatabase( m_host, "dashboard.fdb" ) )
			{
				db.Processed( DateTime.Now.AddHours( -2 ), 0, 3 );
				db.Processed( DateTime.Now.AddHours( -3 ), 0, 0 );
				db.Processed( DateTime.Now.AddDays( -3 ), 1, 0 );
				db.Processed( DateTime.Now.AddDays( -20 ), 0, 0 );
				// Points the host's reporting at this Firebird file through the configuration
				// file, which Configure then refreshes.
				m_host.Configure( "Reporting.DatabaseType", "Firebird", "Reporting.FirebirdPath", db.File );
			}
			string[] expected = { "2:1:0", "2:1:1", "3:1:1" };
			// Ranges are picked from 2 down to 0. Each expected string is the incoming, spam and
			// outbound counts joined by ':'.
			for( int range = 2; range >= 0; range-- )
			{
				m_dashboard.Select( "cmbCountersFilter", range );
				// Each count is the text after a label's last ':', trimmed; a label reading "Spam:
				// 1" gives "1".
				Func<string> counts = () => string.Join( ":", new[] { "lblIncoming", "lblSpam", "lblOutbound" }.Select( l => m_dashboard.Text( l ).Split( ':' ).Last().Trim() ) );
				Assert.Equal( expected[ range ], Until( counts, c => c == expected[ range ] ) );
			}
			// One bar for each of the 11 modules.
			Assert.Equal( 11, Until( m_dashboard.Bars, b => b == 11 ) );
		}

		[Fact]
		public void TheDashboardOpensWhenTheProductKeyHasNoLanguage()
		{
			string values = Path.Combine( m_host.ProductPath, "registry", "LocalMachine", "software", "landetro", "me15", "config", "values.xml" );
			string seeded = File.ReadAllText( values );
			// Drops every line naming the language value, so the product key has none; the seeded
			// text is restored after the domain unloads.
			File.WriteAllLines( values, File.ReadAllLines( values ).Where( l => !l.Contains( "name=\"language\"" ) ) );
			// A domain of its own reads the registry afresh.
			AppDomain domain = AppDomain.CreateDomain( "Dashboard2", null, m_domain.SetupInformation );
			try
			{
				// Only construction of the form is tried, through a second driver in the new
				// domain.
				Assert.True( ( ( DashboardDriver ) domain.CreateInstanceAndUnwrap( typeof( DashboardDriver ).Assembly.FullName, typeof( DashboardDriver ).FullName ) ).Opens() );
			}
			finally
			{
				AppDomain.Unload( domain );
				File.WriteAllText( values, seeded );
			}
		}

		[Fact]
		public void ThePOP2ExchangeTabShowsItsLog()
		{
			// Each line of the log written in the constructor becomes one list item, in order.
			Assert.Equal( new[] { "09:00 Downloaded 2 messages", "09:01 Delivered to bob@corp.example" }, Until( () => m_dashboard.Items( "lstP2ELogging" ), i => i.Length == 2 ) );
		}

		[Fact]
		public void AProgramsMenuItemStartsItsProgram()
		{
			string ran = Path.Combine( m_host.ProductPath, "trouble.ran" );
			// The program is a shell script that touches the marker file when it runs.
			string program = Path.Combine( m_host.ProductPath, "trouble.exe" );
			// Written by a shell of its own: no descriptor of this process keeps it open for writing.
			System.Diagnostics.Process.Start( "sh", "-c \"printf '#!/bin/sh\\ntouch " + ran + "\\n' > " + program + " && chmod +x " + program + "\"" ).WaitForExit();

			m_dashboard.Click( "landeTroMailEssentialsTroubleshooterToolStripMenuItem" );

			Assert.True( Until( () => File.Exists( ran ), r => r ) );
		}

		[Fact]
		public void TheDashboardDisablesWhileTheHostIsDownAndComesBack()
		{
			Assert.True( Until( () => m_dashboard.Enabled( "tabMain" ), e => e ) );
			// Stopping unloads the host's domain, so the Dashboard's remoting calls fail.
			m_host.Stop();
			try
			{
				Assert.False( Until( () => m_dashboard.Enabled( "tabMain" ), e => !e ) );
				Assert.Equal( "The managed attendant service is not running.", m_dashboard.Text( "toolStripStatusLabel1" ) );
			}
			finally
			{
				// Restarted in finally so later tests in the collection find a running host.
				m_host.Start();
			}
			Assert.True( Until( () => m_dashboard.Enabled( "tabMain" ), e => e ) );
		}
	}
}
