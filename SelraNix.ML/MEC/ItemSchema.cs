namespace MEC
{
	/// <summary>
	/// The item property keys, under the name some plug-ins use.
	/// </summary>
	public class ItemSchema : SelraNix.ML.ItemSchema
	{
	}
}
