/*
 * Answers the quarantine components' queries about saved spam search folders from configuration.
 * The store also serves as its own filter manager. Every load builds new FilterDef objects that
 * read their settings at that moment, so nothing is cached between calls.
 */
using System;
using System.Collections;

using SelraNix.ML.QSS;

namespace ML.Svc
{
	/// <summary>
	/// The saved spam search folders, kept with the configuration: the list "SpamSearchFolders"
	/// holds their ids, and "SpamSearchFolder.&lt;id&gt;.Definition", ".AutoPurgeEnabled" and
	/// ".AutoPurgeInterval" their filter and auto purge settings.
	/// </summary>
	public class QuarantineStore : MarshalByRefObject, IQuarantineStore, IQuarFilterManager
	{
		private readonly ConfigurationService m_config;

		public QuarantineStore( ConfigurationService config )
		{
			m_config = config;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public IQuarFilterManager getQuarFilterManager()
		{
			return this;
		}

		public QSSRESULT loadFilterDef( string filterId, out IQuarFilterDef filterDef )
		{
			filterDef = null;
			// An id absent from the list is reported as not found, even if settings exist under
			// its prefix.
			if( Array.IndexOf( m_config.GetList( "SpamSearchFolders" ), filterId ) < 0 )
				return QSSRESULT.NOT_FOUND;
			filterDef = new FilterDef( m_config, filterId );
			return QSSRESULT.OK;
		}

		public QSSRESULT getFilterDefList( out Hashtable filters )
		{
			filters = new Hashtable();
			foreach( string id in m_config.GetList( "SpamSearchFolders" ) )
				filters[ id ] = new FilterDef( m_config, id );
			return QSSRESULT.OK;
		}

		private class FilterDef : MarshalByRefObject, IQuarFilterDef
		{
			public FilterDef( ConfigurationService config, string id )
			{
				FilterId = id;
				string prefix = "SpamSearchFolder." + id + ".";
				SpamFilterDefString = config.Get( prefix + "Definition", "" );
				// Missing keys give false and 0. bool.Parse accepts "true" or "false" in any case,
				// and any other text, or a non-integer interval, throws FormatException.
				AutoPurgeEnabled = bool.Parse( config.Get( prefix + "AutoPurgeEnabled", "false" ) );
				AutoPurgeInterval = int.Parse( config.Get( prefix + "AutoPurgeInterval", "0" ) );
			}

			public string FilterId { get; private set; }

			public string SpamFilterDefString { get; private set; }

			public bool AutoPurgeEnabled { get; private set; }

			public int AutoPurgeInterval { get; private set; }
		}
	}
}
