// Stand-in for WMI behind System.Management: the Win32_Service class, whose objects are the
// services of the service control manager stand-in (System.ServiceProcess).
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementPath
	{
		public ManagementPath( string path )
		{
			Path = path;
		}

		public string Path { get; private set; }
	}

	public class ManagementObject
	{
		private readonly ServiceController m_service;

		/// <summary>Only "Win32_Service.Name='…'" paths name an object here.</summary>
		public ManagementObject( ManagementPath path )
		{
			Match m = Regex.Match( path.Path, @"^Win32_Service\.Name='(.*)'$", RegexOptions.IgnoreCase );
			if( !m.Success )
				throw new ManagementException( "Not found" );
			m_service = new ServiceController( m.Groups[ 1 ].Value );
		}

		/// <summary>Win32_Service's StartMode: "Auto", "Manual" or "Disabled".</summary>
		public object this[ string propertyName ]
		{
			get
			{
				if( !string.Equals( propertyName, "StartMode", StringComparison.OrdinalIgnoreCase ) )
					throw new ManagementException( "Not found" );
				ServiceStartMode mode = m_service.StartType;
				return mode == ServiceStartMode.Automatic ? "Auto" : mode.ToString();
			}
		}
	}

	public class ManagementException : SystemException
	{
		public ManagementException( string message )
			: base( message )
		{
		}
	}
}
