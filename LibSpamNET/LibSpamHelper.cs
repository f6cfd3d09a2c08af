/*
 * Wraps a native spam/ham token store reached through the lsnative pointer. Each string message is
 * copied to an unmanaged ANSI buffer, handed to the native ham or spam tokenizer, and freed after
 * the call returns. flush passes both stored file names to the native flush routine and reports
 * success when it returns zero. Disposal runs through Dispose(bool), which calls DestroyNative
 * when disposing and FinalizeNative otherwise.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LibSpamNET
{
    public partial class LibSpamHelper : IDisposable
    {
        unsafe LibSpamNative* lsnative;
        string spamfile;
        string hamfile;

        ~LibSpamHelper() { Dispose(false); }

        private void FinalizeNative()
        {
            Dispose();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool flush()
        {
            int error;
            IntPtr hamfilestr;
            IntPtr spamfilestr;

            hamfilestr = Marshal.StringToHGlobalAnsi(this.hamfile);
            spamfilestr = Marshal.StringToHGlobalAnsi(this.spamfile);
            // The native call must finish before the buffers are freed below, because it receives
            // raw pointers into them.
            error = LibSpamAPIFlush(lsnative, (sbyte*)(hamfilestr.ToPointer()), (sbyte*)(spamfilestr.ToPointer()));
            Marshal.FreeHGlobal(hamfilestr);
            Marshal.FreeHGlobal(spamfilestr);

            return error == 0;
        }


        [Obsolete("Please use extractHAMTokens(Stream email)")]
        public unsafe void extractHAMTokens(string msg)
        {
            IntPtr msgptr;
            sbyte* msgunsafe;

            msgptr = Marshal.StringToHGlobalAnsi(msg);
            msgunsafe = (sbyte*)(msgptr.ToPointer());
            // The length comes from lstrlenA on the converted buffer, so it counts ANSI bytes up
            // to the terminating null, not the string's characters.
            lsnative->_HAM.extractTokens(msgunsafe, (uint)lstrlenA(msgunsafe));
            Marshal.FreeHGlobal(msgptr);
        }


        [Obsolete("Please use extractSPAMTokens(Stream email)")]
        public unsafe void extractSPAMTokens(string msg)
        {
            IntPtr msgptr;
            sbyte* msgunsafe;

            msgptr = Marshal.StringToHGlobalAnsi(msg);
            msgunsafe = (sbyte*)(msgptr.ToPointer());
            lsnative->_SPAM.extractTokens(msgunsafe, (uint)lstrlenA(msgunsafe));
            Marshal.FreeHGlobal(msgptr);
            // frees the memory of unmanaged char* string
        }



        protected virtual void Dispose(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DestroyNative();
            }
            else
            {
                // FinalizeNative calls the public Dispose, so the finalizer path also reaches
                // Dispose(true) and DestroyNative.
                FinalizeNative();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
