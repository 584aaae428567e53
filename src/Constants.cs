/// <summary>
/// Constants of the GDAX (Coinbase Pro) REST client RestBrokerClient.
/// </summary>
internal static class Constants
{
    /// <summary>
    /// Log texts. REQUEST_FAIL is the failure text SendRequest puts in the response body.
    /// </summary>
    internal static class ResultType
    {
        /// <summary>
        /// A caller can tell this failure apart only by comparing the body text with it.
        /// </summary>
        public const string REQUEST_FAIL = "exception creating webrequest";
        public const string REQUEST_PARSING_FAILED = "Quote parsing failed: {0}";
        /// <summary>
        /// Needs three format arguments; string.Format throws FormatException when fewer are
        /// passed.
        /// </summary>
        public const string QUOTE_REQUEST_FAIL = "Quote request failed: {0} {1} {2}";
        public const string ORDER_OPEN = "Order open: ";
        public const string ORDER_EXECUTED = "Order {0} filled @ {1} {2}";
        public const string ORDER_CANCEL = "Order {0} canceled {1}";
        public const string ORDER_REJECTED = "Order {0} rejected {1}";
        public const string ORDER_STATUS_FAIL = "Order status request failed: {0} for {1} {2}";
        public const string ORDER_FILLED = "Order status exception: ";
        public const string CANCEL_FAILED = "Cancel check exception: ";
        public const string CHECK_FAILED = "Fill check exception: ";
        public const string ORDER_MSGOUT = "Send order: ";
        public const string ORDER_SUBMIT = "Order request: ";
        public const string ORDER_ACCEPTED = "Order {0} accepted {1}";
        public const string ORDER_PARSE_FAILED = "Order response parsing failed: ";
        public const string ORDER_SEND_FAIL = "Order send failed: {0} {1}";
        public const string CANCEL_MSGOUT = "Cancel order ";
        public const string CANCEL_ACCEPTED = "Cancel of order {0} accepted {1}";
        public const string CANCEL_REJECTED = "Cancel of order {0} rejected: {1} {2}";
        public const string REFUND_ACCEPTED = "Withdrawal id: ";
        public const string REFUND_REJECTED = "Withdrawal failed for ";
    }

    internal static class Method
    {
        public const string GET = "GET";
        public const string POST = "POST";
        public const string DELETE = "DELETE";
    }

    internal static class END_POINT
    {
        /// <summary>
        /// Read once, when the class is first used. A later change in appSettings has no effect
        /// until the program restarts.
        /// </summary>
        public static readonly string URL = Config.Address("Constants.END_POINT.URL", "https://api.pro.coinbase.com");

        internal static class PATH
        {
            /// <summary>
            /// The order id is appended directly after '=', so order id abc gives
            /// /fills?order_id=abc.
            /// </summary>
            public const string USER_FILLS = "/fills?order_id=";
            /// <summary>
            /// This path takes an id suffix after the slash. The submit path below has no trailing
            /// slash.
            /// </summary>
            public const string USER_ORDER = "/orders/";
            public const string USER_ORDER_SEND = "/orders";
            public const string USER_TOB = "/products";
            public const string USER_REFUND = "/withdrawals/crypto";
        }
    }

    /// <summary>
    /// Numeric format strings.
    /// </summary>
    internal static class Accuracy
    {
        /// <summary>
        /// Up to eight decimals with trailing zeros dropped: 0.5 prints as 0.5, 1.123456789 as
        /// 1.12345679, and zero as 0.
        /// </summary>
        public const string Shares = "0.########";
        public const string Price = "0.########";
    }

    internal static class Auth
    {
        /// <summary>
        /// Header names of a signed request.
        /// </summary>
        internal static class PAYLOAD
        {
            public const string KEY = "CB-ACCESS-KEY";
            public const string SIGN = "CB-ACCESS-SIGN";
            public const string TIMESTAMP = "CB-ACCESS-TIMESTAMP";
            public const string PASSPHRASE = "CB-ACCESS-PASSPHRASE";
        }
    }

    internal static class OrderState
    {
        /// <summary>
        /// Matched as exact lower-case strings.
        /// </summary>
        public const string OPEN = "open";
        public const string DONE = "done";
        public const string CANCEL = "canceled";
    }

    internal static class ExecType
    {
        public const string GTC = "GTC";
        public const string FOK = "FOK";
        public const string IOC = "IOC";
    }

    internal static class Side
    {
        public const string BUY = "buy";
        public const string SELL = "sell";
    }

    internal static class OType
    {
        public const string MARKET = "market";
        public const string LIMIT = "limit";
    }

    internal static class Format
    {
        /// <summary>
        /// HH is the 24-hour clock and fff the milliseconds, so a log time reads like 14:03:07.250.
        /// </summary>
        public const string LOG_TIME = "HH:mm:ss.fff";
        public const string LOG_SEPARATOR = " ";
    }

    internal static class ContentType
    {
        public const string JSON = "application/json";
    }

    internal static class Application
    {
        /// <summary>
        /// Sent as the User-Agent header value.
        /// </summary>
        public const string HTTP_UA = "CryptoArbitrageMonitor";
    }
}
