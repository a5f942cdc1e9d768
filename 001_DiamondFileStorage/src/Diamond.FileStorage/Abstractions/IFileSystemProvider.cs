/*
 * Declares opening a FileOption as an IFileStream, and deleting by ID.
 */
using System;
using System.IO;

namespace Diamond.FileStorage
{
    public interface IFileSystemProvider : IFileOptionsProvider
    {
        IFileStream FileOpen(FileOption file, FileAccess access);
        void Delete(Int64 ID);
    }
}
