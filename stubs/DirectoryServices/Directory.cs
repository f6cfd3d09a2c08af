// Stand-in for Active Directory behind System.DirectoryServices: the directory is read from the
// LDIF file directory.ldif in the folder named by STANDIN_DIR, on every query, so an edit is seen
// at once. LDAP filters are evaluated here as RFC 4515 reads them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
	internal class DirectoryObject
	{
		public string DistinguishedName;
		/// <summary>The attributes in the order of the file, each with its values.</summary>
		public readonly List<KeyValuePair<string, List<string>>> Attributes = new List<KeyValuePair<string, List<string>>>();

		public List<string> Get( string name )
		{
			foreach( KeyValuePair<string, List<string>> attribute in Attributes )
			{
				if( string.Equals( attribute.Key, name, StringComparison.OrdinalIgnoreCase ) )
					return attribute.Value;
			}
			return null;
		}

		public void Add( string name, string value )
		{
			List<string> values = Get( name );
			if( values == null )
				Attributes.Add( new KeyValuePair<string, List<string>>( name, values = new List<string>() ) );
			values.Add( value );
		}

		public bool IsA( string objectClass )
		{
			List<string> classes = Get( "objectClass" );
			return classes != null && classes.Any( c => string.Equals( c, objectClass, StringComparison.OrdinalIgnoreCase ) );
		}

		/// <summary>"DC=corp,DC=example" reads "corp.example".</summary>
		public string DnsName
		{
			get { return string.Join( ".", DistinguishedName.Split( ',' ).Select( part => part.Substring( part.IndexOf( '=' ) + 1 ).Trim() ) ); }
		}
	}

	internal static class DirectoryStore
	{
		public static List<DirectoryObject> Load()
		{
			string dir = Environment.GetEnvironmentVariable( "STANDIN_DIR" );
			string file = string.IsNullOrEmpty( dir ) ? null : Path.Combine( dir, "directory.ldif" );
			if( file == null || !File.Exists( file ) )
				throw new ActiveDirectory.ActiveDirectoryObjectNotFoundException( "No directory: " + ( file ?? "STANDIN_DIR is not set" ) );

			List<DirectoryObject> objects = new List<DirectoryObject>();
			DirectoryObject current = null;
			List<string> lines = new List<string>();
			foreach( string line in File.ReadAllLines( file ) )
			{
				if( line.StartsWith( " " ) && lines.Count > 0 )
					lines[ lines.Count - 1 ] += line.Substring( 1 );
				else
					lines.Add( line );
			}
			foreach( string line in lines )
			{
				if( line.Trim().Length == 0 )
				{
					current = null;
					continue;
				}
				if( line.StartsWith( "#" ) )
					continue;
				int colon = line.IndexOf( ':' );
				string name = line.Substring( 0, colon );
				string value = line.Substring( colon + 1 );
				if( value.StartsWith( ":" ) )
					value = Encoding.UTF8.GetString( Convert.FromBase64String( value.Substring( 1 ).Trim() ) );
				else
					value = value.Trim();
				if( current == null )
				{
					current = new DirectoryObject { DistinguishedName = value };
					objects.Add( current );
				}
				else
					current.Add( name, value );
			}
			return objects;
		}

		public static List<DirectoryObject> Domains( List<DirectoryObject> objects )
		{
			List<DirectoryObject> domains = objects.Where( o => o.IsA( "domainDNS" ) ).ToList();
			if( domains.Count == 0 )
				throw new ActiveDirectory.ActiveDirectoryObjectNotFoundException( "The directory holds no domain" );
			return domains;
		}

		public static bool IsUnder( DirectoryObject o, string baseDn )
		{
			return string.IsNullOrEmpty( baseDn ) || string.Equals( o.DistinguishedName, baseDn, StringComparison.OrdinalIgnoreCase )
				|| o.DistinguishedName.EndsWith( "," + baseDn, StringComparison.OrdinalIgnoreCase );
		}
	}

	/// <summary>
	/// An LDAP search filter (RFC 4515): "&amp;", "|", "!", equality, presence and substrings,
	/// "&gt;=", "&lt;=", and the bit-and matching rule (1.2.840.113556.1.4.803).
	/// </summary>
	internal class LdapFilter
	{
		private readonly string m_text;
		private int m_pos;
		private readonly Func<DirectoryObject, bool> m_match;

		public LdapFilter( string text )
		{
			m_text = ( text ?? "" ).Trim();
			if( m_text.Length == 0 )
				m_text = "(objectClass=*)";
			if( !m_text.StartsWith( "(" ) )
				m_text = "(" + m_text + ")";
			m_match = Parse();
			if( m_pos != m_text.Length )
				throw Invalid();
		}

		public bool IsMatch( DirectoryObject o )
		{
			return m_match( o );
		}

		private ArgumentException Invalid()
		{
			return new ArgumentException( "The (" + m_text + ") search filter is invalid." );
		}

		private Func<DirectoryObject, bool> Parse()
		{
			if( m_pos >= m_text.Length || m_text[ m_pos ] != '(' )
				throw Invalid();
			m_pos++;
			Func<DirectoryObject, bool> match;
			char op = m_pos < m_text.Length ? m_text[ m_pos ] : ')';
			if( op == '&' || op == '|' )
			{
				m_pos++;
				List<Func<DirectoryObject, bool>> parts = new List<Func<DirectoryObject, bool>>();
				while( m_pos < m_text.Length && m_text[ m_pos ] == '(' )
					parts.Add( Parse() );
				if( op == '&' )
					match = o => parts.All( p => p( o ) );
				else
					match = o => parts.Any( p => p( o ) );
			}
			else if( op == '!' )
			{
				m_pos++;
				Func<DirectoryObject, bool> part = Parse();
				match = o => !part( o );
			}
			else
			{
				int end = m_text.IndexOf( ')', m_pos );
				if( end < 0 )
					throw Invalid();
				match = ParseItem( m_text.Substring( m_pos, end - m_pos ) );
				m_pos = end;
			}
			if( m_pos >= m_text.Length || m_text[ m_pos ] != ')' )
				throw Invalid();
			m_pos++;
			return match;
		}

		private Func<DirectoryObject, bool> ParseItem( string item )
		{
			// Extensible items with ":dn" or without an attribute, which RFC 4515 allows, fail
			// this pattern and make the filter invalid.
			Match m = Regex.Match( item, @"^([A-Za-z][\w-]*)(?::([\d.]+))?(:=|>=|<=|~=|=)(.*)$" );
			if( !m.Success )
				throw Invalid();
			string attribute = m.Groups[ 1 ].Value;
			string rule = m.Groups[ 2 ].Value;
			string op = m.Groups[ 3 ].Value;
			string value = m.Groups[ 4 ].Value;

			if( op == ":=" )
			{
				long bits = long.Parse( Unescape( value ) );
				if( rule == "1.2.840.113556.1.4.803" )
					return o => Values( o, attribute ).Any( v => ( ToLong( v ) & bits ) == bits );
				// Only the bit-and rule is evaluated; any other rule, such as the bit-or rule
				// 1.2.840.113556.1.4.804 that Active Directory also accepts, makes the filter
				// invalid here.
				throw Invalid();
			}
			if( op == ">=" || op == "<=" )
			{
				string bound = Unescape( value );
				int sign = op == ">=" ? 1 : -1;
				return o => Values( o, attribute ).Any( v => sign * Compare( v, bound ) >= 0 );
			}
			if( value == "*" )
				return o => Values( o, attribute ).Any();
			if( value.Contains( "*" ) )
			{
				Regex pattern = new Regex( "^" + string.Join( ".*", value.Split( '*' ).Select( p => Regex.Escape( Unescape( p ) ) ) ) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline );
				return o => Values( o, attribute ).Any( v => pattern.IsMatch( v ) );
			}
			string wanted = Unescape( value );
			return o => Values( o, attribute ).Any( v => string.Equals( v, wanted, StringComparison.OrdinalIgnoreCase ) );
		}

		private static IEnumerable<string> Values( DirectoryObject o, string attribute )
		{
			if( string.Equals( attribute, "distinguishedName", StringComparison.OrdinalIgnoreCase ) )
				return new[] { o.DistinguishedName };
			return o.Get( attribute ) ?? Enumerable.Empty<string>();
		}

		private static long ToLong( string value )
		{
			long number;
			return long.TryParse( value, out number ) ? number : 0;
		}

		private static int Compare( string value, string bound )
		{
			long a, b;
			if( long.TryParse( value, out a ) && long.TryParse( bound, out b ) )
				return a.CompareTo( b );
			return string.Compare( value, bound, StringComparison.OrdinalIgnoreCase );
		}

		/// <summary>"\2a" is "*": the escapes of RFC 4515.</summary>
		private static string Unescape( string value )
		{
			return Regex.Replace( value, @"\\([0-9A-Fa-f]{2})", m => ( ( char ) Convert.ToInt32( m.Groups[ 1 ].Value, 16 ) ).ToString() );
		}
	}
}
