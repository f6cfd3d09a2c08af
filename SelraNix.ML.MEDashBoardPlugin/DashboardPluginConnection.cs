using System;
using System.Collections;

namespace SelraNix.ML.MEDashBoardPlugin
{
	/// <summary>
	/// The Dashboard's connection to the service host. Init only makes the remoting proxy; every
	/// call then reaches the host, and an unreachable host throws SocketException or
	/// RemotingException. The connection keeps how far it has read each log.
	/// </summary>
	public class DashboardPluginConnection
	{
		private IDashboardService m_service;
		private long m_mtaPosition;
		private long m_p2ePosition;

		public void Init()
		{
			m_service = ( IDashboardService ) new MEC.RemotingActivator().GetObject( typeof( IDashboardService ) );
			m_mtaPosition = 0;
			m_p2ePosition = 0;
		}

		public void Close()
		{
			m_service = null;
		}

		public IServiceStatus[] getGFIservicesStatus()
		{
			return m_service.GetServicesStatus();
		}

		/// <summary>Every entry of the MTA log.</summary>
		public ArrayList UpdateMTAAllItems()
		{
			long position = 0;
			bool rolledOver;
			ArrayList entries = m_service.ReadMTALog( ref position, out rolledOver );
			m_mtaPosition = position;
			return entries;
		}

		/// <summary>The entries added since the last read.</summary>
		public ArrayList UpdateMTA( out bool fileChanged )
		{
			long position = m_mtaPosition;
			ArrayList entries = m_service.ReadMTALog( ref position, out fileChanged );
			m_mtaPosition = position;
			return entries;
		}

		public string UpdateP2E( bool first )
		{
			if( first )
				m_p2ePosition = 0;
			long position = m_p2ePosition;
			string text = m_service.ReadP2ELog( ref position );
			m_p2ePosition = position;
			return text;
		}

		/// <summary>The host opens the reporting database for each query.</summary>
		public void openDB()
		{
		}

		public void closeDB()
		{
		}

		public int[] getEmailsCounts( FilterDurationType duration )
		{
			return m_service.GetEmailsCounts( duration );
		}

		public int[] getModuleCounts( FilterDurationType duration )
		{
			return m_service.GetModuleCounts( duration );
		}

		public int[] getInboundEmails( FilterDurationType duration )
		{
			return m_service.GetInboundEmails( duration );
		}

		public int[] getOutboundEmails( FilterDurationType duration )
		{
			return m_service.GetOutboundEmails( duration );
		}

		public int[] getSpamEmails( FilterDurationType duration )
		{
			return m_service.GetSpamEmails( duration );
		}

		public bool getLicenseStatus( ref ServiceStatusIcon icon, ref string text )
		{
			return m_service.GetLicenseStatus( ref icon, ref text );
		}
	}
}
