/*
 * Holds one symbol's timestamped list of SymbolBinding ticks.
 */
using System;
using System.Collections.Generic;

public sealed class QuoteSnapshot {
  public string Symbol;

  public DateTime Timestamp;

  public List<SymbolBinding> Ticks = new List<SymbolBinding>();
}
