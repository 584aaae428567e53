/*
 * Holds one trading position for a symbol at a venue as private fields behind get/set method
 * pairs, with a public list of trade orders. RecalculateAveragePrice is the only logic: it
 * rebuilds net position and average price from the Trades list, replacing whatever the setters
 * stored. Fees, margin, threshold, balance, side, times, comment and reference are only stored and
 * returned. Callers should change Trades first and then call RecalculateAveragePrice, because
 * nothing recalculates automatically.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class Position
{
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string symbol = string.Empty;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string venue = string.Empty;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private double netPosition = 0.0;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private FXCommonObjects.ordSide side = FXCommonObjects.ordSide.BUY;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private double averagePrice = 0.0;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private double fees = 0.0;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private double margin = 0.0;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private double threshold = 0.0;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private DateTime openTime = DateTime.Now;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private DateTime closeTime = DateTime.Now;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string comment = string.Empty;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string reference = StringTable.ye(-473073522);
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    private double balance = 0.0;
    /// <summary>
    /// Public and mutable, so callers can add or remove orders directly; net position and average
    /// price stay stale until RecalculateAveragePrice runs.
    /// </summary>
    public List<Order> Trades = new List<Order>();
    public string GetSymbol()
    {
        return symbol;
    }

    public void SetSymbol(string value)
    {
        symbol = value;
    }

    public string GetVenue()
    {
        return venue;
    }

    public void SetVenue(string value)
    {
        venue = value;
    }

    public double GetNetPosition()
    {
        return netPosition;
    }

    public void SetNetPosition(double value)
    {
        netPosition = value;
    }

    public FXCommonObjects.ordSide GetSide()
    {
        return side;
    }

    public void SetSide(FXCommonObjects.ordSide value)
    {
        side = value;
    }

    public double GetAveragePrice()
    {
        return averagePrice;
    }

    public void SetAveragePrice(double value)
    {
        averagePrice = value;
    }

    public double GetFees()
    {
        return fees;
    }

    public void SetFees(double value)
    {
        fees = value;
    }

    public double GetMargin()
    {
        return margin;
    }

    public void SetMargin(double value)
    {
        margin = value;
    }

    public double GetThreshold()
    {
        return threshold;
    }

    public void SetThreshold(double value)
    {
        threshold = value;
    }

    public DateTime GetOpenTime()
    {
        return openTime;
    }

    public void SetOpenTime(DateTime value)
    {
        openTime = value;
    }

    public DateTime GetCloseTime()
    {
        return closeTime;
    }

    public void SetCloseTime(DateTime value)
    {
        closeTime = value;
    }

    public string GetComment()
    {
        return comment;
    }

    public void SetComment(string value)
    {
        comment = value;
    }

    public string GetReference()
    {
        return reference;
    }

    public void SetReference(string value)
    {
        reference = value;
    }

    public double GetBalance()
    {
        return balance;
    }

    public void SetBalance(double value)
    {
        balance = value;
    }

    public void RecalculateAveragePrice()
    {
        double weightedSum = 0.0;
        double totalQuantity = 0.0;
        // Resetting both values first means repeated calls rebuild from scratch instead of adding
        // onto the previous totals.
        SetAveragePrice(0.0);
        SetNetPosition(0.0);
        int index = 0;
        while (index < Trades.Count)
        {
            // Every trade is weighted by its quantity whatever its side, e.g. 100 at 1.10 and 50
            // at 1.20 on opposite sides give 170 / 150 ≈ 1.1333, while net position ends at 50 or
            // -50.
            weightedSum += Trades[index].FillPrice * Trades[index].Quantity;
            totalQuantity += Trades[index].Quantity;
            SetNetPosition(GetNetPosition() + ((int)Trades[index].Side == 0 ? Trades[index].Quantity : -Trades[index].Quantity));
            index++;
        }

        // With an empty list or quantities summing to zero, the average stays 0 rather than
        // dividing by zero.
        if (totalQuantity != 0.0)
        {
            SetAveragePrice(weightedSum / totalQuantity);
        }
    }
}
