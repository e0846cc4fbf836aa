/*
 * Runs asynchronous work that takes a cancellation token, and allows cancelling and disposing it.
 */
using System.Threading.Tasks;
using System.Threading;
using System;

namespace UI.Common
{
    public interface ICancellableOperation : IDisposable
    {
        Task RunAsync(Func<CancellationToken, Task> func);
        void Cancel();
    }
}
