/*
 * Declares the data types used by the configuration contract, the IConfiguration interface and a
 * factory that returns a remoting proxy for it. DNS_Server and Proxy_Settings are serializable, so
 * SetDNSServer and SetProxySettings receive copies across remoting, not references. The digest
 * enums pick which integer GetAdminDigestProperty and GetUserDigestProperty return.
 */
using System;
using System.Collections;

namespace SelraNix.ML.MECS
{
	[Serializable]
	public class DNS_Server
	{
		public bool Use_Default;
		public string Name;
	}

	[Serializable]
	public class Proxy_Settings
	{
		public bool Enabled;
		public string Address;
		public int Port;
		public bool Use_Credentials;
		public string Username;
		public string Password;
		public int Type;
	}

	/// <summary>
	/// The members that both digest enums share have the same values: INCLUDE_TOTALS is 4 and
	/// INCLUDE_SPAMDIST is 5 in each. UserDigest adds INCLUDE_SPAMLIST (6) and INCLUDE_USERSLIST
	/// (7).
	/// </summary>
	public enum AdminDigest
	{
		ADMIN_ACTIVE,
		ADMIN_BUMPER,
		ADMIN_START_HOUR,
		ADMIN_START_FIRSTVALUE,
		INCLUDE_TOTALS,
		INCLUDE_SPAMDIST
	}

	public enum UserDigest
	{
		USER_ACTIVE,
		USER_BUMPER,
		USER_START_HOUR,
		USER_START_FIRSTVALUE,
		INCLUDE_TOTALS,
		INCLUDE_SPAMDIST,
		INCLUDE_SPAMLIST,
		INCLUDE_USERSLIST
	}

	public enum LogRotationCriteria
	{
		Size,
		Time
	}

	/// <summary>
	/// Daily is 0, Weekly 1 and Monthly 2. Under Time rotation a GetLogRotationLimit result of 1
	/// means weekly.
	/// </summary>
	public enum LogRotationTimePeriod
	{
		Daily,
		Weekly,
		Monthly
	}

	/// <summary>
	/// The product's configuration, kept by the configuration service.
	/// </summary>
	public interface IConfiguration
	{
		/// <summary>
		/// Saves what the setters stored and reads the settings again.
		/// </summary>
		void WriteRefresh();

		#region Exchange setup

		void SetLocalDomains( ArrayList domains );
		ArrayList GetLocalDomains();
		void SetPerimeterIPsList( ArrayList addresses );
		ArrayList GetPerimeterIPsList();
		void SetEDTNotperimetersmtp( int value );
		void SetMAXPerimeters( int value );
		void SetSMTPPickupFolder( string folder );
		void SetSMTPReplayFolder( string folder );
		void SetIsMailboxServer( bool value );
		void SetIsEdgeServer( bool value );
		void SetIsHubTransportServer( bool value );
		void SetIsUnifiedMessagingServer( bool value );
		void SetIsClientAccessServer( bool value );
		void SetModExch( int value );
		int GetModExch();
		void SetDNSServer( DNS_Server server );
		void SetProxySettings( Proxy_Settings settings );

		#endregion

		#region Actions

		int GetActionFlag( string id );
		void SetActionFlag( string id, int value );
		void SetMoveToFolder( string id, string folder );
		void SetForwardToEmail( string id, string email );
		void GetMoveToExchangeUsernamePassword( out string user, out string password );
		void SetMoveToExchangeUsernamePassword( string user, string password );
		bool GetIsLogRotationEnabled();
		LogRotationCriteria GetLogRotationCriteria();
		/// <summary>
		/// Megabytes for Size, a LogRotationTimePeriod for Time.
		/// </summary>
		int GetLogRotationLimit();

		#endregion

		#region Quarantine

		string GetAdministrator();
		string[] GetQuarantineAdministrators();
		string GetQuarantinePath();
		int GetQuarantineRetentionDays();
		void SetQuarSiteId( int siteId );
		int GetQuarSiteId();
		string GetQuarVirtualDirName();
		void SetQuarURL( int siteId, string url );
		string GetQuarantineURL();

		#endregion

		#region Digests

		void SetIsUserQuarEnabled( bool value );
		bool GetIsUserQuarEnabled();
		/// <summary>
		/// Seven strings, Monday first, of 24 characters each; '1' marks an hour to send in.
		/// </summary>
		string[] GetQuarantineUserScheduling();
		DateTime GetLastSentQuarDigest();
		void SetLastSentQuarDigest( DateTime sent );
		int GetUserQuarUseUsersInList();
		string[] GetQuarantineUserList();
		ArrayList GetUsersList();
		int GetAdminDigestProperty( AdminDigest property );
		int GetUserDigestProperty( UserDigest property );

		#endregion
	}

	public class Configuration
	{
		/// <summary>
		/// A client of the configuration service.
		/// </summary>
		public static IConfiguration CreateInstance()
		{
			// Each call builds a new proxy from the registered well-known client types and throws
			// RemotingException when none is registered for IConfiguration.
			return ( IConfiguration ) new MEC.RemotingActivator().GetObject( typeof( IConfiguration ) );
		}
	}
}
