/*
 * Wraps another stream and forwards its Stream members to it, adding an access mask and an
 * optional length cap on top. CanRead and CanWrite require the matching FileAccess flag, a true
 * Connected value that subclasses can override, and the base stream's own capability. Length
 * reports the smaller of the cap and the base length when a positive cap is set. Closing or
 * disposing the wrapper also closes or disposes the base stream, so the wrapper owns that stream's
 * lifetime.
 */
using System;
using System.IO;
using System.Runtime.Remoting;

namespace Diamond.FileStorage
{
    public class WrapperStream : Stream
    {
        private readonly Stream m_BaseStream;
        private readonly FileAccess m_Access;
        /// <summary>
        /// Upper bound reported by Length; zero or a negative value means no cap.
        /// </summary>
        private readonly Int64 m_Length;

        public WrapperStream(Stream basestream, FileAccess access, Int64 length = -1)
        {
            if (basestream == null)
            {
                throw new ArgumentNullException("basestream");
            }

            m_BaseStream = basestream;
            m_Access = access;
            m_Length = length;
        }

        public Stream BaseStream
        {
            get { return m_BaseStream; }
        }

        /// <summary>
        /// Subclasses override this so CanRead and CanWrite turn false once the peer is gone; here
        /// it is always true.
        /// </summary>
        protected virtual bool Connected
        {
            get { return true; }
        }

        public override IAsyncResult BeginRead(Byte[] buffer, Int32 offset, Int32 count, AsyncCallback callback, Object state)
        {
            return m_BaseStream.BeginRead(buffer, offset, count, callback, state);
        }

        public override IAsyncResult BeginWrite(Byte[] buffer, Int32 offset, Int32 count, AsyncCallback callback, Object state)
        {
            return m_BaseStream.BeginWrite(buffer, offset, count, callback, state);
        }

        /// <summary>
        /// FileAccess.Read and FileAccess.Write are bit flags, so ReadWrite passes both this check
        /// and the one in CanWrite.
        /// </summary>
        public override Boolean CanRead
        {
            get { return ((m_Access & FileAccess.Read) > 0) && Connected && m_BaseStream.CanRead; }
        }

        public override Boolean CanWrite
        {
            get { return ((m_Access & FileAccess.Write) > 0) && Connected && m_BaseStream.CanWrite; }
        }

        public override Boolean CanSeek
        {
            get { return m_BaseStream.CanSeek; }
        }

        public override Boolean CanTimeout
        {
            get { return m_BaseStream.CanTimeout; }
        }

        /// <summary>
        /// Closes the wrapped stream before the base Stream close runs.
        /// </summary>
        public override void Close()
        {
            m_BaseStream.Close();
            base.Close();
        }

        public override ObjRef CreateObjRef(Type requestedType)
        {
            return m_BaseStream.CreateObjRef(requestedType);
        }

        protected override void Dispose(Boolean disposing)
        {
            m_BaseStream.Dispose();
            base.Dispose(disposing);
        }

        public override Int32 EndRead(IAsyncResult asyncResult)
        {
            return m_BaseStream.EndRead(asyncResult);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            m_BaseStream.EndWrite(asyncResult);
        }

        public override void Flush()
        {
            m_BaseStream.Flush();
        }

        /// <summary>
        /// Hash code and ToString come from the wrapped stream, so a wrapper hashes and prints like
        /// the stream it wraps.
        /// </summary>
        public override Int32 GetHashCode()
        {
            return m_BaseStream.GetHashCode();
        }

        public override Object InitializeLifetimeService()
        {
            return m_BaseStream.InitializeLifetimeService();
        }

        public override Int64 Length
        {
            get
            {
                // Without a positive cap the base length is returned as is, including any
                // exception the base stream throws.
                if (m_Length <= 0)
                {
                    return m_BaseStream.Length;
                }

                // With a cap of 100, a base length of 40 gives 40 and a base length of 250 gives
                // 100.
                try
                {
                    var length = m_BaseStream.Length;
                    if (length > 0)
                    {
                        return length < m_Length ? length : m_Length;
                    }
                }
                catch { }
                // Reached when the base stream throws while reporting its length or reports zero,
                // so the cap stands in for the length.
                return m_Length;
            }
        }

        public override Int64 Position
        {
            get { return m_BaseStream.Position; }
            set { m_BaseStream.Position = value; }
        }

        /// <summary>
        /// Reads and writes pass straight to the base stream without consulting the access mask or
        /// Connected; only CanRead and CanWrite reflect those.
        /// </summary>
        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            return m_BaseStream.Read(buffer, offset, count);
        }

        public override Int32 ReadByte()
        {
            return m_BaseStream.ReadByte();
        }

        public override Int32 ReadTimeout
        {
            get { return m_BaseStream.ReadTimeout; }
            set { m_BaseStream.ReadTimeout = value; }
        }

        public override Int64 Seek(Int64 offset, SeekOrigin origin)
        {
            return m_BaseStream.Seek(offset, origin);
        }

        public override void SetLength(Int64 value)
        {
            m_BaseStream.SetLength(value);
        }

        public override String ToString()
        {
            return m_BaseStream.ToString();
        }

        public override void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            m_BaseStream.Write(buffer, offset, count);
        }

        public override void WriteByte(Byte value)
        {
            m_BaseStream.WriteByte(value);
        }

        public override Int32 WriteTimeout
        {
            get { return m_BaseStream.WriteTimeout; }
            set { m_BaseStream.WriteTimeout = value; }
        }
    }
}
