// Stand-in for System.DirectoryServices' DirectoryEntry, DirectorySearcher and their result
// collections, over the LDIF directory of DirectoryStore. Paths are "LDAP://[server/]<DN>" or
// "LDAP://[domain/]rootDSE".
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace System.DirectoryServices
{
	public enum SearchScope
	{
		Base,
		OneLevel,
		Subtree
	}

	public class PropertyValueCollection : IEnumerable
	{
		internal readonly List<object> m_values = new List<object>();

		/// <summary>null without a value, the value itself with one, an array with several.</summary>
		public object Value
		{
			get { return m_values.Count == 0 ? null : m_values.Count == 1 ? m_values[ 0 ] : m_values.ToArray(); }
		}

		public IEnumerator GetEnumerator()
		{
			return m_values.GetEnumerator();
		}
	}

	public class PropertyCollection
	{
		private readonly DirectoryObject m_object;

		internal PropertyCollection( DirectoryObject o )
		{
			m_object = o;
		}

		public PropertyValueCollection this[ string propertyName ]
		{
			get
			{
				PropertyValueCollection values = new PropertyValueCollection();
				if( m_object != null )
					values.m_values.AddRange( ResultPropertyCollection.Typed( m_object.Get( propertyName ) ) );
				return values;
			}
		}
	}

	public class DirectoryEntry : Component
	{
		public DirectoryEntry( string path )
		{
			Path = path;
		}

		public string Path { get; private set; }

		/// <summary>The distinguished name the path names: a rootDSE path names none.</summary>
		internal string DistinguishedName
		{
			get
			{
				string dn = Path.StartsWith( "LDAP://", StringComparison.OrdinalIgnoreCase ) ? Path.Substring( 7 ) : Path;
				int slash = dn.IndexOf( '/' );
				return slash >= 0 ? dn.Substring( slash + 1 ) : dn;
			}
		}

		public PropertyCollection Properties
		{
			get
			{
				List<DirectoryObject> objects = DirectoryStore.Load();
				string dn = DistinguishedName;
				if( !string.Equals( dn, "rootDSE", StringComparison.OrdinalIgnoreCase ) )
					return new PropertyCollection( objects.FirstOrDefault( o => string.Equals( o.DistinguishedName, dn, StringComparison.OrdinalIgnoreCase ) ) );

				// The rootDSE of the domain the path names, or of the computer's domain.
				List<DirectoryObject> domains = DirectoryStore.Domains( objects );
				string server = Path.Substring( 7, Path.Length - 7 - dn.Length ).TrimEnd( '/' );
				DirectoryObject domain = domains.FirstOrDefault( d => string.Equals( d.DnsName, server, StringComparison.OrdinalIgnoreCase ) ) ?? domains[ 0 ];
				// Only these two naming contexts are set; other rootDSE attributes a domain
				// controller returns, such as schemaNamingContext or dnsHostName, read as empty
				// here.
				DirectoryObject rootDse = new DirectoryObject { DistinguishedName = "" };
				rootDse.Add( "defaultNamingContext", domain.DistinguishedName );
				rootDse.Add( "configurationNamingContext", "CN=Configuration," + domains[ 0 ].DistinguishedName );
				return new PropertyCollection( rootDse );
			}
		}
	}

	public class DirectorySearcher : Component
	{
		public DirectorySearcher( DirectoryEntry searchRoot, string filter, string[] propertiesToLoad )
			: this( searchRoot, filter, propertiesToLoad, SearchScope.Subtree )
		{
		}

		public DirectorySearcher( DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope )
		{
			SearchRoot = searchRoot;
			Filter = filter;
			PropertiesToLoad = new StringCollection();
			if( propertiesToLoad != null )
				PropertiesToLoad.AddRange( propertiesToLoad );
			SearchScope = scope;
		}

		public DirectoryEntry SearchRoot { get; set; }
		public string Filter { get; set; }
		public StringCollection PropertiesToLoad { get; private set; }
		/// <summary>The code searches whole subtrees only.</summary>
		public SearchScope SearchScope { get; set; }
		/// <summary>All results come back at once: there is no server limit to page past.</summary>
		public int PageSize { get; set; }

		public SearchResultCollection FindAll()
		{
			LdapFilter filter = new LdapFilter( Filter );
			string baseDn = SearchRoot.DistinguishedName;
			SearchResultCollection results = new SearchResultCollection();
			foreach( DirectoryObject o in DirectoryStore.Load() )
			{
				// SearchScope is not read: everything under the root is taken, also for Base or
				// OneLevel, which in .NET limit results to the root or its children.
				if( DirectoryStore.IsUnder( o, baseDn ) && filter.IsMatch( o ) )
					results.m_results.Add( new SearchResult( o, PropertiesToLoad.Cast<string>().ToArray() ) );
			}
			return results;
		}
	}

	public class SearchResultCollection : IEnumerable, IDisposable
	{
		internal readonly List<SearchResult> m_results = new List<SearchResult>();

		public IEnumerator GetEnumerator()
		{
			return m_results.GetEnumerator();
		}

		/// <summary>The results hold no handle of the directory here.</summary>
		public void Dispose()
		{
		}
	}

	public class SearchResult
	{
		internal SearchResult( DirectoryObject o, string[] propertiesToLoad )
		{
			Path = "LDAP://" + o.DistinguishedName;
			Properties = new ResultPropertyCollection();
			// The properties asked for, in that order, or all of them; adspath comes last.
			IEnumerable<string> names = propertiesToLoad.Length > 0 ? propertiesToLoad : o.Attributes.Select( a => a.Key );
			foreach( string name in names )
			{
				List<string> values = o.Get( name );
				if( values != null )
					Properties.Add( name.ToLowerInvariant(), ResultPropertyCollection.Typed( values ) );
			}
			Properties.Add( "adspath", new object[] { Path } );
		}

		public string Path { get; private set; }
		public ResultPropertyCollection Properties { get; private set; }
	}

	public class ResultPropertyValueCollection : ReadOnlyCollectionBase
	{
		internal ResultPropertyValueCollection( IEnumerable<object> values )
		{
			foreach( object value in values )
				InnerList.Add( value );
		}

		public object this[ int index ] { get { return InnerList[ index ]; } }
	}

	public class ResultPropertyCollection
	{
		private readonly List<string> m_names = new List<string>();
		private readonly Dictionary<string, ResultPropertyValueCollection> m_values = new Dictionary<string, ResultPropertyValueCollection>( StringComparer.OrdinalIgnoreCase );

		/// <summary>Whole numbers come back as int, as the directory's integer attributes do.</summary>
		internal static IEnumerable<object> Typed( IEnumerable<string> values )
		{
			int number;
			// The type follows the text, not the attribute's syntax: a string value that reads as
			// an int comes back as int, and a large integer past int range, which SearchResult in
			// .NET gives as long, stays a string.
			return ( values ?? Enumerable.Empty<string>() ).Select( v => int.TryParse( v, out number ) ? ( object ) number : v ).ToList();
		}

		internal void Add( string name, IEnumerable<object> values )
		{
			m_names.Add( name );
			m_values[ name ] = new ResultPropertyValueCollection( values );
		}

		public ICollection PropertyNames { get { return m_names.ToArray(); } }

		public ResultPropertyValueCollection this[ string name ]
		{
			get
			{
				ResultPropertyValueCollection values;
				return m_values.TryGetValue( name, out values ) ? values : new ResultPropertyValueCollection( new object[ 0 ] );
			}
		}

		public void Clear()
		{
			m_names.Clear();
			m_values.Clear();
		}
	}
}
