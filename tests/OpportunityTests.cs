/*
 * Each test opens a MarketWatchForm from the saved setup on the UI thread, reads its private
 * fields by name and calls its tmTic_Tick handler directly instead of waiting for the timer.
 * Prices come from books set through StandIn or from routes built by hand. After a tick, the tests
 * check the opportunities grid and the list of registered records. Every test closes the form in a
 * finally block, so a failed assertion still closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using CryptoTrader.Exchange;
using Xunit;

/// <summary>
/// The window's opportunity rules, fed by the stand-in exchanges or by quotes set by hand.
/// </summary>
public class OpportunityTests
{
    /// <summary>
    /// Kraken's ask of 30001 sits below Bitstamp's bid of 31000, a crossing of 999.
    /// StandIn.Eventually waits until each connector's first instrument shows those prices, so the
    /// tick that follows sees them.
    /// </summary>
    private static void CrossKrakenAndBitstamp(MarketWatchForm form)
    {
        StandIn.SetBook("kraken", "XBTCUSD", 30000, 30001);
        StandIn.SetBook("bitstamp", "btcusd", 31000, 31002);
        var exchanges = WindowTests.Field<List<ExchangeConnector>>(form, "listExchanges");
        Instrument kraken = exchanges[0].GetQuoteInstruments()[0], bitstamp = exchanges[1].GetQuoteInstruments()[0];
        Assert.True(StandIn.Eventually(() => kraken.askPrice == 30001 && bitstamp.bidPrice == 31000));
    }

    [Fact]
    public void ACrossingAboveTheThresholdShowsInTheGridIsRegisteredAndARepeatMerges()
    {
        WindowTests.OnUiThread(() =>
        {
            MarketWatchForm form = WindowTests.OpenWithSavedSetup();
            try
            {
                CrossKrakenAndBitstamp(form);
                WindowTests.Handle(form, "tmTic_Tick");
                DataGridView grid = WindowTests.Field<DataGridView>(form, "dgvOpportunities");
                var records = WindowTests.Field<List<Quote>>(form, "listOfRegisteredOportunities");
                Assert.Single(grid.Rows);
                Assert.Equal(new object[] { "BTC/USD", "Kraken", "Bitstamp" }, new[] { grid.Rows[0].Cells[0].Value, grid.Rows[0].Cells[1].Value, grid.Rows[0].Cells[2].Value });
                Assert.Single(records);
                // The rate is Bitstamp's bid minus Kraken's ask: 31000 - 30001 = 999.
                Assert.Equal(999, records[0].Rate, 6);
                // Pips takes 0.002 of each price off the rate: 999 - 60.002 - 62 = 876.998.
                Assert.Equal(999 - 0.002 * 30001 - 0.002 * 31000, records[0].Pips, 6);

                // The same crossing on a second tick is merged into the existing record rather
                // than added, which only advances LastSeen.
                WindowTests.Handle(form, "tmTic_Tick");
                Assert.Single(records);
                Assert.True(records[0].LastSeen > records[0].Timestamp);
            }
            finally
            {
                WindowTests.Close(form);
            }
        });
    }

    [Fact]
    public void TheFiveHundredthRecordWritesTheRecordsAsCsvAndEmptiesTheRegisterOnlyOnceTheFileIsWritten()
    {
        WindowTests.OnUiThread(() =>
        {
            MarketWatchForm form = WindowTests.OpenWithSavedSetup();
            try
            {
                var records = WindowTests.Field<List<Quote>>(form, "listOfRegisteredOportunities");
                // With 499 records already registered, the crossing on the next tick becomes the
                // 500th.
                for (int i = 0; i < 499; i++)
                {
                    records.Add(WindowTests.Record("BTC/USD", "Venue" + i, "Provider" + i, DateTime.Now));
                }
                CrossKrakenAndBitstamp(form);
                string recordPath = WindowTests.Field<string>(form, "recordPath");
                Directory.CreateDirectory(Path.GetDirectoryName(recordPath));
                // A plain file at recordPath stops the records folder from being created, so the
                // write fails and all 500 records must stay registered.
                File.WriteAllText(recordPath, "a file where the records folder belongs");
                WindowTests.Handle(form, "tmTic_Tick");
                Assert.Equal(500, records.Count);

                // With the path free again, the next tick writes one CSV in a folder named by
                // today's date and then empties the register.
                File.Delete(recordPath);
                WindowTests.Handle(form, "tmTic_Tick");
                string folder = Path.Combine(recordPath, DateTime.Now.ToString("yyyyMMdd"));
                string[] files = Directory.GetFiles(folder, "Record*.csv");
                Assert.Single(files);
                // The file holds one line more than the 500 records.
                Assert.Equal(501, File.ReadAllLines(files[0]).Length);
                Assert.Empty(records);
            }
            finally
            {
                WindowTests.Close(form);
            }
        });
    }

    [Fact]
    public void EachPairIsHeldToTheThresholdOfItsOwnQuoteCurrency()
    {
        WindowTests.OnUiThread(() =>
        {
            MarketWatchForm form = WindowTests.OpenWithSavedSetup();
            try
            {
                // Each pair gets two bindings on one connector with the same prices: a bid of 110
                // against an ask of 100.5, a crossing of 9.5.
                var routes = WindowTests.Field<List<QuoteSnapshot>>(form, "listOportunities");
                var connector = new ExchangeConnector { Exchange = SupportedExhanges.Exmo };
                routes.Clear();
                foreach (string pair in new[] { "BTC/USD", "BTC/USDT", "ETH/EUR" })
                {
                    var route = new QuoteSnapshot { Symbol = pair };
                    route.Ticks.Add(new SymbolBinding(connector, new Instrument { bidPrice = 100, askPrice = 100.5, bidSize = 1, askSize = 1 }));
                    route.Ticks.Add(new SymbolBinding(connector, new Instrument { bidPrice = 110, askPrice = 110.5, bidSize = 1, askSize = 1 }));
                    routes.Add(route);
                }

                // A crossing of 9.5 clears the USD threshold of 5 but not the USDT threshold of
                // 10, so BTC/USDT is left out. ETH/EUR is checked against the EUR threshold from
                // the saved setup.
                WindowTests.Field<NumericUpDown>(form, "nfRteUSD").Value = 5;
                WindowTests.Field<NumericUpDown>(form, "nfRteUSDT").Value = 10;
                WindowTests.Handle(form, "tmTic_Tick");
                DataGridView grid = WindowTests.Field<DataGridView>(form, "dgvOpportunities");
                Assert.Equal(2, grid.Rows.Count);
                Assert.Equal("BTC/USD", grid.Rows[0].Cells[0].Value);
                Assert.Equal("ETH/EUR", grid.Rows[1].Cells[0].Value);
            }
            finally
            {
                WindowTests.Close(form);
            }
        });
    }
}
