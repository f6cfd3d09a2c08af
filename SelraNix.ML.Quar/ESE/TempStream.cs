using System;
using System.IO;

namespace ESE
{
    /// <summary>
    /// A FileStream whose file is removed when the stream is closed or disposed, so callers must
    /// keep it open while they still need the data.
    /// </summary>
    public class TempStream : FileStream
    {
        /// <summary>
        /// 10 * 1024 = 10240 bytes of buffer; the file is opened with no sharing, so no other
        /// handle can open it meanwhile.
        /// </summary>
        private const int BUFFER = 10 * 1024; //10kb

        /// <summary>
        /// Initializes a new instance of the <see cref="TempStream"/> class.
        /// </summary>
        public TempStream()
            : base(Path.GetTempFileName(), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, BUFFER,
                   FileOptions.DeleteOnClose)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TempStream"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        public TempStream(string path)
            : base(Path.Combine(path, Guid.NewGuid().ToString() + ".dat"), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                   FileShare.None, BUFFER, FileOptions.DeleteOnClose)
        {
        }
    }
}
