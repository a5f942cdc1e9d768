/*
 * Bridges ASP.NET requests and responses to FileOption. It builds upload options from posted files
 * and download options from a query-string ID plus the Range and If-Range headers. It also wraps
 * responses as streams and writes download headers for full or ranged responses. Each request,
 * response and posted-file member has one overload for the concrete System.Web class and one for
 * its Base abstraction, with the same logic. A ranged download runs ReadHttpHeaders to set offset
 * and length, then AppendHeader for the 206 status and Content-Range, then the copy, which uses
 * the same offset and length.
 */
using System;
using System.IO;
using System.Web;
using System.Collections.Specialized;

namespace Diamond.FileStorage
{
public static class WebHelper
{
    /// <summary>
    /// Upload options start with ID 0 and keep only the part of the client file name after the last
    /// directory separator, so a full client path becomes a bare name.
    /// </summary>
    public static FileOption CreateUploadFileOption(this HttpPostedFile file)
    {
        if (file == null) throw new ArgumentNullException("file");
        var fo = new FileOption(0);
        fo.ContentType = file.ContentType;
        fo.FileName = Path.GetFileName(file.FileName);
        fo.FileSize = file.ContentLength;
        return fo;
    }

    public static FileOption CreateUploadFileOption(this HttpPostedFileBase file)
    {
        if (file == null) throw new ArgumentNullException("file");
        var fo = new FileOption(0);
        fo.ContentType = file.ContentType;
        fo.FileName = Path.GetFileName(file.FileName);
        fo.FileSize = file.ContentLength;
        return fo;
    }

    public static FileOption CreateDownloadFileOption(this HttpRequest request, string querystring)
    {
        if (request == null) throw new ArgumentNullException("request");
        if (string.IsNullOrEmpty(querystring)) throw new ArgumentNullException("querystring");
        var ID = Functions.TryReadInt64(request.QueryString, querystring);
        var fo = new FileOption(ID);
        ReadHttpHeaders(fo, request.Headers);
        return fo;
    }

    public static FileOption CreateDownloadFileOption(this HttpRequest request, long ID)
    {
        if (request == null) throw new ArgumentNullException("request");
        var fo = new FileOption(ID);
        ReadHttpHeaders(fo, request.Headers);
        return fo;
    }

    /// <summary>
    /// Tries the query keys in order and keeps the first positive value, so "?id=0&amp;fid=42"
    /// yields 42; with none found the ID stays 0.
    /// </summary>
    public static FileOption CreateDownloadFileOption(this HttpRequest request)
    {
        if (request == null) throw new ArgumentNullException("request");
        var ID = 0L;
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "file");
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "fileid");
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "id");
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "fid");
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "idfile");
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "file_id");
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "id_file");
        var fo = new FileOption(ID);
        ReadHttpHeaders(fo, request.Headers);
        return fo;
    }

    public static FileOption CreateDownloadFileOption(this HttpRequestBase request, string querystring)
    {
        if (request == null) throw new ArgumentNullException("request");
        if (string.IsNullOrEmpty(querystring)) throw new ArgumentNullException("querystring");
        var ID = Functions.TryReadInt64(request.QueryString, querystring);
        var fo = new FileOption(ID);
        ReadHttpHeaders(fo, request.Headers);
        return fo;
    }

    public static FileOption CreateDownloadFileOption(this HttpRequestBase request, long ID)
    {
        if (request == null) throw new ArgumentNullException("request");
        var fo = new FileOption(ID);
        ReadHttpHeaders(fo, request.Headers);
        return fo;
    }

    public static FileOption CreateDownloadFileOption(this HttpRequestBase request)
    {
        if (request == null) throw new ArgumentNullException("request");
        var ID = 0L;
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "file");
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "fileid");
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "id");
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "fid");
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "idfile");
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "file_id");
        if (ID <= 0) ID = Functions.TryReadInt64(request.QueryString, "id_file");
        var fo = new FileOption(ID); 
        ReadHttpHeaders(fo, request.Headers);
        return fo;
    }

    public static Stream CreateWrapperStream(this HttpResponse response)
    {
        if (response == null) throw new ArgumentNullException("response");
        return new ResponseWrapperStream(response); 
    }

    public static Stream CreateWrapperStream(this HttpResponseBase response)
    {
        if (response == null) throw new ArgumentNullException("response");
        return new ResponseBaseWrapperStream(response); 
    }

    /// <summary>
    /// A failure to clear headers, as once they are sent, is ignored. Buffering and kernel caching
    /// are switched off so copied chunks go straight to the client. The status is 206 only for a
    /// resumable transfer with a custom range, otherwise 200. A missing content type becomes
    /// application/octet-stream.
    /// </summary>
    public static void AppendHeader(this HttpResponse response, FileOption file)
    {
        if (response == null) throw new ArgumentNullException("response");
        if (file == null) return;
        try { response.ClearHeaders(); } catch { } // no problem
        response.Buffer = false;
        response.BufferOutput = false;
        response.DisableKernelCache();
        WriteHttpHeaders(file, response.AppendHeader);
        var ContentType = file.ContentType;
        if (string.IsNullOrEmpty(ContentType)) ContentType = "application/octet-stream";
        response.ContentType = ContentType;
        response.StatusCode = file.TransferResumable && file.IsCustomizeRange ? 206 : 200;
    }

    public static void AppendHeader(this HttpResponseBase response, FileOption file)
    {
        if (response == null) throw new ArgumentNullException("response");
        if (file == null) return;
        try { response.ClearHeaders(); } catch { } // no problem
        response.Buffer = false;
        response.BufferOutput = false;
        response.DisableKernelCache();
        WriteHttpHeaders(file, response.AppendHeader);
        var ContentType = file.ContentType;
        if (string.IsNullOrEmpty(ContentType)) ContentType = "application/octet-stream";
        response.ContentType = ContentType;
        response.StatusCode = file.TransferResumable && file.IsCustomizeRange ? 206 : 200;
    }

    /// <summary>
    /// Stores If-Range, quotes stripped, as the resumable tag and parses only the first range of a
    /// bytes Range header. "bytes=100-199" splits into bytes, 100 and 199 and gives offset 100,
    /// length 100. "bytes=500-" gives offset 500 and leaves the length. "bytes=-500" is a suffix:
    /// only when FileSize is already positive does it give offset FileSize-500, length 500.
    /// </summary>
    public static void ReadHttpHeaders(this FileOption file, NameValueCollection httpheaders)
    {
        if (file == null) throw new ArgumentNullException("file");
        if (httpheaders == null) throw new ArgumentNullException("httpheaders");
        if (httpheaders.Count <= 0) return;
        var ifrange = Functions.GetSafeString(httpheaders["If-Range"]);
        var range = Functions.GetSafeString(httpheaders["Range"]);
        file.TransferResumableTag = ifrange;
        var rangelen = range != null ? range.Length : 0;
        // More than 6 characters means something follows "bytes=".
        if (rangelen > 6)
        {
            var values = range.Split('=', '-', ',', '/');
            var n = values != null ? values.Length : 0;
            if (n > 1 && string.Equals(values[0], "bytes", StringComparison.OrdinalIgnoreCase))
            {
                var v = new long[] { 0, 0, 0 };
                // Parts beyond the first three after the unit, such as the later range in
                // "bytes=0-1,5-9", are ignored. Zero, negative or non-numeric parts stay 0.
                if ((n -= 1) > 3) n = 3; // max-length
                while (--n >= 0)
                {
                    var s = values[n + 1];
                    if (s != null && s.Length > 0)
                    {
                        long value;
                        if (long.TryParse(s, out value))
                        {
                            if (value > 0) v[n] = value;
                        }
                    }
                }
                if (values[1].Length == 0) // suffix: the last v[1] bytes, once the size is known
                {
                    if (file.FileSize > 0 && v[1] > 0) { file.TransferOffset = file.FileSize - v[1]; file.TransferLength = v[1]; }
                    return;
                }
                file.TransferOffset = v[0];
                // An end not above the start leaves TransferLength unchanged.
                if (v[1] > v[0]) file.TransferLength = v[1] - v[0] + 1;
            }
        }
    }

    public static void WriteHttpHeaders(this FileOption file, NameValueCollection httpheaders)
    {
        if (file == null) throw new ArgumentNullException("file");
        if (httpheaders == null) throw new ArgumentNullException("httpheaders");
        WriteHttpHeaders(file, httpheaders.Add);
    }

    /// <summary>
    /// CorrectCustomizeRange runs before anything is read, so the headers use the range as it
    /// stands after that call.
    /// </summary>
    private static void WriteHttpHeaders(this FileOption file, Action<string, string> addheader)
    {
        file.CorrectCustomizeRange();
        var FileName = file.FileName;
        // Without a name, the ID is used as the download file name.
        if (string.IsNullOrEmpty(FileName)) FileName = file.ID.ToString();
        if (!string.IsNullOrEmpty(file.ContentType)) addheader("Content-Type", file.ContentType);
        addheader("Content-Disposition", "attachment; filename=" + FileName);
        // Written in the HTTP date layout and only for years 1000 to 3000, which skips unset
        // values such as DateTime.MinValue.
        if (Functions.IsValidDate(file.LastWriteTime)) addheader("Last-Modified", file.LastWriteTime.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss") + " GMT");
        // Non-resumable downloads refuse ranges and announce the full size.
        if (!file.TransferResumable)
        {
            addheader("Accept-Ranges", "none");
            if (file.FileSize > 0) addheader("Content-Length", file.FileSize.ToString());
        }
        else
        {
            addheader("Connection", "Keep-Alive");
            addheader("Accept-Ranges", "bytes");
            // The tag read from If-Range is sent back, quoted, as the ETag.
            if (!string.IsNullOrEmpty(file.TransferResumableTag)) addheader("ETag", "\"" + file.TransferResumableTag + "\"");
            if (!file.IsCustomizeRange)
            {
                if (file.FileSize > 0) addheader("Content-Length", file.FileSize.ToString());
            }
            else
            {
                if (file.TransferLength > 0) addheader("Content-Length", file.TransferLength.ToString());
                // Content-Range uses an inclusive end: offset 100 and length 100 of a 1000-byte
                // file give "bytes 100-199/1000". The end and the total are left out when unknown.
                var range = new System.Text.StringBuilder(64);
                range.Append("bytes ");
                range.Append(file.TransferOffset);
                range.Append('-');
                if (file.TransferLength > 0) range.Append(file.TransferLength + file.TransferOffset - 1);
                if (file.FileSize > 0)
                {
                    range.Append('/');
                    range.Append(file.FileSize);
                }
                addheader("Content-Range", range.ToString());
            }
        }
    }
}
}
