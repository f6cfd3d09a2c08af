// Stand-in for the Exchange Web Services proxy types (wsdl.exe-generated web references): the
// requests, responses, ids and items the product's EWS callers build and read, as plain classes.
using System.Net;

namespace SelraNix.ML.AST.EWSPFolders.EWS
{
	/// <summary>
	/// Several of these enums, such as the version, field URI, MAPI type, containment and response
	/// code ones, hold only some of the members the generated proxy declares.
	/// </summary>
	public enum ExchangeVersionType { Exchange2007, Exchange2007_SP1, Exchange2010 }
	public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }
	public enum UnindexedFieldURIType { itemInternetMessageHeaders, itemDateTimeReceived, itemMimeContent, folderDisplayName }
	public enum MapiPropertyTypeType { Binary, Boolean, String }
	public enum DisposalType { HardDelete, SoftDelete, MoveToDeletedItems }
	public enum FolderQueryTraversalType { Shallow, Deep, SoftDeleted }
	public enum ContainmentComparisonType { Exact, IgnoreCase }
	public enum ContainmentModeType { FullString, Prefixed, Substring }
	public enum DistinguishedFolderIdNameType { msgfolderroot, inbox, publicfoldersroot }
	public enum ConflictResolutionType { NeverOverwrite, AutoResolve, AlwaysOverwrite }
	public enum MessageDispositionType { SaveOnly, SendOnly, SendAndSaveCopy }
	public enum ResponseClassType { Success, Warning, Error }
	public enum ResponseCodeType { NoError, ErrorNonExistentMailbox, ErrorFolderNotFound, ErrorItemNotFound, ErrorInvalidSyncStateData, ErrorAccessDenied }
	public enum ItemsChoiceType2 { Create, Update, Delete, ReadFlagChange }

	public class RequestServerVersion { public ExchangeVersionType Version; }
	public class ConnectingSIDType { public string PrimarySmtpAddress; }
	public class ExchangeImpersonationType { public ConnectingSIDType ConnectingSID; }

	public class BasePathToElementType { }
	public class PathToUnindexedFieldType : BasePathToElementType { public UnindexedFieldURIType FieldURI; }
	public class PathToExtendedFieldType : BasePathToElementType
	{
		public string PropertyTag;
		public MapiPropertyTypeType PropertyType;
		public int PropertyId;
		public bool PropertyIdSpecified;
		public string PropertySetId;

		internal string Key
		{
			get { return PropertyIdSpecified ? PropertySetId + "/" + PropertyId : PropertyTag; }
		}
	}
	public class ItemResponseShapeType { public DefaultShapeNamesType BaseShape; public BasePathToElementType[] AdditionalProperties; }
	public class FolderResponseShapeType { public DefaultShapeNamesType BaseShape; public BasePathToElementType[] AdditionalProperties; }

	public class SearchExpressionType { }
	public class ConstantValueType { public string Value; }
	public class FieldURIOrConstantType { public object Item; }
	public class ContainsExpressionType : SearchExpressionType
	{
		public BasePathToElementType Item;
		public ConstantValueType Constant;
		public ContainmentComparisonType ContainmentComparison;
		public bool ContainmentComparisonSpecified;
		public ContainmentModeType ContainmentMode;
		public bool ContainmentModeSpecified;
	}
	public class RestrictionType { public SearchExpressionType Item; }

	public class BaseFolderIdType { }
	public class FolderIdType : BaseFolderIdType { public string Id; public string ChangeKey; }
	public class DistinguishedFolderIdType : BaseFolderIdType { public DistinguishedFolderIdNameType Id; }
	public class TargetFolderIdType { public BaseFolderIdType Item; }
	public class BaseItemIdType { }
	public class ItemIdType : BaseItemIdType { public string Id; public string ChangeKey; }

	public class MimeContentType { public string Value; public string CharacterSet; }
	public class ExtendedPropertyType { public PathToExtendedFieldType ExtendedFieldURI; public object Item; }
	public class ItemType
	{
		public ItemIdType ItemId;
		public MimeContentType MimeContent;
		public ExtendedPropertyType[] ExtendedProperty;
	}
	public class MessageType : ItemType { }
	public class BaseFolderType { public FolderIdType FolderId; public string DisplayName; }
	public class FolderType : BaseFolderType { }

	public class ChangeDescriptionType { public BasePathToElementType Item; }
	public class ItemChangeDescriptionType : ChangeDescriptionType { }
	public class SetItemFieldType : ItemChangeDescriptionType { public ItemType Item1; }
	public class ItemChangeType { public object Item; public ItemChangeDescriptionType[] Updates; }
	public class NonEmptyArrayOfAllItemsType { public ItemType[] Items; }

	public class SyncFolderItemsType { public ItemResponseShapeType ItemShape; public TargetFolderIdType SyncFolderId; public string SyncState; public int MaxChangesReturned; }
	public class GetItemType { public ItemResponseShapeType ItemShape; public BaseItemIdType[] ItemIds; }
	public class DeleteItemType { public BaseItemIdType[] ItemIds; public DisposalType DeleteType; }
	public class FindFolderType { public FolderResponseShapeType FolderShape; public RestrictionType Restriction; public BaseFolderIdType[] ParentFolderIds; public FolderQueryTraversalType Traversal; }
	public class GetFolderType { public FolderResponseShapeType FolderShape; public BaseFolderIdType[] FolderIds; }
	public class UpdateItemType { public ItemChangeType[] ItemChanges; public ConflictResolutionType ConflictResolution; public MessageDispositionType MessageDisposition; public bool MessageDispositionSpecified; }
	public class CreateItemType { public TargetFolderIdType SavedItemFolderId; public NonEmptyArrayOfAllItemsType Items; public MessageDispositionType MessageDisposition; public bool MessageDispositionSpecified; }

	/// <summary>
	/// Unlike the generated proxy, these plain classes carry no XML serialization attributes.
	/// </summary>
	public class ResponseMessageType { public ResponseClassType ResponseClass; public ResponseCodeType ResponseCode; public string MessageText; }
	public class ArrayOfResponseMessagesType { public ResponseMessageType[] Items; }
	public class BaseResponseMessageType { public ArrayOfResponseMessagesType ResponseMessages; }
	public class SyncFolderItemsCreateOrUpdateType { public ItemType Item; }
	public class SyncFolderItemsDeleteType { public ItemIdType ItemId; }
	public class SyncFolderItemsChangesType { public object[] Items; public ItemsChoiceType2[] ItemsElementName; }
	public class SyncFolderItemsResponseMessageType : ResponseMessageType { public string SyncState; public bool IncludesLastItemInRange; public SyncFolderItemsChangesType Changes; }
	public class ArrayOfRealItemsType { public ItemType[] Items; }
	public class ItemInfoResponseMessageType : ResponseMessageType { public ArrayOfRealItemsType Items; }
	public class FindFolderParentType { public BaseFolderType[] Folders; }
	public class FindFolderResponseMessageType : ResponseMessageType { public FindFolderParentType RootFolder; }
	public class FolderInfoResponseMessageType : ResponseMessageType { public BaseFolderType[] Folders; }
	public class SyncFolderItemsResponseType : BaseResponseMessageType { }
	public class GetItemResponseType : BaseResponseMessageType { }
	public class DeleteItemResponseType : BaseResponseMessageType { }
	public class FindFolderResponseType : BaseResponseMessageType { }
	public class GetFolderResponseType : BaseResponseMessageType { }
	public class UpdateItemResponseType : BaseResponseMessageType { }
	public class CreateItemResponseType : BaseResponseMessageType { }
}
