/*
 * Entry point: runs on a single-threaded apartment and hands control to Bootstrap.Run.
 */
using System;

internal static class Startup
{
    [STAThread]
    private static void Main()
    {
        Bootstrap.Run();
    }
}
