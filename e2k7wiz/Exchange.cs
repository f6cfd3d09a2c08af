namespace E2007Install
{
	/// <summary>The Exchange versions of the configuration's modexch value that the wizard configures.</summary>
	public enum Exchange
	{
		E2K7 = 3,
		E2K10 = 4
	}
}
