/*
 * ItemList holds Instrument records and fills them from a comma-separated file, from the lines of
 * a RichTextBox, or from the checked rows of a DataGridView. Each loader clears the list first, so
 * a load replaces the contents rather than appending. The Find methods scan in list order and
 * return the first match or null. SortItems orders by Name and is called by the loaders that sort.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

public sealed class ItemList : List<Instrument>
{
    public ItemList()
    {
    }

    public void LoadFile(string path, bool sort)
    {
        string[] parts;
        // The encoding is detected first so the file is read with the encoding it was written in.
        System.Text.Encoding encoding = EncodingDetector.DetectEncoding(path);
        base.Clear();
        string[] lines = System.IO.File.ReadAllLines(path, encoding);
        foreach (string line in lines)
        {
            // A semicolon anywhere on a line skips the whole line, not just the text after it.
            bool isComment = !(line.IndexOf(';') == -1);
            if (isComment)
            {
                continue;
            }
            parts = line.Split(new char[] { ',' });
            try
            {
                // The fields map to UnicId, Name, multiplier and NumDigits, as in LoadFromFile. A
                // line with fewer than four fields or a bad number throws, and the empty catch
                // drops that line.
                base.Add(new Instrument(Int32.Parse(parts[0].Trim()), parts[1].Trim(), Double.Parse(parts[2].Trim()), Int32.Parse(parts[3].Trim())));
            }
            catch (Exception ) { }
        }
        {
            if (sort)
            {
                this.SortItems();
            }
        }
    }

    /// <summary>
    /// Reads back the "UnicId,Name,NumDigits" lines that MarketWatchForm.SaveSelectedExchanges
    /// writes; the multiplier is 0, as for instruments found by discovery.
    /// </summary>
    public void LoadFromFile(string path, bool sort)
    {
        base.Clear();
        foreach (string line in System.IO.File.ReadAllLines(path, System.Text.Encoding.ASCII))
        {
            string[] parts = line.Split(',');
            // Lines without exactly three fields are skipped. A bad number in a three-field line
            // is not caught, so the exception leaves the method with the list partly filled.
            if (parts.Length == 3)
            {
                base.Add(new Instrument(Int32.Parse(parts[0]), parts[1], 0.0, Int32.Parse(parts[2])));
            }
        }
        if (sort)
        {
            this.SortItems();
        }
    }

    /// <summary>
    /// Uses the same line rules as LoadFile but never sorts.
    /// </summary>
    public void LoadFromTextBox(RichTextBox textBox)
    {
        base.Clear();
        for (int index = 0; index < textBox.Lines.Length; index++)
        {
            string[] parts;
            bool isComment = !(textBox.Lines[index].IndexOf(';') == -1);
            if (!isComment)
            {
                parts = textBox.Lines[index].Split(new char[] { ',' });
                try
                {
                    base.Add(new Instrument(Int32.Parse(parts[0].Trim()), parts[1].Trim(), Double.Parse(parts[2].Trim()), Int32.Parse(parts[3].Trim())));
                }
                catch (Exception ) { }
            }
        }
    }

    public void SortItems()
    {
        base.Sort(delegate (Instrument x, Instrument y)
       {
           // This uses string.CompareTo, which is culture-sensitive.
           return x.Name.CompareTo(y.Name);
       });
    }

    public void LoadFromGrid(DataGridView grid)
    {
        base.Clear();
        for (int index = 0; index < grid.RowCount; index++)
        {
            DataGridViewCheckBoxCell checkCell = grid.Rows[index].Cells[0] as DataGridViewCheckBoxCell;
            // Rows are skipped if the first cell is not a checkbox cell, holds null or holds
            // false.
            bool isChecked = (checkCell != null) && (checkCell.Value != null) && ((bool)checkCell.Value);
            Instrument item;
            if (isChecked)
            {
                try
                {
                    item = new Instrument(Int32.Parse(grid.Rows[index].Cells[1].Value.ToString()), grid.Rows[index].Cells[2].Value.ToString(), 0
                    , Int32.Parse(grid.Rows[index].Cells[3].Value.ToString()));
                    this.Add(item);
                }
                catch (Exception ) { }
                // The list is sorted again after each checked row, so it always ends sorted by
                // Name.
                this.SortItems();
            }
        }
    }

    public Instrument FindById(int id)
    {
        foreach (Instrument item in this)
        {
            bool found = item.UnicId == id;
            if (found)
            {
                return item;
            }
        }
        return null;
    }

    public Instrument FindByKey(string key)
    {
        foreach (Instrument item in this)
        {
            bool found = item.currencyCode == key;
            if (found)
            {
                return item;
            }
        }
        return null;
    }

    public Instrument FindByName(string name, bool loose)
    {
        for (int index = 0; index < base.Count; index++)
        {
            // Within each item the exact match is tested first, so a loose match on an earlier
            // item is returned before an exact match on a later one.
            bool found = this[index].Name == name;
            if (found)
            {
                return this[index];
            }
            // In loose mode, four substrings are removed from the stored name before the Contains
            // test.
            bool partial = loose && this[index].Name.Replace(StringTable.ye(-473039615), string.Empty).Replace(StringTable.ye(-473039635), string.Empty).Replace(StringTable.ye(-473056633), string.Empty).Replace(StringTable.ye(-473039643), string.Empty).Contains(name);
            if (partial)
            {
                return this[index];
            }
        }
        return null;
    }
}
