/*
 * Drives the media server module end to end over loopback TCP. Each test starts a server with
 * Peer.StartServer and connects one or more Peer clients. The device side is played either by
 * TestDevice, which holds each request until the test answers it, or by a plain DeviceMan that
 * answers and feeds media by itself. The tests check packet framing and rejection, binary and JSON
 * logins, header-only close replies, the extended or legacy media header picked by the login's
 * protocol version, queue trimming for a slow reader, TLS, the disconnect notice and the
 * backup-end log line. Login is the shared first step: after it, media sent for the returned
 * session reaches the peer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CommonLib;
using CommonLib.Json;
using CommonLib.Network;
using Microsoft.Win32;
using Newtonsoft.Json;
using Stubs;
using Xunit;

namespace Tests
{
    public class MediaSessionTests
    {
        /// <summary>
        /// Marshalled size of the extended media header. In extended media bodies the meta block or
        /// frame bytes start at this offset.
        /// </summary>
        static readonly int EX_SIZE = Marshal.SizeOf(typeof(CS_MEDIA_HEADER_PACKET_EX));

        // logs in (binary) through the test device, reads the reply; the session id
        static uint Login(Peer peer, TestDevice device, string strVersion, uint nParentSessID)
        {
            byte[] btBody;
            peer.Send(Peer.Login(strVersion, STREAM_TYPE.VIDEO_TYPE_LOW, nParentSessID, 1));
            // The device must answer before ReadPacket, because the test expects the server's
            // reply only after OnResponse. The returned id is the device-side session id taken
            // from the request, not the parent id the peer later sees in media headers.
            uint nSessID = device.Reply(REQ_TYPE.OPEN_SESSION).m_nSessID;
            Assert.Equal((ushort)REQ_TYPE.OPEN_SESSION, peer.ReadPacket(out btBody).nCommand);
            return nSessID;
        }

        /// <summary>
        /// Builds a zero-filled frame of nSize bytes with only the type and sequence set. The
        /// slow-peer test tells frames apart by sequence alone.
        /// </summary>
        static VideoFrame Video(FRAME_TYPE nFrameType, uint nSequence, int nSize = 100)
        {
            return new VideoFrame { m_nFrameType = nFrameType, m_nSequence = nSequence, m_btFrame = new byte[nSize] };
        }

        /// <summary>
        /// Builds a JSON array holding one LogInMedia object, with password "pw" and parent session
        /// 7 that the JSON test reads back. strID is pasted in without escaping, so it must contain
        /// no quote or backslash.
        /// </summary>
        static byte[] JsonLogin(string strID)
        {
            return Encoding.UTF8.GetBytes("[{\"ObjType\":\"LogInMedia\",\"m_strID\":\"" + strID + "\",\"m_strPassword\":\"pw\",\"m_nSessType\":0,\"m_nParentSessID\":7}]");
        }

        [Fact]
        public void Framing_TwoPacketsInOneWriteAndOneInPieces()
        {
            TestDevice device = new TestDevice();
            using (Peer peer = new Peer(Peer.StartServer(device)))
            {
                // Both logins go out in one write, so the server must split one receive into two
                // packets by body size. The device then sees seq ids 1 and 2 in order.
                peer.Send(Peer.Login("1.60.00", STREAM_TYPE.VIDEO_TYPE_LOW, 1, 1).Concat(Peer.Login("1.60.00", STREAM_TYPE.VIDEO_TYPE_LOW, 1, 2)).ToArray());
                Assert.Equal(1u, device.Next(REQ_TYPE.OPEN_SESSION).m_nSeqID);
                Assert.Equal(2u, device.Next(REQ_TYPE.OPEN_SESSION).m_nSeqID);

                // larger than the first receive buffer, so it is read in pieces
                string strID = new string('x', 20000);
                peer.Send(Peer.Packet(CS_PACKET_TYPE.BODY_TYPE_JSON, REQ_TYPE.OPEN_SESSION, 3, JsonLogin(strID)));
                RequestObj reqObj = device.Next(REQ_TYPE.OPEN_SESSION);
                Assert.Equal(3u, reqObj.m_nSeqID);
                // The whole 20000-character ID arrives, which shows the pieces were joined before
                // the JSON was parsed.
                Assert.Equal(strID, ((LogInMedia)reqObj.m_lstData.Single()).m_strID);
            }
        }

        [Fact]
        public void Framing_WrongDelimiterOrBodySizeCloses()
        {
            // One server serves every case. Each bad packet gets its own connection because that
            // connection is expected to close.
            int nPort = Peer.StartServer(new TestDevice());
            byte[] btWrongDelimiter = Peer.Login("1.60.00", STREAM_TYPE.VIDEO_TYPE_LOW, 1, 1);
            // Byte 2 is the 'M' of the "TSM\0" delimiter that Peer.ReadPacket checks.
            btWrongDelimiter[2] = (byte)'X';
            byte[] btWrongSize = Peer.Packet(CS_PACKET_TYPE.BODY_TYPE_BINARY, REQ_TYPE.CLOSE_SESSION, 1, new byte[0]);
            // Offset 4 holds the body size field, as this test writes it; -1 is a negative size.
            BitConverter.GetBytes(-1).CopyTo(btWrongSize, 4);
            // a body larger than any request is not waited for
            byte[] btTooLarge = Peer.Packet(CS_PACKET_TYPE.BODY_TYPE_BINARY, REQ_TYPE.OPEN_SESSION, 1, new byte[0]);
            // Only the header is sent. If the server waited for the 65537-byte body, IsClosed
            // would time out and return false.
            BitConverter.GetBytes(65537).CopyTo(btTooLarge, 4);

            foreach (byte[] btPacket in new[] { btWrongDelimiter, btWrongSize, btTooLarge })
            {
                using (Peer peer = new Peer(nPort))
                {
                    peer.Send(btPacket);
                    // IsClosed is true only on end of stream or reset; a 10 s timeout makes the
                    // assertion fail.
                    Assert.True(peer.IsClosed());
                }
            }
        }

        [Fact]
        public void BinaryLogin_ReachesDeviceAndReplyCarriesLoginAndResult()
        {
            TestDevice device = new TestDevice();
            byte[] btBody;
            using (Peer peer = new Peer(Peer.StartServer(device)))
            {
                // a login of the wrong size is ignored
                peer.Send(Peer.Packet(CS_PACKET_TYPE.BODY_TYPE_BINARY, REQ_TYPE.OPEN_SESSION, 9, new byte[85]));
                peer.Send(Peer.Login("1.60.00", STREAM_TYPE.VIDEO_TYPE_LOW, 11, 1));
                // The device's first request has seq 1, so the 85-byte login with seq 9 never
                // reached it.
                Assert.Equal(1u, device.Reply(REQ_TYPE.OPEN_SESSION, RES_TYPE.BUSY).m_nSeqID);
                CS_HEADER_PACKET header = peer.ReadPacket(out btBody);
                // A BUSY reply to a binary login keeps the connection open, as the next login on
                // the same peer shows.
                Assert.Equal((ushort)RES_TYPE.BUSY, header.nResCode);
                Assert.Equal(CS_PACKET_TYPE.BODY_TYPE_BINARY, header.nBodyType);

                peer.Send(Peer.Login("1.60.00", STREAM_TYPE.VIDEO_TYPE_LOW, 22, 2));
                RequestObj reqObj = device.Reply(REQ_TYPE.OPEN_SESSION);
                LogInMedia login = (LogInMedia)reqObj.m_lstData.Single();
                // "viewer" and "secret" are the fixed credentials written by Peer.Login; 22 is
                // this login's parent session.
                Assert.Equal(Tuple.Create("viewer", "secret", 22u), Tuple.Create(login.m_strID, login.m_strPassword, login.m_nParentSessID));

                header = peer.ReadPacket(out btBody);
                // The binary success reply echoes the login structure as its body.
                CS_LOGIN_PACKET reply = Peer.Struct<CS_LOGIN_PACKET>(btBody, 0);
                Assert.Equal(Tuple.Create((ushort)REQ_TYPE.OPEN_SESSION, (ushort)RES_TYPE.SUCCESS, 2u), Tuple.Create(header.nCommand, header.nResCode, header.nSeqID));
                Assert.Equal(Tuple.Create("viewer", "secret", 22u), Tuple.Create(reply.strID, reply.strPassword, reply.nParentSessID));

                // from now on the session carries the parent session id of the login
                device.Send(reqObj.m_nSessID, STREAM_TYPE.VIDEO_TYPE_LOW, Video(FRAME_TYPE.I, 0));
                Assert.Equal(22u, peer.ReadPacket(out btBody).nSessID);
            }
        }

        [Fact]
        public void JsonLogin_ObjectsReachDeviceAndReplyReadsBack()
        {
            TestDevice device = new TestDevice();
            int nPort = Peer.StartServer(device);
            byte[] btBody;
            using (Peer peer = new Peer(nPort))
            {
                // The JSON login uses seq 4, which the reply header must echo.
                peer.Send(Peer.Packet(CS_PACKET_TYPE.BODY_TYPE_JSON, REQ_TYPE.OPEN_SESSION, 4, JsonLogin("gw")));
                LogInMedia login = (LogInMedia)device.Reply(REQ_TYPE.OPEN_SESSION).m_lstData.Single();
                Assert.Equal(Tuple.Create("gw", "pw", 7u), Tuple.Create(login.m_strID, login.m_strPassword, login.m_nParentSessID));

                CS_HEADER_PACKET header = peer.ReadPacket(out btBody);
                Assert.Equal(Tuple.Create(CS_PACKET_TYPE.BODY_TYPE_JSON, 4u), Tuple.Create(header.nBodyType, header.nSeqID));
                // JsonObjectConverter rebuilds the concrete LogInMedia from the list of BaseObj.
                List<BaseObj> lstReply = JsonConvert.DeserializeObject<List<BaseObj>>(Encoding.UTF8.GetString(btBody), new JsonObjectConverter());
                LogInMedia reply = (LogInMedia)lstReply.Single();
                Assert.Equal(Tuple.Create("gw", "pw", 7u), Tuple.Create(reply.m_strID, reply.m_strPassword, reply.m_nParentSessID));
            }
            // BUSY is replied, then the connection is closed
            using (Peer peer = new Peer(nPort))
            {
                // This is a second connection to the same device. Reply goes through Next, which
                // passes over the first peer's DISCONNECT_SESSION.
                peer.Send(Peer.Packet(CS_PACKET_TYPE.BODY_TYPE_JSON, REQ_TYPE.OPEN_SESSION, 4, JsonLogin("gw")));
                device.Reply(REQ_TYPE.OPEN_SESSION, RES_TYPE.BUSY);
                Assert.Equal((ushort)RES_TYPE.BUSY, peer.ReadPacket(out btBody).nResCode);
                Assert.True(peer.IsClosed());
            }
        }

        [Fact]
        public void Close_BinaryGetsHeaderOnlyReply()
        {
            byte[] btBody;
            using (Peer peer = new Peer(Peer.StartServer(new TestDevice())))
            {
                peer.Send(Peer.Packet(CS_PACKET_TYPE.BODY_TYPE_BINARY, REQ_TYPE.CLOSE_SESSION, 5, new byte[0]));
                CS_HEADER_PACKET header = peer.ReadPacket(out btBody);
                // The reply arrives without any device Reply call and has body size 0.
                Assert.Equal(Tuple.Create((ushort)REQ_TYPE.CLOSE_SESSION, 5u, 0), Tuple.Create(header.nCommand, header.nSeqID, header.nBodySize));
            }
        }

        [Fact]
        public void Media_ExtendedHeaderCarriesParentSessionAndFrame()
        {
            TestDevice device = new TestDevice();
            byte[] btBody;
            using (Peer peer = new Peer(Peer.StartServer(device)))
            {
                // Protocol version "1.60.00" yields the extended header; the legacy case below
                // uses "1.50.00".
                uint nSessID = Login(peer, device, "1.60.00", 5);
                VideoFrame frame = new VideoFrame { m_nFrameType = FRAME_TYPE.P, m_nPGroupCount = 14, m_bATCEnable = true, m_nFrameRate = 15, m_nWidth = 1280, m_nHeight = 720, m_MediaError = 3, m_nSequence = 42, m_btFrame = new byte[] { 1, 2, 3 } };
                // Media id 8 is passed explicitly so it can be told apart from the default 1.
                device.Send(nSessID, STREAM_TYPE.VIDEO_TYPE_LOW, frame, 8);

                CS_HEADER_PACKET header = peer.ReadPacket(out btBody);
                CS_MEDIA_HEADER_PACKET_EX media = Peer.Struct<CS_MEDIA_HEADER_PACKET_EX>(btBody, 0);
                // The body size is the extended header plus the 3 frame bytes. The header carries
                // parent session 5, not the device-side nSessID.
                Assert.Equal(Tuple.Create(CS_PACKET_TYPE.BODY_TYPE_ADU, 5u, EX_SIZE + 3), Tuple.Create(header.nBodyType, header.nSessID, header.nBodySize));
                // The bool m_bATCEnable = true arrives as nATCEnable 1.
                Assert.Equal(Tuple.Create(8u, MEDIA_TYPE.VIDEO, FRAME_TYPE.P, 42u, (byte)14, (ushort)1), Tuple.Create(media.nMediaID, media.nMediaType, media.nFrameType, media.nSequence, media.nPGroupCount, media.nATCEnable));
                // With no MetaInfo set, nXmlExtPktLen is 0 and the frame follows the header
                // directly.
                Assert.Equal(Tuple.Create((ushort)15, (ushort)1280, (ushort)720, 3u, (byte)0), Tuple.Create(media.nFrameRate, media.nWidth, media.nHeight, media.nErrorCode, media.nXmlExtPktLen));
                Assert.Equal(new byte[] { 1, 2, 3 }, btBody.Skip(EX_SIZE));
            }
        }

        [Fact]
        public void Media_MetaBlockAndLegacyHeader()
        {
            TestDevice device = new TestDevice();
            int nPort = Peer.StartServer(device);
            byte[] btBody;
            using (Peer peer = new Peer(nPort))
            {
                uint nSessID = Login(peer, device, "1.60.00", 5);
                MediaObj medObj = new MediaObj { m_nSessID = nSessID, m_MetaInfo = new MetaInfo { m_btMetaData = Encoding.UTF8.GetBytes("<meta/>") } };
                medObj.m_lstFrame.Add(Video(FRAME_TYPE.I, 0, 1));
                // OnMedia is called directly because TestDevice.Send sets no MetaInfo.
                device.m_SystemInput.OnMedia(medObj);

                peer.ReadPacket(out btBody);
                // Body layout traced: header with nXmlExtPktLen 1, a 4-byte length 7, the 7 bytes
                // of "<meta/>", then the 1-byte frame, so EX_SIZE + 12 bytes in all.
                Assert.Equal(1, Peer.Struct<CS_MEDIA_HEADER_PACKET_EX>(btBody, 0).nXmlExtPktLen);
                Assert.Equal(7, BitConverter.ToInt32(btBody, EX_SIZE));
                Assert.Equal("<meta/>", Encoding.UTF8.GetString(btBody, EX_SIZE + 4, 7));
                Assert.Equal(EX_SIZE + 4 + 7 + 1, btBody.Length);
            }
            using (Peer peer = new Peer(nPort))
            {
                // The second login on the same device selects the legacy header through version
                // "1.50.00". Parent session 6 identifies this peer's media.
                uint nSessID = Login(peer, device, "1.50.00", 6);
                // The stream type is VIDEO_TYPE_LOW, yet the header must report MEDIA_TYPE.AUDIO,
                // so the media type comes from the frame.
                device.Send(nSessID, STREAM_TYPE.VIDEO_TYPE_LOW, new AudioFrame { m_nChannel = 2, m_nSampling = 16000, m_nBits = 16, m_btFrame = new byte[] { 7 } });

                CS_HEADER_PACKET header = peer.ReadPacket(out btBody);
                CS_MEDIA_HEADER_PACKET media = Peer.Struct<CS_MEDIA_HEADER_PACKET>(btBody, 0);
                Assert.Equal(Tuple.Create(6u, Marshal.SizeOf(typeof(CS_MEDIA_HEADER_PACKET)) + 1), Tuple.Create(header.nSessID, header.nBodySize));
                Assert.Equal(Tuple.Create(MEDIA_TYPE.AUDIO, (ushort)2, 16000u, (ushort)16), Tuple.Create(media.nMediaType, media.nChannel, media.nSampling, media.nBits));
            }
        }

        [Fact]
        public void SlowPeer_DropsLowPFramesAndKeepsLast24IFramesAndOtherStreams()
        {
            TestDevice device = new TestDevice();
            // Stream 9 is a second stream whose P frames the test expects to survive trimming.
            STREAM_TYPE nOtherStream = (STREAM_TYPE)9;
            byte[] btBody;
            // The 4096-byte receive buffer lets the 4 MiB frame fill the socket buffers quickly,
            // so the server's writer stays blocked while frames queue.
            using (Peer peer = new Peer(Peer.StartServer(device), false, 4096))
            {
                uint nSessID = Login(peer, device, "1.60.00", 1);
                uint nSeq = 0;
                // the peer takes nothing yet: this frame blocks the writer, so what follows waits in the queue
                device.Send(nSessID, nOtherStream, Video(FRAME_TYPE.P, nSeq++, 4 << 20), 3);
                for (int i = 0; i < 30; i++)
                    device.Send(nSessID, STREAM_TYPE.VIDEO_TYPE_LOW, Video(FRAME_TYPE.I, nSeq++), 2);
                // This P frame on stream 9 has sequence 31.
                device.Send(nSessID, nOtherStream, Video(FRAME_TYPE.P, nSeq++), 3);
                // the queue reaches 120: P frames are dropped and media id 1 marked until its next I frame
                for (int i = 0; i < 100; i++)
                    device.Send(nSessID, STREAM_TYPE.VIDEO_TYPE_LOW, Video(FRAME_TYPE.P, nSeq++), 1);
                device.Send(nSessID, STREAM_TYPE.VIDEO_TYPE_LOW, Video(FRAME_TYPE.I, nSeq++), 1);
                device.Send(nSessID, STREAM_TYPE.VIDEO_TYPE_LOW, Video(FRAME_TYPE.P, nSeq++), 1);

                List<uint> lstSeq = new List<uint>();
                // nSeq ends at 134, so reading stops at sequence 133. On the empty list
                // LastOrDefault gives 0, so the loop starts.
                while (lstSeq.LastOrDefault() != nSeq - 1)
                {
                    peer.ReadPacket(out btBody);
                    lstSeq.Add(Peer.Struct<CS_MEDIA_HEADER_PACKET_EX>(btBody, 0).nSequence);
                }
                List<uint> lstExpected = new List<uint> { 0 };
                lstExpected.AddRange(Enumerable.Range(7, 24).Select(n => (uint)n));
                lstExpected.AddRange(new uint[] { 31, 132, 133 });
                Assert.Equal(lstExpected, lstSeq);
            }
        }

        [Fact]
        public void Tls_LoginAndMediaOverSslStream()
        {
            // The certificate file is read from the test binaries' directory.
            X509Certificate2 cert = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.p12"), "");
            byte[] btBody;
            // A plain DeviceMan answers the login and sends media by itself; the test never
            // replies.
            using (Peer peer = new Peer(Peer.StartServer(new DeviceMan(), cert), true))
            {
                peer.Send(Peer.Login("1.60.00", STREAM_TYPE.VIDEO_TYPE_LOW, 44, 1));
                Assert.Equal((ushort)REQ_TYPE.OPEN_SESSION, peer.ReadPacket(out btBody).nCommand);
                Assert.Equal(44u, Peer.Struct<CS_LOGIN_PACKET>(btBody, 0).nParentSessID);

                CS_HEADER_PACKET header = peer.ReadPacket(out btBody);
                Assert.Equal(Tuple.Create(CS_PACKET_TYPE.BODY_TYPE_ADU, 44u), Tuple.Create(header.nBodyType, header.nSessID));
                Assert.Equal(FRAME_TYPE.I, Peer.Struct<CS_MEDIA_HEADER_PACKET_EX>(btBody, 0).nFrameType);
            }
        }

        [Fact]
        public void Disconnect_ReachesDeviceWithParentSessionID()
        {
            TestDevice device = new TestDevice();
            using (Peer peer = new Peer(Peer.StartServer(device)))
            {
                // Disposing the peer at the end of this block closes its connection.
                Login(peer, device, "1.60.00", 33);
            }
            // The disconnect request carries parent session 33 rather than the device-side id;
            // Next waits up to 10 s for it.
            Assert.Equal(33u, device.Next(REQ_TYPE.DISCONNECT_SESSION).m_nSessID);
        }

        [Fact]
        public void BackupEnd_IsSentAndLoggedUnderRegistryPath()
        {
            // The test expects the server to write Log.txt under the directory stored in this
            // registry value. Writing under HKEY_LOCAL_MACHINE needs administrator rights.
            const string KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\MediaServer\MediaGateway";
            string strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(strDir);
            object oldPath = Registry.GetValue(KEY, "Path", null);
            Registry.SetValue(KEY, "Path", strDir);
            byte[] btBody;
            try
            {
                using (Peer peer = new Peer(Peer.StartServer(new DeviceMan())))
                {
                    peer.Send(Peer.Login("1.60.00", STREAM_TYPE.VIDEO_TYPE_SMART_BACKUP_END, 1, 1));
                    // Skips the login reply.
                    peer.ReadPacket(out btBody);
                    CS_MEDIA_HEADER_PACKET_EX media;
                    // Skips media packets until one of MEDIA_TYPE.DATA arrives.
                    do
                    {
                        peer.ReadPacket(out btBody);
                        media = Peer.Struct<CS_MEDIA_HEADER_PACKET_EX>(btBody, 0);
                    }
                    while (media.nMediaType != MEDIA_TYPE.DATA);

                    Assert.Equal(STREAM_TYPE.VIDEO_TYPE_SMART_BACKUP_END, media.nStreamType);
                    // The log line must name the uuid carried in that DATA packet's header.
                    Assert.Contains("Send Backup_End Message: " + media.uuid, File.ReadAllLines(Path.Combine(strDir, "Log.txt")));
                }
            }
            finally
            {
                // Puts back the earlier value, or an empty one if there was none.
                Registry.SetValue(KEY, "Path", oldPath ?? "");
            }
        }

        [Fact]
        public void ModuleJoins_DeviceStandInAnswersAndFeedsTheSession()
        {
            byte[] btBody;
            using (Peer peer = new Peer(Peer.StartServer(new DeviceMan())))
            {
                // Version "1.50.00" makes the plain DeviceMan's media arrive with the legacy
                // header.
                peer.Send(Peer.Login("1.50.00", STREAM_TYPE.VIDEO_TYPE_LOW, 55, 1));
                CS_HEADER_PACKET header = peer.ReadPacket(out btBody);
                Assert.Equal(Tuple.Create((ushort)REQ_TYPE.OPEN_SESSION, (ushort)RES_TYPE.SUCCESS, 55u), Tuple.Create(header.nCommand, header.nResCode, Peer.Struct<CS_LOGIN_PACKET>(btBody, 0).nParentSessID));

                header = peer.ReadPacket(out btBody);
                Assert.Equal(Tuple.Create(CS_PACKET_TYPE.BODY_TYPE_ADU, 55u), Tuple.Create(header.nBodyType, header.nSessID));
                Assert.Equal(STREAM_TYPE.VIDEO_TYPE_LOW, Peer.Struct<CS_MEDIA_HEADER_PACKET>(btBody, 0).nStreamType);
            }
        }
    }
}
