using System;
using System.Collections;
using System.ServiceProcess;

namespace SelraNix.ML.MEDashBoardPlugin
{
	/// <summary>What happened to a mail of the MTA log. The values are kept in the registry.</summary>
	[Flags]
	public enum LogEntryMessageType
	{
		None = 0,
		Delivered = 1,
		Blocked = 2,
		Whitelisted = 4,
		Failed = 8
	}

	[Flags]
	public enum LogEntryMessageDirection
	{
		Inbound = 1,
		Outbound = 2
	}

	/// <summary>Which engine scanned a mail: at the SMTP DATA stage, or the whole e-mail.</summary>
	public enum LogEntryEngineID
	{
		SmtpData,
		FullEmail
	}

	/// <summary>The period the statistics cover.</summary>
	public enum FilterDurationType
	{
		Last24Hours = 0,
		LastWeek = 1,
		LastMonth = 2
	}

	public enum ServiceStatusIcon
	{
		None,
		Warning,
		Error
	}

	public interface IServiceStatus
	{
		ServiceControllerStatus GetServicecontrollerstatus();
	}

	[Serializable]
	public class ServiceStatus : IServiceStatus
	{
		private readonly ServiceControllerStatus m_status;

		public ServiceStatus( ServiceControllerStatus status )
		{
			m_status = status;
		}

		public ServiceControllerStatus GetServicecontrollerstatus()
		{
			return m_status;
		}
	}

	/// <summary>
	/// One mail of the MTA log, passed by value. The Dashboard marks on it which of its text
	/// filters it passes.
	/// </summary>
	[Serializable]
	public class MTALogEntry
	{
		public bool isComplete { get; set; }
		public DateTime ReceivedTime { get; set; }
		public DateTime ProcessedTime { get; set; }
		public LogEntryEngineID EngineID { get; set; }
		public string MessageID { get; set; }
		public string Sender { get; set; }
		public string Recipient { get; set; }
		public string Subject { get; set; }
		public string Description { get; set; }
		public LogEntryMessageType MessageType { get; set; }
		public LogEntryMessageDirection MessageDirection { get; set; }
		public bool SearchableSubject { get; set; } = true;
		public bool SearchableSender { get; set; } = true;
		public bool SearchableMessageId { get; set; } = true;
		public bool SearchableRecipient { get; set; } = true;
	}

	/// <summary>
	/// The Dashboard's data, served by the service host. A log is read from a position the caller
	/// keeps, and the new position comes back; a log shorter than the position has rolled over
	/// and is read from its start.
	/// </summary>
	public interface IDashboardService
	{
		IServiceStatus[] GetServicesStatus();
		ArrayList ReadMTALog( ref long position, out bool rolledOver );
		string ReadP2ELog( ref long position );
		int[] GetEmailsCounts( FilterDurationType duration );
		int[] GetModuleCounts( FilterDurationType duration );
		int[] GetInboundEmails( FilterDurationType duration );
		int[] GetOutboundEmails( FilterDurationType duration );
		int[] GetSpamEmails( FilterDurationType duration );
		bool GetLicenseStatus( ref ServiceStatusIcon icon, ref string text );
	}
}
