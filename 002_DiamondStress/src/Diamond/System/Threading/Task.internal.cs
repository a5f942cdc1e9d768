using System.Threading.Tasks;

namespace System.Threading.Tasks
{
    #region class
    internal static class _Task
    {
        #region static

        #region CompletedTask
        public static Task CompletedTask { get { return Task.FromResult(true); } }
        #endregion

        #endregion
    }
    #endregion
}
