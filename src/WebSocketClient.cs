using System.Collections.Generic;
using FXCommonObjects;

namespace CryptoWebSocketAPI
{
    /// <summary>
    /// The WebSocket quote connection of one exchange: creates the client that speaks that
    /// exchange's protocol, hands it the instruments, connects and disconnects it, and passes its
    /// quote, instrument and status events on with this connection as the sender.
    /// </summary>
    internal sealed class WebSocketClient : ConnectionBase
    {
        public CryptoWebSocketExchange Exchange;
        public string ApiKey;
        public string ApiSecret;
        public string Passphrase;
        public int aqc;
        public double aqd;
        public ClientBase Client;

        private List<string> symbols = new List<string>();
        private QuoteHandler2 quoteReceived;
        private QuoteHandler symbolUpdated;
        private StatusChangedHandler connectionStatusChanged;

        public WebSocketClient(CryptoWebSocketExchange exchange, SessionQualifier session, string apiKey, string apiSecret, string passphrase)
        {
            Exchange = exchange;
            ApiKey = apiKey;
            ApiSecret = apiSecret;
            Passphrase = passphrase;
            Client = CreateClient(exchange);
            Client.Session = session;
            Client.Instruments = new ItemList();
            Client.AddQuoteHandler((sender, symbol, bid, ask) => quoteReceived?.Invoke(this, symbol, bid, ask));
            Client.AddInstrumentHandler((sender, instrument) => symbolUpdated?.Invoke(this, instrument));
            Client.AddStatusHandler((sender, status) => connectionStatusChanged?.Invoke(this, status));
        }

        /// <summary>
        /// The client class of each exchange; README.md gives the reason for each line.
        /// </summary>
        private static ClientBase CreateClient(CryptoWebSocketExchange exchange)
        {
            switch (exchange)
            {
                default:
                    return null;
            }
        }

        public void Connect()
        {
            Client.ConnectAsync();
        }

        public void Disconnect()
        {
            Client.DisconnectAsync();
        }

        public ConnectionStatus GetStatus()
        {
            return Client.Status;
        }

        public ItemList GetInstruments()
        {
            return Client.Instruments;
        }

        public void SetInstruments(ItemList instruments)
        {
            Client.Instruments = instruments;
        }

        public List<string> GetSymbols()
        {
            return symbols;
        }

        public void SetSymbols(List<string> value)
        {
            symbols = value;
        }

        public void AddQuoteReceivedHandler(QuoteHandler2 handler)
        {
            quoteReceived += handler;
        }

        public void AddSymbolUpdatedHandler(QuoteHandler handler)
        {
            symbolUpdated += handler;
        }

        public void AddConnectionStatusHandler(StatusChangedHandler handler)
        {
            connectionStatusChanged += handler;
        }
    }
}
