// Replacement for the maker's CommonLib, which is not available here: only what this module uses, written from its callers.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace CommonLib
{
    /// <summary>
    /// SetHeader casts these to ushort into the header's command field, so the numeric values are
    /// what travel in a packet.
    /// </summary>
    public enum REQ_TYPE : ushort
    {
        OPEN_SESSION = 1,
        CLOSE_SESSION = 2,
        DISCONNECT_SESSION = 3
    }

    /// <summary>
    /// With no named members, a RequestObj built by the one-argument constructor leaves its
    /// sub-command at 0.
    /// </summary>
    public enum SUB_REQ_TYPE : ushort
    {
    }

    public enum RES_TYPE : ushort
    {
        SUCCESS = 0,
        BUSY = 1
    }

    /// <summary>
    /// CsServerMan casts a login's m_nSessType to this type, so session types and stream types
    /// share these numbers.
    /// </summary>
    public enum STREAM_TYPE : ushort
    {
        VIDEO_TYPE_LOW = 0,
        VIDEO_TYPE_SMART_BACKUP_END = 1,
        AUDIO_TYPE_SMART_BACKUP = 2
    }

    public enum MEDIA_TYPE : byte
    {
        VIDEO = 0,
        AUDIO = 1,
        DATA = 2,
        META = 3
    }

    public enum FRAME_TYPE : byte
    {
        I = 0,
        P = 1
    }

    public class BaseObj
    {
    }

    /// <summary>
    /// JsonObjectConverter builds this class when "ObjType" names it, and CsServerMan reads
    /// m_nParentSessID and m_nSessType from the first data item of a successful OPEN_SESSION reply.
    /// </summary>
    public class LogInMedia : BaseObj
    {
        public string m_strID;
        public string m_strPassword;
        public ushort m_nSessType;
        public uint m_nParentSessID;
    }

    /// <summary>
    /// A request between modules; the reply is the same object with m_nResCode set.
    /// </summary>
    public class RequestObj
    {
        public REQ_TYPE m_nCommand;
        public SUB_REQ_TYPE m_nSubCommand;
        public uint m_nSessID;
        public uint m_nSeqID;
        public RES_TYPE m_nResCode;
        /// <summary>
        /// Created with the object, so callers test Count without a null check; the readers shown
        /// look only at index 0.
        /// </summary>
        public List<BaseObj> m_lstData = new List<BaseObj>();

        public RequestObj(REQ_TYPE nCommand)
        {
            m_nCommand = nCommand;
        }

        public RequestObj(REQ_TYPE nCommand, SUB_REQ_TYPE nSubCommand)
        {
            m_nCommand = nCommand;
            m_nSubCommand = nSubCommand;
        }
    }

    public class EventObj
    {
    }

    public class BaseFrame
    {
        /// <summary>
        /// The subclass constructors set this; a plain BaseFrame stays at VIDEO (0) unless it is
        /// set, as it is for the DATA end marker.
        /// </summary>
        public MEDIA_TYPE nMediaType { get; set; }
        public byte[] m_btFrame;
        public uint m_nSequence;
        public long m_tRecTime;
        public uint m_nTimeStamp;
        public ushort m_nCodecType;
    }

    public class VideoFrame : BaseFrame
    {
        public FRAME_TYPE m_nFrameType;
        public int m_nIGroupCount;
        public int m_nPGroupCount;
        public bool m_bATCEnable;
        public ushort m_nFrameRate;
        public ushort m_nWidth;
        public ushort m_nHeight;
        public uint m_MediaError;

        public VideoFrame()
        {
            nMediaType = MEDIA_TYPE.VIDEO;
        }
    }

    public class AudioFrame : BaseFrame
    {
        public ushort m_nChannel;
        public uint m_nSampling;
        public ushort m_nBits;

        public AudioFrame()
        {
            nMediaType = MEDIA_TYPE.AUDIO;
        }
    }

    public class MetaInfo
    {
        public byte[] m_btMetaData;
        public uint m_nTimeStamp;
    }

    /// <summary>
    /// Media for one session (m_nSessID) of the system module.
    /// </summary>
    public class MediaObj
    {
        public uint m_nSessID;
        public uint m_nMediaID;
        public Guid m_Uuid;
        public string m_strName;
        public STREAM_TYPE m_nStreamType;
        public int m_nMediaControlID;
        public byte m_nViewMode;
        public MetaInfo m_MetaInfo;
        /// <summary>
        /// Created empty with the object; a producer adds the frames.
        /// </summary>
        public List<BaseFrame> m_lstFrame = new List<BaseFrame>();
    }

    public class MonitorLog
    {
        public string m_strName;
        public uint m_nMID;
        public uint m_nVideoCnt;
        public uint m_nAudioCnt;

        public MonitorLog(string strName)
        {
            m_strName = strName;
        }
    }

    public static class CommUtil
    {
        // every module's settings are under this key of HKEY_LOCAL_MACHINE
        private const string REG_ROOT = @"SOFTWARE\MediaServer\";

        #region public methods
        /// <summary>
        /// Reads "Key\\Value" under REG_ROOT; false when it is not set.
        /// </summary>
        public static bool GetRegValue(string strKeyValue, ref string strValue)
        {
            // The part before the last backslash is the subkey under REG_ROOT and the part after
            // it is the value name, so "Net\\Port" opens REG_ROOT + "Net" and reads "Port".
            int nSplit = strKeyValue.LastIndexOf('\\');
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_ROOT + strKeyValue.Substring(0, nSplit)))
            {
                // A missing key and a missing value both give null, so both return false and leave
                // strValue unchanged.
                object value = key == null ? null : key.GetValue(strKeyValue.Substring(nSplit + 1));
                if (value == null)
                    return false;

                // Non-string values such as DWORDs are turned into text with ToString.
                strValue = value.ToString();
                return true;
            }
        }
        #endregion
    }

    public static class Win32API
    {
        #region public methods
        public static uint GetTickCount()
        {
            // The cast keeps the bits of the signed millisecond count, so once TickCount turns
            // negative the uint keeps rising, wrapping to 0 after 2^32 milliseconds.
            return (uint)Environment.TickCount;
        }

        public static uint GetTickDiff(uint nFrom, uint nTo)
        {
            // Unchecked subtraction gives the elapsed ticks even across a wrap: from 4294967290 to
            // 5 gives 11.
            return unchecked(nTo - nFrom);
        }
        #endregion
    }
}
