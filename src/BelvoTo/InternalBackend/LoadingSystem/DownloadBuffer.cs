/*
 * Pools sets of three 512 KB byte buffers for downloads. GetBufferSet reuses a set from the shared
 * queue when one is waiting and allocates a new set otherwise. FreeBufferSet puts a set back into
 * that queue. Both lock the same static queue, so sets can be taken and freed from different
 * threads.
 */
using System;
using System.Collections.Generic;

namespace BelvoTo.InternalBackend.LoadingSystem
{
    public class DownloadBuffer
    {
        private const int DOWNLOAD_BUFFER_SIZE = 512 * 1024;//512kb
        private const int DOWNLOAD_BUFFER_ROUNDROBIN_SIZE = 3;

        private static Queue<DownloadBuffer[]> _downloadBuffers = new Queue<DownloadBuffer[]>();

        public byte[] Buffer = new byte[DOWNLOAD_BUFFER_SIZE];
        /// <summary>
        /// Number of valid bytes held in Buffer. Neither pool method resets it, so a caller reusing
        /// a set must set it itself.
        /// </summary>
        public int Count;

        public static DownloadBuffer[] GetBufferSet()
        {
            DownloadBuffer[] buffers = null;

            lock (_downloadBuffers)
            {
                if (_downloadBuffers.Count > 0)
                {
                    buffers = _downloadBuffers.Dequeue();
                }
            }
            if (buffers == null)
            {
                buffers = new DownloadBuffer[DOWNLOAD_BUFFER_ROUNDROBIN_SIZE];
                for (int i = 0; i < buffers.Length; i++)
                {
                    buffers[i] = new DownloadBuffer();
                }
            }
            return buffers;
        }

        public static void FreeBufferSet(DownloadBuffer[] set)
        {
            lock (_downloadBuffers)
            {
                _downloadBuffers.Enqueue(set);
            }
        }
    }
}
