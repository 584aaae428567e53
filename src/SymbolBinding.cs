/// <summary>
/// Pairs an instrument with the connector that supplies its prices.
/// </summary>
public sealed class SymbolBinding
{
    public ExchangeConnector Feed;
    public Instrument Symbol;

    public SymbolBinding(ExchangeConnector feed, Instrument symbol)
    {
        Feed = feed;
        Symbol = symbol;
    }
}
