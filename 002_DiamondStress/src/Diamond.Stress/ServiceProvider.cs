/*
 * Resolves constructor dependencies for a middleware: a request for the next-step delegate type
 * returns the captured next delegate, and every other type goes to the wrapped provider, or null
 * when none is set.
 */
using System;

namespace Diamond.Stress {
    internal readonly struct ServiceProvider<TDataContext> : IServiceProvider {
        #region Fields
        private readonly IServiceProvider m_Services;
        private readonly ProcessDelegate<TDataContext> m_Next;
        #endregion

        #region .ctor
        public ServiceProvider(IServiceProvider services,
                ProcessDelegate<TDataContext> next) {
            m_Next = next;
            m_Services = services;
        }
        #endregion

        #region IServiceProvider
        public object GetService(Type serviceType) {
            if (serviceType == null) {
                return null;
            }

            if (serviceType == typeof(ProcessDelegate<TDataContext>)) {
                return m_Next;
            }
            // Base types of the delegate, such as object or Delegate, also resolve to the next
            // step.
            if (serviceType.IsAssignableFrom(
                    typeof(ProcessDelegate<TDataContext>))) {
                return m_Next;
            }
            return m_Services?.GetService(serviceType);
        }
        #endregion
    }
}
