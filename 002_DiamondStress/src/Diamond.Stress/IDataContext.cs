namespace Diamond.Stress {
    /// <summary>A request, its response and named items.</summary>
    public interface IDataContext<TRequest, TResponse> {
        TRequest Request { get; set; }
        TResponse Response { get; set; }
        object this[object key] { get; set; }
    }
}
