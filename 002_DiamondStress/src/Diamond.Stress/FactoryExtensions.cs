/*
 * Turns user factory delegates into factories of IProcessor, and builds objects by reflection with
 * constructor arguments taken from an IServiceProvider. Each Create overload checks its delegate
 * at once, then returns a lambda that calls the delegate only when the returned factory runs,
 * handing the produced Action or ProcessDelegate to ProcessorExtensions.Create. The
 * ReferenceTracker overloads also pass the tracker itself as an IDisposable, while the plain
 * overloads pass an empty array.
 */
using System;
using System.Reflection;

namespace Diamond.Stress
{
    #region class: FactoryExtensions
    /// <summary>
    /// Processorを作り出すFactoryを作成するヘルパー
    /// </summary>
    public static class FactoryExtensions
    {
        #region static: Create

        public static Func<IProcessor<TDataContext>> Create<TDataContext>(this Func<Action<TDataContext>> factory)
        {
            // The null check runs when Create is called, not when the returned factory runs, so a
            // missing delegate fails at setup time.
            if (factory == null) throw new ArgumentNullException("factory");
            return () => ProcessorExtensions.Create<TDataContext>(factory.Invoke(), new IDisposable[0]);
        }

        public static Func<IProcessor<TDataContext>> Create<TDataContext>(this Func<ReferenceTracker<Action<TDataContext>>> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            return () =>
            {
                var tracker = factory.Invoke();
                // The tracker is handed over as a disposable together with the processor built
                // from its Value, with a new array on every call.
                return ProcessorExtensions.Create<TDataContext>(tracker.Value, new IDisposable[] { tracker });
            };
        }

        public static Func<TConfig, IProcessor<TDataContext>> Create<TConfig, TDataContext>(this Func<TConfig, Action<TDataContext>> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            return conf => ProcessorExtensions.Create<TDataContext>(factory.Invoke(conf), new IDisposable[0]);
        }

        public static Func<TConfig, IProcessor<TDataContext>> Create<TConfig, TDataContext>(this Func<TConfig, ReferenceTracker<Action<TDataContext>>> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            return conf =>
            {
                var tracker = factory.Invoke(conf);
                return ProcessorExtensions.Create<TDataContext>(tracker.Value, new IDisposable[] { tracker });
            };
        }

        public static Func<IProcessor<TDataContext>> Create<TDataContext>(this Func<ProcessDelegate<TDataContext>> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            return () => ProcessorExtensions.Create<TDataContext>(factory.Invoke(), new IDisposable[0]);
        }

        public static Func<IProcessor<TDataContext>> Create<TDataContext>(this Func<ReferenceTracker<ProcessDelegate<TDataContext>>> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            return () =>
            {
                var tracker = factory.Invoke();
                return ProcessorExtensions.Create<TDataContext>(tracker.Value, new IDisposable[] { tracker });
            };
        }

        public static Func<TConfig, IProcessor<TDataContext>> Create<TConfig, TDataContext>(this Func<TConfig, ProcessDelegate<TDataContext>> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            return conf => ProcessorExtensions.Create<TDataContext>(factory.Invoke(conf), new IDisposable[0]);
        }

        public static Func<TConfig, IProcessor<TDataContext>> Create<TConfig, TDataContext>(this Func<TConfig, ReferenceTracker<ProcessDelegate<TDataContext>>> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            return conf =>
            {
                var tracker = factory.Invoke(conf);
                return ProcessorExtensions.Create<TDataContext>(tracker.Value, new IDisposable[] { tracker });
            };
        }
        #endregion

        #region static: ActivatorCreateInstance
        /// <summary>
        /// コンストラクタが一意に決まる場合のみ、引数をserviceProviderから取得してインスタンスを作る
        /// </summary>
        internal static object ActivatorCreateInstance(Type type, IServiceProvider serviceProvider)
        {
            // Kinds that cannot be constructed directly are rejected first: enums, arrays,
            // abstract classes (static classes included), interfaces and open generics such as
            // List<>.
            if (type == null) return null;
            if (type.IsEnum) return null;
            if (type.IsArray) return null;
            if (type.IsAbstract) return null;
            if (type.IsInterface) return null;
            if (type.IsGenericTypeDefinition) return null;

            // BindingFlags.Instance leaves out static constructors, and a struct that declares no
            // constructor gives an empty array and so null.
            var constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (constructors == null || constructors.Length == 0) return null;

            // Selection rule: a single public constructor wins regardless of non-public ones, two
            // public ones give null, and with no public one exactly one non-public constructor is
            // required. For example, with private A, private B, then public C, the flag turns
            // false at B, but C replaces the target, so C is used.
            ConstructorInfo target = null;
            var isUniqueNonPublic = true;
            for (int i = 0; i < constructors.Length; i++)
            {
                var constructor = constructors[i];
                if (constructor == null) continue;
                if (target == null)
                {
                    target = constructor;
                }
                else if (constructor.IsPublic)
                {
                    if (target.IsPublic) return null;//publicが複数ある
                    target = constructor;
                }
                else if (!target.IsPublic)
                {
                    // This only matters while no public constructor has been seen, because a
                    // public one found later overrides it at the final check.
                    isUniqueNonPublic = false;
                }
            }
            if (target == null) return null;
            if (!target.IsPublic && !isUniqueNonPublic) return null;

            var parameters = target.GetParameters();
            var args = Array.Empty<object>();
            if (parameters != null && parameters.Length != 0)
            {
                // A constructor with parameters needs a provider, but a parameterless one is
                // invoked even when serviceProvider is null.
                if (serviceProvider == null) return null;
                args = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Each argument is looked up by its declared parameter type, and a null from
                    // GetService is passed on as is rather than treated as failure.
                    args[i] = serviceProvider.GetService(parameters[i].ParameterType);
                }
            }
            // Exceptions from the constructor are not caught here and reach the caller wrapped in
            // TargetInvocationException.
            return target.Invoke(args);
        }
        #endregion
    }
    #endregion
}
