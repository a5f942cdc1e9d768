/*
 * Serves a stored file over HTTP: each request is turned into a file description, checked against
 * the storage manager, given response headers and then streamed to the client.
 */
using System;
using System.Web;

namespace Diamond.FileStorage
{
    /// <summary>
    /// WEB请求处理
    /// </summary>
    public abstract class WebHandler:IHttpHandler
    {
        /// <summary>
        /// 获取文件管理器
        /// </summary>
        protected abstract IStorageManager StorageManager { get; }

        /// <summary>
        /// 是否可复用
        /// </summary>
        public virtual Boolean IsReusable
        {
            // False tells ASP.NET not to reuse an instance for another request.
            get { return false; }
        }

        /// <summary>
        /// 请求
        /// </summary>
        /// <param name="context"></param>
        public virtual void ProcessRequest(HttpContext context)
        {
            FileOption item = WebHelper.CreateDownloadFileOption(context.Request);
            this.Download(item, context);
        }

        /// <summary>
        /// 下载
        /// </summary>
        /// <param name="file"></param>
        /// <param name="context"></param>
        protected virtual void Download(FileOption file, HttpContext context)
        {
            IStorageManager manager = this.StorageManager;
            // Returns 503 when no manager is available, and 404 when the request names no file or
            // the ID is unknown.
            if (manager == null)
            {
                context.Response.StatusCode = 503;
                return;
            }
            if (file == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            FileOption fileOption = manager.GetFileOption(file.ID);
            if ((fileOption == null) || (fileOption.ID != file.ID))
            {
                context.Response.StatusCode = 404;
                return;
            }
            // Stored details fill the request's option, and a stored size of zero or more replaces
            // the size the request carried.
            file.Merge(fileOption);
            if (fileOption.FileSize >= 0)
            {
                file.FileSize = fileOption.FileSize;
            }
            // Range headers are read only when the caller has not set a custom range.
            if (!file.IsCustomizeRange)
            {
                WebHelper.ReadHttpHeaders(file, context.Request.Headers);
            }
            WebHelper.AppendHeader(context.Response, file);
            manager.Download(file, WebHelper.CreateWrapperStream(context.Response));
            // Ends the response once the manager has written the file.
            context.Response.End();
        }
    }
}
