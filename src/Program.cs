/*
 * Defines the JSON message envelope and the camera settings that clients send, plus an entry point
 * that starts the WebSocket server on port 8709, or on the first argument if one is given, and
 * keeps the process alive until a line is read from the console.
 */
using Fleck;
using Newtonsoft.Json;
using System;

namespace VisualBackground
{
    /// <summary>
    /// 命令模型
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class VideoInfoMsg<T>
    {
        public MsgType Code { get; set; }
        /// <summary>
        /// Body holds a VideoInfo for OPEN, error text for the error codes, and null in frame
        /// headers.
        /// </summary>
        public T Body { get; set; }
    }

    /// <summary>
    /// 摄像头的模型
    /// </summary>
    public class VideoInfo
    {
        public string CameraUrl { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public VIDEO_FORMAT Format { get; set; }
        public string BackImg { get; set; }
        public int ThreadSize { get; set; }
        public bool IsDebug { get; set; }
        public VideoInfo()
        {
            // Newtonsoft runs this constructor and then sets only the properties present in the
            // JSON, so an omitted ThreadSize stays 2.
            ThreadSize = 2;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            string version = "1.0.0";
            Console.WriteLine("当前版本:" + version);
            string port = "8709";
            if (args.Length>0)
            {
                port = args[0];
            }
            PictureSend pictureSend = new PictureSend();
            pictureSend.Start(port);
            // Start returns once the server is listening; ReadLine keeps Main alive, and pressing
            // Enter ends the process.
            Console.ReadLine();
        }
    }
}
