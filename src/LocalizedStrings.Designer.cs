[System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[System.Diagnostics.DebuggerNonUserCode]
internal sealed class LocalizedStrings
{
    private static System.Resources.ResourceManager resourceMan;
    private static System.Globalization.CultureInfo resourceCulture;

    internal LocalizedStrings()
    {
    }

    internal static System.Resources.ResourceManager ResourceManager
    {
        get
        {
            if (resourceMan == null)
            {
                System.Resources.ResourceManager temp = new System.Resources.ResourceManager("CryptoArbitrageMonitor.LocalizedStrings", typeof(LocalizedStrings).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
    }

    internal static System.Globalization.CultureInfo Culture
    {
        get
        {
            return resourceCulture;
        }
        set
        {
            resourceCulture = value;
        }
    }
}
