/*
 * Loads records from an ASCII text file, one per line, splitting each line on commas into seven
 * trimmed fields for a Detail. The list's old contents are replaced only when the file exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

public sealed class RecordList: List<Detail>
{
    public RecordList()
    {
    }

    public void LoadFromFile(string path)
    {
        string[] fields;

            
        if (File.Exists(path))
        {
            // Clearing happens only after the existence check, so a missing path leaves the
            // current records untouched.
            this.Clear();
            string[] lines = File.ReadAllLines(path, Encoding.ASCII);

            foreach (string line in lines)
            {
                // Any line containing a semicolon anywhere is skipped entirely.
                if (line.IndexOf(';') !=  -1)
                    continue;

                fields = line.Split(',');
                try
                {
       
                    // Lines with fewer than seven fields throw and are silently dropped by the
                    // empty catch, as is any other exception from building the record; fields
                    // beyond the seventh are ignored.
                    this.Add(new Detail(fields[0].Trim(), fields[1].Trim(), fields[2].Trim(), fields[3].Trim(), fields[4].Trim(), fields[5].Trim(), fields[6].Trim()));
                }
                catch (Exception)
                {
                }
            }
        }
    }
    
}
