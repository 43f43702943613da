using System;
using System.Threading.Tasks;

namespace BELRORIA
{
    internal static class AsyncHelper
    {
        /// <summary>
        /// Waits for an async call from synchronous code. The call runs on the thread pool, so it
        /// cannot deadlock on the caller's synchronization context.
        /// </summary>
        public static T RunSync<T>(Func<Task<T>> func)
        {
            return Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
