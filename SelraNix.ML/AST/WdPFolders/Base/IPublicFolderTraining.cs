namespace SelraNix.ML.AST.WdPFolders.Base
{
	/// <summary>
	/// The public-folder training service: it trains the anti-spam token database on the messages
	/// of the spam and ham folders.
	/// </summary>
	public interface IPublicFolderTraining
	{
		void ScanNow();

		/// <summary>Whether the service reaches both folders with its configuration.</summary>
		bool TestConfig();
	}
}
