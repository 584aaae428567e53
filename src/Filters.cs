using System.Collections.Generic;
using CryptoTrader.Common_objects;

public sealed partial class ExchangeConnector
{
    private sealed partial class CandleSeriesKey
    {
        public bool IsMatch(CandleSeries series)
        {
            return series.Symbol == Symbol && series.Timeframe == Timeframe && series.Period == Count;
        }
    }

    private sealed partial class CandleRequest
    {
        public bool IsMatch(CandleSeries series)
        {
            return series.Symbol == Symbol && series.Timeframe == Timeframe && series.Period == Interval;
        }
    }
}

public sealed partial class RegistryCollection : List<ExchangeConnector>
{
    private sealed partial class NameFilter
    {
        public bool Matches(ExchangeConnector connector)
        {
            return connector.GetAccountName() == Name;
        }
    }

    private sealed partial class KeyValueFilter
    {
        public bool Matches(Position position)
        {
            return position.GetSymbol() == Key && position.GetVenue() == Value;
        }
    }
}
