using System;

namespace MEC.Configuration.Base
{
	/// <summary>
	/// How a server takes part in a centralized setup; None when it takes part in none.
	/// </summary>
	public enum CentralizationStatus
	{
		None = 0,
		remote,
		SLAVE,
		DeployTo,
		DeployFrom
	}

	public enum ReportingDatabaseType
	{
		SQLServer = 1,
		Firebird = 2
	}

	[Serializable]
	public class CentralizedItemsObj
	{
		public CentralizationStatus Status { get; set; }
	}

	[Serializable]
	public class CentralizationObj
	{
		public CentralizedItemsObj QuarantineSettings { get; set; }

		public CentralizedItemsObj ReportingSettings { get; set; }
	}

	[Serializable]
	public class ReportingConfigurationObj
	{
		public ReportingDatabaseType ReportingDatabaseType { get; set; }

		/// <summary>
		/// Months of reporting data to keep; zero or less keeps everything.
		/// </summary>
		public int RetentionPeriod { get; set; }

		public string SQLServer { get; set; }

		public string Database { get; set; }

		public string SQLUser { get; set; }

		public string SQLPassword { get; set; }

		public string FirebirdPath { get; set; }
	}

	/// <summary>
	/// The central settings of this server.
	/// </summary>
	public interface IRemotingHelper
	{
		CentralizationObj GetCentralizationSettings();

		ReportingConfigurationObj GetReportingSettingsWithRetention();
	}
}
