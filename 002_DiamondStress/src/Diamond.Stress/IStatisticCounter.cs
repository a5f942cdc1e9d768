namespace Diamond.Stress {
    /// <summary>Counts of successful and failed calls.</summary>
    public interface IStatisticCounter {
        ulong Error { get; }
        ulong Success { get; }
        ulong SequentialError { get; }
        ulong SequentialSuccess { get; }
    }

    /// <summary>Counts of successful and failed calls of one key.</summary>
    public interface IStatisticCounter<TConfig> : IStatisticCounter {
        TConfig Key { get; }
    }
}
