/*
 * Appends one line to the file at the given path, tracing the line before and after writing.
 */
namespace SelraNix.ML.QAS.Plugins
{
    using System.Diagnostics;
    using System.IO;

    internal class CsvWriterService : ICsvWriterService
    {
        private const string CATEGORY = "QAS.WriteCSV";

        public void Write(string fullPath, string logLine)
        {
            Trace.WriteLine("wcsv.LogLine: " + logLine, CATEGORY);

            // Append mode keeps earlier lines and creates a missing file; the file is closed after
            // every call.
            using (StreamWriter outputFile = new StreamWriter(fullPath, true))
            {
                outputFile.WriteLine(logLine);
            }

            Trace.WriteLine("Log line was written to the log file.", CATEGORY);
        }
    }
}
