namespace e2k7
{
	/// <summary>The wizard's name for ExchangeSetupHelper.</summary>
	public class hlp : Exchange2007Setup.ExchangeSetupHelper
	{
	}

	/// <summary>The wizard's name for SetupFeatureDetector.</summary>
	public class xs2knfo : Exchange2007Setup.SetupFeatureDetector
	{
	}
}
