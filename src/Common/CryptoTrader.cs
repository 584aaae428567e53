using System;

namespace CryptoTrader
{
    /// <summary>
    /// How an exchange's quotes or trades are reached.
    /// </summary>
    public enum APIType { REST, WebSocket }
}

namespace CryptoTrader.Exchange
{
    public enum SupportedExhanges
    {
        Binance, BinanceUSDTFutures, Bitbank, Bitfinex, Bitmex, Bitstamp, Bittrex, BtcAlpha, Bybit,
        BybitUSDTPerpetual, CexIO, Coinmetro, CryptoDotCom, Cryptofacilities, Deribit, Exmo, Ftx, GMOCoin, Gdax,
        HitBTC, Huobi, HuobiSwap, HuobiUSDTSwap, IndependentReserve, Kraken, KucoinFutures, OkexSpot, OkexSwap,
        OkexV5, Poloniex, Sfox, YoBit
    }

    /// <summary>
    /// Conversions of the Unix times that the exchanges send.
    /// </summary>
    public static class Utilities3
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime FromUnixSeconds(long seconds)
        {
            return epoch.AddSeconds(seconds);
        }

        public static DateTime FromUnixMilliseconds(long milliseconds)
        {
            return epoch.AddMilliseconds(milliseconds);
        }

        /// <summary>
        /// The pattern of the exchange's own pair names, as its interface documents them:
        /// {BASE}/{QUOTE} stand for the currency codes, {base}/{quote} for the same in lower case.
        /// </summary>
        public static string GetExchangeKey(ExchangeConnector exchange)
        {
            switch (exchange.Exchange)
            {
                case SupportedExhanges.Bitstamp:
                case SupportedExhanges.Huobi:
                case SupportedExhanges.Sfox:
                    return "{base}{quote}";
                case SupportedExhanges.Bitbank:
                case SupportedExhanges.YoBit:
                    return "{base}_{quote}";
                case SupportedExhanges.BtcAlpha:
                case SupportedExhanges.CryptoDotCom:
                case SupportedExhanges.Exmo:
                case SupportedExhanges.GMOCoin:
                case SupportedExhanges.Poloniex:
                    return "{BASE}_{QUOTE}";
                case SupportedExhanges.Bittrex:
                case SupportedExhanges.Gdax:
                case SupportedExhanges.HuobiSwap:
                case SupportedExhanges.HuobiUSDTSwap:
                case SupportedExhanges.OkexSpot:
                case SupportedExhanges.OkexV5:
                    return "{BASE}-{QUOTE}";
                case SupportedExhanges.OkexSwap:
                    return "{BASE}-{QUOTE}-SWAP";
                case SupportedExhanges.Bitfinex:
                    return "t{BASE}{QUOTE}";
                case SupportedExhanges.CexIO:
                    return "{BASE}:{QUOTE}";
                case SupportedExhanges.Ftx:
                    return "{BASE}/{QUOTE}";
                case SupportedExhanges.Kraken:
                    return "X{BASE}{QUOTE}";
                default:
                    return "{BASE}{QUOTE}";
            }
        }

        /// <summary>
        /// Writes the pair "BASE/QUOTE" in the pattern that GetExchangeKey gave.
        /// </summary>
        public static string ReplaceTokensFromPair(string pair, string exchangeKey)
        {
            string[] codes = pair.Split('/');
            return exchangeKey.Replace("{BASE}", codes[0].ToUpper()).Replace("{QUOTE}", codes[1].ToUpper())
                .Replace("{base}", codes[0].ToLower()).Replace("{quote}", codes[1].ToLower());
        }
    }
}

namespace CryptoTrader.Common_objects
{
    public sealed class OHLCCandle
    {
        public DateTime time;
        public double open;
        public double high;
        public double low;
        public double close;
        public double volume;
    }

    /// <summary>
    /// One cached candle series: symbol, timeframe, candle count or interval (Period), the candles,
    /// newest first, and the account name it belongs to.
    /// </summary>
    public sealed class CandleSeries
    {
        public string Symbol;
        public string Timeframe;
        public int Period;
        public CandleSeries2 Candles = new CandleSeries2();
        public string Account;
    }
}
