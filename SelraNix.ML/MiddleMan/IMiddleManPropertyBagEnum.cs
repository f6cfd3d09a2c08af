namespace SelraNix.ML.MiddleMan
{
	/// <summary>
	/// Enumerates the scanning engine's property bag for one item. Next returns an empty name at the
	/// end of the bag; the name is never null.
	/// </summary>
	public interface IMiddleManPropertyBagEnum
	{
		void Reset();

		void Next( out string name, out object value );
	}
}
