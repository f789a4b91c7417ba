/*
 * Enums shared by the capture wrapper and the socket server: message codes for socket traffic,
 * option identifiers passed to the native CaptureSetOpt, the camera backend type, and the pixel
 * format a client asks for.
 */
namespace VisualBackground
{
    public enum MsgType
    {
        /// <summary>
        /// RGBData and YUVData tag outgoing frames, OPEN and CLOSE arrive from clients, and the two
        /// error codes carry the failure text back to the client.
        /// </summary>
        RGBData=1, YUVData=2, OPEN=1000, CLOSE=1100,OPEN_ERROR=2001,CLOSE_ERROR=2101,
    }


    // 属性
    public enum CaptureOpt
    {
        CAPTURE_SET_MGSEG_THREAD = 285410241,//线程数量
        CAPTURE_SET_URL = 285410114,//URL地址 

        CAPTURE_SET_BACKGROUND_PATH = 285410225,//背景图片

        CAPTURE_SET_REPLACE_BG = 285410226,//是否更换默认背景

        CAPTURE_SET_WIDTH = 285410129,//视频采集宽度
        CAPTURE_SET_HEIGHT = 285410130,//设置视频采集高度
        CAPTURE_SET_FRAMERATE = 285410131,//设置帧率

        /// <summary>
        /// Both format options are sent with a null pointer and zero size; start picks one from
        /// VIDEO_FORMAT.
        /// </summary>
        CAPTURE_SET_FMT_NV12 = 285410165,//采集格式为nv12
        CAPTURE_SET_FMT_YUY2 = 285410166    //采集格式为yuy2
    };



    // 摄像头类型
    public enum CamareType
    {
        CAPTURE_TYPE_OPENCV  = 16973890,    //OpenCV
    };


    /// <summary>
    /// 视频采集格式
    /// </summary>
    public enum VIDEO_FORMAT
    {
        /// <summary>
        /// DEFAULT sends no format option at all.
        /// </summary>
        DEFAULT = 0,
        NV12 = 1,
        YUY2 = 2
    };
}
