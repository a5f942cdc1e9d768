/*
 * Declares a disposable pairing of a Stream with its FileOption that is committed or rolled back;
 * TransactionState names those stages.
 */
using System;
using System.IO;

namespace Diamond.FileStorage
{
    public interface IFileStream : IDisposable
    {
        TransactionState State { get; }
        FileOption FileOption { get; }
        Stream Stream { get; }

        void Commit();
        void Rollback();
    }

    public enum TransactionState
    {
        None,
        Commit,
        Rollback,
        Dispose
    }
}
