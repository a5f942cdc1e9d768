/*
 * Wraps delegates in Processor instances exposed as IBroker, and runs a single request through a
 * processor. The two Create overloads take either an async ProcessDelegate or a synchronous
 * Action, and hand any disposables on to Processor. Empty builds a processor whose step does
 * nothing. Process builds a data context, stores the request in it, awaits the processor and
 * returns the response.
 */
using System;
using System.Threading.Tasks;

namespace Diamond.Stress {
    /// <summary>Processor Extensions</summary>
    public static class ProcessorExtensions {
        #region Extended methods
        /// <summary>Creates a new instance of the processor.</summary>
        public static IBroker<TDataContext> Create<TDataContext>(
                this ProcessDelegate<TDataContext> method,
                params IDisposable[] disposeList) {
            if (method == null) {
                throw new ArgumentNullException(nameof(method));
            }

            return new Processor<TDataContext>(method, disposeList);
        }

        /// <summary>Creates a new instance of the processor.</summary>
        /// <param name="method">The method which implements the task.</param>
        public static IBroker<TDataContext> Create<TDataContext>(
                this Action<TDataContext> method,
                params IDisposable[] disposeList) {
            if (method == null) {
                throw new ArgumentNullException(nameof(method));
            }

            return new Processor<TDataContext>(
                (TDataContext data) => {
                    // The action runs synchronously, so an exception it throws leaves this call
                    // directly instead of being carried by a faulted task.
                    method(data);
                    return Task.CompletedTask;
                },
                disposeList);
        }

        /// <summary>Creates a new instance of the processor.</summary>
        public static IBroker<TDataContext> Empty<TDataContext>() {
            // The dispose list here is null, not an empty array.
            return new Processor<TDataContext>(
                (TDataContext _) => Task.CompletedTask, null);
        }
        #endregion

        #region Process
        public static async Task<TResponse> Process<TRequest, TResponse>(
                this IProcessor<IDataContext<TRequest, TResponse>> processor,
                TRequest request) {
            if (processor == null) {
                throw new ArgumentNullException(nameof(processor));
            }

            var ctx = DataContextExtensions.Create<TRequest, TResponse>();
            ctx.Request = request;
            await processor.Process(ctx);
            // The response is read only after processing completes, so it holds whatever the
            // pipeline stored in the context.
            return ctx.Response;

        }
        #endregion
    }
}
