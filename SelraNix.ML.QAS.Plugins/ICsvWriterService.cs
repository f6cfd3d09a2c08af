/*
 * Contract for appending one line of text to a file path.
 */
namespace SelraNix.ML.QAS.Plugins
{
    public interface ICsvWriterService
    {
        void Write(string filepath, string logLine);
    }
}
