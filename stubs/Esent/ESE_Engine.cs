// Stand-in for the Windows ESE database engine (esent.dll) behind the product's managed wrapper
// ESE_Engine: instances, sessions, one-level transactions with rollback, cursors with a current
// index, seeks, inclusive index ranges, bookmarks, duplicate cursors and index intersection, over
// the tables of Storage.cs. Handles are ints, and every int result is an ESE error code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ESE
{
	public static partial class ESE_Engine
	{
		private const int JET_errSuccess = 0;
		private const int JET_errInvalidParameter = -1003;
		private const int JET_errNotInTransaction = -1054;
		private const int JET_errDatabaseDuplicate = -1201;
		private const int JET_errTableDuplicate = -1303;
		private const int JET_errObjectNotFound = -1305;
		private const int JET_errIndexDuplicate = -1403;
		private const int JET_errIndexNotFound = -1404;
		private const int JET_errColumnDuplicate = -1508;
		private const int JET_errRecordNotFound = -1601;
		private const int JET_errNoCurrentRecord = -1603;
		private const int JET_errUpdateNotPrepared = -1609;
		private const int JET_errFileNotFound = -1811;
		private const int JET_wrnDatabaseAttached = 1007;
		private const uint JET_bitSeekGE = 0x8;
		private const uint JET_bitSeekGT = 0x10;

		private static readonly Dictionary<int, string> s_errors = new Dictionary<int, string>
		{
			{ JET_errSuccess, "JET_errSuccess, Successful operation" },
			{ JET_errInvalidParameter, "JET_errInvalidParameter, Invalid API parameter" },
			{ JET_errNotInTransaction, "JET_errNotInTransaction, Operation must be within a transaction" },
			{ -1206, "JET_errDatabaseCorrupted, Non database file or corrupted db" },
			{ JET_errDatabaseDuplicate, "JET_errDatabaseDuplicate, Database already exists" },
			{ -1302, "JET_errTableLocked, Table is exclusively locked" },
			{ JET_errTableDuplicate, "JET_errTableDuplicate, Table already exists" },
			{ JET_errObjectNotFound, "JET_errObjectNotFound, No such table or object" },
			{ JET_errIndexDuplicate, "JET_errIndexDuplicate, Index is already defined" },
			{ JET_errIndexNotFound, "JET_errIndexNotFound, No such index" },
			{ JET_errColumnDuplicate, "JET_errColumnDuplicate, Field is already defined" },
			{ JET_errRecordNotFound, "JET_errRecordNotFound, The key was not found" },
			{ JET_errNoCurrentRecord, "JET_errNoCurrentRecord, Currency not on a record" },
			{ JET_errUpdateNotPrepared, "JET_errUpdateNotPrepared, No call to JetPrepareUpdate" },
			{ JET_errFileNotFound, "JET_errFileNotFound, File not found" },
			{ JET_wrnDatabaseAttached, "JET_wrnDatabaseAttached, Database is already attached" }
		};

		private class Session
		{
			public bool InTransaction;
			public List<Action> Undo = new List<Action>();
			/// <summary>
			/// Files of long values written in the transaction, and of those it replaced or deleted.
			/// </summary>
			public List<string> NewBlobs = new List<string>();
			public List<string> DroppedBlobs = new List<string>();
			public HashSet<Database> Changed = new HashSet<Database>();
		}

		private class Cursor
		{
			public Session Session;
			public Database Database;
			public Table Table;
			public Index Index;
			/// <summary>
			/// The entry the cursor is or was last on; it may belong to a deleted row.
			/// </summary>
			public Entry Position;
			public bool OnRecord;
			public object[] Limit;
			/// <summary>
			/// On a tuple index: the key sought, the matching rows, and the place in them.
			/// </summary>
			public string TupleMin;
			public List<long> TupleRows;
			public int TuplePlace;
			public Dictionary<int, object> Update;
			public bool UpdateIsInsert;
		}

		private static readonly object s_lock = new object();
		private static int s_lastHandle;
		private static string s_tempPath;
		private static readonly Dictionary<string, Database> s_attached = new Dictionary<string, Database>();
		private static readonly Dictionary<int, Session> s_sessions = new Dictionary<int, Session>();
		private static readonly Dictionary<int, Database> s_databases = new Dictionary<int, Database>();
		private static readonly Dictionary<int, Cursor> s_cursors = new Dictionary<int, Cursor>();

		public static string JetErrorMessage( int code )
		{
			string text;
			return s_errors.TryGetValue( code, out text ) ? text : "JET error " + code;
		}

		#region Instance, sessions, databases

		/// <summary>
		/// Only JET_paramTempPath is kept here; every other parameter is accepted and ignored,
		/// whereas ESE applies each one to the instance or the process.
		/// </summary>
		public static int JetSetSystemParameter( ref int instance, int sesid, SystemParams paramid, int lParam, string sz )
		{
			if( paramid == SystemParams.JET_paramTempPath )
				s_tempPath = sz;
			return JET_errSuccess;
		}

		public static int JetCreateInstance( ref int instance, string name )
		{
			lock( s_lock )
				instance = ++s_lastHandle;
			return JET_errSuccess;
		}

		/// <summary>
		/// Returns success without doing anything, unlike ESE's JetInit, which starts the instance
		/// and replays its logs.
		/// </summary>
		public static int JetInit( ref int instance )
		{
			return JET_errSuccess;
		}

		public static int JetStopService()
		{
			return JET_errSuccess;
		}

		public static int JetStopServiceInstance( int instance )
		{
			return JET_errSuccess;
		}

		/// <summary>
		/// Saves and detaches every database and ends all sessions.
		/// </summary>
		public static int JetTerm2( int instance, JET_GRBIT grbit )
		{
			// The instance argument is ignored. All databases, sessions and cursors of every
			// instance are saved or dropped together, whereas ESE's JetTerm2 ends only the given
			// instance.
			lock( s_lock )
			{
				foreach( Database db in s_attached.Values )
					db.Save();
				s_attached.Clear();
				s_sessions.Clear();
				s_databases.Clear();
				s_cursors.Clear();
			}
			return JET_errSuccess;
		}

		public static int JetBeginSession( int instance, ref int sesid, string username, string password )
		{
			lock( s_lock )
			{
				sesid = ++s_lastHandle;
				s_sessions[ sesid ] = new Session();
			}
			return JET_errSuccess;
		}

		/// <summary>
		/// Rolls back an open transaction and closes the session's cursors.
		/// </summary>
		public static int JetEndSession( int sesid, JET_GRBIT grbit )
		{
			lock( s_lock )
			{
				Session s = s_sessions[ sesid ];
				if( s.InTransaction )
					Rollback( s );
				foreach( int id in s_cursors.Where( c => c.Value.Session == s ).Select( c => c.Key ).ToList() )
					s_cursors.Remove( id );
				s_sessions.Remove( sesid );
			}
			return JET_errSuccess;
		}

		public static int JetCreateDatabase( int sesid, string file, string connect, out int dbid, JET_GRBIT grbit )
		{
			dbid = 0;
			lock( s_lock )
			{
				string path = Path.GetFullPath( file );
				if( File.Exists( path ) )
					return JET_errDatabaseDuplicate;
				Database db = new Database { File = path };
				db.Save();
				s_attached[ path ] = db;
				dbid = ++s_lastHandle;
				s_databases[ dbid ] = db;
			}
			return JET_errSuccess;
		}

		public static int JetAttachDatabase( int sesid, string file, ATTACH_DATABASE grbit )
		{
			lock( s_lock )
			{
				string path = Path.GetFullPath( file );
				if( s_attached.ContainsKey( path ) )
					return JET_wrnDatabaseAttached;
				if( !File.Exists( path ) )
					return JET_errFileNotFound;
				s_attached[ path ] = Database.Load( path );
			}
			return JET_errSuccess;
		}

		public static int JetOpenDatabase( int sesid, string file, string connect, out int dbid, ATTACH_DATABASE grbit )
		{
			dbid = 0;
			lock( s_lock )
			{
				Database db;
				if( !s_attached.TryGetValue( Path.GetFullPath( file ), out db ) )
					return JET_errFileNotFound;
				dbid = ++s_lastHandle;
				s_databases[ dbid ] = db;
			}
			return JET_errSuccess;
		}

		public static int JetCloseDatabase( int sesid, int dbid, JET_GRBIT grbit )
		{
			lock( s_lock )
				s_databases.Remove( dbid );
			return JET_errSuccess;
		}

		/// <summary>
		/// Nothing is defragmented, and the passes and seconds come back unchanged, while ESE would
		/// start or stop online defragmentation.
		/// </summary>
		public static int JetDefragment( int sesid, int dbid, string tableName, ref uint passes, ref uint seconds, int grbit )
		{
			return JET_errSuccess;
		}

		#endregion

		#region Transactions

		/// <summary>
		/// Transactions do not nest in this stub. A second begin only sets the flag again, and one
		/// commit or rollback ends them all. ESE keeps up to seven levels and commits or rolls back
		/// only the innermost one.
		/// </summary>
		public static int JetBeginTransaction( int sesid )
		{
			lock( s_lock )
				s_sessions[ sesid ].InTransaction = true;
			return JET_errSuccess;
		}

		public static int JetCommitTransaction( int sesid, JET_GRBIT grbit )
		{
			lock( s_lock )
			{
				Session s = s_sessions[ sesid ];
				if( !s.InTransaction )
					return grbit == JET_GRBIT.WaitLastLevel0Commit ? JET_errSuccess : JET_errNotInTransaction;
				s.InTransaction = false;
				Commit( s );
			}
			return JET_errSuccess;
		}

		public static int JetRollback( int sesid, JET_GRBIT grbit )
		{
			lock( s_lock )
			{
				Session s = s_sessions[ sesid ];
				if( !s.InTransaction )
					return JET_errNotInTransaction;
				Rollback( s );
			}
			return JET_errSuccess;
		}

		private static void Commit( Session s )
		{
			foreach( Database db in s.Changed )
				db.Save();
			foreach( string blob in s.DroppedBlobs )
				File.Delete( blob );
			s.Changed.Clear();
			s.Undo.Clear();
			s.NewBlobs.Clear();
			s.DroppedBlobs.Clear();
		}

		private static void Rollback( Session s )
		{
			for( int i = s.Undo.Count - 1; i >= 0; i-- )
				s.Undo[ i ]();
			foreach( string blob in s.NewBlobs )
				File.Delete( blob );
			s.InTransaction = false;
			s.Changed.Clear();
			s.Undo.Clear();
			s.NewBlobs.Clear();
			s.DroppedBlobs.Clear();
		}

		/// <summary>
		/// Records a change of the cursor's database: undone on rollback, saved on commit, and at
		/// once outside a transaction.
		/// </summary>
		private static void Changed( Cursor c, Action undo )
		{
			Session s = c.Session;
			s.Changed.Add( c.Database );
			s.Undo.Add( undo );
			if( !s.InTransaction )
				Commit( s );
		}

		#endregion

		#region Tables, columns and indexes

		private static Cursor GetCursor( int tableid )
		{
			Cursor c;
			if( !s_cursors.TryGetValue( tableid, out c ) )
				throw new JetException( "Invalid table id " + tableid, -1310 );
			return c;
		}

		private static int Open( Session s, Database db, Table t )
		{
			int id = ++s_lastHandle;
			s_cursors[ id ] = new Cursor { Session = s, Database = db, Table = t, Index = t.Primary };
			return id;
		}

		public static int JetCreateTable( int sesid, int dbid, string tableName, int pages, int density, out int tableid )
		{
			tableid = 0;
			lock( s_lock )
			{
				Database db = s_databases[ dbid ];
				if( db.Tables.ContainsKey( tableName ) )
					return JET_errTableDuplicate;
				Table t = new Table { Name = tableName };
				db.Tables[ tableName ] = t;
				tableid = Open( s_sessions[ sesid ], db, t );
				Changed( s_cursors[ tableid ], () => db.Tables.Remove( tableName ) );
			}
			return JET_errSuccess;
		}

		/// <summary>
		/// Opens the table: "table_id" holds the new cursor, each column name its column id.
		/// </summary>
		public static Hashtable GetColumns( int sesid, int dbid, string tableName )
		{
			lock( s_lock )
			{
				Database db = s_databases[ dbid ];
				Table t;
				if( !db.Tables.TryGetValue( tableName, out t ) )
					throw new JetException( "Failed to open table", JET_errObjectNotFound );
				Hashtable columns = new Hashtable();
				foreach( Column column in t.Columns )
					columns[ column.Name ] = column.Id;
				columns[ "table_id" ] = Open( s_sessions[ sesid ], db, t );
				return columns;
			}
		}

		public static int JetCloseTable( int sesid, int tableid )
		{
			lock( s_lock )
				return s_cursors.Remove( tableid ) ? JET_errSuccess : -1310;
		}

		public static int AddColumn( int sesid, int tableid, JET_coltyp type, string name, int cbMax )
		{
			return AddColumn( sesid, tableid, type, name, cbMax, false, false );
		}

		public static int AddColumn( int sesid, int tableid, JET_coltyp type, string name, int cbMax, bool autoIncrement )
		{
			return AddColumn( sesid, tableid, type, name, cbMax, autoIncrement, false );
		}

		/// <summary>
		/// Returns the new column's id.
		/// </summary>
		public static int AddColumn( int sesid, int tableid, JET_coltyp type, string name, int cbMax, bool autoIncrement, bool unicode )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				Table t = c.Table;
				if( t.Columns.Any( col => string.Equals( col.Name, name, StringComparison.OrdinalIgnoreCase ) ) )
					throw new JetException( "Failed to add column " + name, JET_errColumnDuplicate );
				Column column = new Column { Id = t.NextColumnId++, Name = name, Type = type, CbMax = cbMax, AutoIncrement = autoIncrement, Unicode = unicode };
				t.Columns.Add( column );
				Changed( c, () => t.Columns.Remove( column ) );
				return column.Id;
			}
		}

		public static int CreateIndex( int sesid, int tableid, string key, string indexName, int grbit )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				Table t = c.Table;
				if( t.FindIndex( indexName ) != null )
					return JET_errIndexDuplicate;
				Index index = t.BuildIndex( indexName, key, grbit );
				if( index == null )
					return JET_errInvalidParameter;
				t.Indexes.Add( index );
				Changed( c, () => t.Indexes.Remove( index ) );
			}
			return JET_errSuccess;
		}

		public static int DeleteIndex( int sesid, int tableid, string indexName )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				Table t = c.Table;
				Index index = t.FindIndex( indexName );
				if( index == null )
					return JET_errIndexNotFound;
				t.Indexes.Remove( index );
				Changed( c, () => t.Indexes.Add( index ) );
			}
			return JET_errSuccess;
		}

		#endregion
	}
}
