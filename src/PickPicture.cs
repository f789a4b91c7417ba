/*
 * Wraps the native libCapture library and turns its frames into .NET events. start creates a
 * native instance, applies the options from a VideoInfo, opens and starts capture, then launches a
 * background loop that polls CaptureGetData and raises OnData with each raw frame and, when the
 * frame is large enough, an RGBA conversion of it. stop clears the shared volatile isStart flag,
 * waits for that loop to end, and then stops, closes and destroys the native handle. The handle,
 * task and isStart fields are shared by start, stop and the polling task, and both public calls
 * lock on the instance.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace VisualBackground
{
    public class PickPicture
    {
        /// <summary>
        /// Native instance from CaptureCreateInstance, passed to every native call; start replaces
        /// it and stop destroys it.
        /// </summary>
        long handle;
        /// <summary>
        /// Polling task created by start; stop waits on it before tearing down the native instance.
        /// </summary>
        Task task;
        public delegate void VideoCalllBack(PickPicture camera, VideoInfo videoInfo, MsgType msgType, byte[] data);
        /// <summary>
        /// Public face of the private OnData event, which the polling loop invokes on its own
        /// thread.
        /// </summary>
        public event VideoCalllBack OnDataCome
        {
            add { OnData += value; } remove { OnData -= value; }
        }
        event VideoCalllBack OnData;
        public PickPicture() : this(CamareType.CAPTURE_TYPE_OPENCV) { }

        /// <summary>
        /// Volatile so the polling task sees stop's write without taking the lock.
        /// </summary>
        volatile bool isStart = false;

        /// <summary>
        /// 获取当前对象
        /// </summary>
        /// <param name="type"></param>
        [DllImport("libCapture.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern long CaptureCreateInstance(CamareType type = CamareType.CAPTURE_TYPE_OPENCV);

        /// <summary>
        /// 设置属性
        /// </summary>
        /// <param name="AllHandle"></param>
        /// <param name="AnOptType"></param>
        /// <param name="value"></param>
        /// <param name="size"></param>
        [DllImport("libCapture.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CaptureSetOpt(long AllHandle, CaptureOpt AnOptType, [In] IntPtr value, int size);

        /// <summary>
        /// 设置属性
        /// </summary>
        /// <param name="AllHandle"></param>
        /// <param name="AnOptType"></param>
        /// <param name="value"></param>
        /// <param name="size"></param>
        [DllImport("libCapture.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CaptureSetOpt(long AllHandle, CaptureOpt AnOptType, string value, int size);

        /// <summary>
        /// 设置属性
        /// </summary>
        /// <param name="AllHandle"></param>
        /// <param name="AnOptType"></param>
        /// <param name="value"></param>
        /// <param name="size"></param>
        [DllImport("libCapture.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CaptureSetOpt(long AllHandle, CaptureOpt AnOptType, ref int value, int size);

        /// <summary>
        /// 设置属性
        /// </summary>
        /// <param name="AllHandle"></param>
        /// <param name="AnOptType"></param>
        /// <param name="value"></param>
        /// <param name="size"></param>
        [DllImport("libCapture.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CaptureSetOpt(long AllHandle, CaptureOpt AnOptType, ref bool value, int size);

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="AllHandle"></param>
        /// <param name="ApuOutSizec"></param>
        /// <param name="ApInfo"></param>
        /// <returns></returns>
        [DllImport("libCapture.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CaptureGetData(long AllHandle, ref int ApuOutSizec, ref bclMediaData ApInfo);


        /// <summary>
        /// 打开
        /// </summary>
        /// <param name="AllHandle"></param>
        /// <returns></returns>
        [DllImport("libCapture.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CaptureOpen(long AllHandle);

        /// <summary>
        /// 开始采集
        /// </summary>
        /// <param name="AllHandle"></param>
        /// <returns></returns>
        [DllImport("libCapture.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CaptureStart(long AllHandle);

        /// <summary>
        /// 停止采集
        /// </summary>
        /// <param name="AllHandle"></param>
        /// <returns></returns>
        [DllImport("libCapture.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CaptureStop(long AllHandle);

        /// <summary>
        /// 关闭采集
        /// </summary>
        /// <param name="AllHandle"></param>
        /// <returns></returns>
        [DllImport("libCapture.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CaptureClose(long AllHandle);

        /// <summary>
        /// 删除对象
        /// </summary>
        /// <param name="AllHandle"></param>
        /// <returns></returns>
        [DllImport("libCapture.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CaptureDestroyInstance(long AllHandle);

        /// <summary>
        /// 获取时间戳
        /// </summary>
        /// <param name="lpPerformanceCount"></param>
        /// <returns></returns>
        [DllImport("KERNEL32")]
        static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        /// <summary>
        /// Counts per second of the counter read above; dividing one by the other gives seconds.
        /// </summary>
        [DllImport("Kernel32.dll")]
        static extern bool QueryPerformanceFrequency(out long lpFrequency);

        /// <summary>
        /// 获取时间戳
        /// </summary>
        /// <returns></returns>
        public static UInt64 getTimeStampQPC()
        {
            long count;
            QueryPerformanceCounter(out count);

            long frequency;
            QueryPerformanceFrequency(out frequency);
            // Seconds are scaled to milliseconds in double before truncation; for example a count
            // of 30,000,000 at a frequency of 10,000,000 gives 3 s, returned as 3000.
            return (UInt64)((double)count / frequency * 1000);
        }

        /// <summary>
        /// Converts a YUY2 buffer into RGBA; the destination array must hold dstW×dstH×4 bytes.
        /// </summary>
        [DllImport("libCapture.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 SwsScaleYUY2toRGBA(Int32 AnSrcW, Int32 AnSrcH, Byte[] srcData, Int32 AnDstW, Int32 AnDstH, Byte[] dstData);

        /// <summary>
        /// 默认效果
        /// </summary>
        public void visualBg(bool openVisualBg)
        {
            //图片设置
            int res = CaptureSetOpt(handle, CaptureOpt.CAPTURE_SET_REPLACE_BG, ref openVisualBg, sizeof(bool));
            // checkResult throws on a result of zero or less, so a rejected option aborts the
            // caller.
            checkResult(res, "更新背景");
        }

        public void setBgUrl(string bgUrl)
        {
            //图片设置
            int res = CaptureSetOpt(handle, CaptureOpt.CAPTURE_SET_BACKGROUND_PATH, bgUrl, bgUrl.Length);
            // The size passed to the native call is the string's character count; a null path
            // throws before reaching the native call.
            checkResult(res, "设置背景");
        }

        private void checkResult(int res,string errorMsg)
        {
            // Widening to long lets int results and the long handle share one check.
            checkResult((long)res, errorMsg);
        }

        private void checkResult(long res, string msg)
        {
            // Zero or negative counts as failure, so a zero handle is also rejected.
            if (res <= 0)
            {
                throw new Exception(msg + "出错");
            }
            System.Console.WriteLine(msg+"成功");
        }


        public PickPicture(CamareType type)
        {
        }

        public BitmapSource Convert(Bitmap bitmap)
        {
            // Locking as 32bpp ARGB gives BGRA byte order in memory, which matches the Bgra32
            // format used below.
            System.Drawing.Imaging.BitmapData srcBmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Created before UnlockBits because Scan0 is only valid while the bits are locked; the
            // buffer size is Stride×Height.
            BitmapSource source = BitmapSource.Create(srcBmpData.Width, srcBmpData.Height, bitmap.HorizontalResolution, bitmap.VerticalResolution, System.Windows.Media.PixelFormats.Bgra32, null, srcBmpData.Scan0, srcBmpData.Stride * srcBmpData.Height, srcBmpData.Stride);
            bitmap.UnlockBits(srcBmpData);
            return source;
        }


        /// <summary>
        /// 开启摄像头
        /// </summary>
        public void start(VideoInfo videoInfo,bool isVisualOpen=true)
        {
            // The lock keeps start and stop from running at once; if capture is already running,
            // start returns and the new VideoInfo is not applied.
            lock (this)
            {
                if (isStart)
                {
                    //如果已经启动
                    return;
                }

                System.Console.WriteLine("begin");
                int res = 0;
                //获取摄像头的实例
                handle = CaptureCreateInstance();
                // A failed instance is rejected here, before the try, so no destroy call is made
                // for it.
                checkResult(handle, "获取摄像头实例");
                // Any failing option destroys the instance and rethrows; isStart stays false, so a
                // later start can retry.
                try
                {
                    // Copied into a local because a property cannot be passed by ref.
                    int threadSize = videoInfo.ThreadSize;

                    res = CaptureSetOpt(handle, CaptureOpt.CAPTURE_SET_MGSEG_THREAD, ref threadSize, sizeof(int));
                    checkResult(res, "设置线程数量");


                    // A null CameraUrl throws inside the try, so the instance is still destroyed.
                    res = CaptureSetOpt(handle, CaptureOpt.CAPTURE_SET_URL, videoInfo.CameraUrl, videoInfo.CameraUrl.Length);
                    checkResult(res, "设置麦克风地址");



                    int width = videoInfo.Width;
                    res = CaptureSetOpt(handle, CaptureOpt.CAPTURE_SET_WIDTH, ref width, sizeof(int));
                    checkResult(res, "设置图像宽度");

                    int height = videoInfo.Height;
                    res = CaptureSetOpt(handle, CaptureOpt.CAPTURE_SET_HEIGHT, ref height, sizeof(int));
                    checkResult(res, "设置图像高度");


                    // For DEFAULT, res still holds the positive height result, so the check below
                    // passes.
                    switch (videoInfo.Format)
                    {
                        case VIDEO_FORMAT.NV12:
                            res = CaptureSetOpt(handle, CaptureOpt.CAPTURE_SET_FMT_NV12, IntPtr.Zero, 0);
                            break;
                        case VIDEO_FORMAT.YUY2:
                            res = CaptureSetOpt(handle, CaptureOpt.CAPTURE_SET_FMT_YUY2, IntPtr.Zero, 0);
                            break;
                        case VIDEO_FORMAT.DEFAULT:
                            break;
                    }
                    checkResult(res, "设置图像采集格式");

                    // The background options are sent only when an image path is given, and the
                    // replace flag is sent before the path.
                    if (!string.IsNullOrEmpty(videoInfo.BackImg))
                    {
                        visualBg(isVisualOpen);
                        setBgUrl(videoInfo.BackImg);
                    }
                }
                catch
                {
                    CaptureDestroyInstance(handle);
                    throw;
                }

                //打开摄像头
                CaptureOpen(handle);
                //开始采集
                CaptureStart(handle);
                //采集中
                isStart = true;


                // The loop captures videoInfo, so the frame dimensions stay fixed for the whole
                // session; it ends only when stop clears isStart.
                task = Task.Factory.StartNew(() =>
                {
                    while (isStart)
                    {
                        int size = 0;
                        // A fresh struct on every poll; the native side fills it, and nothing here
                        // reads it.
                        bclMediaData bclMediaData = new bclMediaData();
                        var ptr = CaptureGetData(handle, ref size, ref bclMediaData);
                        // When size is 0 the array is empty and the else branch runs.
                        byte[] byteData = new byte[size];

                        if (size > 0)
                        {
                            // Copied into a managed array so that handlers receive their own
                            // buffer rather than native memory.
                            Marshal.Copy(ptr, byteData, 0, size);


                            // The raw frame always goes out first, tagged YUVData whatever format
                            // was chosen.
                            OnData?.Invoke(this, videoInfo,MsgType.YUVData, byteData);

                            // YUY2 uses 2 bytes per pixel, and the product is computed as long so
                            // it cannot overflow int; for example 1280×720 needs 1,843,200 bytes,
                            // and a smaller frame skips the conversion.
                            long yuy2Size = (long)videoInfo.Width * videoInfo.Height * 2;
                            if (videoInfo.Width > 0 && videoInfo.Height > 0 && yuy2Size <= byteData.Length)
                            {
                                // RGBA uses 4 bytes per pixel, which is twice the YUY2 size;
                                // 1280×720 gives 3,686,400 bytes.
                                byte[] rgbaData = new byte[yuy2Size * 2];

                                SwsScaleYUY2toRGBA(videoInfo.Width, videoInfo.Height, byteData, videoInfo.Width, videoInfo.Height, rgbaData);


                                OnData?.Invoke(this, videoInfo,MsgType.RGBData, rgbaData);
                            }
                        }
                        else
                        {
                            // When no data is ready, the loop sleeps 10 ms so it does not spin the
                            // CPU.
                            Thread.Sleep(10);
                        }
                    }
                });

            }
        }

        
        /// <summary>
        /// 停止摄像头
        /// </summary>
        public void stop()
        {
            // Calling stop when capture was never started, or was already stopped, does nothing.
            lock (this)
            {
                if (isStart == true)
                {
                    // The flag is cleared first so the loop exits after its current iteration;
                    // waiting before the native calls keeps the handle in place while
                    // CaptureGetData may still be using it.
                    isStart = false;
                    Task.WaitAny(task);
                    // All three teardown calls run before any result is checked, so one failure
                    // does not prevent the rest; the first failing check then throws.
                    int res = CaptureStop(handle);
                    int closeRes = CaptureClose(handle);
                    int destroyRes = CaptureDestroyInstance(handle);
                    checkResult(res, "停止采集");
                    checkResult(closeRes, "关闭采集");
                    checkResult(destroyRes, "释放采集");
                }
            }
        }
    }
}
