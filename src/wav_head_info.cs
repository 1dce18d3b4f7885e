/*
 * Builds and patches the 44-byte PCM WAV header, either streamed through a BinaryWriter or laid
 * into a byte array, and lists DirectSound capture device descriptions. A file's header is first
 * written with size fields of 0 by wirete_wav_headinfo_begin. After the samples,
 * wirete_wav_headinfo_end seeks back and fills in the RIFF size at offset 4 and the data size at
 * offset 40.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.DirectX.DirectSound;
using System.Collections.Generic;

namespace LorlaVel
{
    public class wav_head_info
    {
        public static List<string> get_audio_decive_list()
        {

            // Names come from each device's Description in DirectSound's enumeration order;
            // LorlaVelApi filters them by name.
            CaptureDevicesCollection cdc = new CaptureDevicesCollection();
            List<string> mlist = new List<string>();
            for (int i = 0; i < cdc.Count; ++i)
            {
                mlist.Add(cdc[i].Description);
            }

            return mlist;
        }

        public static void wirete_wav_headinfo_begin(WaveFormat mWavFormat, BinaryWriter _Writer)
        {
            char[] charRIFF = new char[] { 'R', 'I', 'F', 'F' };
            char[] charWAVE = new char[] { 'W', 'A', 'V', 'E' };
            char[] charfmt = new char[] { 'f', 'm', 't', ' ' };
            char[] chardata = new char[] { 'd', 'a', 't', 'a' };


            short _format_tag = (short)WaveFormatTag.Pcm;
            int _fmt_size = 0x10;

            int lSize = 0x00;        // Total size:  36 + data size

            // Block align comes from bits and channels; any other combination writes 0 rather than
            // the format's own BlockAlign.
            short _blockalign = 0;

            if (8 == mWavFormat.BitsPerSample && 1 == mWavFormat.Channels)
            {
                _blockalign = 1;
            }
            else if ((8 == mWavFormat.BitsPerSample && 2 == mWavFormat.Channels)
                || (16 == mWavFormat.BitsPerSample && 1 == mWavFormat.Channels))
            {
                _blockalign = 2;
            }
            else if (16 == mWavFormat.BitsPerSample && 2 == mWavFormat.Channels)
            {
                _blockalign = 4;
            }

            // BinaryWriter writes char arrays through its encoding, one byte each for these ASCII
            // tags; with 4-byte ints and 2-byte shorts the fields total 44 bytes, so sample data
            // starts at offset 44.
            _Writer.Write(charRIFF);
            // Left at 0 here; wirete_wav_headinfo_end patches it.
            _Writer.Write(lSize);
            _Writer.Write(charWAVE);
            _Writer.Write(charfmt);
            _Writer.Write(_fmt_size);

            _Writer.Write(_format_tag);
            // Channels and BitsPerSample are shorts, so each takes the 2 bytes the header expects.
            _Writer.Write(mWavFormat.Channels);					//声道

            _Writer.Write(mWavFormat.SamplesPerSecond);			//采样率
            _Writer.Write(mWavFormat.AverageBytesPerSecond);			//码率

            _Writer.Write(_blockalign);		//采样精度（块对齐）

            _Writer.Write(mWavFormat.BitsPerSample);					//采样精度

            _Writer.Write(chardata);
            // Placeholder for the data size at offset 40.
            _Writer.Write(0);
        }

        /// <summary>
        /// Keeps only the low 8 bits of each char; _b must have room from _index on.
        /// </summary>
        public static void char_copy_byte(char[] _char, ref byte[] _b, int _index)
        {
            for (int i = 0; i < _char.Length; i++)
            {
                _b[i + _index] = (byte)_char[i];
            }
        }

        public static byte[] wirete_wav_headinfo_begin(WaveFormat mWavFormat, out int _b_len)
        {
            // Same layout as the streamed version; only 44 of the 128 bytes are used, reported
            // through _b_len, and both size fields stay 0.
            byte[] _b = new byte[128];
            char[] charRIFF = new char[] { 'R', 'I', 'F', 'F' };
            char[] charWAVE = new char[] { 'W', 'A', 'V', 'E' };
            char[] charfmt = new char[] { 'f', 'm', 't', ' ' };
            char[] chardata = new char[] { 'd', 'a', 't', 'a' };


            short _format_tag = (short)WaveFormatTag.Pcm;
            int _fmt_size = 0x10;

            int lSize = 0x00;        // Total size:  36 + data size

            short _blockalign = 0;

            if (8 == mWavFormat.BitsPerSample && 1 == mWavFormat.Channels)
            {
                _blockalign = 1;
            }
            else if ((8 == mWavFormat.BitsPerSample && 2 == mWavFormat.Channels)
                || (16 == mWavFormat.BitsPerSample && 1 == mWavFormat.Channels))
            {
                _blockalign = 2;
            }
            else if (16 == mWavFormat.BitsPerSample && 2 == mWavFormat.Channels)
            {
                _blockalign = 4;
            }

            int i = 0;
            char_copy_byte(charRIFF, ref _b, i);
            i += charRIFF.Length;

            byte[] by = BitConverter.GetBytes(lSize);
            Buffer.BlockCopy(by, 0, _b, i, by.Length);
            i += by.Length;

            char_copy_byte(charWAVE, ref _b, i);
            i += charWAVE.Length;

            char_copy_byte(charfmt, ref _b, i);
            i += charfmt.Length;

            by = BitConverter.GetBytes(_fmt_size);
            Buffer.BlockCopy(by, 0, _b, i, by.Length);
            i += by.Length;

            by = BitConverter.GetBytes(_format_tag);
            Buffer.BlockCopy(by, 0, _b, i, by.Length);
            i += by.Length;

            by = BitConverter.GetBytes(mWavFormat.Channels);
            Buffer.BlockCopy(by, 0, _b, i, by.Length);
            i += by.Length;

            by = BitConverter.GetBytes(mWavFormat.SamplesPerSecond);
            Buffer.BlockCopy(by, 0, _b, i, by.Length);
            i += by.Length;

            by = BitConverter.GetBytes(mWavFormat.AverageBytesPerSecond);
            Buffer.BlockCopy(by, 0, _b, i, by.Length);
            i += by.Length;

            by = BitConverter.GetBytes(_blockalign);
            Buffer.BlockCopy(by, 0, _b, i, by.Length);
            i += by.Length;

            by = BitConverter.GetBytes(mWavFormat.BitsPerSample);
            Buffer.BlockCopy(by, 0, _b, i, by.Length);
            i += by.Length;

            char_copy_byte(chardata, ref _b,i);
            i += chardata.Length;

            by = BitConverter.GetBytes(0);
            Buffer.BlockCopy(by, 0, _b, i, by.Length);
            i += by.Length;
            _b_len = i;

            return _b;
        }

        public static void wirete_wav_headinfo_end(BinaryWriter _Writer, int _data_len)
        {
            // A null writer is ignored.
            if (_Writer != null)
            {
                try
                {
                    _Writer.Seek(4, SeekOrigin.Begin);	//第4字节是整个文件除了8字节头部信息之后的数据大小
                    // For 32000 data bytes this writes 32036; any exception from seeking or
                    // writing is caught and ignored.
                    _Writer.Write(_data_len + 36);

                    _Writer.Seek(40, SeekOrigin.Begin);	//第40字节是实际数据长度
                    _Writer.Write(_data_len);
                }
                catch (Exception)
                {
                }
             }
        }
    }
}
