using System.Threading.Tasks;
using FXCommonObjects;

/// <summary>
/// What WebSocketClient asks of a WebSocket quote client. Each client keeps its own names for
/// these parts and joins them here; a part a client has under the same name and type serves as it is.
/// </summary>
internal interface ClientBase
{
    SessionQualifier Session { get; set; }
    string Url { get; set; }
    ConnectionStatus Status { get; set; }
    ItemList Instruments { get; set; }

    void AddQuoteHandler(QuoteHandler2 handler);
    void AddInstrumentHandler(QuoteHandler handler);
    void AddStatusHandler(StatusChangedHandler handler);

    Task ConnectAsync();
    Task DisconnectAsync();
}

/// <summary>
/// What WebSocketClient hands, before it connects, to the clients that read a depth: the number of
/// levels (the connector's Granularity) and the threshold.
/// </summary>
internal interface ClientDepth
{
    void SetDepth(int levels, double threshold);
}
