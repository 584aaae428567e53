/*
 * Keeps a list of exchange connectors stored under the current user's registry hive, along with
 * order lists and a set of positions keyed by symbol and venue. AddObservation folds each order
 * into its matching position, creating one on first sight and dropping it once its net size is
 * near zero. SaveToRegistry writes each connector to a numbered subkey, and LoadFromRegistry
 * appends one connector per subkey it finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

public sealed partial class RegistryCollection : List<ExchangeConnector>
{
    public List<Order> PendingSamples = new List<Order>();

    public List<Order> ArchivedSamples = new List<Order>();

    public List<Order> ExpiredSamples = new List<Order>();

    public List<Order> ReplacedSamples = new List<Order>();

    public List<Position> Groups = new List<Position>();

    public ExchangeConnector FindEntry(string name)
    {
        NameFilter filter = new NameFilter();
        filter.Name = name;

        // Returns the first connector the filter's Matches accepts, or the default when none does.
        return this.FirstOrDefault(filter.Matches);
    }

    public Position FindGroup(string key, string value)
    {
        KeyValueFilter filter = new KeyValueFilter();
        filter.Key = key;
        filter.Value = value;

        return Groups.FirstOrDefault(filter.Matches);
    }

    public void AddObservation(Order order)
    {
        // The order's group is the key and its venue the value, so positions are found by that
        // pair.
        Position position = FindGroup(order.Group, order.Venue);

        if (position == null)
        {
            position = new Position();
            position.SetSymbol(order.Group);
            position.SetVenue(order.Venue);
            position.SetSide(order.Side);
            position.SetFees(0d);
            position.SetMargin(0d);
            // The threshold comes from the first order's margin only; later orders for this group
            // leave it unchanged.
            position.SetThreshold(order.Margin);
            position.SetOpenTime(DateTime.Now);
            position.SetCloseTime(DateTime.Now);
            position.SetComment(order.Note);
            position.SetReference(StringTable.ye(-473073522));
            position.SetBalance(0d);
            position.Trades.Add(order);
            position.RecalculateAveragePrice();
            Groups.Add(position);
        }
        else
        {
            position.SetCloseTime(DateTime.Now);
            position.Trades.Add(order);
            position.RecalculateAveragePrice();

            // Any net position below 0.00001, negative ones included, removes the group, so the
            // next order for the pair starts a fresh position.
            if (position.GetNetPosition() < 0.00001)
                Groups.Remove(position);
        }
    }

    public void SaveToRegistry(string keyPath, string settingsName)
    {
        var root = Registry.CurrentUser;
        root.CreateSubKey(keyPath);

        // Errors here are swallowed, so a missing subtree on first save does not stop the write.
        try
        {
            root.DeleteSubKeyTree(keyPath + StringTable.ye(-473073295));
        }
        catch (Exception)
        {
        }

        int index = 0;

        while (index < Count)
        {
            // Each connector's subkey name ends with its list index, for example index 2 gives a
            // name ending in "2".
            this[index].SaveSettingsToRegistry(keyPath + StringTable.ye(-473073298) + index.ToString(), settingsName);
            index++;
        }
    }

    public void LoadFromRegistry(string keyPath, string settingsName)
    {
        var root = Registry.CurrentUser;
        var key = root.OpenSubKey(keyPath + StringTable.ye(-473073295));

        if (key == null)
            return;

        var subKeyNames = key.GetSubKeyNames();

        // Loaded connectors are added to the entries already in the list, which is not cleared
        // first.
        for (int index = 0; index < subKeyNames.Length; index++)
        {
            ExchangeConnector connector = new ExchangeConnector();
            connector.LoadSettingsFromRegistry(keyPath + StringTable.ye(-473073339) + subKeyNames[index], settingsName);
            Add(connector);
        }
    }

    private sealed partial class NameFilter
    {
        public string Name;
    }

    private sealed partial class KeyValueFilter
    {
        public string Key;

        public string Value;
    }
}
