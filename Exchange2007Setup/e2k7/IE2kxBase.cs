using System.Collections.Specialized;

namespace e2k7
{
	/// <summary>
	/// What the Exchange configuration wizard asks of the helper for the Exchange version it runs
	/// on (e2k7hlp for Exchange 2007, e2k10hlp for Exchange 2010), which it loads by name.
	/// </summary>
	public interface IE2kxBase
	{
		void SetExchangePSSnapin(string snapin);
		void InstallAgent(string identity, string assemblyPath, string factory);
		void UninstallAgent(string identity);
		bool IsAgentRegistered(string identity);
		bool IsAgentEnabled(string identity);
		int GetAgentPriority(string identity);
		void SetAgentPriority(string identity, int priority);
		void RestartTransportService();
		void RestartService(string service);
		string GetPickupFolder(string host);
		string GetReplayFolder(string host);
		void GetAcceptedDomain(StringDictionary domains);
		bool UserExists(string user);
		bool CreateMailboxUser(string domain, string user, string password);
		bool RemoveMailbox(string mailbox);
		bool ManagementroleassignmentExists(string assignment);
		bool ManagementscopeExists(string scope);
		bool GetManagementroleassignmentUser(string assignment, out string user);
		bool RemoveManagementroleassignment(string assignment);
		bool RemoveManagementscope(string scope);
		bool SetMailboxUserAccessRight(string domain, string user);
	}
}
