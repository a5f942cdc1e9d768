/*
 * Offers the same request, response and keyed-item storage as the unsynchronized context, made
 * usable across threads: property accesses pass through full memory barriers, the item table is
 * installed once through a compare-exchange, and each read, write or removal on that table holds a
 * lock on the table itself.
 */
using System;
using System.Collections;
using System.Threading;

namespace Diamond.Stress {
    internal sealed class SynchronizedDataContext<TRequest, TResponse> 
            : IDataContext<TRequest, TResponse> {
        #region Fields
        private TRequest m_Request;
        private TResponse m_Response;
        private IDictionary m_Items;
        #endregion

        #region Properties
        public TRequest Request {
            get {
                // Copying to a local before the barrier keeps later reads from moving ahead of
                // this one; each setter puts its barrier before the store.
                var result = m_Request;
                Thread.MemoryBarrier();
                return result;
            }
            set {
                Thread.MemoryBarrier();
                m_Request = value;
            }
        }
        public TResponse Response {
            get {
                var result = m_Response;
                Thread.MemoryBarrier();
                return result;
            } 
            set {
                Thread.MemoryBarrier();
                m_Response = value;
            } 
        }
        #endregion

        #region IDataContext
        public object this[object key] {
            get {
                if (key == null) {
                    throw new ArgumentNullException(nameof(key));
                }

                // The field is read once so the null check and the lock use the same table even if
                // another thread installs one meanwhile.
                var items = m_Items;
                Thread.MemoryBarrier();
                if (items == null) {
                    return null;
                }

                lock (items) {
                    return items[key];
                }
            }
            set {
                if (key == null) {
                    throw new ArgumentNullException(nameof(key));
                }

                var items = m_Items;
                Thread.MemoryBarrier();
                if (value == null) {
                    if (items != null) {
                        lock (items) {
                            items.Remove(key);
                        }
                    }
                    return;
                }

                if (items == null) {
                    var newItems = new Hashtable();
                    // When two writers race, only the first exchange succeeds; the other drops its
                    // table and rereads the field so both lock the winner's table.
                    Interlocked.CompareExchange(ref m_Items, newItems, null);
                    items = m_Items;
                    Thread.MemoryBarrier();
                    if (items == null) {
                        lock (this) {
                            items = m_Items ?? (m_Items = new Hashtable());
                        }
                    }
                }

                lock (items) {
                    items[key] = value;
                }
            }
        }
        #endregion
    }
}
