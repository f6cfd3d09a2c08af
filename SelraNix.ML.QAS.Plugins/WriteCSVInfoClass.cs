/*
 * Holds the target log file name and the line to write there.
 */
namespace SelraNix.ML.QAS.Plugins
{
    internal class WriteCSVInfoClass
    {
        public string LogFileName;
        public string LogLine;
    }
}
