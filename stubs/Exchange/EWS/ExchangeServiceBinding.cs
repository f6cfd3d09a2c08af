// Stand-in for the Exchange Web Services proxy's ExchangeServiceBinding and the Exchange server it
// calls: it works on the mailboxes of the Exchange stand-in's state in the folder named by
// STANDIN_DIR. A mailbox is the folder mailboxes/<primary address>/ (the folder the stand-in's
// New-Mailbox makes), its folders are subfolders named by their display names, and its items are
// .eml files, with the extended properties set on them in <item>.props. Folder and item ids are
// their paths below STANDIN_DIR. The credentials are checked against the directory stand-in's
// users (sAMAccountName, userPassword). The mailbox is the impersonated one, else that of the user
// of the credentials. The URL's server is not called: the state is this machine's.
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;

namespace SelraNix.ML.AST.EWSPFolders.EWS
{
	public class ExchangeServiceBinding
	{
		public string Url;
		public ICredentials Credentials;
		/// <summary>
		/// Proxy, CookieContainer, RequestServerVersionValue and UserAgent are kept but never read
		/// here, while the generated proxy sends them with each request.
		/// </summary>
		public IWebProxy Proxy;
		public CookieContainer CookieContainer;
		public RequestServerVersion RequestServerVersionValue;
		public ExchangeImpersonationType ExchangeImpersonation;
		public string UserAgent = "ExchangeServicesClient";

		private static string State
		{
			get { return Environment.GetEnvironmentVariable( "STANDIN_DIR" ) ?? "."; }
		}

		private static string Full( string id )
		{
			return Path.Combine( State, id.Replace( '/', Path.DirectorySeparatorChar ) );
		}

		private static string Id( string path )
		{
			return path.Substring( State.TrimEnd( Path.DirectorySeparatorChar ).Length + 1 ).Replace( Path.DirectorySeparatorChar, '/' );
		}

		/// <summary>Refuses the call, as the server's HTTP 401 does, unless the credentials are a directory user's.</summary>
		private void Authenticate()
		{
			NetworkCredential user = Credentials as NetworkCredential;
			// Only a non-empty user name is checked, and the credential's Domain is ignored, so
			// default credentials (empty user name) are refused here, where the server would
			// accept Windows integrated authentication.
			if( user != null && !string.IsNullOrEmpty( user.UserName ) )
			{
				string login = user.UserName.Replace( "\\", "\\5c" ).Replace( "*", "\\2a" ).Replace( "(", "\\28" ).Replace( ")", "\\29" );
				using( DirectorySearcher searcher = new DirectorySearcher( new DirectoryEntry( "" ), "(&(objectClass=user)(sAMAccountName=" + login + "))", new[] { "userPassword" } ) )
				{
					foreach( SearchResult result in searcher.FindAll() )
					{
						if( result.Properties[ "userPassword" ].Cast<object>().Any( p => Convert.ToString( p ) == user.Password ) )
							return;
					}
				}
			}
			throw new WebException( "The request failed with HTTP status 401: Unauthorized.", WebExceptionStatus.ProtocolError );
		}

		/// <summary>The mailbox's folder, or null when the user has none.</summary>
		private string MailboxRoot()
		{
			Authenticate();
			string mailboxes = Path.Combine( State, "mailboxes" );
			if( !Directory.Exists( mailboxes ) )
				return null;
			string address = ExchangeImpersonation?.ConnectingSID?.PrimarySmtpAddress;
			NetworkCredential user = Credentials as NetworkCredential;
			return Directory.GetDirectories( mailboxes ).FirstOrDefault( d =>
			{
				string name = Path.GetFileName( d );
				return address != null ? string.Equals( name, address, StringComparison.OrdinalIgnoreCase )
					: user != null && ( string.Equals( name, user.UserName, StringComparison.OrdinalIgnoreCase ) || name.StartsWith( user.UserName + "@", StringComparison.OrdinalIgnoreCase ) );
			} );
		}

		private static T Error<T>( ResponseCodeType code ) where T : ResponseMessageType, new()
		{
			return new T { ResponseClass = ResponseClassType.Error, ResponseCode = code, MessageText = code.ToString() };
		}

		private static ArrayOfResponseMessagesType Messages( IEnumerable<ResponseMessageType> messages )
		{
			return new ArrayOfResponseMessagesType { Items = messages.ToArray() };
		}

		/// <summary>
		/// The folder of an id, or null when there is no such folder in the mailbox of the given
		/// folder (null: no mailbox).
		/// </summary>
		private static string Folder( string root, BaseFolderIdType id )
		{
			if( root == null )
				return null;
			// Every distinguished folder, inbox and publicfoldersroot included, is the mailbox's
			// own folder here; Exchange gives each name its own folder.
			if( id is DistinguishedFolderIdType )
				return root;
			string path = Full( ( ( FolderIdType ) id ).Id );
			return Directory.Exists( path ) && Path.GetFullPath( path ).StartsWith( Path.GetFullPath( root ) ) ? path : null;
		}

		private static BaseFolderType FolderOf( string path )
		{
			return new FolderType { FolderId = new FolderIdType { Id = Id( path ) }, DisplayName = Path.GetFileName( path ) };
		}

		private static bool Matches( RestrictionType restriction, string displayName )
		{
			// Only a contains expression is applied, and always to the display name whatever field
			// it names; any other restriction lets every folder through, where Exchange evaluates
			// it.
			ContainsExpressionType contains = restriction?.Item as ContainsExpressionType;
			if( contains == null )
				return true;
			StringComparison comparison = contains.ContainmentComparison == ContainmentComparisonType.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			string value = contains.Constant.Value;
			switch( contains.ContainmentModeSpecified ? contains.ContainmentMode : ContainmentModeType.FullString )
			{
				case ContainmentModeType.Prefixed:
					return displayName.StartsWith( value, comparison );
				case ContainmentModeType.Substring:
					return displayName.IndexOf( value, comparison ) >= 0;
				default:
					return string.Equals( displayName, value, comparison );
			}
		}

		public GetFolderResponseType GetFolder( GetFolderType request )
		{
			string root = MailboxRoot();
			return new GetFolderResponseType { ResponseMessages = Messages( request.FolderIds.Select( id =>
			{
				string folder = Folder( root, id );
				return folder == null ? Error<FolderInfoResponseMessageType>( root == null ? ResponseCodeType.ErrorNonExistentMailbox : ResponseCodeType.ErrorFolderNotFound )
					: new FolderInfoResponseMessageType { Folders = new[] { FolderOf( folder ) } };
			} ) ) };
		}

		public FindFolderResponseType FindFolder( FindFolderType request )
		{
			string root = MailboxRoot();
			return new FindFolderResponseType { ResponseMessages = Messages( request.ParentFolderIds.Select( id =>
			{
				string parent = Folder( root, id );
				if( parent == null )
					return Error<FindFolderResponseMessageType>( ResponseCodeType.ErrorFolderNotFound );
				SearchOption depth = request.Traversal == FolderQueryTraversalType.Deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
				return ( ResponseMessageType ) new FindFolderResponseMessageType { RootFolder = new FindFolderParentType {
					Folders = Directory.GetDirectories( parent, "*", depth ).OrderBy( d => d.Length ).ThenBy( d => d, StringComparer.Ordinal )
						.Where( d => Matches( request.Restriction, Path.GetFileName( d ) ) ).Select( FolderOf ).ToArray() } };
			} ) ) };
		}

		/// <summary>
		/// The changes of a folder's items since the sync state, which lists the ids reported
		/// before: new items first, then deleted ones.
		/// </summary>
		public SyncFolderItemsResponseType SyncFolderItems( SyncFolderItemsType request )
		{
			string folder = Folder( MailboxRoot(), request.SyncFolderId.Item );
			if( folder == null )
				return new SyncFolderItemsResponseType { ResponseMessages = Messages( new[] { Error<SyncFolderItemsResponseMessageType>( ResponseCodeType.ErrorFolderNotFound ) } ) };
			// Any string is taken as a sync state, split on '|' into known ids, where Exchange's
			// state is opaque and a state it can't read fails with ErrorInvalidSyncStateData.
			HashSet<string> known = new HashSet<string>( ( request.SyncState ?? "" ).Split( new[] { '|' }, StringSplitOptions.RemoveEmptyEntries ) );
			string[] present = Directory.GetFiles( folder, "*.eml" ).OrderBy( f => f, StringComparer.Ordinal ).Select( Id ).ToArray();
			List<object> items = new List<object>();
			List<ItemsChoiceType2> kinds = new List<ItemsChoiceType2>();
			foreach( string id in present.Where( i => !known.Contains( i ) ) )
			{
				items.Add( new SyncFolderItemsCreateOrUpdateType { Item = new MessageType { ItemId = new ItemIdType { Id = id } } } );
				kinds.Add( ItemsChoiceType2.Create );
			}
			foreach( string id in known.Where( i => !present.Contains( i ) ) )
			{
				items.Add( new SyncFolderItemsDeleteType { ItemId = new ItemIdType { Id = id } } );
				kinds.Add( ItemsChoiceType2.Delete );
			}
			int count = Math.Min( items.Count, request.MaxChangesReturned > 0 ? request.MaxChangesReturned : items.Count );
			for( int i = 0; i < count; i++ )
			{
				if( kinds[ i ] == ItemsChoiceType2.Create )
					known.Add( ( ( SyncFolderItemsCreateOrUpdateType ) items[ i ] ).Item.ItemId.Id );
				else
					known.Remove( ( ( SyncFolderItemsDeleteType ) items[ i ] ).ItemId.Id );
			}
			return new SyncFolderItemsResponseType { ResponseMessages = Messages( new[] { new SyncFolderItemsResponseMessageType {
				SyncState = string.Join( "|", known ),
				IncludesLastItemInRange = count == items.Count,
				Changes = new SyncFolderItemsChangesType { Items = count == 0 ? null : items.Take( count ).ToArray(), ItemsElementName = kinds.Take( count ).ToArray() } } } ) };
		}

		private static string ItemFile( string root, BaseItemIdType id )
		{
			string path = Full( ( ( ItemIdType ) id ).Id );
			return root != null && File.Exists( path ) && Path.GetFullPath( path ).StartsWith( Path.GetFullPath( root ) ) ? path : null;
		}

		private static Dictionary<string, string> Properties( string file )
		{
			string props = file + ".props";
			return File.Exists( props ) ? File.ReadAllLines( props ).Select( l => l.Split( new[] { '\t' }, 2 ) ).ToDictionary( p => p[ 0 ], p => p[ 1 ] ) : new Dictionary<string, string>();
		}

		public GetItemResponseType GetItem( GetItemType request )
		{
			string root = MailboxRoot();
			BasePathToElementType[] wanted = request.ItemShape?.AdditionalProperties ?? new BasePathToElementType[ 0 ];
			return new GetItemResponseType { ResponseMessages = Messages( request.ItemIds.Select( id =>
			{
				string file = ItemFile( root, id );
				if( file == null )
					return Error<ItemInfoResponseMessageType>( ResponseCodeType.ErrorItemNotFound );
				Dictionary<string, string> properties = Properties( file );
				MessageType item = new MessageType {
					ItemId = new ItemIdType { Id = Id( file ) },
					ExtendedProperty = wanted.OfType<PathToExtendedFieldType>().Where( p => properties.ContainsKey( p.Key ) )
						.Select( p => new ExtendedPropertyType { ExtendedFieldURI = p, Item = properties[ p.Key ] } ).ToArray() };
				if( wanted.OfType<PathToUnindexedFieldType>().Any( p => p.FieldURI == UnindexedFieldURIType.itemMimeContent ) )
					item.MimeContent = new MimeContentType { Value = Convert.ToBase64String( File.ReadAllBytes( file ) ) };
				return ( ResponseMessageType ) new ItemInfoResponseMessageType { Items = new ArrayOfRealItemsType { Items = new ItemType[] { item } } };
			} ) ) };
		}

		public DeleteItemResponseType DeleteItem( DeleteItemType request )
		{
			string root = MailboxRoot();
			return new DeleteItemResponseType { ResponseMessages = Messages( request.ItemIds.Select( id =>
			{
				string file = ItemFile( root, id );
				if( file == null )
					return Error<ResponseMessageType>( ResponseCodeType.ErrorItemNotFound );
				// DeleteType is ignored: the item is always deleted outright, as a hard delete,
				// whereas SoftDelete and MoveToDeletedItems keep it on the server.
				File.Delete( file );
				File.Delete( file + ".props" );
				return new ResponseMessageType();
			} ) ) };
		}

		/// <summary>Sets the extended properties that the changes carry.</summary>
		public UpdateItemResponseType UpdateItem( UpdateItemType request )
		{
			string root = MailboxRoot();
			return new UpdateItemResponseType { ResponseMessages = Messages( request.ItemChanges.Select( change =>
			{
				string file = ItemFile( root, ( BaseItemIdType ) change.Item );
				if( file == null )
					return Error<ItemInfoResponseMessageType>( ResponseCodeType.ErrorItemNotFound );
				Dictionary<string, string> properties = Properties( file );
				foreach( SetItemFieldType set in change.Updates.OfType<SetItemFieldType>() )
					foreach( ExtendedPropertyType property in set.Item1?.ExtendedProperty ?? new ExtendedPropertyType[ 0 ] )
						properties[ property.ExtendedFieldURI.Key ] = Convert.ToString( property.Item );
				File.WriteAllLines( file + ".props", properties.Select( p => p.Key + "\t" + p.Value ) );
				return ( ResponseMessageType ) new ItemInfoResponseMessageType { Items = new ArrayOfRealItemsType { Items = new ItemType[] { new MessageType { ItemId = new ItemIdType { Id = Id( file ) } } } } };
			} ) ) };
		}

		/// <summary>Saves the items, from their MIME content, in the target folder.</summary>
		public CreateItemResponseType CreateItem( CreateItemType request )
		{
			string root = MailboxRoot();
			string folder = Folder( root, request.SavedItemFolderId.Item );
			return new CreateItemResponseType { ResponseMessages = Messages( request.Items.Items.Select( item =>
			{
				if( folder == null )
					return Error<ItemInfoResponseMessageType>( root == null ? ResponseCodeType.ErrorNonExistentMailbox : ResponseCodeType.ErrorFolderNotFound );
				// MessageDisposition is ignored and the item is only saved, so SendOnly or
				// SendAndSaveCopy sends nothing here.
				string file = Path.Combine( folder, DateTime.UtcNow.Ticks.ToString( "D20" ) + "-" + Guid.NewGuid().ToString( "N" ) + ".eml" );
				File.WriteAllBytes( file, Convert.FromBase64String( item.MimeContent.Value ) );
				return ( ResponseMessageType ) new ItemInfoResponseMessageType { Items = new ArrayOfRealItemsType { Items = new ItemType[] { new MessageType { ItemId = new ItemIdType { Id = Id( file ) } } } } };
			} ) ) };
		}
	}
}
