namespace System
{
    #region class
    internal static class _Array
    {
        #region static

        #region Empty
        public static T[] Empty<T>()
            => EmptyArray<T>.Value;
        #endregion

        #endregion
        #region EmptyArray<T>
        static class EmptyArray<T>
        {
            #region static
            public static readonly T[] Value = new T[0];
            #endregion
        }
        #endregion
    }
    #endregion
}
