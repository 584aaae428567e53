using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FXCommonObjects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the real window with a saved setup that each test writes under its own folder.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// Every window action of the tests is queued here for the one UI thread.
    /// </summary>
    private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    private static Thread uiThread;

    /// <summary>
    /// Runs the action on the one thread that owns every window of the tests, as Windows Forms
    /// under Mono expects, and passes its failure on.
    /// </summary>
    internal static void OnUiThread(Action action)
    {
        // Created on first use without a lock, which holds because test parallelization is
        // disabled for the assembly.
        if (uiThread == null)
        {
            // IsBackground lets the process exit while the thread still waits on the queue.
            uiThread = new Thread(() => { foreach (Action next in work.GetConsumingEnumerable()) next(); }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment for its windows and dialogs.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
        }
        Exception failure = null;
        var done = new ManualResetEventSlim();
        // done is set in finally, so the caller is released even when the action throws.
        work.Add(() => { try { action(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
        done.Wait();
        // Rethrown on the caller's thread so the test fails there. The inner exception keeps the
        // original stack.
        if (failure != null) throw new Exception(failure.Message, failure);
    }

    internal static MarketWatchForm OpenWithSavedSetup()
    {
        // A fresh folder per window, so no test sees another's setup or records.
        string config = Path.Combine(Path.GetTempPath(), "cam-window-" + Guid.NewGuid().ToString("N"));
        string data = Path.Combine(config, "CryptoArbitrageMonitor", "dataHist");
        Directory.CreateDirectory(Path.Combine(data, "Kraken"));
        Directory.CreateDirectory(Path.Combine(data, "Bitstamp"));
        // One exchange per line, in the order listExchanges takes; the tests read Kraken at index
        // 0.
        File.WriteAllText(Path.Combine(data, "ACCOUNT"), "Kraken\nBitstamp");
        File.WriteAllText(Path.Combine(data, "EXCHANGE"), "BTC");
        File.WriteAllText(Path.Combine(data, "Kraken", "Assets"), "1,XBTCUSD,2\n");
        File.WriteAllText(Path.Combine(data, "Bitstamp", "Assets"), "1,btcusd,2\n");
        // One route for BTC/USD built from Kraken XBTCUSD and Bitstamp btcusd, which gives a
        // single route with two ticks.
        File.WriteAllText(Path.Combine(data, "OpportunitiesRegister.txt"), "BTC/USD;Kraken,XBTCUSD;Bitstamp,btcusd;\n");
        // Set before the form is built, because under Mono the application data folder follows
        // XDG_CONFIG_HOME. It is process-wide, another reason the tests must run one at a time.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        return new MarketWatchForm();
    }

    /// <summary>
    /// Disconnects the exchanges, as closing the window does, so that no polling thread outlives the test.
    /// </summary>
    internal static void Close(MarketWatchForm form)
    {
        // Private, so it is reached by reflection; a rename makes GetMethod return null and the
        // call fail.
        form.GetType().GetMethod("disconnectExchanges", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        form.Dispose();
    }

    /// <summary>
    /// Calls one of the window's own event handlers, as a click on its control does.
    /// </summary>
    internal static void Handle(MarketWatchForm form, string handler)
    {
        // Handlers get the form as sender and EventArgs.Empty, so any private (object, EventArgs)
        // handler can be called this way.
        form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
    }

    internal static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    internal static Quote Record(string pair, string buyAt, string sellAt, DateTime seen)
    {
        // Fixed prices and amounts, so records differ only by pair, exchanges and time.
        return new Quote { Pair = pair, Venue = buyAt, Provider = sellAt, BidPrice = 100, AskPrice = 101, Rate = 1, Volume = 1, Pips = 1, Timestamp = seen, LastSeen = seen };
    }

    [Fact]
    public void AFirstRunAsksForExchangesAndCurrenciesAndWritesTheSetupFiles()
    {
        OnUiThread(() =>
        {
            string config = Path.Combine(Path.GetTempPath(), "cam-first-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            // This window timer answers the dialog from inside its modal loop, as the form's
            // constructor does not return until the dialog closes.
            var answer = new System.Windows.Forms.Timer { Interval = 200 };
            answer.Tick += (s, e) =>
            {
                foreach (Form open in Application.OpenForms)
                {
                    if (open is ExchangeSelectionDialog dialog)
                    {
                        // Stopped first so the dialog is answered only once.
                        answer.Stop();
                        dialog.clbExchanges.SetItemChecked(dialog.clbExchanges.Items.IndexOf("Kraken"), true);
                        dialog.clbExchanges.SetItemChecked(dialog.clbExchanges.Items.IndexOf("Bitstamp"), true);
                        dialog.clbCurrencies.SetItemChecked(0, true);
                        dialog.clbCurrencies.SetItemChecked(1, true);
                        // Setting DialogResult closes the modal dialog and lets the constructor
                        // continue.
                        dialog.DialogResult = DialogResult.OK;
                        return;
                    }
                }
            };
            answer.Start();
            MarketWatchForm form = new MarketWatchForm();
            Close(form);

            string data = Path.Combine(config, "CryptoArbitrageMonitor", "dataHist");
            // Bitstamp comes first although Kraken was checked first, so the file order does not
            // follow the clicks.
            Assert.Equal(new[] { "Bitstamp", "Kraken" }, File.ReadAllLines(Path.Combine(data, "ACCOUNT")));
            // Currency indexes 0 and 1 are expected to be BTC and ETH.
            Assert.Equal(new[] { "BTC", "ETH" }, File.ReadAllLines(Path.Combine(data, "EXCHANGE")));
            Assert.True(File.Exists(Path.Combine(data, "Kraken", "Assets")));
            Assert.True(File.Exists(Path.Combine(data, "Bitstamp", "Assets")));
            Assert.True(File.Exists(Path.Combine(data, "OpportunitiesRegister.txt")));
        });
    }

    [Fact]
    public void TheRotatingLinksShowATipAndANewsLineWithTheirAddresses()
    {
        OnUiThread(() =>
        {
            MarketWatchForm form = OpenWithSavedSetup();
            Handle(form, "tmTic_Tick");
            // Each tips line holds the text and the link separated by ";".
            string[] tips = new StreamReader(typeof(MarketWatchForm).Assembly.GetManifestResourceStream("CryptoArbitrageMonitor.src.Resources.tips.txt")).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            LinkLabel tip = Field<LinkLabel>(form, "lblInternet");
            LinkLabel news = Field<LinkLabel>(form, "lblInternet1");
            Assert.Contains(tip.Text + ";" + tip.Links[0].LinkData, tips);
            Assert.StartsWith("http", news.Links[0].LinkData.ToString());
            Close(form);
        });
    }

    [Fact]
    public void ASecondStartReadsTheSavedSetupBackAndConnectsEachExchange()
    {
        OnUiThread(() =>
        {
            MarketWatchForm form = OpenWithSavedSetup();
            var exchanges = Field<List<ExchangeConnector>>(form, "listExchanges");
            var routes = Field<List<QuoteSnapshot>>(form, "listOportunities");

            Assert.Equal(2, exchanges.Count);
            Assert.IsType<ExchangeConnection>(exchanges[0].quoteConnection);
            Assert.IsType<CryptoWebSocketAPI.WebSocketClient>(exchanges[1].quoteConnection);
            Assert.Equal("XBTCUSD", exchanges[0].GetQuoteInstruments()[0].Name);
            // Connected by the constructor alone, with no Connect call.
            Assert.Equal(ConnectionStatus.CONNECTED, (exchanges[0].quoteConnection as ConnectionBase).GetStatus());
            Assert.Single(routes);
            Assert.Equal(2, routes[0].Ticks.Count);
            Close(form);
        });
    }

    [Fact]
    public void StopAndStartDisconnectAndReconnectTheExchangesAndChangeTheTitle()
    {
        OnUiThread(() =>
        {
            MarketWatchForm form = OpenWithSavedSetup();
            var kraken = Field<List<ExchangeConnector>>(form, "listExchanges")[0];
            Assert.EndsWith("(Running)", form.Text);

            // The same button toggles between stopped and running.
            Handle(form, "btnService_Click");
            Assert.EndsWith("(Stopped)", form.Text);
            Assert.Equal(ConnectionStatus.DISCONNECTED, (kraken.quoteConnection as ConnectionBase).GetStatus());

            Handle(form, "btnService_Click");
            Assert.EndsWith("(Running)", form.Text);
            Assert.Equal(ConnectionStatus.CONNECTED, (kraken.quoteConnection as ConnectionBase).GetStatus());
            Close(form);
        });
    }

    [Fact]
    public void FiltersWhileStoppedShowMatchingRecordsAndClearFiltersOrStartShowAllAgain()
    {
        OnUiThread(() =>
        {
            MarketWatchForm form = OpenWithSavedSetup();
            // The filters are exercised while stopped.
            Handle(form, "btnService_Click");
            var records = Field<List<Quote>>(form, "listOfRegisteredOportunities");
            DateTime now = DateTime.Now;
            records.Add(Record("BTC/USD", "Kraken", "Bitstamp", now));
            records.Add(Record("ETH/EUR", "Bitstamp", "Huobi", now.AddHours(-2)));
            DataGridView grid = Field<DataGridView>(form, "dgvDetailAssets");
            ComboBox pair = Field<ComboBox>(form, "cbxFromCrypto");
            ComboBox exchange = Field<ComboBox>(form, "cbxToCrypto");
            var currencies = Field<List<string>>(form, "listToCrypto");
            var names = Field<List<string>>(form, "listFromCrypto");
            currencies.Add("ETH");
            names.Add("Huobi");
            // The data source is set to null first, so the combo rebinds to the grown list instead
            // of keeping its old items.
            pair.DataSource = null;
            pair.DataSource = currencies;
            exchange.DataSource = null;
            exchange.DataSource = names;
            // Both selections are cleared first so only one filter is active at a time.
            pair.SelectedItem = null;
            exchange.SelectedItem = null;
            pair.SelectedItem = "ETH";
            Handle(form, "cbxFilterChanged");
            Assert.Single(grid.Rows);
            Assert.Equal("ETH/EUR", grid.Rows[0].Cells[0].Value);

            pair.SelectedItem = null;
            exchange.SelectedItem = "Kraken";
            Handle(form, "cbxFilterChanged");
            Assert.Equal("BTC/USD", grid.Rows[0].Cells[0].Value);
            Assert.Single(grid.Rows);

            exchange.SelectedItem = null;
            CheckBox from = Field<CheckBox>(form, "ckFInicio");
            // A start one hour back drops the ETH record seen two hours ago.
            Field<DateTimePicker>(form, "dtpFInicio").Value = now.AddHours(-1);
            from.Checked = true;
            Handle(form, "cbxFilterChanged");
            Assert.Single(grid.Rows);
            Assert.Equal("BTC/USD", grid.Rows[0].Cells[0].Value);

            Handle(form, "btnClear_Click");
            Assert.Null(pair.SelectedItem);
            Assert.Equal(2, grid.Rows.Count);

            from.Checked = false;
            pair.SelectedItem = "ETH";
            Handle(form, "cbxFilterChanged");
            Assert.Single(grid.Rows);
            // Starting again shows every record even though ETH is still selected.
            Handle(form, "btnService_Click");
            Assert.Equal(2, grid.Rows.Count);
            Assert.EndsWith("(Running)", form.Text);
            Close(form);
        });
    }
}
