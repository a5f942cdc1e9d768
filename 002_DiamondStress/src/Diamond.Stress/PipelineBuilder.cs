/*
 * Collects middleware factories and composes them into one ProcessDelegate. Use appends each
 * factory to a list, and Build walks that list from last to first, handing each factory the
 * delegate built so far. As a result, the first registered middleware ends up outermost. The chain
 * is seeded with a shared end delegate that completes at once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Diamond.Stress {
    public class PipelineBuilder<TDataContext> : IPipelineBuilder<TDataContext> {
        #region Fields
        private readonly IList<
                Func<ProcessDelegate<TDataContext>,ProcessDelegate<TDataContext>>
            > m_Items;
        #endregion

        #region Properties
        public virtual IServiceProvider Services { get; set; }
        #endregion

        #region .ctor
        public PipelineBuilder() {
            this.m_Items =
                new List<
                            Func<ProcessDelegate<TDataContext>,
                                ProcessDelegate<TDataContext>
                            >
                    >();
        }
        #endregion

        #region IPipelineBuilder
        public virtual IPipelineBuilder<TDataContext> Use(
                Func<ProcessDelegate<TDataContext>, ProcessDelegate<TDataContext>> 
                    middleware) {
            if (middleware == null) {
                throw new ArgumentException(nameof(middleware));
            }

            this.m_Items.Add(middleware);
            // Returns the same builder so calls can be chained.
            return this;
        }
        
        public virtual ProcessDelegate<TDataContext> Build() {
            // The end delegate is cached per TDataContext in a static nested class, so every
            // builder for that context type reuses one instance.
            var next = Cached.EndDelegate ??
                (Cached.EndDelegate = new ProcessDelegate<TDataContext>(End));
            // Registered factories A then B: B wraps End first, then A wraps B's result, so a call
            // runs A, then B, then End.
            for (int i = this.m_Items.Count - 1; i >= 0; i --) {
                var current = this.m_Items[i].Invoke(next);
                // A factory that returns null is skipped, and the delegate built so far stays as
                // next.
                if (current != null) {
                    next = current;
                }
            }
            return next;
        }

        private static Task End(TDataContext _) {
            return Task.CompletedTask;
        }
        #endregion

        #region Utility
        private static class Cached {
            public static ProcessDelegate<TDataContext> EndDelegate;
        }
        #endregion

    }
}
