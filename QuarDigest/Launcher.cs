/*
 * Holds the program entry point; Main takes its arguments and returns without doing anything.
 */
namespace QuarDigest
{
	class Launcher
	{
		static void Main( string[] args )
		{
		}
	}
}
