// Stand-in for the Windows ESE database engine (esent.dll): moving a cursor, seeking, index
// ranges, updates and reading the current record. A text key matches regardless of case; on a
// tuple index an equal seek finds the rows whose text contains the key, and a trailing '*' of a
// key is a wildcard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ESE
{
	public static partial class ESE_Engine
	{
		#region Current index and moves

		private static int SetIndex( Cursor c, string indexName )
		{
			Index index = c.Table.FindIndex( indexName );
			if( index == null )
				return JET_errIndexNotFound;
			c.Index = index;
			c.Limit = null;
			return JET_errSuccess;
		}

		/// <summary>
		/// The rows of a tuple index, once each, whose text has a part from min up to max (a part
		/// that starts with max still counts). A trailing '*' of min or max stands for any text.
		/// </summary>
		private static List<long> TupleRows( Cursor c, string min, string max )
		{
			int column = c.Index.Columns[ 0 ];
			min = min == null ? null : min.ToLowerInvariant().TrimEnd( '*' );
			max = max == null ? null : max.ToLowerInvariant().TrimEnd( '*' );
			List<long> rows = new List<long>();
			foreach( KeyValuePair<long, Dictionary<int, object>> row in c.Table.Rows.OrderBy( r => r.Key ) )
			{
				object value;
				if( !row.Value.TryGetValue( column, out value ) || value == null )
					continue;
				string text = ( ( string ) value ).ToLowerInvariant();
				for( int i = 0; i < text.Length; i++ )
				{
					string part = text.Substring( i );
					if( ( min == null || string.CompareOrdinal( part, min ) >= 0 )
						&& ( max == null || string.CompareOrdinal( part.Length > max.Length ? part.Substring( 0, max.Length ) : part, max ) <= 0 ) )
					{
						rows.Add( row.Key );
						break;
					}
				}
			}
			return rows;
		}

		private static int PlaceOnTuple( Cursor c, int place )
		{
			c.TuplePlace = place;
			c.OnRecord = place < c.TupleRows.Count;
			if( !c.OnRecord )
				return JET_errNoCurrentRecord;
			c.Position = new Entry { RowId = c.TupleRows[ place ] };
			return JET_errSuccess;
		}

		/// <summary>
		/// Puts the cursor on the entry at that place of the current index, if it is within the
		/// index range.
		/// </summary>
		private static int Place( Cursor c, int place )
		{
			List<Entry> entries = c.Index.Entries;
			if( place >= entries.Count || ( c.Limit != null && c.Index.CompareKeys( entries[ place ].Key, c.Limit ) > 0 ) )
			{
				c.OnRecord = false;
				return JET_errNoCurrentRecord;
			}
			c.Position = entries[ place ];
			c.OnRecord = true;
			return JET_errSuccess;
		}

		private static int MoveFirst( Cursor c )
		{
			c.Limit = null;
			if( c.Index.Tuples )
			{
				c.TupleMin = null;
				c.TupleRows = TupleRows( c, null, null );
				return PlaceOnTuple( c, 0 );
			}
			return Place( c, 0 );
		}

		/// <summary>
		/// cRow int.MinValue moves to the first entry and drops the index range; a positive cRow
		/// moves that many entries on, within the range.
		/// </summary>
		public static int JetMove( int sesid, int tableid, int cRow, int grbit )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				if( cRow == JET_Move.MoveFirst )
					return MoveFirst( c );
				if( cRow <= 0 )
					return JET_errInvalidParameter;
				int result = JET_errSuccess;
				for( int n = 0; n < cRow && result == JET_errSuccess; n++ )
				{
					if( c.Index.Tuples )
						result = c.TupleRows == null ? MoveFirst( c ) : PlaceOnTuple( c, c.TuplePlace + 1 );
					else if( c.Position == null )
						result = Place( c, 0 );
					else if( c.Position.Key == null )
						result = Place( c, c.Index.Entries.FindIndex( e => e.RowId == c.Position.RowId ) + 1 );
					else
						result = Place( c, c.Index.After( c.Position ) );
				}
				return result;
			}
		}

		/// <summary>
		/// Sets the index and moves to its first entry.
		/// </summary>
		public static int JetSetCurrentIndex2( int sesid, int tableid, string indexName, int grbit )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				int result = SetIndex( c, indexName );
				return result != JET_errSuccess ? result : MoveFirst( c );
			}
		}

		public static int JetIndexRecordCount( int sesid, int tableid, ref uint count, int maxCount )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				count = ( uint ) ( c.Index.Tuples ? TupleRows( c, null, null ).Count : c.Index.Entries.Count );
			}
			return JET_errSuccess;
		}

		#endregion

		#region Seeks and index ranges

		/// <summary>
		/// Sets the index and seeks: equal (on a tuple index: contains), at or after, or after the
		/// key, as grbit says.
		/// </summary>
		private static int Seek( int tableid, string indexName, object[] key, uint grbit )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				int result = SetIndex( c, indexName );
				if( result != JET_errSuccess )
					return result;
				if( c.Index.Tuples )
				{
					c.TupleMin = ( string ) key[ 0 ];
					c.TupleRows = TupleRows( c, c.TupleMin, grbit == 0 ? c.TupleMin : null );
					return PlaceOnTuple( c, 0 ) == JET_errSuccess ? JET_errSuccess : JET_errRecordNotFound;
				}
				object[] normalized = key.Select( Index.Normalize ).ToArray();
				int place = c.Index.LowerBound( normalized, ( grbit & JET_bitSeekGT ) != 0 );
				bool found = place < c.Index.Entries.Count
					&& ( ( grbit & ( JET_bitSeekGT | JET_bitSeekGE ) ) != 0 || c.Index.CompareKeys( c.Index.Entries[ place ].Key, normalized ) == 0 );
				if( !found )
				{
					c.OnRecord = false;
					return JET_errRecordNotFound;
				}
				return Place( c, place );
			}
		}

		/// <summary>
		/// Sets an inclusive upper limit on the current index: 0 when the current entry is within it.
		/// </summary>
		private static int SetRangeEnd( int tableid, object key )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				if( !c.OnRecord )
					return JET_errNoCurrentRecord;
				if( c.Index.Tuples )
				{
					long current = c.TupleRows[ c.TuplePlace ];
					c.TupleRows = TupleRows( c, c.TupleMin, ( string ) key );
					int place = c.TupleRows.FindIndex( row => row >= current );
					return PlaceOnTuple( c, place < 0 ? c.TupleRows.Count : place );
				}
				c.Limit = new[] { Index.Normalize( key ) };
				if( c.Index.CompareKeys( c.Position.Key, c.Limit ) > 0 )
				{
					c.OnRecord = false;
					return JET_errNoCurrentRecord;
				}
				return JET_errSuccess;
			}
		}

		public static int SeekItemString( int sesid, int tableid, string indexName, string key ) { return Seek( tableid, indexName, new object[] { key }, 0 ); }
		public static int SeekItemStringW( int sesid, int tableid, string indexName, string key ) { return Seek( tableid, indexName, new object[] { key }, 0 ); }
		public static int SeekItemStringString( int sesid, int tableid, string indexName, string key1, string key2 ) { return Seek( tableid, indexName, new object[] { key1, key2 }, 0 ); }
		public static int SeekItemInt( int sesid, int tableid, string indexName, int key ) { return Seek( tableid, indexName, new object[] { key }, 0 ); }
		public static int SeekItemInt( int sesid, int tableid, string indexName, int key, uint grbit ) { return Seek( tableid, indexName, new object[] { key }, grbit ); }
		public static int SeekItemDateTime( int sesid, int tableid, string indexName, DateTime key, uint grbit ) { return Seek( tableid, indexName, new object[] { key }, grbit ); }
		public static int SeekItemEndString( int sesid, int tableid, string key ) { return SetRangeEnd( tableid, key ); }
		public static int SeekItemEndStringW( int sesid, int tableid, string key ) { return SetRangeEnd( tableid, key ); }
		public static int SeekItemEndInt( int sesid, int tableid, int key ) { return SetRangeEnd( tableid, key ); }
		public static int SeekItemEndDateTime( int sesid, int tableid, DateTime key ) { return SetRangeEnd( tableid, key ); }

		/// <summary>
		/// Opens a second cursor on the table, limited to the index range from min to max.
		/// </summary>
		private static int DupCursorAndSeek( int sesid, int tableid, string indexName, object min, object max, out int newTableid )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				newTableid = Open( c.Session, c.Database, c.Table );
			}
			int result = Seek( newTableid, indexName, new[] { min }, JET_bitSeekGE );
			return result != JET_errSuccess ? result : SetRangeEnd( newTableid, max );
		}

		public static int DupCursorMKAndSeek( int sesid, int tableid, string indexName, int min, int max, out int newTableid ) { return DupCursorAndSeek( sesid, tableid, indexName, min, max, out newTableid ); }
		public static int DupCursorMKAndSeek( int sesid, int tableid, string indexName, DateTime min, DateTime max, out int newTableid ) { return DupCursorAndSeek( sesid, tableid, indexName, min, max, out newTableid ); }
		public static int DupCursorMKAndSeek( int sesid, int tableid, string indexName, string min, string max, out int newTableid ) { return DupCursorAndSeek( sesid, tableid, indexName, min, max, out newTableid ); }
		public static int DupCursorMKAndSeekW( int sesid, int tableid, string indexName, string min, string max, out int newTableid ) { return DupCursorAndSeek( sesid, tableid, indexName, min, max, out newTableid ); }

		/// <summary>
		/// The records in all the ranges, as bookmarks in a temporary table of one column.
		/// </summary>
		public static int JetIntersectIndexes( int sesid, JET_INDEXRANGE[] ranges, int cRanges, ref JET_RECORDLIST recordlist, int grbit )
		{
			lock( s_lock )
			{
				IEnumerable<long> rows = null;
				for( int r = 0; r < cRanges; r++ )
				{
					Cursor c = GetCursor( ranges[ r ].tableid );
					List<long> inRange = new List<long>();
					for( int result = c.OnRecord ? JET_errSuccess : JET_errNoCurrentRecord; result == JET_errSuccess; result = JetMove( sesid, ranges[ r ].tableid, 1, 0 ) )
						inRange.Add( c.Position.RowId );
					rows = rows == null ? inRange : rows.Intersect( inRange );
				}
				Table list = new Table { Name = "recordlist" };
				list.Columns.Add( new Column { Id = list.NextColumnId++, Name = "bookmark", Type = JET_coltyp.Binary } );
				foreach( long row in rows.Distinct().OrderBy( r => r ) )
					list.Insert( list.NextRowId++, new Dictionary<int, object> { { 1, BitConverter.GetBytes( row ) } } );
				recordlist.tableid = Open( s_sessions[ sesid ], null, list );
				recordlist.cRecord = ( uint ) list.Rows.Count;
				recordlist.columnidBookmark = 1;
			}
			return JET_errSuccess;
		}

		public static int JetGotoBookmark( int sesid, int tableid, IntPtr bookmark, int cbBookmark )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				long row = Marshal.ReadInt64( bookmark );
				c.Position = new Entry { RowId = row };
				c.OnRecord = c.Table.Rows.ContainsKey( row );
				return c.OnRecord ? JET_errSuccess : JET_errRecordNotFound;
			}
		}

		#endregion

		#region Updates

		public static int JetPrepareUpdate( int sesid, int tableid, JET_prep prep )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				c.UpdateIsInsert = prep == JET_prep.Insert;
				if( c.UpdateIsInsert )
					c.Update = new Dictionary<int, object>();
				else if( c.OnRecord && c.Table.Rows.ContainsKey( c.Position.RowId ) )
					c.Update = new Dictionary<int, object>( c.Table.Rows[ c.Position.RowId ] );
				else
					return JET_errNoCurrentRecord;
			}
			return JET_errSuccess;
		}

		private static void SetColumn( int tableid, int columnid, object value )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				if( c.Update == null )
					throw new JetException( "Failed to set column", JET_errUpdateNotPrepared );
				if( value == null )
					c.Update.Remove( columnid );
				else
					c.Update[ columnid ] = value;
			}
		}

		public static void SetColumnString( int sesid, int tableid, int columnid, string value ) { SetColumn( tableid, columnid, value ); }
		public static void SetColumnStringW( int sesid, int tableid, int columnid, string value ) { SetColumn( tableid, columnid, value ); }
		public static void SetColumnLong( int sesid, int tableid, int columnid, int value ) { SetColumn( tableid, columnid, value ); }
		public static void SetColumnDateTime( int sesid, int tableid, int columnid, DateTime value ) { SetColumn( tableid, columnid, value ); }

		/// <summary>
		/// Stores the stream from its position to its end, in a file of its own.
		/// </summary>
		public static void SetColumnStream( int sesid, int tableid, int columnid, Stream value )
		{
			Blob blob = new Blob { Id = Guid.NewGuid().ToString( "N" ) };
			Database db;
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				db = c.Database;
				c.Session.NewBlobs.Add( db.BlobFile( blob ) );
			}
			Directory.CreateDirectory( db.BlobFolder );
			using( FileStream file = new FileStream( db.BlobFile( blob ), FileMode.CreateNew ) )
				value.CopyTo( file );
			SetColumn( tableid, columnid, blob );
		}

		/// <summary>
		/// Stores the prepared record; an insert gets its row id and auto-increment values here.
		/// </summary>
		public static int JetUpdate( int sesid, int tableid, IntPtr bookmark, int cbBookmark, IntPtr cbActual )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				Table t = c.Table;
				Dictionary<int, object> row = c.Update;
				if( row == null )
					return JET_errUpdateNotPrepared;
				c.Update = null;
				if( c.UpdateIsInsert )
				{
					foreach( Column column in t.Columns.Where( col => col.AutoIncrement ) )
						row[ column.Id ] = column.NextAuto++;
					long id = t.NextRowId++;
					t.Insert( id, row );
					Changed( c, () => t.Delete( id ) );
				}
				else
				{
					long id = c.Position.RowId;
					Dictionary<int, object> old = t.Rows[ id ];
					DropBlobs( c, old.Values.Except( row.Values ) );
					t.Delete( id );
					t.Insert( id, row );
					Changed( c, () => { t.Delete( id ); t.Insert( id, old ); } );
				}
			}
			return JET_errSuccess;
		}

		private static void DropBlobs( Cursor c, IEnumerable<object> values )
		{
			foreach( Blob blob in values.OfType<Blob>() )
				c.Session.DroppedBlobs.Add( c.Database.BlobFile( blob ) );
		}

		/// <summary>
		/// Deletes the current record; the cursor stays at its place, so a move goes on to the next.
		/// </summary>
		public static int JetDelete( int sesid, int tableid )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				Table t = c.Table;
				if( !c.OnRecord || !t.Rows.ContainsKey( c.Position.RowId ) )
					return JET_errNoCurrentRecord;
				long id = c.Position.RowId;
				Dictionary<int, object> old = t.Rows[ id ];
				DropBlobs( c, old.Values );
				t.Delete( id );
				c.OnRecord = false;
				Changed( c, () => t.Insert( id, old ) );
			}
			return JET_errSuccess;
		}

		#endregion

		#region Reading the current record

		/// <summary>
		/// The column's value in the current record, null when it has none; throws
		/// JET_errNoCurrentRecord off a record.
		/// </summary>
		private static object GetColumn( int tableid, int columnid )
		{
			lock( s_lock )
			{
				Cursor c = GetCursor( tableid );
				Dictionary<int, object> row;
				if( !c.OnRecord || !c.Table.Rows.TryGetValue( c.Position.RowId, out row ) )
					throw new JetException( "Failed to read column", JET_errNoCurrentRecord );
				object value;
				return row.TryGetValue( columnid, out value ) ? value : null;
			}
		}

		private static string Truncate( string value, int cch )
		{
			return value == null || value.Length <= cch ? value : value.Substring( 0, cch );
		}

		public static string GetColumnString( int sesid, int tableid, int columnid, int cbMax ) { return Truncate( ( string ) GetColumn( tableid, columnid ), cbMax ); }
		public static string GetColumnString( int sesid, int tableid, int columnid, int cbMax, bool nullIfEmpty ) { return Truncate( ( string ) GetColumn( tableid, columnid ), cbMax ); }
		public static string GetColumnStringW( int sesid, int tableid, int columnid, int cbMax ) { return Truncate( ( string ) GetColumn( tableid, columnid ), cbMax / 2 ); }
		public static int GetColumnLong( int sesid, int tableid, int columnid ) { return ( int ) ( GetColumn( tableid, columnid ) ?? 0 ); }
		public static DateTime GetColumnDateTime( int sesid, int tableid, int columnid ) { return ( DateTime ) ( GetColumn( tableid, columnid ) ?? DateTime.MinValue ); }

		/// <summary>
		/// A copy of the long value in a temporary file of its own, deleted when it is closed.
		/// </summary>
		public static Stream GetColumnStream( int sesid, int tableid, int columnid )
		{
			Blob blob = ( Blob ) GetColumn( tableid, columnid );
			TempStream copy = string.IsNullOrEmpty( s_tempPath ) ? new TempStream() : new TempStream( s_tempPath );
			if( blob != null )
			{
				Database db;
				lock( s_lock )
					db = GetCursor( tableid ).Database;
				using( FileStream file = File.OpenRead( db.BlobFile( blob ) ) )
					file.CopyTo( copy );
			}
			copy.Position = 0;
			return copy;
		}

		/// <summary>
		/// The value in memory from AllocHGlobal, which the caller frees.
		/// </summary>
		public static IntPtr GetColumnVoid( int sesid, int tableid, int columnid, out int cb )
		{
			byte[] value = ( byte[] ) GetColumn( tableid, columnid ) ?? new byte[ 0 ];
			cb = value.Length;
			IntPtr memory = Marshal.AllocHGlobal( cb );
			Marshal.Copy( value, 0, memory, cb );
			return memory;
		}

		#endregion
	}
}
