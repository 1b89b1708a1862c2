// Stand-in for the NativeWebSocket package, written from its one caller (WebSocketConnectionManager),
// handed on to System.Net.WebSockets.ClientWebSocket. Connect() completes once the socket is open;
// receiving goes on in the background and DispatchMessageQueue() raises what arrived on the caller's thread.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NativeWebSocket
{
    public enum WebSocketState { Connecting, Open, Closing, Closed }

    /// <summary>
    /// Only three close codes are named here, whereas the package names the other standard ones as
    /// well; a status such as 1002 comes through as an unnamed value.
    /// </summary>
    public enum WebSocketCloseCode { Normal = 1000, Away = 1001, Abnormal = 1006 }

    public delegate void WebSocketOpenEventHandler();
    public delegate void WebSocketMessageEventHandler(byte[] data);
    public delegate void WebSocketErrorEventHandler(string errorMsg);
    public delegate void WebSocketCloseEventHandler(WebSocketCloseCode closeCode);

    public class WebSocket
    {
        private readonly Uri uri;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly ConcurrentQueue<Action> received = new ConcurrentQueue<Action>();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

        public event WebSocketOpenEventHandler OnOpen;
        public event WebSocketMessageEventHandler OnMessage;
        public event WebSocketErrorEventHandler OnError;
        public event WebSocketCloseEventHandler OnClose;

        public WebSocket(string url) => uri = new Uri(url);

        public WebSocketState State => socket.State switch
        {
            System.Net.WebSockets.WebSocketState.Open => WebSocketState.Open,
            System.Net.WebSockets.WebSocketState.Connecting => WebSocketState.Connecting,
            System.Net.WebSockets.WebSocketState.CloseSent or System.Net.WebSockets.WebSocketState.CloseReceived => WebSocketState.Closing,
            _ => WebSocketState.Closed,
        };

        public async Task Connect()
        {
            try
            {
                await socket.ConnectAsync(uri, CancellationToken.None);
            }
            catch (Exception e)
            {
                OnError?.Invoke(e.Message);
                OnClose?.Invoke(WebSocketCloseCode.Abnormal);
                return;
            }
            OnOpen?.Invoke();
            // Receiving runs on its own here, so Connect returns once the socket is open; in the
            // package, Connect awaits its receive loop and ends only when the socket closes.
            _ = Task.Run(Receive);
        }

        private async Task Receive()
        {
            var buffer = new byte[8192];
            WebSocketCloseCode code = WebSocketCloseCode.Abnormal;
            try
            {
                while (socket.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        code = (WebSocketCloseCode)(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure);
                        break;
                    }
                    byte[] data = message.ToArray();
                    received.Enqueue(() => OnMessage?.Invoke(data));
                }
            }
            catch (Exception e)
            {
                received.Enqueue(() => OnError?.Invoke(e.Message));
            }
            received.Enqueue(() => OnClose?.Invoke(code));
        }

        public async Task SendText(string message)
        {
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sending.Release();
            }
        }

        public async Task Close()
        {
            if (socket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
        }

        public void DispatchMessageQueue()
        {
            while (received.TryDequeue(out Action raise)) raise();
        }
    }
}
