using System;
using System.IO;

namespace SelraNix.ML.MEDashBoardPlugin
{
	public class StatisticsServerObject
	{
		/// <summary>
		/// Reads a key of an INI file section, as kernel32's GetPrivateProfileString does: the
		/// value, or the default, is written into the given string itself, ended by a '\0', at
		/// most nSize - 1 characters of it.
		/// </summary>
		public static unsafe int GetPrivateProfileString( string lpAppName, string lpKeyName, string lpDefault, string lpReturnedString, int nSize, string lpFileName )
		{
			string value = lpDefault ?? "";
			if( File.Exists( lpFileName ) )
			{
				string section = null;
				foreach( string raw in File.ReadAllLines( lpFileName ) )
				{
					string line = raw.Trim();
					if( line.StartsWith( "[" ) && line.EndsWith( "]" ) )
						section = line.Substring( 1, line.Length - 2 ).Trim();
					else if( line.Contains( "=" ) && string.Equals( section, lpAppName, StringComparison.OrdinalIgnoreCase )
						&& string.Equals( line.Substring( 0, line.IndexOf( '=' ) ).Trim(), lpKeyName, StringComparison.OrdinalIgnoreCase ) )
					{
						value = line.Substring( line.IndexOf( '=' ) + 1 ).Trim();
						break;
					}
				}
			}
			int length = Math.Min( value.Length, Math.Min( nSize, lpReturnedString.Length ) - 1 );
			fixed( char* buffer = lpReturnedString )
			{
				for( int i = 0; i < length; i++ )
					buffer[ i ] = value[ i ];
				buffer[ length ] = '\0';
			}
			return length;
		}
	}
}
