using System.Collections.Generic;

namespace FXCommonObjects
{
    /// <summary>
    /// The channel a connection serves. A class, not an enum, since callers keep it unset as null.
    /// </summary>
    public sealed class SessionQualifier
    {
        /// <summary>
        /// The constructor is private, so these two are the only instances, and comparing
        /// references is enough to tell them apart.
        /// </summary>
        public static readonly SessionQualifier QUOTE = new SessionQualifier("QUOTE");
        public static readonly SessionQualifier TRADE = new SessionQualifier("TRADE");

        private readonly string name;

        private SessionQualifier(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// The values are numbered 0 to 3 in this order; stored or compared numbers depend on it.
    /// </summary>
    public enum ConnectionStatus { DISCONNECTED, CONNECTING, CONNECTED, BROKEN }

    public enum SessionType { FIX }

    public enum ordSide { BUY, SELL }

    public enum ordType { MARKET, LIMIT, STOP }

    public enum ordTimeInForce { DAY, GTC, IOC, FOK, GTD }

    public enum ordStatus { PENDING, OPENED, PARTIALY_FILLED, FILLED, CANCELED, REJECTED, CANCEL_REJECTED }
}

public delegate void QuoteHandler(object sender, Instrument instrument);

/// <summary>
/// Carries only the best bid and ask for the symbol, without sizes or times.
/// </summary>
public delegate void QuoteHandler2(object sender, string symbol, double bid, double ask);

public delegate void OrderUpdatedHandler(object sender, Order order);

public delegate void StatusChangedHandler(object sender, FXCommonObjects.ConnectionStatus status);

public delegate void BalanceUpdateHandler(object sender, List<string> balances);

public delegate void PositionUpdateHandler(object sender, List<Position> positions);
