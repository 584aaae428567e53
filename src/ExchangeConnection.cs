/*
 * Wraps one exchange gateway object behind the ConnectionBase interface. The constructor or
 * LoadSettings picks a gateway type from Provider, copies the session, poll interval, keys and
 * live flag into it, and subscribes to its status, trade and book events so they are re-raised
 * with this connection as sender. Connect starts a dedicated thread that polls quotes or order
 * status every PollInterval milliseconds while the gateway reports CONNECTED; Disconnect only sets
 * the status, and the loop ends on its next check. Orders pass from SubmitRequest or SubmitTimed
 * through EnqueueRequest and SendAsync to PrepareRequest, which runs on a thread-pool task. Most
 * members cast Client to GatewayBase on every call, so _CreateWorkObject must have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FXCommonObjects;
using Jayrock.Json;
using System.Windows.Forms;
using RestSharp;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Diagnostics;
using Microsoft.Win32;



internal sealed class ExchangeConnection : ConnectionBase
{
    public CryptoConnectors.WebAPIProvider Provider;            // Провайдер
    public FXCommonObjects.SessionQualifier Session;            // Тип соединения
    /// <summary>
    /// The default is 1500, but LoadSettings falls back to 1250 when the registry has no value. The
    /// value is used both as the gateway's UpdateStatusInterval and as the period of both polling
    /// loops.
    /// </summary>
    public int PollInterval = 1500;                             // Интервал опроса в миллисекундах
    /// <summary>
    /// Key returns this value and the Key setter discards its argument, so Key changes only when
    /// Key2 is assigned directly.
    /// </summary>
    public string Key2 = string.Empty;
    public string ApiKey = string.Empty;                        // Открытый ключ для подключения к провайдеру
    public string ApiSecret = string.Empty;                     // Закрытый ключ для подключения к провайдеру
    public string Passphrase = string.Empty;
    /// <summary>
    /// Passed to the gateway as WorkThreadsCount.
    /// </summary>
    public int Instance = 1;

    /// <summary>
    /// Every use casts this with "as GatewayBase", so while it is null, members that reach into it
    /// throw NullReferenceException.
    /// </summary>
    public object Client = null;                                // Рабочий объект

    /// <summary>
    /// Set by ConnectAsync to the quote or trade polling thread. Each loop calls Abort on it when
    /// the gateway stops reporting CONNECTED.
    /// </summary>
    private System.Threading.Thread _thread = null;

    /// <summary>
    /// This flag and the two counters below are only read or written through their accessor
    /// methods, and are persisted as IsLocked, RequestCount and ErrorCount.
    /// </summary>
    private bool _isActive = false;
    private int _requestCount = 0;
    private int _errorCount = 0;

    /// <summary>
    /// Handlers are attached through AddQuoteReceivedHandler, but nothing in this class raises this
    /// event.
    /// </summary>
    public event QuoteHandler2 RefreshMarketInfoEvent;

    public event QuoteHandler UpdateTradesEvent;

    public event OrderUpdatedHandler UpdateBookEvent;

    public event StatusChangedHandler ConnectionStatusChangeEvent;

    public event BalanceUpdateHandler AccountChangeEvent;

    /// <summary>
    /// Raised from the worker thread started by StartOrders, so handlers run off the caller's
    /// thread.
    /// </summary>
    public event PositionUpdateHandler UpdatePositionsEvent;

    /// <summary>
    /// All fields are assigned before _CreateWorkObject, because it copies them into the new
    /// gateway.
    /// </summary>
    public ExchangeConnection(CryptoConnectors.WebAPIProvider provider, FXCommonObjects.SessionQualifier session, int pollInterval, string apiKey, string apiSecret, string passphrase, int instance = 1, bool isLive = false)
    {
        Provider = provider;
        Session = session;
        PollInterval = pollInterval;
        ApiKey = apiKey;
        ApiSecret = apiSecret;
        Passphrase = passphrase;
        Instance = instance;
        IsLive(isLive);

        // Создаем рабочий класс
        _CreateWorkObject();
    }

    // Конструктор по умолчанию (для сериализации)
    public ExchangeConnection()
    { }


    public bool IsLive()
    {
        return _isLive;
    }

    public void IsLive(bool value)
    {
        _isLive = value;
    }

    public string Key
    {
        get
        {
            return Key2;
        }
        set
        {
        }
    }

    public bool IsActive()
    {
        return _isActive;
    }

    public void IsActive(bool value)
    {
        _isActive = value;
    }

    public int RequestCount()
    {
        return _requestCount;
    }

    public void RequestCount(int value)
    {
        _requestCount = value;
    }

    public int ErrorCount()
    {
        return _errorCount;
    }

    public void ErrorCount(int value)
    {
        _errorCount = value;
    }

    public DateTime LastSeen
    { get; set; }

    public bool IsConnected
    { get; set; }

    /// <summary>
    /// With no gateway, the getter reports CONNECTED and the setter does nothing. Setting a
    /// non-CONNECTED value on a gateway is what makes the polling loops exit.
    /// </summary>
    public FXCommonObjects.ConnectionStatus Status
    {
        get
        {
            if (Client != null)
            {
                return (Client as GatewayBase).ConnectionStatus;
            }
            return FXCommonObjects.ConnectionStatus.CONNECTED;
        }
        set
        {
            if (Client != null)
            {
                (Client as GatewayBase).ConnectionStatus = value;
            }
        }
    }

    public string Name
    { get; set; }

    /// <summary>
    /// Instruments and AccountBalance delegate straight to the gateway's lists and throw when no
    /// gateway exists.
    /// </summary>
    public ItemList Instruments
    {
        get
        {
            return (Client as GatewayBase).Instruments;
        }
        set
        {
            (Client as GatewayBase).Instruments = value;
        }
    }

    public List<string> AccountBalance
    {
        get
        {
            return (Client as GatewayBase).AccountBalance;
        }
        set
        {
            (Client as GatewayBase).AccountBalance = value;
        }
    }

    /// <summary>
    /// Создать рабочий объект
    /// </summary>
    private void _CreateWorkObject()
    {
        // A Provider with no case leaves Client as it was; if it is still null, the property
        // assignments after the switch throw NullReferenceException.
        switch (Provider)
        {
            case CryptoConnectors.WebAPIProvider.BITSTAMP:
                Client = new BitstampClient();
                break;
            case CryptoConnectors.WebAPIProvider.BITFINEX_V1:
            // Both enum values share one gateway type.
            case CryptoConnectors.WebAPIProvider.BITFINEX_V2:
                Client = new FxOrderClient();
                break;
            case CryptoConnectors.WebAPIProvider.GDAX:
                Client = new RestBrokerClient();
                break;
            case CryptoConnectors.WebAPIProvider.GMOCOIN:
                Client = new GmoCoinClient();
                break;
            case CryptoConnectors.WebAPIProvider.KRAKEN:
                Client = new TradingSession();
                break;
            case CryptoConnectors.WebAPIProvider.BINANCE:
                Client = new TradingGateway2();
                break;
            case CryptoConnectors.WebAPIProvider.BINANCE_USDT_FUTURES:
                Client = new TradingClient();
                break;
            case CryptoConnectors.WebAPIProvider.BINANCE_TR:
                Client = new TradingClient5();
                break;
            case CryptoConnectors.WebAPIProvider.BITBANK:
                Client = new BrokerClient();
                break;
            case CryptoConnectors.WebAPIProvider.BITTREX:
                Client = new OrderGateway6();
                break;
            case CryptoConnectors.WebAPIProvider.BITMEX:
                Client = new RestTradingClient();
                break;
            case CryptoConnectors.WebAPIProvider.HUOBI:
                Client = new OrderGateway3();
                break;
            case CryptoConnectors.WebAPIProvider.HUOBI_SWAP:
                Client = new RestOrderGateway();
                break;
            case CryptoConnectors.WebAPIProvider.HUOBI_USDT_SWAP:
                Client = new ExchangeClient2();
                break;
            case CryptoConnectors.WebAPIProvider.INDEPENDENTRESERVE:
                Client = new OrderGateway();
                break;
            case CryptoConnectors.WebAPIProvider.CEX_IO:
                Client = new OrderRouter();
                break;
            case CryptoConnectors.WebAPIProvider.COINMETRO:
                Client = new OrderSession();
                break;
            case CryptoConnectors.WebAPIProvider.POLONIEX:
                Client = new ExchangeClient();
                break;
            case CryptoConnectors.WebAPIProvider.DERIBIT:
                Client = new ExchangeGateway();
                break;
            case CryptoConnectors.WebAPIProvider.EXMO:
                Client = new TradingClient3();
                break;
            case CryptoConnectors.WebAPIProvider.OKEX_SPOT:
                Client = new FxOrderConnector();
                break;
            case CryptoConnectors.WebAPIProvider.OKEX_SWAP:
                Client = new OrderGateway5();
                break;
            case CryptoConnectors.WebAPIProvider.OKEX_V5:
                Client = new OkexV5Client();
                break;
            case CryptoConnectors.WebAPIProvider.HITBTC:
                Client = new BrokerGateway();
                break;
            case CryptoConnectors.WebAPIProvider.KRAKEN_FUTURES:
                Client = new TradingClient2();
                break;
            case CryptoConnectors.WebAPIProvider.SFOX:
                Client = new TradingGateway();
                break;
            case CryptoConnectors.WebAPIProvider.TRADESATOSHI:
                Client = new FxOrderGateway();
                break;
            case CryptoConnectors.WebAPIProvider.YOBIT:
                Client = new RestOrderGateway2();
                break;
            case CryptoConnectors.WebAPIProvider.BTC_ALPHA:
                Client = new TradeGateway();
                break;
            case CryptoConnectors.WebAPIProvider.BTCTURK:
                Client = new OrderGateway7();
                break;
            case CryptoConnectors.WebAPIProvider.CRYPTO_COM:
                Client = new TradingClient4();
                break;
            case CryptoConnectors.WebAPIProvider.BYBIT:
                Client = new HttpTradingClient();
                break;
            case CryptoConnectors.WebAPIProvider.BYBIT_USDT_PERPERTUAL:
                Client = new OrderGateway2();
                break;
            case CryptoConnectors.WebAPIProvider.FTX:
                Client = new OrderGateway4();
                break;
            case CryptoConnectors.WebAPIProvider.KUKOIN_FUTURES:
                Client = new FxBrokerClient();
                break;
        }

        (Client as GatewayBase).SessionQualifier = Session;
        (Client as GatewayBase).UpdateStatusInterval = PollInterval;
        (Client as GatewayBase).PublicKey = ApiKey;
        (Client as GatewayBase).ApiSecret = ApiSecret;
        (Client as GatewayBase).Passphrase = Passphrase;
        (Client as GatewayBase).WorkThreadsCount = Instance;
        (Client as GatewayBase).OpenAccessKeysForChannel = IsLive();

        // Создаем низкоуровневый рабочий класс
        (Client as GatewayBase).CreateWorkObject();

        // Настраиваем низкоуровневый рабочий класс
        _ConfigureWorkObject();
    }

    /// <summary>
    /// Обновить ключи доступа
    /// </summary>
    public void RefreshClient()
    {
        // Copies the same settings as _CreateWorkObject into the existing gateway, without
        // recreating it or re-attaching event handlers. Call it after changing keys, interval,
        // session or live flag.
        if (Client == null) return;

        (Client as GatewayBase).SessionQualifier = Session;
        (Client as GatewayBase).UpdateStatusInterval = PollInterval;
        (Client as GatewayBase).PublicKey = ApiKey;
        (Client as GatewayBase).ApiSecret = ApiSecret;
        (Client as GatewayBase).Passphrase = Passphrase;
        (Client as GatewayBase).WorkThreadsCount = Instance;
        (Client as GatewayBase).OpenAccessKeysForChannel = IsLive();
    }

    /// <summary>
    /// Handlers are added with +=, so each call attaches another set to the current gateway.
    /// </summary>
    private void _ConfigureWorkObject()
    {
        // Изменение состояния соединения 
        (Client as GatewayBase).ConnectionStatusChangeEventHandler += new StatusChangedHandler(OnStatusChanged);

        // Обновление рынка сделок 
        (Client as GatewayBase).UpdateTradesEventHandler += new QuoteHandler(OnTradesUpdated);

        // Обновлкние рынка заявок 
        (Client as GatewayBase).UpdateBookEventHandler += new OrderUpdatedHandler(OnOrderUpdated);
    }

    /// <summary>
    /// Re-raises with this connection as sender, so subscribers see the connection, not the
    /// gateway; the same applies to the two forwarders below.
    /// </summary>
    public void OnStatusChanged(object sender, FXCommonObjects.ConnectionStatus status)
    {
        ConnectionStatusChangeEvent?.Invoke(this, status);
    }

    public void OnTradesUpdated(object sender, Instrument instrument)
    {
        UpdateTradesEvent?.Invoke(this, instrument);
    }

    public void OnOrderUpdated(object sender, Order order)
    {
        UpdateBookEvent?.Invoke(this, order);
    }

    /// <summary>
    /// Puts the newest entry first by inserting at index 0 of the gateway's AccountBalance list,
    /// e.g. "14:05:09 connected". Any exception, including having no gateway, is swallowed.
    /// </summary>
    public void AppendLog(string message)
    {
        try
        {
            string dt = DateTime.Now.ToString("HH:mm:ss");
            AccountBalance.Insert(0, dt + " " + message);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Функция запуска потоков обновения статуса
    /// </summary>
    public void QuoteLoop()
    {
        // The loop condition is read from the gateway on every pass, so another thread setting
        // Status ends the loop within one interval.
        if (Client == null) return;

        // Пока существует соединение, обновляем котировки
        while ((Client as GatewayBase).ConnectionStatus == FXCommonObjects.ConnectionStatus.CONNECTED)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                // Skips the refresh while no instruments are loaded. Exceptions are swallowed so
                // that one failed refresh does not end polling.
                if (Instruments.Count > 0)
                {
                    (Client as GatewayBase).RefreshQuotes();
                }
            }
            catch (Exception)
            {
            }

            // The remaining wait is PollInterval minus the work time, floored at 1. With 1500 and
            // a 400 ms refresh it sleeps 1100 ms; with a 1700 ms refresh it sleeps 1 ms rather
            // than a zero or negative value.
            sw.Stop();

            // Рассчитываем необходимое время ожидания 
            long waitfor = Math.Max(1, PollInterval - sw.ElapsedMilliseconds);

            // Ждем N - необходимое для опроса время
            Thread.Sleep((int)waitfor);
        }

        // Закрываем поток
        _thread.Abort();
    }

    /// <summary>
    /// Функция опроса потоков состояния заявки для торгового этого провайдера
    /// </summary>
    public void TradeLoop()
    {
        // If StartTradeConnect fails, the status is set to DISCONNECTED and the thread returns
        // without reaching Abort.
        if (Client == null) return;

        // В случае ошибки при подключении выходим
        if (!(Client as GatewayBase).StartTradeConnect())
        {
            (Client as GatewayBase).ConnectionStatus = FXCommonObjects.ConnectionStatus.DISCONNECTED;
            return;
        }

        // Пока существует соединение, обновляем состояние заявки
        while ((Client as GatewayBase).ConnectionStatus == FXCommonObjects.ConnectionStatus.CONNECTED)
        {
            // Unlike QuoteLoop, UpdateOrderStatus is not wrapped in a try, so an exception ends
            // this thread.
            var sw = Stopwatch.StartNew();

            (Client as GatewayBase).UpdateOrderStatus();

            // Рассчитываем необходимое время ожидания 
            long waitfor = Math.Max(1, PollInterval - sw.ElapsedMilliseconds);

            // Ждем N - необходимое для опроса время
            Thread.Sleep((int)waitfor);
        }

        // Закрываем поток
        _thread.Abort();
    }

    /// <summary>
    /// Подключиться к провайдеру
    /// </summary>
    public async Task ConnectAsync()
    {
        // Формируем значение статуса подключения провайдера
        Status = FXCommonObjects.ConnectionStatus.CONNECTED;
        (Client as GatewayBase).OpenAccessKeysForChannel = IsLive();

        // Если работаем с котировальным каналом, создаем поток обновления
        if (Session == FXCommonObjects.SessionQualifier.QUOTE)
        {
            // Status was set to CONNECTED just above because both loops test it before their first
            // pass and would otherwise exit at once.
            _thread = new Thread(QuoteLoop);
        }

        // Если работаем с торговым каналом, создаем поток обновления
        if (Session == FXCommonObjects.SessionQualifier.TRADE)
        {
            _thread = new Thread(TradeLoop);
        }
        // If Session is neither QUOTE nor TRADE, _thread keeps its previous value, and Start
        // throws when that is null. The method has no await, so the thread is already started when
        // it returns.
        _thread.Start();
    }

    /// <summary>
    /// Отключиться от провайдера
    /// </summary>
    public async Task DisconnectAsync()
    {
        // Формируем значение статуса подключения провайдера
        Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
    }

    /// <summary>
    /// Records LastSeen, then starts SendAsync without awaiting it. It returns true regardless of
    /// what the gateway's SendOrder later reports.
    /// </summary>
    public bool EnqueueRequest(Order order)
    {
        LastSeen = DateTime.Now;

        SendAsync(order);

        return true;
    }

    /// <summary>
    /// Runs on a thread-pool task via SendAsync. An empty Symbol gets an id built from TickCount
    /// and a random number; a null Symbol does not match string.Empty and is kept.
    /// </summary>
    public bool PrepareRequest(Order order)
    {
        order.Timestamp = DateTime.Now;
        int tc = Math.Abs(System.Environment.TickCount);
        int tc_temp = tc;


        // For this provider, tick counts above 214748 are divided by 10000, e.g. 5,000,000 becomes
        // 500, and the id is then "500" followed by the random number.
        if (Provider == CryptoConnectors.WebAPIProvider.KRAKEN)
        {
            if (tc > 214748)
            {
                tc_temp = tc / 10000;
            }
        }

        // Генерация случайного числа 

        int rnd = new Random(Guid.NewGuid().GetHashCode()).Next(1, 10000);
        if (order.Symbol == string.Empty)
        {
            order.Symbol = tc_temp.ToString() + rnd.ToString();
        }

        bool result = (Client as GatewayBase).SendOrder(order);

        return result;
    }

    /// <summary>
    /// Runs synchronously on the caller's thread and returns the gateway's result directly.
    /// </summary>
    public bool HTTPCancelOrder(Order order)
    {
        bool result = (Client as GatewayBase).CancelOrder(order);
        return result;
    }

    /// <summary>
    /// Spread becomes Quantity times FillPrice, e.g. 2 × 100.5 = 201. The order is marked
    /// simulated.
    /// </summary>
    public bool SubmitRequest(Order order)
    {
        order.Spread = order.Quantity * order.FillPrice;

        order.IsSimulated = true;

        // Генерация случайного числа 
        int tc = Math.Abs(System.Environment.TickCount);
        int tc_temp = tc;

        if (Provider == CryptoConnectors.WebAPIProvider.KRAKEN)
        {
            if (tc > 214748)
            {
                tc_temp = tc / 10000;
            }
        }

        int rnd = new Random(Guid.NewGuid().GetHashCode()).Next(1, 10000);
        // Symbol is always overwritten here, so PrepareRequest later finds it non-empty and keeps
        // this value.
        order.Symbol = tc_temp.ToString() + rnd.ToString();
        bool result = EnqueueRequest(order);

        return result;
    }

    /// <summary>
    /// Symbol is the raw TickCount, which can be negative, unlike the Math.Abs-based ids used
    /// elsewhere.
    /// </summary>
    public bool SubmitTimed(Order order, double t)
    {
        order.Symbol = System.Environment.TickCount.ToString();
        bool result = EnqueueRequest(order);

        return result;
    }

    /// <summary>
    /// The bool returned by PrepareRequest is discarded, and any exception it throws stays inside
    /// the returned task.
    /// </summary>
    public async Task SendAsync(Order order)
    {
        await Task.Run(() => PrepareRequest(order));
    }

    /// <summary>
    /// Сохранить настройки в реестр
    /// </summary>
    public void SaveSettings(string keyPath)
    {
        try
        {
            // Values go under HKEY_CURRENT_USER\keyPath; IsActive is stored as IsLocked and IsLive
            // as FormatMessageBoxFlag. Any exception silently skips the remaining writes.
            RegistryKey regKey = Registry.CurrentUser;
            RegistryKey subKey = regKey.CreateSubKey(keyPath);
            subKey.SetValue("UpdateStatusInterval", PollInterval);
            subKey.SetValue("TRADE_PUBLIC_KEY", ApiKey);
            subKey.SetValue("TRADE_PRIVATE_KEY", ApiSecret);
            subKey.SetValue("TRADE_PASSPHRASE", Passphrase);
            subKey.SetValue("TRADE_SERVICE", Provider.ToString());
            subKey.SetValue("IsLocked", IsActive());
            subKey.SetValue("RequestCount", RequestCount());
            subKey.SetValue("ErrorCount", ErrorCount());
            subKey.SetValue("FormatMessageBoxFlag", IsLive());
            subKey.SetValue("Name", Name);

            // Удаляем ранее сохраненные значения
            try
            {
                // Clears the old ORDERS subtree first so instruments removed since the last save
                // do not come back on load. If the subtree is missing, the exception is swallowed.
                regKey.DeleteSubKeyTree(keyPath + "\\ORDERS");
            }
            catch (Exception)
            {
            }

            for (int i = 0; i < Instruments.Count; i++)
            {
                Instrument temp = Instruments[i];
                // Each instrument goes under ORDERS\ORDER<UnicId>, so two instruments with the
                // same UnicId write the same key.
                temp.SaveToRegistry(keyPath + "\\ORDERS\\ORDER" + temp.UnicId.ToString());
            }
        }
        catch (Exception)
        { }
    }

    /// <summary>
    /// Загрузить настройки из реестра
    /// </summary>
    /// <param name="keyPath"></param>
    public void LoadSettings(string keyPath)
    {
        // CreateSubKey creates the key if absent, so the defaults below apply on first run. There
        // is no try here, so a non-numeric stored value makes int.Parse throw out of this method.
        RegistryKey regKey = Registry.CurrentUser;
        RegistryKey subKey = regKey.CreateSubKey(keyPath);
        PollInterval = int.Parse(subKey.GetValue("UpdateStatusInterval", "1250").ToString());
        ApiKey = subKey.GetValue("TRADE_PUBLIC_KEY", string.Empty).ToString();
        ApiSecret = subKey.GetValue("TRADE_PRIVATE_KEY", string.Empty).ToString();
        Passphrase = subKey.GetValue("TRADE_PASSPHRASE", string.Empty).ToString();

        try
        {
            // An unparsable stored name leaves Provider unchanged; a missing one falls back to a
            // fixed enum value.
            Provider = (CryptoConnectors.WebAPIProvider)Enum.Parse(typeof(CryptoConnectors.WebAPIProvider), subKey.GetValue("TRADE_SERVICE", CryptoConnectors.WebAPIProvider.BITFINEX_V2.ToString()).ToString());
        }
        catch (Exception)
        { }

        Name = subKey.GetValue("Name", string.Empty).ToString();


        bool q = false;
        // Booleans are stored as "True"/"False" strings. TryParse ignores case, and on failure q
        // is false.
        bool.TryParse(subKey.GetValue("IsLocked", "false").ToString(), out q);
        IsActive(q);

        // Both counters default to 1 when absent.
        RequestCount(int.Parse(subKey.GetValue("RequestCount", "1").ToString()));
        ErrorCount(int.Parse(subKey.GetValue("ErrorCount", "1").ToString()));

        // Reuses q, which TryParse overwrites before IsLive reads it.
        bool.TryParse(subKey.GetValue("FormatMessageBoxFlag", "false").ToString(), out q);
        IsLive(q);



        // Создаем рабочий объект
        _CreateWorkObject();

        // Открываем ключ
        RegistryKey subKeyDCException = regKey.OpenSubKey(keyPath + "\\ORDERS");

        // Если ключа не существует, выходим
        if (subKeyDCException == null)
        {
            // Settings and the gateway are already applied at this point, so a missing ORDERS key
            // only means there are no instruments to restore.
            return;
        }

        // Instruments are appended to the list of the gateway created just above, in the order the
        // registry returns the subkey names.
        string[] regestr_items = subKeyDCException.GetSubKeyNames();

        for (int i = 0; i < regestr_items.Length; i++)
        {
            var temp = new Instrument();
            temp.LoadFromRegistry(keyPath + "\\ORDERS\\" + regestr_items[i]);
            Instruments.Add(temp);
        }


    }

    /// <summary>
    /// The live flag behind IsLive(). Passed to the client as OpenAccessKeysForChannel and stored
    /// as FormatMessageBoxFlag.
    /// </summary>
    private bool _isLive = false;

    /// <summary>
    /// Returns the first instrument whose Name matches exactly (ordinal, case-sensitive). It
    /// returns null when none matches or when reading Instruments throws.
    /// </summary>
    public Instrument FindInstrument(string name)
    {
        try
        {
            for (int i = 0; i < Instruments.Count; i++)
            {
                Instrument temp = Instruments[i];
                if (temp.Name == name)
                {
                    return temp;
                }
            }
        }
        catch (Exception)
        { }

        // Не нашли
        return null;
    }

    /// <summary>
    /// Returns at once; Subscribe runs on a new thread, and exceptions there are not caught by this
    /// method.
    /// </summary>
    public void StartSubscription(List<string> symbols, Dictionary<string, string> settings)
    {
        Thread q = new Thread(() => Subscribe(symbols, settings));

        q.Start();
        
    }

    public void Subscribe(List<string> symbols, Dictionary<string, string> settings)
    {
        (Client as GatewayBase).Subscribe(symbols, settings);
    }

    public void StartOrders(List<Position> positions, List<string> sides)
    {
        // sides must have at least as many entries as positions, since each position takes the side
        // at the same index.
        Thread q = new Thread(() =>
        {
            for (int i = 0; i < positions.Count; i++)
            {
                var t = positions[i];

                // Enum.Parse is case-sensitive. An unknown side name throws on the worker thread,
                // and UpdatePositionsEvent is then not raised.
                t.SetSide((FXCommonObjects.ordSide)Enum.Parse(typeof(FXCommonObjects.ordSide), sides[i]));
            }

            UpdatePositionsEvent?.Invoke(this, positions);
        });

        q.Start();
    }

    public void HandleMessage(string message)
    {
    }

    public void HandleError(string error)
    {
    }

    /// <summary>
    /// Passes the key unchanged to the gateway's GetBalanceInformation and returns its string.
    /// </summary>
    public string Query(string key)
    {
        return (Client as GatewayBase).GetBalanceInformation(key);
    }

    /// <summary>
    /// Forwards all three arguments unchanged to the gateway's SimpleAPISendMarketOrder.
    /// </summary>
    public string QueryWithParams(string asset, double amount, string destination)
    {
        return (Client as GatewayBase).SimpleAPISendMarketOrder(asset, amount, destination);
    }

    /// <summary>
    /// This and the three getters below return a constant 0.
    /// </summary>
    public double GetCurrentRateDelay()
    {
        return 0;
    }

    public double GetBalanceRequestDelay()
    {
        return 0;
    }

    public double GetSendTradeDelay()
    {
        return 0;
    }

    public double GetMarginRatio()
    {
        return 0;
    }

    #region ConnectionBase
    /// <summary>
    /// The symbols this connection was set up with; the gateway's own list is Instruments.
    /// </summary>
    public List<string> Symbols = new List<string>();

    public void Connect()
    {
        // The task is not awaited. Because ConnectAsync has no await, the thread is started before
        // this returns, and any exception ends up in the discarded task rather than reaching the
        // caller.
        ConnectAsync();
    }

    public void Disconnect()
    {
        // Only sets Status; the polling thread stops on its next loop check.
        DisconnectAsync();
    }

    public FXCommonObjects.ConnectionStatus GetStatus()
    {
        return Status;
    }

    public ItemList GetInstruments()
    {
        return Instruments;
    }

    public void SetInstruments(ItemList instruments)
    {
        // Replaces the gateway's instrument list with the caller's object.
        Instruments = instruments;
    }

    public List<string> GetSymbols()
    {
        return Symbols;
    }

    public void SetSymbols(List<string> symbols)
    {
        // Only stores the list; nothing in this class passes Symbols to the gateway.
        Symbols = symbols;
    }

    /// <summary>
    /// There are no matching remove methods, so handlers added here stay attached for the life of
    /// the connection.
    /// </summary>
    public void AddConnectionStatusHandler(StatusChangedHandler handler)
    {
        ConnectionStatusChangeEvent += handler;
    }

    public void AddSymbolUpdatedHandler(QuoteHandler handler)
    {
        UpdateTradesEvent += handler;
    }

    public void AddQuoteReceivedHandler(QuoteHandler2 handler)
    {
        RefreshMarketInfoEvent += handler;
    }

    public void AddOrderUpdatedHandler(OrderUpdatedHandler handler)
    {
        UpdateBookEvent += handler;
    }
    #endregion
}
