/*
 * Keeps a thread-safe list of change handlers and, on refresh, walks the shared record collection
 * under its lock, subscribing each connected record's trade connection and copying any options it
 * returns, then raises the change event. Handler registration uses compare-and-swap loops, so it
 * never takes the collection lock.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

#region User code
internal sealed class ChangeNotifier {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private System.EventHandler changed;
    public RegistryCollection Records;
    public ChangeNotifier() { }
    public void AddChangedHandler(EventHandler handler) {
        System.EventHandler current = this.changed;
        System.EventHandler expected;
        // Retries until no other thread replaced the delegate between the read and the swap;
        // Combine builds a new delegate instead of changing the old one.
        do {
            expected = current;
            System.EventHandler combined = (System.EventHandler)System.Delegate.Combine(expected, handler);
            current = System.Threading.Interlocked
                .CompareExchange(ref this.changed, combined, expected);
        } while ((object)current != (object)expected);
    }

    public void RemoveChangedHandler(EventHandler handler) {
        System.EventHandler current = this.changed;
        System.EventHandler expected;
        do {
            expected = current;
            System.EventHandler remaining = (System.EventHandler)
                System.Delegate.Remove(expected, handler);
            current = System.Threading.Interlocked
                .CompareExchange(ref this.changed, remaining, expected);
        } while ((object)current != (object)expected);
    }

    public void RefreshRecords() {
        // Records must be set before this call, because locking a null reference throws.
        lock (this.Records) {
            for (
                int indLocal = 0;
                indLocal < this.Records.Count;
                ++indLocal
            ) {
                ExchangeConnector rates = (ExchangeConnector)this.Records[indLocal];
                System.Collections.Generic.Dictionary<string, string> options =
                    new System.Collections.Generic.Dictionary<string, string
                    >();
                bool connected = (rates.TradeConnection as ConnectionBase).GetStatus() ==
                    FXCommonObjects.ConnectionStatus.CONNECTED;
                if (connected)
                    ((ExchangeConnection)rates.TradeConnection).Subscribe(null, options);
                // Options is replaced only when Subscribe filled the dictionary, so an unconnected
                // record or an empty result keeps its earlier Options.
                bool hasOptions = options.Count > 0;
                if (hasOptions)
                    rates.Options = new System.Collections.Generic.Dictionary<
                        string, string>(options);
            }
        }
        // The event fires after the lock is released and is skipped when no handler is registered.
        this.changed?.Invoke(this, EventArgs.Empty);
    }
}
#endregion
