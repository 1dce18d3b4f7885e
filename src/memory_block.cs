/*
 * Fixed-size byte buffer used as a FIFO: save_cache appends at g_alread_cache_size, readers take
 * bytes from the front of g_memory_block_cache directly, and clear_top_cache_size removes consumed
 * bytes by shifting the rest down.
 */
using System;

namespace LorlaVel
{
    public class memory_block
    {
        public byte[] g_memory_block_cache = null;
        public int g_memory_block_total = 0;
        public int g_alread_cache_size = 0;

        public memory_block(int _blocksize)
        {
            // Rounds up to whole KiB: 1500 becomes 2048, and 2048 stays 2048.
            int size = _blocksize / 1024;
            size = _blocksize % 1024 == 0 ? size : size + 1;
            g_memory_block_total = size * 1024;
            g_alread_cache_size = 0;
            g_memory_block_cache = new byte[g_memory_block_total];
        }

        /// <summary>
        /// Overwrites from index 0 without changing g_alread_cache_size.
        /// </summary>
        public void copy_data(byte[] _b, int _copy_size)
        {
            Buffer.BlockCopy(_b, 0, g_memory_block_cache, 0, _copy_size);
        }
           
        public int save_cache(byte[] _b, int _begin, int _copy_size)
        {
            // Copies at most the free space and returns the count copied; any extra bytes are
            // dropped.
            int copy_size = g_memory_block_total - g_alread_cache_size;
            copy_size = copy_size > _copy_size ? _copy_size : copy_size;
            Buffer.BlockCopy(_b, _begin, g_memory_block_cache, g_alread_cache_size, copy_size);
            g_alread_cache_size +=  copy_size;

            return copy_size;
        }

        public bool is_hav_cache_size(int _check_size)
        {
            if (g_alread_cache_size < _check_size)
            {
                return false;
            }
            return true;
        }

        public void clear_top_cache_size(int _top_size)
        {
            // With 10 bytes cached and _top_size 8, the last 2 bytes move to index 0 and the size
            // becomes 2; a larger _top_size empties the cache.
            int copy_size = g_alread_cache_size > _top_size ? _top_size : g_alread_cache_size;
            int re_copy_size = g_alread_cache_size - copy_size;
            Buffer.BlockCopy(g_memory_block_cache, copy_size, g_memory_block_cache, 0, re_copy_size);
            g_alread_cache_size -=  copy_size;
        }

        public void clear()
        {
            // Bytes are not zeroed; only the size resets.
            g_alread_cache_size = 0;
        }
    }
}
