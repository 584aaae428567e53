/*
 * Saves a label, description, tag, enabled flag and a list of Instrument items under a key in the
 * current user's registry hive, and reads them back. Each item writes and reads itself under a
 * child path, and loading creates one Instrument for each subkey name it finds.
 */
using System.Windows.Forms;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Text;

/// <summary>
/// Класс, хранящий все настройки программы.
/// </summary>
public sealed class RegistrySettingsStore
{
    /// <summary>
    /// Создаёт новый экземпляр <see cref="RegistrySettingsStore"/>.
    /// </summary>
    public RegistrySettingsStore() 
    { 
    }

    public ItemList Entries = new ItemList();
    public string Label = string.Empty;
    public string Description = string.Empty;
    public string Tag = string.Empty;

    public bool IsEnabled = false;

    /// <summary>
    /// Сохраняет настройки в реестр.
    /// </summary>
    /// <param name="subKey">Путь к ключу реестра, в котором нужно сохранить настройки.</param>
    public void SaveToRegistry(string subKey)
    {
        RegistryKey root = Registry.CurrentUser;
        RegistryKey key = root.CreateSubKey(subKey);

        // Value names come from StringTable ids, and LoadFromRegistry uses the same ids, which
        // pairs each field with its stored value.
        key.SetValue(StringTable.GetString(-473083992), Label);
        key.SetValue(StringTable.GetString(-473084005), Description);
        // SetValue stores the bool as its text form, which bool.Parse reads back on load.
        key.SetValue(StringTable.GetString(-473084020), IsEnabled);
        key.SetValue(StringTable.GetString(-473084806), Tag);

        foreach (Instrument item in Entries)
        {
            item.SaveToRegistry(subKey + StringTable.GetString(-473084823) + item.UnicId.ToString());
        }
    }

    /// <summary>
    /// Загружает настройки из реестра.
    /// </summary>
    /// <param name="subKey">Путь к ключу реестра, из которого нужно загрузить настройки.</param>
    public void LoadFromRegistry(string subKey)
    {
        RegistryKey root = Registry.CurrentUser;
        // Loading also uses CreateSubKey, so a missing key is created and every field falls back
        // to its default.
        RegistryKey key = root.CreateSubKey(subKey);

        Label = key.GetValue(StringTable.GetString(-473083992), string.Empty).ToString();
        Description = key.GetValue(StringTable.GetString(-473084005), string.Empty).ToString();
        Tag = key.GetValue(StringTable.GetString(-473084806), string.Empty).ToString();

        // bool.Parse throws FormatException if the stored text is not a boolean string.
        IsEnabled = bool.Parse(key.GetValue(StringTable.GetString(-473084020),
            StringTable.GetString(-473049043)).ToString());

        // OpenSubKey returns null when the child key is absent, and then no items are loaded.
        RegistryKey entriesKey = root.OpenSubKey(subKey + StringTable.GetString(-473084850));
        if (entriesKey != null)
        {
            string[] names = entriesKey.GetSubKeyNames();

            for (int i = 0; i < names.Length; i++)
            {
                Instrument item = new Instrument();
                item.LoadFromRegistry(subKey + StringTable.GetString(-473084867) + names[i]);
                // Items are appended to whatever Entries already holds, because the list is not
                // cleared first.
                Entries.Add(item);
            }
        }
    }
}
