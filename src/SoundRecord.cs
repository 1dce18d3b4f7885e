/*
 * Records audio from a DirectSound capture device into a circular buffer and passes each finished
 * block of bytes to a callback. RecStart finds the device, builds the buffer and its position
 * notifications, and starts a wait thread. That thread wakes on each notification, stamps
 * g_check_audio_time and reads new data through RecordCapturedData. A check thread polls that
 * stamp. When the stamp goes stale it tears capture down, sets the stamp to 0 and asks the
 * callback whether to go on; when the stamp is 0 it tries to restart on the same device. m_locker
 * serializes start and stop between the caller's thread and the check thread.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.DirectSound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

namespace LorlaVel
{
    /// <summary>
    /// on_current_voice_data_capture runs on the wait thread, or on the thread calling stop for the
    /// final read. on_mic_unplug runs on the check thread after capture is already torn down.
    /// Returning false there makes the check thread call RecStop and exit; returning true keeps it
    /// polling, and it then tries to reconnect.
    /// </summary>
    public interface SoundRecord_Callback
    {
        //采集数据回调，采样文本数据，采集文本的长度（单位怕是字节），当前音量
        void on_current_voice_data_capture(byte[] CaptureData, int CaptureDataLen, int curr_vol);
        //麦克风拔出回调函数，回调函数返回时结束录入线程，若取true，则录音线程继续运行
        bool on_mic_unplug();
    }

    public class SoundRecord
    {
        static int[] SAMPLE_FORMAT_ARRAY = { 16, 2, 1 };//Samplesrate,BitSamplesrate,ChannelNum

        /// <summary>
        /// With these defaults, CreateWaveFormat gives 2-byte frames and 32000 bytes per second.
        /// </summary>
        int Samplesrate = 16000;
        short channelNum = 1;
        short bitSample = 16;
        SoundRecord_Callback m_callback;

        //检测时间
        private long g_check_audio_time;

        //录音设备
        private Capture mCapDev = null;
        private CaptureBuffer mRecBuffer = null;
        WaveFormat mWavFormat;

        /// <summary>
        /// A byte offset into the circular buffer where the next read begins. RecordCapturedData
        /// keeps it in 0..mBufferSize-1 with a modulo.
        /// </summary>
        private int mNextCaptureOffset = 0;      //下次录音时间设备中的偏移量
        /// <summary>
        /// Counts bytes read since the last start, not samples. PrivateRecStop resets it to 0.
        /// </summary>
        private int mSampleCount = 0;            //采样个数

        int LockSize;                            //采集数据的大小
        /// <summary>
        /// CreateCaptureBuffer overwrites this with mBufferSize / mNotifySize, so the 16 only
        /// stands until the first start.
        /// </summary>
        public int cNotifyNum = 16;              //通知个数，也可以认为是分片数目
        private Notify mNotify = null;
        int mNotifySize = 0;                     //每个分片的大小
        int mBufferSize = 0;                     //缓冲区的大小
        private Thread mNotifyThread = null;     //等待时间线程
        private Thread mCheckThread = null;     //检测时间线程
        private AutoResetEvent mNotificationEvent = null;

        public int CurrentVolume = 0;
        byte[] CaptureData;                       //采集的数据
        public int AverageVolumn = 0;
        /// <summary>
        /// RecStart sets this only after the device has started, and RecStop clears it. The check
        /// thread reads it to choose between watching the stamp and idling.
        /// </summary>
        public bool g_is_record_sound = false;         //是否正在录音
        public bool g_is_start_check_thread = false;         //检测超时的线程是否已经启动
        /// <summary>
        /// PrivateRecStop sets this before signalling the event, so the woken wait thread leaves
        /// its loop instead of reading. InitNotifications clears it for the next start.
        /// </summary>
        bool m_wait_thread_exit = false;
        //音量大小数组
        public List<int> VolumnList = new List<int>();
        string g_device_name = "";
        /// <summary>
        /// privateRecStart and PrivateRecStop both take this lock, because the check thread calls
        /// them as well as the owner.
        /// </summary>
        private object m_locker = new object();
        public SoundRecord()
        {
            mWavFormat = CreateWaveFormat();
        }
        ~SoundRecord()
        {
            stop_check_mic();
        }

        /// <summary>
        /// The check thread sees the cleared flag only at its next loop test, after up to 500 ms of
        /// sleep; Join waits for that. Recording itself is left running.
        /// </summary>
        public void stop_check_mic()
        {
            g_is_start_check_thread = false;
            if (mCheckThread != null && mCheckThread.IsAlive)
            {
                mCheckThread.Join();
            }
            mCheckThread = null;
        }

        //获取选中的麦克风
        public string getSelectMicName()
        {
            return g_device_name;
        }

        public WaveFormat get_mWavFormat()
        {
            return mWavFormat;
        }
        //设置回调函数
        public void SetCallback(SoundRecord_Callback p)
        {
            m_callback = p;
        }
        //设置采样率
        public void set_Samplesrate(int _val)
        {
            // privateRecStart rebuilds the format too, so a change made while recording applies
            // only from the next start.
            Samplesrate = _val;
            mWavFormat = CreateWaveFormat();
        }
        //设置采样大小
        public void set_BitSamplesrate(short _val)
        {
            bitSample = _val;
            mWavFormat = CreateWaveFormat();
        }

        //这是声道
        public void set_channelNum(short _val)
        {
            channelNum = _val;
            mWavFormat = CreateWaveFormat();
        }
        //创建音频格式
        private WaveFormat CreateWaveFormat()
        {
            WaveFormat mWaveFormat = new WaveFormat();
            mWaveFormat.FormatTag = WaveFormatTag.Pcm;                         //标记，这里不知道是什么
            mWaveFormat.SamplesPerSecond = Samplesrate;                        //采样率
            mWaveFormat.BitsPerSample = bitSample;                             //采样大小度
            mWaveFormat.Channels = channelNum;                                 //声道

            // Integer division truncates the bit depth to whole bytes. For the defaults: 1 × (16 /
            // 8) = 2 bytes per frame, and 2 × 16000 = 32000 bytes per second.
            mWaveFormat.BlockAlign = (short)(mWaveFormat.Channels * (mWaveFormat.BitsPerSample / 8));
            mWaveFormat.AverageBytesPerSecond = mWaveFormat.BlockAlign * mWaveFormat.SamplesPerSecond;
            return mWaveFormat;
        }
        //开始录音，并输出音频数据
        //devname是设置名字  是通过 DeviceInformation 列表的名字获取的
        private bool privateRecStart(string devname)
        {
            lock (m_locker)
            {
                // devname here is already a hash string; InitCaptureDevice compares it with the
                // hashes of the device descriptions.
                if (!InitCaptureDevice(devname))
                {
                    return false;
                }
                VolumnList.Clear();
                mWavFormat = CreateWaveFormat();
                try
                {
                    // The order is required: InitNotifications needs the buffer, and the
                    // notifications are set before Start. CreateCaptureBuffer swallows its own
                    // errors and leaves a null buffer. InitNotifications then returns false and
                    // Start throws, and the catch below turns that into false.
                    CreateCaptureBuffer();
                    InitNotifications();
                    mRecBuffer.Start(true);
                    return true;
                }
                catch (Exception err)
                {
                    Console.WriteLine("异常:" + err.Message);
                }
            }
            return false;
        }
        //开始录音，并输出音频数据
        //devname是设置名字  是通过 DeviceInformation 列表的名字获取的
        public bool RecStart(string devname)
        {
            // If recording is already on, this returns true without touching the device, even when
            // devname names another device.
            if (!g_is_record_sound)
            {
                // The name and the descriptions are hashed in the same process, so equal names
                // give equal strings.
                if (!privateRecStart(devname.GetHashCode().ToString()))
                {
                    return false;
                }
                //记录设备名字
                g_device_name = devname;

                //更新采集包时间
                g_check_audio_time = time_tool.get_timets();

                g_is_record_sound = true;

                // The check thread is kept across stop and start; a new one is made when none
                // runs, after stop_check_mic or after the unplug callback ended it.
                if (mCheckThread == null || !mCheckThread.IsAlive)
                {
                    //检测包是否超时
                    g_is_start_check_thread = true;
                    mCheckThread = new Thread(new ThreadStart(CheckThread));
                    mCheckThread.Start();
                }

            }
            return true;
        }
        public void PrivateRecStop()
        {
            lock (m_locker)
            {
                // mNotifyThread being non-null marks capture as running, so a second stop does
                // nothing.
                if (mNotifyThread != null)
                {
                    try
                    {
                        // The buffer is stopped and the wait thread is woken and joined first.
                        // This keeps two RecordCapturedData calls from running at once; the final
                        // call then drains the bytes still unread.
                        mRecBuffer.Stop();
                        m_wait_thread_exit = true;
                        if (mNotificationEvent != null)
                        {
                            mNotificationEvent.Set();       //导入数据
                        }
                        if (mNotifyThread != null && mNotifyThread.IsAlive)
                        {
                            mNotifyThread.Join();
                        }
                        mNotifyThread = null;
                        RecordCapturedData();
                        // The notify, the buffer and the device are made anew at each start.
                        mNotify.Dispose();
                        mRecBuffer.Dispose();
                        mRecBuffer = null;
                        mCapDev.Dispose();
                        mCapDev = null;
                    }
                    catch (Exception err)
                    {
                        Console.WriteLine(err.StackTrace);
                    }
                    // These resets run even if the disposal above threw, so the next start begins
                    // from offset 0.
                    mNextCaptureOffset = 0;
                    mSampleCount = 0;
                    LockSize = 0;
                    mNotify = null;
                    mNotifySize = 0;
                    mBufferSize = 0;
                    mNotifyThread = null;
                    mNotificationEvent = null;

                    CurrentVolume = 0;
                    CaptureData = null;
                    AverageVolumn = 0;
                }
            }
        }
        //结束录音并关联释放资源
        public void RecStop()
        {
            if (g_is_record_sound)
            {
                // The flag is cleared before teardown, so the check thread stops watching at once.
                g_is_record_sound = false;
                PrivateRecStop();
            }
        }


        //初始化捕获设备
        private bool InitCaptureDevice(string devname = "")
        {
            // Scans the devices in order; the first description whose hash string matches wins.
            // Both an empty device list and no match return false.
            CaptureDevicesCollection mCapDevices = new CaptureDevicesCollection();
            Guid devGuid = Guid.Empty;
            // 查询指定名称的录音设备
            if (mCapDevices.Count > 0)
            {
                bool bDeviceExist = false;
                int i = 0;
                for (i = 0; i < mCapDevices.Count; i++)
                {
                    DeviceInformation dif = mCapDevices[i];
                    string v = dif.Description.GetHashCode().ToString();
                    if (v.Equals(devname))
                    {
                        devGuid = mCapDevices[i].DriverGuid;
                        bDeviceExist = true;
                        break;
                    }
                }

                if (!bDeviceExist)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // 创建录制设备
            try
            {
                // A device left by a start that failed is released before it is replaced.
                if (mCapDev != null)
                {
                    mCapDev.Dispose();
                }
                mCapDev = new Capture(devGuid);
            }
            catch (DirectXException ex)
            {
                Console.WriteLine("异常:" + ex.Message);
                return false;
            }
            return true;
        }
        //创建捕获缓冲区
        private void CreateCaptureBuffer()
        {
            try
            {
                // 缓冲区描述信息
                CaptureBufferDescription bufferdescription = new CaptureBufferDescription();
                //释放资源
                if (null != mNotify)
                {
                    mNotify.Dispose();
                    mNotify = null;
                }
                if (null != mRecBuffer)
                {
                    mRecBuffer.Dispose();
                    mRecBuffer = null;
                }
                // The notify size depends only on bit depth and channels. At 16 bits mono it is 20
                // × 16 × 1 × 2 = 640 bytes. The buffer is 64000 bytes, two seconds, which gives
                // 100 slices. At 44100 Hz the buffer is 176400 bytes, giving 275 slices, and the
                // last 400 bytes have no notification.
                mNotifySize = 20 * mWavFormat.BitsPerSample * mWavFormat.Channels * 2;
                mBufferSize = mWavFormat.AverageBytesPerSecond * 2;
                cNotifyNum = mBufferSize / mNotifySize;

                bufferdescription.BufferBytes = mBufferSize;
                bufferdescription.Format = mWavFormat;
                mRecBuffer = new CaptureBuffer(bufferdescription, mCapDev);
                mNextCaptureOffset = 0;
            }
            catch (Exception err)
            {
                Console.WriteLine("异常:" + err.Message);
            }
        }


        //初始化时间通知
        private bool InitNotifications()
        {
            try
            {
                if (null == mRecBuffer)
                {
                    return false;
                }
                mNotificationEvent = new AutoResetEvent(false);
                m_wait_thread_exit = false;

                // The wait thread starts before the positions are set; it just blocks on the event
                // until the first one fires.
                if (mNotifyThread == null)
                {
                    mNotifyThread = new Thread(new ThreadStart(WaitThread));
                    mNotifyThread.Start();
                }

                BufferPositionNotify[] PositionNotify = new BufferPositionNotify[cNotifyNum + 1];
                for (int i = 0; i < cNotifyNum; i++)
                {
                    // Each notification sits on the last byte of its slice: 639, 1279, and so on.
                    // All slices share one auto-reset event, so notifications that arrive before
                    // the thread wakes collapse into one wake. No data is lost, because each read
                    // takes everything up to the read position.
                    PositionNotify[i].Offset = mNotifySize * i + mNotifySize - 1;
                    PositionNotify[i].EventNotifyHandle = mNotificationEvent.SafeWaitHandle.DangerousGetHandle();
                }
                mNotify = new Notify(mRecBuffer);
                mNotify.SetNotificationPositions(PositionNotify, cNotifyNum);
                return true;
            }
            catch (Exception err)
            {
                Console.WriteLine("异常:" + err.Message);
                return false;
            }
        }

        //用于异步更新设备的数据
        private void WaitThread()
        {
            while (true)
            {
                try
                {
                    // The stamp is refreshed even on the stop signal. An exception is logged and
                    // the loop waits again.
                    mNotificationEvent.WaitOne(Timeout.Infinite, true);
                    //更新采集包时间
                    g_check_audio_time = time_tool.get_timets();
                    if (m_wait_thread_exit)
                        break;
                    RecordCapturedData();
                }
                catch (Exception err)
                {
                    Console.WriteLine("SoundRecord::WaitThread 异常:" + err.Message);
                }
            }
        }

        // 状态 返回 00--等待连接 01-- 工作中 02--获取不到声音数据
        public int is_work()
        {
            if (g_is_record_sound)
            {
                //录音线程是否正常
                if (g_check_audio_time == 0)
                {
                    // The stamp is 0 only after the check thread's timeout teardown, while it has
                    // not yet reconnected.
                    return 2;
                }
                return 1;
            }
            return 0;
        }
        private void CheckThread()
        {
            while (g_is_start_check_thread)
            {
                if (g_is_record_sound)
                {
                    try
                    {
                        // A zero stamp is this thread's own mark of a timeout teardown. The
                        // recording flag stays true, so the next pass retries the start.
                        if (g_check_audio_time == 0)
                        {
                            //已经停止
                            Console.WriteLine("检测到采集超时，进行重连");
                            //尝试进行重连
                            if (privateRecStart(g_device_name.GetHashCode().ToString()))
                            {
                                //更新采集包时间
                                g_check_audio_time = time_tool.get_timets();
                                Console.WriteLine("检测到采集超时，进行重连成功");
                                // A RecStop made while this start ran found nothing to stop.
                                if (!g_is_record_sound)
                                {
                                    PrivateRecStop();
                                }
                            }
                        }
                        else
                        {
                            int _diff_time = (int)(time_tool.get_timets() - g_check_audio_time);
                            // The threshold is in time_tool.get_timets units. Any notification
                            // refreshes the stamp, so it goes stale only when the wait thread
                            // stops waking.
                            if (_diff_time >= 500)
                            {
                                //进行重连超时
                                Console.WriteLine("检测到采集超时，进行断开");

                                //断开设备
                                PrivateRecStop();
                                //设置断开标志
                                g_check_audio_time = 0;
                                //这个是回调麦克拔出
                                if (m_callback != null)
                                {
                                    if (!m_callback.on_mic_unplug())
                                    {
                                        //结束录音线程
                                        RecStop();
                                        break;
                                    }
                                }
                            }
                        }
                        //检测间隔
                        Thread.Sleep(200);
                    }
                    catch (Exception err)
                    {
                        Console.WriteLine("异常:" + err.Message);
                    }

                }
                else
                {
                    // When not recording, the thread only idles until the check flag is cleared.
                    Thread.Sleep(500);
                }
            }
        }

        //从录音缓冲区录音数据到 录音数据中
        private void RecordCapturedData()
        {
            int mCapturePos = 0;        //采集指针位置
            int LockPos = 0;            //采集锁定点
            // LockPos is the read position: bytes before it are fully captured and may be read.
            mRecBuffer.GetCurrentPosition(out mCapturePos, out LockPos);
            //算出LockSize 采集数据的大小
            LockSize = LockPos - mNextCaptureOffset;
            if (LockSize < 0)
                LockSize += mBufferSize;
            // 调整锁定的长度
            LockSize -= (LockSize % mNotifySize);
            if (0 == LockSize)
                return;
            try
            {
                CaptureData = (byte[])mRecBuffer.Read(mNextCaptureOffset, typeof(byte), LockFlag.None, LockSize);
            }
            catch (Exception err)
            {
                Console.WriteLine("异常:" + err.Message);
                // Nothing was read: the offset stays and no old data is delivered again.
                return;
            }

            //直接更改音量大小
            try
            {
                if (m_callback != null)
                {
                    // The current volume is passed as it stands. A throwing callback is logged,
                    // and the offset still advances, so that block is not delivered again.
                    m_callback.on_current_voice_data_capture(CaptureData, CaptureData.Length, CurrentVolume);
                }
            }
            catch (Exception err)
            {
                Console.WriteLine("异常:" + err.Message);
            }

            try
            {
                mSampleCount += (CaptureData.Length);
                mNextCaptureOffset += CaptureData.Length;
                // Continuing the wrap example: 63360 + 1920 = 65280, and modulo 64000 gives 1280,
                // which matches LockPos.
                mNextCaptureOffset %= mBufferSize; // Circular buffer
            }
            catch (Exception err)
            {
                Console.WriteLine("异常:" + err.Message);
            }
        }
    }
}
