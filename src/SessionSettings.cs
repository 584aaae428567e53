/*
 * Holds the settings for one session: a primary and a secondary endpoint, retry and backoff
 * values, a security flag and connect/disconnect time spans. Connect and Disconnect hand the work
 * to the endpoints as ConnectionBase objects. SaveSettings and LoadSettings move the persistable
 * subset through a key under the current user's registry hive, using the same value names in both.
 */
using System;
using System.IO.Compression;
using System.Windows.Forms;
using FXCommonObjects;
using System.Security.Cryptography;
using Jayrock.Json;
using WebSocket4Net;
using Microsoft.Win32;

public sealed class SessionSettings
{
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  private string sessionName;
  public FXCommonObjects.SessionType sessionType = FXCommonObjects.SessionType.FIX;
  public FXCommonObjects.SessionType secondarySessionType = FXCommonObjects.SessionType.FIX;
  /// <summary>
  /// Typed as object; Connect and Disconnect cast both endpoints to ConnectionBase before calling
  /// them. The same instance may fill both slots.
  /// </summary>
  public object primaryEndpoint = null;
  public object secondaryEndpoint = null;
  public bool isEnabled = false;
  public bool isPersistent = false;
  public int retryCount = 0;
  public int maxRetries = 0;
  public bool isSecure = false;
  public double backoffFactor = 0d;
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  private System.TimeSpan timeToDisconnect = System.TimeSpan.Zero;
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  private System.TimeSpan timeToConnect = System.TimeSpan.Zero;
  /// <summary>
  /// Both values are taken from the local clock when the object is built, so two instances made at
  /// different times differ here.
  /// </summary>
  public int startHour = System.DateTime.Now.Hour;
  public double weight = 0d;
  public System.DateTime expiresAt = System.DateTime.Now.AddDays(1d);
  public string defaultName = StringTable.Get((int) -473084076);
  public SessionSettings()
  {
    this.primaryEndpoint = null;
    this.secondaryEndpoint = null;
    this.isEnabled = false;
  }
  /// <summary>
  /// Copies the name, both session types, the enabled and persistent flags and the retry and
  /// backoff values. Endpoints, isSecure, startHour, weight and both time spans keep their field
  /// defaults, and expiresAt is set to one day from now rather than copied.
  /// </summary>
  public SessionSettings(SessionSettings other)
  {
    this.isEnabled = other.isEnabled;
    this.SessionName = other.SessionName;
    this.sessionType = other.sessionType;
    this.secondarySessionType = other.secondarySessionType;
    this.isPersistent = other.isPersistent;
    this.retryCount = other.retryCount;
    this.maxRetries = other.maxRetries;
    this.backoffFactor = other.backoffFactor;
    this.expiresAt = System.DateTime.Now.AddDays(1d);
  }
  public string SessionName
  {
    get
    {
      return this.sessionName;
    }
    set
    {
      this.sessionName = value;
    }
  }
  public System.TimeSpan TimeToDisconnect
  {
    get
    {
      return this.timeToDisconnect;
    }
    set
    {
      this.timeToDisconnect = value;
    }
  }
  public System.TimeSpan TimeToConnect
  {
    get
    {
      return this.timeToConnect;
    }
    set
    {
      this.timeToConnect = value;
    }
  }
  public void Reset()
  {
  }
  public void Connect()
  {
    this.Reset();
    if (this.primaryEndpoint != null)
      (this.primaryEndpoint as ConnectionBase).Connect();
    // The reference check keeps one shared endpoint from being connected twice; a null secondary
    // is skipped.
    if (this.primaryEndpoint != this.secondaryEndpoint && this.secondaryEndpoint != null)
      (this.secondaryEndpoint as ConnectionBase).Connect();
  }
  public void Disconnect()
  {
    (this.primaryEndpoint as ConnectionBase).Disconnect();
    // When both slots hold the same object, Disconnect is called on it only once.
    if (!(this.primaryEndpoint == this.secondaryEndpoint))
      (this.secondaryEndpoint as ConnectionBase).Disconnect();
  }
  public void SaveSettings(string keyPath)
  {
    RegistryKey currentUser = Registry.CurrentUser;
    // CreateSubKey opens the key, or creates it first if it is absent, so saving works on a first
    // run.
    RegistryKey subKey = currentUser.CreateSubKey(keyPath);
    subKey.SetValue(StringTable.Get((int) -473055615), this.isPersistent);
    subKey.SetValue(StringTable.Get((int) -473055388), this.retryCount);
    subKey.SetValue(StringTable.Get((int) -473055396), this.maxRetries);
    subKey.SetValue(StringTable.Get((int) -473084070), this.backoffFactor);
    subKey.SetValue(StringTable.Get((int) -473084106), this.isSecure);
    // Time spans are stored as text so that LoadSettings can read them back with TimeSpan.Parse.
    subKey.SetValue(StringTable.Get((int) -473084128), this.TimeToConnect.ToString());
    subKey.SetValue(StringTable.Get((int) -473084132), this.TimeToDisconnect.ToString());
  }
  public void LoadSettings(string keyPath)
  {
    // Fields are assigned one at a time in order, so if one parse throws, the earlier fields keep
    // their loaded values and the later ones keep their old values. The exception is caught and
    // discarded.
    try
    {
      RegistryKey currentUser = Registry.CurrentUser;
      RegistryKey subKey = currentUser.CreateSubKey(keyPath);
      bool result1 = false;
      bool result2 = false;
      // A missing value falls back to the StringTable default. If bool.TryParse cannot read the
      // text, it leaves result1 false.
      bool.TryParse(subKey.GetValue(StringTable.Get((int) -473055615), StringTable.Get((int) -473049043)).ToString(), out result1);
      this.isPersistent = result1;
      // Unlike the flags, numbers use Parse, so unreadable text throws and ends loading early.
      this.retryCount = int.Parse(subKey.GetValue(StringTable.Get((int) -473055388), StringTable.Get((int) -473045457)).ToString());
      this.maxRetries = int.Parse(subKey.GetValue(StringTable.Get((int) -473055396), StringTable.Get((int) -473045457)).ToString());
      this.backoffFactor = double.Parse(subKey.GetValue(StringTable.Get((int) -473084070), StringTable.Get((int) -473045457)).ToString());
      bool.TryParse(subKey.GetValue(StringTable.Get((int) -473084106), StringTable.Get((int) -473049043)).ToString(), out result2);
      this.isSecure = result2;
      this.TimeToConnect = System.TimeSpan.Parse(subKey.GetValue(StringTable.Get((int) -473084128), StringTable.Get((int) -473045457)).ToString());
      this.TimeToDisconnect = System.TimeSpan.Parse(subKey.GetValue(StringTable.Get((int) -473084132), StringTable.Get((int) -473045457)).ToString());

    }
    catch (Exception)
    {
    }
  }
}
