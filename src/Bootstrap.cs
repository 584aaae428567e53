using System.Windows.Forms;

/// <summary>
/// The Windows Forms start: the assembly guard, visual styles, then the main window.
/// </summary>
internal static class Bootstrap
{
    public static void Run()
    {
        AssemblyGuard.ExitOnBlockedAssembly();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MarketWatchForm());
    }
}
