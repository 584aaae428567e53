using System;
using Xunit;

/// <summary>
/// The book and record rules that the quotes and the opportunities rest on.
/// </summary>
public class RuleTests
{
    [Fact]
    public void TheBookKeepsItsSidesOrderedMergesNearPricesAndDropsEmptiedLevels()
    {
        var instrument = new Instrument(1, "BTCUSD", 1, 2);
        OrderBook book = instrument.bidBook;
        // The middle argument picks the side (0 bids, 1 asks) and the last is the distance within
        // which prices count as one level.
        book.UpdateLevel(new Point2D(100, 1), 0, 0.00001);
        book.UpdateLevel(new Point2D(101, 2), 0, 0.00001);
        book.UpdateLevel(new Point2D(99, 3), 0, 0.00001);
        book.UpdateLevel(new Point2D(103, 3), 1, 0.00001);
        book.UpdateLevel(new Point2D(102, 4), 1, 0.00001);
        // Bids are kept highest first and asks lowest first, whatever order the levels arrive in.
        Assert.Equal(new double[] { 101, 100, 99 }, book.Bids.ConvertAll(p => p.X));
        Assert.Equal(new double[] { 102, 103 }, book.Asks.ConvertAll(p => p.X));

        // 101.0000001 lies within 0.00001 of 101, so it replaces that level's size instead of
        // adding a level.
        book.UpdateLevel(new Point2D(101.0000001, 5), 0, 0.00001);
        // A size of 0 removes the level.
        book.UpdateLevel(new Point2D(102, 0), 1, 0.00001);
        Assert.Equal(5, book.Bids[0].Y);
        Assert.Equal(new double[] { 103 }, book.Asks.ConvertAll(p => p.X));

        Assert.True(instrument.RefreshQuote());
        Assert.Equal(new double[] { 101, 5, 103, 3 }, new[] { instrument.bidPrice, instrument.bidSize, instrument.askPrice, instrument.askSize });
        // Returns false when the best levels are unchanged since the last refresh.
        Assert.False(instrument.RefreshQuote());

        // With no asks, BestAsk reports 0, and RefreshQuote keeps the last ask of 103 instead of
        // taking it.
        book.Asks.Clear();
        book.BestAsk(out double ask, out double size);
        Assert.Equal(0, ask);
        instrument.RefreshQuote();
        Assert.Equal(103, instrument.askPrice);
    }

    [Fact]
    public void ARecordMergesOnlyTheSameRouteWithinOnePercentAndFiveSeconds()
    {
        DateTime start = DateTime.Now;
        var record = new Quote { Pair = "BTC/USD", Venue = "Kraken", Provider = "Bitstamp", Rate = 100, Volume = 2, Pips = 10, Timestamp = start, LastSeen = start };
        Assert.False(record.MatchesKey(new Quote { Pair = "BTC/USD", Venue = "Bitstamp", Provider = "Kraken" }));
        Assert.True(record.MatchesKey(new Quote { Pair = "BTC/USD", Venue = "Kraken", Provider = "Bitstamp" }));

        // A 1% rate move and a 5 s gap are both refused, so both limits are exclusive.
        Assert.False(record.TryMerge(new Quote { Rate = 101, Volume = 9, Timestamp = start.AddSeconds(1) }));
        Assert.False(record.TryMerge(new Quote { Rate = 100.5, Volume = 9, Timestamp = start.AddSeconds(5) }));

        // A smaller volume (1 against 2) leaves Rate, Volume and Pips as they were, but BidPrice
        // is still taken.
        Assert.True(record.TryMerge(new Quote { Rate = 100.5, Volume = 1, Pips = 7, BidPrice = 3, Timestamp = start.AddSeconds(2) }));
        Assert.Equal(new double[] { 100, 2, 10, 3 }, new[] { record.Rate, record.Volume, record.Pips, record.BidPrice });
        // A larger volume (3 against 2) replaces all three values, even though its Pips is lower.
        Assert.True(record.TryMerge(new Quote { Rate = 99.5, Volume = 3, Pips = 8, Timestamp = start.AddSeconds(4) }));
        Assert.Equal(new double[] { 99.5, 3, 8 }, new[] { record.Rate, record.Volume, record.Pips });
        Assert.Equal(start, record.Timestamp);
        Assert.Equal(start.AddSeconds(4), record.LastSeen);
    }
}
