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
        public int DepthLevels;
        public double DepthThreshold;
        public ClientBase Client;

        private ItemList instruments = new ItemList();
        private List<string> symbols = new List<string>();
        private QuoteHandler2 quoteReceived;
        private QuoteHandler symbolUpdated;
        private StatusChangedHandler connectionStatusChanged;

        /// <summary>
        /// The quote streams are public, so the account's key, secret and passphrase are not used.
        /// </summary>
        public WebSocketClient(CryptoWebSocketExchange exchange, SessionQualifier session, string apiKey, string apiSecret, string passphrase)
        {
            // For an exchange with no client this is null. No handlers are attached, every method
            // falls back through ?., and GetStatus reports DISCONNECTED.
            Client = CreateClient(exchange);
            if (Client == null)
            {
                return;
            }
            Client.Session = session;
            // The client shares this ItemList instance, so SetInstruments has to update both
            // references.
            Client.Instruments = instruments;
            // The lambdas read the handler fields when an event fires, so handlers added after
            // construction still receive events, with this connection as the sender.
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
                case CryptoWebSocketExchange.WS_BINANCE:
                    return new QuoteFeed();
                case CryptoWebSocketExchange.WS_BITFINEX:
                    return new WebSocketFeed();
                case CryptoWebSocketExchange.WS_BITSTAMP:
                    return new BitStampEngine();
                case CryptoWebSocketExchange.WS_BITTREX:
                    return new OrderBookFeed();
                case CryptoWebSocketExchange.WS_BITBANK:
                    return new MarketFeed();
                case CryptoWebSocketExchange.WS_BYBIT:
                    return new MarketSocketClient2();
                case CryptoWebSocketExchange.WS_FTX:
                    return new ExchangeFeedClient();
                case CryptoWebSocketExchange.WS_GDAX:
                    return new MarketFeedClient();
                case CryptoWebSocketExchange.WS_HUOBI:
                    return new MarketDataFeed();
                case CryptoWebSocketExchange.WS_HUOBI_SWAP:
                    return new MarketDepthClient();
                case CryptoWebSocketExchange.WS_HUOBI_USDT_SWAP:
                    return new SocketFeed();
                case CryptoWebSocketExchange.WS_INDEPENDENT_RESERVE:
                    return new QuoteStreamClient();
                case CryptoWebSocketExchange.WS_KRAKEN_FUTURES:
                    return new BitfinexSocketClient();
                case CryptoWebSocketExchange.WS_KUKOIN_FUTURES:
                    return new QuoteFeed2();
                case CryptoWebSocketExchange.WS_OKEX_SPOT:
                // Spot and swap share one client class.
                case CryptoWebSocketExchange.WS_OKEX_SWAP:
                    return new MarketSocketClient();
                case CryptoWebSocketExchange.WS_OKEX_V5:
                    return new QuoteClient2();
                case CryptoWebSocketExchange.WS_POLONIEX:
                    return new QuoteFeedClient4();
                default:
                    // No client of this program speaks the exchange's stream (see README.md).
                    return null;
            }
        }

        public void Connect()
        {
            (Client as ClientDepth)?.SetDepth(DepthLevels, DepthThreshold);
            // ConnectAsync is not awaited; the outcome arrives through the status handler.
            Client?.ConnectAsync();
        }

        public void Disconnect()
        {
            Client?.DisconnectAsync();
        }

        public ConnectionStatus GetStatus()
        {
            return Client != null ? Client.Status : ConnectionStatus.DISCONNECTED;
        }

        public ItemList GetInstruments()
        {
            return instruments;
        }

        public void SetInstruments(ItemList value)
        {
            instruments = value;
            if (Client != null)
            {
                Client.Instruments = value;
            }
        }

        public List<string> GetSymbols()
        {
            return symbols;
        }

        public void SetSymbols(List<string> value)
        {
            // The list is only stored here and is never handed to the client.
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
