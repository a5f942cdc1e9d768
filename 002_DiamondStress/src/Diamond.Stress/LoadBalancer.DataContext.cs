namespace Diamond.Stress
{

    /// <summary>
    /// Processorに連続して実行をする時に、ラウンドロビンを使って処理を割り当てる。
    /// また、Processorは使い回しをするための設定を行える
    /// </summary>
    public class LoadBalancer<TConfig, TRequest, TResponse> : LoadBalancer<TConfig, IDataContext<TRequest, TResponse>>
    {
        #region method

        #region Process

        /// <summary>
        /// requestを登録して非同期にリソースを返す
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public virtual System.Threading.Tasks.Task<TResponse> Process(TRequest request)
            => this.Process<TRequest, TResponse>(request);
        #endregion

        #endregion
    }
}
