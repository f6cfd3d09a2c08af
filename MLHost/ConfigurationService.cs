using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

using SelraNix.ML.MECS;

namespace ML.Svc
{
	/// <summary>
	/// The configuration service: every value is kept in one XML file, a "setting" element per
	/// name holding either its text or its "item" elements. Each setter saves the file at once;
	/// the file is read again whenever it changed, so a hand edit is seen by the next call.
	/// Getters give the defaults below for a name that was never stored.
	/// </summary>
	public class ConfigurationService : MarshalByRefObject, IConfiguration
	{
		private readonly string m_file;
		private readonly string m_productPath;
		private XDocument m_doc;
		private DateTime m_loaded;

		public ConfigurationService( string file, string productPath )
		{
			m_file = file;
			m_productPath = productPath;
		}

		/// <summary>
		/// Returning null gives the published object an unlimited lease, so remoting never
		/// disconnects it while the host runs.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		#region Store

		/// <summary>
		/// Callers hold the lock. The file is read again when its write time differs from the last
		/// load or save. A missing file keeps the in-memory document, or starts an empty one.
		/// </summary>
		private XElement Find( string name )
		{
			bool exists = File.Exists( m_file );
			DateTime written = exists ? File.GetLastWriteTimeUtc( m_file ) : DateTime.MinValue;
			if( m_doc == null || ( exists && written != m_loaded ) )
			{
				m_doc = exists ? XDocument.Load( m_file ) : new XDocument( new XElement( "configuration" ) );
				m_loaded = written;
			}
			// Only the first setting with a given name is used.
			return m_doc.Root.Elements( "setting" ).FirstOrDefault( e => ( string ) e.Attribute( "name" ) == name );
		}

		internal string Get( string name, string defaultValue )
		{
			lock( this )
			{
				XElement setting = Find( name );
				return setting == null ? defaultValue : setting.Value;
			}
		}

		internal string[] GetList( string name )
		{
			lock( this )
			{
				XElement setting = Find( name );
				return setting == null ? new string[ 0 ] : setting.Elements( "item" ).Select( i => i.Value ).ToArray();
			}
		}

		private int GetInt( string name, int defaultValue )
		{
			// The default is written with the invariant culture so it parses back. A stored
			// non-number throws FormatException.
			return int.Parse( Get( name, defaultValue.ToString( CultureInfo.InvariantCulture ) ), CultureInfo.InvariantCulture );
		}

		private bool GetBool( string name )
		{
			// bool.Parse ignores case, so the "True" written by Set reads back.
			return bool.Parse( Get( name, "false" ) );
		}

		internal void Set( string name, object value )
		{
			lock( this )
			{
				XElement setting = Find( name );
				if( setting == null )
				{
					setting = new XElement( "setting", new XAttribute( "name", name ) );
					m_doc.Root.Add( setting );
				}
				// Strings are excluded because a string is also a sequence of characters. Other
				// sequences become one "item" element per entry.
				if( value is IEnumerable && !( value is string ) )
					setting.ReplaceNodes( ( ( IEnumerable ) value ).Cast<object>().Select( v => new XElement( "item", Convert.ToString( v, CultureInfo.InvariantCulture ) ) ) );
				else if( value is DateTime )
					setting.Value = ( ( DateTime ) value ).ToString( "o", CultureInfo.InvariantCulture );
				else
					setting.Value = Convert.ToString( value, CultureInfo.InvariantCulture ) ?? "";

				Directory.CreateDirectory( Path.GetDirectoryName( m_file ) );
				m_doc.Save( m_file );
				// Recording the write time of our own save stops the next Find from reading the
				// file again.
				m_loaded = File.GetLastWriteTimeUtc( m_file );
			}
		}

		/// <summary>
		/// Stores each public field of the object as "name.field".
		/// </summary>
		private void SetFields( string name, object value )
		{
			// A field X of the object is stored as the setting "DNSServer.X" or "ProxySettings.X",
			// one save per field.
			foreach( FieldInfo field in value.GetType().GetFields() )
				Set( name + "." + field.Name, field.GetValue( value ) );
		}

		#endregion

		#region IConfiguration

		public void WriteRefresh()
		{
			// The next call reads the file again. Every setter has already saved, so nothing is
			// lost.
			lock( this )
				m_doc = null;
		}

		public void SetLocalDomains( ArrayList domains ) { Set( "LocalDomains", domains ); }
		public ArrayList GetLocalDomains() { return new ArrayList( GetList( "LocalDomains" ) ); }
		public void SetPerimeterIPsList( ArrayList addresses ) { Set( "PerimeterIPsList", addresses ); }
		public ArrayList GetPerimeterIPsList() { return new ArrayList( GetList( "PerimeterIPsList" ) ); }
		public void SetEDTNotperimetersmtp( int value ) { Set( "EDTNotperimetersmtp", value ); }
		public void SetMAXPerimeters( int value ) { Set( "MAXPerimeters", value ); }
		public void SetSMTPPickupFolder( string folder ) { Set( "SMTPPickupFolder", folder ); }
		public void SetSMTPReplayFolder( string folder ) { Set( "SMTPReplayFolder", folder ); }
		public void SetIsMailboxServer( bool value ) { Set( "IsMailboxServer", value ); }
		public void SetIsEdgeServer( bool value ) { Set( "IsEdgeServer", value ); }
		public void SetIsHubTransportServer( bool value ) { Set( "IsHubTransportServer", value ); }
		public void SetIsUnifiedMessagingServer( bool value ) { Set( "IsUnifiedMessagingServer", value ); }
		public void SetIsClientAccessServer( bool value ) { Set( "IsClientAccessServer", value ); }
		public void SetModExch( int value ) { Set( "ModExch", value ); }
		public int GetModExch() { return GetInt( "ModExch", -1 ); }
		public void SetDNSServer( DNS_Server server ) { SetFields( "DNSServer", server ); }
		public void SetProxySettings( Proxy_Settings settings ) { SetFields( "ProxySettings", settings ); }

		public int GetActionFlag( string id ) { return GetInt( "ActionFlag." + id, 0 ); }
		public void SetActionFlag( string id, int value ) { Set( "ActionFlag." + id, value ); }
		public void SetMoveToFolder( string id, string folder ) { Set( "MoveToFolder." + id, folder ); }
		public void SetForwardToEmail( string id, string email ) { Set( "ForwardToEmail." + id, email ); }

		public void GetMoveToExchangeUsernamePassword( out string user, out string password )
		{
			user = Get( "MoveToExchangeUsername", "" );
			password = Get( "MoveToExchangePassword", "" );
		}

		public void SetMoveToExchangeUsernamePassword( string user, string password )
		{
			Set( "MoveToExchangeUsername", user );
			Set( "MoveToExchangePassword", password );
		}

		public bool GetIsLogRotationEnabled() { return GetBool( "IsLogRotationEnabled" ); }
		/// <summary>
		/// Enum.Parse is case-sensitive here, so a stored name that is not a LogRotationCriteria
		/// member throws.
		/// </summary>
		public LogRotationCriteria GetLogRotationCriteria() { return ( LogRotationCriteria ) Enum.Parse( typeof( LogRotationCriteria ), Get( "LogRotationCriteria", "Size" ) ); }
		public int GetLogRotationLimit() { return GetInt( "LogRotationLimit", 10 ); }

		/// <summary>
		/// Without a stored address, the postmaster of this host, as the fake NDRs use.
		/// </summary>
		public string GetAdministrator() { return Get( "Administrator", "postmaster@" + Dns.GetHostName() ); }
		public string[] GetQuarantineAdministrators() { return GetList( "QuarantineAdministrators" ); }
		public string GetQuarantinePath() { return Get( "QuarantinePath", Path.Combine( m_productPath, "Quarantine" ) ); }
		public int GetQuarantineRetentionDays() { return GetInt( "QuarantineRetentionDays", 21 ); }
		public void SetQuarSiteId( int siteId ) { Set( "QuarSiteId", siteId ); }
		public int GetQuarSiteId() { return GetInt( "QuarSiteId", 1 ); }
		public string GetQuarVirtualDirName() { return Get( "QuarVirtualDirName", "SpamQuarantine" ); }
		/// <summary>
		/// URLs are kept per site id. GetQuarantineURL returns the one for the current QuarSiteId,
		/// which defaults to 1.
		/// </summary>
		public void SetQuarURL( int siteId, string url ) { Set( "QuarURL." + siteId, url ); }
		public string GetQuarantineURL() { return Get( "QuarURL." + GetQuarSiteId(), "" ); }

		public void SetIsUserQuarEnabled( bool value ) { Set( "IsUserQuarEnabled", value ); }
		public bool GetIsUserQuarEnabled() { return GetBool( "IsUserQuarEnabled" ); }

		public string[] GetQuarantineUserScheduling()
		{
			string[] days = GetList( "QuarantineUserScheduling" );
			// Anything other than exactly seven entries gives seven strings of 24 '0' characters.
			return days.Length == 7 ? days : Enumerable.Repeat( new string( '0', 24 ), 7 ).ToArray();
		}

		public DateTime GetLastSentQuarDigest() { return DateTime.Parse( Get( "LastSentQuarDigest", DateTime.MinValue.ToString( "o" ) ), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind ); }
		public void SetLastSentQuarDigest( DateTime sent ) { Set( "LastSentQuarDigest", sent ); }
		public int GetUserQuarUseUsersInList() { return GetInt( "UserQuarUseUsersInList", 0 ); }
		public string[] GetQuarantineUserList() { return GetList( "QuarantineUserList" ); }
		public ArrayList GetUsersList() { return new ArrayList( GetList( "UsersList" ) ); }
		public int GetAdminDigestProperty( AdminDigest property ) { return GetInt( "AdminDigest." + property, 0 ); }
		public int GetUserDigestProperty( UserDigest property ) { return GetInt( "UserDigest." + property, 0 ); }

		#endregion
	}
}
