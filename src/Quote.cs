/*
 * Holds one quote for a pair at a venue from a provider, folds later, similar quotes from the same
 * source into it, and renders it either as nine text columns or as one delimited line. MatchesKey
 * compares the three identifying strings. TryMerge then absorbs a quote whose rate and time are
 * close enough, keeping the larger-notional rate figures. The three output methods share the
 * static format strings.
 */
using System;

public sealed class Quote
{
    /// <summary>
    /// These formats and separators are read from StringTable once, when the class is first used,
    /// and are shared by ToFields, ToSummaryFields and Serialize.
    /// </summary>
    private static readonly string PriceFormat = StringTable.Get(-473039803);
    private static readonly string VolumeFormat = StringTable.Get(-473039824);
    private static readonly string PipsFormat = StringTable.Get(-473039827);
    private static readonly string UnitSeparator = StringTable.Get(-473039835);
    private static readonly string TimeFormat = StringTable.Get(-473039846);
    private static readonly string MinuteSeparator = StringTable.Get(-473039859);
    private static readonly string AgeSeparator = StringTable.Get(-473039631);
    private static readonly string FieldSeparator = StringTable.Get(-473039643);

    public string Pair;
    public string Venue;
    public string Provider;
    public double BidPrice;
    public double AskPrice;
    public double Rate;
    public double Volume;
    public double Pips;
    public DateTime Timestamp;
    public DateTime LastSeen;

    public bool MatchesKey(Quote other)
    {
        // String == is ordinal and treats two nulls as equal; prices and times play no part.
        return Pair == other.Pair && Venue == other.Venue && Provider == other.Provider;
    }

    public bool TryMerge(Quote other)
    {
        // With Rate 1.2 the incoming rate must lie strictly between 1.188 and 1.212, and its
        // Timestamp must be less than 5 s after LastSeen (an earlier timestamp also passes). A
        // Rate of zero or below leaves an empty range, so such a quote never merges.
        bool similar = other.Rate > 0.99 * Rate && other.Rate < 1.01 * Rate
            && (other.Timestamp - LastSeen).TotalSeconds < 5.0;
        if (!similar)
        {
            return false;
        }
        // Bid and ask always take the incoming values once merged, even when the figures below are
        // kept.
        BidPrice = other.BidPrice;
        AskPrice = other.AskPrice;
        // Notional is volume times rate, and ties go to the incoming quote. For example, current
        // 100 at 1.2 gives 120 and incoming 90 at 1.21 gives 108.9, so Rate, Volume and Pips stay
        // as they are.
        if (other.Volume * other.Rate >= Volume * Rate)
        {
            Rate = other.Rate;
            Volume = other.Volume;
            Pips = other.Pips;
        }
        // Timestamp keeps the first quote while LastSeen follows the latest, so the 5-second
        // window slides with each accepted merge.
        LastSeen = other.Timestamp;
        return true;
    }

    public string[] ToFields()
    {
        string[] fields = new string[] { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };
        fields[0] = Pair;
        fields[1] = Venue;
        fields[2] = Provider;
        fields[3] = BidPrice.ToString(PriceFormat);
        fields[4] = AskPrice.ToString(PriceFormat);
        fields[5] = Rate.ToString(PriceFormat);
        // Pair must contain '/', or index [1] below throws. For "EUR/USD", volume is suffixed with
        // EUR and pips with USD.
        fields[6] = Volume.ToString(VolumeFormat) + UnitSeparator + Pair.Split('/')[0];
        fields[7] = Pips.ToString(PipsFormat) + UnitSeparator + Pair.Split('/')[1];
        fields[8] = Timestamp.ToString(TimeFormat);
        return fields;
    }

    public string[] ToSummaryFields()
    {
        string[] fields = new string[] { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };
        fields[0] = Pair;
        fields[1] = Venue;
        fields[2] = Provider;
        fields[3] = BidPrice.ToString(PriceFormat);
        fields[4] = AskPrice.ToString(PriceFormat);
        fields[5] = Rate.ToString(PriceFormat);
        fields[6] = Volume.ToString(VolumeFormat) + UnitSeparator + Pair.Split('/')[0];
        fields[7] = Pips.ToString(PipsFormat) + UnitSeparator + Pair.Split('/')[1];
        // Only the Minutes and Seconds components of the span are shown, so 1 h 2 min 5 s displays
        // as 2 and 5, followed by the first timestamp.
        fields[8] = (LastSeen - Timestamp).Minutes.ToString() + MinuteSeparator + (LastSeen - Timestamp).Seconds.ToString() + AgeSeparator + Timestamp.ToString(TimeFormat);
        return fields;
    }

    public string Serialize()
    {
        // Holds the same nine values as ToFields plus LastSeen as a tenth, with no separator after
        // the last one.
        return Pair + FieldSeparator
            + Venue + FieldSeparator
            + Provider + FieldSeparator
            + BidPrice.ToString(PriceFormat) + FieldSeparator
            + AskPrice.ToString(PriceFormat) + FieldSeparator
            + Rate.ToString(PriceFormat) + FieldSeparator
            + Volume.ToString(VolumeFormat) + UnitSeparator + Pair.Split('/')[0] + FieldSeparator
            + Pips.ToString(PipsFormat) + UnitSeparator + Pair.Split('/')[1] + FieldSeparator
            + Timestamp.ToString(TimeFormat) + FieldSeparator
            + LastSeen.ToString(TimeFormat);
    }
}
