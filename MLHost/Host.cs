using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;

using ML.Remoting;
using SelraNix.ML.QAS;
using Mono.Unix;
using Mono.Unix.Native;

namespace ML.Svc
{
	/// <summary>
	/// The service host: configures remoting from its .config, publishes the configuration, the
	/// notification, the central-settings, the Dashboard's and the saved-search services, then creates, publishes
	/// and starts the remoting components and service plug-ins its appSettings name, runs the
	/// action plug-ins on the items of the middle queue, and stops them all on exit.
	/// </summary>
	public class Host : MarshalByRefObject, IServiceHost, IHost
	{
		private const string CATEGORY = "MLHost";

		private readonly List<IRemotingComponent> m_components = new List<IRemotingComponent>();
		private readonly List<IServicePlugin> m_plugins = new List<IServicePlugin>();
		private ActionPipeline m_pipeline;

		public static void Main( string[] args )
		{
			Host host = new Host();
			host.Start();
			Console.WriteLine( "MLHost started; press Enter or send SIGTERM to stop." );
			// Blocks until Enter, SIGTERM or SIGINT. Stop always runs afterwards.
			WaitForExit();
			host.Stop();
		}

		private static void WaitForExit()
		{
			ManualResetEvent exit = new ManualResetEvent( false );
			// ReadLine gives null when standard input is closed, for example when run detached, so
			// closed input never ends the host. Both threads are background threads and cannot
			// keep the process alive.
			new Thread( () => { if( Console.ReadLine() != null ) exit.Set(); } ) { IsBackground = true }.Start();
			new Thread( () =>
			{
				UnixSignal.WaitAny( new[] { new UnixSignal( Signum.SIGTERM ), new UnixSignal( Signum.SIGINT ) } );
				exit.Set();
			} ) { IsBackground = true }.Start();
			exit.WaitOne();
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public string ProductPath { get; private set; }

		/// <summary>
		/// The entries of a ';'-separated appSettings list, each "type, assembly" with an optional
		/// "=uri" to publish the instance at.
		/// </summary>
		private static IEnumerable<string[]> GetEntries( string key )
		{
			// A missing key gives no entries. "A.B, Asm=B.rem;C.D, Asm" gives {"A.B, Asm",
			// "B.rem"} and {"C.D, Asm"}.
			foreach( string entry in ( ConfigurationManager.AppSettings[ key ] ?? "" ).Split( ';' ) )
			{
				if( entry.Trim().Length > 0 )
					yield return entry.Split( '=' );
			}
		}

		private static object Create( string typeName )
		{
			// An unknown type throws, which aborts Start. The second argument allows a non-public
			// constructor.
			return Activator.CreateInstance( Type.GetType( typeName.Trim(), true ), true );
		}

		public void Start()
		{
			string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			// Channels must exist before the objects below are published.
			RemotingConfiguration.Configure( configFile, false );
			ProductPath = ConfigurationManager.AppSettings[ "ProductPath" ];
			Trace.WriteLine( "Starting in " + ProductPath, CATEGORY );

			// The configuration is created and published first because the other services take it.
			ConfigurationService config = new ConfigurationService( Path.Combine( ProductPath, "Data", "configuration.xml" ), ProductPath );
			RemotingServices.Marshal( config, "Configuration.rem" );
			RemotingServices.Marshal( new NotificationService( config, ProductPath ), "NotificationServices.rem" );
			RemotingHelper central = new RemotingHelper( config );
			RemotingServices.Marshal( central, "RemotingHelper.rem" );
			RemotingServices.Marshal( new DashboardService( config, central, ProductPath ), "MEDashBoardPlugin.rem" );
			RemotingServices.Marshal( new QuarantineStore( config ), "QuarantineStore.rem" );

			foreach( string[] entry in GetEntries( "RemotingComponents" ) )
			{
				IRemotingComponent component = ( IRemotingComponent ) Create( entry[ 0 ] );
				// A component that fails Init is neither published nor un-initialised at Stop. An
				// exception here aborts Start.
				if( !component.Init( Path.GetDirectoryName( configFile ) ) )
				{
					Trace.WriteLine( "ERROR: " + entry[ 0 ] + " did not initialise", CATEGORY );
					continue;
				}
				if( entry.Length > 1 )
					RemotingServices.Marshal( ( MarshalByRefObject ) component, entry[ 1 ].Trim() );
				m_components.Add( component );
			}

			foreach( string[] entry in GetEntries( "ServicePlugins" ) )
			{
				IServicePlugin plugin = ( IServicePlugin ) Create( entry[ 0 ] );
				// Start runs only after a successful Init. Only plugins that started are stopped
				// at Stop.
				if( plugin.Init( this ) && plugin.Start() )
					m_plugins.Add( plugin );
				else
					Trace.WriteLine( "ERROR: " + plugin.GetPluginName() + " did not start", CATEGORY );
			}

			List<IPlugin> actions = new List<IPlugin>();
			foreach( string[] entry in GetEntries( "ActionPlugins" ) )
			{
				IPlugin plugin = ( IPlugin ) Create( entry[ 0 ] );
				bool ready;
				// Only action plugins have Init exceptions caught. A failing one is left out of
				// the pipeline.
				try
				{
					ready = plugin.Init( this );
				}
				catch( Exception e )
				{
					Trace.WriteLine( "ERROR: " + e, CATEGORY );
					ready = false;
				}
				if( ready )
					actions.Add( plugin );
				else
					Trace.WriteLine( "ERROR: " + entry[ 0 ] + " did not initialise", CATEGORY );
			}
			m_pipeline = new ActionPipeline( Path.Combine( ProductPath, "MiddleQueue" ), actions );
		}

		public void Stop()
		{
			// The pipeline stops first so no queued item reaches a plugin that has already
			// stopped.
			m_pipeline.Stop();
			foreach( IServicePlugin plugin in m_plugins )
				plugin.Stop();
			foreach( IRemotingComponent component in m_components )
				component.UnInit();
			// RegisteredChannels returns an array, so unregistering inside the loop is allowed.
			foreach( IChannel channel in ChannelServices.RegisteredChannels )
			{
				if( channel is IChannelReceiver )
					( ( IChannelReceiver ) channel ).StopListening( null );
				ChannelServices.UnregisterChannel( channel );
			}
			Trace.WriteLine( "Stopped", CATEGORY );
		}
	}
}
