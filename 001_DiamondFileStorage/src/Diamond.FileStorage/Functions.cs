/*
 * Static helpers shared by the storage classes. They check and normalise file extensions, dates
 * and quoted header values, and they create directories and delete files on a best-effort basis.
 * There are exception shortcuts, a throttle that paces stream copies to a KB/s limit, and a
 * query-string reader that yields 0 instead of failing. Most helpers swallow I/O and parse errors
 * and return an empty or zero result.
 */
using System;
using System.IO;
using System.Web;
using System.Threading;
using System.Web.Compilation;
using System.Collections.Specialized;

namespace Diamond.FileStorage
{
internal static class Functions
{
    /// <summary>
    /// Accepts 1 to 255 characters with no dot after the first position, so ".jpg" and "jpg" pass
    /// while "." and "a.b" fail; null or empty is rejected.
    /// </summary>
    internal static bool IsValidExtension(string value)
    {
        var n = value != null ? value.Length : 0;
        if (n <= 0) return false;
        if (n >= 256) return false;
        if (n == 1) return value[0] != '.';
        return value.IndexOf('.', 1) <= 0;
    }

    internal static bool IsValidDate(DateTime value)
    {
        var year = value.Year;
        return year >= 1000 && year <= 3000;
    }

    /// <summary>
    /// Lowercases and trims, then returns the text from the last dot, or adds a leading dot when
    /// there is none: " Photo.JPG " gives ".jpg", "png" gives ".png", and "name." or "." give an
    /// empty string.
    /// </summary>
    internal static string GetFileExtension(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        value = value.ToLower().Trim();
        var n = value != null ? value.Length : 0;
        if (n <= 0) return string.Empty;
        var s = value.LastIndexOf('.');
        if (s >= 0)
        {
            if (n <= 1) return string.Empty;
            if (s >= n - 1) return string.Empty;
            return value.Substring(s);
        }
        if (n >= 256) return string.Empty;
        return "." + value;
    }

    internal static void CreateDirectory(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) return;
            if (Directory.Exists(path)) return;
            Directory.CreateDirectory(path);
        }
        catch { }
    }

    /// <summary>
    /// Best-effort delete. Setting the Temporary attribute replaces all attributes and so drops
    /// read-only. Only the Delete call itself can rethrow, and only when throwOnError is set.
    /// Afterwards it yields up to 100 times, waiting for the file to vanish.
    /// </summary>
    internal static void FileDelete(string file, bool throwOnError)
    {
        try
        {
            if (string.IsNullOrEmpty(file)) return;
            if (!File.Exists(file)) return;
        }
        catch { }
        try { File.SetAttributes(file, FileAttributes.Temporary); } catch { }
        try { File.Delete(file); } catch { if (throwOnError) throw; }
        try
        {
            for (int i = 0; i < 100; i++)
            {
                Thread.Yield();
                if (!File.Exists(file)) return;
            }
        }
        catch { }
    }

    internal static void ThrowNotFound(long ID)
    {
        throw new FileNotFoundException();
    }

    internal static void ThrowAccessDenied(long ID)
    {
        throw new UnauthorizedAccessException();
    }

    internal static void ThrowDifferentID(long ID)
    {
        throw new ArgumentException();
    }

    /// <summary>
    /// Reports an output stream that can no longer be written as an HttpException with status 499.
    /// </summary>
    internal static void ThrowClientDisconnected(long ID)
    {
        throw new HttpException(499, "The client disconnected");
    }

    /// <summary>
    /// Trims, then drops one quote character, double or single, from each end, so a value wrapped
    /// as "abc" or 'abc' becomes abc and a lone quote becomes empty.
    /// </summary>
    internal static string GetSafeString(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        value = value.Trim();
        var n = value != null ? value.Length : 0;
        if (n <= 0) return string.Empty;
        var first = 0;
        var last = 0;
        var c = value[0];
        if (c == '"' || c == '\'') first = 1;
        c = value[n - 1];
        if (c == '"' || c == '\'') last = 1;
        if (first <= 0 && last <= 0) return value;
        n -= first + last;
        if (n <= 0) return string.Empty;
        value = value.Substring(first, n);
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value;
    }

    /// <summary>
    /// DateTimeUtcNowInStart holds the tick at which the previous chunk ended. A chunk's ideal
    /// duration is bytes × ticks per second / (KB/s × 1024); the elapsed time is subtracted and the
    /// whole milliseconds are slept. E.g. 8192 bytes at 64 KB/s needs 1,250,000 ticks (125 ms), so
    /// after 25 ms it sleeps 100 ms. The first call (start 0) and a limit of int.MaxValue only
    /// yield.
    /// </summary>
    internal static void SpeedLimitWait(ref long DateTimeUtcNowInStart, int Speed_KB_in_Sec, int BytesDataLength)
    {
        long wait = 0;
        try
        {
            if (Speed_KB_in_Sec > 0 &&
                Speed_KB_in_Sec < int.MaxValue &&
                BytesDataLength > 0 &&
                DateTimeUtcNowInStart > 0)
            {
                wait = (BytesDataLength * TimeSpan.TicksPerSecond) / (((long)Speed_KB_in_Sec) * 1024) -
                    (DateTime.UtcNow.Ticks - DateTimeUtcNowInStart);
                var millis = (int)(wait / TimeSpan.TicksPerMillisecond);
                if (millis > 0)
                {
                    // The sub-millisecond remainder stays in wait so the finally block adds it to
                    // the next start time instead of losing it.
                    wait -= TimeSpan.TicksPerMillisecond * millis;
                    Thread.Sleep(millis);
                    return;
                }
            }
            Thread.Yield();
        }
        catch (ThreadAbortException) { throw; }
        catch { }
        finally
        {
            // Being ahead of schedule earns no credit: a negative remainder is clamped so the next
            // chunk is timed from now.
            if (wait < 0) wait = 0;
            DateTimeUtcNowInStart = DateTime.UtcNow.Ticks + wait;
        }
    }

    /// <summary>
    /// Returns 0 for a missing, empty or non-numeric parameter, so callers can treat 0 as no value.
    /// </summary>
    internal static long TryReadInt64(this NameValueCollection querystring, string name)
    {
        try
        {
            name = querystring[name];
            if (string.IsNullOrEmpty(name)) return 0;
            long value;
            if (long.TryParse(name, out value)) return value;
        }
        catch { }
        return 0;
    }
}
}
