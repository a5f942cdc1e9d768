/*
 * Declares a string-keyed indexer, a key-value snapshot, and an entry count.
 */
using System;
using System.Collections.Generic;

namespace Diamond.FileStorage
{
    public interface INameDictionary<T>
    {
        T this[String key] { get; set; }
        KeyValuePair<String, T>[] ToArray();

        int Count { get; }
    }
}
