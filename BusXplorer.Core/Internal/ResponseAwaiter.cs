using BusXplorer.Constant;

namespace BusXplorer.Core.Internal
{
    /// <summary>
    /// Matches device replies to the waiting request by command. A reply that comes before the wait
    /// is kept for it; continuations do not run on the read thread.
    /// </summary>
    internal class ResponseAwaiter
    {
        private readonly Dictionary<CmdEnum, TaskCompletionSource<object?>> pending = new();

        private TaskCompletionSource<object?> Pending(CmdEnum command)
        {
            lock (pending)
            {
                if (!pending.TryGetValue(command, out var source))
                {
                    source = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
                    pending[command] = source;
                }
                return source;
            }
        }

        public void SetResult(CmdEnum command, object? result) => Pending(command).TrySetResult(result);

        /// <summary>
        /// Throws TimeoutException when no reply comes in time.
        /// </summary>
        public async Task<object?> WaitAsync(CmdEnum command, TimeSpan timeout)
        {
            try
            {
                return await Pending(command).Task.WaitAsync(timeout);
            }
            finally
            {
                lock (pending)
                {
                    pending.Remove(command);
                }
            }
        }
    }
}
