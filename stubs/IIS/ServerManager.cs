// Stand-in for IIS's configuration (Microsoft.Web.Administration): the web sites, their bindings
// and virtual directories are in iis.xml in the folder named by STANDIN_DIR:
// <iis><site id="1" name="Default Web Site" binding="http://127.0.0.1:8080"><virtualDirectory
// path="/SpamQuarantine" physicalPath="..." requireSsl="false" /></site></iis>.
// IIS counts as installed when the file exists; CommitChanges writes it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
	public class VirtualDirectory
	{
		public string Path { get; set; }
		public string PhysicalPath { get; set; }
		public bool RequireSsl { get; set; }
	}

	public class Site
	{
		public long Id { get; set; }
		public string Name { get; set; }
		/// <summary>The site's address: scheme, host and port.</summary>
		public string Binding { get; set; }
		public List<VirtualDirectory> VirtualDirectories { get; } = new List<VirtualDirectory>();
	}

	public class ServerManager : IDisposable
	{
		private static string FilePath
		{
			get { return Path.Combine( Environment.GetEnvironmentVariable( "STANDIN_DIR" ) ?? ".", "iis.xml" ); }
		}

		public static bool IsInstalled
		{
			get { return File.Exists( FilePath ); }
		}

		public List<Site> Sites { get; } = new List<Site>();

		public ServerManager()
		{
			if( !IsInstalled )
				throw new InvalidOperationException( "IIS is not installed." );
			foreach( XElement site in XDocument.Load( FilePath ).Root.Elements( "site" ) )
			{
				Site s = new Site { Id = ( long ) site.Attribute( "id" ), Name = ( string ) site.Attribute( "name" ), Binding = ( string ) site.Attribute( "binding" ) };
				s.VirtualDirectories.AddRange( site.Elements( "virtualDirectory" ).Select( v => new VirtualDirectory { Path = ( string ) v.Attribute( "path" ), PhysicalPath = ( string ) v.Attribute( "physicalPath" ), RequireSsl = ( bool? ) v.Attribute( "requireSsl" ) ?? false } ) );
				Sites.Add( s );
			}
		}

		public void CommitChanges()
		{
			new XDocument( new XElement( "iis", Sites.Select( s => new XElement( "site", new XAttribute( "id", s.Id ), new XAttribute( "name", s.Name ), new XAttribute( "binding", s.Binding ),
				s.VirtualDirectories.Select( v => new XElement( "virtualDirectory", new XAttribute( "path", v.Path ), new XAttribute( "physicalPath", v.PhysicalPath ), new XAttribute( "requireSsl", v.RequireSsl ) ) ) ) ) ) ).Save( FilePath );
		}

		public void Dispose()
		{
		}
	}
}
