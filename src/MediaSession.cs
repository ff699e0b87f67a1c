using System;
using System.Net.Sockets;
using System.Net.Security;
using NetworkLib;
using CommonLib;
using CommonLib.Control;
using CommonLib.Json;
using CommonLib.Network;
using LogLib;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace DllCsServerMan
{
    /// <summary>
    /// Session subclass whose receive path handles session control only and whose send path carries
    /// media; the login frame fixes both the reply format (binary or JSON) and the media header
    /// layout for the rest of the session.
    /// </summary>
    class MediaSession : BaseSession
    {
        // for debug
        public static uint g_dwSkip;
        /// <summary>
        /// Static counters shared by every MediaSession instance, updated without locking: invalid
        /// sessions, video objects sent, non-video objects sent and packets passed to OnSent.
        /// </summary>
        public static uint g_dwInvalidSession;
        public static uint g_dwTotalV;
        public static uint g_dwTotalA;
        public static uint g_dwTotalSent;

        /// <summary>
        /// Per-source send statistics keyed by the media object's Uuid, guarded by locking the
        /// dictionary itself in OnMedia.
        /// </summary>
        public Dictionary<Guid, MonitorLog> m_dicMonitorLog = new Dictionary<Guid, MonitorLog>();
        /// <summary>
        /// Static counter shared across all sessions, like the ones above.
        /// </summary>
        public static uint g_dwCnt;

        /// <summary>
        /// Callback that receives OPEN_SESSION requests and the DISCONNECT_SESSION notice; the open
        /// paths check it for null, but OnDisConnected calls it directly.
        /// </summary>
        private IManager.DeleRequest D_Request;

        /// <summary>
        /// Cached OnMedia delegate, created on first use by GetDeleOnMedia.
        /// </summary>
        private IManager.DeleOnMedia D_OnMedia;

        /// <summary>
        /// Tracks login progress: OnConnected sets CONNECTING, a login sets CONNECTED, a close
        /// request sets INIT, and OnDisConnected sets DISCONNECTED unless the status is STAT_NONE.
        /// </summary>
        private SESSION_STAT m_nSessionStatus;

        /// <summary>
        /// Tick count of the last packet that reached OnSent; OnBlockSendBuffer compares it with
        /// the current tick to detect a send path stalled for over a minute.
        /// </summary>
        private uint m_nLastSentTick;

        private List<uint> m_lstDropMID = new List<uint>();

        // a peer only sends requests (login, close): a larger body closes the session
        private const int MAX_BODY_SIZE = 65536;

        // 2021.10.13 - 미디어 게이트웨이가 PVM으로 보내는 linux 전용 프로토콜
        private CS_PACKET_TYPE m_nCsPacketType = CS_PACKET_TYPE.BODY_TYPE_NONE;
        /// <summary>
        /// Protocol version string taken from a binary login; "1.60.00" selects the extended media
        /// header in OnMedia, "1.40.00" suppresses the legacy branch, and any other value,
        /// including the initial empty string, uses the legacy header.
        /// </summary>
        private string m_strProtocolVersion = string.Empty;

        public MediaSession(IManager.DeleRequest _Request, Socket sock)
            : base(sock)
        {
            // Stores the socket in m_Sock here as well as passing it to the base constructor.
            m_Sock = sock;
            D_Request = _Request;
        }

        /// <summary>
        /// TLS variant: the base records PROTOCOL_TYPE.SSL, which OnMedia checks to choose how
        /// backup messages are sent.
        /// </summary>
        public MediaSession(IManager.DeleRequest _Request, Socket sock, SslStream stream)
            : base(sock, stream, PROTOCOL_TYPE.SSL)
        {
            D_Request = _Request;
        }

        /// <summary>
        /// Framing check: returns true only once the buffer holds a whole header plus body, and
        /// sets PacketLength to that total. Returns false while bytes are still missing, and also
        /// after closing the session on a bad delimiter or out-of-range body size.
        /// </summary>
        protected override bool IsDoneRecvPacket(RecvPacket packet)
        {
            int nHeaderSize = Marshal.SizeOf(typeof(CS_HEADER_PACKET));

            // Fewer bytes than one header cannot be parsed yet, so wait for more.
            if (packet.RecvLength < nHeaderSize)
                return false;

            try
            {
                CS_HEADER_PACKET header = CS_HEADER_PACKET.Read_BytesToHeader(packet.Buffer);

                // Every frame must start with this exact four-byte delimiter; anything else closes
                // the connection, because the stream cannot be resynchronized.
                if (header.delimeter[0] != 0x54 || header.delimeter[1] != 0x53 || header.delimeter[2] != 0x4d || header.delimeter[3] != 0x00)
                {
                    LogManager.OutputDebugString(1, this, String.Format("[LOG] MediaSession::IsDoneRecvPacket() [IP:Port({0}:{1}), MgUID({2})] : Close by Error delimeter", strAddress, nPort, m_Uuid));
                    Close();
                    return false;
                }

                // Bodies are limited to 0..MAX_BODY_SIZE bytes; a negative or oversized length
                // closes the session before any buffer is grown to that size.
                if (header.nBodySize < 0 || header.nBodySize > MAX_BODY_SIZE)
                {
                    LogManager.OutputDebugString(1, this, String.Format("[LOG] MediaSession::IsDoneRecvPacket() [IP:Port({0}:{1}), MgUID({2})] : Close by Error body size({3})", strAddress, nPort, m_Uuid, header.nBodySize));
                    Close();
                    return false;
                }

                // Example: a 100-byte body needs nHeaderSize + 100 bytes in total. With fewer
                // received, the buffer length is raised to that total so the next read can
                // complete the frame.
                if (packet.RecvLength < nHeaderSize + header.nBodySize)
                {
                    if (packet.Length < nHeaderSize + header.nBodySize)
                        packet.Length = nHeaderSize + header.nBodySize;

                    return false;
                }

                // The frame boundary tells the base class where this message ends and any
                // following data begins.
                packet.PacketLength = nHeaderSize + header.nBodySize;

            }
            catch (Exception ex)
            {
                // A parse failure is logged and treated as an incomplete frame, without closing
                // the session.
                LogManager.OutputDebugString("[EXCEPTION] RemoteSession.IsDoneRecvPacket() : " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets 64 KiB socket buffers and marks the session CONNECTING before any login arrives.
        /// </summary>
        public override void OnConnected(int nErrCode, Object state)
        {
            nSendSockBufferSize = 65536;
            nRecvSockBufferSize = 65536;

            m_nSessionStatus = SESSION_STAT.STAT_CONNECTING;
        }

        /// <summary>
        /// Reports the loss of the connection to the owner as DISCONNECT_SESSION, tagged with the
        /// parent session ID rather than this session's ID.
        /// </summary>
        public override void OnDisConnected()
        {

            RequestObj req = new RequestObj(REQ_TYPE.DISCONNECT_SESSION);
            req.m_nSessID = this.nParentSessID;

            // A session still in STAT_NONE returns before D_Request, so no disconnect is reported
            // for it.
            if (m_nSessionStatus == SESSION_STAT.STAT_NONE)
                return;

            m_nSessionStatus = SESSION_STAT.STAT_DISCONNECTED;

            D_Request(ref req);
        }

        /// <summary>
        /// Dispatches a complete frame by body type and command; only OPEN_SESSION and
        /// CLOSE_SESSION are handled, and other commands or body types are ignored. The header is
        /// copied out through unmanaged memory so the marshaled struct layout is used.
        /// </summary>
        public override void OnReceived(RecvPacket packet)
        {
            byte[] recvData = packet.Buffer;

            int nHeaderSize = Marshal.SizeOf(typeof(CS_HEADER_PACKET));
            IntPtr ptr1 = Marshal.AllocHGlobal(nHeaderSize);
            Marshal.Copy(recvData, 0, ptr1, nHeaderSize);
            CS_HEADER_PACKET header = (CS_HEADER_PACKET)Marshal.PtrToStructure(ptr1, typeof(CS_HEADER_PACKET));
            Marshal.FreeHGlobal(ptr1);

            if (header.nBodyType == CS_PACKET_TYPE.BODY_TYPE_BINARY)
            {
                // json 바디를 사용하더라도 binary 혼용하여 사용가능
                if (header.nCommand == (ushort)REQ_TYPE.OPEN_SESSION)
                {
                    // The binary login body must be exactly one CS_LOGIN_PACKET; any other size is
                    // ignored without a reply or status change.
                    int nLoginSize = Marshal.SizeOf(typeof(CS_LOGIN_PACKET));

                    if (nLoginSize != header.nBodySize)
                        return;

                    IntPtr ptr2 = Marshal.AllocHGlobal(nLoginSize);
                    Marshal.Copy(recvData, nHeaderSize, ptr2, nLoginSize);
                    CS_LOGIN_PACKET login = (CS_LOGIN_PACKET)Marshal.PtrToStructure(ptr2, typeof(CS_LOGIN_PACKET));
                    Marshal.FreeHGlobal(ptr2);

                    LogInMedia login_ex = new LogInMedia();
                    // Saving the peer's protocol version here fixes which media header layout
                    // OnMedia writes from now on.
                    m_strProtocolVersion = login.strProtocolVersion;
                    login_ex.m_strID = login.strID;
                    login_ex.m_strPassword = login.strPassword;
                    login_ex.m_nSessType = login.nSessType;
                    login_ex.m_nParentSessID = login.nParentSessID;

                    // The reply will echo the header's sequence ID so the peer can match it to its
                    // request.
                    RequestObj reqObj = new RequestObj(REQ_TYPE.OPEN_SESSION);
                    reqObj.m_nSeqID = header.nSeqID;
                    reqObj.m_nSessID = m_nSessID;

                    reqObj.m_lstData.Add(login_ex);
                    // Status becomes CONNECTED before D_Request runs, so the owner sees a session
                    // that is already logged in.
                    m_nSessionStatus = SESSION_STAT.STAT_CONNECTED;

                    if (D_Request != null)
                        D_Request(ref reqObj);
                }
                else if (header.nCommand == (ushort)REQ_TYPE.CLOSE_SESSION)
                {
                    // A close request is answered here directly through OnResponse, without going
                    // through D_Request.
                    m_nSessionStatus = SESSION_STAT.STAT_INIT;

                    RequestObj reqObj = new RequestObj(REQ_TYPE.CLOSE_SESSION);
                    reqObj.m_nSeqID = header.nSeqID;
                    reqObj.m_nSessID = m_nSessID;
                    this.OnResponse(reqObj);
                }
            }
            else if (header.nBodyType == CS_PACKET_TYPE.BODY_TYPE_JSON)
            {
                if (header.nCommand == (ushort)REQ_TYPE.OPEN_SESSION)
                {
                    // A JSON login switches m_nCsPacketType to JSON, which makes OnResponse send
                    // JSON replies from now on; the body is decoded as UTF-8 using exactly
                    // nBodySize bytes after the header.
                    m_nSessionStatus = SESSION_STAT.STAT_CONNECTED;

                    m_nCsPacketType = CS_PACKET_TYPE.BODY_TYPE_JSON;
                    string strMessage = Encoding.UTF8.GetString(packet.Buffer, nHeaderSize, header.nBodySize);

                    // MakeRequestObject may return null when the JSON is the literal null, and
                    // that value is passed to D_Request as is.
                    RequestObj reqObj = MakeRequestObject(header, strMessage);

                    if (D_Request != null)
                        D_Request(ref reqObj);
                }
                else if (header.nCommand == (ushort)REQ_TYPE.CLOSE_SESSION)
                {
                    m_nSessionStatus = SESSION_STAT.STAT_INIT;

                    RequestObj reqObj = new RequestObj(REQ_TYPE.CLOSE_SESSION);
                    reqObj.m_nSeqID = header.nSeqID;
                    reqObj.m_nSessID = m_nSessID;
                    this.OnResponse(reqObj);
                }
            }
        }

        /// <summary>
        /// Builds a request from the header's command, sub-command and sequence ID and fills its
        /// data list from a JSON array of BaseObj. JsonObjectConverter decides the concrete types.
        /// Returns null when the JSON deserializes to null. When deserialization throws, it logs
        /// the error and returns the request with an empty data list.
        /// </summary>
        RequestObj MakeRequestObject(CS_HEADER_PACKET header, string strJson)
        {
            RequestObj reqObj = new RequestObj((REQ_TYPE)header.nCommand, (SUB_REQ_TYPE)header.nSubCommand);
            reqObj.m_nSessID = m_nSessID;
            reqObj.m_nSeqID = header.nSeqID;
            
            try
            {
                List<BaseObj> lstbody = JsonConvert.DeserializeObject<List<BaseObj>>(strJson, new JsonConverter[] { new JsonObjectConverter() });
                if (lstbody == null)
                    return null;

                reqObj.m_lstData.AddRange(lstbody);
            }
            catch (Exception ex)
            {
                LogManager.OutputDebugString(1, this, String.Format("[EXCEPTION] MediaeSession.MakeRequestObject() [[CMD({0}/{1}), IP:Port({2}:{3}), MgUUID({4})] : Error JsonConvert.DeserializeObject\n{5}", reqObj.m_nCommand, reqObj.m_nSubCommand, strAddress, nPort, m_Uuid, ex.Message));
                return reqObj;
            }

            return reqObj;
        }

        /// <summary>
        /// Synchronous send: calls Send and then OnSent itself, so the packet is counted, disposed
        /// and timestamped at once.
        /// </summary>
        private int SendEx(SendPacket packet)
        {
            int nSentbyte = Send(packet);
            OnSent(packet);
            return nSentbyte;
        }

        /// <summary>
        /// Send-completion hook: packets shorter than one header are not counted or disposed. All
        /// others raise the global sent counter, are disposed, and refresh m_nLastSentTick.
        /// </summary>
        public override void OnSent(SendPacket packet)
        {
            int nHeaderSize = Marshal.SizeOf(typeof(CS_HEADER_PACKET));
            if (packet.Length < nHeaderSize)
                return;

            g_dwTotalSent++;

            packet.Dispose();
            m_nLastSentTick = Win32API.GetTickCount();
        }

        public override void OnBlockSendBuffer()
        {
            int nQueueCount = m_SendQueue.Count;

            if (nQueueCount < 120)
                return;

            // SendBuffer를 소모하지 못하면 전송량 부하로 인해 데드락에 빠질 수 있ㅇ므로
            if (Win32API.GetTickDiff(m_nLastSentTick, Win32API.GetTickCount()) > 60000)
            {
                LogManager.OutputDebugString(1, this, string.Format("MediaSession::OnBlockSendBuffer : SessID{0}, SendQueueCount{1}, throw Exeption", m_nSessID, m_SendQueue.Count), SUB_LOG_TYPE.SESSION_UUID);
                throw new Exception();
            }

            // Both passes drain the queue into an array and re-enqueue the packets they keep, so
            // order is preserved under the lock.
            lock (m_SendQueue)
            {
                int nHeaderSize = Marshal.SizeOf(typeof(CS_HEADER_PACKET));
                int nMediaHeaderSize = Marshal.SizeOf(typeof(CS_MEDIA_HEADER_PACKET));

                int nVCount = 0;

                SendPacket[] tempqueue = m_SendQueue.ToArray();
                m_SendQueue.Clear();

                foreach (var item in tempqueue)
                {
                    // Each queued packet is assumed to carry a CS_MEDIA_HEADER_PACKET right after
                    // the frame header; the media header is read from that offset.
                    IntPtr ptr = Marshal.AllocHGlobal(nMediaHeaderSize);
                    Marshal.Copy(item.Buffer, nHeaderSize, ptr, nMediaHeaderSize);
                    CS_MEDIA_HEADER_PACKET mediaHeader = (CS_MEDIA_HEADER_PACKET)Marshal.PtrToStructure(ptr, typeof(CS_MEDIA_HEADER_PACKET));
                    Marshal.FreeHGlobal(ptr);

                    if (mediaHeader.nMediaType == MEDIA_TYPE.VIDEO && mediaHeader.nStreamType == STREAM_TYPE.VIDEO_TYPE_LOW)
                    {
                        if (mediaHeader.nFrameType == FRAME_TYPE.I)
                        {
                            m_SendQueue.Enqueue(item);
                            nVCount++;
                        }
                        else if (!IsNeedFrameDrop(mediaHeader.nMediaID))
                        {
                            lock (m_lstDropMID)
                            {
                                m_lstDropMID.Add(mediaHeader.nMediaID);
                            }
                        }
                    }
                    else
                    {
                        // Packets other than low-stream video are kept unchanged.
                        m_SendQueue.Enqueue(item);
                    }
                }

                // skip only some I frame
                // reserve time for sending P frame
                if (nVCount > 24)
                {
                    nVCount -= 24;

                    tempqueue = m_SendQueue.ToArray();
                    m_SendQueue.Clear();
                    foreach (var item in tempqueue)
                    {
                        IntPtr ptr = Marshal.AllocHGlobal(nMediaHeaderSize);
                        Marshal.Copy(item.Buffer, nHeaderSize, ptr, nMediaHeaderSize);
                        CS_MEDIA_HEADER_PACKET mediaHeader = (CS_MEDIA_HEADER_PACKET)Marshal.PtrToStructure(ptr, typeof(CS_MEDIA_HEADER_PACKET));
                        Marshal.FreeHGlobal(ptr);

                        if (mediaHeader.nStreamType == STREAM_TYPE.VIDEO_TYPE_LOW)
                        {
                            // While surplus remains, every low-stream packet is dropped, but only
                            // video packets reduce the count.
                            if (nVCount > 0)
                            {
                                if (mediaHeader.nMediaType == MEDIA_TYPE.VIDEO)
                                    nVCount--;
                            }
                            else
                            {
                                m_SendQueue.Enqueue(item);
                            }
                        }
                        else
                        {
                            m_SendQueue.Enqueue(item);
                        }

                    }
                }
            }

            // The number of packets removed is added to the global skip counter and logged as old
            // and new queue length.
            g_dwSkip += (uint)(nQueueCount - m_SendQueue.Count);
            LogManager.OutputDebugString(string.Format("[LOG] MediaSession.OnBlockSendBuffer() : IP({0}), SessID({1}), Queue({2}->{3})", m_strAddress, m_nParentSessID, nQueueCount, m_SendQueue.Count));
        }

        /// <summary>
        /// Appends one line to Log.txt in the directory read from
        /// CommUtil.GetRegValue("MediaGateway\\Path"); the file is opened and closed on each call.
        /// Any failure is only traced.
        /// </summary>
        public void WriteLog(string msg)
        {
            try
            {
                string strPath = "";
                CommUtil.GetRegValue("MediaGateway\\Path", ref strPath);
                strPath += @"\Log.txt";
                StreamWriter w = new StreamWriter(strPath, true);
                w.WriteLine(msg);
                w.Flush();
                w.Close();
            }
            catch (Exception ex) // already used
            {
                Trace.WriteLine("[EXCEPTION] Log file is already used by another process. :\n" + ex.Message);
            }
        }

        /// <summary>
        /// Sends the reply for a request that was handled. In JSON mode it sends a JSON body for
        /// OPEN_SESSION or CLOSE_SESSION and closes the session after a BUSY result. In binary mode
        /// it sends a login struct for OPEN_SESSION or a header-only frame for CLOSE_SESSION. Other
        /// commands send nothing, and the method returns 0 in every case.
        /// </summary>
        public int OnResponse(RequestObj ResObj)
        {
            try
            {
                CS_HEADER_PACKET header = new CS_HEADER_PACKET();
                int nHeaderSize = Marshal.SizeOf(typeof(CS_HEADER_PACKET));
               
                byte[] sendbuf = null;

                // CS_HEADER_PACKET
                header.delimeter = new byte[4];
                // Same four-byte frame delimiter that IsDoneRecvPacket requires on input.
                header.delimeter[0] = 0x54;
                header.delimeter[1] = 0x53;
                header.delimeter[2] = 0x4d;
                header.delimeter[3] = 0x00;

                header.nBodyType = CS_PACKET_TYPE.BODY_TYPE_BINARY;
                header.nSessID = m_nSessID;
                header.nSeqID = ResObj.m_nSeqID;
                header.nCommand = (ushort)ResObj.m_nCommand;
                header.nSubCommand = (ushort)ResObj.m_nSubCommand;
                header.nResCode = (ushort)ResObj.m_nResCode;

                if (m_nCsPacketType == CS_PACKET_TYPE.BODY_TYPE_JSON)
                {
                    if (ResObj.m_nCommand == REQ_TYPE.OPEN_SESSION || ResObj.m_nCommand == REQ_TYPE.CLOSE_SESSION)
                    {
                        // In JSON mode the frame is built by MakeResponsePacket with its own
                        // header; the GwToMan message type selects the contract resolver used for
                        // serialization.
                        sendbuf = MakeResponsePacket(ResObj, MessageType.GwToMan);
                    }

                    if (sendbuf != null)
                    {
                        SendPacket sendpkt = new SendPacket(Client, sendbuf);
                        BeginSend(sendpkt, true);
                        // The BUSY reply is queued before Close, so the refusal is sent before the
                        // connection ends.
                        if (ResObj.m_nResCode == RES_TYPE.BUSY)
                        {
                            Close();
                        }
                    }
                }
                else
                {
                    if (ResObj.m_nCommand == REQ_TYPE.OPEN_SESSION)
                    {
                        // CS_LOGIN_RESPONSE_PACKET
                        header.nBodySize = Marshal.SizeOf(typeof(CS_LOGIN_PACKET));

                        // The binary login reply requires the first data item to be a LogInMedia;
                        // another type throws, and the catch below logs it without replying.
                        LogInMedia login_ex = (LogInMedia)ResObj.m_lstData[0];

                        CS_LOGIN_PACKET login = new CS_LOGIN_PACKET();
                        login.strID = login_ex.m_strID;
                        login.strPassword = login_ex.m_strPassword;
                        login.nSessType = login_ex.m_nSessType;
                        login.nParentSessID = login_ex.m_nParentSessID;

                        // Header and login struct are marshaled into one buffer, the struct
                        // starting at offset nHeaderSize.
                        sendbuf = new byte[nHeaderSize + header.nBodySize];

                        IntPtr ptr1 = Marshal.AllocHGlobal(nHeaderSize);
                        Marshal.StructureToPtr(header, ptr1, false);
                        Marshal.Copy(ptr1, sendbuf, 0, nHeaderSize);
                        Marshal.FreeHGlobal(ptr1);

                        IntPtr ptr2 = Marshal.AllocHGlobal(header.nBodySize);
                        Marshal.StructureToPtr(login, ptr2, false);
                        Marshal.Copy(ptr2, sendbuf, nHeaderSize, header.nBodySize);
                        Marshal.FreeHGlobal(ptr2);
                    }
                    else if (ResObj.m_nCommand == REQ_TYPE.CLOSE_SESSION)
                    {
                        // A close reply has no body, so the frame is just the header.
                        header.nBodySize = 0;
                        sendbuf = new byte[nHeaderSize];
                        IntPtr ptr3 = Marshal.AllocHGlobal(nHeaderSize);
                        Marshal.StructureToPtr(header, ptr3, false);
                        Marshal.Copy(ptr3, sendbuf, 0, nHeaderSize);
                        Marshal.FreeHGlobal(ptr3);
                    }

                    if (sendbuf != null)
                    {
                        SendPacket sendpkt = new SendPacket(Client, sendbuf);
                        BeginSend(sendpkt, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in building or sending are logged; the caller still receives 0.
                LogManager.OutputDebugString("[EXCEPTION] RemoteSession.OnResponse : " + ex.Message + ex.StackTrace);
            }

            return 0;
        }

        /// <summary>
        /// Serializes the request's data list to JSON: compact with default settings for
        /// MsgTypeNone, indented through a JsonContractResolver for any other message type. The
        /// UTF-8 bytes are then prefixed with a header whose body size is their length.
        /// </summary>
        byte[] MakeResponsePacket(RequestObj ResObj, MessageType msgtype)
        {

            CS_HEADER_PACKET header = new CS_HEADER_PACKET();
            int nHeaderSize = Marshal.SizeOf(typeof(CS_HEADER_PACKET));

            string strMessage = (msgtype == MessageType.MsgTypeNone) ? JsonConvert.SerializeObject(ResObj.m_lstData) : JsonConvert.SerializeObject(ResObj.m_lstData, Formatting.Indented, new JsonSerializerSettings { ContractResolver = new JsonContractResolver(msgtype) });

            byte[] bfrBody = Encoding.UTF8.GetBytes(strMessage);
            header.SetHeader(ResObj.m_nSessID, CS_PACKET_TYPE.BODY_TYPE_JSON, ResObj, bfrBody.Length);
            return CS_HEADER_PACKET.Binary_StructuresToBytes(header, bfrBody);
        }

        /// <summary>
        /// Serializes one media object into a frame and sends it. Only the first frame of the
        /// object is used. Video P frames for IDs in m_lstDropMID are dropped. Backup stream
        /// messages take a separate send path. Afterwards the per-Uuid monitor counts are updated.
        /// Always returns 0 and logs any exception.
        /// </summary>
        public int OnMedia(MediaObj MedObj)
        {
            try
            {
                BaseFrame FrmObj = MedObj.m_lstFrame.Count > 0 ? MedObj.m_lstFrame[0] : null;

                if (IsNeedFrameDrop(MedObj.m_nMediaID) && FrmObj != null)
                {
                    if (FrmObj.nMediaType == MEDIA_TYPE.VIDEO)
                    {
                        if (((VideoFrame)FrmObj).m_nFrameType != FRAME_TYPE.I)
                        {
                            g_dwSkip++;
                            return 0;
                        }
                        else
                        {
                            lock (m_lstDropMID)
                            {
                                m_lstDropMID.Remove(MedObj.m_nMediaID);
                            }
                        }
                    }
                }

                if (MedObj.m_nStreamType == STREAM_TYPE.VIDEO_TYPE_SMART_BACKUP_END && MedObj.m_lstFrame.Count > 0 && MedObj.m_lstFrame[0].nMediaType == MEDIA_TYPE.DATA)
                {
                    WriteLog(string.Format("Send Backup_End Message: {0}", MedObj.m_Uuid.ToString()));
                }

                CS_HEADER_PACKET header = new CS_HEADER_PACKET();
                int nHeaderSize = Marshal.SizeOf(typeof(CS_HEADER_PACKET));

                header.delimeter = new byte[4];
                header.delimeter[0] = 0x54;
                header.delimeter[1] = 0x53;
                header.delimeter[2] = 0x4d;
                header.delimeter[3] = 0x00;

                header.nBodyType = CS_PACKET_TYPE.BODY_TYPE_ADU;
                // Media frames carry the parent session ID, not this session's own ID.
                header.nSessID = m_nParentSessID;

                byte[] sendbuf = null;

                // Extended layout for peers that logged in with version "1.60.00"; it adds Uuid,
                // view mode, control sequence, error code and optional metadata to the legacy
                // fields.
                if (m_strProtocolVersion == "1.60.00")
                {
                    CS_MEDIA_HEADER_PACKET_EX mediaHeader = new CS_MEDIA_HEADER_PACKET_EX();
                    int nMediaHeaderSize = Marshal.SizeOf(typeof(CS_MEDIA_HEADER_PACKET_EX));
                    int nMediaSize = 0;  

                    mediaHeader.nMediaID = MedObj.m_nMediaID;
                    mediaHeader.uuid = MedObj.m_Uuid;
                    mediaHeader.nStreamType = MedObj.m_nStreamType;
                    // Only the low byte of the control ID fits the header field; the I/P group
                    // counts below are truncated to a byte the same way.
                    mediaHeader.nMediaCtrlSeqID = (byte)MedObj.m_nMediaControlID;
                    mediaHeader.nViewMode = MedObj.m_nViewMode;

                    if (FrmObj != null)
                    {
                        nMediaSize = FrmObj.m_btFrame != null ? FrmObj.m_btFrame.Length : 0;

                        mediaHeader.nMediaType = FrmObj.nMediaType;
                        mediaHeader.nSequence = FrmObj.m_nSequence;
                        mediaHeader.tRecTime = FrmObj.m_tRecTime;
                        mediaHeader.nTimeStamp = FrmObj.m_nTimeStamp;
                        mediaHeader.nCodecType = FrmObj.m_nCodecType;

                        if (FrmObj.nMediaType == MEDIA_TYPE.VIDEO)
                        {
                            mediaHeader.nFrameType = ((VideoFrame)FrmObj).m_nFrameType;
                            mediaHeader.nIGroupCount = (byte)((VideoFrame)FrmObj).m_nIGroupCount;
                            mediaHeader.nPGroupCount = (byte)((VideoFrame)FrmObj).m_nPGroupCount;
                            mediaHeader.nATCEnable = ((VideoFrame)FrmObj).m_bATCEnable ? (ushort)1 : (ushort)0;
                            mediaHeader.nFrameRate = ((VideoFrame)FrmObj).m_nFrameRate;
                            mediaHeader.nWidth = ((VideoFrame)FrmObj).m_nWidth;
                            mediaHeader.nHeight = ((VideoFrame)FrmObj).m_nHeight;
                            mediaHeader.nErrorCode = ((VideoFrame)FrmObj).m_MediaError;
                        }

                        if (FrmObj.nMediaType == MEDIA_TYPE.AUDIO)
                        {
                            mediaHeader.nChannel = ((AudioFrame)FrmObj).m_nChannel;
                            mediaHeader.nSampling = ((AudioFrame)FrmObj).m_nSampling;
                            mediaHeader.nBits = ((AudioFrame)FrmObj).m_nBits;
                        }
                    }

                    mediaHeader.nXmlExtPktLen = 0;
                    if (MedObj.m_MetaInfo != null)
                    {
                        // nXmlExtPktLen is used as a flag here (0 or 1). The metadata is written
                        // as a 4-byte little-endian length followed by its bytes, ahead of the
                        // frame data.
                        mediaHeader.nXmlExtPktLen = 1;
                        byte[] XMLbyte = MedObj.m_MetaInfo.m_btMetaData;
                        byte[] btXMLByteLength = GetPacketLength(XMLbyte.Length);

                        // A metadata-only object with no frame takes the metadata's timestamp and
                        // is typed META.
                        if (FrmObj == null && mediaHeader.nTimeStamp == 0)
                        {
                            mediaHeader.nTimeStamp = MedObj.m_MetaInfo.m_nTimeStamp;
                            mediaHeader.nMediaType = MEDIA_TYPE.META;
                        }

                        // Example: a 1000-byte frame with 200 bytes of metadata gives a body of
                        // nMediaHeaderSize + 1000 + 4 + 200.
                        header.nBodySize = nMediaHeaderSize + nMediaSize + btXMLByteLength.Length + XMLbyte.Length;

                        sendbuf = new byte[nHeaderSize + nMediaHeaderSize + nMediaSize + btXMLByteLength.Length + XMLbyte.Length];

                        IntPtr ptr1 = Marshal.AllocHGlobal(nHeaderSize);
                        Marshal.StructureToPtr(header, ptr1, false);
                        Marshal.Copy(ptr1, sendbuf, 0, nHeaderSize);
                        Marshal.FreeHGlobal(ptr1);

                        IntPtr ptr2 = Marshal.AllocHGlobal(nMediaHeaderSize);
                        Marshal.StructureToPtr(mediaHeader, ptr2, false);
                        Marshal.Copy(ptr2, sendbuf, nHeaderSize, nMediaHeaderSize);
                        Marshal.FreeHGlobal(ptr2);

                        Buffer.BlockCopy(btXMLByteLength, 0, sendbuf, nHeaderSize + nMediaHeaderSize, btXMLByteLength.Length);
                        Buffer.BlockCopy(XMLbyte, 0, sendbuf, nHeaderSize + nMediaHeaderSize + btXMLByteLength.Length, XMLbyte.Length);

                        if (nMediaSize > 0)
                        {
                            // The frame data comes last, after the length prefix and metadata.
                            Buffer.BlockCopy(FrmObj.m_btFrame, 0, sendbuf, nHeaderSize + nMediaHeaderSize + btXMLByteLength.Length + XMLbyte.Length, nMediaSize);
                        }
                    }
                    else
                    {
                        // Without metadata the body is just the media header plus the frame bytes.
                        header.nBodySize = nMediaHeaderSize + nMediaSize;
                        sendbuf = new byte[nHeaderSize + nMediaHeaderSize + nMediaSize];

                        IntPtr ptr1 = Marshal.AllocHGlobal(nHeaderSize);
                        Marshal.StructureToPtr(header, ptr1, false);
                        Marshal.Copy(ptr1, sendbuf, 0, nHeaderSize);
                        Marshal.FreeHGlobal(ptr1);

                        IntPtr ptr2 = Marshal.AllocHGlobal(nMediaHeaderSize);
                        Marshal.StructureToPtr(mediaHeader, ptr2, false);
                        Marshal.Copy(ptr2, sendbuf, nHeaderSize, nMediaHeaderSize);
                        Marshal.FreeHGlobal(ptr2);

                        if (nMediaSize > 0)
                        {
                            Buffer.BlockCopy(FrmObj.m_btFrame, 0, sendbuf, nHeaderSize + nMediaHeaderSize, nMediaSize);
                        }
                    }
                }
                else if (m_strProtocolVersion != "1.40.00" && FrmObj != null)
                {
                    // legay 버전과의 호환성을 위해 유지 
                    CS_MEDIA_HEADER_PACKET mediaHeader = new CS_MEDIA_HEADER_PACKET();
                    int nMediaHeaderSize = Marshal.SizeOf(typeof(CS_MEDIA_HEADER_PACKET));
                    int nMediaSize = FrmObj.m_btFrame != null ? FrmObj.m_btFrame.Length : 0;

                    mediaHeader.nMediaID = MedObj.m_nMediaID;
                    mediaHeader.nStreamType = MedObj.m_nStreamType;
                    mediaHeader.nMediaType = FrmObj.nMediaType;
                    mediaHeader.nSequence = FrmObj.m_nSequence;
                    mediaHeader.tRecTime = FrmObj.m_tRecTime;
                    mediaHeader.nTimeStamp = FrmObj.m_nTimeStamp;
                    mediaHeader.nCodecType = FrmObj.m_nCodecType;

                    if (FrmObj.nMediaType == MEDIA_TYPE.VIDEO)
                    {
                        mediaHeader.nFrameType = ((VideoFrame)FrmObj).m_nFrameType;
                        mediaHeader.nIGroupCount = (byte)((VideoFrame)FrmObj).m_nIGroupCount;
                        mediaHeader.nPGroupCount = (byte)((VideoFrame)FrmObj).m_nPGroupCount;
                        mediaHeader.nATCEnable = ((VideoFrame)FrmObj).m_bATCEnable ? (ushort)1 : (ushort)0;
                        mediaHeader.nFrameRate = ((VideoFrame)FrmObj).m_nFrameRate;
                        mediaHeader.nWidth = ((VideoFrame)FrmObj).m_nWidth;
                        mediaHeader.nHeight = ((VideoFrame)FrmObj).m_nHeight;
                    }

                    if (FrmObj.nMediaType == MEDIA_TYPE.AUDIO)
                    {
                        mediaHeader.nChannel = ((AudioFrame)FrmObj).m_nChannel;
                        mediaHeader.nSampling = ((AudioFrame)FrmObj).m_nSampling;
                        mediaHeader.nBits = ((AudioFrame)FrmObj).m_nBits;
                    }

                    header.nBodySize = nMediaHeaderSize + nMediaSize;
                    sendbuf = new byte[nHeaderSize + nMediaHeaderSize + nMediaSize];

                    IntPtr ptr1 = Marshal.AllocHGlobal(nHeaderSize);
                    Marshal.StructureToPtr(header, ptr1, false);
                    Marshal.Copy(ptr1, sendbuf, 0, nHeaderSize);
                    Marshal.FreeHGlobal(ptr1);

                    IntPtr ptr2 = Marshal.AllocHGlobal(nMediaHeaderSize);
                    Marshal.StructureToPtr(mediaHeader, ptr2, false);
                    Marshal.Copy(ptr2, sendbuf, nHeaderSize, nMediaHeaderSize);
                    Marshal.FreeHGlobal(ptr2);

                    if (nMediaSize > 0)
                    {
                        Buffer.BlockCopy(FrmObj.m_btFrame, 0, sendbuf, nHeaderSize + nMediaHeaderSize, nMediaSize);
                    }
                }

                // sendbuf reaches this line from whichever branch ran, or as null when neither
                // did.
                SendPacket sendpkt = new SendPacket(Client, sendbuf);

                // Smart-backup messages use a different send path from ordinary media.
                if (MedObj.m_nStreamType == STREAM_TYPE.VIDEO_TYPE_SMART_BACKUP_END || MedObj.m_nStreamType == STREAM_TYPE.AUDIO_TYPE_SMART_BACKUP)
                {// 백업 메시지
                    if (m_nPtclType == PROTOCOL_TYPE.SSL)
                    {
                        // Over TLS it waits in 1-second slices on m_SendEvent while connected,
                        // sets the event again after a successful wait, and then queues the send.
                        while (IsConnected)
                        {
                            if (m_SendEvent.WaitOne(1000))
                            {
                                m_SendEvent.Set();
                                BeginSend(sendpkt, false);
                                break;
                            }

                            System.Threading.Thread.Sleep(1);
                        }
                    }
                    else
                    {
                        // Over plain TCP the backup message is sent synchronously through SendEx.
                        SendEx(sendpkt);
                    }
                }
                else
                {
                    BeginSend(sendpkt, false);
                }

                lock (m_dicMonitorLog)
                {
                    // The first video frame for a Uuid creates its MonitorLog and records the
                    // media ID without raising the video count; later frames increment it.
                    if (FrmObj != null && FrmObj.nMediaType == MEDIA_TYPE.VIDEO)
                    {
                        g_dwTotalV++;
                        if (!m_dicMonitorLog.ContainsKey(MedObj.m_Uuid))
                        {
                            m_dicMonitorLog[MedObj.m_Uuid] = new MonitorLog(MedObj.m_strName);
                            m_dicMonitorLog[MedObj.m_Uuid].m_nMID = MedObj.m_nMediaID;
                        }
                        else
                        {
                            m_dicMonitorLog[MedObj.m_Uuid].m_nVideoCnt++;
                        }
                    }
                    else
                    {
                        // Everything that is not a video frame, including objects without a frame,
                        // is counted as audio, but only for a Uuid that already has an entry.
                        g_dwTotalA++;
                        if (m_dicMonitorLog.ContainsKey(MedObj.m_Uuid))
                        {
                            m_dicMonitorLog[MedObj.m_Uuid].m_nAudioCnt++;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogManager.OutputDebugString("[EXCEPTION] MediaSession.OnMedia : " + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Linear search of the drop list under its lock; true when the media ID is currently
        /// marked for P-frame dropping.
        /// </summary>
        bool IsNeedFrameDrop(uint nMediaID)
        {
            lock (m_lstDropMID)
            {
                foreach (var item in m_lstDropMID)
                {
                    if (nMediaID == item)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Encodes a length as 4 bytes in little-endian order whatever the host byte order, for the
        /// metadata length prefix.
        /// </summary>
        private static byte[] GetPacketLength(int nXMLByteLength)
        {
            byte[] bXmlLength = BitConverter.GetBytes(nXMLByteLength);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bXmlLength);
            return bXmlLength;
        }

        /// <summary>
        /// Reverse of the encoder: reads a 4-byte little-endian length, reversing the caller's
        /// array in place on big-endian hosts.
        /// </summary>
        private static int GetPacketLength(byte[] bXmlLength)
        {
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bXmlLength);

            return BitConverter.ToInt32(bXmlLength, 0);
        }

        /// <summary>
        /// Exposes the base class's stored uint session type as a STREAM_TYPE by casting in both
        /// directions.
        /// </summary>
        public STREAM_TYPE nSessType
        {
            get { return (STREAM_TYPE)m_nSessType; }
            set { m_nSessType = (uint)value; }
        }

        /// <summary>
        /// Creates the OnMedia delegate on the first call and caches it, so every later call
        /// returns the same delegate instance.
        /// </summary>
        public IManager.DeleOnMedia GetDeleOnMedia()
        {
            if (D_OnMedia == null)
                D_OnMedia = new IManager.DeleOnMedia(OnMedia);

            return D_OnMedia;
        }
    }
}
