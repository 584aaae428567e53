/// <summary>Sınıf, String karakterlerinin GZip kullanılarak sıkıştırılma ve açılmasını sağlar.<br />Base64 ve GZip karışımı olarak kodlandırma işlemi yapılıyor.</summary>
internal sealed class GzipCodec2
{
    public GzipCodec2() { }

    /// <summary>Metni GZip ile sıkıştırarak Base64 metin sağlar.</summary>
    /// <returns>Sıkıştırılmış Base64 metni döndürür.</returns>
    public static string CompressToBase64(string text)
    {
        // Null and empty input both yield an empty string rather than a Base64 of an empty GZip
        // stream.
        bool isEmpty = string.IsNullOrEmpty(text) || text.Length == 0;
        string result;
        if (isEmpty)
        {
            result = string.Empty;
        }
        else
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            byte[] compressed = GzipCodec2.Compress(bytes);
            result = System.Convert.ToBase64String(compressed);
        }

        return result;
    }

    public static string DecompressToString(byte[] data)
    {
        // Input must be raw GZip bytes, not Base64 text; decode the output of CompressToBase64
        // before passing it.
        string result = System.Text.Encoding.UTF8.GetString(GzipCodec2.Decompress(data));
        return result;
    }

    /// <summary>Byte Array Türündeki metni GZip ile Sıkıştırır.</summary>
    /// <returns> Çıkış GZip ile Sıkıştırılmış Byte Array Döndürür.</returns>
    public static byte[] Compress(byte[] data)
    {
        System.IO.MemoryStream output = new System.IO.MemoryStream();
        // leaveOpen is true so closing the gzip stream leaves the MemoryStream readable for
        // ToArray.
        System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionMode.Compress, true);
        gzip.Write(data, 0, data.Length);
        // Close must come before ToArray: GZipStream holds buffered data and writes the final
        // block and trailer only on close, so reading output earlier gives a truncated stream.
        gzip.Close();
        byte[] result = output.ToArray();
        return result;
    }

    /// <summary>GZip ile Sıkıştırılmış Byte Array Türündeki İfadeyi Açar.</summary>
    /// <returns>Açılmış Byte Array döndürür.</returns>
    public static byte[] Decompress(byte[] data)
    {
        byte[] buffer;
        System.IO.Compression.GZipStream gzip;
        System.IO.MemoryStream output;
        int read;
        System.IO.MemoryStream input = new System.IO.MemoryStream(data);
        gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress);
        output = new System.IO.MemoryStream();
        buffer = new byte[1024];
        while (true)
        {
            // Read may return fewer bytes than the buffer holds; only zero means the end of the
            // decompressed data.
            read = gzip.Read(buffer, 0, buffer.Length);
            bool finished = read <= 0;
            if (finished)
            {
                break;
            }

            output.Write(buffer, 0, read);
        }

        gzip.Close();
        byte[] result = output.ToArray();
        return result;
    }
}
