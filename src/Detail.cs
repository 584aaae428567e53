/// <summary>
/// Holds seven string values, each stored exactly as passed to the constructor in the same
/// position. The fields are public and writable, so they can be changed after construction, and
/// null arguments stay null.
/// </summary>
public sealed class Detail
{
    public string FirstValue;
    public string SecondValue;
    public string ThirdValue;
    public string FourthValue;
    public string FifthValue;
    public string SixthValue;
    public string SeventhValue;

    public Detail(string firstValue, string secondValue, string thirdValue, string fourthValue, string fifthValue, string sixthValue, string seventhValue)
    {
        this.FirstValue = firstValue;
        this.SecondValue = secondValue;
        this.ThirdValue = thirdValue;
        this.FourthValue = fourthValue;
        this.FifthValue = fifthValue;
        this.SixthValue = sixthValue;
        this.SeventhValue = seventhValue;
    }
}
