/*
 * Checks three helpers without any device. A header built from LorlaVelApi's format must match the
 * first 44 bytes of a WAV file written and closed with 32000 data bytes. time_tool must turn
 * 14-digit timestamps and millisecond counts into text. memory_block must keep the unread rest at
 * the front of its cache as bytes are dropped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.DirectX.DirectSound;
using Xunit;

namespace LorlaVel.Tests
{
    public class RuleTests
    {
        [Fact]
        public void header_bytes_match_a_closed_wav_file()
        {
            LorlaVelApi api = new LorlaVelApi();
            WaveFormat format = api.LorlaVelApiGetAudioFormat();
            int len;
            byte[] header = api.LorlaVelApiFormatToByte(format, out len, 32000);

            string path = Path.GetTempFileName();
            wav_realtime_write writer = new wav_realtime_write();
            Assert.True(writer.start_write_wav(path, format));
            writer.write_file_byte(new byte[32000], 32000);
            writer.stop_write_wav();
            byte[] file = File.ReadAllBytes(path);
            File.Delete(path);

            Assert.Equal(44, len);
            Assert.Equal(file.Take(44), header.Take(len));
            // The RIFF size is 4 bytes for "WAVE", 24 for the fmt chunk and 8 for the data chunk
            // header, plus the data: 36 + 32000.
            Assert.Equal(36 + 32000, BitConverter.ToInt32(file, 4));
            Assert.Equal(32000, BitConverter.ToInt32(file, 40));
            Assert.Equal(32044, file.Length);
        }

        [Fact]
        public void time_tool_converts_times_and_durations()
        {
            // Invariant culture keeps the formatted text the same on every machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("13:04:05", time_tool.get_hh_mm_ss("20261213130405"));
            Assert.Equal("2026-12-13 13:04:05", time_tool.get_yyyy_mm_dd_hh_mm_ss("20261213130405"));
            Assert.Equal("2026 年 12 月 13 日  13 时 04 分 05 秒", time_tool.get_yyyy_mm_dd_hh_mm_ss_by_str("20261213130405"));

            // Input that is not a 14-digit timestamp comes back unchanged, and null gives an empty
            // string.
            Assert.Equal("2026-12-13", time_tool.get_hh_mm_ss("2026-12-13"));
            Assert.Equal("", time_tool.get_yyyy_mm_dd_hh_mm_ss(null));

            // 3723004 ms is 1 h 2 min 3.004 s, shown as 01:02:03.4. Counted in minutes only, it is
            // 62:03.
            Assert.Equal("01:02:03.4", time_tool.get_time_str_by_ms(3723004));
            Assert.Equal("62:03", time_tool.get_mm_ss_time_str_by_ms(3723004));
        }

        [Fact]
        public void memory_block_keeps_the_unread_rest_at_the_front()
        {
            // A capacity of 1000 becomes 1024.
            memory_block block = new memory_block(1000);
            Assert.Equal(1024, block.g_memory_block_total);

            // Six bytes, 0 to 5, are saved from offset 1, and dropping the first four leaves 4 and
            // 5 at the front.
            block.save_cache(new byte[] { 9, 0, 1, 2, 3, 4, 5 }, 1, 6);
            block.clear_top_cache_size(4);
            Assert.Equal(2, block.g_alread_cache_size);
            Assert.Equal(new byte[] { 4, 5 }, block.g_memory_block_cache.Take(2));

            // With 2 bytes held, only 1022 of the 2000 fit, and the return value is that stored
            // count. Clearing more than is held then empties the cache.
            Assert.Equal(1022, block.save_cache(new byte[2000], 0, 2000));
            Assert.Equal(1024, block.g_alread_cache_size);
            block.clear_top_cache_size(5000);
            Assert.Equal(0, block.g_alread_cache_size);
        }
    }
}
