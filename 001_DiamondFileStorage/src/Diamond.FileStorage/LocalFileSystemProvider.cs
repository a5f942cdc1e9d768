/*
 * Stores each file on local disk under a root mapped from a virtual path, at a location built from
 * its 64-bit ID plus the file's extension. Writes go through TransactionFileStream to a uniquely
 * named .~tmp file beside the target. Commit deletes any stored copy of the same ID under any
 * extension and renames the temp file into place, while Rollback, or Dispose without Commit,
 * deletes the temp file. Reads find the stored file by matching "<id path>.*" and skipping temp
 * files.
 */
using System;
using System.IO;
using System.Web.Hosting;

namespace Diamond.FileStorage
{
public class LocalFileSystemProvider : IFileSystemProvider, IFileOptionsProvider
{
    private string m_Path = "~\\APP_Data\\FileStorage";

    /// <summary>
    /// Read and ReadWrite locate the existing file whatever its extension and return null when it
    /// is missing. Write needs a usable extension from the FileOption and throws ArgumentException
    /// otherwise. The returned stream must be committed or disposed.
    /// </summary>
    public virtual IFileStream FileOpen(FileOption file, FileAccess access)
    {
        if (file == null) throw new ArgumentNullException("file");
        var openforread = false;
        string extension = null;
        switch (access)
        {
            case FileAccess.Read:
            case FileAccess.ReadWrite: openforread = true; break;
            case FileAccess.Write:
            {
                extension = Functions.GetFileExtension(file.Extension);
                if (string.IsNullOrEmpty(extension)) throw new ArgumentException("file");
                break;
            }
            default: throw new ArgumentOutOfRangeException("access");
        }
        var path = GetPhysicalPath(file.ID, extension);
        if (string.IsNullOrEmpty(path)) return null;
        if (openforread && !File.Exists(path)) return null;
        return new TransactionFileStream(path, access, file);
    }

    /// <summary>
    /// Removes every file matching the ID's path under any extension, temp files included. Every
    /// deletion is attempted even after a failure, and the last failure is rethrown at the end.
    /// </summary>
    public virtual void Delete(long ID)
    {
        var path = GetInternalPath(ID);
        if (string.IsNullOrEmpty(path)) return;
        path = System.IO.Path.Combine(PhysicalPath, path) + ".*";
        var dir = System.IO.Path.GetDirectoryName(path);
        var name = System.IO.Path.GetFileName(path);
        var files = Directory.GetFiles(dir, name);
        if (files == null) return;
        Exception lastError = null;
        for (int i = 0; i < files.Length; i++)
        {
            try { Functions.FileDelete(files[i], true); }
            catch (Exception e) { lastError = e; }
        }
        if (lastError != null) throw lastError;
    }

    /// <summary>
    /// Builds metadata from the file on disk: the name is the ID plus the stored extension, and the
    /// times are UTC. Any error, such as a missing file or directory, yields null.
    /// </summary>
    public virtual FileOption GetFileOption(long ID)
    {
        try
        {
            var path = GetPhysicalPath(ID, null);
            if (string.IsNullOrEmpty(path)) return null;
            var fileinfo = new FileInfo(path);
            if (!fileinfo.Exists) return null;
            var fileoption = new FileOption(ID);
            fileoption.FileName = ID.ToString() + fileinfo.Extension;
            fileoption.ReferencePath = fileinfo.FullName;
            fileoption.FileSize = fileinfo.Length;
            fileoption.CreationTime = fileinfo.CreationTimeUtc;
            fileoption.LastWriteTime = fileinfo.LastWriteTimeUtc;
            fileoption.LastAccessTime = fileinfo.LastAccessTimeUtc;
            return fileoption;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// With a valid extension the path is only built, whether or not it exists, as writing needs.
    /// Without one, the directory is searched for "&lt;name&gt;.*" and the first match not ending
    /// in .~tmp is returned, or null. The filter matters because an in-progress
    /// "&lt;name&gt;.&lt;ext&gt;.&lt;guid&gt;.~tmp" also matches the pattern.
    /// </summary>
    protected virtual string GetPhysicalPath(long ID, string extension)
    {
        var path = GetInternalPath(ID);
        if (string.IsNullOrEmpty(path)) return null;
        path = System.IO.Path.Combine(PhysicalPath, path);
        if (Functions.IsValidExtension(extension))
        {
            if (extension[0] != '.') extension = "." + extension;
            return path + extension;
        }
        path += ".*";
        var dir = System.IO.Path.GetDirectoryName(path);
        var name = System.IO.Path.GetFileName(path);
        var enumerable = Directory.EnumerateFiles(dir, name);
        if (enumerable == null) return null;
        using (var enumerator = enumerable.GetEnumerator())
        {
            if (enumerator == null) return null;
            do
            {
                if (!enumerator.MoveNext()) return null;
                path = enumerator.Current;
            } while (string.IsNullOrEmpty(path) || path.EndsWith(".~tmp"));
        }
        return path;
    }

    /// <summary>
    /// Turns the ID, read as unsigned, into its 16 hex digits, most significant first, split
    /// 1/3/3/3/3/3 by directory separators so no folder holds more than 4096 subfolders or IDs.
    /// E.g. 0x1234 gives 0\000\000\000\001\234, and -1 gives F\FFF\FFF\FFF\FFF\FFF.
    /// </summary>
    protected virtual string GetInternalPath(long ID)
    {
        var sep = System.IO.Path.DirectorySeparatorChar;
        var msb = (ulong)ID;
        return new string(new char[]
            {
                "0123456789ABCDEF"[(int)(msb >> (64 - 1 * 4)) & 0x0F], sep,
                "0123456789ABCDEF"[(int)(msb >> (64 - 2 * 4)) & 0x0F],
                "0123456789ABCDEF"[(int)(msb >> (64 - 3 * 4)) & 0x0F],
                "0123456789ABCDEF"[(int)(msb >> (64 - 4 * 4)) & 0x0F], sep,
                "0123456789ABCDEF"[(int)(msb >> (64 - 5 * 4)) & 0x0F],
                "0123456789ABCDEF"[(int)(msb >> (64 - 6 * 4)) & 0x0F],
                "0123456789ABCDEF"[(int)(msb >> (64 - 7 * 4)) & 0x0F], sep,
                "0123456789ABCDEF"[(int)(msb >> (64 - 8 * 4)) & 0x0F],
                "0123456789ABCDEF"[(int)(msb >> (64 - 9 * 4)) & 0x0F],
                "0123456789ABCDEF"[(int)(msb >> (64 - 10 * 4)) & 0x0F], sep,
                "0123456789ABCDEF"[(int)(msb >> (64 - 11 * 4)) & 0x0F],
                "0123456789ABCDEF"[(int)(msb >> (64 - 12 * 4)) & 0x0F],
                "0123456789ABCDEF"[(int)(msb >> (64 - 13 * 4)) & 0x0F], sep,
                "0123456789ABCDEF"[(int)(msb >> (64 - 14 * 4)) & 0x0F],
                "0123456789ABCDEF"[(int)(msb >> (64 - 15 * 4)) & 0x0F],
                "0123456789ABCDEF"[(int)(msb >> (64 - 16 * 4)) & 0x0F]
            });
    }

    /// <summary>
    /// The setter maps the virtual path first and throws if it is empty or cannot be mapped, so
    /// m_Path and the cached physical path only change together.
    /// </summary>
    public virtual string Path
    {
        get { return m_Path; }
        set
        {
            if (string.IsNullOrEmpty(value)) throw new ArgumentNullException();
            var path = HostingEnvironment.MapPath(value);
            if (string.IsNullOrEmpty(path)) throw new ArgumentException();
            m_PhysicalPath = path;
            m_Path = value;
        }
    }

    private string m_PhysicalPath;
    public string PhysicalPath
    {
        get
        {
            // Mapped on first read and then cached; the Path setter overwrites the cache.
            if (m_PhysicalPath == null) m_PhysicalPath = HostingEnvironment.MapPath(m_Path);
            return m_PhysicalPath;
        }
    }

    /// <summary>
    /// Wraps one open FileStream with commit and rollback. The state starts at its default value
    /// and Commit, Rollback and Dispose each move it on. Commit and Rollback return at once once it
    /// has left the default, so only the first of them takes effect.
    /// </summary>
    public class TransactionFileStream : IFileStream
    {
        private readonly FileOption m_FileOption;
        private readonly FileAccess m_FileAccess;
        private readonly string m_Path;
        private readonly string m_TempPath;
        private readonly Stream m_Stream;
        private volatile TransactionState m_State;
        public FileOption FileOption { get { return m_FileOption; } }
        public Stream Stream { get { return m_Stream; } }
        public TransactionState State { get { return m_State; } }
        public TransactionFileStream(string path, FileAccess access, FileOption option)
        {
            m_FileOption = option;
            m_FileAccess = access;
            m_Path = path;
            // Writing never touches the stored file directly. The directory is created if needed
            // and data goes to "<path>.<guid>.~tmp", so two uploads of one ID get separate temp
            // files and readers keep the old file until Commit.
            if (access == FileAccess.Write)
            {
                Functions.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                m_TempPath = m_Path + "." + Guid.NewGuid().ToString() + ".~tmp";
                m_Stream = new FileStream(m_TempPath, FileMode.Create, access);
            }
            else m_Stream = new FileStream(m_Path, FileMode.Open, access);
        }
        public virtual void Commit()
        {
            if (m_State > default(TransactionState)) return;
            m_State = TransactionState.Commit;
            // The stream is flushed and closed before the rename so the temp file is no longer
            // held open when it is moved.
            m_Stream.Flush();
            m_Stream.Dispose();
            // A read stream has no temp path, so committing it only closes the stream.
            if (string.IsNullOrEmpty(m_TempPath)) return;
            if (!File.Exists(m_TempPath)) return;
            var stored = System.IO.Path.GetFileNameWithoutExtension(m_Path) + ".*";
            // Older copies of the ID under any extension are removed first, because File.Move
            // fails when the target exists and lookups take the first non-temp match. Temp files
            // of other writers are left alone.
            foreach (var old in Directory.GetFiles(System.IO.Path.GetDirectoryName(m_Path), stored))
            {
                if (!old.EndsWith(".~tmp")) Functions.FileDelete(old, false);
            }
            File.Move(m_TempPath, m_Path);
            try { File.SetAttributes(m_Path, FileAttributes.Normal); }
            catch { }
        }
        public virtual void Rollback()
        {
            if (m_State > default(TransactionState)) return;
            m_State = TransactionState.Rollback;
            try { m_Stream.Close(); } catch { }
            try { m_Stream.Dispose(); } catch { }
            // For a read stream m_TempPath is null and FileDelete returns at once, so rolling back
            // never deletes the stored file.
            Functions.FileDelete(m_TempPath, false);
        }
        public virtual void Dispose()
        {
            // Disposing without Commit counts as a rollback, which discards an unfinished upload.
            if (m_State <= default(TransactionState)) Rollback();
            m_State = TransactionState.Dispose;
            m_Stream.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
}
