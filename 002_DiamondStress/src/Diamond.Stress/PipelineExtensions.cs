using System;
using System.Threading.Tasks;

namespace Diamond.Stress {
    public static class PipelineExtensions {
        #region Use
        /// <summary>Adds a middleware delegate to the application's request
        /// pipeline.
        /// </summary>
        /// <typeparam name="TDataContext">Data context.</typeparam>
        /// <param name="app">The <see cref="IPipelineBuilder{TDataContext}"/>
        /// instance.</param>
        /// <param name="middleware">The middleware delegate.</param>
        /// <returns>
        /// The instance of <see cref="IPipelineBuilder{TDataContext}"/>.
        /// </returns>
        public static IPipelineBuilder<TDataContext> Use<TDataContext>(
                this IPipelineBuilder<TDataContext> app,
                Func<TDataContext, Func<Task>, Task> middleware) {
            if (app == null) {
                throw new ArgumentNullException(nameof(app));
            }
            if (middleware == null) {
                throw new ArgumentNullException(nameof(middleware));
            }

            return app.Use(
                (ProcessDelegate<TDataContext> next) => {
                    return (TDataContext context) => {
                        return middleware(context, 
                            () => next(context)
                        );
                    };
                }
            );
        }

        /// <summary>Adds a middleware to the application's request pipeline.
        /// </summary>
        /// <typeparam name="TMiddleware">The middleware type.</typeparam>
        /// <param name="app">The <see cref="IPipelineBuilder{TDataContext}"/>
        /// instance.</param>
        /// <returns>
        /// The instance of <see cref="IPipelineBuilder{TDataContext}"/>.
        /// </returns>
        public static IPipelineBuilder<TDataContext> Use<TMiddleware, TDataContext>(
                this IPipelineBuilder<TDataContext> app)
                where TMiddleware : IMiddleware<TDataContext> {
            return app.Use<TDataContext>(typeof(TMiddleware));
        }

        /// <summary>Adds a middleware to the application's request pipeline.
        /// </summary>
        /// <typeparam name="TDataContext">Data context.</typeparam>
        /// <param name="app">The <see cref="IPipelineBuilder{TDataContext}"/>
        /// instance.</param>
        /// <param name="middleware">The middleware type.</param>
        /// <returns>The instance of <see cref="IPipelineBuilder{TDataContext}"/>.
        /// </returns>
        public static IPipelineBuilder<TDataContext> Use<TDataContext>(
                this IPipelineBuilder<TDataContext> app,
                Type middleware) {
            if (app == null) {
                throw new ArgumentNullException(nameof(app));
            }
            if (middleware == null) {
                throw new ArgumentNullException(nameof(middleware));
            }

            return app.Use((ProcessDelegate<TDataContext> next) => {
                var sp = new ServiceProvider<TDataContext>(app.Services, next);
                var instance = FactoryExtensions.ActivatorCreateInstance(middleware, sp)
                    as IMiddleware<TDataContext>;
                if (instance == null) {
                    throw new InvalidOperationException("cannot create an instance of the '" + 
                        middleware.Name + "' type");
                }

                return instance.InvokeAsync;
            });
        }
        #endregion

        #region Run
        /// <summary>Adds a terminal middleware delegate to the application's
        /// request pipeline.
        /// </summary>
        /// <typeparam name="TDataContext">Data context.</typeparam>
        /// <param name="app">The <see cref="IPipelineBuilder{TDataContext}"/>
        /// instance.</param>
        /// <param name="handler">The request handler.</param>
        public static void Run<TDataContext>(
                this IPipelineBuilder<TDataContext> app,
                ProcessDelegate<TDataContext> handler) {

            if (app == null) {
                throw new ArgumentNullException(nameof(app));
            }

            if (handler == null) {
                throw new ArgumentNullException(nameof(handler));
            }

            app.Use(_ => handler);
        }
        #endregion

        #region UseWhen
        /// <summary>Conditionally creates a branch in the request pipeline
        /// that is rejoined to the main pipeline.
        /// </summary>
        /// <typeparam name="TDataContext">Data context.</typeparam>
        /// <param name="app">The <see cref="IPipelineBuilder{TDataContext}"/>
        /// instance.</param>
        /// <param name="predicate">Invoked with the request environment to
        /// determine if the branch should be taken</param>
        /// <param name="configuration">Configures a branch to take</param>
        /// <returns>The instance of <see cref="IPipelineBuilder{TDataContext}"/>.
        /// </returns>
        public static IPipelineBuilder<TDataContext> UseWhen<TDataContext>(
                this IPipelineBuilder<TDataContext> app,
                Func<TDataContext,bool> predicate,
                Action<IPipelineBuilder<TDataContext>> configuration) {
            if (app == null) {
                throw new ArgumentNullException(nameof(app));
            }

            if (predicate == null) {
                throw new ArgumentNullException(nameof(predicate));
            }

            if (configuration == null) {
                throw new ArgumentNullException(nameof(configuration));
            }

            var branchBuilder =
                new PipelineBuilder<TDataContext>() { Services = app.Services };
            configuration(branchBuilder);

            return app.Use(main => {
                branchBuilder.Run(main);
                var branch = branchBuilder.Build();

                return context => {
                    return predicate(context) ? 
                        branch(context) : main(context);
                };
            });
        }
        #endregion

        #region Build processor
        public static IBroker<TDataContext> BuildProcessor<TDataContext>(
                    this IPipelineBuilder<TDataContext> builder) {
            if (builder == null) {
                throw new ArgumentNullException(nameof(builder));
            }

            var method = builder.Build();
            if (method == null) {
                return null;
            }

            return method.Create();
        }
        #endregion
    }
}
