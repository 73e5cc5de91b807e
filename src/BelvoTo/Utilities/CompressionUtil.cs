/*
 * GZip-compresses the UTF-8 bytes of a string into a byte array, and turns such an array back into
 * the string.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// GZip-compresses UTF-8 text for sending over the network, and back.
    /// </summary>
    public static class CompressionUtil
    {
        public static byte[] Compress(string text)
        {
            var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            // Read only after the using block: disposing the GZipStream writes its final block,
            // and ToArray still works on the closed MemoryStream.
            return output.ToArray();
        }

        public static string Decompress(byte[] data)
        {
            using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
