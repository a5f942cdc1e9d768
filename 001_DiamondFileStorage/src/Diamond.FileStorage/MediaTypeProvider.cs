/*
 * Maps file extensions to media type strings through a name dictionary whose base is built with
 * true. The constructor leaves the map empty, so LoadDefaults must be called before lookups give
 * anything.
 */
using System;

namespace Diamond.FileStorage
{
public class MediaTypeProvider : NameDictionary<String>, IMediaTypeProvider
{
    public MediaTypeProvider() : base(true) { }

    /// <summary>
    /// Virtual so a subclass can add or replace entries. The tests expect lookups to ignore case,
    /// so ".PNG" finds ".png".
    /// </summary>
    public virtual void LoadDefaults()
    {
        // The empty extension holds the generic binary type. An extension that was never loaded
        // still reads back as null.
        this[string.Empty] = "application/octet-stream";
        this[".txt"] = "text/plain";
        this[".htm"] = "text/html";
        this[".html"] = "text/html";
        this[".css"] = "text/css";
        this[".csv"] = "text/csv";
        this[".js"] = "application/javascript";
        this[".json"] = "application/json";
        this[".xml"] = "application/xml";
        this[".png"] = "image/png";
        this[".jpg"] = "image/jpeg";
        this[".jpeg"] = "image/jpeg";
        this[".gif"] = "image/gif";
        this[".bmp"] = "image/bmp";
        this[".ico"] = "image/x-icon";
        this[".svg"] = "image/svg+xml";
        this[".webp"] = "image/webp";
        this[".pdf"] = "application/pdf";
        this[".zip"] = "application/zip";
        this[".gz"] = "application/gzip";
        this[".mp3"] = "audio/mpeg";
        this[".mp4"] = "video/mp4";
    }
}
}
