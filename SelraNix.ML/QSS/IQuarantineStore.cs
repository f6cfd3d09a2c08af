using System.Collections;

namespace SelraNix.ML.QSS
{
	public enum QSSRESULT
	{
		OK = 0,
		NOT_FOUND = 1
	}

	/// <summary>
	/// A saved spam search folder: its filter (a FilterDefinitionXML text) and its auto purge
	/// settings.
	/// </summary>
	public interface IQuarFilterDef
	{
		string FilterId { get; }

		string SpamFilterDefString { get; }

		bool AutoPurgeEnabled { get; }

		/// <summary>
		/// Age in days of the matches that auto purge deletes.
		/// </summary>
		int AutoPurgeInterval { get; }
	}

	public interface IQuarFilterManager
	{
		QSSRESULT loadFilterDef( string filterId, out IQuarFilterDef filterDef );

		/// <summary>
		/// Keys are the folder ids, values their IQuarFilterDef.
		/// </summary>
		QSSRESULT getFilterDefList( out Hashtable filters );
	}

	/// <summary>
	/// The store of saved spam search folders.
	/// </summary>
	public interface IQuarantineStore
	{
		IQuarFilterManager getQuarFilterManager();
	}
}
