// Stand-in for the server's device module, which is not part of this code: it answers every
// OPEN_SESSION with success and feeds the session synthetic frames until the session is gone.
using System;
using System.Threading;
using CommonLib;
using CommonLib.IManager;
using LogLib;

namespace Stubs
{
    public class DeviceMan : BaseMan
    {
        // the system module's input, handed over when the two are joined
        public IManInput m_SystemInput;

        #region public methods
        public override int Request(ref RequestObj ReqObj)
        {
            LogManager.OutputDebugString(string.Format("[LOG] DeviceMan.Request() : {0}, SessID({1})", ReqObj.m_nCommand, ReqObj.m_nSessID));
            if (ReqObj.m_nCommand != REQ_TYPE.OPEN_SESSION)
                return 0;

            ReqObj.m_nResCode = RES_TYPE.SUCCESS;
            m_SystemInput.OnResponse(ReqObj);

            LogInMedia login = ReqObj.m_lstData.Count > 0 ? ReqObj.m_lstData[0] as LogInMedia : null;
            uint nSessID = ReqObj.m_nSessID;
            STREAM_TYPE nStreamType = login == null ? STREAM_TYPE.VIDEO_TYPE_LOW : (STREAM_TYPE)login.m_nSessType;
            new Thread(() => Feed(nSessID, nStreamType)) { IsBackground = true }.Start();
            return 0;
        }
        #endregion

        // 30 frames a second: an I frame each second, an audio frame every 5th; a backup
        // (VIDEO_TYPE_SMART_BACKUP_END) is a 2 second clip, then its end.
        private void Feed(uint nSessID, STREAM_TYPE nStreamType)
        {
            bool bBackup = nStreamType == STREAM_TYPE.VIDEO_TYPE_SMART_BACKUP_END;
            Guid uuid = Guid.NewGuid();
            for (uint nSeq = 0; ; nSeq++)
            {
                MediaObj medObj = new MediaObj();
                medObj.m_nSessID = nSessID;
                medObj.m_nMediaID = nSessID;
                medObj.m_Uuid = uuid;
                medObj.m_strName = "stub";
                medObj.m_nStreamType = nStreamType;

                BaseFrame frame;
                if (bBackup && nSeq == 60)
                {
                    frame = new BaseFrame { nMediaType = MEDIA_TYPE.DATA };
                }
                else if (nSeq % 5 == 4)
                {
                    frame = new AudioFrame { m_nChannel = 1, m_nSampling = 8000, m_nBits = 16, m_btFrame = new byte[320] };
                    if (bBackup)
                        medObj.m_nStreamType = STREAM_TYPE.AUDIO_TYPE_SMART_BACKUP;
                }
                else
                {
                    bool bIFrame = nSeq % 30 == 0;
                    frame = new VideoFrame { m_nFrameType = bIFrame ? FRAME_TYPE.I : FRAME_TYPE.P, m_nIGroupCount = 1, m_nPGroupCount = 29, m_nFrameRate = 30, m_nWidth = 640, m_nHeight = 360, m_btFrame = new byte[bIFrame ? 8000 : 1000] };
                }
                frame.m_nSequence = nSeq;
                frame.m_tRecTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                frame.m_nTimeStamp = nSeq * 3000;
                medObj.m_lstFrame.Add(frame);

                if (m_SystemInput.OnMedia(medObj) != 0 || frame.nMediaType == MEDIA_TYPE.DATA)
                    return;

                Thread.Sleep(33);
            }
        }
    }
}
