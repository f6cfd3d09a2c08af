using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// Runs the service host as MLHost.exe's Main does, in an application domain of its own whose
	/// .config is the shipped one with a free port and a temporary product folder. This domain
	/// plays a client program: it registers the same well-known client types.
	/// </summary>
	public sealed class HostFixture : IDisposable
	{
		public readonly string ProductPath;
		/// <summary>The stand-ins' state, seeded from stubs/data.</summary>
		public readonly string StandInDir;
		public readonly int Port;
		/// <summary>The folder MLHost.exe and the files it ships are in.</summary>
		public readonly string HostDir;
		private readonly string m_configFile;
		private AppDomain m_domain;
		private ML.Svc.Host m_host;

		public HostFixture()
		{
			HostDir = Path.GetDirectoryName( new Uri( typeof( ML.Svc.Host ).Assembly.CodeBase ).LocalPath );
			ProductPath = Path.Combine( Path.GetTempPath(), "mlhost-" + Guid.NewGuid().ToString( "N" ) ) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory( Path.Combine( ProductPath, "Templates" ) );
			foreach( string file in Directory.GetFiles( Path.Combine( HostDir, "Templates" ) ) )
				File.Copy( file, Path.Combine( ProductPath, "Templates", Path.GetFileName( file ) ) );

			// The stand-ins' state and the registry, as the start commands seed them; the programs
			// started here find Exchange's tools and MEProc.exe on the PATH.
			System.Diagnostics.Process.Start( "sh", "\"" + Path.Combine( HostDir, "stubs", "seed.sh" ) + "\" \"" + ProductPath + "\"" ).WaitForExit();
			StandInDir = Path.Combine( ProductPath, "standin" );
			Environment.SetEnvironmentVariable( "STANDIN_DIR", StandInDir );
			Environment.SetEnvironmentVariable( "MONO_REGISTRY_PATH", Path.Combine( ProductPath, "registry" ) );
			Environment.SetEnvironmentVariable( "PATH", Path.Combine( HostDir, "stubs", "Exchange", "tools" ) + Path.PathSeparator + Environment.GetEnvironmentVariable( "PATH" ) );
			Directory.CreateDirectory( Path.Combine( ProductPath, "Data" ) );
			File.Copy( Path.Combine( HostDir, "Data", "product.config" ), Path.Combine( ProductPath, "Data", "product.config" ) );
			File.Copy( Path.Combine( HostDir, "MEProc.exe" ), Path.Combine( ProductPath, "MEProc.exe" ) );

			TcpListener probe = new TcpListener( IPAddress.Loopback, 0 );
			probe.Start();
			Port = ( ( IPEndPoint ) probe.LocalEndpoint ).Port;
			probe.Stop();

			m_configFile = Path.Combine( ProductPath, "MLHost.exe.config" );
			File.WriteAllText( m_configFile, File.ReadAllText( Path.Combine( HostDir, "MLHost.exe.config" ) ).Replace( ":8085/", ":" + Port + "/" ).Replace( "\"8085\"", "\"" + Port + "\"" ) );
			XmlDocument config = new XmlDocument();
			config.Load( m_configFile );
			( ( XmlElement ) config.SelectSingleNode( "/configuration/appSettings/add[@key='ProductPath']" ) ).SetAttribute( "value", ProductPath );
			// The quarantine digest goes out on each tick, not at its scheduled hours.
			( ( XmlElement ) config.SelectSingleNode( "/configuration/appSettings/add[@key='QuarDigestTesting']" ) ).SetAttribute( "value", "1" );
			config.Save( m_configFile );

			ChannelServices.RegisterChannel( new TcpClientChannel(), false );
			foreach( XmlElement client in config.SelectNodes( "//client/wellknown" ) )
				RemotingConfiguration.RegisterWellKnownClientType( Type.GetType( client.GetAttribute( "type" ), true ), client.GetAttribute( "url" ) );
			Start();
		}

		/// <summary>Starts the host, as MLHost.exe's Main does, and waits until it answers.</summary>
		public void Start()
		{
			m_domain = AppDomain.CreateDomain( "MLHost", null, new AppDomainSetup { ApplicationBase = HostDir, ConfigurationFile = m_configFile } );
			m_host = ( ML.Svc.Host ) m_domain.CreateInstanceAndUnwrap( "MLHost", "ML.Svc.Host" );
			m_host.Start();
			// The store opens its database on a thread of its own; it answers once that is done.
			for( int wait = 0; ; wait++ )
			{
				try
				{
					Get<SelraNix.ML.Quar.IQuar>( "Quar.rem" ).GetClockTime();
					return;
				}
				catch( Exception ) when( wait < 100 )
				{
					System.Threading.Thread.Sleep( 100 );
				}
			}
		}

		/// <summary>Stops the host, as SIGTERM does, and unloads it.</summary>
		public void Stop()
		{
			m_host.Stop();
			AppDomain.Unload( m_domain );
		}

		private readonly System.Collections.Generic.List<IDisposable> m_owned = new System.Collections.Generic.List<IDisposable>();

		/// <summary>Disposes of the given object with the host.</summary>
		public T Own<T>( T disposable ) where T : IDisposable
		{
			m_owned.Add( disposable );
			return disposable;
		}

		public void Dispose()
		{
			m_owned.ForEach( d => d.Dispose() );
			Stop();
			Directory.Delete( ProductPath, true );
		}

		/// <summary>
		/// Stops the host and starts it again on the same product folder, with the appSettings
		/// given as names and values changed.
		/// </summary>
		public void Restart( params string[] appSettings )
		{
			XmlDocument config = new XmlDocument();
			config.Load( m_configFile );
			for( int i = 0; i < appSettings.Length; i += 2 )
			{
				XmlElement add = config.CreateElement( "add" );
				add.SetAttribute( "key", appSettings[ i ] );
				add.SetAttribute( "value", appSettings[ i + 1 ] );
				config.SelectSingleNode( "/configuration/appSettings" ).AppendChild( add );
			}
			config.Save( m_configFile );
			Stop();
			Start();
		}

		public T Get<T>( string uri )
		{
			return ( T ) Activator.GetObject( typeof( T ), "tcp://127.0.0.1:" + Port + "/" + uri );
		}

		/// <summary>
		/// Stores settings in the configuration file, as an administrator edits it: a value, or an
		/// array for a list.
		/// </summary>
		public void Configure( params object[] namesAndValues )
		{
			string file = Path.Combine( ProductPath, "Data", "configuration.xml" );
			Directory.CreateDirectory( Path.GetDirectoryName( file ) );
			XDocument doc = File.Exists( file ) ? XDocument.Load( file ) : new XDocument( new XElement( "configuration" ) );
			for( int i = 0; i < namesAndValues.Length; i += 2 )
			{
				doc.Root.Elements( "setting" ).Where( e => ( string ) e.Attribute( "name" ) == ( string ) namesAndValues[ i ] ).Remove();
				object value = namesAndValues[ i + 1 ];
				doc.Root.Add( new XElement( "setting", new XAttribute( "name", namesAndValues[ i ] ),
					value is string[] ? ( ( string[] ) value ).Select( v => new XElement( "item", v ) ) : ( object ) value.ToString() ) );
			}
			doc.Save( file );
			SelraNix.ML.MECS.Configuration.CreateInstance().WriteRefresh();
		}

		/// <summary>
		/// Fires a timer handler of a remoting component or service plug-in of the host, given by
		/// its type's full name, the given number of times: the quarantine store's
		/// "clockTimer_Elapsed" makes an hour pass on its clock.
		/// </summary>
		public void FireTimer( string typeName, string handler, int times = 1 )
		{
			m_domain.SetData( "host", m_host );
			m_domain.SetData( "target", typeName );
			m_domain.SetData( "handler", handler );
			m_domain.SetData( "times", times );
			m_domain.DoCallBack( FireInHost );
		}

		private static void FireInHost()
		{
			AppDomain domain = AppDomain.CurrentDomain;
			ML.Svc.Host host = ( ML.Svc.Host ) domain.GetData( "host" );
			object target = new[] { "m_components", "m_plugins" }
				.SelectMany( field => ( ( System.Collections.IEnumerable ) typeof( ML.Svc.Host ).GetField( field, BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( host ) ).Cast<object>() )
				.Single( o => o.GetType().FullName == ( string ) domain.GetData( "target" ) );
			MethodInfo handler = target.GetType().GetMethod( ( string ) domain.GetData( "handler" ), BindingFlags.NonPublic | BindingFlags.Instance );
			// A digest plug-in ticks once as it starts, and drops a tick that comes while one runs:
			// this one waits until the plug-in has started and its own tick is over.
			FieldInfo started = target.GetType().GetField( "m_config", BindingFlags.NonPublic | BindingFlags.Instance );
			FieldInfo inProgress = target.GetType().GetField( "m_bInProgress", BindingFlags.NonPublic | BindingFlags.Instance );
			if( inProgress != null )
			{
				for( int wait = 0; started.GetValue( target ) == null && wait < 100; wait++ )
					System.Threading.Thread.Sleep( 100 );
				System.Threading.Thread.Sleep( 200 );
				for( int wait = 0; ( bool ) inProgress.GetValue( target ) && wait < 100; wait++ )
					System.Threading.Thread.Sleep( 100 );
			}
			for( int i = ( int ) domain.GetData( "times" ); i > 0; i-- )
				handler.Invoke( target, new object[ handler.GetParameters().Length ] );
		}

		/// <summary>
		/// Points the pickup folder at a new empty folder and returns it.
		/// </summary>
		public string NewPickupFolder()
		{
			string folder = Path.Combine( ProductPath, "pickup-" + Guid.NewGuid().ToString( "N" ) );
			SelraNix.ML.MECS.Configuration.CreateInstance().SetSMTPPickupFolder( folder );
			return folder;
		}
	}

	[CollectionDefinition( "Host" )]
	public class HostCollection : ICollectionFixture<HostFixture>
	{
	}
}
