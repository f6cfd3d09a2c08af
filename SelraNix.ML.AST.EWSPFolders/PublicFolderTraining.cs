using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using LibSpamNET;
using SelraNix.ML.AST.EWSPFolders.EWS;
using SelraNix.ML.AST.WdPFolders.Base;
using ML.Remoting;

namespace SelraNix.ML.AST.EWSPFolders
{
	/// <summary>
	/// Trains the anti-spam token database on the messages of the spam and ham public folders,
	/// read through Exchange Web Services with the account in the appSettings (PFTrainingServer,
	/// PFTrainingPort, PFTrainingSSL, PFTrainingUser as DOMAIN\user, PFTrainingPassword,
	/// PFTrainingSpamFolder, PFTrainingHamFolder). Each scan trains on the messages that came
	/// since the last one and adds their tokens to Data/ham.tok and Data/spam.tok.
	/// </summary>
	public class PublicFolderTraining : MarshalByRefObject, IRemotingComponent, IPublicFolderTraining
	{
		private const string CATEGORY = "PFTraining";
		private readonly object m_lock = new object();
		private string m_data;

		public bool Init(string configDir)
		{
			m_data = Path.Combine(ConfigurationManager.AppSettings["ProductPath"] ?? configDir, "Data");
			Directory.CreateDirectory(m_data);
			return true;
		}

		public void UnInit()
		{
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		private static string Setting(string name)
		{
			return ConfigurationManager.AppSettings[name] ?? "";
		}

		private static ExchangeServiceBinding Bind()
		{
			string domain, user;
			EWSUtil.SplitUserDomain(Setting("PFTrainingUser"), out domain, out user);
			int port;
			int.TryParse(Setting("PFTrainingPort"), out port);
			return EWSUtil.GetExchangeServerBinding(Setting("PFTrainingServer"), user, Setting("PFTrainingPassword"), domain,
				Setting("PFTrainingSSL").Equals("true", StringComparison.OrdinalIgnoreCase), port);
		}

		private static BaseFolderType Folder(ExchangeServiceBinding binding, string setting)
		{
			BaseFolderType folder = EWSUtil.GetFolderByPath(binding, Setting(setting));
			if (folder == null)
				throw new DirectoryNotFoundException(setting + " names no folder: " + Setting(setting));
			return folder;
		}

		public void ScanNow()
		{
			lock (m_lock)
			{
				ExchangeServiceBinding binding = Bind();
				using (LibSpamHelper lib = new LibSpamHelper(Path.Combine(m_data, "ham.tok"), Path.Combine(m_data, "spam.tok")))
				{
					string spamState = Train(binding, Folder(binding, "PFTrainingSpamFolder"), "spam", lib.extractSPAMTokens);
					string hamState = Train(binding, Folder(binding, "PFTrainingHamFolder"), "ham", lib.extractHAMTokens);
					if (!lib.flush())
						throw new IOException("The token files could not be written");
					File.WriteAllText(StateFile("spam"), spamState);
					File.WriteAllText(StateFile("ham"), hamState);
				}
			}
		}

		private string StateFile(string kind)
		{
			return Path.Combine(m_data, "pftraining-" + kind + ".state");
		}

		/// <summary>
		/// Feeds the folder's messages that came since the last scan, as its sync state in the
		/// Data folder records it, to the token database, and returns the new sync state, which
		/// the caller saves once the tokens are flushed.
		/// </summary>
		private string Train(ExchangeServiceBinding binding, BaseFolderType folder, string kind, Action<Stream> extract)
		{
			string stateFile = StateFile(kind);
			string syncState = File.Exists(stateFile) ? File.ReadAllText(stateFile) : null;
			ItemResponseShapeType shape = new ItemResponseShapeType();
			shape.BaseShape = DefaultShapeNamesType.IdOnly;
			bool done = false;
			int count = 0;
			while (!done)
			{
				List<ItemType> created, updated;
				List<ItemIdType> deleted;
				done = EWSUtil.SyncFolderItemsWithChange(binding, folder.FolderId, ref syncState, shape, out created, out updated, out deleted, 100);
				if (created == null)
					continue;
				foreach (string mime in EWSUtil.GetMimeText(binding, created.Select(i => i.ItemId).ToArray()))
				{
					using (MemoryStream message = new MemoryStream(Encoding.UTF8.GetBytes(mime)))
						extract(message);
					count++;
				}
			}
			Trace.WriteLine("Trained on " + count + " " + kind + " messages", CATEGORY);
			return syncState ?? "";
		}

		public bool TestConfig()
		{
			try
			{
				ExchangeServiceBinding binding = Bind();
				Folder(binding, "PFTrainingSpamFolder");
				Folder(binding, "PFTrainingHamFolder");
				return true;
			}
			catch (Exception e)
			{
				Trace.WriteLine("ERROR: TestConfig: " + e.Message, CATEGORY);
				return false;
			}
		}
	}
}
