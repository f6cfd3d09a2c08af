using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;

namespace BackEnd.Tests
{
	/// <summary>
	/// A reporting database made from the shipped schema, in the embedded Firebird the product
	/// uses, and filled with processed mail.
	/// </summary>
	public sealed class ReportingDatabase : IDisposable
	{
		public readonly string File;
		private readonly FbConnection m_db;

		public ReportingDatabase( HostFixture host, string name )
		{
			File = Path.Combine( host.ProductPath, "Data", name );
			string connection = "User=SYSDBA;Password=masterkey;Database=" + File + ";ServerType=1;Pooling=false";
			FbConnection.CreateDatabase( connection, 4096, true, true );
			m_db = new FbConnection( connection );
			m_db.Open();
			string schema = System.IO.File.ReadAllText( Path.Combine( host.HostDir, "Data", "reporting.sql" ) );
			foreach( string statement in Regex.Replace( schema, @"/\*.*?\*/", "", RegexOptions.Singleline ).Split( ';' ).Select( s => s.Trim() ).Where( s => s.Length > 0 && s != "COMMIT" ) )
				Execute( statement );
		}

		public void Execute( string sql, params object[] values )
		{
			using( FbCommand command = new FbCommand( sql, m_db ) )
			{
				for( int i = 0; i < values.Length; i++ )
					command.Parameters.AddWithValue( "@p" + i, values[ i ] );
				command.ExecuteNonQuery();
			}
		}

		public object Scalar( string sql )
		{
			using( FbCommand command = new FbCommand( sql, m_db ) )
				return command.ExecuteScalar();
		}

		/// <summary>
		/// One processed mail, inbound (0) or outbound (1), with a spam row for its module (none
		/// for 0), a malware row and a recipient row.
		/// </summary>
		public void Processed( DateTime when, int direction = 0, int module = 1 )
		{
			string guid = Guid.NewGuid().ToString( "B" );
			Execute( "INSERT INTO \"meces_processed\" (\"uniqueguid\", \"datetime\", \"direction\") VALUES (@p0, @p1, @p2)", guid, when, direction );
			if( module > 0 )
				Execute( "INSERT INTO \"meces_spam\" (\"uniqueguid\", \"moduleid\") VALUES (@p0, @p1)", guid, module );
			Execute( "INSERT INTO \"meces_malware\" (\"uniqueguid\") VALUES (@p0)", guid );
			Execute( "INSERT INTO \"meces_emailusers\" (\"emailid\") VALUES (@p0)", guid );
		}

		public void Dispose()
		{
			m_db.Dispose();
		}
	}
}
