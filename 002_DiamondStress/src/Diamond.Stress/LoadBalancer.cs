using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Diamond.Stress
{
    #region class

    /// <summary>
    /// Processorに連続して実行をする時に、ラウンドロビンを使って処理を割り当てる。
    /// また、Processorは使い回しをするための設定を行える
    /// </summary>
    public class LoadBalancer<TConfig, TDataContext> : IProcessor<TDataContext>, IBroker<TDataContext>, IDisposable
    {
        #region class

        #region ConfigData
        /// <summary>
        /// Success and error counters for one config. Callers lock SyncRoot around Add.
        /// </summary>
        sealed class ConfigData : IStatisticCounter<TConfig>, IStatisticCounter
        {
            #region variable
            internal readonly object SyncRoot = new object();

            internal TConfig Config;
            ulong m_Error;
            ulong m_Success;
            ulong m_SequentialError;
            ulong m_SequentialSuccess;
            #endregion

            #region IStatisticCounter<TConfig>
            TConfig IStatisticCounter<TConfig>.Key { get { return this.Config; } }
            ulong IStatisticCounter.Error { get { return this.m_Error; } }
            ulong IStatisticCounter.Success { get { return this.m_Success; } }
            ulong IStatisticCounter.SequentialError { get { return this.m_SequentialError; } }
            ulong IStatisticCounter.SequentialSuccess { get { return this.m_SequentialSuccess; } }
            #endregion

            #region method

            internal void ClearStatistic()
            {
                lock (this.SyncRoot)
                {
                    this.m_Error
                        = this.m_Success
                        = this.m_SequentialError
                        = this.m_SequentialSuccess
                        = 0;
                }
            }
            /// <summary>
            /// Caller must hold SyncRoot. A success resets the error streak, and an error resets
            /// the success streak.
            /// </summary>
            internal void Add(bool isOK)
            {
                if (isOK)
                {
                    this.m_Success++;
                    this.m_SequentialSuccess++;
                    this.m_SequentialError = 0;
                }
                else
                {
                    this.m_Error++;
                    this.m_SequentialError++;
                    this.m_SequentialSuccess = 0;
                }
            }
            #endregion
        }
        #endregion
        #region enum

        /// <summary>
        /// States only move forward: None, then Wait (disposal requested while still in use), then
        /// End. They are compared with &lt;=, so member order matters.
        /// </summary>
        enum DisposeState : byte
        {
            None,
            Wait,
            End,
        }
        #endregion
        #region interface

        /// <summary>
        /// Processorをメモリ上で保持しておくための共通化した内部使用のみのインターフェイス
        /// </summary>
        interface IInternalProcessor : IProcessor<TDataContext>, IDisposable
        {
            #region property

            IStatisticCounter<TConfig> Statistic { get; }
            IProcessor<TDataContext> Processor { get; }
            #endregion
        }
        #endregion
        #region SingletonContainer: Singletonとして用いるProcessorのオブジェクト
        /// <summary>
        /// Singletonとして用いるProcessorのオブジェクト
        /// </summary>
        sealed class SingletonContainer : IDisposable
        {
            #region variable

            /// <summary>
            /// Holds a reusable processor with a usage count. The count is guarded by the config's
            /// SyncRoot, which is shared with every container for that config.
            /// </summary>
            public readonly ConfigData Config;
            public readonly IProcessor<TDataContext> Processor;
            public readonly LoadBalancer<TConfig, TDataContext> Owner;
            long m_Usage;
            internal volatile DisposeState IsDisposed;
            #endregion

            #region field
            public readonly long CreateDateTicks = DateTime.UtcNow.Ticks;
            #endregion

            #region constructor
            public SingletonContainer(LoadBalancer<TConfig, TDataContext> owner, ConfigData config, IProcessor<TDataContext> processor)
            {
                this.Owner = owner;
                this.Config = config;
                this.Processor = processor;
            }
            #endregion
            #region method
            /// <summary>
            /// life is in ticks; 0 or below means no expiry. An expired container is disposed and
            /// null is returned so the caller creates a replacement.
            /// </summary>
            public IInternalProcessor Begin(long life)
            {
                if (
                    0 < life &&
                    this.CreateDateTicks + life <= DateTime.UtcNow.Ticks
                    )
                {//lifetime exceeded
                    this.Dispose();
                    return null;
                }
                lock (this.Config.SyncRoot)
                {
                    // A container whose disposal is pending or done hands out no more uses.
                    if (this.IsDisposed != DisposeState.None) return null;
                    this.m_Usage++;
                }
                return new SingletonProcessor(this);
            }
            /// <summary>
            /// Releases one use. The processor is disposed here only if disposal was already
            /// requested and this was the last use.
            /// </summary>
            public void End()
            {
                lock (this.Config.SyncRoot)
                {
                    this.m_Usage--;
                    if (this.IsDisposed == DisposeState.None) return;
                    if (0 < this.m_Usage) return;
                }
                this.Dispose();
            }
            /// <summary>
            /// With uses outstanding, only Wait is recorded and the last End finishes the job. End
            /// is set under the lock, so the processor is disposed at most once.
            /// </summary>
            public void Dispose()
            {
                if (DisposeState.End <= this.IsDisposed) return;
                lock (this.Config.SyncRoot)
                {
                    if (DisposeState.End <= this.IsDisposed) return;
                    this.IsDisposed = DisposeState.Wait;
                    if (0 < this.m_Usage) return;
                    this.IsDisposed = DisposeState.End;
                }
                this.Processor.TryDispose();
            }
            #endregion
        }
        #endregion
        #region SingletonProcessor: 再利用してるProcessorのオブジェクトにラップしたもの
        /// <summary>
        /// 再利用してるProcessorのオブジェクトにラップしたもの。
        /// Statisticの統計処理や再利用が検知したり等を行うため
        /// </summary>
        sealed class SingletonProcessor : IInternalProcessor
        {
            /// <summary>
            /// One wrapper per successful Begin; disposing it releases that one use.
            /// </summary>
            private readonly SingletonContainer m_Singleton;
            public SingletonProcessor(SingletonContainer ownerProc)
            {
                this.m_Singleton = ownerProc;
            }

            async Task IProcessor<TDataContext>.Process(TDataContext context)
            {
                var isOK = false;
                try
                {
                    await this.m_Singleton.Processor.Process(context);
                    isOK = true;
                }
                finally
                {
                    // The owner's flag is read when the call finishes, so toggling statistics
                    // affects calls already running.
                    if (this.m_Singleton.Owner.m_IsEnabledStatistic)
                    {
                        var config = this.m_Singleton.Config;
                        lock (config.SyncRoot)
                        {
                            config.Add(isOK);
                        }
                    }
                }
            }

            IStatisticCounter<TConfig> IInternalProcessor.Statistic { get { return this.m_Singleton.Config; } }
            IProcessor<TDataContext> IInternalProcessor.Processor { get { return this.m_Singleton.Processor; } }

            public void Dispose()
            {
                this.m_Singleton.End();
            }
        }
        #endregion
        #region TransientProcessor: 再利用しないProcessorのオブジェクトにラップしたもの
        /// <summary>
        /// 再利用しないProcessorのオブジェクトにラップしたもの。
        /// Statisticの統計処理のため
        /// </summary>
        sealed class TransientProcessor : IInternalProcessor
        {
            /// <summary>
            /// Unlike the singleton wrapper, the statistics flag is captured at construction.
            /// </summary>
            private readonly bool m_IsEnabledStatistic;
            private readonly ConfigData m_Config;
            private readonly IProcessor<TDataContext> m_Processor;
            public TransientProcessor(bool isEnabledStatistic, ConfigData config, IProcessor<TDataContext> processor)
            {
                this.m_IsEnabledStatistic = isEnabledStatistic;
                this.m_Config = config;
                this.m_Processor = processor;
            }
            async Task IProcessor<TDataContext>.Process(TDataContext context)
            {
                bool isOK = false;
                try
                {
                    // A missing processor is counted as a failure.
                    if (this.m_Processor != null)
                    {
                        await this.m_Processor.Process(context);
                        isOK = true;
                    }
                }
                finally
                {
                    if (this.m_IsEnabledStatistic)
                    {
                        lock (this.m_Config.SyncRoot)
                        {
                            this.m_Config.Add(isOK);
                        }
                    }
                }
            }
            IStatisticCounter<TConfig> IInternalProcessor.Statistic { get { return this.m_Config; } }
            IProcessor<TDataContext> IInternalProcessor.Processor { get { return this.m_Processor; } }
            public void Dispose()
            {
                // The transient wrapper owns its processor, so disposing the wrapper disposes it.
                this.m_Processor.TryDispose();
            }
        }
        #endregion

        #endregion
        #region variable

        /// <summary>
        /// ushort counter wraps after 65535. With 3 configs, calls 1, 2, 3 go to indices 1, 2, 0.
        /// </summary>
        ushort m_RoundRobin;
        /// <summary>
        /// Bumped on every refresh so ProcessSingleton can tell that the instance array was
        /// swapped.
        /// </summary>
        int m_Version;
        /// <summary>
        /// Ticks: -1 reuse without limit, 0 new processor per call, positive lifetime of a reused
        /// processor.
        /// </summary>
        long m_ProcessorLife;
        int m_AllProcessCount;
        ConfigData[] m_Statistics;
        IReadOnlyList<TConfig> m_Configs;
        SingletonContainer[] m_Instances;
        volatile bool m_IsDisposed;
        volatile bool m_IsEnabledStatistic;
        Func<TConfig, IProcessor<TDataContext>> m_Factory;
        /// <summary>
        /// Completed once disposal has finished, by Dispose or by the last running Process.
        /// </summary>
        readonly TaskCompletionSource<bool> m_EndDispose = new TaskCompletionSource<bool>();
        readonly object m_SyncRoot = new object();
        #endregion

        #region method

        /// <summary>
        /// Callers hold m_SyncRoot. The version is bumped first so lock-free readers retry.
        /// Containers with an equal config are kept unless force_recreate_all is set. Unmatched old
        /// ones are disposed after the new array is published, and a container still in use defers
        /// its disposal.
        /// </summary>
        void OnRefreshSingletonInstances(bool force_recreate_all = false)
        {
            if (this.m_IsDisposed) throw new ObjectDisposedException("LoadBalancer");

            Interlocked.Increment(ref this.m_Version);
            var singletonInstances = this.m_Instances;
            if (this.IsProcessorsTransient)
            {//不要

                this.m_Instances = null;
                Functions.TryDispose(singletonInstances);
                return;
            }
            var factory = this.Factory;
            var statistics = this.m_Statistics;
            // With no configs the current instances are left as they are.
            if (statistics == null || statistics.Length <= 0)
            {//再利用する場合は必須だが、この後設定であるケースの回避
                return;
            }
            var newInstances = new List<SingletonContainer>(statistics.Length);
            var oldInstances = new List<SingletonContainer>();
            if (singletonInstances != null && 0 < singletonInstances.Length)
            {
                oldInstances.AddRange(singletonInstances);
            }
            for (int i = 0; i < statistics.Length; i++)
            {
                var statistic = statistics[i];
                var olds_index = force_recreate_all ? -1 : oldInstances.FindIndex(_ => Equals(_.Config.Config, statistic.Config));
                if (0 <= olds_index)
                {
                    var singleton = oldInstances[olds_index];
                    oldInstances.RemoveAt(olds_index);
                    newInstances.Add(singleton);
                }
                else
                {
                    if (factory != null)
                    {
                        var conf = statistic.Config;
                        if (conf != null)
                        {
                            var proc = factory.Invoke(conf);
                            if (proc != null)
                            {
                                var singleton = new SingletonContainer(this, statistic, proc);
                                newInstances.Add(singleton);
                            }
                        }
                    }
                }
            }
            // An empty result is stored as null, which makes ProcessSingleton fall back to
            // transient processors.
            this.m_Instances = 0 < newInstances.Count ? newInstances.ToArray() : null;
            Functions.TryDispose(oldInstances);
        }

        public Func<TConfig, IProcessor<TDataContext>> Factory
        {
            get
            {
                var result = this.m_Factory;
                Thread.MemoryBarrier();
                return result;
            }
            set
            {
                if (this.m_Factory != value)
                {
                    if (this.m_IsDisposed) throw new ObjectDisposedException("LoadBalancer");
                    lock (this.m_SyncRoot)
                    {
                        if (this.m_Factory != value)
                        {
                            if (this.m_IsDisposed) throw new ObjectDisposedException("LoadBalancer");
                            this.m_Factory = value;
                            // A new factory recreates every singleton so no processor from the old
                            // factory is reused.
                            this.OnRefreshSingletonInstances(true);
                        }
                    }
                }
            }
        }
        

        /// <summary>
        /// IProcessorを作り出す物を取得した時はFactoryの値が変更された時に再作成を行う
        /// </summary>
        /// <param name="factory"></param>
        public void SetFactory(Func<TConfig, Action<TDataContext>> factory)
            => this.Factory = FactoryExtensions.Create<TConfig, TDataContext>(factory);
        /// <summary>
        /// IProcessorを作り出す物を取得した時はFactoryの値が変更された時に再作成を行う
        /// </summary>
        /// <param name="factory"></param>
        public void SetFactory(Func<TConfig, ReferenceTracker<Action<TDataContext>>> factory)
            => this.Factory = FactoryExtensions.Create<TConfig, TDataContext>(factory);

        /// <summary>
        /// IProcessorを作り出す物を取得した時はFactoryの値が変更された時に再作成を行う
        /// </summary>
        /// <param name="factory"></param>
        public void SetFactory(Func<TConfig, ProcessDelegate<TDataContext>> factory)
            => this.Factory = FactoryExtensions.Create<TConfig, TDataContext>(factory);

        /// <summary>
        /// IProcessorを作り出す物を取得した時はFactoryの値が変更された時に再作成を行う
        /// </summary>
        /// <param name="factory"></param>
        public void SetFactory(Func<TConfig, ReferenceTracker<ProcessDelegate<TDataContext>>> factory)
            => this.Factory = FactoryExtensions.Create<TConfig, TDataContext>(factory);

        public IReadOnlyList<TConfig> Configs
        {
            get
            {
                var result = this.m_Configs;
                Thread.MemoryBarrier();
                // Never returns null; an unset list reads as empty.
                if (result == null) result = Array.Empty<TConfig>();
                return result;
            }
            set
            {
                if (this.m_Configs != value)
                {
                    if (this.m_IsDisposed) throw new ObjectDisposedException("LoadBalancer");
                    // The configs are copied, so later changes to the caller's list have no
                    // effect.
                    var configs = value == null ? null : value.ToArray();
                    if (configs == null) configs = Array.Empty<TConfig>();
                    ConfigData[] statistics;
                    if (configs.Length == 0) statistics = Array.Empty<ConfigData>();
                    else if (configs.Length <= ushort.MaxValue) statistics = new ConfigData[configs.Length];
                    else throw new ArgumentOutOfRangeException("Configs");//無駄に0xFFFFを超える必要はない

                    lock (this.m_SyncRoot)
                    {
                        if (this.m_Configs != value)
                        {
                            if (this.m_IsDisposed) throw new ObjectDisposedException("LoadBalancer");
                            var origin = this.m_Statistics;
                            for (int i = 0; i < statistics.Length; i++)
                            {
                                var conf = configs[i];
                                // An existing counter whose config is equal is carried over, so
                                // statistics survive reordering.
                                var statistic = origin == null ? null : Array.Find(origin, _ => Equals(_.Config, conf));
                                //すでにあるConfigのChangeddを消さないように継続させる
                                if (statistic == null) statistic = new ConfigData();
                                statistic.Config = conf;
                                statistics[i] = statistic;
                            }
                            this.m_Configs = Array.AsReadOnly(configs);
                            this.m_Statistics = statistics;
                            // Refresh keeps the containers of unchanged configs.
                            this.OnRefreshSingletonInstances();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// IProcessorが再利用されるかを取得
        /// </summary>
        public bool IsReusableProcessors
        {
            get
            {
                var result = this.m_ProcessorLife;
                Thread.MemoryBarrier();
                return result != 0;//不要と判断されている場合は、破棄以外役に立たないので、再利用されない範囲に該当する
                                   //0は再利用されないので現在の統計情報をクリアする意味でも有用
            }
        }

        /// <summary>
        /// IProcessorが再利用されない時はTrue
        /// </summary>
        public bool IsProcessorsTransient
        {
            get
            {
                var result = this.m_ProcessorLife;
                Thread.MemoryBarrier();
                return result == 0;//不要と判断されている場合は、破棄以外役に立たないので、再利用されない範囲に該当する
                                   //0は再利用されないので現在の統計情報をクリアする意味でも有用
            }
        }

        /// <summary>
        /// まとめられた統計情報が取得出来る
        /// </summary>
        public IStatisticCounter<TConfig>[] Statistics
        {
            get
            {
                // Only the array is copied; its elements are the live counter objects.
                IStatisticCounter<TConfig>[] origin = m_Statistics;
                Thread.MemoryBarrier();
                if (origin == null) return Array.Empty<IStatisticCounter<TConfig>>();
                //統計情報は比較的に細かく更新されるので、値渡しに変更
                return (IStatisticCounter<TConfig>[])origin.Clone();
            }
        }

        /// <summary>
        /// 統計情報を全てクリアする
        /// </summary>
        public void ClearStatistic()
        {
            // Each config is cleared under its own lock, so the reset is not atomic across
            // configs.
            var stat = this.m_Statistics;
            Thread.MemoryBarrier();
            if (stat == null || stat.Length == 0) return;
            for (int i = 0; i < stat.Length; i++)
            {
                stat[i].ClearStatistic();
            }
        }
        protected virtual bool Equals(
            TConfig x,
            TConfig y
            )
            => Object.Equals(x, y);

        #endregion
        #region property

        /// <summary>
        /// Statisticの統計処理を有効化の状態を取得/設定をする。
        /// A property that gets/sets the state of enablement of Statistical processing of Statistic.
        /// </summary>
        [DefaultValue(false)]
        public virtual bool IsEnabledStatistic
        {
            get { return this.m_IsEnabledStatistic; }
            set
            {
                if (this.m_IsEnabledStatistic != value)
                {
                    if (this.m_IsDisposed) throw new ObjectDisposedException("LoadBalancer");
                    this.m_IsEnabledStatistic = value;
                    this.ClearStatistic();//これ以上に適切なクリアタイミング有料と思われるが
                }
            }
        }

        /// <summary>
        /// Processorを再利用する期間を取得/設定する。nullは無期限、1ミリ秒未満は再利用しない
        /// </summary>
        public virtual TimeSpan? ProcessorLife
        {
            get
            {
                var result = m_ProcessorLife;
                Thread.MemoryBarrier();
                if (result < 0) return null;
                return new TimeSpan(result);
            }
            set
            {
                // null or a span at TimeSpan.MaxValue becomes -1 (no limit), and negatives become
                // 0. 0.5 ms (5000 ticks) is below TicksPerMillisecond (10000) and becomes 0. 1 s
                // becomes 10,000,000.
                var value_ticks = value != null && value.Value.Ticks < TimeSpan.MaxValue.Ticks ? Math.Max(value.Value.Ticks, 0) : -1;
                if (0 <= value_ticks && value_ticks < TimeSpan.TicksPerMillisecond) value_ticks = 0;//再利用はされないが番目に使われるので、統計情報のクリアをさせるために使う

                if (this.m_ProcessorLife != value_ticks)
                {
                    if (this.m_IsDisposed) throw new ObjectDisposedException("LoadBalancer");
                    lock (this.m_SyncRoot)
                    {
                        if (this.m_ProcessorLife != value_ticks)
                        {
                            if (this.m_IsDisposed) throw new ObjectDisposedException("LoadBalancer");
                            var oldvalue_IsReusable = this.IsReusableProcessors;
                            this.m_ProcessorLife = value_ticks;
                            var newvalue_IsReusable = this.IsReusableProcessors;
                            // Instances are rebuilt only when switching between transient and
                            // reusable. Changing one positive life to another only affects later
                            // Begin checks.
                            if (oldvalue_IsReusable == newvalue_IsReusable) return;
                            this.OnRefreshSingletonInstances();//不要な再初期化を実行しないようにする
                        }
                    }
                }
            }
        }
        #endregion

        public virtual async Task Process(TDataContext context)
        {
            if (this.m_IsDisposed) throw new ObjectDisposedException("LoadBalancer");
            var roundRobin = ++this.m_RoundRobin;
            // Life 0 builds a fresh processor for this call; otherwise a shared one is taken.
            IInternalProcessor proc = this.m_ProcessorLife == 0 ? this.ProcessTransient(roundRobin) : this.ProcessSingleton(roundRobin);
            try
            {
                if (proc == null) throw new Exception("The Processor is empty");
                try
                {
                    Interlocked.Increment(ref this.m_AllProcessCount);
                    await proc.Process(context);
                }
                catch (Exception ex) when (this.OnException(proc.Statistic, proc.Processor, context, ex)) { }
                finally
                {
                    // After disposal is requested, the last running call completes m_EndDispose.
                    var running = Interlocked.Decrement(ref this.m_AllProcessCount);
                    if (this.m_IsDisposed && running <= 0)
                    {
                        lock (this.m_SyncRoot)
                        {
                            proc.TryDispose();
                            this.m_EndDispose.TrySetResult(true);
                        }
                    }
                }
            }
            finally
            {
                if (proc != null) proc.Dispose();
            }
        }

        /// <summary>
        /// The returned task is discarded, so callers see neither completion nor exceptions.
        /// </summary>
        public void Enqueue(TDataContext data)
        {
            this.Process(data);
        }

        private IInternalProcessor ProcessTransient(ushort roundRobin)
        {
            var statistics = this.m_Statistics;
            if (statistics == null) return null;
            var index = roundRobin % statistics.Length;
            var statistic = statistics[index];
            var conf = statistic.Config;
            if (conf == null) return null;

            var proc = this.Factory?.Invoke(conf);
            if (proc == null) return null;

            return new TransientProcessor(this.m_IsEnabledStatistic, statistic, proc);
        }

        /// <summary>
        /// Fast path without a lock. On failure it retries under the lock, then replaces the slot's
        /// container. If that still fails with an unchanged version, it falls back to a transient
        /// processor.
        /// </summary>
        private IInternalProcessor ProcessSingleton(ushort roundRobin)
        {
            while (true)
            {
                var life = this.m_ProcessorLife;
                var instances = this.m_Instances;
                var version = this.m_Version;
                Thread.MemoryBarrier();

                if (instances == null || life == 0)
                {//再利用しない設定になってる場合
                    break;
                }
                //スレッドローカルで途中で再作成されても、参照が持たれているのもあって、以後は安全に処理されるだし、
                //sourceの値は不変なので参照先が変更されない事が保証されている
                var index = roundRobin % instances.Length;
                var singleton = instances[index];
                if (singleton == null) return null;
                var conf = singleton.Config;
                if (conf == null) return null;

                //成功したら直ちに返る
                var proc = singleton.Begin(life);
                if (proc != null) return proc;
                //失敗した場合は再度取得を行うなり、再作成を行うなり
                lock (this.m_SyncRoot)
                {
                    //アサインが変更された可能性があるので
                    var syncver = this.m_Version;
                    Thread.MemoryBarrier();
                    // The instance array was replaced meanwhile, so the slot read above may be
                    // stale.
                    if (version != syncver)
                    {//最初からやり直す
                        continue;
                    }

                    //再取得して
                    proc = singleton.Begin(life);
                    if (proc != null) return proc;
                    //再取得しても失敗している事が確認されて初めて再作成とアサイン

                    var config = conf.Config;
                    if (config == null) return null;
                    var procFactory = this.m_Factory?.Invoke(config);
                    if (procFactory == null) return null;

                    // The old container is disposed before replacement. If uses are outstanding,
                    // its processor is disposed by the last End.
                    singleton.Dispose();

                    //同一オブジェクトではないので、改めて
                    instances[index] = singleton = new SingletonContainer(this, singleton.Config, procFactory);
                    //ここでProcessorを再割り当ての方が、別スレッドからでも継続をしやすい

                    //取得する
                    proc = singleton.Begin(life);
                    if (proc != null) return proc;

                    //あり得ない
                    syncver = this.m_Version;
                    Thread.MemoryBarrier();
                    // If the version changed, the loop restarts with the new array; otherwise it
                    // falls back to transient.
                    if (version == syncver) break;
                }
            }

            return this.ProcessTransient(roundRobin);
        }

        /// <summary>
        /// Processor.Processにが例外した場合に呼ばれる。falseを返すか、例外するとthrowされる
        /// </summary>
        /// <param name="config"></param>
        /// <param name="exception"></param>
        /// <returns></returns>
        protected virtual bool OnException(
            IStatisticCounter<TConfig> config,
            IProcessor<TDataContext> Processor,
            TDataContext dataContext,
            Exception exception
            )
            => true;


        /// <summary>
        /// 破棄
        /// </summary>
        public virtual Task Dispose(TimeSpan timeout)
        {
            // The flag is set first so new Process calls throw. A second call only waits for the
            // first.
            var isDisposed = this.m_IsDisposed;
            this.m_IsDisposed = true;
            //ここには他の処理が書かれてたら問題があるので、Task処理で分離
            return Task.Run(() =>
            {
                if (isDisposed)
                {//再処理の場合は待ち合わせのみ
                    // Returns false if disposal did not finish within the timeout.
                    return this.m_EndDispose.Task.Wait(timeout);
                }
                var instances = this.m_Instances;
                Thread.MemoryBarrier();
                if (instances != null && 0 < instances.Length)
                {//再利用する処理でインスタンス化されて
                    for (int i = 0; i < instances.Length; i++)
                    {
                        // Containers still in use only mark Wait and dispose at their last End.
                        instances[i].TryDispose();
                    }
                }
                else if (!this.IsReusableProcessors)
                {//再利用しない設定に変更された場合とか
                    this.m_EndDispose.TrySetResult(true);
                    return true;
                }
                var running = this.m_AllProcessCount;
                Thread.MemoryBarrier();
                // Nothing running means disposal completes at once. Otherwise the last Process
                // signals m_EndDispose.
                if (running <= 0)
                {
                    this.m_EndDispose.TrySetResult(true);
                    return true;
                }
                return this.m_EndDispose.Task.Wait(timeout);
            });
        }

        void IDisposable.Dispose()
        {//It is interrupted when a large number of processes are performing.
            // The returned task is not awaited; the 5-second limit applies only inside the
            // background wait.
            this.Dispose(new TimeSpan(0, 0, 5));
        }
    }
    #endregion
}
