/*
 * Resolves a slash-separated folder path to a folder id by walking down one level per segment.
 * Each level is found with a shallow FindFolder under the parent found at the previous step,
 * starting at the message folder root.
 */
using SelraNix.ML.QAS.Plugins.webref;
using EWS = SelraNix.ML.AST.EWSPFolders.EWS;

namespace SelraNix.ML.QAS.Plugins
{
	/// <summary>
	/// Finds a folder of the bound mailbox by its path of display names below the mailbox root.
	/// </summary>
	public class WSFindHelper
	{
		private readonly ExchangeServiceBinding m_binding;

		public WSFindHelper(ExchangeServiceBinding binding)
		{
			m_binding = binding;
		}

		/// <summary>The folder's id, or null when the mailbox has no such folder.</summary>
		public FolderIdType FindFolder(string folder)
		{
			EWS.BaseFolderIdType parent = new EWS.DistinguishedFolderIdType { Id = EWS.DistinguishedFolderIdNameType.msgfolderroot };
			// Example: " /Inbox/Spam/ " gives Inbox, then Spam. Both '/' and '\' separate
			// segments. Split always gives at least one element, so the loop body always runs.
			foreach (string name in folder.Trim().Trim('/', '\\').Split('/', '\\'))
			{
				EWS.FindFolderType request = new EWS.FindFolderType();
				request.Traversal = EWS.FolderQueryTraversalType.Shallow;
				request.ParentFolderIds = new EWS.BaseFolderIdType[] { parent };
				request.FolderShape = new EWS.FolderResponseShapeType { BaseShape = EWS.DefaultShapeNamesType.IdOnly };
				// FullString with IgnoreCase makes this an exact, case-insensitive match on the
				// display name, not a substring match.
				request.Restriction = new EWS.RestrictionType { Item = new EWS.ContainsExpressionType {
					Item = new EWS.PathToUnindexedFieldType { FieldURI = EWS.UnindexedFieldURIType.folderDisplayName },
					Constant = new EWS.ConstantValueType { Value = name },
					ContainmentComparison = EWS.ContainmentComparisonType.IgnoreCase, ContainmentComparisonSpecified = true,
					ContainmentMode = EWS.ContainmentModeType.FullString, ContainmentModeSpecified = true } };
				EWS.FindFolderResponseMessageType response = m_binding.FindFolder(request).ResponseMessages.Items[0] as EWS.FindFolderResponseMessageType;
				if (response == null || response.ResponseClass != EWS.ResponseClassType.Success || response.RootFolder.Folders.Length == 0)
					return null;
				// When several sibling folders share a name, the first one returned is taken.
				parent = response.RootFolder.Folders[0].FolderId;
			}
			// The loop always replaces parent with a found folder id, so this cast holds. Only Id
			// is copied into the result type.
			return new FolderIdType { Id = ((EWS.FolderIdType)parent).Id };
		}
	}
}
