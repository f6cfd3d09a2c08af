namespace ML.Remoting
{
	/// <summary>
	/// A component the service host creates, initialises, publishes for remoting and uninitialises
	/// on exit.
	/// </summary>
	public interface IRemotingComponent
	{
		bool Init( string configDir );

		void UnInit();
	}
}
