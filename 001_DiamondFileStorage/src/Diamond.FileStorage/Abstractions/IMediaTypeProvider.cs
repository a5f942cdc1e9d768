/*
 * Looks up a media type string by file extension through a read-only indexer.
 */
using System;

namespace Diamond.FileStorage
{
    public interface IMediaTypeProvider
    {
        String this[String extension] { get; }
    }
}
