// Stands in for Managed DirectX's DirectSound capture. After Start a background thread fills the
// circular buffer from the device's file in real time, at the format's AverageBytesPerSecond,
// from the file's beginning and again from there when it ends; nothing is converted. While the
// file is absent the buffer stops advancing, as an unplugged microphone does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Microsoft.DirectX.DirectSound
{
    public class CaptureBufferDescription
    {
        public int BufferBytes;
        public WaveFormat Format;
    }

    public class CaptureBuffer : IDisposable
    {
        private string g_path;
        private WaveFormat g_format;
        private byte[] g_buffer;
        private int g_write_pos = 0;
        private long g_file_pos = 0;
        // The event to signal when the byte at that offset is written, or null.
        private EventWaitHandle[] g_event_at;
        private Thread g_fill_thread = null;
        private volatile bool g_is_running = false;
        private object g_locker = new object();

        public CaptureBuffer(CaptureBufferDescription _description, Capture _capture)
        {
            g_path = _capture.g_path;
            g_format = _description.Format;
            g_buffer = new byte[_description.BufferBytes];
            g_event_at = new EventWaitHandle[g_buffer.Length];
        }

        /// <summary>
        /// _looping is ignored: the fill thread always wraps around the buffer and keeps going,
        /// whereas DirectSound capture started without looping stops once its cursor reaches the
        /// buffer's end.
        /// </summary>
        public void Start(bool _looping)
        {
            if (g_fill_thread != null)
            {
                return;
            }
            g_is_running = true;
            g_file_pos = 0;
            g_fill_thread = new Thread(fill_thread);
            g_fill_thread.IsBackground = true;
            g_fill_thread.Start();
        }

        public void Stop()
        {
            g_is_running = false;
            if (g_fill_thread != null)
            {
                g_fill_thread.Join();
                g_fill_thread = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Both positions are the write position.
        /// </summary>
        public void GetCurrentPosition(out int _capture_position, out int _read_position)
        {
            lock (g_locker)
            {
                _capture_position = g_write_pos;
                _read_position = g_write_pos;
            }
        }

        /// <summary>
        /// Copies _ranks[0] bytes from _offset on, wrapping at the end of the buffer.
        /// </summary>
        public Array Read(int _offset, Type _type, LockFlag _flag, params int[] _ranks)
        {
            // Only byte arrays can be read here and the LockFlag is ignored, unlike Managed
            // DirectX, whose Read returns an array of whichever value type is asked for.
            if (_type != typeof(byte))
            {
                throw new ArgumentException("Only byte data can be read", "_type");
            }
            byte[] data = new byte[_ranks[0]];
            lock (g_locker)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = g_buffer[(_offset + i) % g_buffer.Length];
                }
            }
            return data;
        }

        internal void set_notifications(BufferPositionNotify[] _positions, int _count)
        {
            EventWaitHandle[] event_at = new EventWaitHandle[g_buffer.Length];
            Dictionary<IntPtr, EventWaitHandle> events = new Dictionary<IntPtr, EventWaitHandle>();
            for (int i = 0; i < _count; i++)
            {
                IntPtr handle = _positions[i].EventNotifyHandle;
                if (!events.ContainsKey(handle))
                {
                    EventWaitHandle wait_handle = new EventWaitHandle(false, EventResetMode.AutoReset);
                    wait_handle.SafeWaitHandle = new SafeWaitHandle(handle, false);
                    events[handle] = wait_handle;
                }
                event_at[_positions[i].Offset] = events[handle];
            }
            lock (g_locker)
            {
                g_event_at = event_at;
            }
        }

        private void fill_thread()
        {
            Stopwatch watch = Stopwatch.StartNew();
            long last_ticks = 0;
            double due_bytes = 0;
            int block = Math.Max(1, (int)g_format.BlockAlign);
            while (g_is_running)
            {
                Thread.Sleep(5);
                long ticks = watch.ElapsedTicks;
                due_bytes += (double)(ticks - last_ticks) * g_format.AverageBytesPerSecond / Stopwatch.Frequency;
                last_ticks = ticks;
                int count = (int)due_bytes;
                count -= count % block;
                if (count == 0)
                {
                    continue;
                }
                byte[] heard = read_device(count);
                if (heard == null)
                {
                    // Nothing is heard while the device is gone, and nothing is made up later.
                    due_bytes = 0;
                    continue;
                }
                due_bytes -= count;
                write_buffer(heard);
            }
        }

        /// <summary>
        /// The next _count bytes of the device's file, or null while the file is absent or empty.
        /// </summary>
        private byte[] read_device(int _count)
        {
            try
            {
                using (FileStream file = new FileStream(g_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    byte[] data = new byte[_count];
                    int done = 0;
                    while (done < _count)
                    {
                        if (g_file_pos >= file.Length)
                        {
                            g_file_pos = 0;
                        }
                        file.Position = g_file_pos;
                        int read = file.Read(data, done, _count - done);
                        if (read <= 0)
                        {
                            return null;
                        }
                        done += read;
                        g_file_pos += read;
                    }
                    return data;
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private void write_buffer(byte[] _data)
        {
            List<EventWaitHandle> passed = new List<EventWaitHandle>();
            lock (g_locker)
            {
                for (int i = 0; i < _data.Length; i++)
                {
                    g_buffer[g_write_pos] = _data[i];
                    if (g_event_at[g_write_pos] != null)
                    {
                        passed.Add(g_event_at[g_write_pos]);
                    }
                    g_write_pos = (g_write_pos + 1) % g_buffer.Length;
                }
            }
            foreach (EventWaitHandle wait_handle in passed)
            {
                wait_handle.Set();
            }
        }
    }

    public struct BufferPositionNotify
    {
        public int Offset;
        public IntPtr EventNotifyHandle;
    }

    /// <summary>
    /// Signals each event when the buffer's write position passes its offset.
    /// </summary>
    public class Notify : IDisposable
    {
        private CaptureBuffer g_capture_buffer;

        public Notify(CaptureBuffer _capture_buffer)
        {
            g_capture_buffer = _capture_buffer;
        }

        public void SetNotificationPositions(BufferPositionNotify[] _positions, int _count)
        {
            g_capture_buffer.set_notifications(_positions, _count);
        }

        public void Dispose()
        {
            g_capture_buffer.set_notifications(new BufferPositionNotify[0], 0);
        }
    }
}
