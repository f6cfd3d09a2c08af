// Stand-in for the Exchange server that the Exchange cmdlets manage. Its state is in the folder
// named by STANDIN_DIR:
// - transportagents.txt: identity, enabled, priority, assembly path, factory (tab-separated; the
//   powershell.exe stand-in switches the same agents);
// - exchange.txt: "name=value" lines: the server's roles (IsMailboxServer, IsEdgeServer,
//   IsHubTransportServer, IsUnifiedMessagingServer, IsClientAccessServer: True or False) and its
//   PickUpDirectoryPath and ReplayDirectoryPath;
// - accepteddomains.txt: one accepted domain a line;
// - managementscopes.txt and roleassignments.txt: name, then the scope's filter or the
//   assignment's role, assignee's name (the directory user's cn) and scope (tab-separated);
// - directory.ldif, the directory stand-in's: New-Mailbox adds the user there, with a mailbox
//   folder mailboxes/<address>/.
// Services are the service control manager stand-in's (System.ServiceProcess).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.ServiceProcess;

namespace System.Management.Automation
{
	internal static class ExchangeShell
	{
		private static readonly object s_lock = new object();

		private static string State( string file )
		{
			return Path.Combine( Environment.GetEnvironmentVariable( "STANDIN_DIR" ) ?? ".", file );
		}

		private static List<string[]> Read( string file )
		{
			string path = State( file );
			return File.Exists( path ) ? File.ReadAllLines( path ).Where( l => l.Trim().Length > 0 && !l.StartsWith( "#" ) ).Select( l => l.Split( '\t' ) ).ToList() : new List<string[]>();
		}

		private static void Write( string file, IEnumerable<string[]> lines )
		{
			File.WriteAllLines( State( file ), lines.Select( l => string.Join( "\t", l ) ) );
		}

		private static string Setting( string name )
		{
			string path = State( "exchange.txt" );
			string line = File.Exists( path ) ? File.ReadAllLines( path ).FirstOrDefault( l => l.StartsWith( name + "=", StringComparison.OrdinalIgnoreCase ) ) : null;
			return line == null ? "" : line.Substring( name.Length + 1 );
		}

		private static string Parameter( Command command, string name, int position = -1 )
		{
			CommandParameter p = command.Parameters.FirstOrDefault( x => string.Equals( x.Name, name, StringComparison.OrdinalIgnoreCase ) )
				?? ( position >= 0 ? command.Parameters.Where( x => x.Name == null ).ElementAtOrDefault( position ) : null );
			return p == null ? null : p.Value is Security.SecureString ? Runtime.InteropServices.Marshal.PtrToStringUni( Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode( ( Security.SecureString ) p.Value ) ) : Convert.ToString( p.Value );
		}

		private static string[] Find( List<string[]> lines, string identity )
		{
			return lines.FirstOrDefault( l => string.Equals( l[ 0 ], identity, StringComparison.OrdinalIgnoreCase ) );
		}

		internal static Collection<PSObject> Run( Command command, List<string> errors )
		{
			lock( s_lock )
			{
				Collection<PSObject> output = new Collection<PSObject>();
				try
				{
					Run( command.CommandText.ToLowerInvariant(), command, output );
				}
				catch( Exception e )
				{
					errors.Add( e.Message );
				}
				return output;
			}
		}

		private static void Run( string cmdlet, Command command, Collection<PSObject> output )
		{
			string identity = Parameter( command, "Identity", 0 ) ?? Parameter( command, "Name", 0 );
			List<string[]> agents = Read( "transportagents.txt" );
			string[] agent = identity == null ? null : Find( agents, identity );
			switch( cmdlet )
			{
				case "get-transportagent":
					foreach( string[] a in agents.Where( a => identity == null || a == agent ) )
						output.Add( new PSObject( "Identity", a[ 0 ], "Enabled", bool.Parse( a[ 1 ] ), "Priority", int.Parse( a[ 2 ] ) ) );
					if( identity != null && agent == null )
						throw new ArgumentException( "Transport agent \"" + identity + "\" isn't found." );
					return;
				case "install-transportagent":
					if( agent != null )
						throw new ArgumentException( "Transport agent \"" + identity + "\" already exists." );
					agents.Add( new[] { identity, "False", ( agents.Count == 0 ? 1 : agents.Max( a => int.Parse( a[ 2 ] ) ) + 1 ).ToString(), Parameter( command, "AssemblyPath" ), Parameter( command, "TransportAgentFactory" ) } );
					break;
				case "uninstall-transportagent":
				case "enable-transportagent":
				case "disable-transportagent":
				case "set-transportagent":
					if( agent == null )
						throw new ArgumentException( "Transport agent \"" + identity + "\" isn't found." );
					if( cmdlet == "uninstall-transportagent" )
						agents.Remove( agent );
					else if( cmdlet == "set-transportagent" )
						agent[ 2 ] = Parameter( command, "Priority" );
					else
						agent[ 1 ] = cmdlet == "enable-transportagent" ? "True" : "False";
					break;
				// Any identity, or none, gives one server named by that identity, with its roles
				// from exchange.txt; Exchange itself returns every server when no identity is
				// given and an error for an unknown one.
				case "get-exchangeserver":
					output.Add( new PSObject( "Name", identity, "IsMailboxServer", bool.Parse( Setting( "IsMailboxServer" ) ), "IsEdgeServer", bool.Parse( Setting( "IsEdgeServer" ) ),
						"IsHubTransportServer", bool.Parse( Setting( "IsHubTransportServer" ) ), "IsUnifiedMessagingServer", bool.Parse( Setting( "IsUnifiedMessagingServer" ) ),
						"IsClientAccessServer", bool.Parse( Setting( "IsClientAccessServer" ) ) ) );
					return;
				case "get-transportserver":
					output.Add( new PSObject( "Name", identity, "PickUpDirectoryPath", Setting( "PickUpDirectoryPath" ), "ReplayDirectoryPath", Setting( "ReplayDirectoryPath" ) ) );
					return;
				case "get-accepteddomain":
					foreach( string[] d in Read( "accepteddomains.txt" ) )
						output.Add( new PSObject( "DomainName", d[ 0 ] ) );
					return;
				case "stop-service":
				case "start-service":
				case "restart-service":
					ServiceController service = new ServiceController( identity );
					// ServiceController.Stop and Start return without waiting for the service to
					// change state, whereas Stop-Service, Start-Service and Restart-Service wait
					// for it, so a restart here can call Start while the service is still
					// stopping.
					if( cmdlet != "start-service" && service.Status == ServiceControllerStatus.Running )
						service.Stop();
					if( cmdlet != "stop-service" && service.Status != ServiceControllerStatus.Running )
						service.Start();
					return;
				default:
					Directory( cmdlet, command, identity, output );
					return;
			}
			Write( "transportagents.txt", agents );
		}

		/// <summary>The cmdlets of users, mailboxes and role-based access.</summary>
		private static void Directory( string cmdlet, Command command, string identity, Collection<PSObject> output )
		{
			string kind = cmdlet.Contains( "managementscope" ) ? "managementscopes.txt" : "roleassignments.txt";
			List<string[]> entries = Read( kind );
			string[] entry = identity == null ? null : Find( entries, identity );
			switch( cmdlet )
			{
				case "get-user":
					string login = identity.Substring( identity.IndexOf( '\\' ) + 1 );
					User( identity );
					output.Add( new PSObject( "Name", login, "SamAccountName", login ) );
					return;
				// Adds nothing to the output and doesn't check for an existing user, unlike
				// New-Mailbox, which returns the new mailbox and refuses a duplicate.
				case "new-mailbox":
					string user = Parameter( command, "SamAccountName" );
					string upn = Parameter( command, "UserPrincipalName" );
					string domain = upn.Substring( upn.IndexOf( '@' ) + 1 );
					string dn = "CN=" + Parameter( command, "Name" ) + ",CN=Users," + string.Join( ",", domain.Split( '.' ).Select( p => "DC=" + p ) );
					File.AppendAllText( State( "directory.ldif" ), "\ndn: " + dn + "\nobjectClass: top\nobjectClass: person\nobjectClass: organizationalPerson\nobjectClass: user\ncn: " + Parameter( command, "Name" ) +
						"\nsAMAccountName: " + user + "\nuserPassword: " + Parameter( command, "Password" ) + "\nuserAccountControl: 512\nmail: " + upn + "\nproxyAddresses: SMTP:" + upn + "\n" );
					IO.Directory.CreateDirectory( State( Path.Combine( "mailboxes", upn ) ) );
					return;
				// An unknown identity removes nothing and gives no error, unlike Remove-Mailbox,
				// which reports that the object couldn't be found.
				case "remove-mailbox":
					string[] kept = Ldif().Where( e => !e.Contains( "\nsAMAccountName: " + identity + "\n" ) ).ToArray();
					File.WriteAllText( State( "directory.ldif" ), string.Join( "\n\n", kept ) + "\n" );
					return;
				case "new-managementscope":
					if( entry != null )
						throw new ArgumentException( "The management scope \"" + identity + "\" already exists." );
					entries.Add( new[] { identity, Parameter( command, "RecipientRestrictionFilter" ) ?? "" } );
					break;
				case "new-managementroleassignment":
					if( entry != null )
						throw new ArgumentException( "The management role assignment \"" + identity + "\" already exists." );
					// The assignee is kept by its name, as RoleAssigneeName gives it.
					string assignee = User( Parameter( command, "User" ) ).Split( '\n' ).First( l => l.StartsWith( "cn: " ) ).Substring( 4 );
					entries.Add( new[] { identity, Parameter( command, "Role" ), assignee, Parameter( command, "CustomRecipientWriteScope" ) ?? "" } );
					break;
				// Without an identity these throw, where the Exchange cmdlets list every scope or
				// assignment.
				case "get-managementscope":
				case "get-managementroleassignment":
					if( entry == null )
						throw new ArgumentException( "The operation couldn't be performed because object '" + identity + "' couldn't be found." );
					output.Add( kind == "managementscopes.txt" ? new PSObject( "Name", entry[ 0 ], "RecipientFilter", entry[ 1 ] ) : new PSObject( "Name", entry[ 0 ], "Role", entry[ 1 ], "RoleAssigneeName", entry[ 2 ], "CustomRecipientWriteScope", entry[ 3 ] ) );
					return;
				case "remove-managementscope":
				case "remove-managementroleassignment":
					if( entry == null )
						throw new ArgumentException( "The operation couldn't be performed because object '" + identity + "' couldn't be found." );
					entries.Remove( entry );
					break;
				default:
					throw new ArgumentException( "The term '" + command.CommandText + "' is not recognized as the name of a cmdlet." );
			}
			Write( kind, entries );
		}

		/// <summary>The directory entry of a user given as DOMAIN\user or user; throws when there is none.</summary>
		private static string User( string identity )
		{
			string login = identity.Substring( identity.IndexOf( '\\' ) + 1 );
			string entry = Ldif().FirstOrDefault( e => e.Contains( "\nsAMAccountName: " + login + "\n" ) );
			if( entry == null )
				throw new ArgumentException( "The operation couldn't be performed because object '" + identity + "' couldn't be found." );
			return entry;
		}

		private static string[] Ldif()
		{
			string path = State( "directory.ldif" );
			return ( File.Exists( path ) ? File.ReadAllText( path ).Replace( "\r\n", "\n" ) : "" ).Split( new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries ).Select( e => "\n" + e.Trim( '\n' ) + "\n" ).ToArray();
		}
	}
}
