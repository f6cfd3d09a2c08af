/*
 * Presents a .NET Stream as a COM IStream so native code can read, write, seek, stat and copy it.
 * Each call forwards to the wrapped stream and, when the caller passes a non-zero pointer, writes
 * the count or position there. Revert and Clone throw NotImplementedException, and region locking
 * throws a COMException. Close closes the wrapped stream, while Dispose leaves it open.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace StreamHelper
{
    public class ManagedIStream : IStream, IDisposable
    {
        /// <summary>
        /// The wrapped stream; every forwarding call works on it and shares its position.
        /// </summary>
        System.IO.Stream origStream;
        public ManagedIStream(System.IO.Stream strm)
        {
            if (strm == null)
            {
                // A null stream is refused at construction, so later calls do not have to check
                // for one.
                throw new ArgumentNullException("Stream cannot be NULL");
            }
            origStream = strm;
        }

        // ISequentialStream Interface
        public virtual void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            if (origStream == null)
            {
                throw new ObjectDisposedException("Stream already disposed");
            }
            // The count goes out as 32 bits and may be less than cb; it is 0 at the end, which is
            // how a reading loop such as LibSpamHelper's knows to stop.
            if (pcbRead == IntPtr.Zero)
            {
                origStream.Read(pv, 0, cb);
            }
            else
            {
                System.Runtime.InteropServices.Marshal.WriteInt32(pcbRead, origStream.Read(pv, 0, cb));
            }
        }

        public virtual void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            int pos;
            if (origStream == null)
            {
                throw new ObjectDisposedException("Stream already disposed");
            }
            if (pcbWritten == IntPtr.Zero)
            {
                origStream.Write(pv, 0, cb);
            }
            else
            {
                // The written count is taken from the change in Position, which needs a seekable
                // stream.
                pos = (int)origStream.Position;
                origStream.Write(pv, 0, cb);
                System.Runtime.InteropServices.Marshal.WriteInt32(pcbWritten, (int)(origStream.Position - pos));
            }
        }

        // IStream Interface
        public virtual void Seek(Int64 dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            if (origStream == null)
            {
                throw new ObjectDisposedException("Stream already disposed");
            }
            if (plibNewPosition == IntPtr.Zero)
            {
                // IStream's seek origins 0, 1 and 2 share their values with SeekOrigin.Begin,
                // Current and End, so a plain cast maps them.
                origStream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            }
            else
            {
                // The new position is written as 64 bits.
                System.Runtime.InteropServices.Marshal.WriteInt64(plibNewPosition, origStream.Seek(dlibMove, (SeekOrigin)dwOrigin));
            }
        }

        public virtual void SetSize(Int64 libNewSize)
        {
            if (origStream == null)
            {
                throw new ObjectDisposedException("Stream already disposed");
            }
            origStream.SetLength(libNewSize);
        }

        public virtual void CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm, Int64 cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            IntPtr pcbWrittenActual;
            int pcbWrittenActualValue;
            int read;
            byte[] buffer;
            int tooread;


            if (origStream == null)
            {
                throw new ObjectDisposedException("Stream already disposed");
            }

            // A caller asks for a large count to copy the whole stream, so no more than what is left
            // is read.
            tooread = (int)Math.Min(cb, origStream.Length - origStream.Position);
            // The whole amount is buffered at once: with cb 1000 and 300 bytes left, tooread is
            // 300 and the buffer holds 300 bytes.
            buffer = new byte[tooread]; // array to store stream object in
            pcbWrittenActual = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(int)));
            read = origStream.Read(buffer, 0, tooread);
            // Only the bytes the single Read returned are passed on, and the target's written
            // count is then reported as both the read and the written count.
            pstm.Write(buffer, read, pcbWrittenActual);
            pcbWrittenActualValue = System.Runtime.InteropServices.Marshal.ReadInt32(pcbWrittenActual);
            if (pcbRead != IntPtr.Zero)
            {
                // The counts go out as 64-bit values.
                System.Runtime.InteropServices.Marshal.WriteInt64(pcbRead, pcbWrittenActualValue);
            }
            if (pcbWritten != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.WriteInt64(pcbWritten, pcbWrittenActualValue);
            }
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pcbWrittenActual);
        }

        public virtual void Commit(int grfCommitFlags)
        {
            if (origStream == null)
            {
                throw new ObjectDisposedException("Stream already disposed");
            }
            // Commit only flushes; grfCommitFlags is not used.
            origStream.Flush();
        }

        public virtual void Revert()
        {
            throw new NotImplementedException("Method not implemented in .net wrapper");
        }

        public virtual void LockRegion(Int64 libOffset, Int64 cb, int dwLockType)
        {
            const int STG_E_INVALIDFUNCTION = -2147287039;
            // Region locking is refused with this storage error code instead of being emulated.
            throw (new COMException("Method not supported in .net wrapper", STG_E_INVALIDFUNCTION));
        }

        public virtual void UnlockRegion(Int64 libOffset, Int64 cb, int dwLockType)
        {
            const int STG_E_INVALIDFUNCTION = -2147287039;
            throw (new COMException("Method not supported in .net wrapper", STG_E_INVALIDFUNCTION));
        }

        public virtual void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            if (origStream == null)
            {
                throw new ObjectDisposedException("Stream already disposed");
            }
            // The type, mode and locks are fixed values whatever the wrapped stream allows; only
            // the size is read from it, and grfStatFlag is not used.
            const int STGTY_STREAM = 2;
            const int STGM_READWRITE = 2;
            const int LOCK_EXCLUSIVE = 2;
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatstg.type = STGTY_STREAM;
            pstatstg.cbSize = origStream.Length;
            pstatstg.grfMode = STGM_READWRITE;
            pstatstg.grfLocksSupported = LOCK_EXCLUSIVE;
        }

        public virtual void Clone(out IStream ppstm)
        {
            throw new NotImplementedException("Method not implemented in .net wrapper");
        }

        public virtual void Close()
        {
            // The reference is kept after closing, so later calls still reach the closed stream.
            System.IO.Stream s = origStream;
            if (s != null)
            {
                s.Close();
            }
        }

        /// <summary>
        /// Does nothing, so disposing the wrapper leaves the wrapped stream open; only Close closes
        /// it.
        /// </summary>
        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
