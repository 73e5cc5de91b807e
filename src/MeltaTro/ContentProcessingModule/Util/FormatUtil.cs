/*
 * Formats byte counts as readable sizes with one decimal place and a unit suffix.
 */
using System;

namespace MeltaTro.ContentProcessingModule.Util
{
    public static class FormatUtil
    {
        private static readonly string[] SizeSuffixes = { "Bytes", "KB", "MB", "GB", "TB", "PB" };
        public static string GetFormattedSizeBytes(long bytes)
        {
            int i = 0;
            decimal dValue = (decimal)bytes;
            // Divides by 1024 while the rounded quotient is at least 1. For 1536 bytes this gives
            // 1.5 KB. For 600 bytes, 600/1024 rounds to 1, so the value still moves to KB and
            // prints as 0.6 KB.
            while (Math.Round(dValue / 1024) >= 1)
            {
                dValue /= 1024;
                i++;
            }

            return string.Format("{0:N1} {1}", dValue, SizeSuffixes[i]);
        }

        public static string GetFormattedSizeMb(int megabytes)
        {
            // Multiplying by long literals keeps large megabyte counts from overflowing int.
            return GetFormattedSizeBytes(megabytes * 1024L * 1024L);
        }
    }
}
