// Stand-in for the Windows service control manager behind System.ServiceProcess. The services
// are the lines of services.txt in the folder named by STANDIN_DIR: name, display name, status
// (Running or Stopped), start mode (Automatic, Manual or Disabled) and the names of the services
// that depend on it, comma-separated, all separated by tabs. A service the file does not list
// counts as installed, running and automatic, with no dependents, until a change writes it there.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7
	}

	public enum ServiceStartMode
	{
		Automatic = 2,
		Manual = 3,
		Disabled = 4
	}

	public class ServiceController : Component
	{
		private static readonly object s_lock = new object();

		public ServiceController()
		{
		}

		public ServiceController( string name )
		{
			ServiceName = name;
		}

		public string ServiceName { get; set; }

		private static string FilePath
		{
			get { return Path.Combine( Environment.GetEnvironmentVariable( "STANDIN_DIR" ) ?? ".", "services.txt" ); }
		}

		/// <summary>Each line's fields: name, display name, status, start mode, dependents.</summary>
		private static List<string[]> Load()
		{
			List<string[]> services = new List<string[]>();
			if( File.Exists( FilePath ) )
			{
				foreach( string line in File.ReadAllLines( FilePath ) )
				{
					if( line.Trim().Length > 0 && !line.StartsWith( "#" ) )
						services.Add( ( line + "\t\t\t\t" ).Split( '\t' ).Take( 5 ).ToArray() );
				}
			}
			return services;
		}

		private string[] Entry( List<string[]> services )
		{
			string[] entry = services.FirstOrDefault( s => string.Equals( s[ 0 ], ServiceName, StringComparison.OrdinalIgnoreCase ) );
			if( entry == null )
			{
				entry = new[] { ServiceName, ServiceName, "Running", "Automatic", "" };
				services.Add( entry );
			}
			return entry;
		}

		private string Read( int field )
		{
			lock( s_lock )
				return Entry( Load() )[ field ];
		}

		private void Write( int field, string value )
		{
			lock( s_lock )
			{
				List<string[]> services = Load();
				Entry( services )[ field ] = value;
				File.WriteAllLines( FilePath, services.Select( s => string.Join( "\t", s ) ) );
			}
		}

		public string DisplayName { get { return Read( 1 ); } }

		public ServiceControllerStatus Status { get { return ( ServiceControllerStatus ) Enum.Parse( typeof( ServiceControllerStatus ), Read( 2 ) ); } }

		public ServiceStartMode StartType { get { return ( ServiceStartMode ) Enum.Parse( typeof( ServiceStartMode ), Read( 3 ) ); } }

		public ServiceController[] DependentServices
		{
			get { return Read( 4 ).Split( new[] { ',' }, StringSplitOptions.RemoveEmptyEntries ).Select( n => new ServiceController( n.Trim() ) ).ToArray(); }
		}

		/// <summary>As Windows does, the services that depend on this one stop first.</summary>
		public void Stop()
		{
			if( Status != ServiceControllerStatus.Running )
				throw new InvalidOperationException( "Cannot stop " + ServiceName + ": it is not started." );
			foreach( ServiceController dependent in DependentServices )
			{
				if( dependent.Status == ServiceControllerStatus.Running )
					dependent.Stop();
			}
			Write( 2, "Stopped" );
		}

		public void Start()
		{
			if( StartType == ServiceStartMode.Disabled )
				throw new InvalidOperationException( "Cannot start service " + ServiceName + ": it is disabled." );
			Write( 2, "Running" );
		}

		public void WaitForStatus( ServiceControllerStatus desiredStatus, TimeSpan timeout )
		{
			DateTime end = DateTime.Now + timeout;
			while( Status != desiredStatus )
			{
				if( DateTime.Now > end )
					throw new System.TimeoutException( "Time out has expired and the operation has not been completed." );
				Thread.Sleep( 250 );
			}
		}

		public void Close()
		{
		}
	}
}
