/*
 * Extension methods that dispose one or many objects while swallowing every exception, so cleanup
 * needs no try blocks where it is called. The object overload disposes only when the value
 * implements IDisposable.
 */
using System;
using System.Collections.Generic;

namespace Diamond.Stress
{
    #region class
    /// <summary>
    /// 例外を出さずに破棄するためのヘルパー
    /// </summary>
    internal static class Functions
    {
        #region static: TryDispose

        internal static void TryDispose(this object obj)
        {
            try
            {
                (obj as IDisposable)?.Dispose();
            }
            catch { }
        }

        internal static void TryDispose(this IDisposable obj)
        {
            try
            {
                if (obj != null) obj.Dispose();
            }
            catch { }
        }

        internal static void TryDispose(this IDisposable[] arr)
        {
            try
            {
                if (arr == null || arr.Length == 0) return;
                for (int i = 0; i < arr.Length; i++)
                {
                    // Each element goes through the single-item overload, so one failing Dispose
                    // does not stop the rest.
                    TryDispose(arr[i]);
                }
            }
            catch { }
        }

        internal static void TryDispose(this IEnumerable<IDisposable> list)
        {
            try
            {
                if (list == null) return;
                // An exception thrown by the enumeration itself is caught by the outer block and
                // ends the loop, leaving the remaining items undisposed.
                foreach (var item in list)
                {
                    TryDispose(item);
                }
            }
            catch { }
        }
        #endregion
    }
    #endregion
}
