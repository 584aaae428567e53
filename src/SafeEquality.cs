public static class SafeEquality
{

    // Equal only when both values are non-zero and match.
    public static bool AreEqualWhenPresent(int a, int r)
    {
        // Two zeros compare unequal, since zero means absent.
        return (a != 0 && r != 0 && a == r);
    }

    public static bool AreEqualWhenPresent(long a, long r)
    {
        return (a != 0L && r != 0L && a == r);
    }

    // Equal only when neither value is the empty string and they match.
    public static bool AreEqualWhenPresent(string a, string r)
    {
        // Null counts as present here, so two null strings compare equal; string == compares by
        // content, not reference.
        return (a != string.Empty && r != string.Empty && a == r);
    }

}
