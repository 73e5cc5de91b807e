using System.IO;
using System.Text;

namespace BelvoTo.Utilities
{
    public static class StringEncoding
    {
        /// <summary>
        /// Decodes file bytes as UTF-8, or as the UTF-16/32 their byte order mark names; the mark
        /// itself is dropped.
        /// </summary>
        public static string BytesToString(byte[] bytes)
        {
            using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
