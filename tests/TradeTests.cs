using System;
using System.Collections.Generic;
using System.Linq;
using CryptoTrader.Common_objects;
using CryptoTrader.Exchange;
using FXCommonObjects;
using Xunit;

/// <summary>
/// ExchangeConnector's own calls: orders and candles against the stand-in exchanges, and the
/// account settings in the registry.
/// </summary>
public class TradeTests
{
    private static List<Order> Updates(ExchangeConnector connector)
    {
        var updates = new List<Order>();
        // Stores a copy holding Account and Status, so later changes to the same order object do
        // not rewrite earlier entries.
        connector.AddOrderUpdatedHandler((sender, order) => { lock (updates) updates.Add(new Order(order) { Account = order.Account, Status = order.Status }); });
        return updates;
    }

    private static bool Reported(List<Order> updates, Order order, ordStatus status)
    {
        // Matched by Account rather than by reference, because the entries are copies.
        lock (updates) return updates.Any(u => u.Account == order.Account && u.Status == status);
    }

    [Fact]
    public void AMarketOrderComesBackFilledAndARestingLimitOrderIsCanceled()
    {
        ExchangeConnector kraken = StandIn.Connector(SupportedExhanges.Kraken, "XBTCUSD");
        Instrument instrument = kraken.GetQuoteInstruments()[0];
        StandIn.SetBook("kraken", "XBTCUSD", 30000, 30002);
        List<Order> updates = Updates(kraken);
        var orders = new List<Order>();
        (kraken.TradeConnection as ConnectionBase).Connect();
        try
        {
            // A market buy of 0.1 against a book asking 30002.
            Order market = kraken.SubmitOrder(orders, instrument, ordSide.BUY, 0.1, 0, ordType.MARKET, 0, ordTimeInForce.GTC, false, 0, "test", "x");
            Assert.True(StandIn.Eventually(() => Reported(updates, market, ordStatus.FILLED)));

            // A limit of 20000 sits below the 30000 bid, so it rests instead of filling.
            Order resting = kraken.CreateOrder(orders, instrument, ordSide.BUY, 0.1, 0, ordType.LIMIT, 20000, ordTimeInForce.GTC, false, 0, "test", "x");
            // SendOrder returns the very order it was given.
            Assert.Same(resting, kraken.SendOrder(orders, resting));
            Assert.True(StandIn.Eventually(() => Reported(updates, resting, ordStatus.OPENED)));
            Assert.True((kraken.TradeConnection as ExchangeConnection).HTTPCancelOrder(resting));
            Assert.True(StandIn.Eventually(() => Reported(updates, resting, ordStatus.CANCELED)));
            // Both the market and the limit order were appended to the list passed in.
            Assert.Equal(2, orders.Count);
        }
        finally
        {
            kraken.DisconnectConnections();
        }
    }

    [Fact]
    public void AnOrderSignedWithAWrongSecretAppliedToTheConnectionsIsRejected()
    {
        ExchangeConnector kraken = StandIn.Connector(SupportedExhanges.Kraken, "XBTCUSD");
        kraken.ApiSecret = "d3Jvbmc=";
        // The test relies on this call passing the new secret on to connections that already
        // exist.
        kraken.ApplySettingsToConnections();
        List<Order> updates = Updates(kraken);
        // No Connect here, and the rejection still arrives through the order handler.
        Order order = kraken.SubmitOrder(new List<Order>(), kraken.GetQuoteInstruments()[0], ordSide.SELL, 0.1, 0, ordType.MARKET, 0, ordTimeInForce.GTC, false, 0, "test", "x");
        Assert.True(StandIn.Eventually(() => { lock (updates) return updates.Any(u => u.Status == ordStatus.REJECTED); }));
    }

    [Fact]
    public void CandleSeriesOfTwoTimeframesHoldEvenlySpacedCandlesNewestFirst()
    {
        // No instruments are needed, because candles are requested by symbol.
        ExchangeConnector binance = StandIn.Connector(SupportedExhanges.Binance);
        CandleSeries minutes = binance.GetCandleSeries("BTCUSDT", "Minute", 1, false);
        CandleSeries hours = binance.GetCandleSeries("BTCUSDT", "Hour", 1, false);

        foreach (var series in new[] { (minutes, TimeSpan.FromMinutes(1)), (hours, TimeSpan.FromHours(1)) })
        {
            Assert.True(series.Item1.Candles.Count > 1);
            Assert.Equal(series.Item1.Candles.Count, series.Item1.Candles.GetCount());
            // Newest first, so the first candle is exactly one timeframe later than the second.
            Assert.Equal(series.Item2, series.Item1.Candles[0].time - series.Item1.Candles[1].time);
            Assert.True(series.Item1.Candles[0].high >= series.Item1.Candles[0].low);
        }
        Assert.Equal(2, binance.CandleSeriesList.Count);
        // The same symbol and timeframe return the cached series instead of adding a third.
        Assert.Same(minutes, binance.GetCandleSeries("BTCUSDT", "Minute", 1, false));
        Assert.NotEmpty(binance.GetCandleSeries("BTCUSDT", "Month", 1, false).Candles);

        // Prices are read the same on a machine whose culture writes decimals with a comma.
        System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        // de-DE writes decimals with a comma. A price misread under it falls outside the 20000 to
        // 40000 range.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            Assert.InRange(binance.GetCandleSeries("BTCUSDT", "Day", 1, false).Candles[0].close, 20000, 40000);
        }
        finally
        {
            // The culture is restored so later tests on this thread parse as before.
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void AccountSettingsSavedToTheRegistryAreReadBackIntoANewConnector()
    {
        // A fresh subkey per run keeps runs from reading each other's settings.
        string key = "Software\\CryptoArbitrageMonitorTests\\" + Guid.NewGuid().ToString("N");
        ExchangeConnector saved = StandIn.Connector(SupportedExhanges.Kraken, "XBTCUSD");
        saved.QuoteLimit = 2500;
        // The same pass phrase must be given to LoadSettingsFromRegistry to read the values back.
        saved.SaveSettingsToRegistry(key, "pass phrase");

        var loaded = new ExchangeConnector();
        loaded.LoadSettingsFromRegistry(key, "pass phrase");
        Assert.Equal(SupportedExhanges.Kraken, loaded.Exchange);
        Assert.Equal("Tests", loaded.GetAccountName());
        Assert.Equal(new[] { StandIn.Key, StandIn.Secret, StandIn.Passphrase }, new[] { loaded.ApiKey, loaded.ApiSecret, loaded.Passphrase });
        Assert.Equal(2500, loaded.QuoteLimit);
        Assert.Equal("XBTCUSD", loaded.GetQuoteInstruments().Single().Name);
        // The stored secret must differ from the plain one.
        Assert.NotEqual(StandIn.Secret, ExchangeConnector.EncryptValue(StandIn.Secret, "pass phrase"));
    }
}
