/*
 * Holds a request, a response and a keyed bag of extra values for one pass through a pipeline,
 * without any locking.
 */
using System;
using System.Collections;

namespace Diamond.Stress {
    internal sealed class StandardDataContext<TRequest, TResponse>
            : IDataContext<TRequest, TResponse> {
        #region Fields
        /// <summary>
        /// Created on the first non-null store, so reads before then return null without
        /// allocating.
        /// </summary>
        private IDictionary m_Items;
        #endregion

        #region Properties
        public TRequest Request { get; set; }
        public TResponse Response { get; set; }
        #endregion

        #region IDataContext
        public object this[object key] {
            get {
                if (key == null) {
                    throw new ArgumentNullException(nameof(key));
                }
                return m_Items?[key];
            }
            set {
                if (key == null) {
                    throw new ArgumentNullException(nameof(key));
                }

                // Storing null deletes the key, so later reads return null as for an unset key.
                if (value == null) {
                    m_Items?.Remove(key);
                    return;
                }

                (m_Items ?? (m_Items = new Hashtable()))[key] = value;
            }
        }
        #endregion
    }
}
