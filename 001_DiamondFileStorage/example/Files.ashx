<%@ WebHandler Language="C#" Class="FilesHandler" %>

using System;
using System.Web;
using Diamond.FileStorage;

/// <summary>
/// GET ?id=N downloads a file (a Range header is honoured), POST ?id=N with
/// a multipart file uploads it, DELETE ?id=N deletes it.
/// </summary>
public class FilesHandler : WebHandler
{
    private static readonly StorageManager Manager = new StorageManager();

    protected override IStorageManager StorageManager
    {
        get { return Manager; }
    }

    public override void ProcessRequest(HttpContext context)
    {
        var request = context.Request;
        var response = context.Response;
        switch (request.HttpMethod)
        {
            case "POST":
            {
                if (request.Files.Count == 0)
                {
                    response.StatusCode = 400;
                    return;
                }
                var file = request.Files[0].CreateUploadFileOption();
                file.ID = request.CreateDownloadFileOption().ID;
                try
                {
                    Manager.Upload(file, request.Files[0].InputStream);
                }
                catch (ArgumentException)
                {
                    response.StatusCode = 400;
                    return;
                }
                response.ContentType = "text/plain";
                response.Write(file.ID);
                return;
            }
            case "DELETE":
                Manager.Delete(request.CreateDownloadFileOption());
                return;
            default:
                base.ProcessRequest(context);
                return;
        }
    }
}
