namespace ML.Svc
{
	/// <summary>
	/// The service host that runs the service plug-ins. Plug-ins only keep it.
	/// </summary>
	public interface IServiceHost
	{
	}

	/// <summary>
	/// A plug-in the service host creates, initialises with itself, starts and stops on exit.
	/// </summary>
	public interface IServicePlugin
	{
		string GetPluginName();

		bool Init( IServiceHost host );

		bool Start();

		void Stop();
	}
}
