/*
 * Coordinates uploads, downloads, deletes and metadata lookups over a pluggable file system (local
 * disk by default), an optional database provider and a media-type table. When a database is set,
 * its Begin and End calls bracket each upload and delete. A file is then found only if it exists
 * both in the database and on disk. Transfers go through one chunked copy loop that supports a
 * byte offset, a length and a KB/s limit.
 */
using System;
using System.IO;
using System.Threading;
using System.ComponentModel;

namespace Diamond.FileStorage
{
public class StorageManager : IStorageManager, IFileOptionsProvider
{
    private IDatabaseProvider m_Database = null;
    private IFileSystemProvider m_FileSystem = new LocalFileSystemProvider();
    private IMediaTypeProvider m_MediaType = new MediaTypeProvider();
    private int m_BufferSize = 1024 * 8;
    /// <summary>
    /// int.MaxValue means no throttling, since the pacing helper skips that value.
    /// </summary>
    private int m_UploadSpeed = int.MaxValue;
    private int m_DownloadSpeed = int.MaxValue;

    /// <summary>
    /// Field initialisers run before this body, so the cast sees the MediaTypeProvider created
    /// above, and its built-in mappings are loaded.
    /// </summary>
    public StorageManager()
    {
        var default_mappings = m_MediaType as MediaTypeProvider;
        default_mappings.LoadDefaults();
    }

    public virtual int BufferSize
    {
        get { return m_BufferSize; }
        set
        {
            // Accepts 1 KiB to 1 GiB; the value sizes the buffer allocated for each copy.
            if (value < 1024 || value > 1024 * 1024 * 1024) throw new ArgumentOutOfRangeException();
            m_BufferSize = value;
        }
    }

    public virtual IFileSystemProvider FileSystem
    {
        get { return m_FileSystem; }
        set
        {
            if (value == null) throw new ArgumentNullException();
            m_FileSystem = value;
        }
    }

    public virtual IMediaTypeProvider MediaType
    {
        get { return m_MediaType; }
        set
        {
            if (value == null) throw new ArgumentNullException();
            m_MediaType = value;
        }
    }

    public virtual IDatabaseProvider Database
    {
        get { return m_Database; }
        set { m_Database = value; }
    }

    public void Delete(FileOption file)
    {
        Delete(file, false);
    }

    /// <summary>
    /// Asynchronous deletes run on a new lowest-priority foreground thread, so the process waits
    /// for them, and their errors are swallowed. Synchronous deletes let errors reach the caller.
    /// </summary>
    public virtual void Delete(FileOption file, bool Asynchronous)
    {
        if (file == null) throw new ArgumentNullException("file");
        if (Asynchronous)
        {
            var thread = new Thread(Internal_TryDelete);
            thread.Priority = ThreadPriority.Lowest;
            thread.IsBackground = false;
            thread.Start(file.ID);
        }
        else Internal_Delete(file.ID);
    }

    private void Internal_TryDelete(object param)
    {
        try { Internal_Delete(param); } catch { }
    }

    /// <summary>
    /// EndDelete is reached only when the disk delete has not thrown.
    /// </summary>
    private void Internal_Delete(object param)
    {
        var ID = (long)param;
        var db = m_Database;
        if (db != null) db.BeginDelete(ID);
        m_FileSystem.Delete(ID);
        if (db != null) db.EndDelete(ID);
    }
    
    [EditorBrowsable(EditorBrowsableState.Never)]
    public virtual int GetPercent(string ProgressReportID)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Fills the caller's own FileOption with the stored metadata, with a known stored size
    /// replacing its size. Returns null when nothing for the ID is stored.
    /// </summary>
    public FileOption MergeFileOption(FileOption file)
    {
        if (file == null) throw new ArgumentNullException("file");
        var value = GetFileOption(file.ID);
        if (value == null || value.ID != file.ID) return null;
        file.Merge(value);
        if (value.FileSize >= 0) file.FileSize = value.FileSize;
        return file;
    }

    /// <summary>
    /// With a database set, its record is the result. Disk details are merged into it, the disk
    /// size replaces its size, and a missing content type is looked up by extension. If that fails,
    /// the entry for an empty key is used.
    /// </summary>
    public virtual FileOption GetFileOption(long ID)
    {
        var db = m_Database;
        FileOption dbfile = null;
        FileOption fsfile = null;
        if (db != null)
        {
            dbfile = db.GetFileOption(ID);
            if (dbfile == null || dbfile.ID != ID) return null;
        }
        fsfile = m_FileSystem.GetFileOption(ID);
        if (fsfile == null || fsfile.ID != ID) return null;
        if (dbfile == null) return fsfile;
        dbfile.Merge(fsfile);
        if (fsfile.FileSize >= 0) dbfile.FileSize = fsfile.FileSize;
        if (string.IsNullOrEmpty(dbfile.ContentType))
        {
            dbfile.ContentType = m_MediaType[dbfile.Extension];
            if (string.IsNullOrEmpty(dbfile.ContentType)) dbfile.ContentType = m_MediaType[string.Empty];
        }
        return dbfile;
    }

    /// <summary>
    /// Copies at most length bytes, starting at offset when one is given; long.MaxValue as length
    /// means to the end. An offset past the end or a non-positive length copies nothing. E.g.
    /// length 10000 with an 8 KiB buffer reads 8192, then 1808 bytes. The loop stops at end of
    /// stream. When either stream can no longer be read or written, it disposes both and returns
    /// without an error.
    /// </summary>
    private void Copy(Stream source, Stream destin, string ProgressReportID, int speed_kbs, long offset, long length)
    {
        var bufferSize = m_BufferSize;
        var buffer = new byte[bufferSize];
        var source_size = source.Length;
        long DateTimeUtcNowInTicks = 0;
        int n;
        if (offset > 0 || length < long.MaxValue)
        {
            if (length <= 0) return;
            var size = source.Length;
            if (offset > 0) size -= offset;
            if (size <= 0) return;
            if (offset > 0) source.Seek(offset, SeekOrigin.Begin);
        }
        while (length > 0)
        {
            n = length < bufferSize ? (int)length : bufferSize;
            if (!source.CanRead)
            {
                destin.Dispose();
                source.Dispose();
                return;
            }
            n = source.Read(buffer, 0, n);
            if (n <= 0) break;
            length -= n;
            if (!destin.CanWrite)
            {
                destin.Dispose();
                source.Dispose();
                return;
            }
            destin.Write(buffer, 0, n);
            // Each chunk is flushed before pacing, so the limit applies to data already handed on.
            destin.Flush();
            Functions.SpeedLimitWait(ref DateTimeUtcNowInTicks, speed_kbs, n);
        }
    }

    public virtual void Upload(FileOption file, Stream sourcefile)
    {
        if (file == null) throw new ArgumentNullException("file");
        if (sourcefile == null) throw new ArgumentNullException("sourcefile");
        var db = m_Database;
        if (db != null) db.BeginUpload(file);
        // The ID check follows BeginUpload, so a database provider can assign the ID of a new
        // upload, which WebHelper creates with ID 0. Without a database the caller must supply a
        // nonzero ID.
        if (file.ID == 0) throw new ArgumentException("file");
        // If the copy throws, disposing the uncommitted stream deletes the partial temp file, and
        // EndUpload is not called.
        using (var destinfile = m_FileSystem.FileOpen(file, FileAccess.Write))
        {
            Copy(sourcefile, destinfile.Stream, null, file.TransferSpeed > 0 ? file.TransferSpeed : m_UploadSpeed, 0, long.MaxValue);
            destinfile.Commit();
        }
        if (db != null) db.EndUpload(file);
    }

    public virtual void Download(FileOption file, Stream destinfile)
    {
        if (file == null) throw new ArgumentNullException("file");
        if (destinfile == null) throw new ArgumentNullException("destinfile");
        if (string.IsNullOrEmpty(file.ContentType))
        {
            file.ContentType = m_MediaType[file.Extension];
            if (string.IsNullOrEmpty(file.ContentType)) file.ContentType = m_MediaType[string.Empty];
        }
        using (var sourcefile = m_FileSystem.FileOpen(file, FileAccess.Read))
        {
            // A null stream means no stored file, and a using block with a null resource skips
            // Dispose, so this throw is the way out.
            if (sourcefile == null) Functions.ThrowNotFound(file.ID);
            file.FileSize = sourcefile.Stream.Length;
            // A destination that stops accepting writes is reported as HttpException 499, both
            // before and after the copy, because Copy itself returns silently in that case.
            if (!destinfile.CanWrite) Functions.ThrowClientDisconnected(file.ID);
            Copy(sourcefile.Stream, destinfile, null, file.TransferSpeed > 0 ? file.TransferSpeed : m_DownloadSpeed, file.TransferOffset, file.TransferLength > 0 ? file.TransferLength : long.MaxValue);
            if (!destinfile.CanWrite) Functions.ThrowClientDisconnected(file.ID);
            sourcefile.Commit();
        }
    }
}
}
