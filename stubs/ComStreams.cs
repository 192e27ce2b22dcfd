// Stand-ins for the host's COM storage objects: a stream (UCOMIStream over a MemoryStream) and a
// property bag, as a frame hands them to a DTM to save and load it.
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using Jigfdt.COMInterop;

namespace FdtHost
{
    public class ComStream : UCOMIStream
    {
        private readonly MemoryStream _Stream;

        public ComStream() : this(new byte[0]) { }

        public ComStream(byte[] data)
        {
            _Stream = new MemoryStream();
            _Stream.Write(data, 0, data.Length);
            _Stream.Position = 0;
        }

        public byte[] ToArray() { return _Stream.ToArray(); }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = _Stream.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, read);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            _Stream.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, cb);
        }

        /// <summary>
        /// This stub sets only type and size and ignores grfStatFlag, unlike a COM IStream, whose
        /// Stat honours that flag.
        /// </summary>
        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG();
            pstatstg.type = 2;
            pstatstg.cbSize = _Stream.Length;
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long position = _Stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, position);
        }

        public void SetSize(long libNewSize) { _Stream.SetLength(libNewSize); }

        public void CopyTo(UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            byte[] buffer = new byte[cb];
            int read = _Stream.Read(buffer, 0, (int)cb);
            pstm.Write(buffer, read, pcbWritten);
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt64(pcbRead, read);
        }

        public void Commit(int grfCommitFlags) { _Stream.Flush(); }

        public void Revert() { throw new NotSupportedException("A memory stream has no transaction to revert."); }

        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException("A memory stream has no regions to lock."); }

        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException("A memory stream has no regions to lock."); }

        public void Clone(out UCOMIStream ppstm)
        {
            ComStream clone = new ComStream(_Stream.ToArray());
            clone._Stream.Position = _Stream.Position;
            ppstm = clone;
        }
    }

    public class PropertyBag : UCOMIPropertyBag
    {
        private readonly Hashtable _Properties = new Hashtable();

        /// <summary>
        /// An unwritten name gives null here, unlike a COM property bag, whose Read fails for an
        /// unknown property.
        /// </summary>
        public void Read(string pszPropName, out object pVar, UCOMIErrorLog pErrorLog)
        {
            pVar = _Properties[pszPropName];
        }

        public void Write(string pszPropName, ref object pVar)
        {
            _Properties[pszPropName] = pVar;
        }
    }
}
