// Stand-in for H.Socket.IO / H.WebSockets: a minimal Socket.IO v4 client (Engine.IO v4 text framing over a
// WebSocket transport) with only the members MarketFeed calls; written from this program's callers, the
// transport is WebSocket4Net.
using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using H.Socket.IO.EventsArgs;
using H.WebSockets.Args;
using H.WebSockets.Utilities;

namespace H.WebSockets.Utilities
{
    public class DataEventArgs<T> : EventArgs
    {
        public DataEventArgs(T value) { Value = value; }
        public T Value { get; }
    }
}

namespace H.WebSockets.Args
{
    public class WebSocketCloseEventArgs : EventArgs
    {
        public WebSocketCloseEventArgs(string reason, int? status) { Reason = reason; Status = status; }
        public string Reason { get; }
        public int? Status { get; }
    }
}

namespace H.Socket.IO.EventsArgs
{
    public class SocketIoEventEventArgs : EventArgs
    {
        public SocketIoEventEventArgs(string value, string @namespace) { Value = value; Namespace = @namespace; }
        /// <summary>JSON text of the packet: for an event the whole array ["name", data...].</summary>
        public string Value { get; }
        public string Namespace { get; }
    }

    public class SocketIoErrorEventArgs : EventArgs
    {
        public SocketIoErrorEventArgs(string value, string @namespace) { Value = value; Namespace = @namespace; }
        public string Value { get; }
        public string Namespace { get; }
    }
}

namespace H.Socket.IO
{
    public class SocketIoClient
    {
        private WebSocket4Net.WebSocket socket;
        private TaskCompletionSource<bool> connecting;
        private bool opened, connected;
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

        public event EventHandler<SocketIoEventEventArgs> Connected;
        public event EventHandler<WebSocketCloseEventArgs> Disconnected;
        public event EventHandler<SocketIoEventEventArgs> EventReceived;
        public event EventHandler<SocketIoErrorEventArgs> ErrorReceived;
        public event EventHandler<DataEventArgs<Exception>> ExceptionOccurred;

        /// <summary>Opens the transport and completes once the server acknowledges the Socket.IO connect.</summary>
        public async Task ConnectAsync(Uri uri)
        {
            UriBuilder b = new UriBuilder(uri);
            b.Scheme = uri.Scheme == "https" || uri.Scheme == "wss" ? "wss" : "ws";
            b.Port = uri.IsDefaultPort ? -1 : uri.Port;
            b.Path = uri.AbsolutePath.TrimEnd('/') + "/socket.io/";
            b.Query = "EIO=4&transport=websocket" + (uri.Query.Length > 1 ? "&" + uri.Query.Substring(1) : "");

            connecting = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            socket = new WebSocket4Net.WebSocket(b.Uri.AbsoluteUri, "", null, null, "", "", WebSocket4Net.WebSocketVersion.None,
                null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);
            socket.Opened += (s, e) => opened = true;
            socket.MessageReceived += (s, e) => OnText(e.Message);
            socket.Error += (s, e) =>
            {
                connecting.TrySetException(e.Exception);
                ExceptionOccurred?.Invoke(this, new DataEventArgs<Exception>(e.Exception));
            };
            socket.Closed += (s, e) =>
            {
                WebSocket4Net.ClosedEventArgs c = e as WebSocket4Net.ClosedEventArgs;
                connecting.TrySetException(new InvalidOperationException("Connection closed before Socket.IO connect."));
                connected = false;
                if (opened)
                {
                    opened = false;
                    Disconnected?.Invoke(this, new WebSocketCloseEventArgs(c?.Reason, c == null ? (int?)null : c.Code));
                }
            };
            socket.Open();

            Task done = await Task.WhenAny(connecting.Task, Task.Delay(ConnectTimeout)).ConfigureAwait(false);
            if (done != connecting.Task)
            {
                Close();
                throw new TimeoutException("Socket.IO connect timed out.");
            }
            await connecting.Task.ConfigureAwait(false);
        }

        /// <summary>Sends the Socket.IO disconnect and starts closing; Disconnected is raised when the close completes.</summary>
        public Task DisconnectAsync()
        {
            if (connected) Send("41");
            Close();
            return Task.CompletedTask;
        }

        /// <summary>Sends 42["eventName",value] (value omitted when null) on the default namespace or customNamespace.</summary>
        public Task Emit(string eventName, object value = null, string customNamespace = null)
        {
            string args = Newtonsoft.Json.JsonConvert.SerializeObject(eventName)
                + (value == null ? "" : "," + Newtonsoft.Json.JsonConvert.SerializeObject(value));
            Send("42" + NamespacePrefix(customNamespace) + "[" + args + "]");
            return Task.CompletedTask;
        }

        private static string NamespacePrefix(string ns)
        {
            return string.IsNullOrEmpty(ns) || ns == "/" ? "" : (ns.StartsWith("/") ? ns : "/" + ns) + ",";
        }

        private void Send(string text)
        {
            WebSocket4Net.WebSocket s = socket;
            if (s == null || s.State != WebSocket4Net.WebSocketState.Open)
                throw new InvalidOperationException("Socket.IO client is not connected.");
            s.Send(text);
        }

        private void Close()
        {
            try { if (socket != null && socket.State != WebSocket4Net.WebSocketState.Closed) socket.Close(); }
            catch (Exception ex) { ExceptionOccurred?.Invoke(this, new DataEventArgs<Exception>(ex)); }
        }

        // Engine.IO: 0 open, 1 close, 2 ping, 3 pong, 4 message. Socket.IO (inside 4): 0 connect, 1 disconnect,
        // 2 event, 3 ack, 4 connect error; then optional "/namespace," and ack id before the JSON payload.
        private void OnText(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                switch (text[0])
                {
                    case '0': Send("40"); return;
                    case '1': Close(); return;
                    case '2': Send("3" + text.Substring(1)); return;
                    case '4': break;
                    default: return;
                }
                if (text.Length < 2) return;
                char type = text[1];
                int i = 2;
                string ns = "/";
                if (i < text.Length && text[i] == '/')
                {
                    int comma = text.IndexOf(',', i);
                    ns = comma < 0 ? text.Substring(i) : text.Substring(i, comma - i);
                    i = comma < 0 ? text.Length : comma + 1;
                }
                while (i < text.Length && char.IsDigit(text[i])) i++; // ack id, not used here
                string payload = text.Substring(i);

                switch (type)
                {
                    case '0':
                        connected = true;
                        Connected?.Invoke(this, new SocketIoEventEventArgs(payload, ns));
                        connecting.TrySetResult(true);
                        break;
                    case '1':
                        Close();
                        break;
                    case '2':
                        EventReceived?.Invoke(this, new SocketIoEventEventArgs(payload, ns));
                        break;
                    case '4':
                        ErrorReceived?.Invoke(this, new SocketIoErrorEventArgs(payload, ns));
                        connecting.TrySetException(new InvalidOperationException("Socket.IO connect error: " + payload));
                        break;
                }
            }
            catch (Exception ex)
            {
                ExceptionOccurred?.Invoke(this, new DataEventArgs<Exception>(ex));
            }
        }
    }
}
