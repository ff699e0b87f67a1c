/*
 * Holds the test-side helpers. Peer is a blocking loopback client, optionally over TLS, that
 * builds CS request packets and reads each reply as a header followed by exactly nBodySize body
 * bytes. TestDevice stands in for the device module: it queues every request and sends answers and
 * media back through the m_SystemInput handle that StartServer sets. Bytes and Struct convert
 * marshalled structures to raw bytes and back. A test creates the device, passes it to
 * StartServer, then connects Peer to the returned port.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using CommonLib;
using CommonLib.Network;
using DllCsServerMan;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A viewer or gateway on loopback that speaks the CS packets; every read waits at most 10 s.
    /// </summary>
    class Peer : IDisposable
    {
        private TcpClient m_Client = new TcpClient();
        private Stream m_Stream;

        public Peer(int nPort, bool bTls = false, int nRecvBufferSize = 0)
        {
            // The receive buffer is set before Connect so the smaller size applies from the start.
            if (nRecvBufferSize > 0)
                m_Client.ReceiveBufferSize = nRecvBufferSize;
            m_Client.Connect(IPAddress.Loopback, nPort);
            // NoDelay stops the socket from holding back small writes.
            m_Client.NoDelay = true;
            m_Stream = m_Client.GetStream();
            // The timeout is set on the NetworkStream before any TLS wrapping. SslStream reads go
            // through it, so TLS reads time out too.
            m_Stream.ReadTimeout = 10000;
            if (bTls)
            {
                SslStream ssl = new SslStream(m_Stream, false, (sender, cert, chain, errors) => true);
                ssl.AuthenticateAsClient("localhost");
                m_Stream = ssl;
            }
        }

        public void Send(byte[] btData)
        {
            m_Stream.Write(btData, 0, btData.Length);
        }

        public byte[] Read(int nLength)
        {
            byte[] btData = new byte[nLength];
            // Stream.Read may return fewer bytes than asked, so this loops. A read of 0 means the
            // server closed, and throws EndOfStreamException instead of returning a short array.
            for (int nRead = 0; nRead < nLength; )
            {
                int n = m_Stream.Read(btData, nRead, nLength - nRead);
                if (n <= 0)
                    throw new EndOfStreamException();
                nRead += n;
            }
            return btData;
        }

        public CS_HEADER_PACKET ReadPacket(out byte[] btBody)
        {
            // The header is read by its marshalled size, then exactly nBodySize bytes follow. A
            // size of 0 yields an empty body.
            CS_HEADER_PACKET header = CS_HEADER_PACKET.Read_BytesToHeader(Read(Marshal.SizeOf(typeof(CS_HEADER_PACKET))));
            Assert.Equal("TSM\0", System.Text.Encoding.ASCII.GetString(header.delimeter));
            btBody = Read(header.nBodySize);
            return header;
        }

        // the server closed the connection (end of stream or reset), not a timeout
        public bool IsClosed()
        {
            try
            {
                // A read of 0 means a graceful close. An arriving byte returns false and consumes
                // that byte.
                return m_Stream.Read(new byte[1], 0, 1) == 0;
            }
            catch (IOException ex)
            {
                // A timeout also surfaces as IOException but with another error code, so it
                // returns false.
                return ((SocketException)ex.InnerException).SocketErrorCode == SocketError.ConnectionReset;
            }
        }

        public void Dispose()
        {
            m_Client.Close();
        }

        public static byte[] Packet(CS_PACKET_TYPE nBodyType, REQ_TYPE nCommand, uint nSeqID, byte[] btBody)
        {
            CS_HEADER_PACKET header = new CS_HEADER_PACKET();
            // The header is filled from a RequestObj with the command and seq id, and the body
            // size is btBody.Length.
            header.SetHeader(0, nBodyType, new RequestObj(nCommand) { m_nSeqID = nSeqID }, btBody.Length);
            return CS_HEADER_PACKET.Binary_StructuresToBytes(header, btBody);
        }

        public static byte[] Login(string strVersion, STREAM_TYPE nSessType, uint nParentSessID, uint nSeqID)
        {
            // "viewer" and "secret" are fixed here, and the tests assert them in the device's
            // request and the reply.
            CS_LOGIN_PACKET login = new CS_LOGIN_PACKET { strProtocolVersion = strVersion, strID = "viewer", strPassword = "secret", nSessType = (ushort)nSessType, nParentSessID = nParentSessID };
            return Packet(CS_PACKET_TYPE.BODY_TYPE_BINARY, REQ_TYPE.OPEN_SESSION, nSeqID, Bytes(login));
        }

        public static byte[] Bytes<T>(T obj)
        {
            // The structure is marshalled into unmanaged memory, copied out into the array, then
            // freed.
            byte[] btData = new byte[Marshal.SizeOf(typeof(T))];
            IntPtr ptr = Marshal.AllocHGlobal(btData.Length);
            Marshal.StructureToPtr(obj, ptr, false);
            Marshal.Copy(ptr, btData, 0, btData.Length);
            Marshal.FreeHGlobal(ptr);
            return btData;
        }

        public static T Struct<T>(byte[] btData, int nOffset)
        {
            // The array is pinned so the GC cannot move it while the structure is read. nOffset
            // must leave room for T.
            GCHandle handle = GCHandle.Alloc(btData, GCHandleType.Pinned);
            T obj = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject() + nOffset, typeof(T));
            handle.Free();
            return obj;
        }

        /// <summary>
        /// The system module listening on a free loopback port, joined to deviceMan as the host joins them.
        /// </summary>
        public static int StartServer(DeviceMan deviceMan, X509Certificate2 cert = null)
        {
            CsServerMan sysMan = new CsServerMan();
            // SetDeviceMan runs before Start, so m_SystemInput is set before any connection can
            // deliver a request.
            deviceMan.m_SystemInput = sysMan.SetDeviceMan(deviceMan);
            // The returned port is what tests connect to. Tests that pass no certificate connect
            // without TLS.
            return sysMan.Start(0, cert);
        }
    }

    /// <summary>
    /// The test as the device module: it keeps each request and answers through m_SystemInput.
    /// </summary>
    class TestDevice : DeviceMan
    {
        /// <summary>
        /// Server threads add requests while the test thread waits on them.
        /// </summary>
        private BlockingCollection<RequestObj> m_Requests = new BlockingCollection<RequestObj>();

        public override int Request(ref RequestObj ReqObj)
        {
            // The request is not answered here. It stays pending until the test calls Reply with
            // it.
            m_Requests.Add(ReqObj);
            return 0;
        }

        // the next request of nCommand; the others (a former peer's DISCONNECT_SESSION) are passed over
        public RequestObj Next(REQ_TYPE nCommand)
        {
            RequestObj reqObj;
            do
            {
                // After 10 s the assertion fails instead of the test hanging.
                Assert.True(m_Requests.TryTake(out reqObj, 10000));
            }
            while (reqObj.m_nCommand != nCommand);
            return reqObj;
        }

        public RequestObj Reply(REQ_TYPE nCommand, RES_TYPE nResCode = RES_TYPE.SUCCESS)
        {
            RequestObj reqObj = Next(nCommand);
            // The result code is set on the same request object, which is then handed back.
            // OnResponse is expected to return 0.
            reqObj.m_nResCode = nResCode;
            Assert.Equal(0, m_SystemInput.OnResponse(reqObj));
            return reqObj;
        }

        public void Send(uint nSessID, STREAM_TYPE nStreamType, BaseFrame frame, uint nMediaID = 1)
        {
            // Each frame gets a new Uuid, and the media id defaults to 1.
            MediaObj medObj = new MediaObj { m_nSessID = nSessID, m_nMediaID = nMediaID, m_Uuid = Guid.NewGuid(), m_nStreamType = nStreamType };
            medObj.m_lstFrame.Add(frame);
            Assert.Equal(0, m_SystemInput.OnMedia(medObj));
        }
    }
}
