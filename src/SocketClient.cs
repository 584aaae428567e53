using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FXCommonObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocket4Net;

namespace CryptoWebSocketAPI
{
    /// <summary>
    /// Plain WebSocket4Net client used by OrderBookFeed. Subscribe sends one text frame
    /// {"M":"Subscribe","A":[channels]} and reports for each channel whether that frame could be sent.
    /// An incoming frame {"M":name,"A":payload} goes to the handler added under that name, with the
    /// payload as text (a JSON string as its value, anything else as JSON); every other frame counts
    /// as a heartbeat.
    /// </summary>
    internal sealed class SocketClient
    {
        private readonly string url;
        private readonly Dictionary<string, Action<string>> messageHandlers = new Dictionary<string, Action<string>>();
        private Action heartbeatHandler;
        private WebSocket socket;

        /// <summary>
        /// CONNECTED when the socket opens, DISCONNECTED when an opened socket closes.
        /// </summary>
        public event StatusChangedHandler OnConnectionStatusChanged;

        public SocketClient(string url)
        {
            this.url = url;
        }

        /// <summary>
        /// Completes with true once the socket is open, or false if it fails or closes before that.
        /// </summary>
        public Task<bool> Connect()
        {
            TaskCompletionSource<bool> opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            socket = new WebSocket(url);
            socket.Opened += (sender, e) =>
            {
                opened.TrySetResult(true);
                OnConnectionStatusChanged?.Invoke(this, ConnectionStatus.CONNECTED);
            };
            socket.Error += (sender, e) => opened.TrySetResult(false);
            socket.Closed += (sender, e) =>
            {
                if (!opened.TrySetResult(false) && opened.Task.Result)
                {
                    OnConnectionStatusChanged?.Invoke(this, ConnectionStatus.DISCONNECTED);
                }
            };
            socket.MessageReceived += (sender, e) => Dispatch(e.Message);
            try
            {
                socket.Open();
            }
            catch (Exception)
            {
                opened.TrySetResult(false);
            }
            return opened.Task;
        }

        public void Disconnect()
        {
            if (socket != null)
            {
                socket.Close();
            }
        }

        public void SetHeartbeatHandler(Action handler)
        {
            heartbeatHandler = handler;
        }

        /// <summary>
        /// T is the payload type the caller has in mind; the handler always receives the payload as text.
        /// </summary>
        public void AddMessageHandler<T>(string name, Action<string> handler)
        {
            messageHandlers[name] = handler;
        }

        public Task<List<StatusHolder>> Subscribe(string[] channels)
        {
            string error = null;
            try
            {
                socket.Send(new JObject(new JProperty("M", "Subscribe"), new JProperty("A", new JArray(channels))).ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            List<StatusHolder> results = new List<StatusHolder>();
            foreach (string channel in channels)
            {
                StatusHolder result = new StatusHolder();
                result.SetFlag(error == null);
                result.SetText(error);
                results.Add(result);
            }
            return Task.FromResult(results);
        }

        private void Dispatch(string message)
        {
            JObject frame = null;
            try
            {
                frame = JObject.Parse(message);
            }
            catch (Exception)
            {
            }
            string name = frame?["M"]?.ToString();
            Action<string> handler;
            if (name == null || !messageHandlers.TryGetValue(name, out handler))
            {
                heartbeatHandler?.Invoke();
                return;
            }
            JToken payload = frame["A"];
            handler(payload == null ? string.Empty : payload.Type == JTokenType.String ? (string)payload : payload.ToString(Formatting.None));
        }
    }
}
