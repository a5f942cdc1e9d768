/*
 * Exercises the storage manager, file options, the media type map and the name dictionary with
 * in-memory test doubles. Database records its begin and end calls as strings, in order, so tests
 * can check the call sequence. MemoryFileSystem keeps committed bytes by ID, so tests can check
 * the stored content. Ranged builds a file option from a lone Range header for the HTTP header
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using Diamond.FileStorage;
using Xunit;

namespace Diamond.Tests
{
    public class FileStorageTests
    {
        /// <summary>
        /// Records upload and delete calls in order. It hands out NewID at BeginUpload only when
        /// NewID is nonzero, and otherwise leaves the option's ID as the caller gave it.
        /// </summary>
        private sealed class Database : IDatabaseProvider
        {
            public readonly List<string> Calls = new List<string>();
            public FileOption Stored;
            public long NewID;

            public FileOption GetFileOption(long ID) { return Stored; }
            public void BeginUpload(FileOption file) { Calls.Add("BeginUpload"); if (NewID != 0) file.ID = NewID; }
            public void EndUpload(FileOption file) { Calls.Add("EndUpload " + file.ID); }
            public void BeginDelete(long ID) { Calls.Add("BeginDelete " + ID); }
            public void EndDelete(long ID) { Calls.Add("EndDelete " + ID); }
            public void BeginDownload(long ID) { }
            public void EndDownload(long ID) { }
        }

        /// <summary>
        /// GetFileOption returns Stored whatever ID is asked for. Files is locked on every change
        /// because a delete can run on a background thread.
        /// </summary>
        private sealed class MemoryFileSystem : IFileSystemProvider
        {
            public readonly Dictionary<long, byte[]> Files = new Dictionary<long, byte[]>();
            public FileOption Stored;

            public FileOption GetFileOption(long ID) { return Stored; }
            public void Delete(long ID) { lock (Files) Files.Remove(ID); }
            public IFileStream FileOpen(FileOption file, FileAccess access) { return new MemoryFile(this, file); }
        }

        private sealed class MemoryFile : IFileStream
        {
            private readonly MemoryFileSystem m_Owner;
            public MemoryFile(MemoryFileSystem owner, FileOption file) { m_Owner = owner; FileOption = file; }
            public TransactionState State { get; private set; }
            public FileOption FileOption { get; }
            public Stream Stream { get; } = new MemoryStream();
            /// <summary>
            /// Copies the stream's bytes into the owner's Files under its lock, keyed by
            /// FileOption.ID as it is at commit time. An ID set during BeginUpload therefore
            /// becomes the key. Rollback stores nothing, so a refused upload leaves Files
            /// unchanged.
            /// </summary>
            public void Commit() { lock (m_Owner.Files) m_Owner.Files[FileOption.ID] = ((MemoryStream)Stream).ToArray(); }
            public void Rollback() { }
            public void Dispose() { }
        }

        private sealed class Refusing : NameDictionary<int>
        {
            public Refusing(bool isSynchronized) : base(isSynchronized) { }
            /// <summary>
            /// Refuses the key "bad" by throwing. AddRange's second argument then decides the
            /// outcome: true lets the exception out, while with false the call completes and "more"
            /// is still added.
            /// </summary>
            protected override string CorrectionKey(string key) { if (key == "bad") throw new FormatException(); return key; }
        }

        /// <summary>
        /// Gives an option with ID 7, name 7.txt and the given size, after it has read request
        /// headers that hold only the Range entry.
        /// </summary>
        private static FileOption Ranged(string range, long size)
        {
            var file = new FileOption(7) { FileName = "7.txt", FileSize = size };
            file.ReadHttpHeaders(new NameValueCollection { { "Range", range } });
            return file;
        }

        [Fact]
        public void UploadTellsTheDatabaseAndRefusesIDZero()
        {
            var db = new Database();
            var fs = new MemoryFileSystem();
            var manager = new StorageManager { Database = db, FileSystem = fs };

            // NewID is still 0, so BeginUpload leaves ID 0 and the upload is refused with
            // ArgumentException before anything is committed. That BeginUpload is still recorded.
            Assert.Throws<ArgumentException>(() => manager.Upload(new FileOption(0) { FileName = "a.txt" }, new MemoryStream(new byte[] { 1 })));
            Assert.Empty(fs.Files);

            db.NewID = 42;
            manager.Upload(new FileOption(0) { FileName = "a.txt" }, new MemoryStream(new byte[] { 1, 2, 3 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, fs.Files[42]);
            // The first BeginUpload comes from the refused call, which has no EndUpload. The
            // second one got ID 42, which then shows in EndUpload.
            Assert.Equal(new[] { "BeginUpload", "BeginUpload", "EndUpload 42" }, db.Calls);
        }

        [Fact]
        public void DeleteOnABackgroundThreadRemovesTheFile()
        {
            var db = new Database();
            var fs = new MemoryFileSystem();
            fs.Files[9] = new byte[] { 1 };
            var manager = new StorageManager { Database = db, FileSystem = fs };

            manager.Delete(new FileOption(9), true);
            // Polls every 50 ms, up to 100 times (about 5 s), until both delete calls are
            // recorded.
            for (int i = 0; i < 100 && db.Calls.Count < 2; i++) Thread.Sleep(50);

            Assert.Empty(fs.Files);
            Assert.Equal(new[] { "BeginDelete 9", "EndDelete 9" }, db.Calls);
        }

        [Theory]
        [InlineData("report.PDF", "application/pdf")]
        [InlineData("data.unknown", "application/octet-stream")]
        public void GetFileOptionMergesAndFillsTheContentType(string name, string contentType)
        {
            // The database holds the display name and a data token, and the file system holds the
            // size and a different name. The result must take the name from the database, the size
            // from the file system, and a content type from the name's extension: ".PDF" gives
            // application/pdf, and an unknown extension gives application/octet-stream.
            var db = new Database { Stored = new FileOption(3) { FileName = name } };
            db.Stored.DataTokens["Owner"] = "me";
            var fs = new MemoryFileSystem { Stored = new FileOption(3) { FileName = "3.pdf", FileSize = 10 } };
            var manager = new StorageManager { Database = db, FileSystem = fs };

            var file = manager.GetFileOption(3);

            Assert.Equal(name, file.FileName);
            Assert.Equal(10, file.FileSize);
            Assert.Equal(contentType, file.ContentType);
            var merged = manager.MergeFileOption(new FileOption(3));
            // The token was set as "Owner" and is read as "owner", so data token keys ignore case.
            Assert.Equal("me", merged.DataTokens["owner"]);
            // With no database record the result is null, even though the file system still
            // returns an option.
            db.Stored = null;
            Assert.Null(manager.GetFileOption(3));
        }

        [Fact]
        public void MediaTypeProviderIgnoresCaseAndFallsBackForTheEmptyExtension()
        {
            var types = new MediaTypeProvider();
            types.LoadDefaults();

            // ".nothing" was never loaded and gives null, not the empty-extension fallback.
            Assert.Equal("image/png", types[".PNG"]);
            Assert.Equal("application/octet-stream", types[string.Empty]);
            Assert.Null(types[".nothing"]);
        }

        /// <summary>
        /// With size 10, "bytes=2-5" gives offset 2 and length 5-2+1=4. The open end in "bytes=4-"
        /// runs to 9, so the length is 6. "bytes=20-30" lies past the end and falls back to the
        /// whole file, 0-9, yet a Content-Range is still written. The suffix "bytes=-3" means the
        /// last 3 bytes, so the offset is 10-3=7.
        /// </summary>
        [Theory]
        [InlineData("bytes=2-5", 2, 4, "bytes 2-5/10")]
        [InlineData("bytes=4-", 4, 6, "bytes 4-9/10")]
        [InlineData("bytes=20-30", 0, 10, "bytes 0-9/10")]
        [InlineData("bytes=-3", 7, 3, "bytes 7-9/10")]
        public void RangeHeaderGivesOffsetLengthAndContentRange(string range, long offset, long length, string contentRange)
        {
            var file = Ranged(range, 10);
            var headers = new NameValueCollection();
            file.WriteHttpHeaders(headers);

            Assert.Equal(offset, file.TransferOffset);
            Assert.Equal(length, file.TransferLength);
            Assert.Equal(contentRange, headers["Content-Range"]);
            // Content-Length follows the transfer length, not the file size.
            Assert.Equal(length.ToString(), headers["Content-Length"]);
        }

        [Fact]
        public void HeadersWithoutARangeGiveTheWholeLengthAndFileName()
        {
            // "none" is not a byte range, so no custom range is set. The whole 10 bytes are sent
            // as an attachment named after FileName.
            var file = Ranged("none", 10);
            var headers = new NameValueCollection();
            file.WriteHttpHeaders(headers);

            Assert.False(file.IsCustomizeRange);
            Assert.Null(headers["Content-Range"]);
            Assert.Equal("10", headers["Content-Length"]);
            Assert.Equal("attachment; filename=7.txt", headers["Content-Disposition"]);
        }

        [Fact]
        public void MergeKeepsWhatIsSetAndFillsTheRest()
        {
            // Merge fills only unset fields. FileName stays "kept.txt" while the content type,
            // size and offset come from stored. Merging an option with another ID throws.
            var file = new FileOption(5) { FileName = "kept.txt" };
            var stored = new FileOption(5) { FileName = "other.bin", ContentType = "text/plain", FileSize = 10, TransferOffset = 3 };

            file.Merge(stored);

            Assert.Equal("kept.txt", file.FileName);
            Assert.Equal("text/plain", file.ContentType);
            Assert.Equal(10, file.FileSize);
            Assert.Equal(3, file.TransferOffset);
            Assert.Throws<ArgumentException>(() => file.Merge(new FileOption(6)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NameDictionaryKeysIgnoreCase(bool isSynchronized)
        {
            // "Key" and "KEY" are one entry, so the last write, 2, wins. The null key reads back
            // through string.Empty. That leaves two entries, and the same holds with and without
            // synchronization.
            var names = new Refusing(isSynchronized);
            names["Key"] = 1;
            names["KEY"] = 2;
            names[null] = 3;

            Assert.Equal(2, names["key"]);
            Assert.Equal(3, names[string.Empty]);
            Assert.Equal(2, names.Count);
            Assert.True(names.ContainsKey("kEy"));
            var items = new[] { new KeyValuePair<string, int>("bad", 4), new KeyValuePair<string, int>("more", 5) };
            Assert.Throws<FormatException>(() => names.AddRange(items, true));
            names.AddRange(items, false);
            Assert.Equal(5, names["MORE"]);
        }
    }
}
