// Stand-in for Windows PowerShell's runspaces (System.Management.Automation): commands, given as
// objects or as one line of script, run against the Exchange stand-in (ExchangeShell) in this
// process, whether the runspace is local or remote. A cmdlet's error goes to the pipeline's
// Error stream, as a non-terminating error does.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Management.Automation
{
	public class PSPropertyInfo
	{
		public string Name { get; internal set; }
		public object Value { get; internal set; }
	}

	public class PSMemberInfoCollection
	{
		private readonly Dictionary<string, PSPropertyInfo> m_properties = new Dictionary<string, PSPropertyInfo>( StringComparer.OrdinalIgnoreCase );

		internal void Add( string name, object value )
		{
			m_properties[ name ] = new PSPropertyInfo { Name = name, Value = value };
		}

		/// <summary>The property, or null when the object has none of that name.</summary>
		public PSPropertyInfo this[ string name ]
		{
			get
			{
				PSPropertyInfo property;
				return m_properties.TryGetValue( name, out property ) ? property : null;
			}
		}
	}

	public class PSObject
	{
		public PSMemberInfoCollection Properties { get; } = new PSMemberInfoCollection();

		internal PSObject( params object[] namesAndValues )
		{
			for( int i = 0; i < namesAndValues.Length; i += 2 )
				Properties.Add( ( string ) namesAndValues[ i ], namesAndValues[ i + 1 ] );
		}
	}

	public class PSCredential
	{
	}

	public class PSSnapInException : Exception
	{
	}

	public class PSSnapInInfo
	{
		public string Name { get; internal set; }
	}

	public class CmdletInvocationException : Exception
	{
		public CmdletInvocationException( string message )
			: base( message )
		{
		}
	}

	/// <summary>A local runspace that runs a line of script at once.</summary>
	public class RunspaceInvoke : IDisposable
	{
		public Collection<PSObject> Invoke( string script )
		{
			List<string> errors = new List<string>();
			Collection<PSObject> output = ExchangeShell.Run( Runspaces.Command.Parse( script ), errors );
			if( errors.Count > 0 )
				throw new CmdletInvocationException( errors[ 0 ] );
			return output;
		}

		public void Dispose()
		{
		}
	}
}

namespace System.Management.Automation.Runspaces
{
	public enum AuthenticationMechanism
	{
		Default,
		Kerberos
	}

	public abstract class RunspaceConnectionInfo
	{
	}

	/// <summary>A local runspace's snap-ins: the Exchange cmdlets are always at hand here.</summary>
	public class RunspaceConfiguration
	{
		public static RunspaceConfiguration Create()
		{
			return new RunspaceConfiguration();
		}

		/// <summary>
		/// Always succeeds with no warning, whatever the name; PowerShell throws when the snap-in
		/// is not registered.
		/// </summary>
		public PSSnapInInfo AddPSSnapIn( string name, out PSSnapInException warning )
		{
			warning = null;
			return new PSSnapInInfo { Name = name };
		}
	}

	public class WSManConnectionInfo : RunspaceConnectionInfo
	{
		public WSManConnectionInfo( Uri uri, string shellUri, PSCredential credential )
		{
		}

		public AuthenticationMechanism AuthenticationMechanism { get; set; }
	}

	public static class RunspaceFactory
	{
		public static Runspace CreateRunspace()
		{
			return new Runspace();
		}

		/// <summary>
		/// The connection info is ignored, so a remote runspace runs its commands in this process
		/// just as a local one does, where PowerShell would connect to the remote endpoint.
		/// </summary>
		public static Runspace CreateRunspace( RunspaceConnectionInfo connectionInfo )
		{
			return new Runspace();
		}

		public static Runspace CreateRunspace( RunspaceConfiguration configuration )
		{
			return new Runspace();
		}
	}

	public class Runspace : IDisposable
	{
		internal Runspace()
		{
		}

		public void Open()
		{
		}

		public Pipeline CreatePipeline()
		{
			return new Pipeline();
		}

		/// <summary>
		/// The string is parsed as a single command line, not as full script as PowerShell does.
		/// </summary>
		public Pipeline CreatePipeline( string command )
		{
			Pipeline pipeline = new Pipeline();
			pipeline.Commands.Add( Command.Parse( command ) );
			return pipeline;
		}

		public void Dispose()
		{
		}
	}

	public class PipelineReader<T>
	{
		private readonly List<T> m_items = new List<T>();

		internal void Add( T item )
		{
			m_items.Add( item );
		}

		public int Count { get { return m_items.Count; } }

		public Collection<T> ReadToEnd()
		{
			Collection<T> items = new Collection<T>( m_items.ToList() );
			m_items.Clear();
			return items;
		}
	}

	public class Pipeline : IDisposable
	{
		internal Pipeline()
		{
		}

		public Collection<Command> Commands { get; } = new Collection<Command>();

		public PipelineReader<object> Error { get; } = new PipelineReader<object>();

		/// <summary>
		/// Each command runs on its own and their outputs are joined, whereas PowerShell pipes each
		/// command's output into the next command.
		/// </summary>
		public Collection<PSObject> Invoke()
		{
			Collection<PSObject> output = new Collection<PSObject>();
			foreach( Command command in Commands )
			{
				List<string> errors = new List<string>();
				foreach( PSObject o in ExchangeShell.Run( command, errors ) )
					output.Add( o );
				errors.ForEach( Error.Add );
			}
			return output;
		}

		public void Dispose()
		{
		}
	}

	public class CommandParameter
	{
		public string Name { get; internal set; }
		public object Value { get; internal set; }
	}

	public class CommandParameterCollection : Collection<CommandParameter>
	{
		public void Add( string name, object value )
		{
			Add( new CommandParameter { Name = name, Value = value } );
		}

		/// <summary>A switch.</summary>
		public void Add( string name )
		{
			Add( new CommandParameter { Name = name, Value = true } );
		}
	}

	public class Command
	{
		public Command( string command )
		{
			CommandText = command;
		}

		public string CommandText { get; private set; }

		public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();

		/// <summary>
		/// One line of script: a cmdlet, then "-name value", "-name:value" or "-switch" parameters
		/// and positional values; values may be quoted, and $true and $false are booleans.
		/// </summary>
		internal static Command Parse( string script )
		{
			List<string> tokens = new List<string>();
			System.Text.StringBuilder token = null;
			char quote = '\0';
			foreach( char c in script.Trim() )
			{
				if( quote != '\0' )
				{
					if( c == quote )
						quote = '\0';
					else
						token.Append( c );
				}
				else if( c == '"' || c == '\'' )
				{
					quote = c;
					token = token ?? new System.Text.StringBuilder();
				}
				else if( char.IsWhiteSpace( c ) )
				{
					if( token != null )
						tokens.Add( token.ToString() );
					token = null;
				}
				else
					( token = token ?? new System.Text.StringBuilder() ).Append( c );
			}
			if( token != null )
				tokens.Add( token.ToString() );

			Command command = new Command( tokens[ 0 ] );
			for( int i = 1; i < tokens.Count; i++ )
			{
				string t = tokens[ i ];
				if( !t.StartsWith( "-" ) || t.Length < 2 )
				{
					command.Parameters.Add( null, t );
					continue;
				}
				string name = t.Substring( 1 );
				object value = null;
				int colon = name.IndexOf( ':' );
				if( colon >= 0 )
				{
					value = name.Substring( colon + 1 );
					name = name.Substring( 0, colon );
				}
				else if( i + 1 < tokens.Count && !tokens[ i + 1 ].StartsWith( "-" ) )
					value = tokens[ ++i ];
				if( value == null || string.Equals( ( string ) value, "$true", StringComparison.OrdinalIgnoreCase ) )
					value = value == null ? ( object ) true : true;
				else if( string.Equals( ( string ) value, "$false", StringComparison.OrdinalIgnoreCase ) )
					value = false;
				command.Parameters.Add( name, value );
			}
			return command;
		}
	}
}
