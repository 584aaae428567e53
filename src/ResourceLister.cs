/*
 * Lists an assembly's manifest resource names. For the assembly that holds this class, it also
 * appends extra names from a pipe-separated StringTable entry; any other assembly gets the
 * runtime's list unchanged.
 */
using System;
using System.Reflection;

internal static class ResourceLister
{
    private static readonly Assembly ThisAssembly;

    static ResourceLister()
    {
        ResourceLister.ThisAssembly = typeof(ResourceLister).Assembly;
    }

    private static string[] GetAllResourceNames(Assembly assembly)
    {
        int num;
        string[] manifestResourceNames = assembly.GetManifestResourceNames();
        // Only this class's own assembly receives the extra names.
        if (assembly != ResourceLister.ThisAssembly)
        {
            return manifestResourceNames;
        }

        string s = StringTable.GetString(-473084703);
        string[] strArrays = s.Split(new char[] { '|' });
        int length = (int)manifestResourceNames.Length;
        int num1 = (int)strArrays.Length;
        // The array grows by the number of extra names, which are copied after the originals; e.g.
        // 3 manifest names plus 2 extras give 5, with the extras at indices 3 and 4.
        Array.Resize<string>(ref manifestResourceNames, length + num1);
        for (num = 0; num != num1; num++)
        {
            manifestResourceNames[length + num] = strArrays[num];
        }
        return manifestResourceNames;
    }

    /// <summary>
    /// Forwards directly to GetAllResourceNames.
    /// </summary>
    internal static string[] GetResourceNames(Assembly assembly)
    {
        string[] strArrays = ResourceLister.GetAllResourceNames(assembly);
        return strArrays;
    }
}
