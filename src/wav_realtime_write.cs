/*
 * Writes one WAV file incrementally: start_write_wav creates the file and writes a header with
 * zero sizes, write_file_byte appends PCM bytes and counts them, and stop_write_wav patches the
 * sizes from that count and closes the file. Writes and stops while no file is open do nothing, so
 * an instance can be fed data whether or not a file was chosen.
 */
using System;
using System.IO;
using Microsoft.DirectX.DirectSound;

namespace LorlaVel
{
    public class wav_realtime_write
    {
        private FileStream g_WaveFile = null;
        private BinaryWriter g_Writer = null;

        /// <summary>
        /// Data bytes written since start, excluding the 44-byte header; this is the size passed to
        /// the header patch.
        /// </summary>
        int g_write_already_len = 0;
        WaveFormat g_wav_format;

        public WaveFormat get_WaveFormat()
        {
            return g_wav_format;
        }

        /// <summary>
        /// Takes a new format and, while a file is open, writes its header again with it; the
        /// sizes are patched when writing stops.
        /// </summary>
        public virtual void set_WaveFormat(WaveFormat mWavFormat)
        {
            g_wav_format = mWavFormat;
            if (g_Writer != null)
            {
                try
                {
                    // The header is 44 bytes with fixed field positions, so rewriting it in place
                    // leaves the sample data untouched; seeking to End resumes appending.
                    g_Writer.Seek(0, SeekOrigin.Begin);
                    wav_head_info.wirete_wav_headinfo_begin(mWavFormat, g_Writer);
                    g_Writer.Seek(0, SeekOrigin.End);
                }
                catch (Exception e)
                {
                    Console.WriteLine("wav_realtime_write set_WaveFormat:" + e.Message);
                }
            }
        }

        public long get_file_write_size()
        {
            return g_write_already_len;
        }

        public int get_bits()
        {
            return g_wav_format.BitsPerSample;
        }

        public virtual bool start_write_wav(string _path, WaveFormat mWavFormat)
        {
            // The format is kept even when no file is opened.
            g_wav_format = mWavFormat;
            if (_path == null
                || _path.Length <= 0)
            {
                return false;
            }

            try
            {
                // FileMode.Create overwrites an existing file.
                g_WaveFile = new FileStream(_path, FileMode.Create);
                if (g_WaveFile != null)
                {
                    g_Writer = new BinaryWriter(g_WaveFile);
                    wav_head_info.wirete_wav_headinfo_begin(mWavFormat, g_Writer);
                    g_write_already_len = 0;
                    return true;
                }

            }
            catch (Exception e)
            {
                
                // On failure the writer is dropped, the stream is closed and false is returned.
                Console.WriteLine("wav_realtime_write stop_write_wav:"+e.Message);
                if (g_Writer != null)
                {
                    g_Writer = null;
                }

                if (g_WaveFile != null)
                {
                    g_WaveFile.Close();
                    g_WaveFile = null;
                }
     
            }

            return false;
        }

        public virtual void write_file_byte(byte[] _b, int _len)
        {
            if (g_Writer != null)
            {
                try
                {
                    g_Writer.Write(_b, 0, _len);
                    // Bytes are counted only after a write that didn't throw.
                    g_write_already_len += _len;
                }
                catch (Exception e)
                {
                    Console.WriteLine("wav_realtime_write stop_write_wav:" + e.Message);
                } 
            }
        }

        public virtual void stop_write_wav()
        {
            if (g_Writer != null)
            {
                try
                {
                    // Sizes are patched from the running count before the writer and stream are
                    // closed.
                    wav_head_info.wirete_wav_headinfo_end(g_Writer, g_write_already_len);
                    g_Writer.Close();
                    g_WaveFile.Close();
                    g_WaveFile = null;
                    g_Writer = null;
                }
                catch (Exception e)
                {
                    Console.WriteLine("wav_realtime_write stop_write_wav:" + e.Message);
                } 
            }
        }
    }
}
