// Stand-in for the move-to-Exchange-folder plug-in's EWS web reference: the same proxy and server
// stand-in as SelraNix.ML.AST.EWSPFolders.EWS, under the web reference's namespace.
namespace SelraNix.ML.QAS.Plugins.webref
{
	public enum ExchangeVersionType { Exchange2007, Exchange2007_SP1, Exchange2010 }

	public class FolderIdType : SelraNix.ML.AST.EWSPFolders.EWS.FolderIdType { }

	public class ExchangeServiceBinding : SelraNix.ML.AST.EWSPFolders.EWS.ExchangeServiceBinding { }
}
