/// <summary>
/// Look-up of the program's hidden texts by id. The texts themselves are not part of this source:
/// the table holds none, and every id reads as an empty string. Get and GetString are the same call
/// under the names other files use.
/// </summary>
internal static class StringTable
{
    public static string ye(int id)
    {
        return string.Empty;
    }

    public static string Get(int id)
    {
        return ye(id);
    }

    public static string GetString(int id)
    {
        return ye(id);
    }
}
