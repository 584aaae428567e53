using System;
using System.Windows.Forms;
using CryptoTrader.Exchange;

/// <summary>
/// First-run choice of the exchanges to watch and of the currencies that the routes pair with USD,
/// EUR and USDT.
/// </summary>
public sealed class ExchangeSelectionDialog : Form
{
    public CheckedListBox clbExchanges = new CheckedListBox();
    public CheckedListBox clbCurrencies = new CheckedListBox();

    private static readonly string[] currencies = { "BTC", "ETH", "LTC", "XRP", "BCH", "ADA", "DOT", "DOGE", "USDT" };

    public ExchangeSelectionDialog()
    {
        Text = "Exchanges and currencies";
        Width = 420;
        Height = 460;
        StartPosition = FormStartPosition.CenterScreen;
        clbExchanges.CheckOnClick = true;
        clbCurrencies.CheckOnClick = true;
        foreach (SupportedExhanges exchange in Enum.GetValues(typeof(SupportedExhanges)))
        {
            clbExchanges.Items.Add(exchange.ToString());
        }
        clbCurrencies.Items.AddRange(currencies);
        clbExchanges.SetBounds(10, 10, 190, 360);
        clbCurrencies.SetBounds(210, 10, 180, 360);
        Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        ok.SetBounds(210, 380, 85, 28);
        cancel.SetBounds(305, 380, 85, 28);
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.AddRange(new Control[] { clbExchanges, clbCurrencies, ok, cancel });
    }
}
