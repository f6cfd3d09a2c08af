/*
 * Wraps Exchange Web Services calls made through a generated ExchangeServiceBinding proxy:
 * building an authenticated binding, incremental item sync, fetching items with extra properties
 * or raw MIME, hard deletion, folder lookup by slash-separated path, and setting one string
 * extended property on an item. Only the two binding factories read app settings (EWSDirectory and
 * EWSBypassProxy). Every other method takes a binding already built, so callers create one with
 * GetExchangeServerBinding first and pass it in. The methods keep no shared state; path lookup
 * chains GetRootFolderId and GetFolder, and sync hands back a new sync state that the caller feeds
 * into its next call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Serialization;

namespace SelraNix.ML.AST.EWSPFolders.EWS
{
    /// <summary>
    /// Holder of static helpers only; with no access modifier the class is internal to its
    /// assembly.
    /// </summary>
    class EWSUtil
    {
        public static void SplitUserDomain(string fullUsername, out string strDomain, out string strUsername)
        {
            char[] delimiterChars = { '\\' };
            // RemoveEmptyEntries drops empty pieces, so "\alice" yields one part and takes the
            // else branch, while "a\b\c" yields domain "a" and user "b" with "c" ignored.
            String[] parts = fullUsername.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1)
            {
                strDomain = parts[0];
                strUsername = parts[1];
            }
            else
            {
                // Without a domain part the domain of the account running this process is used.
                strDomain = System.Environment.UserDomainName;
                strUsername = parts[0];
            }
        }
        /// <summary>
        /// Builds the EWS endpoint URL from its parts and hands it to the URL overload, which does
        /// the rest of the setup.
        /// </summary>
        public static ExchangeServiceBinding GetExchangeServerBinding(string host, string user, string password, string domain, bool ssl, int port)
        {
            string strprotocol = ssl ? "https" : "http";
            string attr = ConfigurationManager.AppSettings["EWSDirectory"];

            // The virtual directory comes from the EWSDirectory app setting and falls back to
            // "EWS" when that setting is missing or empty.
            if (String.IsNullOrEmpty(attr))
            {
                attr = "EWS";
            }
            string strPath;
            if (port <= 0)
            {
                strPath = String.Format("{0}://{1}/{2}/Exchange.asmx", strprotocol, host, attr);
            }
            else
            {
                strPath = String.Format("{0}://{1}:{3}/{2}/Exchange.asmx", strprotocol, host, attr, port);
            }
            return GetExchangeServerBinding(strPath, user, password, domain);
        }

        /// <summary>
        /// Configures a binding for a full endpoint URL with a NetworkCredential built from user,
        /// password and domain.
        /// </summary>
        public static ExchangeServiceBinding GetExchangeServerBinding(string exchangePath, string user, string password, string domain)
        {
            ExchangeServiceBinding exchTsBinding = new ExchangeServiceBinding();

            //Bypass proxy
            string bypassProxy = ConfigurationManager.AppSettings["EWSBypassProxy"];
            // Only the exact lowercase value "false" keeps the default proxy; a missing setting or
            // any other value, including "False", assigns a new WebProxy with no address, so
            // requests go straight to the server.
            if (bypassProxy == null || bypassProxy != "false")
            {
                exchTsBinding.Proxy = new WebProxy();
            }

            exchTsBinding.Url = exchangePath;
            exchTsBinding.Credentials = new NetworkCredential(user, password, domain);
            // A cookie container lets this binding keep cookies the server sets and send them on
            // later calls made with the same binding.
            exchTsBinding.CookieContainer = new CookieContainer();
            exchTsBinding.RequestServerVersionValue = new RequestServerVersion();
            // Every request states the Exchange2007_SP1 schema version, so the server answers in
            // the terms of that version.
            exchTsBinding.RequestServerVersionValue.Version = ExchangeVersionType.Exchange2007_SP1;
            exchTsBinding.UserAgent = exchTsBinding.UserAgent + " LANDETROEws";
            return exchTsBinding;
        }

        /// <summary>
        /// Fetches one batch of changes in a folder since the given sync state, sorts them into
        /// created, updated and deleted lists, and returns whether this batch reaches the end of
        /// the pending changes.
        /// </summary>
        public static bool SyncFolderItemsWithChange(ExchangeServiceBinding binding,
                        BaseFolderIdType syncFolderId, ref string syncState, 
                        ItemResponseShapeType responseShape,
                        out List<ItemType> createdItems, out List<ItemType> updatedItems, out List<ItemIdType> deletedItems, 
                        int numItems)
        {
            SyncFolderItemsType syncRequest = new SyncFolderItemsType();

            syncRequest.ItemShape = responseShape;
            // Upper bound on changes returned by this one call; more may remain for later calls.
            syncRequest.MaxChangesReturned = numItems;

            syncRequest.SyncFolderId = new TargetFolderIdType();
            syncRequest.SyncFolderId.Item = syncFolderId;

            // A null sync state asks the server for the folder's contents from the start; a state
            // from an earlier call asks only for changes since then.
            syncRequest.SyncState = syncState;

            SyncFolderItemsResponseType syncResponse = binding.SyncFolderItems(syncRequest);

            // Only the first response message is read, as the request names a single folder.
            SyncFolderItemsResponseMessageType syncResponseMessage = 
                syncResponse.ResponseMessages.Items[0] as SyncFolderItemsResponseMessageType;

            // Any response code other than NoError is raised as a plain Exception carrying the
            // code's name in its message.
            if (syncResponseMessage.ResponseCode != ResponseCodeType.NoError)
            {
                throw new Exception("SyncFolderItems failed with response code: " + syncResponseMessage.ResponseCode.ToString());
            }
            // Each list is created on the first change of its kind, so a list stays null rather
            // than empty when no change of that kind arrives.
            createdItems = null;
            updatedItems = null;
            deletedItems = null;
            // With no changes at all, the method returns true with all three lists null and
            // syncState left as it was passed in.
            if (syncResponseMessage.Changes.Items == null)
            {
                return true;
            }

            // Items and ItemsElementName are parallel arrays; the element name at the same index
            // tells what kind of change the item at that index is.
            for (int i = 0; i < syncResponseMessage.Changes.Items.Length; i++)
            {
                switch (syncResponseMessage.Changes.ItemsElementName[i])
                {
                    // Create and Update both carry the full item in a
                    // SyncFolderItemsCreateOrUpdateType, shaped by responseShape.
                    case ItemsChoiceType2.Create:
                        if (createdItems == null)
                        {
                            createdItems = new List<ItemType>();
                        }
                        SyncFolderItemsCreateOrUpdateType addedItem =
                            syncResponseMessage.Changes.Items[i] as SyncFolderItemsCreateOrUpdateType;
                        createdItems.Add(addedItem.Item);

                        break;
                    case ItemsChoiceType2.Update:
                        if (updatedItems == null)
                        {
                            updatedItems = new List<ItemType>();
                        }

                        SyncFolderItemsCreateOrUpdateType updatedItem =
                            syncResponseMessage.Changes.Items[i] as SyncFolderItemsCreateOrUpdateType;
                        updatedItems.Add(updatedItem.Item);

                        break;
                    // A deletion carries only the item's id, since the item itself is gone.
                    case ItemsChoiceType2.Delete:
                        if (deletedItems == null)
                        {
                            deletedItems = new List<ItemIdType>();
                        }

                        SyncFolderItemsDeleteType deletedItem =
                            syncResponseMessage.Changes.Items[i] as SyncFolderItemsDeleteType;
                        deletedItems.Add(deletedItem.ItemId);

                        break;
                    // Change kinds other than create, update and delete are skipped and appear in
                    // none of the lists.
                    default:
                        break;
                }
            }

            // The new state must be passed back on the next call, or the same changes are returned
            // again.
            syncState = syncResponseMessage.SyncState;

            // True means this batch reached the last pending change; false means more wait, e.g.
            // numItems 100 with 250 pending returns false, false, then true on the third call.
            return syncResponseMessage.IncludesLastItemInRange;
        }

        /// <summary>
        /// Re-reads the given items in the default shape plus a set of extended and header fields,
        /// returning them keyed by item id string.
        /// </summary>
        public static Dictionary<string, ItemType> GetItem(ExchangeServiceBinding exBinding, List<ItemType> items)
        {
            GetItemType getItem = new GetItemType();
            getItem.ItemShape = new ItemResponseShapeType();
            getItem.ItemShape.BaseShape = DefaultShapeNamesType.Default;

            // Internet message headers and received time are asked for through their named field
            // URIs.
            PathToUnindexedFieldType unIndexFieldUri = new PathToUnindexedFieldType();
            unIndexFieldUri.FieldURI = UnindexedFieldURIType.itemInternetMessageHeaders;
            
            PathToUnindexedFieldType unIndexFieldUri1 = new PathToUnindexedFieldType();
            unIndexFieldUri1.FieldURI = UnindexedFieldURIType.itemDateTimeReceived;
            
            // Extended properties are addressed by raw MAPI tag together with the declared
            // property type.
            PathToExtendedFieldType blockedPath = new PathToExtendedFieldType();
            blockedPath.PropertyTag = "0x0E69";
            blockedPath.PropertyType = MapiPropertyTypeType.Boolean;

            PathToExtendedFieldType entryPath = new PathToExtendedFieldType();
            entryPath.PropertyTag = "0x65E0";
            entryPath.PropertyType = MapiPropertyTypeType.Binary;

            PathToExtendedFieldType subjectPath = new PathToExtendedFieldType();
            subjectPath.PropertyTag = "0x1035";
            subjectPath.PropertyType = MapiPropertyTypeType.String;

            PathToExtendedFieldType msgClassPath = new PathToExtendedFieldType();
            msgClassPath.PropertyTag = "0x0C1F";
            msgClassPath.PropertyType = MapiPropertyTypeType.String;

            PathToExtendedFieldType whenReceivedPath = new PathToExtendedFieldType();
            whenReceivedPath.PropertyTag = "0x001A";
            whenReceivedPath.PropertyType = MapiPropertyTypeType.String;

            // All seven extra paths go out in one request, so each returned item carries whichever
            // of them it has.
            getItem.ItemShape.AdditionalProperties = new BasePathToElementType[] { subjectPath, entryPath, msgClassPath, blockedPath, unIndexFieldUri, unIndexFieldUri1 ,whenReceivedPath};

            getItem.ItemIds = new BaseItemIdType[items.Count];

            int i = 0;
            // Only the Id of each passed item is copied into a new ItemIdType; its ChangeKey is
            // not carried over.
            foreach (ItemType item in items)
            {
                ItemIdType itemID = new ItemIdType();
                itemID.Id = item.ItemId.Id;
                getItem.ItemIds[i] = itemID;
                i++;
            }

            GetItemResponseType getItemResponse = exBinding.GetItem(getItem);

            // A dictionary is returned whenever the response holds any message; items whose
            // message reports an error are left out without notice, so callers compare keys
            // against what they asked for.
            if (getItemResponse.ResponseMessages.Items.Length > 0)
            {
                Dictionary<string, ItemType> dic = new Dictionary<string, ItemType>();
                foreach (ResponseMessageType item in getItemResponse.ResponseMessages.Items)
                {
                    // GetItem answers with ItemInfoResponseMessageType messages holding one item
                    // each, hence the cast and the index 0.
                    ItemInfoResponseMessageType getItemMessage = (ItemInfoResponseMessageType)item;
                    if (getItemMessage.ResponseCode == ResponseCodeType.NoError)
                    {
                        ItemType getitem = getItemMessage.Items.Items[0];
                        // Dictionary.Add throws ArgumentException if the same item id comes back
                        // twice, e.g. when the input list names one item twice.
                        dic.Add(getitem.ItemId.Id, getitem);
                    }
                }
                return dic;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Like GetItem, but takes item ids directly, sends them as given including any ChangeKey,
        /// and asks for only one extra binary property.
        /// </summary>
        public static Dictionary<string, ItemType> GetItemMinimal(ExchangeServiceBinding exBinding, List<ItemIdType> items)
        {
            GetItemType getItem = new GetItemType();
            getItem.ItemShape = new ItemResponseShapeType();
            getItem.ItemShape.BaseShape = DefaultShapeNamesType.Default;
            
            PathToExtendedFieldType entryPath = new PathToExtendedFieldType();
            entryPath.PropertyTag = "0x65E0";
            entryPath.PropertyType = MapiPropertyTypeType.Binary;

            getItem.ItemShape.AdditionalProperties = new BasePathToElementType[] { entryPath };

            getItem.ItemIds = items.ToArray();

            GetItemResponseType getItemResponse = exBinding.GetItem(getItem);

            if (getItemResponse.ResponseMessages.Items.Length > 0)
            {
                Dictionary<string, ItemType> dic = new Dictionary<string, ItemType>();
                foreach (ResponseMessageType item in getItemResponse.ResponseMessages.Items)
                {
                    ItemInfoResponseMessageType getItemMessage = (ItemInfoResponseMessageType)item;
                    if (getItemMessage.ResponseCode == ResponseCodeType.NoError)
                    {
                        ItemType getitem = getItemMessage.Items.Items[0];
                        dic.Add(getitem.ItemId.Id, getitem);
                    }
                }
                return dic;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the full MIME text of each given item, decoded to strings.
        /// </summary>
        public static List<string> GetMimeText(ExchangeServiceBinding binding, ItemIdType[] itemIds)
        {
            GetItemType itemRequest = new GetItemType();

            // Create the PathToUnindexedFieldType element that represents the 
            // MimeContent field to return.
            PathToUnindexedFieldType mimeContentPathType = new PathToUnindexedFieldType();
            mimeContentPathType.FieldURI = UnindexedFieldURIType.itemMimeContent;

            //Create the ItemResponseShapeType to specify the payload.
            itemRequest.ItemShape = new ItemResponseShapeType();
            // IdOnly keeps the payload to the id plus the MIME content asked for below.
            itemRequest.ItemShape.BaseShape = DefaultShapeNamesType.IdOnly;

            itemRequest.ItemShape.AdditionalProperties = new BasePathToElementType[] { mimeContentPathType };

            itemRequest.ItemIds = itemIds;

            GetItemResponseType itemResponse = binding.GetItem(itemRequest);

            List<String> ml = new List<String>();

            foreach (ResponseMessageType responseMessage in itemResponse.ResponseMessages.Items)
            {
                ItemInfoResponseMessageType itemInfoResponse = (ItemInfoResponseMessageType)responseMessage;
                if (itemInfoResponse.ResponseCode == ResponseCodeType.NoError)
                {
                    ItemType itemInResponse = itemInfoResponse.Items.Items[0];
                    if (itemInResponse.MimeContent != null)
                    {
                        String mime = itemInResponse.MimeContent.Value;
                        // MimeContent holds the message as Base64; the decoded bytes are turned
                        // into text as UTF-8.
                        byte[] buf = Convert.FromBase64String(mime);

                        ml.Add(Encoding.UTF8.GetString(buf));
                    }
                }
            }

            // The list holds only successful items that carried MIME content, so its positions
            // need not line up with those in itemIds.
            return ml;
        }

        /// <summary>
        /// Deletes the items permanently rather than moving them to a deleted items folder; the
        /// response is not read, so per-item failures are not reported to the caller.
        /// </summary>
        public static void DeleteItems(ExchangeServiceBinding binding, ItemIdType[] itemIds)
        {
            DeleteItemType deleteRequest = new DeleteItemType();
            deleteRequest.ItemIds = itemIds;
            deleteRequest.DeleteType = DisposalType.HardDelete;

            binding.DeleteItem(deleteRequest);
        }

        /// <summary>
        /// Resolves a slash-separated path of display names, such as "/Inbox/Reports", starting
        /// under the root of the message folder tree; returns null for an empty path or as soon as
        /// a segment is not found.
        /// </summary>
        public static BaseFolderType GetFolderByPath(ExchangeServiceBinding esb, string szFolderPath)
        {
            if (String.IsNullOrEmpty(szFolderPath))
            {
                return null;
            }

            // One leading slash is stripped so the first segment is a real name, e.g.
            // "/Inbox/Reports" becomes "Inbox/Reports" and splits into "Inbox" and "Reports".
            if (szFolderPath.IndexOf("/") != -1 && szFolderPath.Substring(0, 1).CompareTo("/") == 0)
            {
                szFolderPath = szFolderPath.Substring(1);
            }

            String[] names = szFolderPath.Split(new char[] { '/' });
            string szCurrentFolderId = null;
            BaseFolderType folder = null;

            for (int i = 0; i < names.GetLength(0); i++)
            {
                if (szCurrentFolderId == null)
                {
                    // The root folder id is fetched on the first segment; after that each found
                    // folder's id becomes the parent for the next segment.
                    szCurrentFolderId = GetRootFolderId(esb);
                }

                // Shallow traversal: each segment is looked for among the direct children of the
                // folder found so far, so a folder of that name deeper down is not taken.
                folder = GetFolder(esb, szCurrentFolderId, names[i], FolderQueryTraversalType.Shallow);
                if (folder == null)
                {
                    return null;
                }
                else
                {
                    szCurrentFolderId = folder.FolderId.Id;
                }
            }
            return folder;
        }

        /// <summary>
        /// Finds a folder under the given parent whose display name matches szFolderName, returning
        /// the first match or null when esb or the name is null, the call fails, or nothing
        /// matches.
        /// </summary>
        public static BaseFolderType GetFolder(ExchangeServiceBinding esb, string szParentFolderId, String szFolderName, FolderQueryTraversalType folderQueryTraversal)
        {
            if ((esb == null) || (szFolderName == null))
            {
                return null;
            }

            FolderIdType[] parentFolderId = new FolderIdType[1];
            parentFolderId[0] = new FolderIdType();
            parentFolderId[0].Id = szParentFolderId;

            FolderResponseShapeType folderResp = new FolderResponseShapeType();
            folderResp.BaseShape = DefaultShapeNamesType.AllProperties;

            PathToUnindexedFieldType pathFolderName = new PathToUnindexedFieldType();
            pathFolderName.FieldURI = UnindexedFieldURIType.folderDisplayName;

            ConstantValueType cv = new ConstantValueType();
            cv.Value = szFolderName;

            FieldURIOrConstantType structConstant = new FieldURIOrConstantType();
            structConstant.Item = cv;

            ContainsExpressionType containsExpression = new ContainsExpressionType();
            containsExpression.Constant = cv;
            containsExpression.Item = pathFolderName;
            // FullString with IgnoreCase makes the whole display name equal the given name apart
            // from case, e.g. "inbox" matches "Inbox" but not "Inbox Archive".
            containsExpression.ContainmentComparison = ContainmentComparisonType.IgnoreCase;
            containsExpression.ContainmentComparisonSpecified = true;
            containsExpression.ContainmentMode = ContainmentModeType.FullString;
            containsExpression.ContainmentModeSpecified = true;

            RestrictionType restriction = new RestrictionType();
            restriction.Item = containsExpression;

            FindFolderType findReq = new FindFolderType();
            // The caller picks the depth: Shallow looks only at direct children, Deep at the whole
            // subtree under the parent.
            findReq.Traversal = folderQueryTraversal;
            findReq.ParentFolderIds = parentFolderId;
            findReq.FolderShape = folderResp;
            findReq.Restriction = restriction;

            FindFolderResponseType findResponse = esb.FindFolder(findReq);

            ResponseMessageType rmt = findResponse.ResponseMessages.Items[0];
            if (rmt.ResponseClass == ResponseClassType.Success)
            {
                BaseFolderType[] folders = ((FindFolderResponseMessageType)findResponse.ResponseMessages.Items[0]).RootFolder.Folders;

                // When several folders match, the one the server lists first is returned.
                if (folders.GetLength(0) > 0)
                {
                    return folders[0];
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Id of the root of the message folder tree, the starting point for path lookups.
        /// </summary>
        public static string GetRootFolderId(ExchangeServiceBinding esb)
        {
            return GetRootFolderId(esb, DistinguishedFolderIdNameType.msgfolderroot);
        }

        /// <summary>
        /// Reads one distinguished folder by its well-known name and returns its id string, or null
        /// when esb is null or the call does not succeed.
        /// </summary>
        public static string GetRootFolderId(ExchangeServiceBinding esb, DistinguishedFolderIdNameType folderType)
        {
            if (esb == null)
            {
                return null;
            }

            DistinguishedFolderIdType[] parentFolderId = new DistinguishedFolderIdType[1];
            parentFolderId[0] = new DistinguishedFolderIdType();
            parentFolderId[0].Id = folderType;

            FolderResponseShapeType folderResp = new FolderResponseShapeType();
            folderResp.BaseShape = DefaultShapeNamesType.AllProperties;

            GetFolderType getReq = new GetFolderType();
            getReq.FolderIds = parentFolderId;
            getReq.FolderShape = folderResp;

            GetFolderResponseType getResponse = esb.GetFolder(getReq);

            FolderInfoResponseMessageType getResponseMessage = (FolderInfoResponseMessageType)getResponse.ResponseMessages.Items[0];
            if (getResponseMessage.ResponseClass == ResponseClassType.Success)
            {
                return ((FolderInfoResponseMessageType)getResponse.ResponseMessages.Items[0]).Folders[0].FolderId.Id;
            }
            return null;
        }

        /// <summary>
        /// Lists the direct child folders of one parent with all properties plus one binary
        /// extended property; returns null when the call does not succeed.
        /// </summary>
        public static BaseFolderType[] FindAllFolder(ExchangeServiceBinding exBinding, String strParentFolderId)
        {
            FolderIdType[] parentFolderId = new FolderIdType[1];
            parentFolderId[0] = new FolderIdType();
            parentFolderId[0].Id = strParentFolderId;

            PathToExtendedFieldType pathToExtendedFieldType = new PathToExtendedFieldType();
            pathToExtendedFieldType.PropertyTag = "0x65E0";
            pathToExtendedFieldType.PropertyType = MapiPropertyTypeType.Binary;

            FolderResponseShapeType folderResp = new FolderResponseShapeType();
            folderResp.BaseShape = DefaultShapeNamesType.AllProperties;
            folderResp.AdditionalProperties = new BasePathToElementType[] { pathToExtendedFieldType };

            FindFolderType findReq = new FindFolderType();
            findReq.Traversal = FolderQueryTraversalType.Shallow;
            findReq.ParentFolderIds = parentFolderId;
            findReq.FolderShape = folderResp;

            FindFolderResponseType findResponse = exBinding.FindFolder(findReq);

            ResponseMessageType rmt = findResponse.ResponseMessages.Items[0];
            if (rmt.ResponseClass == ResponseClassType.Success)
            {
                return ((FindFolderResponseMessageType)findResponse.ResponseMessages.Items[0]).RootFolder.Folders;
            }
            return null;
        }

        /// <summary>
        /// Sets one string extended property, named by a property set GUID and a numeric id, on a
        /// single item; returns true only when the server reports NoError.
        /// </summary>
        public static bool UpdateItem(ExchangeServiceBinding exBinding, ItemIdType itemID, String PROP_GUID, int property, String value_str)
        {
            UpdateItemType updateReq = new UpdateItemType();

            // AlwaysOverwrite applies the change even if the item changed since it was read;
            // SaveOnly saves the item without sending it.
            updateReq.ConflictResolution = ConflictResolutionType.AlwaysOverwrite;
            updateReq.MessageDisposition = MessageDispositionType.SaveOnly;
            updateReq.MessageDispositionSpecified = true;

            updateReq.ItemChanges = new ItemChangeType[1];

            ItemChangeType changeItem = new ItemChangeType();
            changeItem.Item = itemID;
            changeItem.Updates = new ItemChangeDescriptionType[1];

            // Create a single update description.
            SetItemFieldType updateField = new SetItemFieldType();

            PathToExtendedFieldType extURI = new PathToExtendedFieldType();
            extURI.PropertyId = property;
            extURI.PropertySetId = PROP_GUID;
            // PropertyIdSpecified must be true, as the XML serializer writes PropertyId only when
            // its Specified flag is set.
            extURI.PropertyIdSpecified = true;
            extURI.PropertyType = MapiPropertyTypeType.String;

            ExtendedPropertyType extProperty = new ExtendedPropertyType();
            extProperty.ExtendedFieldURI = extURI;
            extProperty.Item = value_str;

            MessageType emailMessage = new MessageType();
            emailMessage.ExtendedProperty = new ExtendedPropertyType[1];
            emailMessage.ExtendedProperty[0] = extProperty;

            // SetItemField needs both the path of the field being set and an item that carries the
            // new value; the same extended path object serves both.
            updateField.Item = extURI;
            updateField.Item1 = emailMessage;
            changeItem.Updates[0] = updateField;

            // Update the real item and not one or more of its attachments.
            updateReq.ItemChanges[0] = changeItem;

            UpdateItemResponseType updateResponse = exBinding.UpdateItem(updateReq);

            // One change was sent, so the first response message alone decides the result.
            if (updateResponse.ResponseMessages.Items[0].ResponseCode == ResponseCodeType.NoError)
            {
                return true;
            }
            return false;
        }


    }
}
