using System.Windows.Forms;

/// <summary>
/// Shows the progress of the first run's discovery; the caller sets the text and steps pBar.
/// </summary>
public sealed class ProgressForm : Form
{
    public ProgressBar pBar = new ProgressBar();

    public ProgressForm()
    {
        Width = 420;
        Height = 90;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        pBar.Dock = DockStyle.Fill;
        Controls.Add(pBar);
    }
}
