/*
 * Runs each command-line word through a load balancer that builds one middleware pipeline per
 * config ("alpha", "beta" or "gamma"). It prints each response and then each config's success and
 * error counts. In each pipeline, empty words are refused first. A wrapping step prefixes the
 * config name once the inner steps return. A conditional branch marks words ending in "!" as loud
 * before the terminal step writes the response.
 */
using System;
using System.Threading.Tasks;

namespace Diamond.Stress.Example {
    /// <summary>Refuses an empty word; passes the others on.</summary>
    public class RefuseEmptyMiddleware : IMiddleware<IDataContext<string, string>> {
        /// <summary>
        /// Delegate for the rest of the pipeline, received from the builder when this middleware is
        /// created.
        /// </summary>
        private readonly ProcessDelegate<IDataContext<string, string>> m_Next;

        public RefuseEmptyMiddleware(
                ProcessDelegate<IDataContext<string, string>> next) {
            m_Next = next;
        }

        public Task InvokeAsync(IDataContext<string, string> context) {
            // IsNullOrEmpty catches both null and "", so neither reaches m_Next or any later step.
            if (string.IsNullOrEmpty(context.Request)) {
                throw new ArgumentException("an empty word");
            }
            return m_Next(context);
        }
    }

    /// <summary>Sends each argument through a load balancer over three
    /// configs, prints each response, then each config's statistics.
    /// </summary>
    public static class Program {
        public static void Main(string[] args) {
            var balancer = new LoadBalancer<string, string, string>();
            balancer.IsEnabledStatistic = true;
            balancer.ProcessorLife = null;
            balancer.Configs = new[] { "alpha", "beta", "gamma" };
            balancer.SetFactory(config => BuildPipeline(config));

            foreach (var word in args) {
                // Blocking on Result handles the words strictly one after another.
                var response = balancer.Process(word).Result;
                // A null response is printed as "(error)".
                Console.WriteLine("'{0}' -> {1}", word, response ?? "(error)");
            }
            foreach (var counter in balancer.Statistics) {
                Console.WriteLine("{0}: {1} success, {2} error",
                    counter.Key, counter.Success, counter.Error);
            }
            // Allows disposal up to five seconds and blocks until it completes.
            balancer.Dispose(TimeSpan.FromSeconds(5)).Wait();
        }

        private static ProcessDelegate<IDataContext<string, string>> BuildPipeline(
                string config) {
            var app = new PipelineBuilder<IDataContext<string, string>>();
            app.Use<RefuseEmptyMiddleware, IDataContext<string, string>>();
            // The prefix is added after next returns, so it wraps the terminal's response: "hi"
            // under "beta" becomes "beta: hi".
            app.Use(async (context, next) => {
                await next();
                context.Response = config + ": " + context.Response;
            });
            app.UseWhen(context => context.Request.EndsWith("!"),
                branch => branch.Use((context, next) => {
                    context["loud"] = true;
                    return next();
                }));
            app.Run(context => {
                // TrimEnd drops every trailing '!', so "hey!!" becomes "hey", and then "HEY"
                // because the branch marked it loud.
                var word = context.Request.TrimEnd('!');
                context.Response = context["loud"] != null ?
                    word.ToUpperInvariant() : word;
                return Task.CompletedTask;
            });
            return app.Build();
        }
    }
}
