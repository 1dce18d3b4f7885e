/*
 * Captures audio from an allowed microphone array through SoundRecord and splits each delivered
 * buffer into a combined stream plus per-microphone 16-bit mono streams. Each stream goes to an
 * optional WAV file and to a registered callback. Callers choose files with LorlaVelApiSaveAudio,
 * register callbacks, then call LorlaVelApiStartMic with a mode that fixes the capture rate and
 * the frame layout. SoundRecord then calls on_current_voice_data_capture, which drops the first
 * buffer and sends later ones to the two- or four-microphone splitter; partial frames wait in a
 * shared memory_block between buffers. LorlaVelApiStopMic ends capture and closes the files,
 * patching their header sizes.
 */
using System;
using System.Text;
using Microsoft.DirectX.DirectSound;
using System.Collections.Generic;

namespace LorlaVel
{
    public class LorlaVelApi : SoundRecord_Callback
    {
        public string LorlaVelApiVersion()
        {
            return "v1.0.2";
        }

        /// <summary>
        /// Receives each split chunk: index 0 is the whole captured block, 1 and 2 (two-microphone
        /// mode) or 1 to 4 (four-microphone mode) are single-microphone 16-bit streams; each call
        /// gets a freshly allocated array.
        /// </summary>
        public delegate void LorlaVelApiAudioCallback(int _index,byte[] _b);

        /// <summary>
        /// Called with the selected microphone name when SoundRecord reports an unplug;
        /// on_mic_unplug does not use the returned bool.
        /// </summary>
        public delegate bool LorlaVelApiAudioDropsCallback(string _mic);

        public enum LorlaVelApiType
        {
            LorlaVelApiTypeTwo = 1,                 //双麦
            LorlaVelApiTypeTFour = 2,               //四麦
        }



        /// <summary>
        /// Receives the captured bytes unsplit, while one to four below each receive one
        /// microphone's samples; an instance with no file opened ignores writes.
        /// </summary>
        private wav_realtime_write stereos = new wav_realtime_write();
        private wav_realtime_write one = new wav_realtime_write();
        private wav_realtime_write two = new wav_realtime_write();
        private wav_realtime_write three = new wav_realtime_write();
        private wav_realtime_write four = new wav_realtime_write();

        private SoundRecord g_SoundRecord = new SoundRecord();
        /// <summary>
        /// Holds captured bytes between callbacks so that frames split across buffers are
        /// completed; the constructor rounds up to whole KiB, which 2 MiB already is.
        /// </summary>
        private memory_block g_memory_block = new memory_block(2 * 1024 * 1024);
        private LorlaVelApiAudioCallback g_batmic_audio_callback = null;
        private LorlaVelApiAudioDropsCallback g_batmic_drops_callback = null;
        /// <summary>
        /// Reset by LorlaVelApiStartMic so that the first buffer of each session is discarded.
        /// </summary>
        private bool g_is_first_packet = true;
        private bool g_is_start_audio = false;
        /// <summary>
        /// Chooses both the stereo file rate and the splitter; only LorlaVelApiStartMic sets it.
        /// </summary>
        private LorlaVelApiType g_LorlaVelApiType = LorlaVelApiType.LorlaVelApiTypeTwo;

        /// <summary>
        /// Keeps only the low 8 bits of each char, which is enough for the ASCII chunk tags; _b
        /// must have room from _index on.
        /// </summary>
        private void char_copy_byte(char[] _char, ref byte[] _b, int _index)
        {
            for (int i = 0; i < _char.Length; i++)
            {
                _b[i + _index] = (byte)_char[i];
            }
        }

        /// <summary>
        /// Same header as wav_head_info, but with the sizes for the given stream size filled in:
        /// 36 + stream size as the RIFF size and the stream size as the data size.
        /// </summary>
        public byte[] LorlaVelApiFormatToByte(WaveFormat mWavFormat, out int _b_len, int _stream_size = 0)
        {
            // Only the first 44 bytes are filled; _b_len reports that count, so callers should use
            // it rather than the array length.
            byte[] _b = new byte[128];
            char[] charRIFF = new char[] { 'R', 'I', 'F', 'F' };
            char[] charWAVE = new char[] { 'W', 'A', 'V', 'E' };
            char[] charfmt = new char[] { 'f', 'm', 't', ' ' };
            char[] chardata = new char[] { 'd', 'a', 't', 'a' };


            short _format_tag = (short)WaveFormatTag.Pcm;
            int _fmt_size = 0x10;

            // For a 32000-byte stream this gives 32036, the RIFF chunk size counted after its
            // 8-byte tag and size field.
            int lSize = 36 + _stream_size;        // Total size:  36 + data size

            short _blockalign = 0;

            // Block align is derived from bits and channels, not read from the format; other
            // combinations, such as 24-bit, leave it 0.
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

            // Fields follow the canonical PCM order: RIFF size, WAVE, a 16-byte fmt chunk with
            // tag, channels, rate, byte rate, block align and bits, then the data tag and size.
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

            char_copy_byte(chardata, ref _b, i);
            i += chardata.Length;

            by = BitConverter.GetBytes(_stream_size);
            Buffer.BlockCopy(by, 0, _b, i, by.Length);
            i += by.Length;
            _b_len = i;

            return _b;
        }

       /// <summary>
       /// Opens files only while not recording, so the files have to be chosen before
       /// LorlaVelApiStartMic; an empty path skips that stream.
       /// </summary>
       public void LorlaVelApiSaveAudio(string _stereos = "",string _one = "", string _two = "", string _three = "",string _four = "" ) 
        {
            // Files can't be swapped during a session; the call returns without opening anything.
            if (g_is_start_audio)
            {
                return;
            }

            if (_stereos != null
               && _stereos.Length > 0)
            {
                // The stereo format depends on the mode, which LorlaVelApiStartMic sets; it
                // writes this file's header again with that mode's rate.
                stereos.start_write_wav(_stereos, LorlaVelApiGetStereoAudioFormat());
            }

            if (_one != null
                && _one.Length > 0)
            {
                // Each single-microphone file is 16 kHz, 16-bit mono in both modes.
                one.start_write_wav(_one, LorlaVelApiGetAudioFormat());
            }

            if (_two != null
                && _two.Length > 0)
            {
                two.start_write_wav(_two, LorlaVelApiGetAudioFormat());
            }

            if (_three != null
                && _three.Length > 0)
            {
                three.start_write_wav(_three, LorlaVelApiGetAudioFormat());
            }

            if (_four != null
                && _four.Length > 0)
            {
                four.start_write_wav(_four, LorlaVelApiGetAudioFormat());
            }
        }

  
        /// <summary>
        /// Does not stop capture or close files; LorlaVelApiStopMic does that.
        /// </summary>
        public void LorlaVelApiDestory()
        {
            g_SoundRecord.stop_check_mic();
        }

        public WaveFormat LorlaVelApiGetAudioFormat()
        {
            WaveFormat mWavFormat = new WaveFormat();
            mWavFormat.FormatTag = WaveFormatTag.Pcm;
            mWavFormat.SamplesPerSecond = 16000; // 16000;
            mWavFormat.BitsPerSample = 16;
            mWavFormat.Channels = 1;
            mWavFormat.BlockAlign = (short)(mWavFormat.Channels * (mWavFormat.BitsPerSample / 8));
            // 2 bytes per block times 16000 samples gives 32000 bytes per second.
            mWavFormat.AverageBytesPerSecond = mWavFormat.BlockAlign * mWavFormat.SamplesPerSecond;

            return mWavFormat;
        }

        public WaveFormat LorlaVelApiGetStereoAudioFormat()
        {
            WaveFormat mWavFormat = new WaveFormat();
            mWavFormat.FormatTag = WaveFormatTag.Pcm;
            // Reads the mode last passed to LorlaVelApiStartMic, so before any start it reports
            // the two-microphone rate; 16000 × 4 gives 64000 bytes per second, and 48000 × 4 gives
            // 192000 in four-microphone mode.
            if (LorlaVelApiType.LorlaVelApiTypeTwo == g_LorlaVelApiType)
            {
                mWavFormat.SamplesPerSecond = 16000;
            }
            else 
            {
                mWavFormat.SamplesPerSecond = 48000; //LorlaVelApiType.LorlaVelApiTypeTFour
            }
            mWavFormat.BitsPerSample = 16;
            mWavFormat.Channels = 2;
            mWavFormat.BlockAlign = (short)(mWavFormat.Channels * (mWavFormat.BitsPerSample / 8));
            mWavFormat.AverageBytesPerSecond = mWavFormat.BlockAlign * mWavFormat.SamplesPerSecond;

            return mWavFormat;
        }

        public List<string> LorlaVelApiGetMicList()
        {
           // Keeps DirectSound's device order and removes names that fail is_allow_mic_name; i is
           // stepped back after RemoveAt so the element shifted into slot i is also checked.
           List<string> list = wav_head_info.get_audio_decive_list();
            for (int i = 0; i < list.Count; i++)
            {
                if (!is_allow_mic_name(list[i]))
                {
                    list.RemoveAt(i);
                    i--;
                    continue;
                }
            }
            
            return list;
        }

        private bool is_allow_mic_name(string _name)
        {
            // Only the text after the first "(" is tested, so "X (Y)" is checked as "Y)"; a name
            // with no "(" is tested whole. Prefix tests are case-sensitive.
            int index = _name.IndexOf("(");
            if (index >= 0)
            {
                _name = _name.Substring(index+1);
            }
            if(_name.StartsWith("STMicroelectronics Mic Array"))
            {
                return true;
            }

            if (_name.StartsWith("MicArray BTDA"))
            {
                return true;
            }

            if (_name.StartsWith("MicArray BTDB"))
            {
                return true;
            }

            if (_name.StartsWith("MicArray BTDC"))
            {
                return true;
            }
            if (_name.StartsWith("MicArray BTA"))
            {
                return true;
            }

            if (_name.StartsWith("MicArray BTC"))
            {
                return true;
            }

            if (_name.StartsWith("MicArray RTD"))
            {
                return true;
            }
            if (_name.StartsWith("MicArray SBF"))
            {
                return true;
            }
            if (_name.StartsWith("BatSound"))
            {
                return true;
            }

            // Fallback: the part between the first and second '-' must end with the listed code.
            string[] arr = _name.Split('-');
            if (arr != null
                && arr.Length >= 2)
            {
                if (arr[1].EndsWith("CC4HW101"))
                {
                    return true;
                }

            }

            return false;
        }
        /////////////////////////////regster
        public void LorlaVelApiRegAudioCallback(LorlaVelApiAudioCallback _cb)
        {
            // Replaces any earlier callback; null turns delivery off.
            g_batmic_audio_callback = _cb;
        }

        public void LorlaVelApiRegAudioDropsCallback(LorlaVelApiAudioDropsCallback _cb)
        {
            g_batmic_drops_callback = _cb;
        }

        ////////////////////////////api
        
        public bool LorlaVelApiIsStart()
        {
            return g_is_start_audio;
        }

        public bool LorlaVelApiStartMic(string _mic_name,LorlaVelApiType _type = LorlaVelApiType.LorlaVelApiTypeTwo)
        {

            // The name is checked before the running state, so a disallowed name returns false
            // even during capture.
            if (!is_allow_mic_name(_mic_name))
            {
                return false;
            }
            // A running session is reported as success without applying _type or restarting.
            if (g_is_start_audio)
            {
                return true;
            }
 
            // Drops leftover partial frames from a previous session.
            g_memory_block.clear();
            g_SoundRecord.set_channelNum(2);
            // Must be stored before the stereo format is built, because
            // LorlaVelApiGetStereoAudioFormat reads it; if the stereo file is already open,
            // set_WaveFormat rewrites its header with this mode's rate.
            g_LorlaVelApiType = _type;
            stereos.set_WaveFormat(LorlaVelApiGetStereoAudioFormat());
            if (LorlaVelApiType.LorlaVelApiTypeTwo == _type)
            {
                // Matches the stereo WAV rate chosen above for this mode.
                g_SoundRecord.set_Samplesrate(16000);
            }
            else
            {
                g_SoundRecord.set_Samplesrate(48000);
            }
            
            g_SoundRecord.SetCallback(this);
            g_is_first_packet = true;
            // On failure g_is_start_audio stays false, though the mode and stereo format have
            // already changed.
            if(g_SoundRecord.RecStart(_mic_name))
            {
                g_is_start_audio = true;
                return true;
            }
         
            return false;
        }

        public void LorlaVelApiStopMic()
        {
            if (!g_is_start_audio)
            {
                return;
            }
            // Capture stops before the files are closed; stop_write_wav does nothing for files
            // never opened. Files must be chosen again with LorlaVelApiSaveAudio before the next
            // start.
            g_SoundRecord.RecStop();
            g_is_start_audio = false;
            stereos.stop_write_wav();
            one.stop_write_wav();
            two.stop_write_wav();
            three.stop_write_wav();
            four.stop_write_wav();
        }

        private void fourMicAudioData(byte[] CaptureData, int CaptureDataLen, int curr_vol)
        {
            g_memory_block.save_cache(CaptureData, 0, CaptureDataLen);
            // Consumes whole 12-byte groups only: with 100 cached bytes size is 8 groups, 96 bytes
            // are taken, each microphone gets 96 / 6 = 16 bytes, and 4 bytes wait for the next
            // buffer.
            int size = g_memory_block.g_alread_cache_size / 12;
            if (size < 1)
            {
                return;
            }

            size *= 12;
            int mic_size = size / 6;
            byte[] b_stereos = new byte[size];
            byte[] b_one = new byte[mic_size];
            byte[] b_two = new byte[mic_size];
            byte[] b_three = new byte[mic_size];
            byte[] b_four = new byte[mic_size];

            Buffer.BlockCopy(g_memory_block.g_memory_block_cache, 0, b_stereos, 0, size);
            int rec = 0;
            // From each 12-byte group, byte pairs at offsets 0, 2, 6 and 8 go to microphones 1 to
            // 4; the pairs at offsets 4 and 10 are not used.
            for (int i = 0; i < size; i += 12)
            {
                b_one[rec] = g_memory_block.g_memory_block_cache[i];
                b_one[rec+1] = g_memory_block.g_memory_block_cache[i + 1];

                b_two[rec] = g_memory_block.g_memory_block_cache[i + 2];
                b_two[rec + 1] = g_memory_block.g_memory_block_cache[i + 3];

                b_three[rec] = g_memory_block.g_memory_block_cache[i + 6];
                b_three[rec + 1] = g_memory_block.g_memory_block_cache[i + 7];

                b_four[rec] = g_memory_block.g_memory_block_cache[i + 8];
                b_four[rec + 1] = g_memory_block.g_memory_block_cache[i + 9];

                rec += 2;
            }

            // The arrays are copies, so writing them before trimming the cache does not depend on
            // the cache contents.
            stereos.write_file_byte(b_stereos, b_stereos.Length);
            one.write_file_byte(b_one, b_one.Length);
            two.write_file_byte(b_two, b_two.Length);
            three.write_file_byte(b_three, b_three.Length);
            four.write_file_byte(b_four, b_four.Length);

            if(g_batmic_audio_callback!=null)
            {
                g_batmic_audio_callback(0,b_stereos);
                g_batmic_audio_callback(1, b_one);
                g_batmic_audio_callback(2, b_two);
                g_batmic_audio_callback(3, b_three);
                g_batmic_audio_callback(4, b_four);
            }

            // Shifts the unconsumed tail to the start of the cache for the next buffer.
            g_memory_block.clear_top_cache_size(size);
        }

        private void twoMicAudioData(byte[] CaptureData, int CaptureDataLen, int curr_vol)
        {

            int per_size = 4;
            g_memory_block.save_cache(CaptureData, 0, CaptureDataLen);
            // Same scheme with 4-byte groups: 10 cached bytes give size 8, two 4-byte outputs and
            // 2 bytes kept; bytes 0–1 of a group go to microphone 1 and bytes 2–3 to microphone 2.
            int size = g_memory_block.g_alread_cache_size / per_size;
            if (size < 1)
              {
                  return;
              }
              size *= per_size;
              int mic_size = size / per_size * 2;
              byte[] b_stereos = new byte[size];
              byte[] b_one = new byte[mic_size];
              byte[] b_two = new byte[mic_size];
           
              Buffer.BlockCopy(g_memory_block.g_memory_block_cache, 0, b_stereos, 0, size);
              int j = 0;
              for (int i = 0; i < size; i += per_size)
              {
                  b_one[j] = g_memory_block.g_memory_block_cache[i];
                  b_one[j + 1] = g_memory_block.g_memory_block_cache[i + 1];
  
                  b_two[j] = g_memory_block.g_memory_block_cache[i + 2];
                  b_two[j + 1] = g_memory_block.g_memory_block_cache[i + 3];
  
                  j += 2;
              }

              // The writes below use the copied arrays, so the cache can be trimmed first.
              g_memory_block.clear_top_cache_size(size);
              stereos.write_file_byte(b_stereos, b_stereos.Length);
              one.write_file_byte(b_one, b_one.Length);
              two.write_file_byte(b_two, b_two.Length);

              if(g_batmic_audio_callback!=null)
              {
                  g_batmic_audio_callback(0, b_stereos);
                  g_batmic_audio_callback(1, b_one);
                  g_batmic_audio_callback(2, b_two);
              }
        }

        public void on_current_voice_data_capture(byte[] CaptureData, int CaptureDataLen, int curr_vol)
        {
            // The first buffer after each start is discarded without being cached.
            if (g_is_first_packet)
            {
                g_is_first_packet = false;
                return;
            }

            // Any mode other than four-microphone uses the 4-byte splitter.
            if (LorlaVelApiType.LorlaVelApiTypeTFour == g_LorlaVelApiType)
            {
                fourMicAudioData(CaptureData, CaptureDataLen, curr_vol);
                return;
            }

            twoMicAudioData(CaptureData, CaptureDataLen, curr_vol);
        }

        public bool on_mic_unplug()
        {
            if (g_batmic_drops_callback != null)
            {
                // The callback's result is ignored, and this method returns true in every case.
                g_batmic_drops_callback(g_SoundRecord.getSelectMicName());
            }
            return true;
        }
    }
}
