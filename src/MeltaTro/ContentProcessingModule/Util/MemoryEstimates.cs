namespace MeltaTro.ContentProcessingModule.Util
{
    /// <summary>
    /// Estimates of the memory content takes up when used: pictures as uncompressed RGBA32
    /// textures, sound as decoded 16-bit samples.
    /// </summary>
    public static class MemoryEstimates
    {
        private const int BytesPerPixel = 4;
        private const int BytesPerSample = 2;

        public static long CalculateImageEstimate(int width, int height)
        {
            return (long)width * height * BytesPerPixel;
        }

        /// <summary>
        /// One decoded frame in a texture.
        /// </summary>
        public static long CalculateVideoEstimate(int width, int height)
        {
            return CalculateImageEstimate(width, height);
        }

        /// <summary>
        /// The document itself plus one page rendered to a texture.
        /// </summary>
        public static long CalculatePdfEstimate(long fileSize, int width, int height)
        {
            return fileSize + CalculateImageEstimate(width, height);
        }

        public static long CalculateAudioEstimate(float duration, int sampleRate, int channels)
        {
            return (long)(duration * sampleRate) * channels * BytesPerSample;
        }
    }
}
