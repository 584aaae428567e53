/// <summary>
/// Stores a boolean and a string behind plain get and set methods with no checks, and both fields
/// are hidden from the debugger's variable view.
/// </summary>
public sealed class StatusHolder
{
	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private bool flag;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private string text;

	public bool GetFlag(){
        return flag;
    }
		
	public void SetFlag(bool value){
        flag = value;
    }

	/// <summary>
	/// Returns null until SetText is called, because the field has no initializer.
	/// </summary>
	public string GetText(){
		return text;
	}
	
	public void SetText(string value){
        text = value;
    }
}
