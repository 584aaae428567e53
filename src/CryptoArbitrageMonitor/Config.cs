namespace CryptoArbitrageMonitor
{
    /// <summary>
    /// Paths, header names, JSON keys and order words used by FxBrokerClient against
    /// MARKETDATA_SERVER.
    /// </summary>
    static internal partial class Config
    {
        /// <summary>
        /// The address set under key in the program's .config file (appSettings), else the address
        /// the code names.
        /// </summary>
        internal static string Address(string key, string address)
        {
            // Only a missing key falls back to address; an empty value in appSettings is returned
            // as it is.
            return System.Configuration.ConfigurationManager.AppSettings[key] ?? address;
        }

        internal const string MARKETDATA_REQUEST_ADDRESS = "/api/v3/ticker/bookTicker";
        internal const string AGGREGATE_PRICE_DATA_URL = "/api/v3/ticker/24hr";
        internal const string JSON_CONTENT_TYPE = "application/json";
        /// <summary>
        /// This is not an HTTP status but a body text that callers compare with the response
        /// string.
        /// </summary>
        internal const string INTTF_RESPONSE_TIMEOUT = "TIMEOUT";

        /// <summary>
        /// RefreshPrices and QueryValue both read this key.
        /// </summary>
        internal const string MARKETDATA_JSON_ARRAY = "data";
        internal const string MARKETDATA_JSON_INDENTIFIER = "symbol";
        internal const string MARKETDATA_JSON_BID_PRICE = "bidPrice";
        internal const string MARKETDATA_JSON_ASK_PRICE = "askPrice";

        internal const string BINANCE_API_KEY = "X-MBX-APIKEY";
        internal const string BINANCE_API_SIGNATURE = "signature";
        internal const string BINANCE_TIMESTAMP = "timestamp";
        internal const string BINANCE_RECVWINDOW = "recvWindow";
        internal const string BINANCE_SUB_ACCOUNT = "subAccountId";
        internal const string BINANCE_EXCEPTION_ERROR = "ERR";

        internal const string BINANCE_TAPI_PATH = "/api/v3";
        internal const string BINANCE_ORDER = "/order?orderId=";
        internal const string BINANCE_ORDER_STATUS = "/myTrades";
        internal const string BINANCE_ORDER_CREATE = "/api/v3/order";
        /// <summary>
        /// Appended as it stands, so it must keep its leading '&amp;'.
        /// </summary>
        internal const string BINANCE_NEW_ORDER_JSON = "&newOrderRespType=RESULT";

        internal const string BINANCE_SYMBOL = "symbol";
        internal const string BINANCE_ORDER_BIDS = "bidQty";
        internal const string BINANCE_ORDER_QUANTITY = "qty";
        internal const string BINANCE_ORDER_PRICE = "price";
        internal const string BINANCE_ORDER_CANCEL_ID = "orderId";
        internal const string BINANCE_ERROR_MESSAGE = "msg";

        internal const string BINANCE_ORDER_MARKET = "MARKET";
        internal const string BINANCE_ORDER_LIMIT = "LIMIT";
        /// <summary>
        /// The time-in-force word that CreateOrder sends for an IOC limit order.
        /// </summary>
        internal const string BINANCE_ORDER_PARTIAL = "IOC";
        /// <summary>
        /// UpdateOrder compares order status with this value, and CreateOrder uses it as the
        /// default time-in-force word, so a change here affects both.
        /// </summary>
        internal const string BINANCE_ORDER_FILLED = "FILLED";
    }
}
