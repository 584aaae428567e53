using System;
using System.Reflection;

public static class AssemblyGuard
{
    public static void ExitOnBlockedAssembly()
    {
        // Only assemblies already loaded at this call are checked.
        System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        try
        {
            foreach (Assembly assembly in assemblies)
            {
                // An assembly counts as blocked only when its full name holds the first text and
                // lacks the second.
                bool isBlocked = assembly.FullName.Contains(StringTable.ye(-473083898)) && !assembly.FullName.Contains(StringTable.ye(-473083659));
                if (isBlocked)
                {
                    // Exit code 0 reports a normal end.
                    Environment.Exit(0);
                    return;
                }
            }
        } catch { }
    }
}
