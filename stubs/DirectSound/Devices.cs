// Stands in for Managed DirectX's DirectSound capture. The capture devices are the regular files
// in the folder named by the environment variable DIRECTSOUND_CAPTURE_DIR; a file's name is the
// device's Description and its content is the raw PCM that the device hears.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.DirectX
{
    public class DirectXException : Exception
    {
        public DirectXException(string _message) : base(_message)
        {
        }
    }
}

namespace Microsoft.DirectX.DirectSound
{
    public enum WaveFormatTag
    {
        Pcm = 1,
    }

    public enum LockFlag
    {
        None = 0,
    }

    /// <summary>
    /// The field types are the sizes of the matching WAV header fields.
    /// </summary>
    public struct WaveFormat
    {
        public WaveFormatTag FormatTag;
        public short Channels;
        public int SamplesPerSecond;
        public int AverageBytesPerSecond;
        public short BlockAlign;
        public short BitsPerSample;
    }

    public struct DeviceInformation
    {
        public string Description;
        public Guid DriverGuid;
    }

    /// <summary>
    /// The device files present when it is created, sorted by name.
    /// </summary>
    public class CaptureDevicesCollection
    {
        private List<DeviceInformation> g_devices = new List<DeviceInformation>();

        public CaptureDevicesCollection()
        {
            foreach (string path in list_device_files())
            {
                DeviceInformation info = new DeviceInformation();
                info.Description = Path.GetFileName(path);
                info.DriverGuid = guid_of_name(info.Description);
                g_devices.Add(info);
            }
        }

        public int Count
        {
            get { return g_devices.Count; }
        }

        public DeviceInformation this[int _index]
        {
            get { return g_devices[_index]; }
        }

        internal static List<string> list_device_files()
        {
            List<string> files = new List<string>();
            string dir = Environment.GetEnvironmentVariable("DIRECTSOUND_CAPTURE_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return files;
            }
            files.AddRange(Directory.GetFiles(dir));
            files.Sort(StringComparer.Ordinal);
            return files;
        }

        /// <summary>
        /// The driver id is derived from the name, so that Capture finds the same file again.
        /// </summary>
        internal static Guid guid_of_name(string _name)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(_name)));
            }
        }
    }

    public class Capture : IDisposable
    {
        internal string g_path;

        public Capture(Guid _driver_guid)
        {
            foreach (string path in CaptureDevicesCollection.list_device_files())
            {
                if (CaptureDevicesCollection.guid_of_name(Path.GetFileName(path)) == _driver_guid)
                {
                    g_path = path;
                    return;
                }
            }
            throw new DirectXException("No capture device has the driver " + _driver_guid);
        }

        /// <summary>
        /// A file holds no device to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
