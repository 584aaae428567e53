using System.Collections.Generic;
using CryptoTrader.Exchange;
using CryptoWebSocketAPI;
using FXCommonObjects;
using Xunit;

/// <summary>
/// The quote connections that ExchangeConnector builds, against the stand-in exchanges.
/// </summary>
public class ConnectionTests
{
    [Fact]
    public void RestQuotesComeFromTheGatewayTheSwitchNamesAndReachTheSymbolHandler()
    {
        // Kraken quotes are polled over REST, so the quote connection must be an
        // ExchangeConnection wrapping a TradingSession, not a socket client.
        ExchangeConnector kraken = StandIn.Connector(SupportedExhanges.Kraken, "XBTCUSD");
        ExchangeConnection connection = Assert.IsType<ExchangeConnection>(kraken.quoteConnection);
        Assert.IsType<TradingSession>(connection.Client);
        StandIn.SetBook("kraken", "XBTCUSD", 29990, 29992);
        var senders = new List<object>();
        // The handler is registered before Connect so that the first polled quote already raises
        // it.
        kraken.AddSymbolUpdatedHandler((sender, instrument) => senders.Add(sender));
        Instrument quoted = kraken.GetQuoteInstruments()[0];

        (kraken.quoteConnection as ConnectionBase).Connect();
        try
        {
            // Waits for both the price and a handler call, because the handler runs on the polling
            // thread and senders is read only after that.
            Assert.True(StandIn.Eventually(() => quoted.bidPrice == 29990 && senders.Count > 0));
            Assert.Equal(29992, quoted.askPrice);
            // The sender handed to symbol handlers is the connector itself, not its inner
            // connection.
            Assert.Same(kraken, senders[0]);
        }
        finally
        {
            // Disconnecting in finally keeps the polling thread from outliving a failed assertion.
            kraken.DisconnectConnections();
        }
    }

    [Fact]
    public void WebSocketQuotesComeFromTheClientOfTheMappingAndMoveTheInstrument()
    {
        ExchangeConnector bitstamp = StandIn.Connector(SupportedExhanges.Bitstamp, "btcusd");
        WebSocketClient connection = Assert.IsType<WebSocketClient>(bitstamp.quoteConnection);
        Assert.IsType<BitStampEngine>(connection.Client);
        StandIn.SetBook("bitstamp", "btcusd", 30010, 30013);
        var senders = new List<object>();
        bitstamp.AddSymbolUpdatedHandler((sender, instrument) => senders.Add(sender));
        Instrument quoted = bitstamp.GetQuoteInstruments()[0];

        (bitstamp.quoteConnection as ConnectionBase).Connect();
        try
        {
            // Both sides are checked because a socket update can move the bid before the ask.
            Assert.True(StandIn.Eventually(() => quoted.bidPrice == 30010 && quoted.askPrice == 30013));
            Assert.Same(bitstamp, senders[0]);
            StandIn.SetBook("bitstamp", "btcusd", 30020, 30024);
            Assert.True(StandIn.Eventually(() => quoted.bidPrice == 30020 && quoted.askPrice == 30024));

            // A second connector of the same exchange keeps its own socket when the first stops.
            ExchangeConnector second = StandIn.Connector(SupportedExhanges.Bitstamp, "btcusd");
            // Status events arrive on the socket thread, so every access to statuses is locked.
            var statuses = new List<ConnectionStatus>();
            second.AddQuoteConnectionStatusHandler((sender, status) => { lock (statuses) statuses.Add(status); });
            (second.quoteConnection as ConnectionBase).Connect();
            Assert.True(StandIn.Eventually(() => second.GetQuoteInstruments()[0].bidPrice == 30020));
            // Cleared once the second connector has its own quote, so only statuses after the
            // first one stops count. A CONNECTING here would mean the second socket was torn down
            // and reopened.
            lock (statuses) statuses.Clear();
            bitstamp.DisconnectConnections();
            StandIn.SetBook("bitstamp", "btcusd", 30030, 30034);
            Assert.True(StandIn.Eventually(() => second.GetQuoteInstruments()[0].bidPrice == 30030));
            lock (statuses) Assert.DoesNotContain(ConnectionStatus.CONNECTING, statuses);
            second.DisconnectConnections();
        }
        finally
        {
            // Runs again after the call inside try, so a repeated DisconnectConnections must not
            // throw.
            bitstamp.DisconnectConnections();
        }
    }

    [Fact]
    public void AClosedSocketIsReportedAndReconnectsAndAnUnparsableMessageLeavesTheFeedRunning()
    {
        ExchangeConnector huobi = StandIn.Connector(SupportedExhanges.Huobi, "btcusdt");
        Assert.IsType<MarketDataFeed>((huobi.quoteConnection as WebSocketClient).Client);
        var statuses = new List<ConnectionStatus>();
        huobi.AddQuoteConnectionStatusHandler((sender, status) => { lock (statuses) statuses.Add(status); });
        Instrument quoted = huobi.GetQuoteInstruments()[0];
        StandIn.SetBook("huobi", "btcusdt", 30001, 30002);

        (huobi.quoteConnection as ConnectionBase).Connect();
        try
        {
            Assert.True(StandIn.Eventually(() => quoted.bidPrice == 30001));
            // The garbage message comes before the new book, so the 30003 bid proves the feed
            // survived it.
            StandIn.Post("/admin/garbage/huobi");
            StandIn.SetBook("huobi", "btcusdt", 30003, 30004);
            Assert.True(StandIn.Eventually(() => quoted.bidPrice == 30003));

            // Cleared so only statuses caused by the forced close are looked at.
            lock (statuses) statuses.Clear();
            StandIn.Post("/admin/close/huobi");
            // CONNECTING must be seen and CONNECTED must be the last entry, so the reconnect has
            // finished rather than merely started.
            Assert.True(StandIn.Eventually(() => { lock (statuses) return statuses.Contains(ConnectionStatus.CONNECTING) && statuses[statuses.Count - 1] == ConnectionStatus.CONNECTED; }));
            StandIn.SetBook("huobi", "btcusdt", 30005, 30006);
            Assert.True(StandIn.Eventually(() => quoted.bidPrice == 30005));
        }
        finally
        {
            huobi.DisconnectConnections();
        }
    }
}
