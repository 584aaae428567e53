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
    /// One cached candle series: symbol (yi), timeframe (yj), candle count or interval (yk) and the
    /// candles, newest first (ym). yo and yp hand it the account name it belongs to.
    /// </summary>
    public sealed class CandleSeries
    {
        public string yi;
        public string yj;
        public int yk;
        public CandleSeries2 ym = new CandleSeries2();
        public string Account;

        public void yo(string a)
        {
            Account = a;
        }

        public void yp(string a)
        {
            Account = a;
        }
    }
}
