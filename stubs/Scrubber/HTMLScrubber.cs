// Stand-in for the product's native COM HTML scrubber (LANDETRO.Utils), on HtmlAgilityPack. Its
// settings file names the elements to remove and the attribute name prefixes to strip:
// <scrubber><element name="script" /><attribute prefix="on" /></scrubber>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Xml.Linq;

namespace LANDETRO.Utils
{
	public class CHTMLScrubberClass
	{
		private string[] m_elements = new string[ 0 ];
		private string[] m_attributePrefixes = new string[ 0 ];

		/// <summary>Reads the settings; memConfigFile, the product's registry key, names nothing here.</summary>
		public int Config( string configFile, string memConfigFile )
		{
			XElement settings = XDocument.Load( configFile ).Root;
			m_elements = settings.Elements( "element" ).Select( e => ( string ) e.Attribute( "name" ) ).ToArray();
			m_attributePrefixes = settings.Elements( "attribute" ).Select( e => ( string ) e.Attribute( "prefix" ) ).ToArray();
			return 0;
		}

		private static byte[] ReadAll( IStream stream )
		{
			MemoryStream data = new MemoryStream();
			byte[] buffer = new byte[ 64 * 1024 ];
			IntPtr read = Marshal.AllocHGlobal( sizeof( int ) );
			try
			{
				int count;
				do
				{
					stream.Read( buffer, buffer.Length, read );
					count = Marshal.ReadInt32( read );
					data.Write( buffer, 0, count );
				} while( count > 0 );
			}
			finally
			{
				Marshal.FreeHGlobal( read );
			}
			return data.ToArray();
		}

		/// <summary>
		/// Writes the input HTML without the configured elements and attributes; the bytes of any
		/// ASCII-based charset pass through unchanged. Returns 1 when something was removed.
		/// </summary>
		public int ScrubSpec( IStream input, IStream output, string spec )
		{
			Encoding bytes = Encoding.GetEncoding( "iso-8859-1" );
			HtmlAgilityPack.HtmlDocument html = new HtmlAgilityPack.HtmlDocument();
			html.LoadHtml( bytes.GetString( ReadAll( input ) ) );
			List<HtmlAgilityPack.HtmlNode> elements = html.DocumentNode.Descendants().Where( n => m_elements.Contains( n.Name, StringComparer.OrdinalIgnoreCase ) ).ToList();
			foreach( HtmlAgilityPack.HtmlNode node in elements )
				node.Remove();
			int attributes = 0;
			foreach( HtmlAgilityPack.HtmlNode node in html.DocumentNode.Descendants().ToList() )
			{
				foreach( HtmlAgilityPack.HtmlAttribute attribute in node.Attributes.Where( a => m_attributePrefixes.Any( p => a.Name.StartsWith( p, StringComparison.OrdinalIgnoreCase ) ) ).ToList() )
				{
					attribute.Remove();
					attributes++;
				}
			}
			byte[] result = bytes.GetBytes( html.DocumentNode.OuterHtml );
			output.Write( result, result.Length, IntPtr.Zero );
			return elements.Count + attributes > 0 ? 1 : 0;
		}
	}
}
