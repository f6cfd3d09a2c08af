using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Xml;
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
		public readonly int Port;
		private readonly AppDomain m_domain;
		private readonly ML.Svc.Host m_host;

		public HostFixture()
		{
			string hostDir = Path.GetDirectoryName( new Uri( typeof( ML.Svc.Host ).Assembly.CodeBase ).LocalPath );
			ProductPath = Path.Combine( Path.GetTempPath(), "mlhost-" + Guid.NewGuid().ToString( "N" ) ) + Path.DirectorySeparatorChar;
			CopyFolder( Path.Combine( hostDir, "Templates" ), Path.Combine( ProductPath, "Templates" ) );

			TcpListener probe = new TcpListener( IPAddress.Loopback, 0 );
			probe.Start();
			Port = ( ( IPEndPoint ) probe.LocalEndpoint ).Port;
			probe.Stop();

			string configFile = Path.Combine( ProductPath, "MLHost.exe.config" );
			File.WriteAllText( configFile, File.ReadAllText( Path.Combine( hostDir, "MLHost.exe.config" ) ).Replace( ":8085/", ":" + Port + "/" ).Replace( "\"8085\"", "\"" + Port + "\"" ) );
			XmlDocument config = new XmlDocument();
			config.Load( configFile );
			( ( XmlElement ) config.SelectSingleNode( "/configuration/appSettings/add[@key='ProductPath']" ) ).SetAttribute( "value", ProductPath );
			config.Save( configFile );

			ChannelServices.RegisterChannel( new TcpClientChannel(), false );
			foreach( XmlElement client in config.SelectNodes( "//client/wellknown" ) )
				RemotingConfiguration.RegisterWellKnownClientType( Type.GetType( client.GetAttribute( "type" ), true ), client.GetAttribute( "url" ) );

			m_domain = AppDomain.CreateDomain( "MLHost", null, new AppDomainSetup { ApplicationBase = hostDir, ConfigurationFile = configFile } );
			m_host = ( ML.Svc.Host ) m_domain.CreateInstanceAndUnwrap( "MLHost", "ML.Svc.Host" );
			m_host.Start();
		}

		private static void CopyFolder( string from, string to )
		{
			Directory.CreateDirectory( to );
			foreach( string file in Directory.GetFiles( from ) )
				File.Copy( file, Path.Combine( to, Path.GetFileName( file ) ) );
		}

		public T Get<T>( string uri )
		{
			return ( T ) Activator.GetObject( typeof( T ), "tcp://127.0.0.1:" + Port + "/" + uri );
		}

		public void Dispose()
		{
			m_host.Stop();
			AppDomain.Unload( m_domain );
			Directory.Delete( ProductPath, true );
		}
	}

	[CollectionDefinition( "Host" )]
	public class HostCollection : ICollectionFixture<HostFixture>
	{
	}
}
