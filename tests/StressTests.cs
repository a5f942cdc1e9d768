/*
 * Exercises the stress library. One test set builds pipelines from class, inline and conditional
 * middlewares, with Echo run last. Others cover standalone processors, data contexts and factories
 * built from reference trackers. The load balancer tests use configs a, b and c, and check turn
 * order, per-config statistics, processor lifetimes, exception handling, disposal and background
 * Enqueue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Diamond.Stress;
using Xunit;

namespace Diamond.Tests {
    public class StressTests {
        /// <summary>
        /// Counts Dispose calls, so tests can check that a handed object is disposed exactly once.
        /// </summary>
        private sealed class Disposable : IDisposable {
            public int Count;
            public void Dispose() { Count++; }
        }

        /// <summary>
        /// Answers only requests for string, with "from services". The tests expect this value to
        /// become Prefix's prefix argument.
        /// </summary>
        private sealed class Services : IServiceProvider {
            public object GetService(Type serviceType) {
                return serviceType == typeof(string) ? "from services" : null;
            }
        }

        /// <summary>
        /// Awaits the rest of the pipeline first and then prefixes its response, so it decorates
        /// whatever the later steps produced.
        /// </summary>
        public class Prefix : IMiddleware<IDataContext<string, string>> {
            private readonly ProcessDelegate<IDataContext<string, string>> m_Next;
            private readonly string m_Prefix;

            public Prefix(ProcessDelegate<IDataContext<string, string>> next,
                    string prefix) {
                m_Next = next;
                m_Prefix = prefix;
            }

            public async Task InvokeAsync(IDataContext<string, string> context) {
                await m_Next(context);
                context.Response = m_Prefix + ": " + context.Response;
            }
        }

        private static Task Echo(IDataContext<string, string> context) {
            context.Response = context.Request;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs configure first and adds Echo afterwards, so Echo is the last step after every
        /// configured middleware. Echo copies the request into the response.
        /// </summary>
        private static IBroker<IDataContext<string, string>> Pipeline(
                Action<IPipelineBuilder<IDataContext<string, string>>> configure) {
            var app = new PipelineBuilder<IDataContext<string, string>> {
                Services = new Services()
            };
            configure(app);
            app.Run(Echo);
            return app.BuildProcessor();
        }

        /// <summary>
        /// Statistics are on and the configs are a, b and c. The life passed in is null, zero or
        /// positive, and the tests compare those cases.
        /// </summary>
        private static LoadBalancer<string, string, string> Balancer(
                Func<string, ProcessDelegate<IDataContext<string, string>>> factory,
                TimeSpan? life) {
            var balancer = new LoadBalancer<string, string, string>();
            balancer.IsEnabledStatistic = true;
            balancer.ProcessorLife = life;
            balancer.Configs = new[] { "a", "b", "c" };
            balancer.SetFactory(factory);
            return balancer;
        }

        [Fact]
        public async Task PipelineRunsClassInlineAndBranchMiddlewares() {
            // Trace for "xy": Prefix calls next, the inline step makes "xy!", and the predicate
            // sees "xy!", which starts with x, so the branch makes "XY!". Echo then copies it, and
            // Prefix gives "from services: XY!". For "ab" the branch is skipped, so the response
            // is "from services: ab!".
            var processor = Pipeline(app => app
                .Use<Prefix, IDataContext<string, string>>()
                .Use(async (context, next) => {
                    context.Request += "!";
                    await next();
                })
                .UseWhen(context => context.Request.StartsWith("x"),
                    branch => branch.Use((context, next) => {
                        context.Request = context.Request.ToUpperInvariant();
                        return next();
                    })));

            Assert.Equal("from services: XY!", await processor.Process<string, string>("xy"));
            Assert.Equal("from services: ab!", await processor.Process<string, string>("ab"));
        }

        [Fact]
        public async Task BranchMiddlewareClassGetsNextAndServices() {
            // The branch is always taken. A class middleware inside it must still receive its next
            // delegate and its services argument.
            var processor = Pipeline(app => app.UseWhen(context => true,
                branch => branch.Use<Prefix, IDataContext<string, string>>()));

            Assert.Equal("from services: hi", await processor.Process<string, string>("hi"));
        }

        [Fact]
        public async Task ProcessorGivesResponseAndDisposesWhatItWasHanded() {
            var handed = new Disposable();
            // Wraps an Action together with a disposable, so "ab" comes back as "abab". Two
            // Dispose calls dispose the handed object once. Processing after disposal is expected
            // to throw ObjectDisposedException.
            var processor = ProcessorExtensions.Create<IDataContext<string, string>>(
                context => { context.Response = context.Request + context.Request; },
                handed);

            Assert.Equal("abab", await processor.Process<string, string>("ab"));
            processor.Dispose();
            processor.Dispose();

            Assert.Equal(1, handed.Count);
            await Assert.ThrowsAsync<ObjectDisposedException>(
                () => processor.Process(DataContextExtensions.Create<string, string>()));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DataContextKeepsAndRemovesNamedItems(bool isSynchronized) {
            // Assigning null makes the key read back as null. A null key throws
            // ArgumentNullException. The same holds with and without synchronization.
            var context = DataContextExtensions.Create<string, string>(isSynchronized);
            Assert.Null(context["key"]);
            context["key"] = 1;
            Assert.Equal(1, context["key"]);
            context["key"] = null;
            Assert.Null(context["key"]);
            Assert.Throws<ArgumentNullException>(() => context[null] = 1);
        }

        [Fact]
        public async Task FactoryProcessorDisposesItsTracker() {
            var handed = new Disposable();
            // Each config gets a tracker around a delegate that prefixes the config, so config "c"
            // and request "r" give "cr". The handed object stays undisposed until the resulting
            // processor itself is disposed.
            Func<string, ReferenceTracker<ProcessDelegate<IDataContext<string, string>>>> trackers =
                config => new ReferenceTracker<ProcessDelegate<IDataContext<string, string>>>(
                    context => {
                        context.Response = config + context.Request;
                        return Task.CompletedTask;
                    },
                    handed);
            var processor = trackers.Create<string, IDataContext<string, string>>()("c");

            Assert.Equal("cr", await processor.Process<string, string>("r"));
            Assert.Equal(0, handed.Count);
            ((IDisposable)processor).Dispose();
            Assert.Equal(1, handed.Count);
        }

        [Fact]
        public async Task LoadBalancerGivesResponsesAndCountsThem() {
            // Life null. The successes 0, 1, 1 show that the first call went to b and the second
            // to c, so the turn starts at the second config.
            var balancer = Balancer(config => Echo, null);

            Assert.Equal("one", await balancer.Process("one"));
            Assert.Equal("two", await balancer.Process("two"));

            var statistics = balancer.Statistics;
            Assert.Equal(new[] { "a", "b", "c" }, Array.ConvertAll(statistics, s => s.Key));
            Assert.Equal(new ulong[] { 0, 1, 1 }, Array.ConvertAll(statistics, s => s.Success));
            await balancer.Dispose(TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task LoadBalancerTakesConfigsInTurn() {
            var served = new List<string>();
            // With life zero, six calls are served b, c, a, b, c, a, wrapping after the last
            // config.
            var balancer = Balancer(config => context => {
                served.Add(config);
                return Task.CompletedTask;
            }, TimeSpan.Zero);

            for (int i = 0; i < 6; i++) {
                await balancer.Process("r");
            }

            Assert.Equal(new[] { "b", "c", "a", "b", "c", "a" }, served);
        }

        /// <summary>
        /// Life 0 makes a processor on every call, so six calls give 6. Life null makes one per
        /// config and reuses it, so the count is 3.
        /// </summary>
        [Theory]
        [InlineData(0, 6)]
        [InlineData(-1, 3)]
        public async Task LoadBalancerMakesProcessorsPerCallOrReusesThem(
                int lifeMilliseconds, int made) {
            var count = 0;
            var balancer = Balancer(config => {
                Interlocked.Increment(ref count);
                return Echo;
            }, lifeMilliseconds < 0 ? (TimeSpan?)null : TimeSpan.FromMilliseconds(lifeMilliseconds));

            for (int i = 0; i < 6; i++) {
                await balancer.Process("r");
            }

            Assert.Equal(made, count);
        }

        [Fact]
        public async Task LoadBalancerRemakesProcessorsAfterTheirLife() {
            var count = 0;
            var balancer = Balancer(config => {
                Interlocked.Increment(ref count);
                return Echo;
            }, TimeSpan.FromSeconds(1));

            // The first call makes processors for all three configs, so the count is 3. After 1.2
            // s, past the 1 s life, the next call remakes one, so the count is 4.
            await balancer.Process("r");
            Assert.Equal(3, count);
            await Task.Delay(1200);
            await balancer.Process("r");
            Assert.Equal(4, count);
        }

        [Fact]
        public async Task LoadBalancerCountsFailuresAndClearsThem() {
            // Only b throws, and life is zero. The calls land on b, c, a, b. Calls through b
            // return a null response instead of throwing, because the default handling absorbs the
            // exception.
            var balancer = Balancer(config => context => {
                if (config == "b") throw new InvalidOperationException();
                return Echo(context);
            }, TimeSpan.Zero);

            Assert.Null(await balancer.Process("fails on b"));
            await balancer.Process("c");
            await balancer.Process("a");
            await balancer.Process("fails again on b");

            var b = balancer.Statistics[1];
            Assert.Equal(2UL, b.Error);
            // b failed twice with only other configs' successes in between, so its sequential
            // count is 2. Sequential counts are kept per config.
            Assert.Equal(2UL, b.SequentialError);
            Assert.Equal(0UL, b.Success);
            balancer.ClearStatistic();
            Assert.Equal(0UL, balancer.Statistics[1].Error);
        }

        private sealed class Rethrowing : LoadBalancer<string, string, string> {
            protected override bool OnException(IStatisticCounter<string> config,
                    IProcessor<IDataContext<string, string>> processor,
                    IDataContext<string, string> dataContext, Exception exception) {
                // Returning false makes Process let the exception out, as the next test expects.
                return false;
            }
        }

        [Fact]
        public async Task LoadBalancerThrowsWhenOnExceptionSaysSo() {
            var balancer = new Rethrowing { Configs = new[] { "a" } };
            // The cast picks the SetFactory overload that takes an Action. The only config, "a",
            // always throws.
            balancer.SetFactory(config => (Action<IDataContext<string, string>>)(
                context => throw new InvalidOperationException()));

            await Assert.ThrowsAsync<InvalidOperationException>(() => balancer.Process("r"));
        }

        [Fact]
        public async Task LoadBalancerDisposesTransientTrackersAndRefusesAfterDispose() {
            var handed = new Disposable();
            var balancer = new LoadBalancer<string, string, string> { Configs = new[] { "a" } };
            // The life is not set. After one call the tracker's object has been disposed once, so
            // the tracker is released after use. After Dispose, Process must throw
            // ObjectDisposedException.
            balancer.SetFactory(config =>
                new ReferenceTracker<ProcessDelegate<IDataContext<string, string>>>(Echo, handed));

            Assert.Equal("r", await balancer.Process("r"));
            Assert.Equal(1, handed.Count);
            await balancer.Dispose(TimeSpan.FromSeconds(5));
            await Assert.ThrowsAsync<ObjectDisposedException>(() => balancer.Process("r"));
        }

        [Fact]
        public async Task LoadBalancerEnqueueProcessesInTheBackground() {
            // Enqueue returns without waiting, and the action completes this source from the
            // background. TrySetResult does not throw if it is set again, and awaiting the task
            // waits for the queued item.
            var done = new TaskCompletionSource<string>();
            var balancer = new LoadBalancer<string, string, string> { Configs = new[] { "a" } };
            balancer.SetFactory(config => (Action<IDataContext<string, string>>)(
                context => done.TrySetResult(context.Request)));

            var queued = DataContextExtensions.Create<string, string>();
            queued.Request = "queued";
            balancer.Enqueue(queued);

            Assert.Equal("queued", await done.Task);
        }
    }
}
