using System;
using System.Runtime.Remoting;

namespace MEC
{
	public interface IRemotingActivator
	{
		T GetObject<T>();
	}

	/// <summary>
	/// Reaches a remote service by its interface: the URL comes from the well-known client types
	/// registered by the program's remoting configuration.
	/// </summary>
	public class RemotingActivator : IRemotingActivator
	{
		public object GetObject( Type type )
		{
			foreach( WellKnownClientTypeEntry entry in RemotingConfiguration.GetRegisteredWellKnownClientTypes() )
			{
				if( entry.ObjectType == type )
					return Activator.GetObject( type, entry.ObjectUrl );
			}
			throw new RemotingException( "No well-known client type is configured for " + type.FullName );
		}

		public T GetObject<T>()
		{
			return ( T ) GetObject( typeof( T ) );
		}
	}
}
