/*
 * Converts between text or bytes and a compact binary form made of a 4-byte length prefix followed
 * by a GZip stream, with base64 wrappers for carrying that form as a string. CompressToBase64
 * encodes the text as UTF-8, calls Compress and base64-encodes the result, and DecompressBase64
 * undoes those steps in reverse order. Decompress relies on the prefix that Compress writes, so
 * plain GZip data without that prefix will not round-trip.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace CryptoArbitrageMonitor
{
    internal sealed class GzipCodec
    {
        /// <summary>
        /// Decompress base64
        /// </summary>
        public static string DecompressBase64(string text)
        {
            byte[] compressed = System.Convert.FromBase64String(text);
            byte[] decompressed = Decompress(compressed);
            string result = Encoding.UTF8.GetString(decompressed);
            return result;
        }

        /// <summary>
        /// Compress to base64
        /// </summary>
        public static string CompressToBase64(string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text);
            byte[] compressed = Compress(raw);
            string result = Convert.ToBase64String(compressed);
            return result;
        }

        /// <summary>
        /// Decompresses available amount of data
        /// </summary>
        public static byte[] Decompress(byte[] data)
        {
            MemoryStream stream = new MemoryStream(data);
            try
            {
                byte[] header = new byte[4];
                if (stream.Read(header, 0, 4) != 4)
                    throw new InvalidDataException("Compressed data is missing its length header.");
                // The prefix holds the original byte count in the machine's native byte order via
                // BitConverter, so data moves correctly only between machines of the same
                // endianness.
                int length = BitConverter.ToInt32(header, 0);
                if (length < 0)
                    throw new InvalidDataException("Compressed data has an invalid length header.");
                GZipStream gzip = new GZipStream(stream, CompressionMode.Decompress);
                try
                {
                    MemoryStream output = new MemoryStream();
                    byte[] chunk = new byte[4096];
                    // The loop stops once the declared length has been produced, or earlier if the
                    // GZip stream runs out, in which case a shorter array is returned instead of
                    // an error; a header of 0 yields an empty array.
                    int remaining = length;
                    while (remaining > 0)
                    {
                        int read = gzip.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                        if (read <= 0)
                            break;
                        output.Write(chunk, 0, read);
                        remaining -= read;
                    }
                    return output.ToArray();
                }
                finally
                {
                    if (gzip != null)
                        ((IDisposable)gzip).Dispose();
                }
            }
            finally
            {
                if (stream != null)
                    ((IDisposable)stream).Dispose();
            }
        }

        /// <summary>
        /// Compress entire byte array
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            MemoryStream stream = new MemoryStream();
            try
            {
                // The uncompressed length goes first so Decompress knows how many bytes to expect,
                // e.g. a 10-byte input gets the prefix 0A 00 00 00 on a little-endian machine.
                byte[] header = BitConverter.GetBytes(data.Length);
                stream.Write(header, 0, 4);
                GZipStream gzip = new GZipStream(stream, CompressionMode.Compress);
                try
                {
                    gzip.Write(data, 0, data.Length);
                    gzip.Flush();
                }
                finally
                {
                    if (gzip != null)
                        ((IDisposable)gzip).Dispose();
                }
                // ToArray runs only after the GZipStream is disposed, because disposal writes the
                // final compressed block and footer; MemoryStream.ToArray still works after the
                // stream has been closed.
                return stream.ToArray();
            }
            finally
            {
                if (stream != null)
                    ((IDisposable)stream).Dispose();
            }
        }
    }
}
