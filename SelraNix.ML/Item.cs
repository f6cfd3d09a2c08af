/*
 * Defines the string keys and bit-flag values that name item properties and message actions, and
 * wraps one item's properties for processing. An Item is filled once, in its constructor, by
 * draining a middle-man property-bag enumerator into a Hashtable keyed by property name; the keys
 * in that table are expected to be the schema strings below. Each Item also owns a fresh
 * ItemState, a separate int-keyed table of strings whose ids come from ItemStateSchema.
 */
using System.Collections;

using SelraNix.ML.MiddleMan;

namespace SelraNix.ML
{
	#region class ItemSchema

	/// <summary>
	/// Property-name keys and action codes shared by code that reads or writes item property bags;
	/// the trailing comment on each key records the value type stored under it.
	/// </summary>
	public class ItemSchema
	{
		/// <summary>
		/// Every prefixed key below depends on static initializers running in textual order; a
		/// field concatenating this prefix above its declaration would see null and get only its
		/// suffix.
		/// </summary>
		public static readonly string				PROP_NAMESPACE = "http://schemas.landetro.com/selranix/";
		public static readonly string				PROPID_RegistryRoot = PROP_NAMESPACE + "Regroot";									// PROP_STRING 
		public static readonly string				PROPID_ItemRawDataFile = PROP_NAMESPACE + "item/rawdatafile";						// PROP_STRING
		public static readonly string				PROPID_ItemSourceClassId = PROP_NAMESPACE + "item/sourceclassid";					// PROP_STRING

		public ItemSchema()
		{
		}

		#region (MES defined message actions definitions)
		
		public static readonly string				MES_ACTIONS_DEFINITIONS_NAMESPACE = PROP_NAMESPACE + "actions/";	

		/// <summary>
		/// Each action is a distinct single bit, so actions combine and test with bitwise
		/// operators: MES_ACTION_DELETE | MES_ACTION_MOVE_TO_JUNK is 0x11, and (0x11 &amp;
		/// MES_ACTION_DELETE) != 0 detects the delete; a new action needs the next free bit,
		/// 0x00000200.
		/// </summary>
		public static readonly int					MES_ACTION_DELETE					= 0x00000001;
		public static readonly int					MES_ACTION_SAVE_TO_FOLDER			= 0x00000002;
		public static readonly int					MES_ACTION_MOVE_TO_EXCHANGE_FOLDER	= 0x00000004;
		public static readonly int					MES_ACTION_FORWARD_EMAIL			= 0x00000008;
		public static readonly int					MES_ACTION_MOVE_TO_JUNK				= 0x00000010;
		public static readonly int					MES_ACTION_TAG_SUBJECT				= 0x00000020;
		public static readonly int					MES_ACTION_WRITE_CSV_RECORD			= 0x00000040;
		public static readonly int					MES_ACTION_SEND_FAKE_NDR			= 0x00000080;
		public static readonly int					MES_ACTION_WHITELISTED				= 0x00000100;


		/// <summary>
		/// Keys are matched as exact strings, so the trailing slash is part of each name and must
		/// be kept by anything that builds or compares them.
		/// </summary>
		public static readonly string				MES_ACTIONS_PROP_CURRENT_ACTION = MES_ACTIONS_DEFINITIONS_NAMESPACE + "config/currentaction/";							// PROP_INT
		public static readonly string				MES_ACTIONS_PROP_ACTIONING_MODULE_NAME = MES_ACTIONS_DEFINITIONS_NAMESPACE + "config/modulename/";						// PROP_STRING
		public static readonly string				MES_ACTIONS_PROP_ACTIONING_MODULE_ID = MES_ACTIONS_DEFINITIONS_NAMESPACE + "config/moduleid/";							// PROP_STRING
		public static readonly string				MES_ACTIONS_PROP_TRIGGER_GLOBAL_ACTION = MES_ACTIONS_DEFINITIONS_NAMESPACE + "config/triggerglobalaction/";			// PROP_BOOL
		public static readonly string				MES_ACTIONS_PROP_GLOBAL_ACTION = MES_ACTIONS_DEFINITIONS_NAMESPACE + "config/globalaction/";						// PROP_INT
		public static readonly string				MES_ACTIONS_PROP_GLOBAL_ACTION_DETAILS = MES_ACTIONS_DEFINITIONS_NAMESPACE + "config/globalaction/details/";		// PROP_STRING
		public static readonly string				MES_ACTIONS_PROP_GLOBAL_ACTION_LOG_FILE = MES_ACTIONS_DEFINITIONS_NAMESPACE + "config/globalaction/logfile/";		// PROP_STRING
		public static readonly string				MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_SUBJECT = MES_ACTIONS_DEFINITIONS_NAMESPACE + "config/globalaction/forward/subject/";		// PROP_STRING
		public static readonly string				MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_RECIPIENT = MES_ACTIONS_DEFINITIONS_NAMESPACE + "config/globalaction/forward/recipient/";		// PROP_STRING
		public static readonly string				MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_SENDER = MES_ACTIONS_DEFINITIONS_NAMESPACE + "config/globalaction/forward/sender/";		// PROP_STRING
		public static readonly string				MES_ACTIONS_PROP_GLOBAL_ACTION_MOVE_FOLDER = MES_ACTIONS_DEFINITIONS_NAMESPACE + "config/globalaction/move/folder/";		// PROP_STRING

		public static readonly string				MES_ACTIONS_PROP_MAIL_SENDER = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mailprops/sender/";							// PROP_STRING
		public static readonly string				MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mailprops/recipients/";				// PROP_ARRAY_STRING
		/// <summary>
		/// The ints in this array take the LANDETRO_MTAMC_* values below.
		/// </summary>
		public static readonly string				MES_ACTIONS_PROP_MAIL_RECIPIENT_CATEGORIZATION = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mailprops/recipients/mc/";	// PROP_ARRAY_INT
		public static readonly string				MES_ACTIONS_PROP_MAIL_MESSAGE_ID = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mailprops/messageid/";						// PROP_STRING
		public static readonly string				MES_ACTIONS_PROP_MAIL_SUBJECT = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mailprops/subject/";							// PROP_STRING	
		public static readonly string				MES_ACTIONS_PROP_MAIL_BLOCK_REPORT = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mailprops/blockreport/";					// PROP_STRING
		public static readonly string				MES_ACTIONS_PROP_MAIL_ADD_BLOCK_REPORT = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mailprops/addblockreport/";			// PROP_STRING


		public static readonly string				MES_ACTIONS_MAIL_ISTREAM = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mail/istream/";		// PROP_UNKNOWN
		public static readonly string				MES_ACTIONS_MAIL_GFIMIME = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mail/gfimime/";		// PROP_UNKNOWN

		public static readonly string				MES_ACTIONS_PROP_ALK = MES_ACTIONS_DEFINITIONS_NAMESPACE + "props/alk/";	// PROP_UNKNOWN


		public static readonly string				LANDETRO_MTA_IMessage = "http://schemas.landetro.com/cdo/imessage";												// PROP_GFIMTA_IMESSAGE
		public static readonly string				LANDETRO_MVEXCH_FOLDERNAME = "http://schemas.landetro.com/mes/mvexch/folder";										// PROP_STRING
		public static readonly string				LANDETRO_MVEXCH_SERVER = "http://schemas.landetro.com/mes/mvexch/server";											// PROP_STRING
		public static readonly string				LANDETRO_MVEXCH_EMLPATH = "http://schemas.landetro.com/mes/mvexch/emlpath";											// PROP_STRING

		public static readonly string				LANDETRO_MTASMTP_RecipientList = "http://schemas.landetro.com/cdo/mtasmtpenvelope/recipientlist";					// PROP_UNKNOWN
		public static readonly string				LANDETRO_MTASMTP_MC_Recipients = "http://schemas.landetro.com/cdo/mtasmtpenvelope/mc/recipients";					// PROP_UNKNOWN

		/// <summary>
		/// Category codes used as the element values of the int array stored under
		/// MES_ACTIONS_PROP_MAIL_RECIPIENT_CATEGORIZATION.
		/// </summary>
		public static readonly int					LANDETRO_MTAMC_RCPTMIXED = 0;		
		public static readonly int					LANDETRO_MTAMC_RCPTLOCAL = 1;		
		public static readonly int					LANDETRO_MTAMC_RCPTREMOTE = 2;

		#endregion

		#region (MES action modules properties definitions)

		// ITEMS_PROP_MVEXCH:
		public static readonly string MES_ACTIONS_MVEXCH_PROP_FOLDER = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mvexch/folder/";				// PROP_STRING

		// ITEM_PROP_MOVE_TO_FOLDER:
		public static readonly string MES_ACTIONS_MOVE2FOLDER_PROP_FOLDER = MES_ACTIONS_DEFINITIONS_NAMESPACE + "movetofolder/folder/";	// PROP_STRING

		// ITEMS_PROP_FORWARD:
		public static readonly string MES_ACTIONS_FORWARD_PROP_SUBJECT = MES_ACTIONS_DEFINITIONS_NAMESPACE + "forward/subject/";		// PROP_STRING
		public static readonly string MES_ACTIONS_FORWARD_PROP_SMTP_TO = MES_ACTIONS_DEFINITIONS_NAMESPACE + "forward/smtpto/";		// PROP_STRING
		public static readonly string MES_ACTIONS_FORWARD_PROP_SMTP_FROM = MES_ACTIONS_DEFINITIONS_NAMESPACE + "forward/smtpfrom/";	// PROP_STRING

		// ITEMS_PROP_TAG_SUBJECT:
		public static readonly string MES_ACTIONS_TAGSUBJECT_PROP_PREPEND = MES_ACTIONS_DEFINITIONS_NAMESPACE + "tagsubject/prepend/";			// PROP_STRING
		public static readonly string MES_ACTIONS_TAGSUBJECT_PROP_APPEND = MES_ACTIONS_DEFINITIONS_NAMESPACE + "tagsubject/append/";			// PROP_STRING
		public static readonly string MES_ACTIONS_TAGSUBJECT_PROP_TAG = MES_ACTIONS_DEFINITIONS_NAMESPACE + "tagsubject/tag/";
		public static readonly string MES_ACTIONS_TAGSUBJECT_PROP_XHEADER = MES_ACTIONS_DEFINITIONS_NAMESPACE + "tagsubject/xheader/";

		// ITEM_PROP_SEND_FAKENDR:
		public static readonly string MES_ACTIONS_SENDNDR_PROP_TEMPLATE_PATH = MES_ACTIONS_DEFINITIONS_NAMESPACE + "fakendr/templatepath";			// PROP_STRING
		public static readonly string MES_ACTIONS_SENDNDR_PROP_SENDER = MES_ACTIONS_DEFINITIONS_NAMESPACE + "fakendr/sender";						// PROP_STRING
		public static readonly string MES_ACTIONS_SENDNDR_PROP_RECIPIENT = MES_ACTIONS_DEFINITIONS_NAMESPACE + "fakendr/recipient";					// PROP_STRING
		public static readonly string MES_ACTIONS_SENDNDR_PROP_LOCAL_RECIPIENTS = MES_ACTIONS_DEFINITIONS_NAMESPACE + "fakendr/localrecipients";	// PROP_STRING

		// ITEM_PROP_WRITE_CSV_RECORD:
		public static readonly string MES_ACTIONS_WRITECSV_PROP_LOG_FILE = MES_ACTIONS_DEFINITIONS_NAMESPACE + "logcsv/logfile";				// PROP_STRING
		public static readonly string MES_ACTIONS_WRITECSV_PROP_MAX_FILE_SIZE = MES_ACTIONS_DEFINITIONS_NAMESPACE + "logcsv/maxfilesize";		// PROP_INT
		public static readonly string MES_ACTIONS_WRITECSV_PROP_ACTION_STRING = MES_ACTIONS_DEFINITIONS_NAMESPACE + "logcsv/actionstring";		// PROP_STRING

		#endregion
	}

	#endregion
	
	#region class ItemStateSchema

	/// <summary>
	/// Integer ids for use with ItemState.GetState and SetState; ID_ACTION is the only id defined
	/// here.
	/// </summary>
	public class ItemStateSchema
	{
		public ItemStateSchema()
		{
		}

		public static readonly int ID_ACTION = 1;
	}

	#endregion

	#region class Item

	/// <summary>
	/// Snapshot of one property bag taken at construction, plus per-item working state; later
	/// changes to the source bag are not reflected.
	/// </summary>
	public class Item
	{
		public Item( IMiddleManPropertyBagEnum mmEnum )
		{
			_properties = new Hashtable();

			// Reset is called first so the copy starts at the beginning of the bag.
			mmEnum.Reset();
			
			while( true )
			{
				string sName;
				object propValue;

				// The end of the bag is signalled only by an empty name, so a property whose name
				// is empty stops the copy and is never stored.
				mmEnum.Next( out sName, out propValue );

				if( sName.Length == 0 )
				{
					break;
				}

				// Indexer assignment rather than Add: if the same name is yielded twice the later
				// value replaces the earlier one instead of throwing.
				_properties[ sName ] = propValue;
			}

			// Each item gets its own empty state table, so state set while processing one item is
			// not seen on another.
			_state = new ItemState();
		}

		protected Hashtable					_properties;
		/// <summary>
		/// Returns the live table, not a copy; changes made through it change this item's
		/// properties.
		/// </summary>
		public Hashtable Properties
		{
			get { return _properties; }
		}

		protected ItemState					_state;
		public ItemState State
		{
			get { return _state; }
		}
	}

	#endregion

	#region class ItemState

	/// <summary>
	/// Per-item scratch values keyed by int id; only Item can create one, through the internal
	/// constructor.
	/// </summary>
	public class ItemState
	{
		internal ItemState()
		{
			_state = new Hashtable();
		}

		private Hashtable					_state;

		/// <summary>
		/// A missing id and an id stored as null both return string.Empty, so callers cannot tell
		/// unset from empty; on a new item GetState(ItemStateSchema.ID_ACTION) returns
		/// string.Empty.
		/// </summary>
		public string GetState( int ID )
		{
			// The int key is boxed, and Hashtable compares boxed ints by value, so this finds the
			// entry stored by SetState with the same id; the cast holds because SetState stores
			// only strings.
			string sValue = ( string ) _state[ ID ];

			if( sValue == null )
				return string.Empty;

			return sValue;
		}

		public void SetState( int ID, string Value )
		{
			// Overwrites any earlier value for the id; storing null makes GetState return
			// string.Empty again.
			_state[ ID ] = Value;
		}
	}

	#endregion
}
