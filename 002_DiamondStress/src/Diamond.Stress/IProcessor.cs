using System.Threading.Tasks;

namespace Diamond.Stress {
    /// <summary>Processes a data context.</summary>
    public interface IProcessor<TDataContext> {
        Task Process(TDataContext context);
    }
}
