/// <summary>
/// The collection check that OrderGateway applies to array values before signing them.
/// </summary>
internal static class CollectionUtil
{
    /// <summary>
    /// True when the array holds at least one element.
    /// </summary>
    public static bool kx<T>(T[] array)
    {
        return array.Length > 0;
    }
}
