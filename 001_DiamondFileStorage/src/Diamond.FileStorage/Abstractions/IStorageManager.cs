/*
 * Declares a facade exposing file-system, media-type and database providers, with upload, download
 * and delete over caller streams, plus progress percent per report ID.
 */
using System;
using System.IO;

namespace Diamond.FileStorage
{
    public interface IStorageManager : IFileOptionsProvider
    {
        IFileSystemProvider FileSystem { get; }
        IMediaTypeProvider MediaType { get; }
        IDatabaseProvider Database { get; }

        void Upload(FileOption file, Stream sourcefile);
        void Download(FileOption file, Stream destinfile);
        void Delete(FileOption file);
        Int32 GetPercent(String ProgressReportID);
    }
}
