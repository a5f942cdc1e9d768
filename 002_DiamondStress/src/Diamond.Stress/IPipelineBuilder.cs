/*
 * Declares a builder that chains middlewares, each a function wrapping the next delegate, and
 * yields the composed delegate.
 */
using System;

namespace Diamond.Stress {
    /// <summary>Builds a pipeline of middlewares.</summary>
    public interface IPipelineBuilder<TDataContext> {
        IServiceProvider Services { get; }

        IPipelineBuilder<TDataContext> Use(
            Func<ProcessDelegate<TDataContext>, ProcessDelegate<TDataContext>>
                middleware);

        ProcessDelegate<TDataContext> Build();
    }
}
