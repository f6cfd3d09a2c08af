// Stand-in for the Windows ESE database engine (esent.dll): the database itself. Tables, columns,
// ordered indexes and rows are held in memory and saved to the .edb file on every commit; long
// binary values live in files of their own in a ".blobs" folder beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ESE
{
	/// <summary>
	/// Holds a database in memory and persists it: Database maps table names, ignoring case, to
	/// Tables, whose rows are column-id-to-value dictionaries under a row id, with Insert and
	/// Delete updating every index alongside. An Index keeps Entries sorted by normalized key (text
	/// lowercased, dates as ticks) and then row id, so LowerBound and After use binary search and
	/// Remove needs the row unchanged since it was added. Save writes tables, columns, index
	/// definitions and rows to a temporary file that replaces the database file; Load reads them
	/// back, inserting rows before rebuilding each secondary index from its key definition.
	/// </summary>
	internal class Column
	{
		public int Id;
		public string Name;
		public JET_coltyp Type;
		public int CbMax;
		public bool AutoIncrement;
		public bool Unicode;
		public int NextAuto = 1;
	}

	/// <summary>
	/// One index entry: the normalized key of a row, in the index's column order.
	/// </summary>
	internal class Entry
	{
		public object[] Key;
		public long RowId;
	}

	internal class Index
	{
		public string Name;
		public string KeyDef;
		public int Grbit;
		public int[] Columns;
		public bool[] Descending;
		/// <summary>
		/// A tuple index matches any row whose text contains the key, ignoring case; it keeps no
		/// entries of its own.
		/// </summary>
		public bool Tuples { get { return ( Grbit & ( int ) JET_GRBIT.IndexTuples ) != 0; } }
		public List<Entry> Entries = new List<Entry>();

		/// <summary>
		/// Orders keys segment by segment; text ignores case and nulls come first.
		/// </summary>
		public int CompareKeys( object[] a, object[] b )
		{
			for( int i = 0; i < Math.Min( a.Length, b.Length ); i++ )
			{
				object x = a[ i ], y = b[ i ];
				int c;
				if( x == null || y == null )
					c = ( x == null ? 0 : 1 ) - ( y == null ? 0 : 1 );
				else if( x is string )
					c = string.CompareOrdinal( ( string ) x, ( string ) y );
				else
					c = ( ( IComparable ) x ).CompareTo( y );
				if( c != 0 )
					return Descending[ i ] ? -c : c;
			}
			return 0;
		}

		public int Compare( Entry a, Entry b )
		{
			int c = CompareKeys( a.Key, b.Key );
			return c != 0 ? c : a.RowId.CompareTo( b.RowId );
		}

		/// <summary>
		/// The first entry at or after the key (after it, when strict), or Entries.Count.
		/// </summary>
		public int LowerBound( object[] key, bool strict )
		{
			int lo = 0, hi = Entries.Count;
			while( lo < hi )
			{
				int mid = ( lo + hi ) / 2;
				int c = CompareKeys( Entries[ mid ].Key, key );
				if( c < 0 || ( strict && c == 0 ) )
					lo = mid + 1;
				else
					hi = mid;
			}
			return lo;
		}

		/// <summary>
		/// The first entry after the given one, or Entries.Count.
		/// </summary>
		public int After( Entry e )
		{
			int lo = 0, hi = Entries.Count;
			while( lo < hi )
			{
				int mid = ( lo + hi ) / 2;
				if( Compare( Entries[ mid ], e ) <= 0 )
					lo = mid + 1;
				else
					hi = mid;
			}
			return lo;
		}

		public Entry EntryOf( long rowId, Dictionary<int, object> row )
		{
			return new Entry { RowId = rowId, Key = Columns.Select( c => Normalize( row.ContainsKey( c ) ? row[ c ] : null ) ).ToArray() };
		}

		public static object Normalize( object value )
		{
			if( value is string )
				return ( ( string ) value ).ToLowerInvariant();
			if( value is DateTime )
				return ( ( DateTime ) value ).Ticks;
			return value;
		}

		public void Add( long rowId, Dictionary<int, object> row )
		{
			if( Tuples )
				return;
			Entry e = EntryOf( rowId, row );
			Entries.Insert( After( e ), e );
		}

		public void Remove( long rowId, Dictionary<int, object> row )
		{
			if( Tuples )
				return;
			int i = After( EntryOf( rowId, row ) ) - 1;
			Entries.RemoveAt( i );
		}
	}

	internal class Table
	{
		public string Name;
		public List<Column> Columns = new List<Column>();
		public int NextColumnId = 1;
		public long NextRowId = 1;
		public Dictionary<long, Dictionary<int, object>> Rows = new Dictionary<long, Dictionary<int, object>>();
		/// <summary>
		/// The clustered order, by row id, used until a cursor sets an index.
		/// </summary>
		public Index Primary = new Index { Name = "", Columns = new int[ 0 ], Descending = new bool[ 0 ] };
		public List<Index> Indexes = new List<Index>();

		public IEnumerable<Index> AllIndexes
		{
			get { yield return Primary; foreach( Index i in Indexes ) yield return i; }
		}

		public Index FindIndex( string name )
		{
			return Indexes.FirstOrDefault( i => string.Equals( i.Name, name, StringComparison.OrdinalIgnoreCase ) );
		}

		public void Insert( long rowId, Dictionary<int, object> row )
		{
			Rows[ rowId ] = row;
			foreach( Index i in AllIndexes )
				i.Add( rowId, row );
		}

		public void Delete( long rowId )
		{
			Dictionary<int, object> row = Rows[ rowId ];
			foreach( Index i in AllIndexes )
				i.Remove( rowId, row );
			Rows.Remove( rowId );
		}

		/// <summary>
		/// Builds an index from its key definition, "+col\0-col\0\0": a column per segment, '-'
		/// for descending.
		/// </summary>
		public Index BuildIndex( string name, string keyDef, int grbit )
		{
			string[] segments = keyDef.Split( new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries );
			Index index = new Index { Name = name, KeyDef = keyDef, Grbit = grbit, Columns = new int[ segments.Length ], Descending = new bool[ segments.Length ] };
			for( int s = 0; s < segments.Length; s++ )
			{
				string column = segments[ s ].TrimStart( '+', '-' );
				Column c = Columns.FirstOrDefault( col => string.Equals( col.Name, column, StringComparison.OrdinalIgnoreCase ) );
				if( c == null )
					return null;
				index.Columns[ s ] = c.Id;
				index.Descending[ s ] = segments[ s ][ 0 ] == '-';
			}
			foreach( KeyValuePair<long, Dictionary<int, object>> row in Rows )
				index.Add( row.Key, row.Value );
			return index;
		}
	}

	/// <summary>
	/// A long binary value kept in a file of the database's ".blobs" folder.
	/// </summary>
	internal class Blob
	{
		public string Id;
	}

	internal class Database
	{
		public string File;
		public Dictionary<string, Table> Tables = new Dictionary<string, Table>( StringComparer.OrdinalIgnoreCase );

		public string BlobFolder
		{
			get { return Path.ChangeExtension( File, ".blobs" ); }
		}

		public string BlobFile( Blob blob )
		{
			return Path.Combine( BlobFolder, blob.Id );
		}

		public void Save()
		{
			string temp = File + ".tmp";
			using( BinaryWriter w = new BinaryWriter( new FileStream( temp, FileMode.Create ) ) )
			{
				w.Write( "ESE stand-in 1" );
				w.Write( Tables.Count );
				foreach( Table t in Tables.Values )
				{
					w.Write( t.Name );
					w.Write( t.NextColumnId );
					w.Write( t.NextRowId );
					w.Write( t.Columns.Count );
					foreach( Column c in t.Columns )
					{
						w.Write( c.Id ); w.Write( c.Name ); w.Write( ( int ) c.Type ); w.Write( c.CbMax );
						w.Write( c.AutoIncrement ); w.Write( c.Unicode ); w.Write( c.NextAuto );
					}
					w.Write( t.Indexes.Count );
					foreach( Index i in t.Indexes )
					{
						w.Write( i.Name ); w.Write( i.KeyDef ); w.Write( i.Grbit );
					}
					w.Write( t.Rows.Count );
					foreach( KeyValuePair<long, Dictionary<int, object>> row in t.Rows )
					{
						w.Write( row.Key );
						w.Write( row.Value.Count );
						foreach( KeyValuePair<int, object> v in row.Value )
						{
							w.Write( v.Key );
							WriteValue( w, v.Value );
						}
					}
				}
			}
			if( System.IO.File.Exists( File ) )
				System.IO.File.Delete( File );
			System.IO.File.Move( temp, File );
		}

		private static void WriteValue( BinaryWriter w, object value )
		{
			if( value is int ) { w.Write( ( byte ) 1 ); w.Write( ( int ) value ); }
			else if( value is DateTime ) { w.Write( ( byte ) 2 ); w.Write( ( ( DateTime ) value ).Ticks ); }
			else if( value is string ) { w.Write( ( byte ) 3 ); w.Write( ( string ) value ); }
			else if( value is Blob ) { w.Write( ( byte ) 4 ); w.Write( ( ( Blob ) value ).Id ); }
			else { byte[] b = ( byte[] ) value; w.Write( ( byte ) 5 ); w.Write( b.Length ); w.Write( b ); }
		}

		private static object ReadValue( BinaryReader r )
		{
			switch( r.ReadByte() )
			{
				case 1: return r.ReadInt32();
				case 2: return new DateTime( r.ReadInt64() );
				case 3: return r.ReadString();
				case 4: return new Blob { Id = r.ReadString() };
				default: return r.ReadBytes( r.ReadInt32() );
			}
		}

		public static Database Load( string file )
		{
			Database db = new Database { File = file };
			using( BinaryReader r = new BinaryReader( new FileStream( file, FileMode.Open, FileAccess.Read ) ) )
			{
				if( r.ReadString() != "ESE stand-in 1" )
					throw new JetException( "Not a database " + file, -1206 );
				for( int n = r.ReadInt32(); n > 0; n-- )
				{
					Table t = new Table { Name = r.ReadString(), NextColumnId = r.ReadInt32(), NextRowId = r.ReadInt64() };
					for( int c = r.ReadInt32(); c > 0; c-- )
						t.Columns.Add( new Column { Id = r.ReadInt32(), Name = r.ReadString(), Type = ( JET_coltyp ) r.ReadInt32(), CbMax = r.ReadInt32(),
							AutoIncrement = r.ReadBoolean(), Unicode = r.ReadBoolean(), NextAuto = r.ReadInt32() } );
					List<string[]> indexes = new List<string[]>();
					for( int i = r.ReadInt32(); i > 0; i-- )
						indexes.Add( new[] { r.ReadString(), r.ReadString(), r.ReadInt32().ToString() } );
					for( int rows = r.ReadInt32(); rows > 0; rows-- )
					{
						long id = r.ReadInt64();
						Dictionary<int, object> row = new Dictionary<int, object>();
						for( int v = r.ReadInt32(); v > 0; v-- )
							row[ r.ReadInt32() ] = ReadValue( r );
						t.Insert( id, row );
					}
					foreach( string[] i in indexes )
						t.Indexes.Add( t.BuildIndex( i[ 0 ], i[ 1 ], int.Parse( i[ 2 ] ) ) );
					db.Tables[ t.Name ] = t;
				}
			}
			return db;
		}
	}
}
