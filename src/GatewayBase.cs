using System.Collections.Generic;
using FXCommonObjects;

/// <summary>
/// What ExchangeConnection asks of a REST gateway. Each gateway keeps its own names for these parts
/// and joins them here; a part a gateway has under the same name and type serves as it is.
/// </summary>
internal interface GatewayBase
{
    SessionQualifier SessionQualifier { get; set; }
    int UpdateStatusInterval { get; set; }
    string PublicKey { get; set; }
    string ApiSecret { get; set; }
    string Passphrase { get; set; }
    int WorkThreadsCount { get; set; }
    bool OpenAccessKeysForChannel { get; set; }
    ConnectionStatus ConnectionStatus { get; set; }
    ItemList Instruments { get; set; }
    List<string> AccountBalance { get; set; }

    event StatusChangedHandler ConnectionStatusChangeEventHandler;
    event QuoteHandler UpdateTradesEventHandler;
    event OrderUpdatedHandler UpdateBookEventHandler;

    void CreateWorkObject();
    void RefreshQuotes();
    bool StartTradeConnect();
    void UpdateOrderStatus();
    bool SendOrder(Order order);
    bool CancelOrder(Order order);
    void Subscribe(List<string> symbols, Dictionary<string, string> settings);
    string GetBalanceInformation(string key);
    string SimpleAPISendMarketOrder(string asset, double amount, string destination);
}
