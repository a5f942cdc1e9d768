/*
 * Pairs a value with the disposables that must be released alongside it. Dispose acts on that list
 * only, never directly on Value.
 */
using System;

namespace Diamond.Stress {
    /// <summary>Holds a value with what must be disposed along with it.
    /// </summary>
    public class ReferenceTracker<T> : IDisposable {
        #region Fields
        private readonly IDisposable[] m_DisposeList;
        #endregion

        #region Properties
        public T Value { get; }
        #endregion

        #region .ctor
        /// <summary>
        /// With no disposables passed, params yields an empty array, so only the value is held.
        /// </summary>
        public ReferenceTracker(T value, params IDisposable[] disposeList) {
            Value = value;
            m_DisposeList = disposeList;
        }
        #endregion

        #region IDisposable
        public void Dispose() {
            m_DisposeList.TryDispose();
        }
        #endregion
    }
}
