/*
 * Monitors cross-exchange price gaps for currency pairs quoted in USD, EUR or USDT, and keeps a
 * register of the gaps that clear a minimum gain after fees. On start the constructor either
 * reloads the exchanges, instruments and routes saved under archPath, or asks for exchanges and
 * currencies, discovers matching instruments and saves them. After that, connectExchanges starts
 * the quote feeds and a one-second timer drives the work. Each tick compares every pair of quotes
 * within each route and shows the profitable gaps. It merges them into
 * listOfRegisteredOportunities, whose index follows the rows of dgvDetailAssets. When the register
 * reaches maxRecord it is written to a dated CSV file and emptied, and while stopped the register
 * grid can be filtered by pair, exchange and date.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CryptoTrader.Exchange;

/// <summary>
/// Provide function for monitoring arbitrage opportunity for near zero risk trading
/// </summary>
public sealed class MarketWatchForm : Form
{
    /// <summary>
    /// Shown in the window title next to the running state, both here and in btnService_Click.
    /// </summary>
    string version = "1.3.0";
    /// <summary>
    /// One connector per selected exchange that parsed as a SupportedExhanges value, each holding
    /// only the instruments that route building or LoadRoutes enabled.
    /// </summary>
    List<ExchangeConnector> listExchanges = new List<ExchangeConnector>();
    /// <summary>
    /// Routes: one QuoteSnapshot per symbol such as "BTC/USD", holding one SymbolBinding per
    /// exchange that lists it.
    /// </summary>
    List<QuoteSnapshot> listOportunities = new List<QuoteSnapshot>();
    /// <summary>
    /// Register of gains that passed the thresholds, newest first, so index r matches row r of
    /// dgvDetailAssets while that grid is unfiltered.
    /// </summary>
    List<Quote> listOfRegisteredOportunities = new List<Quote>();
    /// <summary>
    /// Selected currency codes; saved to the EXCHANGE file and used to fill the Pair filter combo.
    /// </summary>
    List<string> listToCrypto = new List<string>();
    /// <summary>
    /// Selected exchange names; saved to the ACCOUNT file and used to fill the Exchange filter
    /// combo.
    /// </summary>
    List<string> listFromCrypto = new List<string>();
    /// <summary>
    /// Lines from embedded resources in the form "text;link", shown in the two link labels at the
    /// bottom.
    /// </summary>
    List<string> lstFrases = new List<string>();
    List<string> lstCuentas = new List<string>();
    /// <summary>
    /// Folder for the saved selection: the ACCOUNT, EXCHANGE and OpportunitiesRegister.txt files,
    /// plus one subfolder per exchange holding its Assets file.
    /// </summary>
    string archPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/CryptoArbitrageMonitor/dataHist";
    /// <summary>
    /// Root for the saved register CSV files, which are written into one subfolder per day named
    /// yyyyMMdd.
    /// </summary>
    string recordPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/CryptoArbitrageMonitor/data/opportunities";
    /// <summary>
    /// Seconds between changes of the bottom link texts; with the 1000 ms timer this is roughly
    /// every 60 ticks.
    /// </summary>
    int NumSegsPhrases = 60;
    /// <summary>
    /// Starts at MinValue, so the first tick always changes the link texts.
    /// </summary>
    DateTime lastPhraseTime = DateTime.MinValue;
    /// <summary>
    /// When false, ticks only rotate the link texts and leave the opportunity grid as it was.
    /// </summary>
    bool Running = true;
    /// <summary>
    /// Register size that triggers a write to CSV; also shown in the Records tab title.
    /// </summary>
    int maxRecord = 500;
    bool bSaveOpp = true;

    private Panel pnlLinks;
    private Splitter splBottom;
    private Panel pnlSettings;
    private GroupBox grpThresholds;
    private Label lblUSDT;
    private Splitter splTop;
    private LinkLabel lblInternet;
    private NumericUpDown nfRteUSD;
    private Label lblUSD;
    private NumericUpDown nfRteEUR;
    private Label lblEUR;
    private NumericUpDown nfRteUSDT;
    private LinkLabel lblInternet1;
    private Timer tmTic;
    private GroupBox grpFilters;
    private GroupBox grpDates;
    private DateTimePicker dtpFechaFin;
    private DateTimePicker dtpFInicio;
    private ComboBox cbxToCrypto;
    private Label lblExchange;
    private ComboBox cbxFromCrypto;
    private Label lblPair;
    private Button btnOpenBrowser;
    private Button btnClear;
    private Button btnService;
    private Panel pnlMain;
    private TabControl tabMain;
    private TabPage tabOpportunities;
    private DataGridView dgvOpportunities;
    private DataGridViewTextBoxColumn colPair;
    private DataGridViewTextBoxColumn colBuyAt;
    private DataGridViewTextBoxColumn colSellAt;
    private DataGridViewTextBoxColumn colBuyPrice;
    private DataGridViewTextBoxColumn colSellPrice;
    private DataGridViewTextBoxColumn colSpread;
    private DataGridViewTextBoxColumn colVolume;
    private DataGridViewTextBoxColumn colGain;
    private DataGridViewTextBoxColumn colDate;
    private TabPage tabAssets;
    private DataGridView dgvDetailAssets;
    private DataGridViewTextBoxColumn colRecPair;
    private DataGridViewTextBoxColumn colRecBuyAt;
    private DataGridViewTextBoxColumn colRecSellAt;
    private DataGridViewTextBoxColumn colRecBuyPrice;
    private DataGridViewTextBoxColumn colRecSellPrice;
    private DataGridViewTextBoxColumn colRecSpread;
    private DataGridViewTextBoxColumn colRecVolume;
    private DataGridViewTextBoxColumn colRecGain;
    private DataGridViewTextBoxColumn colRecDuration;
    private CheckBox ckFechaFin;
    private CheckBox ckFInicio;
    private IContainer components = null;

    /// <summary>
    /// Builds the UI first, because the loaders and initContext touch controls and the bound lists.
    /// </summary>
    public MarketWatchForm()
    {
        InitializeComponent();
        //Validate if all directories and files exist
        bool samplesExists = FileExists("OpportunitiesRegister.txt");
        samplesExists = samplesExists && FileExists("ACCOUNT");
        samplesExists = samplesExists && FileExists("EXCHANGE");
        // The saved path is taken only when all three files exist; if any one is missing, the
        // whole selection is made again through the dialog.
        if (samplesExists == true)
        {
            // Order matters: LoadRoutes looks up instruments in listExchanges, so exchanges and
            // their Assets files must be loaded before the routes are read.
            LoadSavedExchanges();
            LoadSavedCurrencies();
            LoadRoutes();
            connectExchanges();
        }
        else
        {
            // If the dialog is cancelled nothing is loaded or saved, and the form runs with empty
            // lists and no routes.
            ExchangeSelectionDialog fr = new ExchangeSelectionDialog();
            if (fr.ShowDialog() == DialogResult.OK)
            {
                ProgressForm fm = new ProgressForm();
                fm.Show();
                //Load all values for Assets filter, Exchange filter and discover matching AssetPairs
                discoverAssets(fr, fm);
                fm.Close();
                // SaveRoutes goes first because it is the one call here that creates archPath, and
                // SaveSelectedExchanges writes ACCOUNT into that folder before creating any
                // subfolder.
                SaveRoutes();
                SaveSelectedExchanges();
                SaveSelectedCurrencies();
                connectExchanges();
            }
        }
        //Load test  phrases
        loadTips(ref lstFrases);
        //Load News
        loadTips(ref lstCuentas, "newslist.txt");
        // Binds the filter combos to the lists filled by either branch above, so it must run after
        // them.
        initContext();
        this.Text = "Crypto Arbitrage v" + this.version + " - (Running)";
        //Start tic
        tmTic.Enabled = true;
    }
    /// <summary>
    /// Validate if file content Samples
    /// </summary>
    /// <param name="FileName">File name to validate</param>
    /// <returns></returns>
    private bool FileExists(string FileName)
    {
        // The name is resolved under archPath and may include a subfolder, as LoadSavedExchanges
        // passes "exchange/Assets".
        bool bReturn = File.Exists(archPath + "/" + FileName);
        return bReturn;
    }
    /// <summary>
    /// Initialize date pickers and filter lists
    /// </summary>
    private void initContext() 
    {
        // The designer leaves CustomFormat unset, so both date pickers get their display format
        // here.
        dtpFechaFin.Format = DateTimePickerFormat.Custom;
        dtpFechaFin.CustomFormat = "dd/MM/yyyy hh:mm:ss";
        dtpFInicio.Format = DateTimePickerFormat.Custom;
        dtpFInicio.CustomFormat = "dd/MM/yyyy hh:mm:ss";
        // listToCrypto holds currencies and feeds the Pair combo; listFromCrypto holds exchanges
        // and feeds the Exchange combo, matching the tests in updateGridOpportunities.
        cbxFromCrypto.DataSource = listToCrypto;
        cbxToCrypto.DataSource = listFromCrypto;
        // Starting with no selection keeps both filters off; updateGridOpportunities treats a null
        // SelectedItem as no filter.
        cbxFromCrypto.SelectedItem = null;
        cbxToCrypto.SelectedItem = null;
    }
    /// <summary>
    /// Connect the quote feeds of all exchanges
    /// </summary>
    private void connectExchanges()
    {
        // Only the quote connection of each connector is opened here, while disconnectExchanges
        // closes all of them through DisconnectConnections.
        Cursor.Current = Cursors.WaitCursor;
        foreach (ExchangeConnector exchg in listExchanges)
        {
            (exchg.quoteConnection as ConnectionBase).Connect();
        }
        Cursor.Current = Cursors.Default;
    }
    /// <summary>
    /// Disconnect all exchanges
    /// </summary>
    private void disconnectExchanges()
    {
        // Runs when the service is stopped and after the form has closed.
        Cursor.Current = Cursors.WaitCursor;
        foreach (ExchangeConnector exchg in listExchanges)
        {
            exchg.DisconnectConnections();
        }
        Cursor.Current = Cursors.Default;
    }
    /// <summary>
    /// Read the selection and discover the assets of every exchange
    /// </summary>
    private void discoverAssets(ExchangeSelectionDialog fr, ProgressForm pFm)
    {
        // Fills listFromCrypto with the checked exchanges and listToCrypto with the checked
        // currencies, in dialog order. Those lists drive the saved files and the filter combos.
        listFromCrypto.Clear();
        for (int k = 0; k < fr.clbExchanges.Items.Count; k++)
        {
            if (fr.clbExchanges.GetItemCheckState(k) == CheckState.Checked)
            {
                listFromCrypto.Add(fr.clbExchanges.Items[k].ToString());
            }
        }
        for (int k = 0; k < fr.clbCurrencies.Items.Count; k++)
        {
            if (fr.clbCurrencies.GetItemCheckState(k) == CheckState.Checked)
            {
                listToCrypto.Add(fr.clbCurrencies.Items[k].ToString());
            }
        }
        // One progress step per selected exchange; BuildTradeRoutes resets the bar for its own
        // pass.
        pFm.pBar.Maximum = listFromCrypto.Count;
        pFm.pBar.Minimum = 0;
        pFm.pBar.Step = 1;
        List<ListingItem> lstAssets = new List<ListingItem>();
        //Determinate the assets that must be load from exchanges
        foreach (string item in listFromCrypto)
        {
            pFm.Text = "Assets: " + item;
            Application.DoEvents();
            ExchangeConnector exch = new ExchangeConnector();
            try
            {
                // A name that is not a SupportedExhanges value is skipped here, yet it stays in
                // listFromCrypto and is written to ACCOUNT; LoadSavedExchanges skips it the same
                // way on reload.
                exch.Exchange = (SupportedExhanges)Enum.Parse(typeof(SupportedExhanges), item);
            }
            catch (Exception ex)
            {
                continue;
            }
            // The same order, API type first and then connections, is used in LoadSavedExchanges.
            exch.DetermineQuoteApiType();
            exch.CreateConnections();
            //Add assets
            listExchanges.Add(exch);
            // lstAssets is reused for each exchange, so it is emptied before LoadCategory fills it
            // with that exchange's listings.
            lstAssets.Clear();
            ListingItem.LoadCategory(item, lstAssets);
            // Instrument ids restart at 1 for each exchange.
            int i = 1;
            foreach (ListingItem itm in lstAssets)
            {
                // Price digits are 2 when the name contains USD in any case and 8 otherwise:
                // "btcusd" gets 2, "ETHBTC" gets 8, and a USDT name also gets 2 because it
                // contains USD.
                int numD = 8;
                int pos = (itm.Name.ToUpper().IndexOf("USD"));
                if (pos != -1)
                {
                    numD = 2;
                }
                Instrument ap = new Instrument(i++,
                itm.Name, 0.0, numD);
                exch.GetQuoteInstruments().Add(ap);
            }
            pFm.pBar.PerformStep();
            Application.DoEvents();
        }
        // Every listed instrument has been added so far; route building keeps only the ones it
        // uses.
        BuildTradeRoutes(pFm);
    }
    /// <summary>
    /// Currencies that are named different in Kraken
    /// </summary>
    private string kRenameCurrency(string currency)
    {
        // Only EUR is mapped, so "EUR" returns "ZEUR" and any other code, such as "BTC", comes
        // back unchanged.
        Dictionary<string, string> names = new Dictionary<string, string>() { { "EUR", "ZEUR" } };
        if (names.ContainsKey(currency))
        {
            return names[currency];
        }
        return currency;
    }
    /// <summary>
    /// Search for similar assets pair for differents
    /// exchanges
    /// </summary>
    /// <param name="assetBase"></param>
    /// <param name="assetQuote"></param>
    /// <param name="exchange"></param>
    /// <returns></returns>
    private Instrument lookForEqual(string assetBase, string assetQuote, ExchangeConnector exchange)
    {
        //Arrange the currencies that is named different depending the exchange 
        if (exchange.Exchange == SupportedExhanges.Kraken) //Name for both currencies are different
        {
            // On Kraken both sides are renamed, so EUR as base or as quote becomes ZEUR before the
            // key is built.
            assetBase = kRenameCurrency(assetBase);
            assetQuote = kRenameCurrency(assetQuote);
        }
        string exchangeKey = Utilities3.GetExchangeKey(exchange);
        // The "base/quote" text is turned into that exchange's own pair naming before lookup.
        string pairKey = Utilities3.ReplaceTokensFromPair(assetBase + "/" + assetQuote, exchangeKey);
        // Exact, case-sensitive match on Name; returns null when the exchange has no such
        // instrument.
        Instrument assetData = exchange.GetQuoteInstruments().FirstOrDefault(item => item.Name == pairKey);
        return assetData;
    }
    /// <summary>
    /// Builds every symbol "currency/stable" for the stables USD, EUR and USDT, and finds it on
    /// each exchange. It keeps the symbol as a route only when at least two exchanges list it.
    /// Example: with currencies BTC and USD, the stable USD gives only "BTC/USD", because "USD/USD"
    /// is skipped, and the stable EUR gives "BTC/EUR" and "USD/EUR".
    /// </summary>
    public void BuildTradeRoutes(ProgressForm pFm)
    {
        Instrument retBuy=null;
        //Generate all opportunities
        string[] stables = { "USD", "EUR", "USDT"};
        // One step per currency and stable, which is three steps per currency.
        pFm.pBar.Maximum = this.listToCrypto.Count * stables.Length;
        pFm.pBar.Minimum = 0;
        pFm.pBar.Step = 1;
        //First analize USD, EUR and USDT
        foreach (string fcry in stables)
        {
            foreach (String qte in listToCrypto)
            {
                // A currency is never paired with itself.
                if (qte == fcry) { continue; }
                QuoteSnapshot otd = new QuoteSnapshot();
                otd.Symbol = qte + "/" + fcry;
                pFm.Text = "Oportunity: " + otd.Symbol;
                Application.DoEvents();
                foreach (ExchangeConnector exchange in this.listExchanges)
                {
                    retBuy = lookForEqual(qte, fcry, exchange);
                    if (retBuy != null)
                    {
                        otd.Ticks.Add(new SymbolBinding(exchange, retBuy));
                        // Every instrument that is found is enabled, even when the symbol ends up
                        // on one exchange only and is not kept, so such instruments survive the
                        // purge below.
                        retBuy.Enabled = true;
                    }
                }
                pFm.pBar.PerformStep();
                Application.DoEvents();
                // A route needs quotes from two exchanges to compare, so single-exchange symbols
                // are dropped.
                if (otd.Ticks.Count > 1)
                {
                    // Adds the symbol only if no route with the same text exists yet, so
                    // duplicates are avoided even if a currency appears twice in listToCrypto.
                    if (this.listOportunities.Count(delegate(QuoteSnapshot t)
                    {
                        return t.Symbol == qte + "/" + fcry;
                    }) == 0)
                    {
                        this.listOportunities.Add(otd);
                    }
                }
            }
        }
        //Remove all assets that are not used
        foreach (ExchangeConnector exchange in this.listExchanges)
        {
            // Drops instruments no route touched, so only the enabled ones are written to Assets
            // files and used later.
            exchange.GetQuoteInstruments().RemoveAll(item => !item.Enabled);
        }
    } 
    /// <summary>
    /// Writes one line per route: the symbol, then "exchange,instrument;" for each binding, as in
    /// "BTC/USD;Kraken,NAME1;Other,NAME2;". The trailing ";" leaves an empty last field that
    /// LoadRoutes skips.
    /// </summary>
    public void SaveRoutes()
    {
        //Save settings
        string text = String.Empty;
        StringBuilder csvtext = new StringBuilder();
        //Save Assets
        text = String.Empty;
        foreach (QuoteSnapshot o in this.listOportunities)
        {
            text = o.Symbol + ";";
            foreach (SymbolBinding o2 in o.Ticks)
            {
                text = (text + o2.Feed.Exchange.ToString() + "," + o2.Symbol.Name + ";");
            }
            csvtext.AppendLine(text);
        }
        // Creates archPath if needed; the other save methods rely on this having run first.
        Directory.CreateDirectory(archPath);
        File.WriteAllText(archPath + "/" + "OpportunitiesRegister.txt", csvtext.ToString());
    }
    /// <summary>
    /// Load opportunities from file
    /// </summary>
    public void LoadRoutes()
    {
        // Needs listExchanges already loaded, because bindings are resolved against those
        // connectors and their saved instruments.
        bool ret = FileExists("OpportunitiesRegister.txt");
        if (ret == true)
        {
            string[] Txt = File.ReadAllLines(archPath + "/" + "OpportunitiesRegister.txt", Encoding.ASCII);
            foreach (string s in Txt)
            {
                String[] valores = s.Split(';');
                QuoteSnapshot oD = new QuoteSnapshot();
                // The first field is the symbol and every later non-empty field is one
                // "exchange,instrument" binding.
                oD.Symbol = valores[0];
                for (int i = 1; i < valores.Length; i++)
                {
                    // Skips the empty field produced by the trailing ";" of each saved line.
                    if (valores[i] == String.Empty) { continue; }
                    String Exc = (valores[i].Split(','))[0];
                    String Asst = (valores[i].Split(','))[1];
                    foreach (ExchangeConnector exchange in this.listExchanges)
                    {
                        // Matches by the enum name written in SaveRoutes; a binding whose exchange
                        // is no longer loaded is left out of the route.
                        if (exchange.Exchange.ToString() == Exc)
                        {
                            Instrument assetData = exchange.GetQuoteInstruments().FindByName(Asst, false);
                            oD.Ticks.Add(new SymbolBinding(exchange, assetData));
                            assetData.Enabled = true;
                        }
                    }
                }
                // Routes are added as read, with no check on duplicates or on how many bindings
                // survived.
                this.listOportunities.Add(oD);
            }
        }
    }
    /// <summary>
    /// Save active exchanges
    /// </summary>
    public void SaveSelectedExchanges()
    {
        //Save settings
        string sep = "\n";
        //Save Exchanges
        //Se the list of exchanges that want to be monitored
        File.WriteAllText(archPath + "/" + "ACCOUNT", String.Join(sep, listFromCrypto));
        // By this point ACCOUNT holds the exchange names, one per line; each exchange then gets an
        // Assets file with one "UnicId,Name,NumDigits" line per kept instrument.
        string Exchgs = string.Empty;
        int i = 0;
        foreach (ExchangeConnector E in listExchanges)
        {
            Exchgs = String.Empty;
            for (i = 0; i < E.GetQuoteInstruments().Count; i++)
            {
                // Example line: "3,NAME,2" followed by a newline.
                Exchgs = Exchgs + E.GetQuoteInstruments()[i].UnicId + "," + E.GetQuoteInstruments()[i].Name + "," + E.GetQuoteInstruments()[i].NumDigits + sep;
            }
            // Creating the exchange subfolder also creates archPath if it is missing, but only
            // after ACCOUNT has already been written.
            Directory.CreateDirectory(archPath + "/" + E.Exchange.ToString());
            File.WriteAllText(archPath + "/" + E.Exchange.ToString() + "/" + "Assets", Exchgs, Encoding.ASCII);
        }
    }
    /// <summary>
    /// Save active currencies
    /// </summary>
    public void SaveSelectedCurrencies()
    {
        string sep = "\n";
        // Currency codes one per line, read back by LoadSavedCurrencies.
        File.WriteAllText(archPath + "/" + "EXCHANGE", String.Join(sep, listToCrypto));
    }
    /// <summary>
    /// Load active exchanges
    /// </summary>
    public void LoadSavedExchanges()
    {
        // Rebuilds both listFromCrypto and listExchanges from scratch, so calling it again does
        // not duplicate connectors.
        listFromCrypto.Clear();
        if (FileExists("ACCOUNT") == true)
        {
            string[] exchanges = File.ReadAllLines(archPath + "/" + "ACCOUNT", Encoding.ASCII);
            foreach (string itm in exchanges)
            {
                listFromCrypto.Add(itm);
            }
        }
        ExchangeConnector nuevo;
        listExchanges.Clear();
        //Se the list of exchanges that want to be monitored
        foreach (string S in listFromCrypto)
        {
            nuevo = new ExchangeConnector();
            try
            {
                // Lines that do not parse as SupportedExhanges, including a blank line, are
                // skipped and get no connector.
                nuevo.Exchange = (SupportedExhanges)Enum.Parse(typeof(SupportedExhanges), S);
            }
            catch (Exception ex)
            {
                continue;
            }
            nuevo.DetermineQuoteApiType();
            nuevo.CreateConnections();
            // An exchange without an Assets file is still added, but with no instruments, so no
            // route can bind to it.
            if (FileExists(S + "/" + "Assets") == true)
            {
                nuevo.GetQuoteInstruments().LoadFromFile(archPath + "/" + S + "/" + "Assets",true);
            }
            listExchanges.Add(nuevo);
        }
    }
    /// <summary>
    /// Load active currencies
    /// </summary>
    public void LoadSavedCurrencies()
    {
        // Replaces the currency list with the lines of EXCHANGE; if the file is missing, the list
        // stays empty.
        listToCrypto.Clear();
        if (FileExists("EXCHANGE") == true)
        {
            string[] currencies = File.ReadAllLines(archPath + "/" + "EXCHANGE", Encoding.ASCII);
            foreach (string itm in currencies)
            {
                listToCrypto.Add(itm);
            }
        }
    }
    /// <summary>
    /// Load test  phrases
    /// </summary>
    /// <param name="pList">Tips from file</param>
    private void loadTips(ref List<string> pList, string pFileName= "tips.txt")
    {
        // Split takes "\r\n" as two separate separator characters and drops empty entries, so
        // "a\r\n\r\nb" gives "a" and "b", and files with only "\n" endings split the same way.
        String CrLf = "\r\n";
        Stream stream = null;
        StreamReader rdr = null;
        // Single requires exactly one manifest resource whose name ends with pFileName; none or
        // several make it throw, and that happens inside the constructor.
        Assembly assem = 
            Assembly.GetExecutingAssembly();
        //Resource required
        string resName = ResourceLister.GetResourceNames(assem)
            .Single(str => str.EndsWith(pFileName));
        //Get stream resource
        stream = assem.GetManifestResourceStream(resName);
        try
        {
            rdr = new StreamReader(stream);

            // Entries are appended, so existing items in pList are kept.
            string CSVtext = rdr.ReadToEnd();
            //Separate content based in CrLf
            string[] valores =
                CSVtext.Split(CrLf.ToCharArray(),
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string item in valores)
            {
                pList.Add(item);
            }
        }
        finally
        {
            // Disposes the reader and then the stream in finally, so both are released even if
            // reading fails.
            if (rdr != null) { rdr.Dispose(); }
            if (stream != null) { stream.Dispose(); }
        }
    }
    /// <summary>
    /// Runs every second. It first rotates the bottom link texts when NumSegsPhrases has passed,
    /// then, while running, recomputes every profitable gap from the current quotes into
    /// dgvOpportunities and passes each one to the register.
    /// </summary>
    private void tmTic_Tick(object sender, EventArgs e)
    {
        //Change internet visual links
        if ((DateTime.Now - lastPhraseTime).TotalSeconds > NumSegsPhrases)
        {
            try
            {
                // Picks one random line from each list; an empty list, or a line without a ";"
                // link part, throws and is absorbed by the catch below.
                Random rand = new Random();
                int valIndx = rand.Next(lstFrases.Count);
                int itmIndx = rand.Next(lstCuentas.Count);
                // Field 0 is the text shown and field 1 is stored as the link data that
                // lblInternet_LinkClicked opens.
                string[] valores = lstFrases[valIndx].Split(';');
                lblInternet.Text = valores[0];
                lblInternet.Links.Clear();
                lblInternet.Links.Add(0, 0, valores[1]);
                // Centres the label in the form: with Width 1244 and a label 462 wide, Left = 622
                // - 231 = 391.
                lblInternet.Left = (int)((Width / 2.0) - (lblInternet.Width / 2.0));
                string[] valores1 = lstCuentas[itmIndx].Split(';');
                lblInternet1.Text = valores1[0];
                lblInternet1.Links.Clear();
                lblInternet1.Links.Add(0, 0, valores1[1]);
                lblInternet1.Left = (int)((Width / 2.0) - (lblInternet1.Width / 2.0));
            }
            catch (Exception ex)
            {

            }
            // Set even when the update failed, so a bad line is retried only after the next
            // interval.
            lastPhraseTime = DateTime.Now;
        }

        if (Running == false)
        {

        }
        else
        {
            // These values carry over between pairs, so VvV is reset for each pair and only the
            // branch that fills them can make it positive.
            double priceBuy = 0;
            double priceSell = 0;
            double vT = 0;
            double Rt = 0;
            double VvV = 0;
            // Fee rate of 0.2% charged on each side of the trade.
            double Porcfee = 0.002;
            String ExchBuy = String.Empty;
            String ExcgSell = String.Empty;
            // The live grid is rebuilt from nothing on every tick, so it shows only the gaps found
            // in this tick.
            dgvOpportunities.Rows.Clear();
            for (int k = 0; k < listOportunities.Count; k++)
            {
                //Avoid reverse opports
                if (listOportunities[k].Symbol.IndexOf("USD/") >= 0) { continue; }
                //Avoid reverse opports
                if (listOportunities[k].Symbol.IndexOf("EUR/") >= 0) { continue; }
                // Each unordered pair of exchanges in a route is compared once; with three
                // bindings that is (0,1), (0,2) and (1,2).
                for (int i = 0; i < listOportunities[k].Ticks.Count - 1; i++)
                {
                    for (int j = i + 1; j < listOportunities[k].Ticks.Count; j++)
                    {
                        Instrument secBuy = listOportunities[k].Ticks[i].Symbol;
                        Instrument secSell = listOportunities[k].Ticks[j].Symbol;
                        // A binding may hold a null instrument when it was loaded from a saved
                        // route that named an unknown instrument.
                        if (secBuy == null || secSell == null) { continue; }
                        if (!secBuy.HasValidQuote() || !secSell.HasValidQuote()) { continue; }
                        VvV = 0;
                        // The exchange at i bids above the ask at j: buy at j and sell at i.
                        // Example: bid 101 size 2, ask 100 size 3 gives vT = 2, Rt = 1 and VvV = 2
                        // - 0.002*2*100 - 0.002*2*101 = 1.196.
                        if (secBuy.bidPrice > secSell.askPrice)
                        {
                            priceBuy = secSell.askPrice;
                            priceSell = secBuy.bidPrice;
                            vT = Math.Min(secBuy.bidSize, secSell.askSize);
                            Rt = secBuy.bidPrice - secSell.askPrice;
                            ExchBuy = listOportunities[k].Ticks[j].Feed.Exchange.ToString();
                            ExcgSell = listOportunities[k].Ticks[i].Feed.Exchange.ToString();
                            //Calculate operation cost in amount.
                            VvV = Rt * vT - Porcfee * vT * priceBuy - Porcfee * vT * priceSell;
                        }
                        else if (secSell.bidPrice > secBuy.askPrice)
                        {
                            // The mirror case, where the exchange at j bids above the ask at i:
                            // buy at i and sell at j. If neither bid crosses the other ask, VvV
                            // stays 0 and nothing is shown.
                            priceBuy = secBuy.askPrice;
                            priceSell = secSell.bidPrice;
                            vT = Math.Min(secSell.bidSize, secBuy.askSize);
                            Rt = secSell.bidPrice - secBuy.askPrice;
                            ExchBuy = listOportunities[k].Ticks[i].Feed.Exchange.ToString();
                            ExcgSell = listOportunities[k].Ticks[j].Feed.Exchange.ToString();
                            //Calculate operation cost in amount.
                            VvV = Rt * vT - Porcfee * vT * priceBuy - Porcfee * vT * priceSell;
                        }
                        //Show only oportunities with gains
                        if (VvV > 0)
                        {
                            //Conditions to register opports
                            bool bCondition = false;
                            // Each pair is held to the threshold of its own quote currency.
                            if (listOportunities[k].Symbol.EndsWith("/USD") && VvV > (double)nfRteUSD.Value)
                            {
                                // EndsWith keeps a "/USDT" symbol out of this branch, so it falls
                                // through to the USDT threshold below. Thresholds are strict, so a
                                // gain equal to the setting is not recorded.
                                bCondition = true;
                            }
                            else if (listOportunities[k].Symbol.IndexOf("/EUR") != -1 && VvV > (double)nfRteEUR.Value)
                            {
                                bCondition = true;
                            }
                            else if (listOportunities[k].Symbol.IndexOf("/USDT") != -1 && VvV > (double)nfRteUSDT.Value)
                            {
                                bCondition = true;
                            }
                            if (bCondition == true)
                            {
                                // Venue is the exchange to buy on and Provider the exchange to
                                // sell on. BidPrice holds the buy price, which is the ask taken,
                                // and AskPrice holds the sell price.
                                Quote OppDef = new Quote();
                                OppDef.Pair = listOportunities[k].Symbol;
                                OppDef.Venue = ExchBuy;
                                OppDef.Provider = ExcgSell;
                                OppDef.BidPrice = priceBuy;
                                OppDef.AskPrice = priceSell;
                                OppDef.Rate = Rt;
                                OppDef.Volume = vT;
                                OppDef.Pips = VvV;
                                OppDef.Timestamp = DateTime.Now;
                                OppDef.LastSeen = DateTime.Now;
                                // The register is updated before the live grid row is added, so
                                // the Records tab can change on every tick while the service runs.
                                addToRegister(OppDef);
                                //AddToGrid
                                dgvOpportunities.Rows.Add(OppDef.ToFields());
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Register an opportunity, merging it with a known one when possible
    /// </summary>
    private void addToRegister(Quote pOpp)
    {
        // Merges pOpp into the first register entry that both MatchesKey and TryMerge accept, and
        // refreshes that entry's grid row in place. Otherwise it inserts pOpp as a new record at
        // the top. Afterwards it writes the register to CSV once it holds maxRecord entries or
        // more.
        bool bFound = false;
        for (int r = 0; r < listOfRegisteredOportunities.Count; r++)
        {
            // The row index r is used for the grid, which holds only while dgvDetailAssets lists
            // the register unfiltered and in the same order.
            if (listOfRegisteredOportunities[r].MatchesKey(pOpp) && listOfRegisteredOportunities[r].TryMerge(pOpp))
            {
                bFound = true;
                try
                {
                    Quote reg = listOfRegisteredOportunities[r];
                    // Columns 3 to 8 are refreshed from the merged entry; the pair and both
                    // exchanges in columns 0 to 2 are left as they are.
                    dgvDetailAssets.Rows[r].Cells[3].Value = reg.BidPrice.ToString("0.########");
                    dgvDetailAssets.Rows[r].Cells[4].Value = reg.AskPrice.ToString("0.########");
                    dgvDetailAssets.Rows[r].Cells[5].Value = reg.Rate.ToString("0.########");
                    // Volume is labelled with the base currency and gain with the quote currency:
                    // for "BTC/USD" it shows "0.5 BTC" and "1.2 USD".
                    dgvDetailAssets.Rows[r].Cells[6].Value = reg.Volume.ToString("0.####") + " " + reg.Pair.Split('/')[0];
                    dgvDetailAssets.Rows[r].Cells[7].Value = reg.Pips.ToString("0.##") + " " + reg.Pair.Split('/')[1];
                    // Shows only the minute and second parts of the span since first seen,
                    // followed by the first-seen time, so 2 min 5 s shows "2m 5s" and the time.
                    dgvDetailAssets.Rows[r].Cells[8].Value = (reg.LastSeen - reg.Timestamp).Minutes.ToString() + "m "
                        + (reg.LastSeen - reg.Timestamp).Seconds.ToString() + "s "
                        + reg.Timestamp.ToString("HH:mm:ss");
                }
                catch (Exception ex)
                {

                }
                break;
            }
        }
        if (bFound == false)
        {
            // Newest at index 0 in both the list and the grid, which keeps list index and grid row
            // aligned.
            listOfRegisteredOportunities.Insert(0, pOpp);
            dgvDetailAssets.Rows.Insert(0, pOpp.ToSummaryFields());
            //Update tab text
            tabAssets.Text = "Records: " + listOfRegisteredOportunities.Count + "/" + maxRecord + " max";
        }
        //Try to save when require
        if (listOfRegisteredOportunities.Count >= maxRecord && bSaveOpp == true) 
        {
            // The CSV starts with a fixed header line, then one Serialize line per record, newest
            // first.
            StringBuilder csvCont = new StringBuilder("Exchanges,BestAsk,BestBid,PriceAsk,PriceBid,GainAmount,Gainpercen,dtExecute,dtFinish");
            csvCont.AppendLine();
            for (int i = 0; i < listOfRegisteredOportunities.Count;i++)
            {
                csvCont.AppendLine(listOfRegisteredOportunities[i].Serialize());
            }
            // Records go into a folder named after today's date, and a failure to create it is
            // absorbed here.
            if (Directory.Exists(recordPath + "/" + DateTime.Now.ToString("yyyyMMdd")) == false)
            {
                try
                {
                    Directory.CreateDirectory(recordPath + "/" + DateTime.Now.ToString("yyyyMMdd"));
                }
                catch (Exception ex)
                {

                }
            }
            // The file is named after the last list entry, which is the oldest record because new
            // ones are inserted at index 0.
            String fqn = recordPath + "/"
                + DateTime.Now.ToString("yyyyMMdd")
                + "/Record" + listOfRegisteredOportunities[listOfRegisteredOportunities.Count - 1].Timestamp.ToString("yyyyMMdd_hhmmss") + ".csv";
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // The list is cleared only once the file is written, so a failed write keeps the
                // records and the next registration saves them again.
                File.WriteAllText(fqn, csvCont.ToString());
                listOfRegisteredOportunities.Clear();
            }
            catch (Exception ex)
            {

            }
            // Resets the cursor whether or not the write succeeded.
            Cursor.Current = Cursors.Default;
        }
    }
    private void MainFrm_FormClosed(object sender, FormClosedEventArgs e)
    {
        // Stops the exchange connections once the window is closed.
        disconnectExchanges();
    }
    private void lblInternet_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        // Opens the link data of the first link on whichever label was clicked.
        LinkLabel l = sender as LinkLabel;
        string fn = l.Links[0].LinkData.ToString();
        System.Diagnostics.Process.Start(fn);
    }
    private void btnService_Click(object sender, EventArgs e)
    {
        // Toggles the service. Stopping disconnects the feeds and freezes the live grid; starting
        // clears the filters and reconnects.
        if (this.Running == true)
        {
            btnService.Text = "Start";
            this.Running = false;
            this.Text = "Crypto Arbitrage v"+ this.version +" - (Stopped)";
            disconnectExchanges();
        }
        else
        {
            btnService.Text = "Stop";
            // Filters are reset, and a grid filtered while stopped shows every record again,
            // before connecting again.
            refreshOpportunities();
            // Must follow refreshOpportunities, which rebuilds the register grid only while
            // Running is false.
            this.Running = true;
            this.Text = "Crypto Arbitrage v" + this.version + " - (Running)";
            connectExchanges();
        }
    }
    /// <summary>
    /// Wired to pnlMain.Paint and does nothing.
    /// </summary>
    private void pcbSimbol_Paint(object sender, PaintEventArgs e)
    {

    }
    private void btnOpenBrowser_Click(object sender, EventArgs e)
    {
        try
        {
            // Opens the record folder, which exists only after the first CSV save; errors from
            // Process.Start are absorbed.
            System.Diagnostics.Process.Start(recordPath);
        }

        catch (Exception ex)
        {

        }
    }
    /// <summary>
    /// Reapplies all filters to the register grid; the filters are combined with AND.
    /// </summary>
    private void updateGridOpportunities()
    {
        // Filtering is only applied while stopped, because live merges write grid rows by their
        // register index; while running the filters are cleared instead.
        if (this.Running == true)
        {
            MessageBox.Show("Service must be stopped");
            refreshOpportunities();
        }
        else
        {
            dgvDetailAssets.Rows.Clear();
            for (int i = 0; i < listOfRegisteredOportunities.Count; i++)
            {
                // The pair filter is a substring test on the symbol, so "BTC" keeps both "BTC/USD"
                // and "BTC/EUR".
                if ((cbxFromCrypto.SelectedItem != null)
                && (listOfRegisteredOportunities[i].Pair.IndexOf(cbxFromCrypto.SelectedItem.ToString()) == -1))
                {
                    continue;
                }
                // The exchange filter keeps a record when either the buy or the sell exchange
                // contains the selected name.
                if ((cbxToCrypto.SelectedItem != null)
                && ((listOfRegisteredOportunities[i].Venue.IndexOf(cbxToCrypto.SelectedItem.ToString()) == -1)
                && ((listOfRegisteredOportunities[i].Provider.IndexOf(cbxToCrypto.SelectedItem.ToString()) == -1))))
                {
                    continue;
                }
                // Each date bound applies only while its check box is ticked, and a record exactly
                // on a bound is kept.
                if (ckFInicio.Checked == true && listOfRegisteredOportunities[i].Timestamp < dtpFInicio.Value)
                {
                    continue;
                }
                if (ckFechaFin.Checked == true && listOfRegisteredOportunities[i].Timestamp > dtpFechaFin.Value)
                {
                    continue;
                }
                dgvDetailAssets.Rows.Add(listOfRegisteredOportunities[i].ToSummaryFields());
            }
        }
    }
    /// <summary>
    /// Clear the filters and show all registered opportunities
    /// </summary>
    private void refreshOpportunities()
    {
        // Only the combo filters are cleared; the date check boxes keep their state.
        cbxFromCrypto.SelectedItem = null;
        cbxToCrypto.SelectedItem = null;
        // Rebuilds only when stopped and the grid shows fewer rows than the register, that is,
        // when a filter has hidden some records.
        if (dgvDetailAssets.Rows.Count < listOfRegisteredOportunities.Count && this.Running == false)
        {
            dgvDetailAssets.Rows.Clear();
            for (int i = 0; i < listOfRegisteredOportunities.Count; i++)
            {
                dgvDetailAssets.Rows.Add(listOfRegisteredOportunities[i].ToSummaryFields());
            }
        }
    }
    private void btnClear_Click(object sender, EventArgs e)
    {
        refreshOpportunities();
    }
    /// <summary>
    /// Wired to both combos' SelectionChangeCommitted and to the Click of both date check boxes.
    /// </summary>
    private void cbxFilterChanged(object sender, EventArgs e)
    {
        updateGridOpportunities();
    }
    /// <summary>
    /// Changing a date refilters only if its bound is active; ticking the check box refilters
    /// through cbxFilterChanged.
    /// </summary>
    private void dtpFInicio_ValueChanged(object sender, EventArgs e)
    {
        if(ckFInicio.Checked == true){
            updateGridOpportunities();
        }
    }
    private void dtpFechaFin_ValueChanged(object sender, EventArgs e)
    {
        if(ckFechaFin.Checked == true){
            updateGridOpportunities();
        }
    }
    private void MainFrm_FormClosing(object sender, FormClosingEventArgs e)
    {

    }
    /// <summary>
    /// Wired to the form's SizeChanged, so both link labels are centred again after a resize.
    /// </summary>
    private void svDelay_ValueChanged(object sender, EventArgs e)
    {
        lblInternet.Left = (int)((Width / 2.0) - (lblInternet.Width / 2.0));
        lblInternet1.Left = (int)((Width / 2.0) - (lblInternet1.Width / 2.0));
    }

    /// <summary>
    /// Wired to the form's Load event and does nothing.
    /// </summary>
    private void DailyCheckFrm_Load(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Disposes the designer container, which owns the timer, and then the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout: the tab panel fills the top, and settings and links are docked at the
    /// bottom with splitters between them. The timer ticks every 1000 ms but stays off until the
    /// constructor enables it. Each threshold box sets the minimum gain, in its own quote currency,
    /// that a gap must exceed to be recorded; USD starts at 500 with two decimals.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
        DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
        DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
        ComponentResourceManager resources = new ComponentResourceManager(typeof(MarketWatchForm));
        this.pnlLinks = new Panel();
        this.lblInternet1 = new LinkLabel();
        this.lblInternet = new LinkLabel();
        this.splBottom = new Splitter();
        this.pnlSettings = new Panel();
        this.btnService = new Button();
        this.grpFilters = new GroupBox();
        this.grpDates = new GroupBox();
        this.ckFechaFin = new CheckBox();
        this.ckFInicio = new CheckBox();
        this.btnClear = new Button();
        this.btnOpenBrowser = new Button();
        this.dtpFechaFin = new DateTimePicker();
        this.dtpFInicio = new DateTimePicker();
        this.cbxToCrypto = new ComboBox();
        this.lblExchange = new Label();
        this.cbxFromCrypto = new ComboBox();
        this.lblPair = new Label();
        this.grpThresholds = new GroupBox();
        this.nfRteUSD = new NumericUpDown();
        this.lblUSD = new Label();
        this.nfRteEUR = new NumericUpDown();
        this.lblEUR = new Label();
        this.nfRteUSDT = new NumericUpDown();
        this.lblUSDT = new Label();
        this.splTop = new Splitter();
        this.tmTic = new Timer(this.components);
        this.pnlMain = new Panel();
        this.tabMain = new TabControl();
        this.tabOpportunities = new TabPage();
        this.dgvOpportunities = new DataGridView();
        this.colPair = new DataGridViewTextBoxColumn();
        this.colBuyAt = new DataGridViewTextBoxColumn();
        this.colSellAt = new DataGridViewTextBoxColumn();
        this.colBuyPrice = new DataGridViewTextBoxColumn();
        this.colSellPrice = new DataGridViewTextBoxColumn();
        this.colSpread = new DataGridViewTextBoxColumn();
        this.colVolume = new DataGridViewTextBoxColumn();
        this.colGain = new DataGridViewTextBoxColumn();
        this.colDate = new DataGridViewTextBoxColumn();
        this.tabAssets = new TabPage();
        this.dgvDetailAssets = new DataGridView();
        this.colRecPair = new DataGridViewTextBoxColumn();
        this.colRecBuyAt = new DataGridViewTextBoxColumn();
        this.colRecSellAt = new DataGridViewTextBoxColumn();
        this.colRecBuyPrice = new DataGridViewTextBoxColumn();
        this.colRecSellPrice = new DataGridViewTextBoxColumn();
        this.colRecSpread = new DataGridViewTextBoxColumn();
        this.colRecVolume = new DataGridViewTextBoxColumn();
        this.colRecGain = new DataGridViewTextBoxColumn();
        this.colRecDuration = new DataGridViewTextBoxColumn();
        this.pnlLinks.SuspendLayout();
        this.pnlSettings.SuspendLayout();
        this.grpFilters.SuspendLayout();
        this.grpDates.SuspendLayout();
        this.grpThresholds.SuspendLayout();
        ((ISupportInitialize)(this.nfRteUSD)).BeginInit();
        ((ISupportInitialize)(this.nfRteEUR)).BeginInit();
        ((ISupportInitialize)(this.nfRteUSDT)).BeginInit();
        this.pnlMain.SuspendLayout();
        this.tabMain.SuspendLayout();
        this.tabOpportunities.SuspendLayout();
        ((ISupportInitialize)(this.dgvOpportunities)).BeginInit();
        this.tabAssets.SuspendLayout();
        ((ISupportInitialize)(this.dgvDetailAssets)).BeginInit();
        this.SuspendLayout();
        // 
        // pnlLinks
        // 
        this.pnlLinks.BorderStyle = BorderStyle.Fixed3D;
        this.pnlLinks.Controls.Add(this.lblInternet1);
        this.pnlLinks.Controls.Add(this.lblInternet);
        this.pnlLinks.Dock = DockStyle.Bottom;
        this.pnlLinks.Location = new Point(0, 604);
        this.pnlLinks.Margin = new Padding(4, 4, 4, 4);
        this.pnlLinks.Name = "pnlLinks";
        this.pnlLinks.Size = new Size(1244, 132);
        this.pnlLinks.TabIndex = 2;
        // 
        // lblInternet1
        // 
        this.lblInternet1.AutoSize = true;
        this.lblInternet1.Font = new Font("Microsoft Sans Serif", 18.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
        this.lblInternet1.Location = new Point(321, 84);
        this.lblInternet1.Margin = new Padding(4, 0, 4, 0);
        this.lblInternet1.Name = "lblInternet1";
        this.lblInternet1.Size = new Size(462, 35);
        this.lblInternet1.TabIndex = 1;
        this.lblInternet1.TabStop = true;
        this.lblInternet1.Text = "lblInternet1";
        this.lblInternet1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lblInternet_LinkClicked);
        // 
        // lblInternet
        // 
        this.lblInternet.AutoSize = true;
        this.lblInternet.Font = new Font("Microsoft Sans Serif", 18.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
        this.lblInternet.Location = new Point(71, 18);
        this.lblInternet.Margin = new Padding(4, 0, 4, 0);
        this.lblInternet.Name = "lblInternet";
        this.lblInternet.Size = new Size(925, 35);
        this.lblInternet.TabIndex = 0;
        this.lblInternet.TabStop = true;
        this.lblInternet.Text = "lblInternet";
        this.lblInternet.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lblInternet_LinkClicked);
        // 
        // splBottom
        // 
        this.splBottom.Dock = DockStyle.Bottom;
        this.splBottom.Location = new Point(0, 600);
        this.splBottom.Margin = new Padding(4, 4, 4, 4);
        this.splBottom.Name = "splBottom";
        this.splBottom.Size = new Size(1244, 4);
        this.splBottom.TabIndex = 3;
        this.splBottom.TabStop = false;
        // 
        // pnlSettings
        // 
        this.pnlSettings.Controls.Add(this.btnService);
        this.pnlSettings.Controls.Add(this.grpFilters);
        this.pnlSettings.Controls.Add(this.grpThresholds);
        this.pnlSettings.Dock = DockStyle.Bottom;
        this.pnlSettings.Location = new Point(0, 483);
        this.pnlSettings.Margin = new Padding(4, 4, 4, 4);
        this.pnlSettings.Name = "pnlSettings";
        this.pnlSettings.Size = new Size(1244, 117);
        this.pnlSettings.TabIndex = 4;
        // 
        // btnService
        // 
        this.btnService.Location = new Point(195, 78);
        this.btnService.Margin = new Padding(4, 4, 4, 4);
        this.btnService.Name = "btnService";
        this.btnService.Size = new Size(100, 28);
        this.btnService.TabIndex = 3;
        this.btnService.Text = "Stop";
        this.btnService.UseVisualStyleBackColor = true;
        this.btnService.Click += new EventHandler(this.btnService_Click);
        // 
        // grpFilters
        // 
        this.grpFilters.Controls.Add(this.grpDates);
        this.grpFilters.Controls.Add(this.cbxToCrypto);
        this.grpFilters.Controls.Add(this.lblExchange);
        this.grpFilters.Controls.Add(this.cbxFromCrypto);
        this.grpFilters.Controls.Add(this.lblPair);
        this.grpFilters.Location = new Point(491, 7);
        this.grpFilters.Margin = new Padding(4, 4, 4, 4);
        this.grpFilters.Name = "grpFilters";
        this.grpFilters.Padding = new Padding(4, 4, 4, 4);
        this.grpFilters.Size = new Size(685, 102);
        this.grpFilters.TabIndex = 2;
        this.grpFilters.TabStop = false;
        this.grpFilters.Text = "Filters";
        // 
        // grpDates
        // 
        this.grpDates.Controls.Add(this.ckFechaFin);
        this.grpDates.Controls.Add(this.ckFInicio);
        this.grpDates.Controls.Add(this.btnClear);
        this.grpDates.Controls.Add(this.btnOpenBrowser);
        this.grpDates.Controls.Add(this.dtpFechaFin);
        this.grpDates.Controls.Add(this.dtpFInicio);
        this.grpDates.Location = new Point(255, 17);
        this.grpDates.Margin = new Padding(4, 4, 4, 4);
        this.grpDates.Name = "grpDates";
        this.grpDates.Padding = new Padding(4, 4, 4, 4);
        this.grpDates.Size = new Size(423, 78);
        this.grpDates.TabIndex = 4;
        this.grpDates.TabStop = false;
        this.grpDates.Text = "Date";
        // 
        // ckFechaFin
        // 
        this.ckFechaFin.AutoSize = true;
        this.ckFechaFin.Location = new Point(8, 47);
        this.ckFechaFin.Margin = new Padding(4, 4, 4, 4);
        this.ckFechaFin.Name = "ckFechaFin";
        this.ckFechaFin.Size = new Size(40, 20);
        this.ckFechaFin.TabIndex = 7;
        this.ckFechaFin.Text = "To";
        this.ckFechaFin.UseVisualStyleBackColor = true;
        this.ckFechaFin.Click += new EventHandler(this.cbxFilterChanged);
        // 
        // ckFInicio
        // 
        this.ckFInicio.AutoSize = true;
        this.ckFInicio.Location = new Point(8, 20);
        this.ckFInicio.Margin = new Padding(4, 4, 4, 4);
        this.ckFInicio.Name = "ckFInicio";
        this.ckFInicio.Size = new Size(55, 20);
        this.ckFInicio.TabIndex = 6;
        this.ckFInicio.Text = "From";
        this.ckFInicio.UseVisualStyleBackColor = true;
        this.ckFInicio.Click += new EventHandler(this.cbxFilterChanged);
        // 
        // btnClear
        // 
        this.btnClear.Location = new Point(269, 14);
        this.btnClear.Margin = new Padding(4, 4, 4, 4);
        this.btnClear.Name = "btnClear";
        this.btnClear.Size = new Size(140, 30);
        this.btnClear.TabIndex = 5;
        this.btnClear.Text = "Clear filters";
        this.btnClear.UseVisualStyleBackColor = true;
        this.btnClear.Click += new EventHandler(this.btnClear_Click);
        // 
        // btnOpenBrowser
        // 
        this.btnOpenBrowser.Location = new Point(269, 43);
        this.btnOpenBrowser.Margin = new Padding(4, 4, 4, 4);
        this.btnOpenBrowser.Name = "btnOpenBrowser";
        this.btnOpenBrowser.Size = new Size(140, 30);
        this.btnOpenBrowser.TabIndex = 4;
        this.btnOpenBrowser.Text = "Open records";
        this.btnOpenBrowser.UseVisualStyleBackColor = true;
        this.btnOpenBrowser.Click += new EventHandler(this.btnOpenBrowser_Click);
        // 
        // dtpFechaFin
        // 
        this.dtpFechaFin.Format = DateTimePickerFormat.Custom;
        this.dtpFechaFin.Location = new Point(71, 47);
        this.dtpFechaFin.Margin = new Padding(4, 4, 4, 4);
        this.dtpFechaFin.Name = "dtpFechaFin";
        this.dtpFechaFin.Size = new Size(189, 22);
        this.dtpFechaFin.TabIndex = 3;
        this.dtpFechaFin.ValueChanged += new EventHandler(this.dtpFechaFin_ValueChanged);
        // 
        // dtpFInicio
        // 
        this.dtpFInicio.Format = DateTimePickerFormat.Custom;
        this.dtpFInicio.Location = new Point(71, 16);
        this.dtpFInicio.Margin = new Padding(4, 4, 4, 4);
        this.dtpFInicio.Name = "dtpFInicio";
        this.dtpFInicio.Size = new Size(189, 22);
        this.dtpFInicio.TabIndex = 1;
        this.dtpFInicio.ValueChanged += new EventHandler(this.dtpFInicio_ValueChanged);
        // 
        // cbxToCrypto
        // 
        this.cbxToCrypto.DropDownStyle = ComboBoxStyle.DropDownList;
        this.cbxToCrypto.FormattingEnabled = true;
        this.cbxToCrypto.Location = new Point(99, 64);
        this.cbxToCrypto.Margin = new Padding(4, 4, 4, 4);
        this.cbxToCrypto.Name = "cbxToCrypto";
        this.cbxToCrypto.Size = new Size(147, 24);
        this.cbxToCrypto.TabIndex = 3;
        this.cbxToCrypto.SelectionChangeCommitted += new EventHandler(this.cbxFilterChanged);
        // 
        // lblExchange
        // 
        this.lblExchange.AutoSize = true;
        this.lblExchange.Location = new Point(17, 68);
        this.lblExchange.Margin = new Padding(4, 0, 4, 0);
        this.lblExchange.Name = "lblExchange";
        this.lblExchange.Size = new Size(67, 16);
        this.lblExchange.TabIndex = 2;
        this.lblExchange.Text = "Exchange";
        // 
        // cbxFromCrypto
        // 
        this.cbxFromCrypto.DropDownStyle = ComboBoxStyle.DropDownList;
        this.cbxFromCrypto.FormattingEnabled = true;
        this.cbxFromCrypto.Location = new Point(99, 27);
        this.cbxFromCrypto.Margin = new Padding(4, 4, 4, 4);
        this.cbxFromCrypto.Name = "cbxFromCrypto";
        this.cbxFromCrypto.Size = new Size(147, 24);
        this.cbxFromCrypto.TabIndex = 1;
        this.cbxFromCrypto.SelectionChangeCommitted += new EventHandler(this.cbxFilterChanged);
        // 
        // lblPair
        // 
        this.lblPair.AutoSize = true;
        this.lblPair.Location = new Point(36, 31);
        this.lblPair.Margin = new Padding(4, 0, 4, 0);
        this.lblPair.Name = "lblPair";
        this.lblPair.Size = new Size(53, 16);
        this.lblPair.TabIndex = 0;
        this.lblPair.Text = "Pair";
        // 
        // grpThresholds
        // 
        this.grpThresholds.Controls.Add(this.nfRteUSD);
        this.grpThresholds.Controls.Add(this.lblUSD);
        this.grpThresholds.Controls.Add(this.nfRteEUR);
        this.grpThresholds.Controls.Add(this.lblEUR);
        this.grpThresholds.Controls.Add(this.nfRteUSDT);
        this.grpThresholds.Controls.Add(this.lblUSDT);
        this.grpThresholds.Location = new Point(4, 7);
        this.grpThresholds.Margin = new Padding(4, 4, 4, 4);
        this.grpThresholds.Name = "grpThresholds";
        this.grpThresholds.Padding = new Padding(4, 4, 4, 4);
        this.grpThresholds.Size = new Size(479, 63);
        this.grpThresholds.TabIndex = 1;
        this.grpThresholds.TabStop = false;
        this.grpThresholds.Text = "Minimum gain";
        // 
        // nfRteUSD
        // 
        this.nfRteUSD.DecimalPlaces = 2;
        this.nfRteUSD.Location = new Point(367, 27);
        this.nfRteUSD.Margin = new Padding(4, 4, 4, 4);
        this.nfRteUSD.Maximum = new decimal(new int[] { 1316134912, 2328, 0, 0 });
        this.nfRteUSD.Name = "nfRteUSD";
        this.nfRteUSD.Size = new Size(104, 22);
        this.nfRteUSD.TabIndex = 5;
        this.nfRteUSD.Value = new decimal(new int[] { 500, 0, 0, 0 });
        // 
        // lblUSD
        // 
        this.lblUSD.AutoSize = true;
        this.lblUSD.Location = new Point(323, 31);
        this.lblUSD.Margin = new Padding(4, 0, 4, 0);
        this.lblUSD.Name = "lblUSD";
        this.lblUSD.Size = new Size(39, 16);
        this.lblUSD.TabIndex = 4;
        this.lblUSD.Text = "USD";
        // 
        // nfRteEUR
        // 
        this.nfRteEUR.DecimalPlaces = 4;
        this.nfRteEUR.Location = new Point(212, 27);
        this.nfRteEUR.Margin = new Padding(4, 4, 4, 4);
        this.nfRteEUR.Maximum = new decimal(new int[] { 10000000, 0, 0, 0 });
        this.nfRteEUR.Name = "nfRteEUR";
        this.nfRteEUR.Size = new Size(96, 22);
        this.nfRteEUR.TabIndex = 3;
        this.nfRteEUR.Value = new decimal(new int[] { 1, 0, 0, 65536 });
        // 
        // lblEUR
        // 
        this.lblEUR.AutoSize = true;
        this.lblEUR.Location = new Point(168, 31);
        this.lblEUR.Margin = new Padding(4, 0, 4, 0);
        this.lblEUR.Name = "lblEUR";
        this.lblEUR.Size = new Size(37, 16);
        this.lblEUR.TabIndex = 2;
        this.lblEUR.Text = "EUR";
        // 
        // nfRteUSDT
        // 
        this.nfRteUSDT.DecimalPlaces = 4;
        this.nfRteUSDT.Location = new Point(56, 27);
        this.nfRteUSDT.Margin = new Padding(4, 4, 4, 4);
        this.nfRteUSDT.Maximum = new decimal(new int[] { -727379968, 232, 0, 0 });
        this.nfRteUSDT.Name = "nfRteUSDT";
        this.nfRteUSDT.Size = new Size(101, 22);
        this.nfRteUSDT.TabIndex = 1;
        this.nfRteUSDT.Value = new decimal(new int[] { 2, 0, 0, 65536 });
        // 
        // lblUSDT
        // 
        this.lblUSDT.AutoSize = true;
        this.lblUSDT.Location = new Point(12, 31);
        this.lblUSDT.Margin = new Padding(4, 0, 4, 0);
        this.lblUSDT.Name = "lblUSDT";
        this.lblUSDT.Size = new Size(38, 16);
        this.lblUSDT.TabIndex = 0;
        this.lblUSDT.Text = "USDT";
        // 
        // splTop
        // 
        this.splTop.Dock = DockStyle.Bottom;
        this.splTop.Location = new Point(0, 479);
        this.splTop.Margin = new Padding(4, 4, 4, 4);
        this.splTop.Name = "splTop";
        this.splTop.Size = new Size(1244, 4);
        this.splTop.TabIndex = 5;
        this.splTop.TabStop = false;
        // 
        // tmTic
        // 
        this.tmTic.Interval = 1000;
        this.tmTic.Tick += new EventHandler(this.tmTic_Tick);
        // 
        // pnlMain
        // 
        this.pnlMain.Controls.Add(this.tabMain);
        this.pnlMain.Dock = DockStyle.Fill;
        this.pnlMain.Location = new Point(0, 0);
        this.pnlMain.Margin = new Padding(4, 4, 4, 4);
        this.pnlMain.Name = "pnlMain";
        this.pnlMain.Size = new Size(1244, 479);
        this.pnlMain.TabIndex = 6;
        this.pnlMain.Paint += new PaintEventHandler(this.pcbSimbol_Paint);
        // 
        // tabMain
        // 
        this.tabMain.Controls.Add(this.tabOpportunities);
        this.tabMain.Controls.Add(this.tabAssets);
        this.tabMain.Dock = DockStyle.Fill;
        this.tabMain.Location = new Point(0, 0);
        this.tabMain.Margin = new Padding(4, 4, 4, 4);
        this.tabMain.Name = "tabMain";
        this.tabMain.SelectedIndex = 0;
        this.tabMain.Size = new Size(1244, 479);
        this.tabMain.TabIndex = 4;
        // 
        // tabOpportunities
        // 
        this.tabOpportunities.Controls.Add(this.dgvOpportunities);
        this.tabOpportunities.Location = new Point(4, 25);
        this.tabOpportunities.Margin = new Padding(4, 4, 4, 4);
        this.tabOpportunities.Name = "tabOpportunities";
        this.tabOpportunities.Padding = new Padding(4, 4, 4, 4);
        this.tabOpportunities.Size = new Size(1236, 450);
        this.tabOpportunities.TabIndex = 0;
        this.tabOpportunities.Text = "Opportunities";
        this.tabOpportunities.UseVisualStyleBackColor = true;
        // 
        // dgvOpportunities
        // 
        this.dgvOpportunities.AllowUserToAddRows = false;
        this.dgvOpportunities.AllowUserToDeleteRows = false;
        this.dgvOpportunities.AllowUserToResizeRows = false;
        this.dgvOpportunities.BackgroundColor = SystemColors.ControlLightLight;
        this.dgvOpportunities.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        this.dgvOpportunities.Columns.AddRange(new DataGridViewColumn[] {
            this.colPair,
            this.colBuyAt,
            this.colSellAt,
            this.colBuyPrice,
            this.colSellPrice,
            this.colSpread,
            this.colVolume,
            this.colGain,
            this.colDate});
        this.dgvOpportunities.Dock = DockStyle.Fill;
        this.dgvOpportunities.Location = new Point(4, 4);
        this.dgvOpportunities.Margin = new Padding(4, 4, 4, 4);
        this.dgvOpportunities.MultiSelect = false;
        this.dgvOpportunities.Name = "dgvOpportunities";
        this.dgvOpportunities.ReadOnly = true;
        this.dgvOpportunities.RowHeadersWidth = 5;
        this.dgvOpportunities.Size = new Size(1228, 442);
        this.dgvOpportunities.TabIndex = 5;
        // 
        // colPair
        // 
        this.colPair.HeaderText = "Pair";
        this.colPair.MinimumWidth = 6;
        this.colPair.Name = "colPair";
        this.colPair.ReadOnly = true;
        this.colPair.ToolTipText = "Estimated values after fees";
        this.colPair.Width = 70;
        // 
        // colBuyAt
        // 
        this.colBuyAt.HeaderText = "Buy at";
        this.colBuyAt.MinimumWidth = 6;
        this.colBuyAt.Name = "colBuyAt";
        this.colBuyAt.ReadOnly = true;
        this.colBuyAt.Width = 125;
        // 
        // colSellAt
        // 
        this.colSellAt.HeaderText = "Sell at";
        this.colSellAt.MinimumWidth = 6;
        this.colSellAt.Name = "colSellAt";
        this.colSellAt.ReadOnly = true;
        this.colSellAt.Width = 125;
        // 
        // colBuyPrice
        // 
        dataGridViewCellStyle1.Alignment = DataGridViewContentAlignment.MiddleCenter;
        this.colBuyPrice.DefaultCellStyle = dataGridViewCellStyle1;
        this.colBuyPrice.HeaderText = "Buy price";
        this.colBuyPrice.MinimumWidth = 6;
        this.colBuyPrice.Name = "colBuyPrice";
        this.colBuyPrice.ReadOnly = true;
        this.colBuyPrice.Width = 125;
        // 
        // colSellPrice
        // 
        this.colSellPrice.HeaderText = "Sell price";
        this.colSellPrice.MinimumWidth = 6;
        this.colSellPrice.Name = "colSellPrice";
        this.colSellPrice.ReadOnly = true;
        this.colSellPrice.Width = 125;
        // 
        // colSpread
        // 
        this.colSpread.HeaderText = "Spread";
        this.colSpread.MinimumWidth = 6;
        this.colSpread.Name = "colSpread";
        this.colSpread.ReadOnly = true;
        this.colSpread.Width = 75;
        // 
        // colVolume
        // 
        this.colVolume.HeaderText = "Volume";
        this.colVolume.MinimumWidth = 6;
        this.colVolume.Name = "colVolume";
        this.colVolume.ReadOnly = true;
        this.colVolume.Width = 125;
        // 
        // colGain
        // 
        this.colGain.HeaderText = "Gain";
        this.colGain.MinimumWidth = 6;
        this.colGain.Name = "colGain";
        this.colGain.ReadOnly = true;
        this.colGain.Width = 130;
        // 
        // colDate
        // 
        this.colDate.HeaderText = "Date";
        this.colDate.MinimumWidth = 6;
        this.colDate.Name = "colDate";
        this.colDate.ReadOnly = true;
        this.colDate.Width = 125;
        // 
        // tabAssets
        // 
        this.tabAssets.Controls.Add(this.dgvDetailAssets);
        this.tabAssets.Location = new Point(4, 25);
        this.tabAssets.Margin = new Padding(4, 4, 4, 4);
        this.tabAssets.Name = "tabAssets";
        this.tabAssets.Padding = new Padding(4, 4, 4, 4);
        this.tabAssets.Size = new Size(1236, 450);
        this.tabAssets.TabIndex = 1;
        this.tabAssets.Text = "Records";
        this.tabAssets.UseVisualStyleBackColor = true;
        // 
        // dgvDetailAssets
        // 
        this.dgvDetailAssets.AllowUserToAddRows = false;
        this.dgvDetailAssets.AllowUserToDeleteRows = false;
        this.dgvDetailAssets.AllowUserToResizeRows = false;
        this.dgvDetailAssets.BackgroundColor = SystemColors.ControlLightLight;
        this.dgvDetailAssets.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        this.dgvDetailAssets.Columns.AddRange(new DataGridViewColumn[] {
            this.colRecPair,
            this.colRecBuyAt,
            this.colRecSellAt,
            this.colRecBuyPrice,
            this.colRecSellPrice,
            this.colRecSpread,
            this.colRecVolume,
            this.colRecGain,
            this.colRecDuration});
        this.dgvDetailAssets.Dock = DockStyle.Fill;
        this.dgvDetailAssets.Location = new Point(4, 4);
        this.dgvDetailAssets.Margin = new Padding(4, 4, 4, 4);
        this.dgvDetailAssets.MultiSelect = false;
        this.dgvDetailAssets.Name = "dgvDetailAssets";
        this.dgvDetailAssets.ReadOnly = true;
        this.dgvDetailAssets.RowHeadersVisible = false;
        this.dgvDetailAssets.RowHeadersWidth = 5;
        this.dgvDetailAssets.RowTemplate.Height = 40;
        this.dgvDetailAssets.RowTemplate.ReadOnly = true;
        this.dgvDetailAssets.RowTemplate.Resizable = DataGridViewTriState.False;
        this.dgvDetailAssets.Size = new Size(1228, 442);
        this.dgvDetailAssets.TabIndex = 8;
        // 
        // colRecPair
        // 
        this.colRecPair.HeaderText = "Pair";
        this.colRecPair.MinimumWidth = 6;
        this.colRecPair.Name = "colRecPair";
        this.colRecPair.ReadOnly = true;
        this.colRecPair.Width = 70;
        // 
        // colRecBuyAt
        // 
        this.colRecBuyAt.HeaderText = "Buy at";
        this.colRecBuyAt.MinimumWidth = 6;
        this.colRecBuyAt.Name = "colRecBuyAt";
        this.colRecBuyAt.ReadOnly = true;
        this.colRecBuyAt.Width = 125;
        // 
        // colRecSellAt
        // 
        this.colRecSellAt.HeaderText = "Sell at";
        this.colRecSellAt.MinimumWidth = 6;
        this.colRecSellAt.Name = "colRecSellAt";
        this.colRecSellAt.ReadOnly = true;
        this.colRecSellAt.Width = 125;
        // 
        // colRecBuyPrice
        // 
        dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleCenter;
        this.colRecBuyPrice.DefaultCellStyle = dataGridViewCellStyle2;
        this.colRecBuyPrice.HeaderText = "Buy price";
        this.colRecBuyPrice.MinimumWidth = 6;
        this.colRecBuyPrice.Name = "colRecBuyPrice";
        this.colRecBuyPrice.ReadOnly = true;
        this.colRecBuyPrice.Width = 125;
        // 
        // colRecSellPrice
        // 
        this.colRecSellPrice.HeaderText = "Sell price";
        this.colRecSellPrice.MinimumWidth = 6;
        this.colRecSellPrice.Name = "colRecSellPrice";
        this.colRecSellPrice.ReadOnly = true;
        this.colRecSellPrice.Width = 125;
        // 
        // colRecSpread
        // 
        this.colRecSpread.HeaderText = "Spread";
        this.colRecSpread.MinimumWidth = 6;
        this.colRecSpread.Name = "colRecSpread";
        this.colRecSpread.ReadOnly = true;
        this.colRecSpread.Width = 75;
        // 
        // colRecVolume
        // 
        this.colRecVolume.HeaderText = "Volume";
        this.colRecVolume.MinimumWidth = 6;
        this.colRecVolume.Name = "colRecVolume";
        this.colRecVolume.ReadOnly = true;
        this.colRecVolume.Width = 125;
        // 
        // colRecGain
        // 
        this.colRecGain.HeaderText = "Gain";
        this.colRecGain.MinimumWidth = 6;
        this.colRecGain.Name = "colRecGain";
        this.colRecGain.ReadOnly = true;
        this.colRecGain.ToolTipText = "Estimated values after fees";
        this.colRecGain.Width = 130;
        // 
        // colRecDuration
        // 
        dataGridViewCellStyle3.WrapMode = DataGridViewTriState.True;
        this.colRecDuration.DefaultCellStyle = dataGridViewCellStyle3;
        this.colRecDuration.HeaderText = "Duration";
        this.colRecDuration.MinimumWidth = 6;
        this.colRecDuration.Name = "colRecDuration";
        this.colRecDuration.ReadOnly = true;
        this.colRecDuration.Width = 125;
        // 
        // MarketWatchForm
        // 
        this.AutoScaleDimensions = new SizeF(8F, 16F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new Size(1244, 736);
        this.Controls.Add(this.pnlMain);
        this.Controls.Add(this.splTop);
        this.Controls.Add(this.pnlSettings);
        this.Controls.Add(this.splBottom);
        this.Controls.Add(this.pnlLinks);
        this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
        this.Margin = new Padding(4, 4, 4, 4);
        this.Name = "MarketWatchForm";
        this.Text = "Crypto Arbitrage";
        this.FormClosing += new FormClosingEventHandler(this.MainFrm_FormClosing);
        this.FormClosed += new FormClosedEventHandler(this.MainFrm_FormClosed);
        this.Load += new EventHandler(this.DailyCheckFrm_Load);
        this.SizeChanged += new EventHandler(this.svDelay_ValueChanged);
        this.pnlLinks.ResumeLayout(false);
        this.pnlLinks.PerformLayout();
        this.pnlSettings.ResumeLayout(false);
        this.grpFilters.ResumeLayout(false);
        this.grpFilters.PerformLayout();
        this.grpDates.ResumeLayout(false);
        this.grpDates.PerformLayout();
        this.grpThresholds.ResumeLayout(false);
        this.grpThresholds.PerformLayout();
        ((ISupportInitialize)(this.nfRteUSD)).EndInit();
        ((ISupportInitialize)(this.nfRteEUR)).EndInit();
        ((ISupportInitialize)(this.nfRteUSDT)).EndInit();
        this.pnlMain.ResumeLayout(false);
        this.tabMain.ResumeLayout(false);
        this.tabOpportunities.ResumeLayout(false);
        ((ISupportInitialize)(this.dgvOpportunities)).EndInit();
        this.tabAssets.ResumeLayout(false);
        ((ISupportInitialize)(this.dgvDetailAssets)).EndInit();
        this.ResumeLayout(false);
    }
}
