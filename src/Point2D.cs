/// <summary>
/// Mutable point holding coordinates, label, name and id; only the parameterless constructor fills
/// Name, from a StringTable lookup.
/// </summary>
public sealed class Point2D
{
    public double X;
    public double Y;
    public string Label;
    public string Name;
    public long Id;

    public Point2D()
    {
        Name = StringTable.Get(-473045457);
    }

    /// <summary>
    /// Name stays null here and Id stays zero.
    /// </summary>
    public Point2D(double x, double y, string label = "")
    {
        X = x;
        Y = y;
        Label = label;
    }
}
