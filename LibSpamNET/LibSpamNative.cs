using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LibSpamNET
{
    /// <summary>
    /// One table of the native token database: the tokens of the messages given to it, with their
    /// counts, until a flush adds them to its token file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct LibSpamTable
    {
        private IntPtr tokens;

        public void extractTokens(sbyte* text, uint length)
        {
            fixed (LibSpamTable* table = &this)
            {
                LibSpamHelper.LibSpamTableExtract(table, text, length);
            }
        }
    }

    /// <summary>
    /// The native token database: its ham table and its spam table.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct LibSpamNative
    {
        public LibSpamTable _HAM;
        public LibSpamTable _SPAM;
    }

    public partial class LibSpamHelper
    {
        /// <summary>
        /// A token database whose flush adds the ham and spam tokens to the given files.
        /// </summary>
        public unsafe LibSpamHelper(string hamfile, string spamfile)
        {
            this.hamfile = hamfile;
            this.spamfile = spamfile;
            lsnative = LibSpamCreate();
        }

        public void extractHAMTokens(Stream email)
        {
            Extract(email, true);
        }

        public void extractSPAMTokens(Stream email)
        {
            Extract(email, false);
        }

        /// <summary>
        /// Reads the message through its IStream and tokenizes it into the ham or spam table.
        /// </summary>
        private unsafe void Extract(Stream email, bool ham)
        {
            StreamHelper.ManagedIStream stream = new StreamHelper.ManagedIStream(email);
            MemoryStream text = new MemoryStream();
            byte[] buffer = new byte[8192];
            IntPtr read = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                do
                {
                    stream.Read(buffer, buffer.Length, read);
                    text.Write(buffer, 0, Marshal.ReadInt32(read));
                }
                while (Marshal.ReadInt32(read) > 0);
            }
            finally
            {
                Marshal.FreeHGlobal(read);
            }
            byte[] bytes = text.ToArray();
            if (bytes.Length == 0)
                return;
            fixed (byte* message = bytes)
            {
                LibSpamTableExtract(ham ? &lsnative->_HAM : &lsnative->_SPAM, (sbyte*)message, (uint)bytes.Length);
            }
        }

        private unsafe void DestroyNative()
        {
            if (lsnative != null)
            {
                LibSpamDestroy(lsnative);
                lsnative = null;
            }
        }

        [DllImport("libspam")]
        private static extern unsafe LibSpamNative* LibSpamCreate();

        [DllImport("libspam")]
        private static extern unsafe void LibSpamDestroy(LibSpamNative* native);

        [DllImport("libspam")]
        internal static extern unsafe void LibSpamTableExtract(LibSpamTable* table, sbyte* text, uint length);

        [DllImport("libspam")]
        private static extern unsafe int LibSpamAPIFlush(LibSpamNative* native, sbyte* hamFile, sbyte* spamFile);

        [DllImport("kernel32")]
        private static extern unsafe int lstrlenA(sbyte* text);
    }
}
