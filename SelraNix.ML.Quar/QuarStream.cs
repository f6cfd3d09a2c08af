/*
 * Opens the named file for reading and writing, and creates it if it is missing.
 */
using System.IO;

namespace SelraNix.ML.Quar
{
    public class QuarStream : FileStream
    {
        public QuarStream(string fname)
            : base(fname,FileMode.OpenOrCreate)
        {
        }
    }
}
