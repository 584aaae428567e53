namespace CryptoConnectors
{
    /// <summary>
    /// The REST interfaces; ExchangeConnection creates one gateway class for each.
    /// </summary>
    public enum WebAPIProvider
    {
        BITSTAMP, BITFINEX_V1, BITFINEX_V2, GDAX, GMOCOIN, KRAKEN, BINANCE, BINANCE_USDT_FUTURES, BINANCE_TR,
        BITBANK, BITTREX, BITMEX, HUOBI, HUOBI_SWAP, HUOBI_USDT_SWAP, INDEPENDENTRESERVE, CEX_IO, COINMETRO,
        POLONIEX, DERIBIT, EXMO, OKEX_SPOT, OKEX_SWAP, OKEX_V5, HITBTC, KRAKEN_FUTURES, SFOX, TRADESATOSHI,
        YOBIT, BTC_ALPHA, BTCTURK, CRYPTO_COM, BYBIT, BYBIT_USDT_PERPERTUAL, FTX, KUKOIN_FUTURES
    }

    public enum SignOutputType { Hex, Base64 }
}

namespace CryptoWebSocketAPI
{
    /// <summary>
    /// The WebSocket quote interfaces; WebSocketClient creates one client class for each.
    /// </summary>
    public enum CryptoWebSocketExchange
    {
        WS_BINANCE, WS_BINANCE_USDT_FUTURES, WS_BITBANK, WS_BITFINEX, WS_BITMEX, WS_BITSTAMP, WS_BITTREX,
        WS_BYBIT, WS_BYBIT_USDT_PERPETUAL, WS_CEX_IO, WS_COINMETRO, WS_CRYPTO_COM, WS_DERIBIT, WS_FTX, WS_GDAX,
        WS_GMOCOIN, WS_HITBTC, WS_HUOBI, WS_HUOBI_SWAP, WS_HUOBI_USDT_SWAP, WS_INDEPENDENT_RESERVE, WS_KRAKEN,
        WS_KRAKEN_FUTURES, WS_KUKOIN_FUTURES, WS_OKEX_SPOT, WS_OKEX_SWAP, WS_OKEX_V5, WS_POLONIEX, WS_SFOX
    }
}

/// <summary>
/// Keys of the two sides in a book snapshot message.
/// </summary>
internal static class OrderBookType
{
    public const string ASKS = "asks";
    public const string BIDS = "bids";
}
