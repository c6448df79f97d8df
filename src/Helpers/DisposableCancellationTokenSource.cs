/*
 * Owns one cancellation source for its lifetime, hands out its token and cancels it. It records
 * disposal so that repeated Dispose calls release the source only once.
 */
using System;
using System.Threading;

namespace TorneTor.Helpers
{
    /// <summary>
    /// Wrapps CancellationTokenSource so that we can use it for awaits
    /// </summary>
    public class DisposableCancellationTokenSource : IDisposable
    {
        private readonly CancellationTokenSource cts;
        private bool isDisposed;

        public DisposableCancellationTokenSource()
        {
            cts = new CancellationTokenSource();
        }

        public CancellationToken Token => cts.Token;

        public void Dispose()
        {
            if (!isDisposed)
            {
                cts.Dispose();
                isDisposed = true;
            }
        }

        public void Cancel()
        {
            cts.Cancel();
        }

        /// <summary>
        /// Reports the flag that the first Dispose call sets.
        /// </summary>
        public bool IsDisposed => isDisposed;
    }
}
