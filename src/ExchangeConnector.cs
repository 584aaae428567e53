/*
 * Wraps one exchange account as a pair of connections: one for quotes, which is a REST
 * ExchangeConnection or a WebSocketClient, and one for trading, which is a REST
 * ExchangeConnection. It re-raises their quote, symbol, order and status events to its own
 * subscribers, with itself as the sender. Settings live in public fields. CreateConnections turns
 * them into new connection objects and carries over any instruments and symbols the previous
 * connections held, while ApplySettingsToConnections pushes later changes into the existing ones.
 * LoadSettingsFromRegistry and SaveSettingsToRegistry keep the settings and quote instruments
 * under a current-user registry key, with the API key, secret and passphrase encrypted under a
 * caller-supplied passphrase. Orders are priced from an instrument's bid or ask and queued on the
 * trade connection, and GetCandleSeries keeps a cache of candle series that FetchCandles fills
 * from each exchange's public REST candle endpoint.
 */
using FXCommonObjects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using CryptoTrader;
using CryptoTrader.Common_objects;
using CryptoTrader.Exchange;
using CryptoConnectors;
using CryptoWebSocketAPI;
using System.Linq;

public sealed partial class ExchangeConnector
{
        /// <summary>
        /// Backing value for GetAccountName and SetAccountName. It prefixes every order Symbol,
        /// fills Order.Group and CandleSeries.Account, and is saved to the registry under
        /// INFO_BINANCE_API_PUBLIC_KEY.
        /// </summary>
        private string accountName;

        /// <summary>
        /// Selects the provider in CreateConnections, the quote API choice in DetermineQuoteApiType
        /// and the candle branch in FetchCandles. If a value has no case in a switch, that switch
        /// keeps its default.
        /// </summary>
        public SupportedExhanges Exchange;

        /// <summary>
        /// Not read by any method here. It is only saved and loaded, under the registry name
        /// INFO_BINANCE_TEST.
        /// </summary>
        public bool IsEnabled = false;

        /// <summary>
        /// The key, secret and passphrase are passed to every connection CreateConnections builds
        /// and are re-applied to REST connections by ApplySettingsToConnections. Empty values are
        /// not written to the registry by SaveSettingsToRegistry.
        /// </summary>
        public string ApiKey = string.Empty;

        public string ApiSecret = string.Empty;

        public string Passphrase = string.Empty;

        /// <summary>
        /// QuoteLimit and TradeLimit become the REST connections' PollInterval and constructor
        /// limit. Granularity becomes Instance on a REST quote connection and DepthLevels on a
        /// WebSocket one. The defaults 1500, 1 and 1500 match the defaults LoadSettingsFromRegistry
        /// falls back to.
        /// </summary>
        public int QuoteLimit = 1500, Granularity = 1, TradeLimit = 1500;

        /// <summary>
        /// Holds an ExchangeConnection when QuoteApiType is REST and a WebSocketClient when it is
        /// WebSocket. It is null until CreateConnections runs. The shared helpers reach it through
        /// a ConnectionBase cast, and the type-specific code reaches it through the concrete class
        /// that matches QuoteApiType.
        /// </summary>
        public object quoteConnection;

        /// <summary>
        /// Read by CreateConnections and ApplySettingsToConnections to decide which class
        /// quoteConnection is. Changing it only takes effect after CreateConnections runs again.
        /// </summary>
        public APIType QuoteApiType;

        /// <summary>
        /// Only ever set to an ExchangeConnection, and only when TradeApiType is REST. With any
        /// other TradeApiType it keeps whatever it held before, or stays null.
        /// </summary>
        public object TradeConnection;

        public APIType TradeApiType;

        /// <summary>
        /// Subscriber lists for the events re-raised by the Raise methods. They change only through
        /// the Add and Remove methods below, which swap the whole delegate atomically.
        /// </summary>
        private QuoteHandler2 quoteReceived;

        private QuoteHandler symbolUpdated;

        private OrderUpdatedHandler orderUpdated;

        private StatusChangedHandler quoteConnectionStatusChanged;

        private StatusChangedHandler tradeConnectionStatusChanged;

        /// <summary>
        /// Creates no connections. GetQuoteInstruments and the other getters return null until
        /// LoadSettingsFromRegistry or CreateConnections has run.
        /// </summary>
        public ExchangeConnector()
        {
        }

        /// <summary>
        /// Every setting is assigned before CreateConnections, because that method reads all of
        /// them when it builds the connection objects. Moving the call earlier would build
        /// connections with the field defaults.
        /// </summary>
        public ExchangeConnector(SupportedExhanges exchange, string accountName, string apiKey, string apiSecret, string passphrase, int quoteLimit, int tradeLimit, int granularity, APIType quoteApiType, APIType tradeApiType)
        {
            Exchange = exchange;
            SetAccountName(accountName);
            ApiKey = apiKey;
            ApiSecret = apiSecret;
            Passphrase = passphrase;
            QuoteLimit = quoteLimit;
            Granularity = granularity;
            QuoteApiType = quoteApiType;
            TradeApiType = tradeApiType;
            TradeLimit = tradeLimit;
            CreateConnections();
        }

        public string GetAccountName() => accountName;

        public void SetAccountName(string name) => accountName = name;

        public List<CandleSeries> CandleSeriesList = new List<CandleSeries>();

        public List<string> Symbols = new List<string>();

        public Dictionary<string, string> Options = new Dictionary<string, string>();

        /// <summary>
        /// Returns null when there is no quote connection yet. CreateConnections checks for that
        /// before copying, while SaveSettingsToRegistry and LoadSettingsFromRegistry index the
        /// result directly.
        /// </summary>
        public ItemList GetQuoteInstruments() => quoteConnection != null ? (quoteConnection as ConnectionBase).GetInstruments() : null;

        public void SetQuoteInstruments(ItemList instruments)
        {
            if (quoteConnection != null) (quoteConnection as ConnectionBase).SetInstruments(instruments);
        }

        /// <summary>
        /// Null means no quote connection, not an empty list. Like the other getters and setters
        /// here, it goes through ConnectionBase, so it works for both the REST and the WebSocket
        /// quote client.
        /// </summary>
        public List<string> GetQuoteSymbols()
        {
            return quoteConnection != null ? (quoteConnection as ConnectionBase).GetSymbols() : null;
        }

        public void SetQuoteSymbols(List<string> symbols)
        {
            if (quoteConnection != null) (quoteConnection as ConnectionBase).SetSymbols(symbols);
        }

        /// <summary>
        /// Uses the trade connection's own symbol list. CreateConnections snapshots this list and
        /// hands it to a replacement trade connection.
        /// </summary>
        public List<string> GetTradeSymbols()
        {
            return TradeConnection != null ? (TradeConnection as ConnectionBase).GetSymbols() : null;
        }

        /// <summary>
        /// Does nothing when TradeConnection is null, so symbols set before CreateConnections are
        /// not remembered anywhere.
        /// </summary>
        public void SetTradeSymbols(List<string> symbols)
        {
            if (TradeConnection != null) (TradeConnection as ConnectionBase).SetSymbols(symbols);
        }

        /// <summary>
        /// The method reads the current list, builds a combined delegate and installs it only if
        /// the field still holds the list it read. If another thread changed the field in between,
        /// CompareExchange returns that newer list and the loop retries with it. This way no
        /// concurrent add or remove is lost and no lock is needed. A null current list is fine,
        /// because Delegate.Combine(null, handler) yields the handler alone.
        /// </summary>
        public void AddQuoteReceivedHandler(QuoteHandler2 handler)
        {
            QuoteHandler2 current = this.quoteReceived;
            while (true)
            {
                QuoteHandler2 expected = current;
                QuoteHandler2 combined = (QuoteHandler2)Delegate.Combine(expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.quoteReceived, combined, expected);
                if (ReferenceEquals(current, expected)) break;
            }
        }

        /// <summary>
        /// Uses the same compare-and-retry loop as AddQuoteReceivedHandler. Removing a handler that
        /// was never added makes Delegate.Remove return the list unchanged, so the swap succeeds at
        /// once and nothing changes. Removing the last handler leaves the field null, which the
        /// null-conditional invoke in RaiseQuoteReceived handles.
        /// </summary>
        public void RemoveQuoteReceivedHandler(QuoteHandler2 handler)
        {
            QuoteHandler2 current = this.quoteReceived;
            while(true)
            {
                QuoteHandler2 expected = current;
                QuoteHandler2 reduced = (QuoteHandler2)Delegate.Remove(expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.quoteReceived, reduced, expected);

                if (ReferenceEquals(current, expected)) break;
            }
        }

        /// <summary>
        /// Uses the same lock-free combine loop for the symbolUpdated list that RaiseSymbolUpdated
        /// invokes.
        /// </summary>
        public void AddSymbolUpdatedHandler(QuoteHandler handler)
        {
            QuoteHandler current = this.symbolUpdated;
            while (true)
            {
                QuoteHandler expected = current;
                QuoteHandler combined = (QuoteHandler)Delegate.Combine(expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.symbolUpdated, combined, expected);
                if (ReferenceEquals(current, expected)) break;
            }
        }

        /// <summary>
        /// Uses the lock-free removal loop for symbolUpdated. A handler that was never added leaves
        /// the list as it was.
        /// </summary>
        public void RemoveSymbolUpdatedHandler(QuoteHandler handler)
        {
            QuoteHandler current = this.symbolUpdated;
            while (true)
            {
                QuoteHandler expected = current;
                QuoteHandler reduced = (QuoteHandler)Delegate.Remove(expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.symbolUpdated, reduced, expected);

                if (ReferenceEquals(current, expected)) break;
            }
        }

        /// <summary>
        /// Uses the lock-free combine loop for orderUpdated. Only a REST trade connection feeds
        /// this list, through RaiseOrderUpdated.
        /// </summary>
        public void AddOrderUpdatedHandler(OrderUpdatedHandler handler)
        {
            OrderUpdatedHandler current = this.orderUpdated;
            while (true)
            {
                OrderUpdatedHandler expected = current;
                OrderUpdatedHandler combined = (OrderUpdatedHandler)Delegate.Combine(expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.orderUpdated, combined, expected);
                if (ReferenceEquals(current, expected)) break;
            }
        }

        /// <summary>
        /// Uses the lock-free removal loop for orderUpdated.
        /// </summary>
        public void RemoveOrderUpdatedHandler(OrderUpdatedHandler handler)
        {
            OrderUpdatedHandler current = this.orderUpdated;
            while (true)
            {
                OrderUpdatedHandler expected = current;
                OrderUpdatedHandler reduced = (OrderUpdatedHandler)Delegate.Remove(expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.orderUpdated, reduced, expected);
                if (ReferenceEquals(current, expected)) break;
            }
        }

        /// <summary>
        /// Uses the lock-free combine loop for the quote connection's status subscribers.
        /// </summary>
        public void AddQuoteConnectionStatusHandler(StatusChangedHandler handler)
        {
            StatusChangedHandler current = this.quoteConnectionStatusChanged;
            while (true)
            {
                StatusChangedHandler expected = current;
                StatusChangedHandler combined = (StatusChangedHandler)Delegate.Combine(expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.quoteConnectionStatusChanged, combined, expected);
                if (ReferenceEquals(current, expected)) break;
            }
        }

        /// <summary>
        /// Uses the lock-free removal loop for the quote connection's status subscribers.
        /// </summary>
        public void RemoveQuoteConnectionStatusHandler(StatusChangedHandler handler)
        {
            StatusChangedHandler current = this.quoteConnectionStatusChanged;
            while (true)
            {
                StatusChangedHandler expected = current;
                StatusChangedHandler reduced = (StatusChangedHandler)Delegate.Remove(expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.quoteConnectionStatusChanged, reduced, expected);
                if (ReferenceEquals(current, expected)) break;
            }
        }

        /// <summary>
        /// Uses the lock-free combine loop for the trade connection's status subscribers.
        /// </summary>
        public void AddTradeConnectionStatusHandler(StatusChangedHandler handler)
        {
            StatusChangedHandler current = this.tradeConnectionStatusChanged;
            while (true)
            {
                StatusChangedHandler expected = current;
                StatusChangedHandler combined = (StatusChangedHandler)Delegate.Combine(expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.tradeConnectionStatusChanged, combined, expected);
                if (ReferenceEquals(current, expected)) break;
            }
        }

        /// <summary>
        /// Uses the lock-free removal loop for the trade connection's status subscribers.
        /// </summary>
        public void RemoveTradeConnectionStatusHandler(StatusChangedHandler handler)
        {
            StatusChangedHandler current = this.tradeConnectionStatusChanged;
            while (true)
            {
                StatusChangedHandler expected = current;
                StatusChangedHandler reduced = (StatusChangedHandler)Delegate.Remove(expected, handler);
                current = System.Threading.Interlocked.CompareExchange(ref this.tradeConnectionStatusChanged, reduced, expected);
                if (ReferenceEquals(current, expected)) break;
            }
        }

        /// <summary>
        /// Pushes the current field values into the existing connections without rebuilding them,
        /// and RefreshClient lets a REST connection pick up the new credentials. It assumes the
        /// connections were built by CreateConnections with the same QuoteApiType and TradeApiType.
        /// Otherwise the as-cast yields null and the first property set throws
        /// NullReferenceException.
        /// </summary>
        public void ApplySettingsToConnections()
        {
            if (QuoteApiType == APIType.REST)
            {
                (quoteConnection as ExchangeConnection).ApiKey = ApiKey;
                (quoteConnection as ExchangeConnection).ApiSecret = ApiSecret;
                (quoteConnection as ExchangeConnection).Passphrase = Passphrase;
                (quoteConnection as ExchangeConnection).PollInterval = QuoteLimit;
                (quoteConnection as ExchangeConnection).Instance = Granularity;
                (quoteConnection as ExchangeConnection).RefreshClient();
            }
            // A WebSocket quote client takes only the depth settings here. Its credentials were
            // given at construction, so changing ApiKey needs CreateConnections to reach it.
            if (QuoteApiType == APIType.WebSocket)
            {
                (quoteConnection as WebSocketClient).DepthLevels = Granularity;
                (quoteConnection as WebSocketClient).DepthThreshold = 0.5;
            }
            // Unlike the quote branch, the trade connection gets TradeLimit as its poll interval
            // and no Instance value.
            if (TradeApiType == APIType.REST)
            {
                (TradeConnection as ExchangeConnection).ApiKey = ApiKey;
                (TradeConnection as ExchangeConnection).ApiSecret = ApiSecret;
                (TradeConnection as ExchangeConnection).Passphrase = Passphrase;
                (TradeConnection as ExchangeConnection).PollInterval = TradeLimit;
                (TradeConnection as ExchangeConnection).RefreshClient();
            }
        }

        /// <summary>
        /// The salt and IV are fixed and shared by every account. Values saved with them can be
        /// read back only while they stay the same. The IV is used twice over, to fill AES's
        /// 16-byte block.
        /// </summary>
        private static readonly string encryptionSalt = "#0QUAS2E@";
        private static readonly string encryptionIv = "$#@56dd1";

        /// <summary>
        /// Resets QuoteApiType to REST and then switches it to WebSocket for the exchanges listed.
        /// Exchanges not listed, such as Kraken, Exmo, YoBit and BtcAlpha, stay on REST. The method
        /// only sets the field, so CreateConnections must run afterwards for the choice to take
        /// effect.
        /// </summary>
        public void DetermineQuoteApiType()
        {
            QuoteApiType = APIType.REST;
            switch (Exchange)
            {
                case SupportedExhanges.Binance:
                case SupportedExhanges.BinanceUSDTFutures:
                case SupportedExhanges.Bitbank:
                case SupportedExhanges.Bitfinex:
                case SupportedExhanges.Bitmex:
                case SupportedExhanges.Bittrex:
                case SupportedExhanges.Bitstamp:
                case SupportedExhanges.Bybit:
                case SupportedExhanges.BybitUSDTPerpetual:
                case SupportedExhanges.CexIO:
                case SupportedExhanges.Coinmetro:
                case SupportedExhanges.CryptoDotCom:
                case SupportedExhanges.Cryptofacilities:
                case SupportedExhanges.Deribit:
                case SupportedExhanges.Gdax:
                case SupportedExhanges.GMOCoin:
                case SupportedExhanges.Ftx:
                case SupportedExhanges.HitBTC:
                case SupportedExhanges.Huobi:
                case SupportedExhanges.HuobiSwap:
                case SupportedExhanges.HuobiUSDTSwap:
                case SupportedExhanges.IndependentReserve:
                case SupportedExhanges.KucoinFutures:
                case SupportedExhanges.OkexSpot:
                case SupportedExhanges.OkexSwap:
                case SupportedExhanges.OkexV5:
                case SupportedExhanges.Poloniex:
                case SupportedExhanges.Sfox:
                    QuoteApiType = APIType.WebSocket;
                    break;
            }
        }

        /// <summary>
        /// Builds new connection objects from the current fields and replaces the old ones. It does
        /// not disconnect them, and ReconnectConnections is needed to start the new ones. Any
        /// Exchange value without a case falls back to the BITSTAMP REST provider or the WS_BINANCE
        /// socket.
        /// </summary>
        public void CreateConnections()
        {
            WebAPIProvider tradeProvider = WebAPIProvider.BITSTAMP;
            CryptoWebSocketExchange webSocketExchange = CryptoWebSocketExchange.WS_BINANCE;
            WebAPIProvider quoteProvider = WebAPIProvider.BITSTAMP;
            // Instruments and symbols are copied out of the current connections before they are
            // replaced, so a rebuild does not lose the lists the old connections held. The trade
            // connection is later seeded with these quote instruments, because only the quote
            // side's instruments are snapshotted.
            ItemList instruments = new ItemList();
            if (GetQuoteInstruments() != null)
            {
                instruments.AddRange(GetQuoteInstruments());
            }
            List<string> quoteSymbols = new List<string>();
            if (GetQuoteSymbols() != null)
            {
                quoteSymbols.AddRange(GetQuoteSymbols());
            }
            List<string> tradeSymbols = new List<string>();
            if (GetTradeSymbols() != null)
            {
                tradeSymbols.AddRange(GetTradeSymbols());
            }
            // The REST quote path maps Exchange to a WebAPIProvider and subscribes this
            // connector's Raise methods, so subscribers see events from the new connection without
            // re-subscribing.
            if (QuoteApiType == APIType.REST)
            {
                quoteProvider = WebAPIProvider.BITSTAMP;
                switch (Exchange)
                {
                    case SupportedExhanges.Binance:
                        quoteProvider = WebAPIProvider.BINANCE;
                        break;
                    case SupportedExhanges.Bitbank:
                        quoteProvider = WebAPIProvider.BITBANK;
                        break;
                    case SupportedExhanges.Bitfinex:
                        quoteProvider = WebAPIProvider.BITFINEX_V2;
                        break;
                    case SupportedExhanges.Bitmex:
                        quoteProvider = WebAPIProvider.BITMEX;
                        break;
                    case SupportedExhanges.Bitstamp:
                        quoteProvider = WebAPIProvider.BITSTAMP;
                        break;
                    case SupportedExhanges.BtcAlpha:
                        quoteProvider = WebAPIProvider.BTC_ALPHA;
                        break;
                    case SupportedExhanges.Bybit:
                        quoteProvider = WebAPIProvider.BYBIT;
                        break;
                    case SupportedExhanges.BybitUSDTPerpetual:
                        quoteProvider = WebAPIProvider.BYBIT_USDT_PERPERTUAL;
                        break;
                    case SupportedExhanges.Deribit:
                        quoteProvider = WebAPIProvider.DERIBIT;
                        break;
                    case SupportedExhanges.Exmo:
                        quoteProvider = WebAPIProvider.EXMO;
                        break;
                    case SupportedExhanges.Gdax:
                        quoteProvider = WebAPIProvider.GDAX;
                        break;
                    case SupportedExhanges.Kraken:
                        quoteProvider = WebAPIProvider.KRAKEN;
                        break;
                    case SupportedExhanges.KucoinFutures:
                        quoteProvider = WebAPIProvider.KUKOIN_FUTURES;
                        break;
                    case SupportedExhanges.Poloniex:
                        quoteProvider = WebAPIProvider.POLONIEX;
                        break;
                    case SupportedExhanges.Sfox:
                        quoteProvider = WebAPIProvider.SFOX;
                        break;
                    case SupportedExhanges.YoBit:
                        quoteProvider = WebAPIProvider.YOBIT;
                        break;
                }

                // QuoteLimit is passed as the limit and Granularity as the instance value. The
                // handlers are added right after construction, so events raised once
                // ReconnectConnections connects it reach this connector.
                quoteConnection = new ExchangeConnection(quoteProvider, SessionQualifier.QUOTE, QuoteLimit, ApiKey, ApiSecret, Passphrase, Granularity, false);
                (quoteConnection as ExchangeConnection).AddConnectionStatusHandler(RaiseQuoteConnectionStatusChanged);
                (quoteConnection as ExchangeConnection).AddSymbolUpdatedHandler(RaiseSymbolUpdated);
                (quoteConnection as ExchangeConnection).AddQuoteReceivedHandler(RaiseQuoteReceived);
                // The snapshot is copied only into empty lists, so anything the new connection
                // already holds takes precedence and nothing is duplicated.
                if ((quoteConnection as ExchangeConnection).GetInstruments().Count == 0)
                {
                    (quoteConnection as ExchangeConnection).GetInstruments().AddRange(instruments);
                }
                if ((quoteConnection as ExchangeConnection).GetSymbols().Count == 0)
                {
                    (quoteConnection as ExchangeConnection).GetSymbols().AddRange(quoteSymbols);
                }
            }
            // The WebSocket quote path uses its own exchange enum. Cryptofacilities maps to the
            // Kraken-futures socket here, as it does to KRAKEN_FUTURES on the REST trade side.
            if (QuoteApiType == APIType.WebSocket)
            {
                webSocketExchange = CryptoWebSocketExchange.WS_BINANCE;
                switch (Exchange)
                {
                    case SupportedExhanges.Binance:
                        webSocketExchange = CryptoWebSocketExchange.WS_BINANCE;
                        break;
                    case SupportedExhanges.BinanceUSDTFutures:
                        webSocketExchange = CryptoWebSocketExchange.WS_BINANCE_USDT_FUTURES;
                        break;
                    case SupportedExhanges.Bitbank:
                        webSocketExchange = CryptoWebSocketExchange.WS_BITBANK;
                        break;
                    case SupportedExhanges.Bitfinex:
                        webSocketExchange = CryptoWebSocketExchange.WS_BITFINEX;
                        break;
                    case SupportedExhanges.Bitmex:
                        webSocketExchange = CryptoWebSocketExchange.WS_BITMEX;
                        break;
                    case SupportedExhanges.Bitstamp:
                        webSocketExchange = CryptoWebSocketExchange.WS_BITSTAMP;
                        break;
                    case SupportedExhanges.Bittrex:
                        webSocketExchange = CryptoWebSocketExchange.WS_BITTREX;
                        break;
                    case SupportedExhanges.Bybit:
                        webSocketExchange = CryptoWebSocketExchange.WS_BYBIT;
                        break;
                    case SupportedExhanges.BybitUSDTPerpetual:
                        webSocketExchange = CryptoWebSocketExchange.WS_BYBIT_USDT_PERPETUAL;
                        break;
                    case SupportedExhanges.CexIO:
                        webSocketExchange = CryptoWebSocketExchange.WS_CEX_IO;
                        break;
                    case SupportedExhanges.Coinmetro:
                        webSocketExchange = CryptoWebSocketExchange.WS_COINMETRO;
                        break;
                    case SupportedExhanges.CryptoDotCom:
                        webSocketExchange = CryptoWebSocketExchange.WS_CRYPTO_COM;
                        break;
                    case SupportedExhanges.Cryptofacilities:
                        webSocketExchange = CryptoWebSocketExchange.WS_KRAKEN_FUTURES;
                        break;
                    case SupportedExhanges.Deribit:
                        webSocketExchange = CryptoWebSocketExchange.WS_DERIBIT;
                        break;
                    case SupportedExhanges.Gdax:
                        webSocketExchange = CryptoWebSocketExchange.WS_GDAX;
                        break;
                    case SupportedExhanges.GMOCoin:
                        webSocketExchange = CryptoWebSocketExchange.WS_GMOCOIN;
                        break;
                    case SupportedExhanges.HitBTC:
                        webSocketExchange = CryptoWebSocketExchange.WS_HITBTC;
                        break;
                    case SupportedExhanges.Ftx:
                        webSocketExchange = CryptoWebSocketExchange.WS_FTX;
                        break;
                    case SupportedExhanges.Huobi:
                        webSocketExchange = CryptoWebSocketExchange.WS_HUOBI;
                        break;
                    case SupportedExhanges.HuobiSwap:
                        webSocketExchange = CryptoWebSocketExchange.WS_HUOBI_SWAP;
                        break;
                    case SupportedExhanges.HuobiUSDTSwap:
                        webSocketExchange = CryptoWebSocketExchange.WS_HUOBI_USDT_SWAP;
                        break;
                    case SupportedExhanges.IndependentReserve:
                        webSocketExchange = CryptoWebSocketExchange.WS_INDEPENDENT_RESERVE;
                        break;
                    case SupportedExhanges.Kraken:
                        webSocketExchange = CryptoWebSocketExchange.WS_KRAKEN;
                        break;
                    case SupportedExhanges.KucoinFutures:
                        webSocketExchange = CryptoWebSocketExchange.WS_KUKOIN_FUTURES;
                        break;
                    case SupportedExhanges.OkexSpot:
                        webSocketExchange = CryptoWebSocketExchange.WS_OKEX_SPOT;
                        break;
                    case SupportedExhanges.OkexSwap:
                        webSocketExchange = CryptoWebSocketExchange.WS_OKEX_SWAP;
                        break;
                    case SupportedExhanges.OkexV5:
                        webSocketExchange = CryptoWebSocketExchange.WS_OKEX_V5;
                        break;
                    case SupportedExhanges.Poloniex:
                        webSocketExchange = CryptoWebSocketExchange.WS_POLONIEX;
                        break;
                    case SupportedExhanges.Sfox:
                        webSocketExchange = CryptoWebSocketExchange.WS_SFOX;
                        break;
                }

                // The WebSocket client is given Granularity through DepthLevels, matching
                // ApplySettingsToConnections.
                quoteConnection = new WebSocketClient(webSocketExchange, SessionQualifier.QUOTE, ApiKey, ApiSecret, Passphrase);
                (quoteConnection as WebSocketClient).DepthLevels = Granularity;
                (quoteConnection as WebSocketClient).AddConnectionStatusHandler(RaiseQuoteConnectionStatusChanged);
                (quoteConnection as WebSocketClient).AddSymbolUpdatedHandler(RaiseSymbolUpdated);
                (quoteConnection as WebSocketClient).AddQuoteReceivedHandler(RaiseQuoteReceived);
                // Seeds the instrument and symbol lists the same way as the REST branch, only when
                // they are empty.
                if ((quoteConnection as WebSocketClient).GetInstruments().Count == 0)
                {
                    (quoteConnection as WebSocketClient).GetInstruments().AddRange(instruments);
                }
                if ((quoteConnection as WebSocketClient).GetSymbols().Count == 0)
                {
                    (quoteConnection as WebSocketClient).GetSymbols().AddRange(quoteSymbols);
                }
            }
            // The trade connection is rebuilt only for REST. It subscribes to status and order
            // updates, but not to quotes, so quote events come from quoteConnection alone.
            if (TradeApiType == APIType.REST)
            {
                tradeProvider = WebAPIProvider.BITSTAMP;
                switch (Exchange)
                {
                    case SupportedExhanges.Binance:
                        tradeProvider = WebAPIProvider.BINANCE;
                        break;
                    case SupportedExhanges.BinanceUSDTFutures:
                        tradeProvider = WebAPIProvider.BINANCE_USDT_FUTURES;
                        break;
                    case SupportedExhanges.Bitfinex:
                        tradeProvider = WebAPIProvider.BITFINEX_V2;
                        break;
                    case SupportedExhanges.Bitmex:
                        tradeProvider = WebAPIProvider.BITMEX;
                        break;
                    case SupportedExhanges.Bittrex:
                        tradeProvider = WebAPIProvider.BITTREX;
                        break;
                    case SupportedExhanges.Bitbank:
                        tradeProvider = WebAPIProvider.BITBANK;
                        break;
                    case SupportedExhanges.Bitstamp:
                        tradeProvider = WebAPIProvider.BITSTAMP;
                        break;
                    case SupportedExhanges.BtcAlpha:
                        tradeProvider = WebAPIProvider.BTC_ALPHA;
                        break;
                    case SupportedExhanges.Bybit:
                        tradeProvider = WebAPIProvider.BYBIT;
                        break;
                    case SupportedExhanges.BybitUSDTPerpetual:
                        tradeProvider = WebAPIProvider.BYBIT_USDT_PERPERTUAL;
                        break;
                    case SupportedExhanges.CexIO:
                        tradeProvider = WebAPIProvider.CEX_IO;
                        break;
                    case SupportedExhanges.Coinmetro:
                        tradeProvider = WebAPIProvider.COINMETRO;
                        break;
                    case SupportedExhanges.CryptoDotCom:
                        tradeProvider = WebAPIProvider.CRYPTO_COM;
                        break;
                    case SupportedExhanges.Cryptofacilities:
                        tradeProvider = WebAPIProvider.KRAKEN_FUTURES;
                        break;
                    case SupportedExhanges.Deribit:
                        tradeProvider = WebAPIProvider.DERIBIT;
                        break;
                    case SupportedExhanges.Exmo:
                        tradeProvider = WebAPIProvider.EXMO;
                        break;
                    case SupportedExhanges.Ftx:
                        tradeProvider = WebAPIProvider.FTX;
                        break;
                    case SupportedExhanges.Gdax:
                        tradeProvider = WebAPIProvider.GDAX;
                        break;
                    case SupportedExhanges.GMOCoin:
                        tradeProvider = WebAPIProvider.GMOCOIN;
                        break;
                    case SupportedExhanges.HitBTC:
                        tradeProvider = WebAPIProvider.HITBTC;
                        break;
                    case SupportedExhanges.Huobi:
                        tradeProvider = WebAPIProvider.HUOBI;
                        break;
                    case SupportedExhanges.HuobiSwap:
                        tradeProvider = WebAPIProvider.HUOBI_SWAP;
                        break;
                    case SupportedExhanges.HuobiUSDTSwap:
                        tradeProvider = WebAPIProvider.HUOBI_USDT_SWAP;
                        break;
                    case SupportedExhanges.IndependentReserve:
                        tradeProvider = WebAPIProvider.INDEPENDENTRESERVE;
                        break;
                    case SupportedExhanges.Kraken:
                        tradeProvider = WebAPIProvider.KRAKEN;
                        break;
                    case SupportedExhanges.KucoinFutures:
                        tradeProvider = WebAPIProvider.KUKOIN_FUTURES;
                        break;
                    case SupportedExhanges.Poloniex:
                        tradeProvider = WebAPIProvider.POLONIEX;
                        break;
                    case SupportedExhanges.OkexSpot:
                        tradeProvider = WebAPIProvider.OKEX_SPOT;
                        break;
                    case SupportedExhanges.OkexSwap:
                        tradeProvider = WebAPIProvider.OKEX_SWAP;
                        break;
                    case SupportedExhanges.OkexV5:
                        tradeProvider = WebAPIProvider.OKEX_V5;
                        break;
                    case SupportedExhanges.Sfox:
                        tradeProvider = WebAPIProvider.SFOX;
                        break;
                    case SupportedExhanges.YoBit:
                        tradeProvider = WebAPIProvider.YOBIT;
                        break;
                }

                // TradeLimit is the limit here, and Granularity is still passed as the instance
                // value.
                TradeConnection = new ExchangeConnection(tradeProvider, SessionQualifier.TRADE, TradeLimit, ApiKey, ApiSecret, Passphrase, Granularity, false);
                (TradeConnection as ExchangeConnection).AddConnectionStatusHandler(RaiseTradeConnectionStatusChanged);
                (TradeConnection as ExchangeConnection).AddOrderUpdatedHandler(RaiseOrderUpdated);
                // Instruments come from the quote snapshot, while symbols come from the old trade
                // connection's own list.
                if ((TradeConnection as ExchangeConnection).GetInstruments().Count == 0)
                {
                    (TradeConnection as ExchangeConnection).GetInstruments().AddRange(instruments);
                }
                if ((TradeConnection as ExchangeConnection).GetSymbols().Count == 0)
                {
                    (TradeConnection as ExchangeConnection).GetSymbols().AddRange(tradeSymbols);
                }
            }
        }

        /// <summary>
        /// Registered on the quote connection in CreateConnections. It forwards with this connector
        /// as the sender in place of the connection, so subscribers can tell which account a quote
        /// belongs to. The null-conditional reads the field once, so no subscribers means no call.
        /// </summary>
        private void RaiseQuoteReceived(object sender, string symbol, double bid, double ask)
        {
            quoteReceived?.Invoke(this, symbol, bid, ask);
        }

        /// <summary>
        /// Like the other Raise methods, it swaps the inner connection for this connector as the
        /// sender. It is public, so outside code can also raise it.
        /// </summary>
        public void RaiseQuoteConnectionStatusChanged(object sender, ConnectionStatus status)
        {
            quoteConnectionStatusChanged?.Invoke(this, status);
        }

        public void RaiseTradeConnectionStatusChanged(object sender, ConnectionStatus status)
        {
            tradeConnectionStatusChanged?.Invoke(this, status);
        }

        /// <summary>
        /// Wired only to the quote connection, for both the REST and WebSocket variants.
        /// </summary>
        public void RaiseSymbolUpdated(object sender, Instrument instrument)
        {
            symbolUpdated?.Invoke(this, instrument);
        }

        /// <summary>
        /// Wired only to a REST trade connection.
        /// </summary>
        public void RaiseOrderUpdated(object sender, Order order)
        {
            orderUpdated?.Invoke(this, order);
        }

        /// <summary>
        /// Calls Connect only on a connection that is neither CONNECTED nor CONNECTING, so calling
        /// this repeatedly, for example from a timer, does not start a second attempt while one is
        /// still in progress. Null connections are skipped.
        /// </summary>
        public void ReconnectConnections()
        {
            if (quoteConnection != null && (quoteConnection as ConnectionBase).GetStatus() != ConnectionStatus.CONNECTED && (quoteConnection as ConnectionBase).GetStatus() != ConnectionStatus.CONNECTING)
            {
                (quoteConnection as ConnectionBase).Connect();
            }
            if (TradeConnection != null && (TradeConnection as ConnectionBase).GetStatus() != ConnectionStatus.CONNECTED && (TradeConnection as ConnectionBase).GetStatus() != ConnectionStatus.CONNECTING)
            {
                (TradeConnection as ConnectionBase).Connect();
            }
        }

        /// <summary>
        /// Skips connections already DISCONNECTED and null ones, so it is safe to call twice in a
        /// row.
        /// </summary>
        public void DisconnectConnections()
        {
            if (quoteConnection != null && (quoteConnection as ConnectionBase).GetStatus() != ConnectionStatus.DISCONNECTED)
            {
                (quoteConnection as ConnectionBase).Disconnect();
            }
            if (TradeConnection != null && (TradeConnection as ConnectionBase).GetStatus() != ConnectionStatus.DISCONNECTED)
            {
                (TradeConnection as ConnectionBase).Disconnect();
            }
        }

        public bool CanPlaceOrder(string symbol, ordSide side, double quantity)
        {
            return true;
        }

        /// <summary>
        /// Builds an order the same way CreateOrder does and queues it on the trade connection. The
        /// Symbol is the lowercased account name, the lowercased instrument name, the destination
        /// and Environment.TickCount, joined by underscores. For example, account Main, instrument
        /// BTCUSD, destination X and tick 5000 give main_btcusd_X_5000. Two orders for the same
        /// account, instrument and destination built within one tick therefore get the same Symbol.
        /// </summary>
        public Order SubmitOrder(List<Order> orders, Instrument instrument, ordSide side, double quantity, double priceOffset, ordType orderType, double limitPrice, ordTimeInForce timeInForce, bool isClosed, int rank, string note, string destination)
        {
            Order order = new Order();
            order.Symbol = GetAccountName().ToLower() + "_" + instrument.Name.ToLower() + "_" + destination + "_" + Environment.TickCount.ToString();
            order.Venue = instrument.Name;
            order.Quantity = quantity;
            order.Side = side;
            order.OrderType = orderType;
            order.TimeInForce = timeInForce;
            order.Note = note;
            order.Destination = destination;
            // A buy is priced off the ask plus the offset and anything else off the bid minus it.
            // For example, ask 100 with offset 0.5 gives 100.5, and bid 99 with offset 0.5 gives
            // 98.5.
            if (side == ordSide.BUY)
            {
                order.RequestedPrice = instrument.askPrice + priceOffset;
            }
            else
            {
                order.RequestedPrice = instrument.bidPrice - priceOffset;
            }
            // Only LIMIT orders get a LimitPrice. A positive limitPrice is used as given. Zero or
            // a negative value means use the same offset-adjusted price as RequestedPrice, set
            // only for BUY or SELL.
            if (order.OrderType == ordType.LIMIT)
            {
                if (limitPrice > 0.0)
                {
                    order.LimitPrice = limitPrice;
                }
                else
                {
                    if (order.Side == ordSide.BUY)
                    {
                        order.LimitPrice = instrument.askPrice + priceOffset;
                    }
                    if (order.Side == ordSide.SELL)
                    {
                        order.LimitPrice = instrument.bidPrice - priceOffset;
                    }
                }
            }
            order.IsClosed = isClosed;
            order.Rank = rank;
            order.Group = GetAccountName();
            // The wait cursor is reset on both the success and the rejection path below.
            Cursor.Current = Cursors.WaitCursor;
            // The order is added to the caller's list before it is queued and removed again if
            // EnqueueRequest refuses it. The list therefore ends up holding only accepted orders,
            // and a null result tells the caller the order was not queued. The method needs a REST
            // trade connection, since it casts TradeConnection to ExchangeConnection.
            if (orders != null)
            {
                orders.Add(order);
            }
            if ((TradeConnection as ExchangeConnection).EnqueueRequest(order))
            {
                Cursor.Current = Cursors.Default;
                return order;
            }
            if (orders != null)
            {
                orders.Remove(order);
            }
            Cursor.Current = Cursors.Default;
            return null;
        }

        /// <summary>
        /// Queues an order built elsewhere, usually by CreateOrder, with the same
        /// add-then-roll-back handling of the caller's list as SubmitOrder. It returns the order
        /// when queued and null when refused.
        /// </summary>
        public Order SendOrder(List<Order> orders, Order order)
        {
            if (orders != null)
            {
                orders.Add(order);
            }
            if ((TradeConnection as ExchangeConnection).EnqueueRequest(order))
            {
                Cursor.Current = Cursors.Default;
                return order;
            }
            if (orders != null)
            {
                orders.Remove(order);
            }
            Cursor.Current = Cursors.Default;
            return null;
        }

        /// <summary>
        /// Builds the same order as SubmitOrder, with the same Symbol, price and limit rules, but
        /// neither queues it nor touches any list. SendOrder can queue it later.
        /// </summary>
        public Order CreateOrder(List<Order> orders, Instrument instrument, ordSide side, double quantity, double priceOffset, ordType orderType, double limitPrice, ordTimeInForce timeInForce, bool isClosed, int rank, string note, string destination)
        {
            Order order = new Order();
            order.Symbol = GetAccountName().ToLower() + "_" + instrument.Name.ToLower() + "_" + destination + "_" + Environment.TickCount.ToString();
            order.Venue = instrument.Name;
            order.Quantity = quantity;
            order.Side = side;
            order.OrderType = orderType;
            order.TimeInForce = timeInForce;
            order.Note = note;
            order.Destination = destination;
            if (side == ordSide.BUY)
            {
                order.RequestedPrice = instrument.askPrice + priceOffset;
            }
            else
            {
                order.RequestedPrice = instrument.bidPrice - priceOffset;
            }
            if (order.OrderType == ordType.LIMIT)
            {
                if (limitPrice > 0.0)
                {
                    order.LimitPrice = limitPrice;
                }
                else
                {
                    if (order.Side == ordSide.BUY)
                    {
                        order.LimitPrice = instrument.askPrice + priceOffset;
                    }
                    if (order.Side == ordSide.SELL)
                    {
                        order.LimitPrice = instrument.bidPrice - priceOffset;
                    }
                }
            }
            order.IsClosed = isClosed;
            order.Rank = rank;
            order.Group = GetAccountName();
            return order;
        }

        /// <summary>
        /// Writes the settings under HKEY_CURRENT_USER at keyPath, creating the key if needed.
        /// Every exception is swallowed, so a failure part-way leaves whatever was already written
        /// and the caller is not told.
        /// </summary>
        public void SaveSettingsToRegistry(string keyPath, string passPhrase)
        {
            try
            {
                Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                // The exchange is stored as its enum name, which Enum.Parse in
                // LoadSettingsFromRegistry turns back into the value.
                registryKey.SetValue("INFO_EXCHANGE", Exchange.ToString());
                registryKey.SetValue("INFO_BINANCE_API_PUBLIC_KEY", GetAccountName());
                registryKey.SetValue("INFO_BINANCE_TEST", IsEnabled);
                registryKey.SetValue("MARKET_DATA_LIMIT", Granularity);
                registryKey.SetValue("MARKET_DATA_REQUEST_INTERVAL", QuoteLimit);
                registryKey.SetValue("TRADING_DATA_REQUEST_INTERVAL", TradeLimit);
                registryKey.SetValue("MD_API_TYPE", QuoteApiType);
                registryKey.SetValue("TRADING_API_TYPE", TradeApiType);
                // Empty credentials are not written. A value encrypted by an earlier save stays in
                // the registry and is decrypted again on the next load.
                if (ApiKey != string.Empty)
                {
                    registryKey.SetValue("INFO_BINANCE_API_PRIVATE_KEY", EncryptValue(ApiKey, passPhrase));
                }
                if (ApiSecret != string.Empty)
                {
                    registryKey.SetValue("INFO_BINANCE_API_PRIVATE_KEY2", EncryptValue(ApiSecret, passPhrase));
                }
                if (Passphrase != string.Empty)
                {
                    registryKey.SetValue("INFO_BINANCE_API_PRIVATE_KEY3", EncryptValue(Passphrase, passPhrase));
                }
                // The old SYMBOLS subtree is deleted first, so when the list has shrunk no stale
                // numbered subkeys remain for LoadSettingsFromRegistry to read back. The inner
                // catch covers the case where the subtree does not exist yet.
                try
                {
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyPath + "\\SYMBOLS");
                }
                catch (Exception)
                {
                }
                // Each quote instrument is saved under SYMBOLS\0, SYMBOLS\1 and so on, by list
                // position. With no quote connection, GetQuoteInstruments returns null and the
                // outer catch ends the save here, after the settings and credentials were written.
                int index = 0;
                while (index < GetQuoteInstruments().Count)
                {
                    Instrument instrument = GetQuoteInstruments()[index];
                    instrument.SaveToRegistry(keyPath + "\\SYMBOLS\\" + index.ToString());
                    index++;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the values SaveSettingsToRegistry writes and then rebuilds the connections.
        /// CreateSubKey creates an empty key on first use, so every value falls back to its
        /// default: Bitstamp, not enabled, 1, 1500, 1500 and REST.
        /// </summary>
        public void LoadSettingsFromRegistry(string keyPath, string passPhrase)
        {
            Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
            try
            {
                // An unparsable exchange name is ignored, and Exchange keeps its current value.
                Exchange = (SupportedExhanges)Enum.Parse(typeof(SupportedExhanges), registryKey.GetValue("INFO_EXCHANGE", SupportedExhanges.Bitstamp)
                    .ToString());
            }
            catch (Exception)
            {
            }
            SetAccountName(registryKey.GetValue("INFO_BINANCE_API_PUBLIC_KEY", string.Empty).ToString());
            // Unlike the enum reads, the bool and int parses are not wrapped, so a malformed
            // stored value throws out of this method before the connections are rebuilt.
            IsEnabled = bool.Parse(registryKey.GetValue("INFO_BINANCE_TEST", false).ToString());
            Granularity = int.Parse(registryKey.GetValue("MARKET_DATA_LIMIT", 1).ToString());
            QuoteLimit = int.Parse(registryKey.GetValue("MARKET_DATA_REQUEST_INTERVAL", 1500).ToString());
            TradeLimit = int.Parse(registryKey.GetValue("TRADING_DATA_REQUEST_INTERVAL", 1500).ToString());
            try
            {
                // Each API type is parsed on its own, so a bad value in one leaves only that field
                // unchanged.
                QuoteApiType = (APIType)Enum.Parse(typeof(APIType), registryKey.GetValue("MD_API_TYPE", APIType.REST)
                    .ToString());
            }
            catch (Exception)
            {
            }
            try
            {
                TradeApiType = (APIType)Enum.Parse(typeof(APIType), registryKey.GetValue("TRADING_API_TYPE", APIType.REST)
                    .ToString());
            }
            catch (Exception)
            {
            }
            // A missing value reads as an empty string, and the matching field then keeps its
            // current value.
            string encryptedKey = registryKey.GetValue("INFO_BINANCE_API_PRIVATE_KEY", string.Empty).ToString();
            string encryptedSecret = registryKey.GetValue("INFO_BINANCE_API_PRIVATE_KEY2", string.Empty).ToString();
            string encryptedPassphrase = registryKey.GetValue("INFO_BINANCE_API_PRIVATE_KEY3", string.Empty).ToString();
            
            if (encryptedKey != string.Empty)
            {
                // Uses the same passPhrase given to SaveSettingsToRegistry. A different one is not
                // detected by DecryptValue and yields unreadable text in place of the key. Text
                // that is not Base64 throws FormatException out of this method.
                ApiKey = DecryptValue(encryptedKey, passPhrase);
            }
            if (encryptedSecret != string.Empty)
            {
                ApiSecret = DecryptValue(encryptedSecret, passPhrase);
            }
            if (encryptedPassphrase != string.Empty)
            {
                Passphrase = DecryptValue(encryptedPassphrase, passPhrase);
            }

            // CreateConnections runs only after the exchange, API types, limits and credentials
            // are loaded, because it builds the connections from those fields.
            CreateConnections();
            // No SYMBOLS subkey means no saved instruments, so the connections keep only what
            // CreateConnections carried over.
            Microsoft.Win32.RegistryKey symbolsKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath + "\\SYMBOLS");
            if (symbolsKey == null)
            {
                return;
            }
            string[] subKeyNames = symbolsKey.GetSubKeyNames();
            for (int index = 0; index < subKeyNames.Length; index++)
            {
                Instrument instrument = new Instrument();
                instrument.LoadFromRegistry(keyPath + "\\SYMBOLS\\" + subKeyNames[index]);
                // An instrument loaded with UnicId 0 is given its position in the subkey list, so
                // that loaded instruments get a nonzero id, apart from the first one.
                if (instrument.UnicId == 0)
                {
                    instrument.UnicId = index;
                }
                // Adds to the list the new quote connection returns, after any instruments
                // CreateConnections already copied into it.
                GetQuoteInstruments().Add(instrument);
            }
        }

        /// <summary>
        /// Derives a 32-byte key from passPhrase and the fixed salt with Rfc2898DeriveBytes at the
        /// library's default iteration count. It encrypts the UTF-8 text in CBC mode with zero
        /// padding and returns Base64 so the result can be stored as a registry string.
        /// </summary>
        public static string EncryptValue(string plainText, string passPhrase)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(plainText);
            byte[] bytes2 = Encoding.ASCII.GetBytes(encryptionSalt);
            byte[] bytes3 = new Rfc2898DeriveBytes(passPhrase, bytes2).GetBytes(32);
            // RijndaelManaged keeps its default 128-bit block, so with a 32-byte key this is
            // AES-256. The doubled 8-character IV string gives exactly the 16 bytes that block
            // size needs.
            RijndaelManaged rijndaelManaged = new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.Zeros
            };
            ICryptoTransform transform = rijndaelManaged.CreateEncryptor(bytes3, Encoding.ASCII.GetBytes(encryptionIv + encryptionIv));
            MemoryStream memoryStream = new MemoryStream();
            byte[] inArray;
            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
            {
                cryptoStream.Write(bytes, 0, bytes.Length);
                // FlushFinalBlock pads the last block with zeros up to a multiple of 16 bytes. For
                // example, a 20-byte value becomes 32 bytes of ciphertext, which is 44 Base64
                // characters. ToArray is taken before the streams are closed so the padded final
                // block is included.
                cryptoStream.FlushFinalBlock();
                inArray = memoryStream.ToArray();
                cryptoStream.Close();
            }
            memoryStream.Close();
            string text = Convert.ToBase64String(inArray);
            return text;
        }

        /// <summary>
        /// Reverses EncryptValue with the same salt, key derivation and IV. It must be given the
        /// same passPhrase, because nothing here checks that the key is right.
        /// </summary>
        public static string DecryptValue(string cipherText, string passPhrase)
        {
            byte[] array = Convert.FromBase64String(cipherText);
            byte[] bytes = Encoding.ASCII.GetBytes(encryptionSalt);
            byte[] bytes2 = new Rfc2898DeriveBytes(passPhrase, bytes).GetBytes(32);
            // The padding mode is None because the zero padding added by EncryptValue cannot be
            // told apart from data by the decryptor. The pad bytes come back as part of the output
            // and are trimmed below. The ciphertext length is always a multiple of 16 bytes, so no
            // padding step is needed. It also means a wrong key does not throw a padding error; it
            // just yields different bytes.
            RijndaelManaged rijndaelManaged = new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.None
            };
            ICryptoTransform transform = rijndaelManaged.CreateDecryptor(bytes2, Encoding.ASCII.GetBytes(encryptionIv + encryptionIv));
            MemoryStream stream = new MemoryStream(array);
            CryptoStream cryptoStream = new CryptoStream(stream, transform, CryptoStreamMode.Read);
            // With no padding, the plaintext is as long as the ciphertext, so a buffer of the
            // ciphertext's length is large enough.
            byte[] array2 = new byte[array.Length];
            int count = cryptoStream.Read(array2, 0, array2.Length);
            stream.Close();
            cryptoStream.Close();
            // Trailing NUL characters are removed to strip the zero padding. For example, the 32
            // decrypted bytes of a 20-byte value lose their last 12. A value that really ended in
            // NUL characters would lose them as well.
            string result = Encoding.UTF8.GetString(array2, 0, count).TrimEnd("\0".ToCharArray());
            return result;
        }

        /// <summary>
        /// Returns the cached series for the symbol, timeframe and period, creating it if needed,
        /// and fetches candles when it is new, empty, reloaded or stale. Timeframe must be one of
        /// Minute, Hour, Day, Week or Month. Any other text leaves the start time at now. The
        /// period is the candle width multiplier, so period 5 with Minute means 5-minute candles.
        /// </summary>
        public CandleSeries GetCandleSeries(string symbol, string timeframe, int period, bool reload)
        {
            CandleSeriesKey key = new CandleSeriesKey();
            key.Symbol = symbol;
            key.Count = period;
            key.Timeframe = timeframe;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            long nowMs = now.ToUnixTimeMilliseconds();
            DateTime dateTime = DateTime.UtcNow;
            // For an empty series the request starts far enough back for 500 candles. For example,
            // Minute with period 5 gives 2500 minutes back, and Hour with period 4 gives 2000
            // hours. Week multiplies days by 7, and Month uses calendar months through AddMonths.
            int candleCount = 500;
            if (key.Timeframe == "Minute")
            {
                dateTime = DateTime.UtcNow;
                dateTime = dateTime.AddMinutes(-key.Count * candleCount);
            }
            if (key.Timeframe == "Hour")
            {
                dateTime = DateTime.UtcNow;
                dateTime = dateTime.AddHours(-key.Count * candleCount);
            }
            if (key.Timeframe == "Day")
            {
                dateTime = DateTime.UtcNow;
                dateTime = dateTime.AddDays(-key.Count * candleCount);
            }
            if (key.Timeframe == "Week")
            {
                dateTime = DateTime.UtcNow;
                dateTime = dateTime.AddDays(-key.Count * candleCount * 7);
            }
            if (key.Timeframe == "Month")
            {
                dateTime = DateTime.UtcNow;
                dateTime = dateTime.AddMonths(-key.Count * candleCount);
            }
            // key.IsMatch picks the first cached series for this key. A new series is added to
            // CandleSeriesList before the fetch, so FetchCandles finds and fills this same object.
            CandleSeries series = CandleSeriesList.FirstOrDefault(key.IsMatch);
            bool needsFetch = false;
            if (series == null)
            {
                series = new CandleSeries();
                series.Symbol = key.Symbol;
                series.Timeframe = key.Timeframe;
                series.Period = key.Count;
                CandleSeriesList.Add(series);
                needsFetch = true;
            }
            // The account is stamped only when the series is empty on arrival. A series that is
            // emptied by reload just below keeps the account it already had.
            if (series.Candles.Count == 0)
            {
                series.Account = GetAccountName();
            }
            // Reload clears the cached candles, so the fetch below starts again from the lookback
            // window and not from the newest candle.
            if (reload)
            {
                series.Candles.Clear();
            }
            if (series.Candles.Count == 0)
            {
                needsFetch = true;
            }
            else
            {
                // Candles[0] is the newest candle, because FetchCandles inserts at the front. Only
                // candles after it are requested.
                dateTime = series.Candles[0].time;
                // Staleness is measured from the newest candle. For example, with Day and period
                // 1, a newest candle 30 hours old gives 1.25 days, which is at least 1, so a fetch
                // runs. Week compares against 7 days per period and Month against 30 days per
                // period.
                double minutes = (DateTime.UtcNow - dateTime).TotalMinutes;
                double hours = (DateTime.UtcNow - dateTime).TotalHours;
                double days = (DateTime.UtcNow - dateTime).TotalDays;
                if (key.Timeframe == "Minute" && minutes >= key.Count)
                {
                    needsFetch = true;
                }
                if (key.Timeframe == "Hour" && hours >= key.Count)
                {
                    needsFetch = true;
                }
                if (key.Timeframe == "Day" && days >= key.Count)
                {
                    needsFetch = true;
                }
                if (key.Timeframe == "Week" && days >= 7 * key.Count)
                {
                    needsFetch = true;
                }
                if (key.Timeframe == "Month" && days >= 30 * key.Count)
                {
                    needsFetch = true;
                }
            }
            // The start is the lookback window for an empty series, or the newest candle's time
            // otherwise. FetchCandles also drops rows at or before that candle, so nothing is
            // added twice.
            long startMs = new DateTimeOffset(dateTime).ToUnixTimeMilliseconds();
            if (needsFetch)
            {
                // A fetch limit of 1000 rows is asked for. The result of FetchCandles is ignored,
                // so on failure the series is returned with whatever it already had.
                FetchCandles(key.Symbol, key.Timeframe, key.Count, startMs, nowMs, 1000);
            }
            return series;
        }

        /// <summary>
        /// Downloads candles from the exchange's public REST API and adds those newer than the
        /// series' newest candle at the front, so Candles stays ordered newest first. It returns false
        /// on a non-200 status or a missing data node, and true otherwise. An exchange with no
        /// branch here returns true without making a request.
        /// </summary>
        public bool FetchCandles(string symbol, string timeframe, int period, long startTime, long endTime, int limit)
        {
            // The series is looked up with the original timeframe name before any branch rewrites
            // request.Timeframe into the exchange's own code. Rewriting first would make IsMatch
            // miss the series and create a second one.
            CandleRequest request = new CandleRequest();
            request.Symbol = symbol;
            request.Interval = period;
            request.Timeframe = timeframe;
            CandleSeries series = CandleSeriesList.FirstOrDefault(request.IsMatch);
            if (series == null)
            {
                series = new CandleSeries();
                series.Symbol = request.Symbol;
                series.Timeframe = request.Timeframe;
                series.Period = request.Interval;
                CandleSeriesList.Add(series);
            }
            // When the series is empty, lastTime is DateTime.MinValue and every row returned is
            // kept. Otherwise only rows strictly newer than Candles[0] are added.
            DateTime lastTime = DateTime.MinValue;
            if (series.Candles.Count > 0)
            {
                lastTime = series.Candles[0].time;
            }
            // Both Binance variants use the same query and the same array-of-arrays response and
            // differ only in base address and path.
            if (Exchange == SupportedExhanges.Binance || Exchange == SupportedExhanges.BinanceUSDTFutures)
            {
                if (request.Timeframe == "Minute")
                {
                    request.Timeframe = "m";
                }
                else
                {
                    // Hour, Day and Week become h, d and w. Month stays an uppercase M so it is
                    // not confused with the lowercase m for minutes. For example, Interval 4 with
                    // Hour gives interval=4h.
                    request.Timeframe = request.Timeframe == "Month" ? "M" : request.Timeframe.Substring(0, 1).ToLower();
                }
                string query = $"symbol={request.Symbol}&interval={request.Interval}{request.Timeframe}&startTime={startTime}&endTime={endTime}&limit={limit}";
                // Each branch takes its base address from Config.Address under a per-exchange key,
                // with the address given as the second argument as the default.
                string url = Config.Address("Binance.Candles", "https://api.binance.com") + "/api/v1/klines?" + query;
                if (Exchange == SupportedExhanges.BinanceUSDTFutures)
                {
                    url = Config.Address("BinanceUSDTFutures.Candles", "https://fapi.binance.com") + "/fapi/v1/klines?" + query;
                }
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                // A body of just two quote characters is treated as an empty response and counts
                // as a failure, the same as a non-200 status.
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonArray rows = (JsonArray)JsonConvert.Import(response);
                    // Column 0 is the open time in milliseconds, and columns 1 to 5 are open,
                    // high, low, close and volume as decimal strings, parsed with the invariant
                    // culture. Rows are walked forward, so the last row processed ends up at
                    // Candles[0].
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonArray row = (JsonArray)rows[i];
                        OHLCCandle candle = new OHLCCandle();
                        long milliSec = long.Parse(row[0].ToString());
                        DateTime openTime = Utilities3.FromUnixMilliseconds(milliSec);
                        if (!(openTime <= lastTime))
                        {
                            candle.time = openTime;
                            candle.open = double.Parse(row[1].ToString(), CultureInfo.InvariantCulture);
                            candle.high = double.Parse(row[2].ToString(), CultureInfo.InvariantCulture);
                            candle.low = double.Parse(row[3].ToString(), CultureInfo.InvariantCulture);
                            candle.close = double.Parse(row[4].ToString(), CultureInfo.InvariantCulture);
                            candle.volume = double.Parse(row[5].ToString(), CultureInfo.InvariantCulture);
                            series.Candles.Insert(0, candle);
                            // The count kept by Candles is raised by hand on every insert, so the two
                            // must stay in step.
                            series.Candles.SetCount(series.Candles.GetCount() + 1);
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.Bitbank)
            {
                // The path segment is the interval followed by a unit, for example 15min/. Minute
                // and hour candles are requested per day, using an 8-digit yyyyMMdd date taken
                // from startTime, while day, week and month candles are requested per 4-digit
                // year.
                string candleType = "ohlcv/";
                string dateFormat = "yyyyMMdd";
                if (request.Timeframe == "Minute")
                {
                    candleType = request.Interval + "min/";
                }
                if (request.Timeframe == "Hour")
                {
                    candleType = request.Interval + "hour/";
                }
                if (request.Timeframe == "Day")
                {
                    candleType = request.Interval + "day/";
                    dateFormat = "yyyy";
                }
                if (request.Timeframe == "Week")
                {
                    candleType = request.Interval + "week/";
                    dateFormat = "yyyy";
                }
                if (request.Timeframe == "Month")
                {
                    candleType = request.Interval + "month/";
                    dateFormat = "yyyy";
                }
                string url = Config.Address("Bitbank.Candles", "https://api.bitbank.cc") + "/v1/candlestick/" + request.Symbol + "/" + candleType + DateTimeOffset.FromUnixTimeMilliseconds(startTime).ToString(dateFormat);
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonObject root = (JsonObject)JsonConvert.Import(response);
                    JsonObject data = (JsonObject)root["data"];
                    // A response without a data object is reported as a failure.
                    if (data == null)
                    {
                        return false;
                    }
                    // Only the first element of the candlestick array is read. In each ohlcv row,
                    // columns 0 to 4 are open, high, low, close and volume, and column 5 is the
                    // time in milliseconds.
                    JsonArray candlesticks = (JsonArray)data["candlestick"];
                    JsonObject candlestick = (JsonObject)candlesticks[0];
                    JsonArray rows = (JsonArray)candlestick["ohlcv"];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonArray row = (JsonArray)rows[i];
                        OHLCCandle candle = new OHLCCandle();
                        DateTime openTime = Utilities3.FromUnixMilliseconds(long.Parse(row[5].ToString()));
                        if (!(openTime <= lastTime))
                        {
                            candle.time = openTime;
                            candle.open = double.Parse(row[0].ToString(), CultureInfo.InvariantCulture);
                            candle.high = double.Parse(row[1].ToString(), CultureInfo.InvariantCulture);
                            candle.low = double.Parse(row[2].ToString(), CultureInfo.InvariantCulture);
                            candle.close = double.Parse(row[3].ToString(), CultureInfo.InvariantCulture);
                            candle.volume = double.Parse(row[4].ToString(), CultureInfo.InvariantCulture);
                            series.Candles.Insert(0, candle);
                            series.Candles.SetCount(series.Candles.GetCount() + 1);
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.Bitfinex)
            {
                if (request.Timeframe == "Minute")
                {
                    request.Timeframe = "m";
                }
                else
                {
                    // Hour becomes h. Day, Week and Month keep their first letter in upper case
                    // (D, W, M), and Minute becomes m. The timeframe token is the interval
                    // followed by that letter, for example 1D.
                    request.Timeframe = request.Timeframe == "Hour" ? "h" : request.Timeframe.Substring(0, 1);
                }
                string candleKey = $"timeframe={request.Interval}{request.Timeframe}&symbol={request.Symbol}";
                string range = $"&start={startTime}&end={endTime}&limit={limit}";
                string url = Config.Address("Bitfinex.Candles", "https://api-pub.bitfinex.com") + "/v2/candles/trade:" + candleKey + range;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonArray rows = (JsonArray)JsonConvert.Import(response);
                    // Rows are walked from last to first, so row 0 is inserted last and becomes
                    // Candles[0].
                    for (int i = rows.Length - 1; i >= 0; i--)
                    {
                        JsonArray row = (JsonArray)rows[i];
                        OHLCCandle candle = new OHLCCandle();
                        DateTime openTime = Utilities3.FromUnixMilliseconds(long.Parse(row[0].ToString()));
                        if (!(openTime <= lastTime))
                        {
                            candle.time = openTime;
                            candle.open = double.Parse(row[1].ToString(), CultureInfo.InvariantCulture);
                            // This response orders the columns open, close, high, low, so close is
                            // read from column 2 and high and low from columns 3 and 4.
                            candle.high = double.Parse(row[3].ToString(), CultureInfo.InvariantCulture);
                            candle.low = double.Parse(row[4].ToString(), CultureInfo.InvariantCulture);
                            candle.close = double.Parse(row[2].ToString(), CultureInfo.InvariantCulture);
                            candle.volume = double.Parse(row[5].ToString(), CultureInfo.InvariantCulture);
                            series.Candles.Insert(0, candle);
                            series.Candles.SetCount(series.Candles.GetCount() + 1);
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.Bitmex)
            {
                if (request.Timeframe == "Minute")
                {
                    request.Timeframe = "1m";
                }
                else
                {
                    request.Timeframe = request.Timeframe.ToLower();
                }
                // Only a count is sent, with no start or end time, so which rows come back is left
                // to the server. Rows older than the newest cached candle are filtered out below.
                string query = $"binSize={request.Interval}{request.Timeframe}&symbol={request.Symbol}&count={limit}";
                string url = Config.Address("Bitmex.Candles", "https://www.bitmex.com") + "/api/v1/trade/bucketed?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                CultureInfo invariantCulture = CultureInfo.InvariantCulture;
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonArray rows = (JsonArray)JsonConvert.Import(response);
                    // Rows are walked from last to first, so row 0 ends up at Candles[0]. Each row
                    // is an object whose field names come from StringTable.ye lookups.
                    for (int i = rows.Length - 1; i >= 0; i--)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        // Rows without the open-price field are skipped.
                        if (!(row[StringTable.ye(-473056501)] == null))
                        {
                            OHLCCandle candle = new OHLCCandle();
                            DateTime openTime = DateTime.UtcNow;
                            // The timestamp text has its trailing Z removed and must match
                            // yyyy-MM-ddTHH:mm:ss.fff exactly. A row that fails to parse is
                            // skipped, not reported as an error.
                            if (!DateTime.TryParseExact(row[StringTable.ye(-473053018)].ToString().Replace("Z", string.Empty), "yyyy-MM-ddTHH:mm:ss.fff", invariantCulture, DateTimeStyles.None, out openTime))
                            {
                                continue;
                            }
                            if (openTime <= lastTime)
                            {
                                continue;
                            }
                            candle.time = openTime;
                            candle.open = double.Parse(row[StringTable.ye(-473056501)].ToString(), CultureInfo.InvariantCulture);
                            candle.high = double.Parse(row[StringTable.ye(-473071160)].ToString(), CultureInfo.InvariantCulture);
                            candle.low = double.Parse(row[StringTable.ye(-473071169)].ToString(), CultureInfo.InvariantCulture);
                            candle.close = double.Parse(row[StringTable.ye(-473060583)].ToString(), CultureInfo.InvariantCulture);
                            candle.volume = double.Parse(row[StringTable.ye(-473054746)].ToString(), CultureInfo.InvariantCulture);
                            series.Candles.Insert(0, candle);
                            series.Candles.SetCount(series.Candles.GetCount() + 1);
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.Bitstamp)
            {
                // The step is the candle width in seconds. For example, 15 minutes gives 900 and 4
                // hours gives 14400. Week and Month are not mapped and leave the step at 0.
                int step = 0;
                if (request.Timeframe == "Minute")
                {
                    step = 60 * request.Interval;
                }
                if (request.Timeframe == "Hour")
                {
                    step = 3600 * request.Interval;
                }
                if (request.Timeframe == "Day")
                {
                    step = 86400 * request.Interval;
                }
                // Start and end are converted from milliseconds to whole seconds by integer
                // division.
                string query = $"pair={request.Symbol}&step={step}&limit={limit}&start={startTime / 1000}&end={endTime / 1000}";
                string url = Config.Address("Bitstamp.Candles", "https://www.bitstamp.net") + "/api/v3/ohlc/" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonObject root = (JsonObject)JsonConvert.Import(response);
                    JsonObject data = (JsonObject)root[StringTable.ye(-473046322)];
                    // A response without a data object counts as a failure. The rows are the array
                    // under a second named field inside it.
                    if (data == null)
                    {
                        return false;
                    }
                    JsonArray rows = (JsonArray)data[StringTable.ye(-473072039)];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        if (!(row[StringTable.ye(-473056501)] == null))
                        {
                            OHLCCandle candle = new OHLCCandle();
                            // The open time is in Unix seconds here, not milliseconds.
                            DateTime openTime = Utilities3.FromUnixSeconds(long.Parse(row[StringTable.ye(-473053018)].ToString()));
                            if (!(openTime <= lastTime))
                            {
                                candle.time = openTime;
                                candle.open = double.Parse(row[StringTable.ye(-473056501)].ToString(), CultureInfo.InvariantCulture);
                                candle.high = double.Parse(row[StringTable.ye(-473071160)].ToString(), CultureInfo.InvariantCulture);
                                candle.low = double.Parse(row[StringTable.ye(-473071169)].ToString(), CultureInfo.InvariantCulture);
                                candle.close = double.Parse(row[StringTable.ye(-473060583)].ToString(), CultureInfo.InvariantCulture);
                                candle.volume = double.Parse(row[StringTable.ye(-473054746)].ToString(), CultureInfo.InvariantCulture);
                                series.Candles.Insert(0, candle);
                                series.Candles.SetCount(series.Candles.GetCount() + 1);
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.Bittrex)
            {
                // Minute becomes Min, while Hour and Day are assigned their own names. The
                // interval goes separately as periodValue, and no time range or limit is sent.
                if (request.Timeframe == "Minute")
                {
                    request.Timeframe = "Min";
                }
                if (request.Timeframe == "Hour")
                {
                    request.Timeframe = "Hour";
                }
                if (request.Timeframe == "Day")
                {
                    request.Timeframe = "Day";
                }
                string query = $"&marketName={request.Symbol}&tickInterval={request.Timeframe}&periodValue={request.Interval}";
                string url = Config.Address("Bittrex.Candles", "https://bittrex.com") + "/Api/v2.0/pub/market/GetTicks" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                CultureInfo invariantCulture = CultureInfo.InvariantCulture;
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonArray rows = (JsonArray)JsonConvert.Import(response);
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        if (!(row[StringTable.ye(-473056501)] == null))
                        {
                            OHLCCandle candle = new OHLCCandle();
                            DateTime openTime = DateTime.UtcNow;
                            // The timestamp is read from a different field than the open-time
                            // field the other object-row branches use, and it must match the same
                            // fixed format as the Bitmex branch.
                            if (!DateTime.TryParseExact(row[StringTable.ye(-473071905)].ToString().Replace("Z", string.Empty), "yyyy-MM-ddTHH:mm:ss.fff", invariantCulture, DateTimeStyles.None, out openTime))
                            {
                                continue;
                            }
                            if (openTime <= lastTime)
                            {
                                continue;
                            }
                            candle.time = openTime;
                            candle.open = double.Parse(row[StringTable.ye(-473056501)].ToString(), CultureInfo.InvariantCulture);
                            candle.high = double.Parse(row[StringTable.ye(-473071160)].ToString(), CultureInfo.InvariantCulture);
                            candle.low = double.Parse(row[StringTable.ye(-473071169)].ToString(), CultureInfo.InvariantCulture);
                            candle.close = double.Parse(row[StringTable.ye(-473060583)].ToString(), CultureInfo.InvariantCulture);
                            candle.volume = double.Parse(row[StringTable.ye(-473054746)].ToString(), CultureInfo.InvariantCulture);
                            series.Candles.Insert(0, candle);
                            series.Candles.SetCount(series.Candles.GetCount() + 1);
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.Bybit)
            {
                // Each supported Minute or Hour pair is mapped to a candle width in minutes. For
                // example, Hour with interval 4 becomes 240. No other pair produces a number, and
                // int.Parse below then throws FormatException.
                if (request.Timeframe == "Minute" && request.Interval == 1)
                {
                    request.Timeframe = "1";
                }
                if (request.Timeframe == "Minute" && request.Interval == 3)
                {
                    request.Timeframe = "3";
                }
                if (request.Timeframe == "Minute" && request.Interval == 5)
                {
                    request.Timeframe = "5";
                }
                if (request.Timeframe == "Minute" && request.Interval == 15)
                {
                    request.Timeframe = "15";
                }
                if (request.Timeframe == "Minute" && request.Interval == 30)
                {
                    request.Timeframe = "30";
                }
                if (request.Timeframe == "Hour" && request.Interval == 1)
                {
                    request.Timeframe = "60";
                }
                if (request.Timeframe == "Hour" && request.Interval == 2)
                {
                    request.Timeframe = "120";
                }
                if (request.Timeframe == "Hour" && request.Interval == 4)
                {
                    request.Timeframe = "240";
                }
                if (request.Timeframe == "Hour" && request.Interval == 6)
                {
                    request.Timeframe = "360";
                }
                if (request.Timeframe == "Hour" && request.Interval == 12)
                {
                    request.Timeframe = "720";
                }
                // The start passed in is replaced by a window of 200 candles ending at endTime.
                // For example, 60 minutes gives 60 × 200 × 60 × 1000 = 720,000,000 ms, which is
                // 200 hours. The 200L literal makes the product a long.
                startTime = endTime - int.Parse(request.Timeframe) * 200L * 60 * 1000;
                string query = $"symbol={request.Symbol}&interval={request.Timeframe}&from={startTime / 1000}";
                string url = Config.Address("Bybit.Candles", "https://api.bybit.com") + "/public/linear/kline?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonObject root = (JsonObject)JsonConvert.Import(response);
                    // The rows are the array under result. Only from is sent, in seconds, and no
                    // end time.
                    JsonArray rows = (JsonArray)root["result"];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        if (!(row[StringTable.ye(-473056501)] == null))
                        {
                            OHLCCandle candle = new OHLCCandle();
                            DateTime openTime = Utilities3.FromUnixSeconds(long.Parse(row[StringTable.ye(-473071848)].ToString()));
                            if (!(openTime <= lastTime))
                            {
                                candle.time = openTime;
                                candle.open = double.Parse(row[StringTable.ye(-473056501)].ToString(), CultureInfo.InvariantCulture);
                                candle.high = double.Parse(row[StringTable.ye(-473071160)].ToString(), CultureInfo.InvariantCulture);
                                candle.low = double.Parse(row[StringTable.ye(-473071169)].ToString(), CultureInfo.InvariantCulture);
                                candle.close = double.Parse(row[StringTable.ye(-473060583)].ToString(), CultureInfo.InvariantCulture);
                                candle.volume = double.Parse(row[StringTable.ye(-473054746)].ToString(), CultureInfo.InvariantCulture);
                                series.Candles.Insert(0, candle);
                                series.Candles.SetCount(series.Candles.GetCount() + 1);
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
            // Uses the same interval mapping, 200-candle window and base address key as the Bybit
            // branch. It differs only in the field the open time is read from.
            if (Exchange == SupportedExhanges.BybitUSDTPerpetual)
            {
                if (request.Timeframe == "Minute" && request.Interval == 1)
                {
                    request.Timeframe = "1";
                }
                if (request.Timeframe == "Minute" && request.Interval == 3)
                {
                    request.Timeframe = "3";
                }
                if (request.Timeframe == "Minute" && request.Interval == 5)
                {
                    request.Timeframe = "5";
                }
                if (request.Timeframe == "Minute" && request.Interval == 15)
                {
                    request.Timeframe = "15";
                }
                if (request.Timeframe == "Minute" && request.Interval == 30)
                {
                    request.Timeframe = "30";
                }
                if (request.Timeframe == "Hour" && request.Interval == 1)
                {
                    request.Timeframe = "60";
                }
                if (request.Timeframe == "Hour" && request.Interval == 2)
                {
                    request.Timeframe = "120";
                }
                if (request.Timeframe == "Hour" && request.Interval == 4)
                {
                    request.Timeframe = "240";
                }
                if (request.Timeframe == "Hour" && request.Interval == 6)
                {
                    request.Timeframe = "360";
                }
                if (request.Timeframe == "Hour" && request.Interval == 12)
                {
                    request.Timeframe = "720";
                }
                // The window is the same as in the Bybit branch: endTime minus 200 candles of the
                // mapped width, with the multiplication done in long arithmetic.
                startTime = endTime - int.Parse(request.Timeframe) * 200L * 60 * 1000;
                string query = $"symbol={request.Symbol}&interval={request.Timeframe}&from={startTime / 1000}";
                string url = Config.Address("Bybit.Candles", "https://api.bybit.com") + "/public/linear/kline?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonObject root = (JsonObject)JsonConvert.Import(response);
                    JsonArray rows = (JsonArray)root["result"];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        if (!(row[StringTable.ye(-473056501)] == null))
                        {
                            OHLCCandle candle = new OHLCCandle();
                            // The open time is read from a different field than in the Bybit
                            // branch, but it is still in Unix seconds.
                            DateTime openTime = Utilities3.FromUnixSeconds(long.Parse(row[StringTable.ye(-473071656)].ToString()));
                            if (!(openTime <= lastTime))
                            {
                                candle.time = openTime;
                                candle.open = double.Parse(row[StringTable.ye(-473056501)].ToString(), CultureInfo.InvariantCulture);
                                candle.high = double.Parse(row[StringTable.ye(-473071160)].ToString(), CultureInfo.InvariantCulture);
                                candle.low = double.Parse(row[StringTable.ye(-473071169)].ToString(), CultureInfo.InvariantCulture);
                                candle.close = double.Parse(row[StringTable.ye(-473060583)].ToString(), CultureInfo.InvariantCulture);
                                candle.volume = double.Parse(row[StringTable.ye(-473054746)].ToString(), CultureInfo.InvariantCulture);
                                series.Candles.Insert(0, candle);
                                series.Candles.SetCount(series.Candles.GetCount() + 1);
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.Coinmetro)
            {
                // The granularity is the candle width in milliseconds. For example, 1 minute is
                // 60000 and 4 hours is 14,400,000. Start and end are sent in milliseconds
                // unchanged.
                if (request.Timeframe == "Minute" && request.Interval == 1)
                {
                    request.Timeframe = "60000";
                }
                if (request.Timeframe == "Minute" && request.Interval == 5)
                {
                    request.Timeframe = "300000";
                }
                if (request.Timeframe == "Hour" && request.Interval == 1)
                {
                    request.Timeframe = "3600000";
                }
                if (request.Timeframe == "Hour" && request.Interval == 4)
                {
                    request.Timeframe = "14400000";
                }
                if (request.Timeframe == "Day")
                {
                    request.Timeframe = "1";
                }
                string url = Config.Address("Coinmetro.Candles", "https://api.coinmetro.com") + $"/candlesticks/{request.Symbol}?granularity={request.Timeframe}&end={endTime}&start={startTime}";
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonObject root = (JsonObject)JsonConvert.Import(response);
                    JsonArray rows = (JsonArray)root[StringTable.ye(-473072587)];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        // This exchange's rows use their own set of field names, looked up through
                        // separate StringTable.ye entries from the other branches. The time is in
                        // milliseconds.
                        if (!(row[StringTable.ye(-473072607)] == null))
                        {
                            OHLCCandle candle = new OHLCCandle();
                            DateTime openTime = Utilities3.FromUnixMilliseconds(long.Parse(row[StringTable.ye(-473053018)].ToString()));
                            if (!(openTime <= lastTime))
                            {
                                candle.time = openTime;
                                candle.open = double.Parse(row[StringTable.ye(-473072607)].ToString(), CultureInfo.InvariantCulture);
                                candle.high = double.Parse(row[StringTable.ye(-473072599)].ToString(), CultureInfo.InvariantCulture);
                                candle.low = double.Parse(row[StringTable.ye(-473072623)].ToString(), CultureInfo.InvariantCulture);
                                candle.close = double.Parse(row[StringTable.ye(-473053185)].ToString(), CultureInfo.InvariantCulture);
                                candle.volume = double.Parse(row[StringTable.ye(-473072615)].ToString(), CultureInfo.InvariantCulture);
                                series.Candles.Insert(0, candle);
                                series.Candles.SetCount(series.Candles.GetCount() + 1);
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.CryptoDotCom)
            {
                // Minute becomes 1m and other names are lowercased before the query is built.
                if (request.Timeframe == "Minute")
                {
                    request.Timeframe = "1m";
                }
                else
                {
                    request.Timeframe = request.Timeframe.ToLower();
                }
                string query = $"instrument_name={request.Symbol}&timeframe={request.Interval}&count={request.Timeframe}";
                string url = Config.Address("CryptoDotCom.Candles", "https://api.crypto.com") + "/v2/public/get-candlestick?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonObject root = (JsonObject)JsonConvert.Import(response);
                    // The rows sit two levels deep: an array inside a result object inside the
                    // root.
                    JsonObject result = (JsonObject)root[StringTable.ye(-473049105)];
                    JsonArray rows = (JsonArray)result[StringTable.ye(-473046322)];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        if (!(row[StringTable.ye(-473072607)] == null))
                        {
                            OHLCCandle candle = new OHLCCandle();
                            DateTime openTime = Utilities3.FromUnixMilliseconds(long.Parse(row[StringTable.ye(-473048526)].ToString()));
                            if (!(openTime <= lastTime))
                            {
                                candle.time = openTime;
                                candle.open = double.Parse(row[StringTable.ye(-473072607)].ToString(), CultureInfo.InvariantCulture);
                                candle.high = double.Parse(row[StringTable.ye(-473072599)].ToString(), CultureInfo.InvariantCulture);
                                candle.low = double.Parse(row[StringTable.ye(-473072623)].ToString(), CultureInfo.InvariantCulture);
                                candle.close = double.Parse(row[StringTable.ye(-473053185)].ToString(), CultureInfo.InvariantCulture);
                                candle.volume = double.Parse(row[StringTable.ye(-473072615)].ToString(), CultureInfo.InvariantCulture);
                                series.Candles.Insert(0, candle);
                                series.Candles.SetCount(series.Candles.GetCount() + 1);
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.Ftx)
            {
                // The resolution is the candle width in seconds. For example, 15 minutes gives 900
                // and 1 day gives 86400. Only these pairs become numeric, and int.Parse below
                // throws FormatException for any other.
                if (request.Timeframe == "Minute" && request.Interval == 1)
                {
                    request.Timeframe = "60";
                }
                if (request.Timeframe == "Minute" && request.Interval == 3)
                {
                    request.Timeframe = "180";
                }
                if (request.Timeframe == "Minute" && request.Interval == 5)
                {
                    request.Timeframe = "300";
                }
                if (request.Timeframe == "Minute" && request.Interval == 15)
                {
                    request.Timeframe = "900";
                }
                if (request.Timeframe == "Minute" && request.Interval == 30)
                {
                    request.Timeframe = "1800";
                }
                if (request.Timeframe == "Hour" && request.Interval == 1)
                {
                    request.Timeframe = "3600";
                }
                if (request.Timeframe == "Hour" && request.Interval == 2)
                {
                    request.Timeframe = "7200";
                }
                if (request.Timeframe == "Hour" && request.Interval == 4)
                {
                    request.Timeframe = "14400";
                }
                if (request.Timeframe == "Day")
                {
                    request.Timeframe = "86400";
                }
                if (request.Timeframe == "Month")
                {
                    request.Timeframe = "604800";
                }
                // The window is limit candles back from endTime. For example, resolution 60 with
                // the limit of 1000 that GetCandleSeries passes gives 60 × 1000 × 1000 =
                // 60,000,000 ms, which is 1000 minutes. The 1000L literal keeps the arithmetic in
                // long.
                startTime = endTime - int.Parse(request.Timeframe) * 1000L * limit;
                string query = $"resolution={request.Timeframe}&start_time={startTime / 1000}";
                string url = Config.Address("Ftx.Candles", "https://ftx.com") + $"/api/markets/{request.Symbol}/candles?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonObject root = (JsonObject)JsonConvert.Import(response);
                    JsonArray rows = (JsonArray)root[StringTable.ye(-473049105)];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        if (!(row[StringTable.ye(-473056501)] == null))
                        {
                            OHLCCandle candle = new OHLCCandle();
                            // The time field is parsed as a double and truncated to whole
                            // milliseconds.
                            DateTime openTime = Utilities3.FromUnixMilliseconds((long)double.Parse(row[StringTable.ye(-473054741)].ToString()));
                            if (!(openTime <= lastTime))
                            {
                                candle.time = openTime;
                                candle.open = double.Parse(row[StringTable.ye(-473056501)].ToString(), CultureInfo.InvariantCulture);
                                candle.high = double.Parse(row[StringTable.ye(-473071160)].ToString(), CultureInfo.InvariantCulture);
                                candle.low = double.Parse(row[StringTable.ye(-473071169)].ToString(), CultureInfo.InvariantCulture);
                                candle.close = double.Parse(row[StringTable.ye(-473060583)].ToString(), CultureInfo.InvariantCulture);
                                candle.volume = double.Parse(row[StringTable.ye(-473054746)].ToString(), CultureInfo.InvariantCulture);
                                series.Candles.Insert(0, candle);
                                series.Candles.SetCount(series.Candles.GetCount() + 1);
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.HitBTC)
            {
                // Minute becomes M and other names are lowercased. The period token is the letter
                // followed by the interval, for example M15.
                if (request.Timeframe == "Minute")
                {
                    request.Timeframe = "M";
                }
                else
                {
                    request.Timeframe = request.Timeframe.ToLower();
                }
                // The query asks for newest-first sorting. The loop below walks the rows from last
                // to first, so the newest row is inserted last and lands at Candles[0].
                string query = $"symbols={request.Symbol}&period={request.Timeframe}{request.Interval}&sort=DESC&limit={limit}";
                string url = Config.Address("HitBTC.Candles", "https://api.hitbtc.com") + "/api/3/public/candles?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                CultureInfo invariantCulture = CultureInfo.InvariantCulture;
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonArray rows = (JsonArray)JsonConvert.Import(response);
                    for (int i = rows.Length - 1; i >= 0; i--)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        if (!(row[StringTable.ye(-473056501)] == null))
                        {
                            OHLCCandle candle = new OHLCCandle();
                            DateTime openTime = DateTime.UtcNow;
                            bool skip = !DateTime.TryParseExact(row[StringTable.ye(-473053018)].ToString().Replace("Z", string.Empty), "yyyy-MM-ddTHH:mm:ss.fff", invariantCulture, DateTimeStyles.None, out openTime);
                            if (skip)
                            {
                                continue;
                            }
                            skip = openTime <= lastTime;
                            if (skip)
                            {
                                continue;
                            }
                            candle.time = openTime;
                            candle.open = double.Parse(row[StringTable.ye(-473056501)].ToString(), CultureInfo.InvariantCulture);
                            // High and low are read from different field names than in the other
                            // object-row branches.
                            candle.high = double.Parse(row[StringTable.ye(-473072227)].ToString(), CultureInfo.InvariantCulture);
                            candle.low = double.Parse(row[StringTable.ye(-473071524)].ToString(), CultureInfo.InvariantCulture);
                            candle.close = double.Parse(row[StringTable.ye(-473060583)].ToString(), CultureInfo.InvariantCulture);
                            candle.volume = double.Parse(row[StringTable.ye(-473054746)].ToString(), CultureInfo.InvariantCulture);
                            series.Candles.Insert(0, candle);
                            series.Candles.SetCount(series.Candles.GetCount() + 1);
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.Huobi)
            {
                if (request.Timeframe == "Minute")
                {
                    request.Timeframe = "1min";
                }
                if (request.Timeframe == "Hour")
                {
                    request.Timeframe = "60min";
                }
                if (request.Timeframe == "Day")
                {
                    request.Timeframe = "1" + request.Timeframe.ToLower();
                }
                if (request.Timeframe == "Week")
                {
                    request.Timeframe = "1" + request.Timeframe.ToLower();
                }
                if (request.Timeframe == "Month")
                {
                    request.Timeframe = "1mon";
                }
                // Only a size and the period are sent, with no time range. The rows come back
                // under the same data field the Bitstamp branch reads.
                string query = $"period={request.Interval}{request.Timeframe}&size={limit}&symbol={request.Symbol}";
                string url = Config.Address("Huobi.Candles", "https://api.huobi.pro") + "/market/history/kline?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonObject root = (JsonObject)JsonConvert.Import(response);
                    JsonArray rows = (JsonArray)root[StringTable.ye(-473046322)];
                    // Walking backward makes row 0 the last one inserted. The time is in Unix
                    // seconds, and volume comes from its own field entry.
                    for (int i = rows.Length - 1; i >= 0; i--)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        if (!(row[StringTable.ye(-473056501)] == null))
                        {
                            OHLCCandle candle = new OHLCCandle();
                            DateTime openTime = Utilities3.FromUnixSeconds(long.Parse(row[StringTable.ye(-473046447)].ToString()));
                            if (!(openTime <= lastTime))
                            {
                                candle.time = openTime;
                                candle.open = double.Parse(row[StringTable.ye(-473056501)].ToString(), CultureInfo.InvariantCulture);
                                candle.high = double.Parse(row[StringTable.ye(-473071160)].ToString(), CultureInfo.InvariantCulture);
                                candle.low = double.Parse(row[StringTable.ye(-473071169)].ToString(), CultureInfo.InvariantCulture);
                                candle.close = double.Parse(row[StringTable.ye(-473060583)].ToString(), CultureInfo.InvariantCulture);
                                candle.volume = double.Parse(row[StringTable.ye(-473062792)].ToString(), CultureInfo.InvariantCulture);
                                series.Candles.Insert(0, candle);
                                series.Candles.SetCount(series.Candles.GetCount() + 1);
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.HuobiSwap)
            {
                if (request.Timeframe == "Minute")
                {
                    request.Timeframe = "1min";
                }
                if (request.Timeframe == "Hour")
                {
                    request.Timeframe = "60min";
                }
                if (request.Timeframe == "Day")
                {
                    request.Timeframe = "1" + request.Timeframe.ToLower();
                }
                if (request.Timeframe == "Week")
                {
                    request.Timeframe = "1" + request.Timeframe.ToLower();
                }
                if (request.Timeframe == "Month")
                {
                    request.Timeframe = "1mon";
                }
                string query = $"period={request.Interval}{request.Timeframe}&size={limit}&symbol={request.Symbol}";
                // Same mapping and field names as the Huobi branch, but a different base address
                // and path. This loop runs forward, so the last row processed ends up at
                // Candles[0].
                string url = Config.Address("HuobiSwap.Candles", "https://api.hbdm.com") + "/linear-swap-ex/market/history/kline?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonObject root = (JsonObject)JsonConvert.Import(response);
                    JsonArray rows = (JsonArray)root[StringTable.ye(-473046322)];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        if (!(row[StringTable.ye(-473056501)] == null))
                        {
                            OHLCCandle candle = new OHLCCandle();
                            DateTime openTime = Utilities3.FromUnixSeconds(long.Parse(row[StringTable.ye(-473046447)].ToString()));
                            if (!(openTime <= lastTime))
                            {
                                candle.time = openTime;
                                candle.open = double.Parse(row[StringTable.ye(-473056501)].ToString(), CultureInfo.InvariantCulture);
                                candle.high = double.Parse(row[StringTable.ye(-473071160)].ToString(), CultureInfo.InvariantCulture);
                                candle.low = double.Parse(row[StringTable.ye(-473071169)].ToString(), CultureInfo.InvariantCulture);
                                candle.close = double.Parse(row[StringTable.ye(-473060583)].ToString(), CultureInfo.InvariantCulture);
                                candle.volume = double.Parse(row[StringTable.ye(-473062792)].ToString(), CultureInfo.InvariantCulture);
                                series.Candles.Insert(0, candle);
                                series.Candles.SetCount(series.Candles.GetCount() + 1);
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.HuobiUSDTSwap)
            {
                if (request.Timeframe == "Minute")
                {
                    request.Timeframe = "1min";
                }
                if (request.Timeframe == "Hour")
                {
                    request.Timeframe = "60min";
                }
                if (request.Timeframe == "Day")
                {
                    request.Timeframe = "1" + request.Timeframe.ToLower();
                }
                if (request.Timeframe == "Week")
                {
                    request.Timeframe = "1" + request.Timeframe.ToLower();
                }
                if (request.Timeframe == "Month")
                {
                    request.Timeframe = "1mon";
                }
                string query = $"period={request.Interval}{request.Timeframe}&size={limit}&symbol={request.Symbol}";
                // Uses the same address key and path as the HuobiSwap branch, so the two differ
                // only in the symbols passed to them.
                string url = Config.Address("HuobiSwap.Candles", "https://api.hbdm.com") + "/linear-swap-ex/market/history/kline?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonObject root = (JsonObject)JsonConvert.Import(response);
                    JsonArray rows = (JsonArray)root[StringTable.ye(-473046322)];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        if (!(row[StringTable.ye(-473056501)] == null))
                        {
                            OHLCCandle candle = new OHLCCandle();
                            DateTime openTime = Utilities3.FromUnixSeconds(long.Parse(row[StringTable.ye(-473046447)].ToString()));
                            if (!(openTime <= lastTime))
                            {
                                candle.time = openTime;
                                candle.open = double.Parse(row[StringTable.ye(-473056501)].ToString(), CultureInfo.InvariantCulture);
                                candle.high = double.Parse(row[StringTable.ye(-473071160)].ToString(), CultureInfo.InvariantCulture);
                                candle.low = double.Parse(row[StringTable.ye(-473071169)].ToString(), CultureInfo.InvariantCulture);
                                candle.close = double.Parse(row[StringTable.ye(-473060583)].ToString(), CultureInfo.InvariantCulture);
                                candle.volume = double.Parse(row[StringTable.ye(-473062792)].ToString(), CultureInfo.InvariantCulture);
                                series.Candles.Insert(0, candle);
                                series.Candles.SetCount(series.Candles.GetCount() + 1);
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.Kraken)
            {
                // The interval is the candle width in minutes. Minute passes the interval itself,
                // for example 15. Hour 1 and 4 become 60 and 240, Day becomes 1440 and Week
                // becomes 10080.
                if (request.Timeframe == "Minute")
                {
                    request.Timeframe = request.Interval.ToString();
                }
                if (request.Timeframe == "Hour" && request.Interval == 1)
                {
                    request.Timeframe = "60";
                }
                if (request.Timeframe == "Hour" && request.Interval == 4)
                {
                    request.Timeframe = "240";
                }
                if (request.Timeframe == "Day")
                {
                    request.Timeframe = "1440";
                }
                if (request.Timeframe == "Week")
                {
                    request.Timeframe = "10080";
                }
                // Only a since value is sent, in seconds taken from startTime.
                string query = $"pair={request.Symbol}&interval={request.Timeframe}&since={startTime / 1000}";
                string url = Config.Address("Kraken.Candles", "https://api.kraken.com") + "/0/public/OHLC?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonObject root = (JsonObject)JsonConvert.Import(response);
                    JsonObject result = (JsonObject)root[StringTable.ye(-473049105)];
                    List<string> names = new List<string>();
                    // The rows are the array under whichever member name ListNames returns first
                    // in the result object.
                    result.ListNames(names);
                    JsonArray rows = (JsonArray)result[names[0]];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonArray row = (JsonArray)rows[i];
                        OHLCCandle candle = new OHLCCandle();
                        DateTime openTime = Utilities3.FromUnixSeconds(long.Parse(row[0].ToString()));
                        if (!(openTime <= lastTime))
                        {
                            candle.time = openTime;
                            candle.open = double.Parse(row[1].ToString(), CultureInfo.InvariantCulture);
                            candle.high = double.Parse(row[2].ToString(), CultureInfo.InvariantCulture);
                            candle.low = double.Parse(row[3].ToString(), CultureInfo.InvariantCulture);
                            candle.close = double.Parse(row[4].ToString(), CultureInfo.InvariantCulture);
                            // Column 0 is the time in seconds and columns 1 to 4 are open, high,
                            // low and close. Volume is read from column 6, skipping column 5.
                            candle.volume = double.Parse(row[6].ToString(), CultureInfo.InvariantCulture);
                            series.Candles.Insert(0, candle);
                            series.Candles.SetCount(series.Candles.GetCount() + 1);
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.OkexV5)
            {
                if (request.Timeframe == "Minute")
                {
                    request.Timeframe = "m";
                }
                // The bar is the interval followed by the unit, for example 15m. No time range or
                // limit is sent.
                request.Timeframe = request.Interval.ToString() + request.Timeframe;
                string query = "instId=" + request.Symbol + "&bar=" + request.Timeframe;
                string url = Config.Address("OkexV5.Candles", "https://www.okex.com") + "/api/v5/market/history-candles?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonObject root = (JsonObject)JsonConvert.Import(response);
                    JsonArray rows = (JsonArray)root[StringTable.ye(-473046322)];
                    // Rows are walked from last to first, so row 0 becomes Candles[0]. Column 0 is
                    // milliseconds, and columns 1 to 5 are open, high, low, close and volume.
                    for (int i = rows.Length - 1; i >= 0; i--)
                    {
                        JsonArray row = (JsonArray)rows[i];
                        OHLCCandle candle = new OHLCCandle();
                        DateTime openTime = Utilities3.FromUnixMilliseconds(long.Parse(row[0].ToString()));
                        if (!(openTime <= lastTime))
                        {
                            candle.time = openTime;
                            candle.open = double.Parse(row[1].ToString(), CultureInfo.InvariantCulture);
                            candle.high = double.Parse(row[2].ToString(), CultureInfo.InvariantCulture);
                            candle.low = double.Parse(row[3].ToString(), CultureInfo.InvariantCulture);
                            candle.close = double.Parse(row[4].ToString(), CultureInfo.InvariantCulture);
                            candle.volume = double.Parse(row[5].ToString(), CultureInfo.InvariantCulture);
                            series.Candles.Insert(0, candle);
                            series.Candles.SetCount(series.Candles.GetCount() + 1);
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.Poloniex)
            {
                // The period is the candle width in seconds. For example, 5 minutes gives 300 and
                // 4 hours gives 14400. Any pair not listed leaves the timeframe name as it is in
                // the query.
                if (request.Timeframe == "Minute" && request.Interval == 5)
                {
                    request.Timeframe = "300";
                }
                if (request.Timeframe == "Minute" && request.Interval == 15)
                {
                    request.Timeframe = "900";
                }
                if (request.Timeframe == "Minute" && request.Interval == 30)
                {
                    request.Timeframe = "1800";
                }
                if (request.Timeframe == "Hour" && request.Interval == 2)
                {
                    request.Timeframe = "7200";
                }
                if (request.Timeframe == "Hour" && request.Interval == 4)
                {
                    request.Timeframe = "14400";
                }
                if (request.Timeframe == "Day")
                {
                    request.Timeframe = "86400";
                }
                // Start and end are sent in whole seconds.
                string query = $"command=returnChartData&currencyPair={request.Symbol}&start={startTime / 1000}&end={endTime / 1000}&period={request.Timeframe}";
                string url = Config.Address("Poloniex.Candles", "https://poloniex.com") + "/public?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonArray rows = (JsonArray)JsonConvert.Import(response);
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        OHLCCandle candle = new OHLCCandle();
                        DateTime openTime = Utilities3.FromUnixSeconds(long.Parse(row[StringTable.ye(-473073597)].ToString()));
                        if (!(openTime <= lastTime))
                        {
                            candle.time = openTime;
                            candle.open = double.Parse(row[StringTable.ye(-473056501)].ToString(), CultureInfo.InvariantCulture);
                            candle.high = double.Parse(row[StringTable.ye(-473071160)].ToString(), CultureInfo.InvariantCulture);
                            candle.low = double.Parse(row[StringTable.ye(-473071169)].ToString(), CultureInfo.InvariantCulture);
                            candle.close = double.Parse(row[StringTable.ye(-473060583)].ToString(), CultureInfo.InvariantCulture);
                            candle.volume = double.Parse(row[StringTable.ye(-473054746)].ToString(), CultureInfo.InvariantCulture);
                            series.Candles.Insert(0, candle);
                            series.Candles.SetCount(series.Candles.GetCount() + 1);
                        }
                    }
                    return true;
                }
                return false;
            }
            if (Exchange == SupportedExhanges.Sfox)
            {
                // The interval is the candle width in seconds. Month is not mapped and leaves it
                // at 0.
                int intervalSeconds = 0;
                if (request.Timeframe == "Minute")
                {
                    intervalSeconds = 60 * request.Interval;
                }
                if (request.Timeframe == "Hour")
                {
                    intervalSeconds = 3600 * request.Interval;
                }
                if (request.Timeframe == "Day")
                {
                    intervalSeconds = 86400 * request.Interval;
                }
                if (request.Timeframe == "Week")
                {
                    intervalSeconds = 604800 * request.Interval;
                }
                string query = $"pair={request.Symbol}&interval={intervalSeconds}&startTime={startTime / 1000}&endTime={endTime / 1000}";
                string url = Config.Address("Sfox.Candles", "https://api.sfox.com") + "/v1/markets/candles?" + query;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "application/json; charset=utf-8", out var response, out var statusCode, out var responseUri, string.Empty);
                if (statusCode == HttpStatusCode.OK && response != "\"\"")
                {
                    JsonArray rows = (JsonArray)JsonConvert.Import(response);
                    for (int i = 0; i < rows.Length; i++)
                    {
                        JsonObject row = (JsonObject)rows[i];
                        OHLCCandle candle = new OHLCCandle();
                        // This branch reads its time and price fields through its own
                        // StringTable.ye entries, with the time in Unix seconds. Volume uses the
                        // shared volume field.
                        DateTime openTime = Utilities3.FromUnixSeconds(long.Parse(row[StringTable.ye(-473073451)].ToString()));
                        if (!(openTime <= lastTime))
                        {
                            candle.time = openTime;
                            candle.open = double.Parse(row[StringTable.ye(-473073470)].ToString(), CultureInfo.InvariantCulture);
                            candle.high = double.Parse(row[StringTable.ye(-473073485)].ToString(), CultureInfo.InvariantCulture);
                            candle.low = double.Parse(row[StringTable.ye(-473073504)].ToString(), CultureInfo.InvariantCulture);
                            candle.close = double.Parse(row[StringTable.ye(-473073520)].ToString(), CultureInfo.InvariantCulture);
                            candle.volume = double.Parse(row[StringTable.ye(-473054746)].ToString(), CultureInfo.InvariantCulture);
                            series.Candles.Insert(0, candle);
                            series.Candles.SetCount(series.Candles.GetCount() + 1);
                        }
                    }
                    return true;
                }
                return false;
            }
            // An exchange with no branch above ends here. It makes no request and reports success.
            return true;
        }

        /// <summary>
        /// Stamps the current account name on every cached series, for example after
        /// SetAccountName, since GetCandleSeries only sets it when a series is empty.
        /// </summary>
        public void RefreshCandleSeries()
        {
            foreach (CandleSeries candleSeries in CandleSeriesList)
            {
                candleSeries.Account = GetAccountName();
            }
        }

        private sealed partial class CandleSeriesKey
        {
            /// <summary>
            /// Lookup key used by GetCandleSeries. Its IsMatch method compares it against cached
            /// series.
            /// </summary>
            public string Symbol;
            /// <summary>
            /// Holds the period multiplier, that is the candle width in units of Timeframe, and not
            /// a number of candles.
            /// </summary>
            public int Count;
            public string Timeframe;
        }

        private sealed partial class CandleRequest
        {
            /// <summary>
            /// Request built by FetchCandles. It is first used for the IsMatch lookup, and then its
            /// Timeframe is overwritten with the exchange's own code.
            /// </summary>
            public string Symbol;
            /// <summary>
            /// The candle width multiplier, the same value that CandleSeriesKey stores in Count.
            /// </summary>
            public int Interval;
            public string Timeframe;
        }
}
