/*
 * Reports the central quarantine, reporting and reporting-database settings. Every call reads the
 * configuration again and falls back to fixed defaults for keys that are absent.
 */
using System;
using System.Globalization;

using MEC.Configuration.Base;

namespace ML.Svc
{
	/// <summary>
	/// The central settings of this server, read from the configuration. A server that takes part
	/// in no centralization has the status None.
	/// </summary>
	public class RemotingHelper : MarshalByRefObject, IRemotingHelper
	{
		private readonly ConfigurationService m_config;

		public RemotingHelper( ConfigurationService config )
		{
			m_config = config;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		private CentralizedItemsObj GetStatus( string name )
		{
			// Enum.Parse matches the member name case-sensitively and throws ArgumentException for
			// an unknown name. A missing key gives None.
			return new CentralizedItemsObj { Status = ( CentralizationStatus ) Enum.Parse( typeof( CentralizationStatus ), m_config.Get( name, "None" ) ) };
		}

		public CentralizationObj GetCentralizationSettings()
		{
			return new CentralizationObj
			{
				QuarantineSettings = GetStatus( "Centralization.Quarantine" ),
				ReportingSettings = GetStatus( "Centralization.Reporting" )
			};
		}

		public ReportingConfigurationObj GetReportingSettingsWithRetention()
		{
			// A missing key gives Firebird as the type, 0 as the retention period (parsed
			// culture-invariantly) and empty strings for the connection values.
			return new ReportingConfigurationObj
			{
				ReportingDatabaseType = ( ReportingDatabaseType ) Enum.Parse( typeof( ReportingDatabaseType ), m_config.Get( "Reporting.DatabaseType", "Firebird" ) ),
				RetentionPeriod = int.Parse( m_config.Get( "Reporting.RetentionPeriod", "0" ), CultureInfo.InvariantCulture ),
				SQLServer = m_config.Get( "Reporting.SQLServer", "" ),
				Database = m_config.Get( "Reporting.Database", "" ),
				SQLUser = m_config.Get( "Reporting.SQLUser", "" ),
				SQLPassword = m_config.Get( "Reporting.SQLPassword", "" ),
				FirebirdPath = m_config.Get( "Reporting.FirebirdPath", "" )
			};
		}
	}
}
