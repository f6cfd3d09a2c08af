/*
 * Entry point: only constructs a DigestPlugin and discards it.
 */
namespace MEDigest
{
    class Launcher
    {
        static void Main(string[] args)
        {
            new DigestPlugin();
        }
    }
}
