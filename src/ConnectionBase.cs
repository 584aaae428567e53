using System.Collections.Generic;
using FXCommonObjects;

/// <summary>
/// What ExchangeConnector and the window ask of a quote or trade connection, REST
/// (ExchangeConnection) or WebSocket (WebSocketClient).
/// </summary>
internal interface ConnectionBase
{
    void Connect();
    void Disconnect();
    ConnectionStatus GetStatus();
    ItemList GetInstruments();
    void SetInstruments(ItemList instruments);
    List<string> GetSymbols();
    void SetSymbols(List<string> symbols);
}
