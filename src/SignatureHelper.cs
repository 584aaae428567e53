/*
 * Builds an uppercase hex MD5 signature from a parameter dictionary. BuildQueryString sorts the
 * pairs by key and joins them with StringTable separators, the key is appended, and ComputeMd5Hex
 * hashes the result. ComputeSignature puts an extra StringTable separator before the key, while
 * ComputeSignatureChecked appends the key directly, so the two give different signatures for the
 * same input.
 */
using Microsoft.CSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Security.Cryptography;

internal sealed class SignatureHelper
{
    public SignatureHelper()
    {

    }


    /// <summary>
    /// Uppercase hex digits indexed by a nibble value from 0 to 15.
    /// </summary>
    private static char[] HexDigits = new char[16] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9',
        'A', 'B', 'C', 'D', 'E', 'F' };


    public static string ComputeSignature(Dictionary<string, string> parameters, string key)
    {
        string result = string.Empty;
        string query = BuildQueryString(parameters);
        // The separator placed before the key is the only difference from ComputeSignatureChecked.
        query = query + StringTable.GetString(-473063585) + key;
        result = ComputeMd5Hex(query);

        return result;
    }

    public static string ComputeSignatureChecked(Dictionary<string, string> parameters, string key)
    {
        string result = string.Empty;
        try
        {
            string query = BuildQueryString(parameters);
            query += key;
            result = ComputeMd5Hex(query);
        }
        catch (Exception ex)
        {
            // Any failure from building or hashing is passed on to the caller.
            throw ex;
        }

        return result;
    }

    public static string BuildQueryString(Dictionary<string, string> parameters)
    {
        string result;
        List<string> keys = new List<string>(parameters.Keys);
        // Sorting by key makes the output independent of the dictionary's insertion order.
        IOrderedEnumerable<KeyValuePair<string, string>> sorted = from e in parameters orderby e.Key ascending select e;

        result = "";
        int index = 0;


        foreach (KeyValuePair<string, string> e in sorted)
        {
            // The pair separator is left off after the final pair; with two entries, only the
            // first pair is followed by one.
            if (index == keys.Count() - 1)
            {
                result += e.Key + StringTable.GetString(-473054896) + e.Value;
            }
            else
            {
                result += e.Key + StringTable.GetString(-473054896) + e.Value + StringTable.GetString(-473054974);
            }
           
            index++;

            // This break fires only after the last pair, so it never skips an entry.
            if (index == keys.Count())
                break;
        }

        return result;
    }

    public static string ComputeMd5Hex(string text)
    {
        string result;
        // Null, empty or whitespace-only text yields an empty string rather than a hash.
        if ((text == null) || (text.Trim().Length == 0))
        {
            result = string.Empty;
        }
        else
        {
            // Bytes come from Encoding.Default, so non-ASCII text hashes according to the
            // platform's default encoding.
            byte[] bytes = Encoding.Default.GetBytes(text);
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            bytes = md5.ComputeHash(bytes);

            StringBuilder s = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte becomes two characters, high nibble first: 0x3C gives "3C", so the 16
                // MD5 bytes make 32 characters.
                s.Append(HexDigits[(bytes[i] & 0xF0) >> 4].ToString() + HexDigits[bytes[i] & 0x0F].ToString());
            }
            result = s.ToString();
        }

        return result;
    }
}
