/*
 * Checks and parses the arguments first, then creates one LorlaVelApi, prints its version and mic
 * list, and registers two callbacks and the WAV paths. Only after that is the chosen mic started,
 * in two- or four-mic mode. The main thread then just sleeps for the recording time while the
 * audio callback adds each buffer's length to a per-stream counter. After stopping and destroying
 * the API it prints the counters under the same lock. The exit code is 2 for bad usage, 1 when no
 * mic can be named or starting fails, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace LorlaVel.Example
{
    /// <summary>
    /// Records from a mic array through LorlaVelApi into WAV files and counts what the audio
    /// callback receives. Arguments: output folder, two or four, seconds, optional mic name.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || (args[1] != "two" && args[1] != "four"))
            {
                Console.WriteLine("usage: OUT_DIR two|four SECONDS [MIC_NAME]");
                return 2;
            }
            string out_dir = args[0];
            bool is_four = args[1] == "four";
            // A non-numeric third argument makes int.Parse throw a FormatException here, since
            // only the mode word is checked above.
            int seconds = int.Parse(args[2]);

            LorlaVelApi api = new LorlaVelApi();
            Console.WriteLine("version: " + api.LorlaVelApiVersion());
            List<string> mics = api.LorlaVelApiGetMicList();
            foreach (string mic in mics)
            {
                Console.WriteLine("mic: " + mic);
            }

            // There is one total per stream index, 0 to 4; the tests treat index 0 as the mixed
            // frames and 1 to 4 as single mics. The lock here and the one around the final print
            // keep additions and reads from interleaving.
            long[] received = new long[5];
            api.LorlaVelApiRegAudioCallback((_index, _b) =>
            {
                lock (received)
                {
                    received[_index] += _b.Length;
                }
            });
            api.LorlaVelApiRegAudioDropsCallback(_mic =>
            {
                Console.WriteLine("dropped: " + _mic);
                // The tests pair a true return with recording resuming once the device comes back.
                return true;
            });

            Directory.CreateDirectory(out_dir);
            api.LorlaVelApiSaveAudio(Path.Combine(out_dir, "stereo.wav"),
                Path.Combine(out_dir, "one.wav"),
                Path.Combine(out_dir, "two.wav"),
                is_four ? Path.Combine(out_dir, "three.wav") : "",
                is_four ? Path.Combine(out_dir, "four.wav") : "");

            // An explicit fourth argument wins even if it is not in the list; otherwise the first
            // listed mic is used. For example, "out four 5" with mics A and B records from A, and
            // an empty list gives null.
            string mic_name = args.Length > 3 ? args[3] : (mics.Count > 0 ? mics[0] : null);
            if (mic_name == null)
            {
                Console.WriteLine("no microphone is listed");
                api.LorlaVelApiDestory();
                return 1;
            }
            LorlaVelApi.LorlaVelApiType type = is_four ? LorlaVelApi.LorlaVelApiType.LorlaVelApiTypeTFour : LorlaVelApi.LorlaVelApiType.LorlaVelApiTypeTwo;
            if (!api.LorlaVelApiStartMic(mic_name, type))
            {
                Console.WriteLine("could not start: " + mic_name);
                api.LorlaVelApiDestory();
                return 1;
            }

            Console.WriteLine("recording from " + mic_name + ": " + api.LorlaVelApiIsStart());
            Thread.Sleep(seconds * 1000);
            api.LorlaVelApiStopMic();
            api.LorlaVelApiDestory();

            lock (received)
            {
                for (int i = 0; i < received.Length; i++)
                {
                    Console.WriteLine("stream " + i + ": " + received[i] + " bytes");
                }
            }
            return 0;
        }
    }
}
