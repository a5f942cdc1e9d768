using System.Threading.Tasks;

namespace Diamond.Stress {
    /// <summary>A function that processes a data context.</summary>
    public delegate Task ProcessDelegate<TDataContext>(TDataContext context);
}
