using System.Threading.Tasks;

namespace Diamond.Stress {
    /// <summary>A middleware class of a pipeline.</summary>
    public interface IMiddleware<TDataContext> {
        Task InvokeAsync(TDataContext context);
    }
}
