using System;
using System.Threading.Tasks;

namespace Diamond.Stress {
    /// <summary>A processor that also takes data without waiting for it
    /// and is disposed with a timeout.</summary>
    public interface IBroker<TDataContext> : IProcessor<TDataContext>, IDisposable {
        void Enqueue(TDataContext data);
        Task Dispose(TimeSpan timeout);
    }
}
