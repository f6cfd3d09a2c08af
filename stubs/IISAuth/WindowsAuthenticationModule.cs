// Stand-in for IIS Windows authentication of the quarantine site: HTTP Basic, with the name
// ("DOMAIN\login" or "login") and password checked against the directory stand-in's enabled
// users (sAMAccountName, userPassword). The user becomes DOMAIN\login, with the directory's
// groups of the user (memberOf) as DOMAIN\group roles.
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Web;

namespace IISStandIn
{
	public class WindowsAuthenticationModule : IHttpModule
	{
		public void Init( HttpApplication application )
		{
			application.AuthenticateRequest += ( sender, e ) => Authenticate( ( ( HttpApplication ) sender ).Context );
		}

		public void Dispose()
		{
		}

		private static void Authenticate( HttpContext context )
		{
			ClaimsIdentity user = null;
			string header = context.Request.Headers[ "Authorization" ];
			if( header != null && header.StartsWith( "Basic ", StringComparison.OrdinalIgnoreCase ) )
			{
				string credentials = Encoding.UTF8.GetString( Convert.FromBase64String( header.Substring( 6 ).Trim() ) );
				int colon = credentials.IndexOf( ':' );
				if( colon > 0 )
					user = Check( credentials.Substring( 0, colon ), credentials.Substring( colon + 1 ) );
			}
			if( user == null )
			{
				context.Response.StatusCode = 401;
				// Challenges with Basic, where IIS Windows authentication challenges with
				// Negotiate or NTLM and the browser never sends the password itself.
				context.Response.AddHeader( "WWW-Authenticate", "Basic realm=\"Quarantine\"" );
				context.Response.End();
				return;
			}
			context.User = new ClaimsPrincipal( user );
		}

		/// <summary>The user the name and password are those of, or null.</summary>
		private static ClaimsIdentity Check( string name, string password )
		{
			string login = name.Substring( name.IndexOf( '\\' ) + 1 );
			string domain = Domain.GetComputerDomain().Name;
			string netbios = domain.Split( '.' )[ 0 ].ToUpperInvariant();
			using( DirectoryEntry root = new DirectoryEntry( "LDAP://" + domain + "/rootDSE" ) )
			using( DirectoryEntry search = new DirectoryEntry( "LDAP://" + root.Properties[ "defaultNamingContext" ].Value ) )
			using( DirectorySearcher searcher = new DirectorySearcher( search, "(&(objectClass=user)(!(userAccountControl:1.2.840.113556.1.4.803:=2))(sAMAccountName=" + login.Replace( "\\", "\\5c" ).Replace( "*", "\\2a" ).Replace( "(", "\\28" ).Replace( ")", "\\29" ) + "))", new[] { "sAMAccountName", "userPassword", "memberOf" } ) )
			{
				foreach( SearchResult result in searcher.FindAll() )
				{
					// The password is matched against the entry's stored userPassword values,
					// whereas Windows authentication has the domain controller verify it.
					if( !result.Properties[ "userPassword" ].Cast<object>().Any( p => Convert.ToString( p ) == password ) )
						continue;
					ClaimsIdentity identity = new ClaimsIdentity( "Basic", ClaimTypes.Name, ClaimTypes.Role );
					identity.AddClaim( new Claim( ClaimTypes.Name, netbios + "\\" + result.Properties[ "samaccountname" ][ 0 ] ) );
					foreach( object group in result.Properties[ "memberof" ] )
					{
						string cn = Convert.ToString( group ).Split( ',' )[ 0 ];
						identity.AddClaim( new Claim( ClaimTypes.Role, netbios + "\\" + cn.Substring( cn.IndexOf( '=' ) + 1 ) ) );
					}
					return identity;
				}
			}
			return null;
		}
	}
}
