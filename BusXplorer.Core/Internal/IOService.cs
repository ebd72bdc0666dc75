/*
 * Keeps one TCP link to the device and turns its byte stream into whole packages. Open runs
 * Connect, which stops any earlier read loop and closes the earlier client before connecting a new
 * one. It then runs ConfigConnection, which takes the client's stream, resets the package buffer
 * and starts a read thread. The read loop hands each chunk to OnDataReceived. There
 * Decode.MatchPackages joins bytes across reads in portBuff, and each complete package raises
 * DataReceived. The fields client, stream, cts, readThread and portOffset are shared by these
 * steps; ConnectionChanged reports true once reading starts and false on a drop or Close.
 */
using System.IO;
using System.Net.Sockets;

using BusXplorer.Core.Codec;
using BusXplorer.Core.Ioc;
using BusXplorer.Utils;

namespace BusXplorer.Core.Internal
{
    [Service(typeof(IIOService), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton)]
    internal class IOService : IIOService
    {
        /// <summary>
        /// Holds the bytes of a package that is not yet complete between reads, with portOffset
        /// counting them. It is 10 MiB, that is 10,485,760 bytes; an ArgumentOutOfRangeException
        /// from MatchPackages is handled by dropping what was cached.
        /// </summary>
        private readonly byte[] portBuff = new byte[1024 * 1024 * 10];

        private TcpClientWrapper? client = null;
        private NetworkStream? stream = null;
        private Thread? readThread;
        private CancellationTokenSource? cts;

        private int portOffset = 0;

        public event EventHandler<byte[]>? DataReceived;
        public event EventHandler<bool>? ConnectionChanged;

        public Task Open(string host, int port)
        {
            // ConfigConnection reads client's Stream, so it depends on Connect having set client.
            return TaskChain.Build()
                .Task(() => this.Connect(host, port))
                .Task(this.ConfigConnection)
                .Run();
        }

        private async Task Connect(string host, int port)
        {
            try
            {
                // The old read loop is cancelled and joined before its client is closed and
                // replaced, so it is not left reading a stream that is going away.
                cts?.Cancel();
                readThread?.Join();

                if (this.client != null)
                {
                    await this.client.Close();
                    await Task.Delay(500);
                    this.client = null;
                }

                client = new TcpClientWrapper();
                await client.ConnectAsync(host, port);
            }
            catch (Exception ex)
            {
                Logger.Error("无法连接到服务器: {@host}:{@port} Error {@error}", host, port, ex);
                // Cleanup resets the fields so Write sees no client, and the exception goes on to
                // the caller of Open.
                if (client != null)
                {
                    try { await client.Close(); } catch { }
                    Cleanup();
                }

                throw;
            }
        }

        private async Task ConfigConnection()
        {
            try
            {
                stream = client!.Stream;
                // Cleanup removes this handler again, so a client never carries it twice.
                client!.Disconnected += this.Client_Disconnected;

                this.cts = new CancellationTokenSource();
                // A partial package of an earlier link, closed or dropped, must not be joined to
                // this link's data.
                this.portOffset = 0;
                this.readThread = new Thread(() => this.StartRead(cts.Token));
                this.readThread.Start();
                // Listeners hear of the connection only after the read thread has been started.
                this.ConnectionChanged?.Invoke(this, true);
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Logger.Error("已连接到服务器，但配置失败: Error {@error}", ex);
                if (client != null)
                {
                    try { await client.Close(); } catch { }
                }

                // The read loop is stopped before Cleanup drops the references it reads.
                cts?.Cancel();
                readThread?.Join();

                this.Cleanup();
                throw;
            }
        }

        /// <summary>
        /// Raised by the client wrapper when the link drops; only reports the change and leaves the
        /// fields as they are.
        /// </summary>
        private void Client_Disconnected()
        {
            Logger.Info("TCP连接已断开！");
            this.ConnectionChanged?.Invoke(this, false);
        }

        /// <summary>
        /// Close never throws: failures are logged, and the finally block always reports false and
        /// resets the fields, even when nothing was open.
        /// </summary>
        public async Task Close()
        {
            try
            {
                cts?.Cancel();
                readThread?.Join();

                if (client != null)
                {
                    await client.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("关闭TCP连接失败: {@error}", ex);
            }
            finally
            {
                this.ConnectionChanged?.Invoke(this, false);
                this.Cleanup();
            }
        }

        /// <summary>
        /// Does not cancel or close anything itself; callers do that first, and this only
        /// unsubscribes and drops the references.
        /// </summary>
        private void Cleanup()
        {
            if (client != null)
            {
                client.Disconnected -= Client_Disconnected;
            }

            this.stream = null;
            this.client = null;
            this.cts = null;
            this.readThread = null;
        }

        public void Write(byte[] value)
        {
            // Throws IOException when there is no client or it reports itself not connected, so
            // callers learn that nothing was sent.
            if (this.client == null || !this.client.IsConnected)
            {
                Logger.Error("写入数据失败，未连接到TCP服务器。");
                throw new IOException("未连接到下位机，无法写入数据。");
            }

            client.Write(value);
        }

        private void OnDataReceived(byte[] data)
        {
            try
            {
                // MatchPackages works on portBuff and advances portOffset by reference, keeping
                // any tail of a package for the next read.
                foreach (byte[] bytes in Decode.MatchPackages(this.portBuff, ref this.portOffset, data))
                {
                    this.DataReceived?.Invoke(this, bytes);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                Logger.Info($"Codec::数据过长: 已缓存 = {portOffset} 新收到 = {data.Length} 最大缓冲区 = {portBuff.Length} ");
                if (portOffset > 0)
                {
                    Logger.Warn($"Codec::丢弃已缓存数据: {portBuff.ToHexString(portOffset)}");
                }

                // After an overflow the cached bytes are discarded, so the next read starts a new
                // package.
                portOffset = 0;
            }
        }

        /// <summary>
        /// The loop ends on cancellation, when ReadAsync returns 0 because the peer closed the
        /// link, or on any other error, which is logged.
        /// </summary>
        private async void StartRead(CancellationToken token)
        {
            Logger.Info($"IOService::ReadThread Start!");
            try
            {
                if (client == null || stream == null)
                {
                    throw new Exception("网络未连接！");
                }

                int n;

                byte[] buffer = new byte[1024 * 10];
                while (!token.IsCancellationRequested && (n = await stream.ReadAsync(buffer, token)) != 0)
                {
                    // Only the n bytes read are copied out, so reusing buffer on the next read
                    // does not change data already passed on.
                    this.OnDataReceived(buffer.Take(n).ToArray());
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Info($"IOService::ReadThread Canceled!");
            }
            catch (Exception ex)
            {
                Logger.Error("Socket 读取失败: {@error}", ex);
            }

            Logger.Info("IOService::ReadThread End!");
        }
    }
}
