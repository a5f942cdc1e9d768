/*
 * Presents an HttpResponseBase output stream as a write-only WrapperStream whose CanWrite turns
 * false once the client disconnects, and which ends the response when closed or disposed.
 */
using System.Web;
using System.IO;

namespace Diamond.FileStorage
{
    internal sealed class ResponseBaseWrapperStream : WrapperStream
    {
        private readonly HttpResponseBase m_Context;

        public ResponseBaseWrapperStream(HttpResponseBase response)
            : base(response.OutputStream, FileAccess.Write, -1)
        {
            m_Context = response;
        }

        protected override bool Connected
        {
            get { return m_Context.IsClientConnected; }
        }

        public override void Close()
        {
            m_Context.End();
            base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            m_Context.End();
            base.Dispose(disposing);
        }
    }
}
