using Xunit;

public class InstrumentQuoteTests
{
    [Fact]
    public void RefreshQuoteTakesTheBestLevelsOfItsBook()
    {
        var instrument = new Instrument(1, "BTCUSD", 1, 2);
        instrument.bidBook.UpdateLevel(new Point2D(100, 1), 0, 0.00001);
        instrument.bidBook.UpdateLevel(new Point2D(101, 2), 0, 0.00001);
        instrument.bidBook.UpdateLevel(new Point2D(103, 3), 1, 0.00001);
        instrument.bidBook.UpdateLevel(new Point2D(102, 4), 1, 0.00001);

        Assert.True(instrument.RefreshQuote());
        Assert.Equal(101, instrument.bidPrice);
        Assert.Equal(2, instrument.bidSize);
        Assert.Equal(102, instrument.askPrice);
        Assert.Equal(4, instrument.askSize);
        Assert.False(instrument.RefreshQuote());
    }
}
