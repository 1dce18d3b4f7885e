/*
 * Each test instance gets its own temporary folder, set as DIRECTSOUND_CAPTURE_DIR, so the device
 * files it writes become the capture devices it can record from. It also gets a fresh LorlaVelApi
 * whose audio callback appends each stream's bytes to g_got by stream index. A test writes tagged
 * PCM with add_device, records for a fixed wall-clock time, and then checks the streams.
 * assert_one_mic proves a stream is one mic's samples in file order, and assert_split proves a mic
 * stream is the byte pair at a fixed offset of each frame group of stream 0. The last two tests
 * drive SoundRecord through callback_counter instead of the API's callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.DirectX.DirectSound;
using Xunit;

// The capture devices are chosen through a process-wide environment variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorlaVel.Tests
{
    /// <summary>
    /// Records through the DirectSound stand-in from device files in a folder of the test's own.
    /// </summary>
    public class RecordingTests : IDisposable
    {
        private const string TWO_MIC = "Microphone (MicArray BTDA)";
        private const string FOUR_MIC = "Mic Array (MicArray RTD4)";
        /// <summary>
        /// A new Guid per instance keeps one test's device files and WAV output out of every other
        /// test's device list.
        /// </summary>
        private string g_dir = Path.Combine(Path.GetTempPath(), "lorlavel-" + Guid.NewGuid());
        private LorlaVelApi g_api = new LorlaVelApi();
        /// <summary>
        /// Index 0 collects stream 0 and indexes 1 to 4 collect the single-mic streams, matching
        /// how assert_split compares them.
        /// </summary>
        private List<byte>[] g_got = Enumerable.Range(0, 5).Select(i => new List<byte>()).ToArray();

        public RecordingTests()
        {
            Directory.CreateDirectory(g_dir);
            // Set before any device is looked up, because the stub reads this variable each time
            // it lists device files.
            Environment.SetEnvironmentVariable("DIRECTSOUND_CAPTURE_DIR", g_dir);
            g_api.LorlaVelApiRegAudioCallback((_index, _b) =>
            {
                lock (g_got)
                {
                    g_got[_index].AddRange(_b);
                }
            });
        }

        /// <summary>
        /// Runs after every test, since xUnit disposes each test instance. The recursive delete
        /// removes device files and saved WAVs together.
        /// </summary>
        public void Dispose()
        {
            g_api.LorlaVelApiStopMic();
            g_api.LorlaVelApiDestory();
            Directory.Delete(g_dir, true);
        }

        /// <summary>
        /// A device file of 256 groups with one 16-bit sample per tag, holding the tag in both of its
        /// bytes: tag * 4096 + group number * 16 + tag.
        /// </summary>
        private string add_device(string _name, params int[] _tags)
        {
            string path = Path.Combine(g_dir, _name);
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                for (int k = 0; k < 256; k++)
                {
                    foreach (int tag in _tags)
                    {
                        // Tags must stay below 8 so the value fits a short: 7 * 4096 + 255 * 16 +
                        // 7 = 32759. Group numbers up to 255 keep k * 16 under 4096, so the three
                        // fields never overlap. For example, tag 2 in group 3 gives 8192 + 48 + 2
                        // = 8242, which decodes as 8242 / 4096 = 2, 8242 % 16 = 2 and 8242 / 16 %
                        // 256 = 3.
                        writer.Write((short)(tag * 4096 + k * 16 + tag));
                    }
                }
            }
            return path;
        }

        private void record(string _name, LorlaVelApi.LorlaVelApiType _type, int _ms)
        {
            // Both starting and the started state must hold. How much data arrives depends on the
            // real sleep time, not on a byte count.
            Assert.True(g_api.LorlaVelApiStartMic(_name, _type));
            Assert.True(g_api.LorlaVelApiIsStart());
            Thread.Sleep(_ms);
            g_api.LorlaVelApiStopMic();
        }

        /// <summary>
        /// Asserts that the samples are one microphone's, in the file's order, and returns its tag.
        /// </summary>
        private static int assert_one_mic(List<byte> _data)
        {
            byte[] data = _data.ToArray();
            Assert.True(data.Length > 1000);
            // The low four bits of the first sample give the tag that every later sample is held
            // to.
            int tag = BitConverter.ToInt16(data, 0) % 16;
            for (int i = 0; i < data.Length; i += 2)
            {
                short sample = BitConverter.ToInt16(data, i);
                Assert.Equal(tag, sample / 4096);
                Assert.Equal(tag, sample % 16);
                if (i > 0)
                {
                    // Each sample's group number must be one more than the previous one's, modulo
                    // 256. Group 255 followed by group 0 still passes, so the file may loop, but a
                    // lost or repeated sample fails. For example, 8242 gives 515 / 16 ...
                    // precisely 8242 / 16 = 515, plus 1 is 516, and 516 % 256 = 4, which the next
                    // sample 8258 also yields.
                    Assert.Equal((BitConverter.ToInt16(data, i - 2) / 16 + 1) % 256, sample / 16 % 256);
                }
            }
            return tag;
        }

        /// <summary>
        /// Asserts that _mic holds bytes _offset and _offset + 1 of each _group bytes of _frames.
        /// </summary>
        private static void assert_split(List<byte> _frames, List<byte> _mic, int _group, int _offset)
        {
            // Stream 0 must hold whole groups, and the mic stream gets exactly two bytes per
            // group. With tags 1 and 2 a group is 4 bytes: the left mic sits at offset 0 and the
            // right at offset 2.
            Assert.Equal(0, _frames.Count % _group);
            Assert.Equal(_frames.Count / _group * 2, _mic.Count);
            for (int g = 0; g < _frames.Count / _group; g++)
            {
                Assert.Equal(_frames[g * _group + _offset], _mic[g * 2]);
                Assert.Equal(_frames[g * _group + _offset + 1], _mic[g * 2 + 1]);
            }
        }

        [Fact]
        public void mic_list_keeps_allowed_arrays_only()
        {
            add_device(TWO_MIC, 1);
            add_device("Array-CC4HW101", 1);
            add_device("Microphone (Realtek Audio)", 1);

            // The generic microphone is dropped, and the kept names come back in ordinal order, so
            // the name starting with "A" precedes the one starting with "M".
            Assert.Equal(new[] { "Array-CC4HW101", TWO_MIC }, g_api.LorlaVelApiGetMicList());
        }

        [Fact]
        public void two_mic_recording_splits_left_and_right()
        {
            add_device(TWO_MIC, 1, 2);
            add_device("Microphone (Realtek Audio)", 1, 2);
            // A device that is not allowed cannot be started even though its file exists.
            Assert.False(g_api.LorlaVelApiStartMic("Microphone (Realtek Audio)"));

            record(TWO_MIC, LorlaVelApi.LorlaVelApiType.LorlaVelApiTypeTwo, 800);

            Assert.Equal(1, assert_one_mic(g_got[1]));
            Assert.Equal(2, assert_one_mic(g_got[2]));
            assert_split(g_got[0], g_got[1], 4, 0);
            assert_split(g_got[0], g_got[2], 4, 2);
        }

        [Fact]
        public void four_mic_recording_takes_four_pairs_of_each_group()
        {
            // 1280-byte capture buffers do not end on a 12-byte group boundary.
            add_device(FOUR_MIC, 1, 2, 5, 3, 4, 6);
            // Opened before the start that sets the mode.
            string stereo = Path.Combine(g_dir, "stereo.wav");
            g_api.LorlaVelApiSaveAudio(stereo);

            record(FOUR_MIC, LorlaVelApi.LorlaVelApiType.LorlaVelApiTypeTFour, 800);

            // Byte 24 of a WAV header is the sample rate, so the stereo file opened before the
            // start must report 48000 once four-mic mode is set.
            Assert.Equal(48000, BitConverter.ToInt32(File.ReadAllBytes(stereo), 24));

            // A group of tags 1, 2, 5, 3, 4, 6 is 12 bytes with tags at offsets 0, 2, 4, 6, 8, 10.
            // Offsets 0, 2, 6 and 8 therefore pick tags 1, 2, 3 and 4 and skip 5 and 6.
            int[] offsets = { 0, 2, 6, 8 };
            for (int i = 0; i < 4; i++)
            {
                assert_split(g_got[0], g_got[i + 1], 12, offsets[i]);
                assert_one_mic(g_got[i + 1]);
            }
        }

        [Fact]
        public void saved_files_hold_what_the_callback_got()
        {
            add_device(TWO_MIC, 1, 2);
            string[] paths = new[] { "stereo.wav", "one.wav", "two.wav" }.Select(p => Path.Combine(g_dir, p)).ToArray();
            g_api.LorlaVelApiSaveAudio(paths[0], paths[1], paths[2]);

            record(TWO_MIC, LorlaVelApi.LorlaVelApiType.LorlaVelApiTypeTwo, 500);

            WaveFormat mono = g_api.LorlaVelApiGetAudioFormat();
            for (int i = 0; i < 3; i++)
            {
                byte[] file = File.ReadAllBytes(paths[i]);
                // A closed WAV file's RIFF size is its length minus 8, and its data size is its
                // length minus the 44-byte header.
                Assert.Equal(file.Length - 8, BitConverter.ToInt32(file, 4));
                Assert.Equal(file.Length - 44, BitConverter.ToInt32(file, 40));
                // Everything after the header must equal what the callback got for the same index,
                // so the stereo file matches stream 0.
                Assert.Equal(g_got[i], file.Skip(44));
                if (i > 0)
                {
                    // Only the mono files are held to LorlaVelApiGetAudioFormat, field by field at
                    // header offsets 22 to 34.
                    Assert.Equal(mono.Channels, BitConverter.ToInt16(file, 22));
                    Assert.Equal(mono.SamplesPerSecond, BitConverter.ToInt32(file, 24));
                    Assert.Equal(mono.AverageBytesPerSecond, BitConverter.ToInt32(file, 28));
                    Assert.Equal(mono.BlockAlign, BitConverter.ToInt16(file, 32));
                    Assert.Equal(mono.BitsPerSample, BitConverter.ToInt16(file, 34));
                }
            }
        }

        [Fact]
        public void dropped_mic_is_reported_and_reconnected()
        {
            string path = add_device(TWO_MIC, 1, 2);
            byte[] content = File.ReadAllBytes(path);
            string dropped = null;
            ManualResetEventSlim drop = new ManualResetEventSlim();
            g_api.LorlaVelApiRegAudioDropsCallback(_mic =>
            {
                dropped = _mic;
                drop.Set();
                return true;
            });
            Assert.True(g_api.LorlaVelApiStartMic(TWO_MIC));
            Thread.Sleep(300);

            // With the file gone the stub's buffer stops advancing, and the drop callback must
            // name the mic within five seconds.
            File.Delete(path);
            Assert.True(drop.Wait(5000));
            Assert.Equal(TWO_MIC, dropped);
            // The list is empty because the deleted file was the only device in the folder.
            Assert.Empty(g_api.LorlaVelApiGetMicList());
            lock (g_got)
            {
                // Cleared under the callback's lock, so any data seen next must come after the
                // file is restored.
                g_got[1].Clear();
            }

            // Writing the same bytes back must make data arrive again within the roughly five
            // seconds that wait_for allows.
            File.WriteAllBytes(path, content);
            wait_for(() =>
            {
                lock (g_got)
                {
                    return g_got[1].Count > 0;
                }
            });
        }

        /// <summary>
        /// Counts are updated with Interlocked while the test thread reads them. g_keep_checking is
        /// what on_mic_unplug returns.
        /// </summary>
        private class callback_counter : SoundRecord_Callback
        {
            public int g_bytes = 0;
            public int g_unplugs = 0;
            public bool g_keep_checking = true;

            public void on_current_voice_data_capture(byte[] CaptureData, int CaptureDataLen, int curr_vol)
            {
                Interlocked.Add(ref g_bytes, CaptureDataLen);
            }

            public bool on_mic_unplug()
            {
                Interlocked.Increment(ref g_unplugs);
                return g_keep_checking;
            }
        }

        private static void wait_for(Func<bool> _condition)
        {
            // Polls up to 50 times at 100 ms, then asserts once more, so a condition that turns
            // true on the last wait still passes.
            for (int i = 0; i < 50 && !_condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(_condition());
        }

        [Fact]
        public void sound_record_delivers_to_its_callback()
        {
            add_device("any capture device", 1);
            SoundRecord record = new SoundRecord();
            callback_counter callback = new callback_counter();
            record.set_Samplesrate(16000);
            record.set_channelNum(1);
            record.SetCallback(callback);
            // An unknown name must fail, while any listed name is accepted here, with no filtering
            // of names as in the mic list test.
            Assert.False(record.RecStart("no such device"));

            Assert.True(record.RecStart("any capture device"));
            Thread.Sleep(400);
            Assert.Equal(1, record.is_work());
            record.RecStop();
            record.stop_check_mic();

            // After RecStop and stop_check_mic the recorder must report 0, and some bytes must
            // have reached the callback.
            Assert.Equal(0, record.is_work());
            Assert.True(callback.g_bytes > 0);
        }

        [Fact]
        public void sound_record_checks_again_after_the_unplug_callback_ended_it()
        {
            string path = add_device("any capture device", 1);
            SoundRecord record = new SoundRecord();
            callback_counter callback = new callback_counter();
            callback.g_keep_checking = false;
            record.SetCallback(callback);
            for (int i = 1; i <= 2; i++)
            {
                Assert.True(record.RecStart("any capture device"));
                Thread.Sleep(300);
                File.Move(path, path + ".out");
                // Each round must raise the unplug count by exactly one and leave the recorder
                // stopped. The second round shows that RecStart works again even though the
                // callback returned false.
                wait_for(() => callback.g_unplugs == i && record.is_work() == 0);
                Thread.Sleep(300);
                File.Move(path + ".out", path);
            }
            record.stop_check_mic();
        }
    }
}
