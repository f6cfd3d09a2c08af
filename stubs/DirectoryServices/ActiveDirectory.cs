// Stand-in for System.DirectoryServices.ActiveDirectory: the domains and the site of the LDIF
// directory of DirectoryStore. The computer belongs to the first domain (objectClass domainDNS),
// which is also the forest root, and to the first site (objectClass site).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
	public class ActiveDirectoryObjectNotFoundException : Exception
	{
		public ActiveDirectoryObjectNotFoundException( string message )
			: base( message )
		{
		}
	}

	public class Domain
	{
		private readonly DirectoryObject m_object;

		private Domain( DirectoryObject o )
		{
			m_object = o;
		}

		/// <summary>Throws ActiveDirectoryObjectNotFoundException when there is no directory.</summary>
		public static Domain GetComputerDomain()
		{
			return new Domain( DirectoryStore.Domains( DirectoryStore.Load() )[ 0 ] );
		}

		public static Domain GetCurrentDomain()
		{
			// Gives the computer's domain, unlike .NET, where GetCurrentDomain gives the domain of
			// the credentials of the current security context.
			return GetComputerDomain();
		}

		public string Name { get { return m_object.DnsName; } }

		public Forest Forest { get { return new Forest( DirectoryStore.Domains( DirectoryStore.Load() ).Select( d => new Domain( d ) ).ToList() ); } }
	}

	public class DomainCollection : ReadOnlyCollectionBase
	{
		internal DomainCollection( IEnumerable<Domain> domains )
		{
			foreach( Domain domain in domains )
				InnerList.Add( domain );
		}

		public Domain this[ int index ] { get { return ( Domain ) InnerList[ index ]; } }
	}

	public class Forest
	{
		private readonly List<Domain> m_domains;

		internal Forest( List<Domain> domains )
		{
			m_domains = domains;
		}

		public string Name { get { return m_domains[ 0 ].Name; } }

		public DomainCollection Domains { get { return new DomainCollection( m_domains ); } }
	}

	public class ActiveDirectorySite : IDisposable
	{
		private readonly DirectoryObject m_object;

		private ActiveDirectorySite( DirectoryObject o )
		{
			m_object = o;
		}

		public static ActiveDirectorySite GetComputerSite()
		{
			DirectoryObject site = DirectoryStore.Load().FirstOrDefault( o => o.IsA( "site" ) );
			if( site == null )
				throw new ActiveDirectoryObjectNotFoundException( "The directory holds no site" );
			return new ActiveDirectorySite( site );
		}

		public DomainCollection Domains { get { return Domain.GetComputerDomain().Forest.Domains; } }

		public DirectoryEntry GetDirectoryEntry()
		{
			return new DirectoryEntry( "LDAP://" + m_object.DistinguishedName );
		}

		/// <summary>
		/// Holds nothing to release, so this does nothing; in .NET Dispose releases the site's
		/// resources.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
