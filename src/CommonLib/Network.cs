// Replacement for the maker's CommonLib, which is not available here: only what this module uses, written from its callers.
using System;
using System.Runtime.InteropServices;

namespace CommonLib.Network
{
    public enum CS_PACKET_TYPE : ushort
    {
        BODY_TYPE_NONE = 0,
        BODY_TYPE_BINARY = 1,
        BODY_TYPE_JSON = 2,
        BODY_TYPE_ADU = 3
    }

    /// <summary>
    /// Header of every CS packet: "TSM\0", then the body's size and type, the command and the ids.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CS_HEADER_PACKET
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] delimeter;
        public int nBodySize;
        public CS_PACKET_TYPE nBodyType;
        public ushort nCommand;
        public ushort nSubCommand;
        public ushort nResCode;
        public uint nSeqID;
        public uint nSessID;

        #region public methods
        public static CS_HEADER_PACKET Read_BytesToHeader(byte[] btData)
        {
            int nHeaderSize = Marshal.SizeOf(typeof(CS_HEADER_PACKET));
            IntPtr ptr = Marshal.AllocHGlobal(nHeaderSize);
            Marshal.Copy(btData, 0, ptr, nHeaderSize);
            CS_HEADER_PACKET header = (CS_HEADER_PACKET)Marshal.PtrToStructure(ptr, typeof(CS_HEADER_PACKET));
            Marshal.FreeHGlobal(ptr);
            return header;
        }

        public static byte[] Binary_StructuresToBytes(CS_HEADER_PACKET header, byte[] btBody)
        {
            int nHeaderSize = Marshal.SizeOf(typeof(CS_HEADER_PACKET));
            byte[] btData = new byte[nHeaderSize + btBody.Length];
            IntPtr ptr = Marshal.AllocHGlobal(nHeaderSize);
            Marshal.StructureToPtr(header, ptr, false);
            Marshal.Copy(ptr, btData, 0, nHeaderSize);
            Marshal.FreeHGlobal(ptr);
            Buffer.BlockCopy(btBody, 0, btData, nHeaderSize, btBody.Length);
            return btData;
        }

        public void SetHeader(uint nSessID, CS_PACKET_TYPE nBodyType, RequestObj reqObj, int nBodySize)
        {
            delimeter = new byte[] { 0x54, 0x53, 0x4d, 0x00 };
            this.nBodySize = nBodySize;
            this.nBodyType = nBodyType;
            nCommand = (ushort)reqObj.m_nCommand;
            nSubCommand = (ushort)reqObj.m_nSubCommand;
            nResCode = (ushort)reqObj.m_nResCode;
            nSeqID = reqObj.m_nSeqID;
            this.nSessID = nSessID;
        }
        #endregion
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct CS_LOGIN_PACKET
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strProtocolVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string strID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string strPassword;
        public ushort nSessType;
        public uint nParentSessID;
    }

    /// <summary>
    /// Media header of an ADU packet for the legacy protocol versions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CS_MEDIA_HEADER_PACKET
    {
        public uint nMediaID;
        public STREAM_TYPE nStreamType;
        public MEDIA_TYPE nMediaType;
        public FRAME_TYPE nFrameType;
        public uint nSequence;
        public long tRecTime;
        public uint nTimeStamp;
        public ushort nCodecType;
        public byte nIGroupCount;
        public byte nPGroupCount;
        public ushort nATCEnable;
        public ushort nFrameRate;
        public ushort nWidth;
        public ushort nHeight;
        public ushort nChannel;
        public uint nSampling;
        public ushort nBits;
    }

    /// <summary>
    /// Media header of protocol 1.60.00: the legacy header, then its own fields, so that the legacy
    /// header reads the same fields out of both.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CS_MEDIA_HEADER_PACKET_EX
    {
        public uint nMediaID;
        public STREAM_TYPE nStreamType;
        public MEDIA_TYPE nMediaType;
        public FRAME_TYPE nFrameType;
        public uint nSequence;
        public long tRecTime;
        public uint nTimeStamp;
        public ushort nCodecType;
        public byte nIGroupCount;
        public byte nPGroupCount;
        public ushort nATCEnable;
        public ushort nFrameRate;
        public ushort nWidth;
        public ushort nHeight;
        public ushort nChannel;
        public uint nSampling;
        public ushort nBits;
        public Guid uuid;
        public byte nMediaCtrlSeqID;
        public byte nViewMode;
        public uint nErrorCode;
        // 1 when the XML meta block (its 4-byte length, then the XML) follows this header
        public byte nXmlExtPktLen;
    }
}
