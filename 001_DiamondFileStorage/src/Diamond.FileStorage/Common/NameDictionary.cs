/*
 * Keeps string-keyed values in a sorted map whose order and equality come from its own comparer.
 * That comparer ignores case and treats null and empty as the same smallest key. Every keyed
 * member first passes the key through the overridable CorrectionKey hook and turns a null or empty
 * result into String.Empty before it touches the map, so null keys never reach it. When built with
 * locking on, reads take a shared lock and writes an exclusive one, and each lock is released in a
 * finally block; with locking off the same code runs without any lock. Subclasses change stored
 * keys and values only through the two correction hooks.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Diamond.FileStorage
{
    /// <summary>
    /// 名称字典
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class NameDictionary<T>:INameDictionary<T>, IComparer<String>
    {
        #region Variable

        /// <summary>
        /// Sorted by this instance's Compare, so enumeration, CopyTo and ToArray return entries in
        /// case-insensitive key order.
        /// </summary>
        private readonly IDictionary<String, T> m_Items = null;
        /// <summary>
        /// Null when locking is off; being readonly, it cannot change within a call, so the check
        /// before entering the lock and the check in the finally block always agree.
        /// </summary>
        private readonly ReaderWriterLockSlim m_SyncRoot = null;

        #endregion Variable

        #region Constructor

        /// <summary>
        /// 实例化<see cref="NameDictionary&lt;T&gt;"/>
        /// </summary>
        /// <param name="issynchronized"></param>
        public NameDictionary(Boolean issynchronized)
        {
            // Passing this as the comparer makes "Abc" and "abc" one key, so a later set on either
            // replaces the value stored under the other.
            this.m_Items = new SortedDictionary<String, T>(this);
            if (issynchronized == false)
            {
                return;
            }
            // ReaderWriterLockSlim is created with its default no-recursion policy, so a thread
            // already holding it cannot enter it again.
            this.m_SyncRoot = new ReaderWriterLockSlim();
        }

        #endregion Constructor

        #region IComparer<string> 成员

        /// <summary>
        /// Orders null and empty before any other string, e.g. Compare(null, "") is 0 and
        /// Compare("", "a") is -1; all other pairs are compared ignoring case under the current
        /// culture.
        /// </summary>
        Int32 IComparer<String>.Compare(String x, String y)
        {
            if (String.IsNullOrEmpty(x))
            {
                if (String.IsNullOrEmpty(y))
                {
                    return 0;
                }
                return -1;
            }
            if (String.IsNullOrEmpty(y))
            {
                return 1;
            }
            return String.Compare(x, y, true);
        }

        #endregion IComparer<string> 成员

        #region Public Method

        /// <summary>
        /// 获取是否启用线程锁
        /// </summary>
        public Boolean IsSynchronized
        {
            // Fixed at construction, so the answer never changes for an instance.
            get { return (this.m_SyncRoot != null); }
        }

        /// <summary>
        /// Key字符修正
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        protected virtual String CorrectionKey(String key)
        {
            // The base hook returns the key as given; every keyed member calls it before mapping
            // null or empty to String.Empty, so an override that returns null still ends on the
            // empty key.
            return key;
        }

        /// <summary>
        /// Value字符修正
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        protected virtual T CorrectionValue(T value)
        {
            // Applied by the indexer setter and AddRange before storing, so reads return the
            // already corrected value.
            return value;
        }

        /// <summary>
        /// 获取<see cref="INameDictionary&lt;T&gt;"/>实际大小
        /// </summary>
        public Int32 Count
        {
            get
            {
                try
                {
                    if (this.IsSynchronized)
                    {
                        this.m_SyncRoot.EnterReadLock();
                    }
                    return this.m_Items.Count;
                }
                finally
                {
                    if (this.IsSynchronized)
                    {
                        this.m_SyncRoot.ExitReadLock();
                    }
                }
            }
        }

        /// <summary>
        /// 移除键
        /// </summary>
        /// <param name="key"></param>
        public void Remove(String key)
        {
            key = this.CorrectionKey(key);
            // Null and empty collapse to one key, matching the comparer, so Remove(null) deletes
            // the entry stored under "".
            if (String.IsNullOrEmpty(key))
            {
                key = String.Empty;
            }
            try
            {
                if (this.IsSynchronized)
                {
                    this.m_SyncRoot.EnterWriteLock();
                }
                // A missing key is ignored rather than reported.
                if (this.m_Items.ContainsKey(key) == false)
                {
                    return;
                }
                this.m_Items.Remove(key);
            }
            finally
            {
                if (this.IsSynchronized)
                {
                    this.m_SyncRoot.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// 添加列表
        /// </summary>
        /// <param name="list"></param>
        /// <param name="throwOnError"></param>
        public void AddRange(IEnumerable<KeyValuePair<String, T>> list, bool throwOnError)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            try
            {
                if (this.IsSynchronized)
                {
                    this.m_SyncRoot.EnterWriteLock();
                }
                // When locking is on, the whole batch runs under one write lock, so readers never
                // see it half applied; the correction hooks also run inside that lock, so an
                // override must not call this dictionary's locked members or the no-recursion lock
                // throws.
                foreach (KeyValuePair<String, T> item in list)
                {
                    try
                    {
                        String strKey = this.CorrectionKey(item.Key);
                        T tValue = this.CorrectionValue(item.Value);
                        if (String.IsNullOrEmpty(strKey))
                        {
                            strKey = String.Empty;
                        }
                        // A duplicate key, including one that differs only in case, overwrites the
                        // earlier value, so the last such pair in the list wins.
                        if (this.m_Items.ContainsKey(strKey))
                        {
                            this.m_Items[strKey] = tValue;
                            continue;
                        }
                        this.m_Items.Add(strKey, tValue);
                    }
                    catch
                    {
                        // With throwOnError false, a failing pair is skipped and the loop goes on;
                        // either way, pairs already stored stay, since nothing is rolled back.
                        if (throwOnError)
                        {
                            throw;
                        }
                    }
                }
            }
            finally
            {
                if (this.IsSynchronized)
                {
                    this.m_SyncRoot.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// 索引
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public T this[String key]
        {
            get
            {
                key = this.CorrectionKey(key);
                if (String.IsNullOrEmpty(key))
                {
                    key = String.Empty;
                }
                try
                {
                    if (this.IsSynchronized)
                    {
                        this.m_SyncRoot.EnterReadLock();
                    }
                    T tValue;
                    // A missing key yields default(T), so a caller cannot tell a missing key from
                    // one stored with the default value.
                    if (this.m_Items.TryGetValue(key, out tValue))
                    {
                        return tValue;
                    }
                }
                finally
                {
                    if (this.IsSynchronized)
                    {
                        this.m_SyncRoot.ExitReadLock();
                    }
                }
                return default(T);
            }
            set
            {
                key = this.CorrectionKey(key);
                value = this.CorrectionValue(value);
                if (String.IsNullOrEmpty(key))
                {
                    key = String.Empty;
                }
                try
                {
                    if (this.IsSynchronized)
                    {
                        this.m_SyncRoot.EnterWriteLock();
                    }
                    // Set adds a new key or replaces the value of an existing one, so it does not
                    // fail on a key already present.
                    if (this.m_Items.ContainsKey(key))
                    {
                        this.m_Items[key] = value;
                    }
                    else
                    {
                        this.m_Items.Add(key, value);
                    }
                }
                finally
                {
                    if (this.IsSynchronized)
                    {
                        this.m_SyncRoot.ExitWriteLock();
                    }
                }
            }
        }

        /// <summary>
        /// 清空
        /// </summary>
        public void Clear()
        {
            try
            {
                if (this.IsSynchronized)
                {
                    this.m_SyncRoot.EnterWriteLock();
                }
                this.m_Items.Clear();
            }
            finally
            {
                if (this.IsSynchronized)
                {
                    this.m_SyncRoot.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// 查询是否存在键
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Boolean ContainsKey(String key)
        {
            key = this.CorrectionKey(key);
            if (String.IsNullOrEmpty(key))
            {
                key = String.Empty;
            }
            try
            {
                if (this.IsSynchronized)
                {
                    this.m_SyncRoot.EnterReadLock();
                }
                return this.m_Items.ContainsKey(key);
            }
            finally
            {
                if (this.IsSynchronized)
                {
                    this.m_SyncRoot.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// 拷贝到数组
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(KeyValuePair<String, T>[] array, int arrayIndex)
        {
            try
            {
                if (this.IsSynchronized)
                {
                    this.m_SyncRoot.EnterReadLock();
                }
                // Entries copy in comparer order; the array must have room from arrayIndex onward,
                // or the underlying CopyTo throws.
                this.m_Items.CopyTo(array, arrayIndex);
            }
            finally
            {
                if (this.IsSynchronized)
                {
                    this.m_SyncRoot.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// 转换为数组
        /// </summary>
        /// <returns></returns>
        public KeyValuePair<String, T>[] ToArray()
        {
            try
            {
                if (this.IsSynchronized)
                {
                    this.m_SyncRoot.EnterReadLock();
                }
                Int32 nLength = this.m_Items.Count;
                // An empty map yields a new zero-length array rather than null.
                if (nLength <= 0)
                {
                    return new KeyValuePair<String, T>[] { };
                }
                // Count and copy happen under the same read lock, so the array size matches the
                // entries copied, e.g. 3 entries give a 3-element array.
                KeyValuePair<String, T>[] items = new KeyValuePair<String, T>[nLength];
                this.m_Items.CopyTo(items, 0);
                return items;
            }
            finally
            {
                if (this.IsSynchronized)
                {
                    this.m_SyncRoot.ExitReadLock();
                }
            }
        }

        #endregion Public Method
    }
}
