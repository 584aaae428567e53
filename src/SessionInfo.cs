/// <summary>
/// Holds a session's error code and error text, each read and set through a paired getter and
/// setter; the text starts empty.
/// </summary>
public sealed class SessionInfo
{
	private int errorCode;

	private string errorText = string.Empty;

	public int ErrorCode2()
	{
		return errorCode;
	}

	public void ErrorCode2(int value)
	{
		errorCode = value;
	}

	public string ErrorText2()
	{
		return errorText;
	}

	public void ErrorText2(string value)
	{
		errorText = value;
	}
}
