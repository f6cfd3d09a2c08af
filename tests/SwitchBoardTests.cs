using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MEProcessing;
using MESwitchBoard;
using Microsoft.Win32;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// The SwitchBoard's operations as its form starts them, in the product folder the seeded
	/// registry names, against the service, registry and Exchange stand-ins; and MEProc.exe.
	/// </summary>
	[Collection( "Host" )]
	public class SwitchBoardTests
	{
		/// <summary>
		/// Opening text of the result when all steps succeeded; the tests match it with StartsWith,
		/// since more text may follow.
		/// </summary>
		private const string CHANGES_APPLIED = "All changes were applied succesfully.";
		private const string NOT_ALL_APPLIED = "There were some errors while applying the changes!";
		private readonly HostFixture m_host;

		public SwitchBoardTests( HostFixture host )
		{
			m_host = host;
		}

		/// <summary>
		/// What the result form showed when it was closed: its last text and the items of its
		/// message list.
		/// </summary>
		private class Result
		{
			public string Text;
			public string[] Messages;
		}

		/// <summary>
		/// Runs one operation as the SwitchBoard form does, on an Exchange of the given modexch,
		/// from the product folder: Operations shows its ResultForm, which starts the work. The
		/// form's last text and messages are read once it may be closed.
		/// </summary>
		private Result Run( int modExch, Action<OptionsInfo> set )
		{
			// modExch selects the mail server version the operations act for; 4 and 1 pick the two
			// code paths these tests cover.
			m_host.Configure( "ModExch", modExch );
			Result result = null;
			string cwd = Environment.CurrentDirectory;
			// Operations works relative to the current directory, so the product folder is set for
			// the run and the old directory is restored in finally, even when the thread times
			// out.
			Environment.CurrentDirectory = m_host.ProductPath;
			try
			{
				// Windows Forms needs an STA thread with a message loop. The timer is created and
				// started on this thread before Operations, so its ticks run in the message loop
				// the result form runs here.
				Thread ui = new Thread( () =>
				{
					OptionsInfo opt = new OptionsInfo();
					set( opt );
					System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 100 };
					poll.Tick += ( s, e ) =>
					{
						// Every 100 ms the open ResultForm is looked up; until it appears, the
						// text is empty and the tick does nothing.
						ResultForm form = Application.OpenForms.OfType<ResultForm>().FirstOrDefault();
						string text = form == null ? "" : form.Controls[ "text" ].Text;
						// The run is done once close is enabled and the text starts with either
						// outcome, or the progress bar is back at 0.
						if( form != null && form.Controls[ "close" ].Enabled && ( text.StartsWith( CHANGES_APPLIED ) || text.StartsWith( NOT_ALL_APPLIED ) || ( ( ProgressBar ) form.Controls[ "progress" ] ).Value == 0 ) )
						{
							poll.Stop();
							// The text and messages are copied before Close, while the controls
							// are still there.
							result = new Result { Text = text, Messages = ( ( ListBox ) form.Controls[ "messages" ] ).Items.Cast<string>().ToArray() };
							// Closing the form is what lets the thread finish for Join.
							form.Close();
						}
					};
					poll.Start();
					new Operations( opt, new Helpers() );
				} );
				ui.SetApartmentState( ApartmentState.STA );
				ui.Start();
				// Fails the test if the operation has not finished within 60 seconds; result stays
				// null when no outcome was read.
				Assert.True( ui.Join( 60000 ) );
			}
			finally
			{
				Environment.CurrentDirectory = cwd;
			}
			return result;
		}

		private string StandIn( string file )
		{
			return File.ReadAllText( Path.Combine( m_host.StandInDir, file ) );
		}

		/// <summary>The services' lines of the service control manager stand-in.</summary>
		private void Services( params string[] lines )
		{
			// Each line is tab-separated: service name, display name, state, start type, and the
			// names of the services that depend on it.
			File.WriteAllLines( Path.Combine( m_host.StandInDir, "services.txt" ), lines );
		}

		private static object Config( string name )
		{
			// Reads a value of the product's Config key under HKLM; the tests compare these values
			// as ints.
			using( RegistryKey config = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\LANDETRO\ME15\Config" ) )
				return config.GetValue( name );
		}

		[Fact]
		public void ProcessingOnExchange2010SwitchesTheAgentsAndRestartsTheTransport()
		{
			Services( "MSExchangeTransport\tMicrosoft Exchange Transport\tRunning\tAutomatic\tMSExchangeTransportLogSearch",
				"MSExchangeTransportLogSearch\tMicrosoft Exchange Transport Log Search\tStopped\tManual\t" );

			Result result = Run( 4, o => o.EnableMEProcessing = 0 );

			Assert.StartsWith( CHANGES_APPLIED, result.Text );
			// Counts the agent lines that read False; all four must have changed.
			Assert.Equal( 4, StandIn( "transportagents.txt" ).Split( '\n' ).Count( l => l.Contains( "Agent\tFalse" ) ) );
			// The transport was stopped and started again with its dependents.
			Assert.DoesNotContain( "Stopped", StandIn( "services.txt" ) );

			result = Run( 4, o => o.EnableMEProcessing = 1 );
			Assert.StartsWith( CHANGES_APPLIED, result.Text );
			Assert.Equal( 4, StandIn( "transportagents.txt" ).Split( '\n' ).Count( l => l.Contains( "Agent\tTrue" ) ) );
		}

		[Fact]
		public void AnAgentExchangeDoesNotKnowIsReportedWithItsCaption()
		{
			string agents = Path.Combine( m_host.StandInDir, "transportagents.txt" );
			string seeded = File.ReadAllText( agents );
			// An empty agent list leaves the agents to switch unknown; the seeded list is restored
			// in finally.
			File.WriteAllText( agents, "" );
			try
			{
				Result result = Run( 4, o => o.EnableMEProcessing = 1 );

				Assert.StartsWith( NOT_ALL_APPLIED, result.Text );
				// A single message, carrying the caption of the step that failed.
				Assert.Equal( "Error: ME SwitchBoard: Error enabling ME on your e-mail processing. Make sure you have all the required permissions and try again", Assert.Single( result.Messages ) );
			}
			finally
			{
				File.WriteAllText( agents, seeded );
			}
		}

		[Fact]
		public void ProcessingOnOlderExchangeRegistersTheSmtpSinksUnderIis()
		{
			// The admin service with the SMTP service depending on it, both running.
			Services( "IISAdmin\tIIS Admin Service\tRunning\tAutomatic\tSMTPSVC", "SMTPSVC\tSimple Mail Transfer Protocol (SMTP)\tRunning\tAutomatic\t" );

			Assert.StartsWith( CHANGES_APPLIED, Run( 1, o => o.EnableMEProcessing = 1 ).Text );
			string[] sinks = StandIn( "sinks.txt" ).Split( new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries );
			// Three sink DLLs and five sinks are registered; both sides are sorted, so their order
			// in the file does not matter.
			Assert.Equal( new[] { "dll outboundsink_x64.dll", "dll smtpinsink_x64.dll", "dll transsinkin_x64.dll",
				"sink inboundsink", "sink outboundsink", "sink smtpinboundbdat", "sink smtpinboundrcpt", "sink smtpinbounddata" }.OrderBy( s => s ), sinks.OrderBy( s => s ) );

			Assert.StartsWith( CHANGES_APPLIED, Run( 1, o => o.EnableMEProcessing = 0 ).Text );
			// Disabling unregisters all of them, leaving at most whitespace.
			Assert.Equal( "", StandIn( "sinks.txt" ).Trim() );
		}

		[Fact]
		public void ClearingTheLogsEmptiesTheDebugFolderAndLeavesTheServicesRunning()
		{
			// The log folder is the registry value LogDir; it is created here so the test can put
			// a file in it.
			string logs = Convert.ToString( Config( "LogDir" ) );
			Directory.CreateDirectory( logs );
			File.WriteAllText( Path.Combine( logs, "trace.log" ), "old" );
			Services( "MSExchangeTransport\tMicrosoft Exchange Transport\tRunning\tAutomatic\t" );

			Assert.StartsWith( CHANGES_APPLIED, Run( 4, o => o.ClearDebugLogs = 1 ).Text );

			Assert.Empty( Directory.GetFiles( logs ) );
			// Clearing the logs leaves the transport service running.
			Assert.DoesNotContain( "Stopped", StandIn( "services.txt" ) );
		}

		[Fact]
		public void DebugLoggingSwitchesTheRegistryAndTheTraceListenersOfEveryConfig()
		{
			string config = Path.Combine( m_host.ProductPath, "MiddleLayer", "engine.exe.config" );
			// A config with a trace listener, for the operation to rewrite.
			File.WriteAllText( config, "<configuration><system.diagnostics><trace><listeners><add name=\"log\" type=\"System.Diagnostics.TextWriterTraceListener\" /></listeners></trace></system.diagnostics></configuration>" );

			Assert.StartsWith( CHANGES_APPLIED, Run( 4, o => o.EnableDebugLogging = 0 ).Text );
			Assert.Equal( 0, Config( "Debug" ) );
			// Disabling sets Debug to 0 and comments the listener out.
			Assert.Matches( "<listeners>\\s*<!--<add name=\"log\"", File.ReadAllText( config ) );

			Assert.StartsWith( CHANGES_APPLIED, Run( 4, o => o.EnableDebugLogging = 1 ).Text );
			Assert.Equal( 1, Config( "Debug" ) );
			// Enabling sets Debug to 1 and uncomments the listener again.
			Assert.Matches( "<listeners>\\s*<add name=\"log\"", File.ReadAllText( config ) );
		}

		[Fact]
		public void KeepingCopiesGoesToProductConfigOnExchange2007AndLaterAndToTheRegistryBefore()
		{
			string productConfig = Path.Combine( m_host.ProductPath, "Data", "product.config" );

			Assert.StartsWith( CHANGES_APPLIED, Run( 4, o => o.KeepEmailCopy = 1 ).Text );
			Assert.Contains( "<add key=\"SourceArchives\" value=\"1\" />", File.ReadAllText( productConfig ) );
			// With modExch 4 the setting goes to product.config and SinkMailArchive stays 0; with
			// 1 it goes to the registry.
			Assert.Equal( 0, Config( "SinkMailArchive" ) );

			Assert.StartsWith( CHANGES_APPLIED, Run( 1, o => o.KeepEmailCopy = 1 ).Text );
			Assert.Equal( 1, Config( "SinkMailArchive" ) );

			Assert.StartsWith( CHANGES_APPLIED, Run( 4, o => o.KeepEmailCopy = 0 ).Text );
			Assert.Contains( "<add key=\"SourceArchives\" value=\"0\" />", File.ReadAllText( productConfig ) );
		}

		[Fact]
		public void MEProcSwitchesTheAgentsAndRefusesOtherArguments()
		{
			// Main takes one switch, matched without regard to case: -DISABLE and -enable both
			// return 0 and switch all four agents.
			Assert.Equal( 0, MEProcessingOperations.Main( new[] { "-DISABLE" } ) );
			Assert.Equal( 4, StandIn( "transportagents.txt" ).Split( '\n' ).Count( l => l.Contains( "Agent\tFalse" ) ) );
			Assert.Equal( 0, MEProcessingOperations.Main( new[] { "-enable" } ) );
			Assert.Equal( 4, StandIn( "transportagents.txt" ).Split( '\n' ).Count( l => l.Contains( "Agent\tTrue" ) ) );

			// Refusals have distinct codes: -1 for a blank argument, -2 for none and -3 for an
			// unknown switch.
			Assert.Equal( -1, MEProcessingOperations.Main( new[] { "  " } ) );
			Assert.Equal( -2, MEProcessingOperations.Main( new string[ 0 ] ) );
			Assert.Equal( -3, MEProcessingOperations.Main( new[] { "-on" } ) );
		}
	}
}
