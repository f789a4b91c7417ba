/*
 * Structures handed by reference to CaptureGetData for the native side to fill. Field order and
 * types must match the native layout, because the marshaller copies them in declaration order.
 * Every field is private and nothing here reads them, so the structures only serve as the
 * receiving buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace VisualBackground
{
	public struct bclVideoData
	{
		/// <summary>
		/// 索引号，多路采集格式非常重要
		/// </summary>
		int m_nIndx;

		/// <summary>
		/// Marshalled inline as exactly 32 elements, so the managed array must hold that many when
		/// passed.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
		char[] m_szCodec;

		int m_nCodecID;

		int m_nPixFmt;

		int m_nWidth;

		int m_nHeight;

		int m_nFramerate;
		int m_nGop;
		int m_nMaxBytesPerSec;
		int m_nInterlace;
		int m_nKey;
		int m_nCutX;
		int m_nCutY;
		int m_nCutW;
		int m_nCutH;
		long m_llPTS;
		/// <summary>
		/// Native pointer; its memory is owned by the library, not by managed code.
		/// </summary>
		IntPtr m_pData;
		int m_uDataSize;
		IntPtr m_pReserve;
		int m_nReserveSize;
	};

	public struct bclAudioData
	{
		int m_nIndx;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
		char[] m_szCodec;
		int m_nCodecID;
		int m_nSmpFmt;
		int m_nChannels;
		int m_nSampleRate;
		int m_nBit;
		long m_llPTS;
		IntPtr m_pData;
		int m_uDataSize;
		IntPtr m_pReserve;
		int m_nReserveSize;
	}

	/// <summary>
	/// Sequential layout keeps the type field, then the video block, then the audio block, in that
	/// order.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct bclMediaData
	{
		int m_nType;
		bclVideoData m_tagVideoData;
		bclAudioData m_tagAudioData;
	};
}
