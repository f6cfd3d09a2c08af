using System.IO;

namespace StreamHelper
{
	/// <summary>A COM stream over a .NET stream: LibSpamNET's MangIStream under the name the site uses.</summary>
	public class ManagedIStream : MangIStream
	{
		public ManagedIStream(Stream stream)
			: base(stream)
		{
		}
	}
}
