using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// Runs e2k7wiz.exe's Main in an application domain of its own, whose .config is the shipped
	/// one pointed at the test host, and works the wizard's pages on its UI thread.
	/// </summary>
	public class WizardDriver : MarshalByRefObject
	{
		private Thread m_main;
		/// <summary>What Main threw, if it did.</summary>
		public string Error;

		public void Start( string[] args )
		{
			MethodInfo main = typeof( E2007Install.program ).GetMethod( "Main", BindingFlags.NonPublic | BindingFlags.Static );
			m_main = new Thread( () =>
			{
				try
				{
					main.Invoke( null, new object[] { args } );
				}
				catch( TargetInvocationException e )
				{
					Error = e.InnerException.ToString();
				}
			} );
			m_main.SetApartmentState( ApartmentState.STA );
			m_main.IsBackground = true;
			m_main.Start();
		}

		/// <summary>Whether Main has returned within the given seconds.</summary>
		public bool Ended( int seconds )
		{
			return m_main.Join( seconds * 1000 );
		}

		/// <summary>
		/// The open windows. The wizard's UI thread may open or close one while this thread reads
		/// the list, which then throws: it is read again.
		/// </summary>
		private static Form[] OpenForms()
		{
			for( ; ; )
			{
				try
				{
					return Application.OpenForms.Cast<Form>().ToArray();
				}
				catch( InvalidOperationException )
				{
				}
			}
		}

		private static Form Find( Func<Form, bool> match )
		{
			for( int wait = 0; wait < 300; wait++ )
			{
				Form form = OpenForms().FirstOrDefault( match );
				if( form != null && form.IsHandleCreated )
					return form;
				Thread.Sleep( 100 );
			}
			throw new TimeoutException( "no such window: " + string.Join( ", ", OpenForms().Select( f => f.GetType().Name + " " + f.GetType().GetField( "msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance )?.GetValue( f ) ) ) );
		}

		private static Wizard.UI.WizardSheet Sheet
		{
			get { return ( Wizard.UI.WizardSheet ) Find( f => f is Wizard.UI.WizardSheet ); }
		}

		/// <summary>
		/// Waits until the sheet shows the named page, set up by its SetActive, as the pages that
		/// move on by themselves do.
		/// </summary>
		public void WaitFor( string page )
		{
			Wizard.UI.WizardSheet sheet = Sheet;
			for( int wait = 0; ( string ) sheet.Invoke( new Func<string>( () => sheet.CurrentPage?.Visible == true ? sheet.CurrentPage.Name : null ) ) != page; wait++ )
			{
				if( wait == 600 )
					throw new TimeoutException( "the wizard stays on another page than " + page + ": " + string.Join( ", ", OpenForms().Select( f => f.GetType().Name + " " + f.GetType().GetField( "msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance )?.GetValue( f ) ) ) + " " + sheet.Invoke( new Func<string>( () => sheet.CurrentPage?.Name ) ) );
				Thread.Sleep( 100 );
			}
		}

		/// <summary>Sets a control of the current page: a text, a check or a list's choice.</summary>
		public void Set( string control, object value )
		{
			Wizard.UI.WizardSheet sheet = Sheet;
			sheet.Invoke( new MethodInvoker( () =>
			{
				object c = sheet.CurrentPage.GetType().GetField( control, BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( sheet.CurrentPage );
				if( c is ButtonBase && value is bool )
				{
					if( c is RadioButton )
					{
						( ( RadioButton ) c ).Checked = true;
						( ( RadioButton ) c ).PerformClick();
					}
					else
						( ( CheckBox ) c ).Checked = ( bool ) value;
				}
				else if( c is ComboBox )
					( ( ComboBox ) c ).SelectedIndex = ( int ) value;
				else
					( ( Control ) c ).Text = ( string ) value;
			} ) );
		}

		/// <summary>Clicks a button of the current page, or the sheet's "Next", "Back" or "Finish", without waiting.</summary>
		public void Click( string button )
		{
			Wizard.UI.WizardSheet sheet = Sheet;
			sheet.BeginInvoke( new MethodInvoker( () =>
			{
				FieldInfo field = sheet.CurrentPage.GetType().GetField( button, BindingFlags.NonPublic | BindingFlags.Instance );
				if( field != null )
					( ( Button ) field.GetValue( sheet.CurrentPage ) ).PerformClick();
				else
					( ( Wizard.UI.WizardButton ) typeof( Wizard.UI.WizardSheet ).GetProperty( button + "Button", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly ).GetValue( sheet ) ).PerformClick();
			} ) );
		}

		/// <summary>Waits for a message box, answers it, waits until it has closed and returns its text.</summary>
		public string Message( DialogResult answer = DialogResult.OK )
		{
			Form box = Find( f => f.GetType().Name == "MessageBoxForm" );
			string text = ( string ) box.GetType().GetField( "msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( box );
			box.BeginInvoke( new MethodInvoker( () => box.DialogResult = answer ) );
			// Gone before the next box is looked for, which would otherwise find this one again.
			for( int wait = 0; OpenForms().Contains( box ) && wait < 300; wait++ )
				Thread.Sleep( 100 );
			return text;
		}
	}

	[Collection( "Host" )]
	public class WizardTests : IDisposable
	{
		private readonly HostFixture m_host;
		private readonly string m_config;
		private AppDomain m_domain;
		private WizardDriver m_wizard;

		public WizardTests( HostFixture host )
		{
			m_host = host;
			// The wizard reads registrykey.ini beside its exe.
			File.Copy( Path.Combine( host.HostDir, "stubs", "data", "registrykey.ini" ), Path.Combine( host.HostDir, "registrykey.ini" ), true );
			m_config = Path.Combine( host.ProductPath, "e2k7wiz.exe.config" );
			XmlDocument doc = new XmlDocument();
			doc.Load( Path.Combine( host.HostDir, "e2k7wiz.exe.config" ) );
			( ( XmlElement ) doc.SelectSingleNode( "//appSettings/add[@key='ProductPath']" ) ).SetAttribute( "value", host.ProductPath );
			XmlElement client = ( XmlElement ) doc.SelectSingleNode( "//client/wellknown" );
			client.SetAttribute( "url", client.GetAttribute( "url" ).Replace( ":8085/", ":" + host.Port + "/" ) );
			doc.Save( m_config );
		}

		/// <summary>Starts e2k7wiz.exe with the given arguments, as a new process of its own would.</summary>
		private void Run( params string[] args )
		{
			if( m_domain != null )
				AppDomain.Unload( m_domain );
			m_domain = AppDomain.CreateDomain( "e2k7wiz", null, new AppDomainSetup { ApplicationBase = m_host.HostDir, ConfigurationFile = m_config } );
			m_wizard = ( WizardDriver ) m_domain.CreateInstanceAndUnwrap( typeof( WizardDriver ).Assembly.FullName, typeof( WizardDriver ).FullName );
			m_wizard.Start( args );
		}

		public void Dispose()
		{
			if( !m_wizard.Ended( 0 ) )
			{
				m_wizard.Click( "Cancel" );
				m_wizard.Message( DialogResult.Yes );
				m_wizard.Ended( 30 );
			}
			AppDomain.Unload( m_domain );
		}

		private string[] Agents()
		{
			return File.ReadAllLines( Path.Combine( m_host.StandInDir, "transportagents.txt" ) ).Where( l => l.StartsWith( "Landetro" ) ).Select( l => string.Join( "\t", l.Split( '\t' ).Take( 2 ) ) ).OrderBy( l => l ).ToArray();
		}

		private static readonly string[] Installed = { "LandetroAsRtRoutedAgent\tTrue", "LandetroAsRtSubmittedAgent\tTrue", "LandetroAsSmtp2Agent\tTrue", "LandetroAsSmtpAgent\tTrue" };

		/// <summary>
		/// Installs the agents on the installation page, which moves on by itself once the services
		/// are restarted, and finishes without opening the guide or the Dashboard.
		/// </summary>
		private void InstallAndFinish()
		{
			m_wizard.WaitFor( "E2k7InstallationPage" );
			m_wizard.Click( "Next" );
			m_wizard.WaitFor( "CompletePage" );
			m_wizard.Set( "checkBoxLaunchQuickStartGuide", false );
			m_wizard.Set( "checkBoxLaunchDashboard", false );
			m_wizard.Click( "Finish" );
			Assert.True( m_wizard.Ended( 30 ) );
		}

		[Fact]
		public void UninstallRemovesTheAgentsWithoutAWindow()
		{
			Run( "uninstall" );
			Assert.True( m_wizard.Ended( 60 ) );
			Assert.Empty( Agents() );

			// With no argument, the upgrade installs them again.
			Run();
			m_wizard.WaitFor( "WelcomePage" );
			m_wizard.Click( "Next" );
			InstallAndFinish();
			Assert.Equal( Installed, Agents() );
		}

		[Fact]
		public void WithoutTheProductsRegistryKeyTheWizardEndsAtOnce()
		{
			string ini = Path.Combine( m_host.HostDir, "registrykey.ini" );
			File.WriteAllText( ini, "[registrykey]\r\n" );
			try
			{
				Run();
				Assert.True( m_wizard.Ended( 30 ) );
				Assert.Null( m_wizard.Error );
			}
			finally
			{
				File.Copy( Path.Combine( m_host.HostDir, "stubs", "data", "registrykey.ini" ), ini, true );
			}
		}

		[Fact]
		public void ACleanInstallStoresTheConfigurationAndInstallsTheAgents()
		{
			File.WriteAllText( Path.Combine( m_host.StandInDir, "transportagents.txt" ), "" );
			// The site's folder, as the installer leaves it.
			Directory.CreateDirectory( Path.Combine( m_host.ProductPath, "Quarantine", "wwwroot" ) );
			Run( "clean" );
			m_wizard.WaitFor( "WelcomePage" );
			m_wizard.Click( "Next" );

			m_wizard.WaitFor( "DNSServerPage" );
			m_wizard.Set( "radioButtonDNSUserAlternate", true );
			m_wizard.Set( "textBoxDNSServer", "" );
			m_wizard.Click( "Next" );
			Assert.Equal( "Enter the address of the DNS server.", m_wizard.Message() );
			m_wizard.Set( "textBoxDNSServer", "127.0.0.1" );
			m_wizard.Click( "Next" );

			m_wizard.WaitFor( "InternetConnectivityPage" );
			m_wizard.Set( "radioButtonConnectProxy", true );
			m_wizard.Click( "Next" );
			Assert.Equal( "Configure the proxy server first.", m_wizard.Message() );
			m_wizard.Set( "radioButtonConnectDirect", true );
			m_wizard.Click( "Next" );
			// The Exchange settings are read, then the page moves on by itself.
			m_wizard.WaitFor( "AcceptedDomainPage" );
			m_wizard.Click( "Next" );
			m_wizard.WaitFor( "SMTPServerPage" );
			m_wizard.Set( "radioButtonNotPerimeterServer", true );
			m_wizard.Click( "Next" );
			Assert.Equal( "Add the addresses of the perimeter SMTP servers.", m_wizard.Message() );
			m_wizard.Set( "radioButtonPerimeterServer", true );
			m_wizard.Click( "Next" );
			m_wizard.WaitFor( "DefaultASActionPage" );
			m_wizard.Set( "comboBoxDefaultAction", 1 );
			m_wizard.Set( "textBoxForwardEmail", "not an address" );
			m_wizard.Click( "Next" );
			Assert.Equal( "Enter a valid e-mail address.", m_wizard.Message() );
			m_wizard.Set( "comboBoxDefaultAction", 2 );
			m_wizard.Set( "textBoxSaveDiskFolder", Path.Combine( m_host.ProductPath, "no-such-folder" ) );
			m_wizard.Click( "Next" );
			Assert.Equal( "Enter a valid folder.", m_wizard.Message() );
			m_wizard.Set( "comboBoxDefaultAction", 0 );
			m_wizard.Click( "Next" );
			InstallAndFinish();

			Assert.Equal( Installed, Agents() );
			SelraNix.ML.MECS.IConfiguration configuration = SelraNix.ML.MECS.Configuration.CreateInstance();
			configuration.WriteRefresh();
			Assert.Equal( new[] { "corp.example" }, configuration.GetLocalDomains().Cast<string>() );
			Assert.Equal( 4, configuration.GetModExch() );
			XDocument stored = XDocument.Load( Path.Combine( m_host.ProductPath, "Data", "configuration.xml" ) );
			Func<string, string> setting = name => ( string ) stored.Root.Elements( "setting" ).Single( e => ( string ) e.Attribute( "name" ) == name );
			Assert.Equal( "127.0.0.1", setting( "DNSServer.Name" ) );
			Assert.Equal( "False", setting( "ProxySettings.Enabled" ) );
			Assert.Equal( "0", setting( "EDTNotperimetersmtp" ) );
			Assert.Equal( 2048, configuration.GetActionFlag( "spamscore" ) );
			Assert.Contains( "/SpamQuarantine", configuration.GetQuarantineURL() );
			XElement folder = XDocument.Load( Path.Combine( m_host.StandInDir, "iis.xml" ) ).Descendants( "virtualDirectory" ).Single( v => ( string ) v.Attribute( "path" ) == "/SpamQuarantine" );
			Assert.True( Directory.Exists( ( string ) folder.Attribute( "physicalPath" ) ) );
		}

		[Fact]
		public void MoveToExchangeGrantsImpersonationAndStoresTheAccount()
		{
			Run( "movetoexch" );
			m_wizard.WaitFor( "MoveToExchangePage" );
			m_wizard.Set( "radioButtonUseFollowingUser", true );
			m_wizard.Set( "textBoxUser", "bob" );
			m_wizard.Set( "textBoxPassword", "bob-secret" );
			m_wizard.Click( "buttonSetImpersonation" );
			Assert.Equal( "Enter the user as DOMAIN\\user.", m_wizard.Message() );
			m_wizard.Set( "textBoxUser", "CORP\\bob" );
			m_wizard.Click( "buttonSetImpersonation" );
			Assert.Equal( "The impersonation right was granted.", m_wizard.Message() );
			Assert.Contains( "LANDETRO_MRA_UMP", File.ReadAllText( Path.Combine( m_host.StandInDir, "roleassignments.txt" ) ) );

			m_wizard.Set( "textBoxUser", "CORP\\nobody" );
			m_wizard.Click( "Finish" );
			Assert.Equal( "The user does not exist.", m_wizard.Message() );
			m_wizard.Set( "textBoxUser", "CORP\\bob" );
			m_wizard.Click( "Finish" );
			Assert.True( m_wizard.Ended( 30 ) );
			SelraNix.ML.MECS.IConfiguration configuration = SelraNix.ML.MECS.Configuration.CreateInstance();
			configuration.WriteRefresh();
			configuration.GetMoveToExchangeUsernamePassword( out string user, out string password );
			Assert.Equal( "CORP\\bob", user );
			Assert.NotEqual( "bob-secret", password );

			// Or a user of its own, made with a mailbox.
			Run( "movetoexch" );
			m_wizard.WaitFor( "MoveToExchangePage" );
			m_wizard.Set( "radioButtonCreateUser", true );
			m_wizard.Click( "Finish" );
			// The impersonation right moves from bob to the new user once it is confirmed.
			Assert.Equal( "The role assignment Bob Jones exists. Delete it?", m_wizard.Message( DialogResult.Yes ) );
			Assert.True( m_wizard.Ended( 30 ) );
			// Made again, the user keeps the wizard's own assignment without a question.
			Run( "movetoexch" );
			m_wizard.WaitFor( "MoveToExchangePage" );
			m_wizard.Set( "radioButtonCreateUser", true );
			m_wizard.Click( "Finish" );
			Assert.True( m_wizard.Ended( 30 ) );
			configuration.WriteRefresh();
			configuration.GetMoveToExchangeUsernamePassword( out user, out password );
			Assert.EndsWith( "ME_MOVEEXCH_USER", user );
			Assert.Single( Directory.GetDirectories( Path.Combine( m_host.StandInDir, "mailboxes" ), "*ME_MOVEEXCH_USER@*" ) );
		}

		[Fact]
		public void TheDNSTestAsksTheNamedServer()
		{
			using( Process dns = Process.Start( new ProcessStartInfo( "dnsmasq", "--no-daemon --listen-address=127.0.0.1 --bind-interfaces --port=53 --no-resolv --no-hosts --address=/vendor.example/192.0.2.10" ) { UseShellExecute = false } ) )
			{
				try
				{
					Run( "clean" );
					m_wizard.WaitFor( "WelcomePage" );
					m_wizard.Click( "Next" );
					m_wizard.WaitFor( "DNSServerPage" );
					m_wizard.Set( "radioButtonDNSUserAlternate", true );
					m_wizard.Set( "textBoxDNSServer", "127.0.0.1" );
					m_wizard.Click( "buttonTestDNSServer" );
					Assert.Equal( "The DNS server answered.", m_wizard.Message() );
				}
				finally
				{
					dns.Kill();
				}
			}
		}
	}
}
