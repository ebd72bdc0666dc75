using System.Net.Sockets;

namespace BusXplorer.Core.Internal
{
    /// <summary>
    /// TCP link to the device. Disconnected is raised once, from the reader, when the device closes
    /// or drops the link; never after our own Close.
    /// </summary>
    internal class TcpClientWrapper
    {
        private readonly TcpClient client = new TcpClient();

        /// <summary>
        /// 0 while the link is up, 1 once it was closed or lost.
        /// </summary>
        private int closed;

        public NetworkStream Stream { get; private set; } = null!;

        public bool IsConnected => client.Connected && closed == 0;

        public event Action? Disconnected;

        public async Task ConnectAsync(string host, int port)
        {
            await client.ConnectAsync(host, port);
            Stream = new WatchedStream(client.Client, this);
        }

        public void Write(byte[] value) => Stream.Write(value);

        public Task Close()
        {
            Interlocked.Exchange(ref closed, 1);
            client.Close();
            return Task.CompletedTask;
        }

        private void OnLinkLost()
        {
            if (Interlocked.Exchange(ref closed, 1) == 0)
            {
                Disconnected?.Invoke();
            }
        }

        /// <summary>
        /// Sees the end of stream (a zero-byte read) and read failures other than cancellation.
        /// </summary>
        private sealed class WatchedStream(Socket socket, TcpClientWrapper owner) : NetworkStream(socket, false)
        {
            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            {
                try
                {
                    int n = await base.ReadAsync(buffer, cancellationToken);
                    if (n == 0)
                    {
                        owner.OnLinkLost();
                    }
                    return n;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    owner.OnLinkLost();
                    throw;
                }
            }
        }
    }
}
