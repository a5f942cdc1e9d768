/*
 * Adapts a ProcessDelegate to both IProcessor and IBroker. Process and Enqueue invoke the delegate
 * until Dispose is called, after which Process throws ObjectDisposedException and the objects
 * given at construction are released.
 */
using System;
using System.Threading.Tasks;

namespace Diamond.Stress
{
    #region class

    /// <summary>
    /// ProcessDelegateからProcessorを作るのとそのヘルパー
    /// </summary>
    internal sealed class Processor<TDataContext> : IBroker<TDataContext>, IProcessor<TDataContext>
    {
        #region variable

        private readonly IDisposable[] m_Objects;
        private readonly ProcessDelegate<TDataContext> m_Method;
        private volatile bool m_IsActive;
        #endregion

        #region constructor
        public Processor(ProcessDelegate<TDataContext> method, IDisposable[] disposeList)
        {
            this.m_IsActive = true;
            this.m_Method = method;
            if (disposeList == null || disposeList.Length == 0) return;
            // Copying the array means later changes to the caller's array do not change what
            // Dispose releases. When the list is null or empty, m_Objects stays null, which
            // TryDispose handles.
            this.m_Objects = (IDisposable[])disposeList.Clone();
        }
        #endregion

        #region method
        #region IProcessor
        public Task Process(TDataContext context)
        {
            if (!this.m_IsActive) throw new ObjectDisposedException("Processor");
            return this.m_Method(context);
        }
        #endregion

        #endregion
        #region IBroker

        void IBroker<TDataContext>.Enqueue(TDataContext data)
            => this.Process(data);

        public void Dispose()
        {
            var prevActive = this.m_IsActive;
            this.m_IsActive = false;
            // Checking the earlier flag value makes a second Dispose return without releasing the
            // objects again.
            if (!prevActive) return;
            this.m_Objects.TryDispose();
        }
        Task IBroker<TDataContext>.Dispose(TimeSpan timeout)
        {
            this.Dispose();
            return Task.CompletedTask;
        }
        #endregion
    }
    #endregion
}
