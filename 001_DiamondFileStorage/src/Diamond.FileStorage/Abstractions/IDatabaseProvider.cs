/*
 * Declares begin and end notifications for uploading, deleting and downloading a file, by
 * FileOption or ID.
 */
using System;

namespace Diamond.FileStorage
{
    public interface IDatabaseProvider : IFileOptionsProvider
    {
        void BeginUpload(FileOption file);
        void EndUpload(FileOption file);

        void BeginDelete(Int64 ID);
        void EndDelete(Int64 ID);

        void BeginDownload(Int64 ID);
        void EndDownload(Int64 ID);
    }
}
