/*
 * Holds four connection settings in memory and exposes them as an array. Lookup finds key=value
 * entries in the options string, and the settings can be saved to or loaded from a path under the
 * current user's registry hive. Each getter pairs with one field and one registry value name.
 * LoadFromRegistry falls back to the field defaults for any value that is missing.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

public sealed class ConnectionSettings
{

	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string tradeAmount = string.Empty;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string apiKey = "YOUR_API_KEY";
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string apiSecret = string.Empty;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double threshold = 0.002;
	public ConnectionSettings() { }

	public string GetLogin()
	{
		return tradeAmount;
	}
	public void SetLogin(string value)
	{
		tradeAmount = value;
	}

	public string GetServer()
	{
		return apiKey;
	}

	public void SetServer(string value)
	{
		apiKey = value;
	}

	public string GetOptions()
	{
		return apiSecret;
	}

	public void SetOptions(string value)
	{
		apiSecret = value;
	}

	public double GetTolerance()
	{
		return threshold;
	}

	public void SetTolerance(double value)
	{
		threshold = value;
	}

	public string[] ToArray()
	{
		string[] values = { string.Empty, string.Empty, string.Empty, string.Empty };
		values[0] = this.GetLogin();
		values[1] = this.GetServer();
		values[2] = this.GetOptions();
		// F5 gives five decimals, so the default 0.002 becomes 0.00200 under a culture that uses a
		// dot.
		values[3] = this.GetTolerance().ToString("F5");
		return values;
	}

	/// <summary>
	/// With options a=1,b=2, Lookup("b") returns 2, an unmatched name such as c is returned
	/// unchanged, and an empty name returns an empty string.
	/// </summary>
	public String Lookup(string name)
	{
		if (name == string.Empty)
			return string.Empty;
		var pairs = GetOptions().Split(',');
		for (var i = 0; i < pairs.Length; i++)
		{
			var parts = pairs[i].Split('=');
			if (parts[0] == name)
			{
				return parts[1];
			}
		}
		return name;
	}



	public void SaveToRegistry(string path)
	{
		// Any registry failure is swallowed, so the caller gets no sign that a save failed.
		try
		{
			var root = Registry.CurrentUser;
			var key = root.CreateSubKey(path);
			key.SetValue("APIKey", GetLogin().ToString());
			key.SetValue("APISecret", GetServer());
			key.SetValue("URI", GetOptions());
			key.SetValue("Threshold", GetTolerance());
		}
		catch (Exception)
		{
		}
	}

	public void LoadFromRegistry(string path)
	{
		var root = Registry.CurrentUser;
		// CreateSubKey opens the key or creates it empty, so a first run reads only defaults.
		var key = root.CreateSubKey(path);
		SetLogin(key.GetValue("APIKey", string.Empty).ToString());
		SetServer(key.GetValue("APISecret", "YOUR_API_KEY").ToString());
		SetOptions(key.GetValue("URI", string.Empty).ToString());
		SetTolerance(Double.Parse(key.GetValue("Threshold", 0.002).ToString()));
	}
}
