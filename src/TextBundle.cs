/// <summary>
/// Groups four public, mutable string fields, each null until assigned, with no behavior.
/// </summary>
public sealed class TextBundle
{
    public string FirstText;

    public string SecondText;

    public string ThirdText;

    public string FourthText;
}
