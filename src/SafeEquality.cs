public static class SafeEquality
{

    // Equal only when both values are non-zero and match.
    public static bool AreEqualWhenPresent(int left, int right)
    {
        // Two zeros compare unequal, since zero means absent.
        return (left != 0 && right != 0 && left == right);
    }

    public static bool AreEqualWhenPresent(long left, long right)
    {
        return (left != 0L && right != 0L && left == right);
    }

    // Equal only when neither value is the empty string and they match.
    public static bool AreEqualWhenPresent(string left, string right)
    {
        // Null counts as present here, so two null strings compare equal; string == compares by
        // content, not reference.
        return (left != string.Empty && right != string.Empty && left == right);
    }

}
