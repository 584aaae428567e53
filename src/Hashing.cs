/*
 * Turns strings and byte arrays into SHA-256 and SHA-512 digests and HMACs, and formats them as
 * raw bytes, Base64, uppercase hex or lowercase hex. It also provides a blocking HTTP helper and a
 * few string splitters. Each hashing method stands alone: it encodes its text, computes one digest
 * and formats it. Sha512Hash and HmacSha512HexWithFormat encode text as ASCII, while the other
 * text-taking methods use UTF-8, and the hex case also varies. So two methods built on the same
 * algorithm can return different strings for the same input. SendHttpRequest reports its outcome
 * only through out parameters.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.IO;

using CryptoConnectors;

public sealed class Hashing
{

    /// <summary>
    /// Builds uppercase hex, two digits per byte, by repeated concatenation; bytes {10, 255} give
    /// "0AFF", and an empty array gives an empty string.
    /// </summary>
    protected static string ByteArrayToHexString(byte[] array)
    {
        string hexString = string.Empty;

        foreach (byte octet in array)
        {
            hexString += octet.ToString("X2");
        }

        return hexString;
    }

    /// <summary>
    /// connvert to string
    /// </summary>
    /// <param name="array"></param>
    /// <returns></returns>
    protected static string ByteArrayToBase64(byte[] array)
    {
        // Standard Base64 with '+', '/' and '=' padding, so a 64-byte digest becomes 88
        // characters.
        string returns = System.Convert.ToBase64String(array);
        return (returns);
    }


    /// <summary>
    /// Hashes the ASCII bytes of input and returns Base64 only when type is Base64; null or any
    /// other value gives 128 uppercase hex characters. ASCII encoding turns non-ASCII characters
    /// into '?' before hashing.
    /// </summary>
    public static string Sha512Hash(string input, CryptoConnectors.SignOutputType? type)
    {
        var bytes = System.Text.Encoding.ASCII.GetBytes(input);

        using (var hash = SHA512.Create())
        {
            var hashedInputBytes = hash.ComputeHash(bytes);
            var hashedInputStringBuilder = type == CryptoConnectors.SignOutputType.Base64 ? ByteArrayToBase64(hashedInputBytes) : ByteArrayToHexString(hashedInputBytes);

            return hashedInputStringBuilder;
        }
    }


    /// <summary>
    /// Both key and input are ASCII-encoded, and the result is 128 uppercase hex characters with
    /// the separators removed.
    /// </summary>
    public static string HmacSha512HexWithFormat(string input, string key, CryptoConnectors.SignOutputType? type)
    {
        var hmacsha512 = new HMACSHA512(System.Text.Encoding.ASCII.GetBytes(key));
        var hash = hmacsha512.ComputeHash(System.Text.Encoding.ASCII.GetBytes(input));

        // Replace "-" because ToString returns hex value separated with "-" for each byte.
        var digest = BitConverter.ToString(hash).Replace("-", string.Empty);

        return digest;
    }

    /// <summary>
    /// Returns the raw 64-byte HMAC-SHA512 and disposes the hasher after one use; HmacSha256Bytes
    /// below does the same with 32 bytes.
    /// </summary>
    public static byte[] HmacSha512Bytes(byte[] message, byte[] secret)
    {
        using (var hmacsha512 = new HMACSHA512(secret))
        {
            var hash = hmacsha512.ComputeHash(message);
            return (hash);
        }
    }

    public static byte[] HmacSha256Bytes(byte[] message, byte[] secret)
    {
        using (var hmacsha512 = new HMACSHA256(secret))
        {
            var hash = hmacsha512.ComputeHash(message);
            return (hash);
        }
    }

    /// <summary>
    /// The local named key actually holds the UTF-8 bytes of message; the secret is used as raw
    /// bytes, and the output is 44 Base64 characters.
    /// </summary>
    public static string HmacSha256Base64(string message, byte[] secret)
    {
        byte[] key = System.Text.Encoding.UTF8.GetBytes(message);

        using (var hmac = new HMACSHA256(secret))
        {
            byte[] hashBytes = hmac.ComputeHash(key);
            return Convert.ToBase64String(hashBytes);
        }
    }

    /// <summary>
    /// UTF-8 encodes both key and message, so non-ASCII text is kept, and returns 88 Base64
    /// characters; HmacSha256Base64Text below gives 44.
    /// </summary>
    public static string HmacSha512Base64Text(string message, string key)
    {
        var encoding = new System.Text.UTF8Encoding();
        var keyBytes = encoding.GetBytes(key);
        var hmac512 = new HMACSHA512(keyBytes);

        var messageBytes = encoding.GetBytes(message);
        var messageHash = hmac512.ComputeHash(messageBytes);

        string result = System.Convert.ToBase64String(messageHash);

        return (result);
    }

    public static string HmacSha256Base64Text(string message, string key)
    {
        var encoding = new System.Text.UTF8Encoding();
        var keyBytes = encoding.GetBytes(key);
        var hmac256 = new HMACSHA256(keyBytes);

        var messageBytes = encoding.GetBytes(message);
        var messageHash = hmac256.ComputeHash(messageBytes);

        string result = System.Convert.ToBase64String(messageHash);

        return (result);
    }

    /// <summary>
    /// Lowercase hex via ToHexFormatted, 64 characters here and 128 in HmacSha512Hex, unlike the
    /// uppercase output of the ASCII-based methods.
    /// </summary>
    public static string HmacSha256Hex(string message, string key)
    {
        var encoding = new System.Text.UTF8Encoding();
        var keyBytes = encoding.GetBytes(key);
        var hmac256 = new HMACSHA256(keyBytes);

        var messageBytes = encoding.GetBytes(message);
        var messageHash = hmac256.ComputeHash(messageBytes);

        string result = ToHexFormatted(messageHash);

        return (result);
    }

    public static string HmacSha512Hex(string message, string key)
    {
        var encoding = new System.Text.UTF8Encoding();
        var keyBytes = encoding.GetBytes(key);
        var hmac512 = new HMACSHA512(keyBytes);

        var messageBytes = encoding.GetBytes(message);
        var messageHash = hmac512.ComputeHash(messageBytes);

        string result = ToHexFormatted(messageHash);

        return (result);
    }

    /// <summary>
    /// Returns the unformatted 32-byte SHA-256 of the UTF-8 bytes of message.
    /// </summary>
    public static byte[] Sha256Bytes(string message)
    {
        using (SHA256 hash = SHA256.Create())
        {
            Encoding encoding = Encoding.UTF8;

            byte[] result = hash.ComputeHash(encoding.GetBytes(message));
            return (result);
        }
    }

    /// <summary>
    /// Same result as HmacSha256Hex with the arguments swapped: key first, then the text to sign.
    /// </summary>
    public static string HmacSha256HexKeyFirst(string key, string source)
    {
        var encoding = new System.Text.UTF8Encoding();
        var keyBytes = encoding.GetBytes(key);
        var hmac256 = new HMACSHA256(keyBytes);

        var messageBytes = encoding.GetBytes(source);
        var messageHash = hmac256.ComputeHash(messageBytes);

        string result = ToHexFormatted(messageHash);

        return (result);
    }

    /// <summary>
    /// The builder is sized to the exact output length, two characters per byte; bytes {10, 255}
    /// give "0aff".
    /// </summary>
    public static string ToHexFormatted(byte[] data)
    {
        StringBuilder sb = new StringBuilder(data.Length * 2);

        foreach (byte b in data)
        {
            sb.AppendFormat("{0:x2}", b);
        }

        string result = sb.ToString();

        return result;
    }

    /// <summary>
    /// Maps URL-safe Base64 back to standard Base64: '-' becomes '+', '_' becomes '/' and "%3D"
    /// becomes '=', so "a-b_c%3D" turns into "a+b/c=". Replace is case-sensitive, so a lowercase
    /// "%3d" stays as it is.
    /// </summary>
    public static string UrlSafeEncode(string data)
    {
        string newData;
        newData = data.Replace("-", "+");
        newData = newData.Replace("_", "/");
        newData = newData.Replace("%3D", "=");
        return newData;
    }

    /// <summary>
    /// Never throws. Failures are reported through statusCode and errorMessage, and setup failures
    /// use ExpectationFailed. A server that does not answer within 100 s fails the request.
    /// </summary>
    public static void SendHttpRequest(string hostUrl, string getParam, string postData, string method, string contentType, string UA, out string returnString, out HttpStatusCode statusCode, out string errorMessage, string proxyUrl = "")
    {
        errorMessage = string.Empty;
        returnString = string.Empty;
        // Create web request
        HttpWebRequest request = null;


        // Setup and body upload share one try, so a failure before any response exists, such as a
        // malformed URL or a body sent with GET, ends the call with ExpectationFailed.
        try
        {
            // getParam is appended verbatim and must already carry its '?' and any URL encoding.
            request = (HttpWebRequest)HttpWebRequest.Create(hostUrl + getParam);

            request.Method = method;
            request.KeepAlive = true;
            request.Timeout = 100000;

            // An empty proxyUrl sets Proxy to null, which bypasses the system default proxy; a
            // given proxy is skipped for local addresses.
            if (proxyUrl != string.Empty)
            {
                request.Proxy = new WebProxy(proxyUrl, true);
            }
            else
            {
                request.Proxy = null;
            }

            request.ContentType = contentType;

            request.UserAgent = UA;

            // Write post data to requested URL
            if (postData != null)
            {
                // Disposing the writer closes the request stream, and that has to happen before
                // GetResponse is called.
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(postData);
                }
            }
        }
        catch (System.Exception ec)
        {
            errorMessage = ec.Message;
            statusCode = HttpStatusCode.ExpectationFailed;
            return;
        }


        // Get response
        try
        {
            // GetResponse throws WebException for non-success statuses, so getting past it means
            // success, and OK is set directly instead of being read from the response.
            System.Net.WebResponse response = request.GetResponse();

            // Get the stream containing all content returned by requested server
            Stream dataStream = response.GetResponseStream();

            StreamReader reader = new StreamReader(dataStream);

            // Read content
            returnString = reader.ReadToEnd();

            dataStream.Close();
            response.Close();

            statusCode = HttpStatusCode.OK;
        }
        catch (WebException ec)
        {
            // With a server response, its status code is returned and errorMessage gets the
            // exception text; the body is not read, so returnString stays empty.
            if (ec.Response != null)
            {
                Stream dataStream = ec.Response.GetResponseStream();

                StreamReader reader = new StreamReader(dataStream);

                statusCode = ((HttpWebResponse)ec.Response).StatusCode;
                reader.Close();
                ec.Response.Close();

                var responseString = ec.Message;

                errorMessage = responseString;
            }
            else
            {
                // Without a response, for example on a timeout, the exception text goes into
                // returnString rather than errorMessage, so callers must check statusCode before
                // treating returnString as content.
                statusCode = HttpStatusCode.ExpectationFailed;
                returnString = ec.Message;
            }
        }
        catch (System.Exception ec)
        {
            statusCode = HttpStatusCode.ExpectationFailed;
            errorMessage = ec.Message;
        }
    }

    public static string ExtractSegment(string parameters)
    {
        int pos = parameters.IndexOf(@"://");
        int endPos;

        if (pos <= 0)
        {
            return (parameters);
        }
        else
        {
            endPos = parameters.IndexOf(@"/", pos + 3);
            if (endPos <= 0 || endPos <= pos)
            {
                return (parameters);
            }
            else
            {
                return parameters.Substring(pos, endPos - pos);
            }
        }
    }

    /// <summary>
    /// Splits on every delimiter and returns the first piece, so "a=b=c" with '=' gives "a"; a
    /// source without the delimiter is returned whole.
    /// </summary>
    public static string SplitFirst(string source, char delemiter)
    {
        string[] reformatted = source.Split(delemiter);
        if (reformatted.Length > 1)
        {
            return (reformatted[0]);
        }
        else
        {
            return (source);
        }
    }

    /// <summary>
    /// Returns only the second piece, not the rest, so "a=b=c" gives "b"; a source without the
    /// delimiter is returned whole.
    /// </summary>
    public static string SplitSecond(string source, char delemiter)
    {
        string[] reformatted = source.Split(delemiter);
        if (reformatted.Length > 1)
        {
            return (reformatted[1]);
        }
        else
        {
            return (source);
        }
    }
}
