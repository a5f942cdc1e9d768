/*
 * Chooses which IDataContext implementation to create for a request/response pair, so callers get
 * a context without naming a concrete class. The parameterless overload always yields
 * StandardDataContext, and the bool overload yields SynchronizedDataContext only when
 * isSynchronized is true.
 */
namespace Diamond.Stress
{
    #region class: DataContextExtensions
    /// <summary>
    /// DataContextを作成するヘルパー
    /// </summary>
    public static class DataContextExtensions
    {
        #region static: Create
        /// <summary>
        /// DataContextを新規に作る場合はすべてはこの関数を通して作るようにする
        /// 外部的には意味を持たせないが、これから先の都合（実行以外の情報を流すオブジェクトをすでに実装しているので）でInstanceではない
        /// </summary>
        /// <typeparam name="TRequest"></typeparam>
        /// <typeparam name="TResponse"></typeparam>
        /// <returns></returns>
        public static IDataContext<TRequest, TResponse> Create<TRequest, TResponse>()
        {
            return new StandardDataContext<TRequest, TResponse>();
        }
        
        /// <summary>
        /// isSynchronizedがTrueの時は同期コンテキストを作る
        /// execミスせずに、作る必要があるかの判定をすべてここで完結させておくと保守がしやすくなる、これを使っているかとか此方にきちんと書いておくとか、ワンクッション置く必要
        /// </summary>
        /// <typeparam name="TRequest"></typeparam>
        /// <typeparam name="TResponse"></typeparam>
        /// <param name="isSynchronized"></param>
        /// <returns></returns>
        public static IDataContext<TRequest, TResponse> Create<TRequest, TResponse>(bool isSynchronized)
        {
            // The flag alone decides the type, and false falls through to the same
            // StandardDataContext that the parameterless Create returns.
            if (isSynchronized) return new SynchronizedDataContext<TRequest, TResponse>();
            return new StandardDataContext<TRequest, TResponse>();
        }
        #endregion
    }
    #endregion
}
