// Replacement for the maker's NetworkLib, which is not available here: only what this module uses, written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

namespace NetworkLib
{
    public enum PROTOCOL_TYPE
    {
        TCP,
        SSL
    }

    public enum SESSION_STAT
    {
        STAT_NONE,
        STAT_INIT,
        STAT_CONNECTING,
        STAT_CONNECTED,
        STAT_DISCONNECTED
    }

    /// <summary>
    /// Bytes received so far, from index 0; Length is the room in Buffer.
    /// </summary>
    public class RecvPacket
    {
        /// <summary>
        /// The buffer starts at 8192 bytes; the Length setter resizes it and keeps the received
        /// bytes, so a subclass can grow it for a larger packet.
        /// </summary>
        public byte[] Buffer = new byte[8192];
        public int RecvLength;
        /// <summary>
        /// Set by IsDoneRecvPacket to the size of the whole packet at the front of Buffer.
        /// </summary>
        public int PacketLength;

        public int Length
        {
            get { return Buffer.Length; }
            set { Array.Resize(ref Buffer, value); }
        }
    }

    public class SendPacket : IDisposable
    {
        public byte[] Buffer;

        public SendPacket(Socket sock, byte[] btData)
        {
            Buffer = btData;
        }

        public int Length
        {
            get { return Buffer == null ? 0 : Buffer.Length; }
        }

        public void Dispose()
        {
            // After this Length is 0, and both Send and BeginSend skip the packet.
            Buffer = null;
        }
    }

    /// <summary>
    /// One connection, plain or over an authenticated SslStream. Run() reads and hands each whole
    /// packet to OnReceived; BeginSend writes a reply at once or queues media for one writer.
    /// </summary>
    public abstract class BaseSession
    {
        public uint m_nSessID;
        protected uint m_nParentSessID;
        protected uint m_nSessType;
        protected PROTOCOL_TYPE m_nPtclType;
        protected Guid m_Uuid = Guid.NewGuid();
        protected string m_strAddress;
        protected Socket m_Sock;
        protected Queue<SendPacket> m_SendQueue = new Queue<SendPacket>();
        // set while no queued packet is being written
        protected ManualResetEvent m_SendEvent = new ManualResetEvent(true);

        /// <summary>
        /// Either a NetworkStream or an authenticated SslStream; every read and write goes through
        /// it.
        /// </summary>
        private Stream m_Stream;
        /// <summary>
        /// Serialises immediate and queued writes so that two packets never interleave their bytes
        /// on the stream.
        /// </summary>
        private object m_WriteLock = new object();
        /// <summary>
        /// True while a SendQueue worker owns the queue; it is read and written only under the
        /// m_SendQueue lock.
        /// </summary>
        private bool m_bSending;
        /// <summary>
        /// 0 while open, 1 once closed; only Close changes it, through Interlocked.
        /// </summary>
        private int m_nClosed;

        public BaseSession(Socket sock)
            : this(sock, new NetworkStream(sock), PROTOCOL_TYPE.TCP)
        {
        }

        public BaseSession(Socket sock, SslStream stream, PROTOCOL_TYPE nPtclType)
            : this(sock, (Stream)stream, nPtclType)
        {
        }

        private BaseSession(Socket sock, Stream stream, PROTOCOL_TYPE nPtclType)
        {
            m_Sock = sock;
            m_Stream = stream;
            m_nPtclType = nPtclType;
            // The address is captured once, while nPort reads the socket each time.
            m_strAddress = ((IPEndPoint)sock.RemoteEndPoint).Address.ToString();
        }

        public Socket Client
        {
            get { return m_Sock; }
        }

        public bool IsConnected
        {
            get { return m_nClosed == 0; }
        }

        public string strAddress
        {
            get { return m_strAddress; }
        }

        public int nPort
        {
            get { return ((IPEndPoint)m_Sock.RemoteEndPoint).Port; }
        }

        public uint nParentSessID
        {
            get { return m_nParentSessID; }
            set { m_nParentSessID = value; }
        }

        public int nSendSockBufferSize
        {
            get { return m_Sock.SendBufferSize; }
            set { m_Sock.SendBufferSize = value; }
        }

        public int nRecvSockBufferSize
        {
            get { return m_Sock.ReceiveBufferSize; }
            set { m_Sock.ReceiveBufferSize = value; }
        }

        #region public methods
        /// <summary>
        /// Reads until the connection ends, on the caller's thread.
        /// </summary>
        public void Run()
        {
            OnConnected(0, null);
            RecvPacket packet = new RecvPacket();
            try
            {
                while (IsConnected)
                {
                    int nRead = m_Stream.Read(packet.Buffer, packet.RecvLength, packet.Length - packet.RecvLength);
                    // A result of 0 means the peer closed the connection.
                    if (nRead <= 0)
                        break;

                    packet.RecvLength += nRead;
                    // One read can complete several packets, so they are handled in turn until
                    // only a partial packet is left.
                    while (IsConnected && IsDoneRecvPacket(packet))
                    {
                        OnReceived(packet);
                        packet.RecvLength -= packet.PacketLength;
                        // Moves the leftover bytes to the front: with RecvLength 150 and
                        // PacketLength 100, the 50 bytes at offset 100 move to 0.
                        System.Buffer.BlockCopy(packet.Buffer, packet.PacketLength, packet.Buffer, 0, packet.RecvLength);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached on end of stream and on any read or handler exception alike.
            Close();
        }

        /// <summary>
        /// Writes the whole packet at once; the bytes written.
        /// </summary>
        public int Send(SendPacket packet)
        {
            if (packet.Length == 0)
                return 0;

            lock (m_WriteLock)
            {
                // A write exception leaves the lock and reaches the caller; SendAndNotify turns it
                // into Close.
                m_Stream.Write(packet.Buffer, 0, packet.Length);
            }
            return packet.Length;
        }

        /// <summary>
        /// bImmediately: written now, past the queue. Otherwise queued and written in order by one writer.
        /// </summary>
        public void BeginSend(SendPacket packet, bool bImmediately)
        {
            // Empty or disposed packets, and any packet after Close, are dropped silently.
            if (packet.Length == 0 || !IsConnected)
                return;

            if (bImmediately)
            {
                // Runs on the caller's thread and may overtake packets still waiting in the queue.
                SendAndNotify(packet);
                return;
            }

            bool bBlocked;
            lock (m_SendQueue)
            {
                m_SendQueue.Enqueue(packet);
                // Only the caller that finds no writer running starts one; the event is reset
                // under the same lock, so waiters block until the queue drains.
                bBlocked = m_bSending;
                m_bSending = true;
                m_SendEvent.Reset();
            }

            if (!bBlocked)
            {
                ThreadPool.QueueUserWorkItem(SendQueue);
                return;
            }

            try
            {
                // Reached when a packet lands behind a writer that is still busy; if the handler
                // throws, the session is closed.
                OnBlockSendBuffer();
            }
            catch (Exception)
            {
                Close();
            }
        }

        public void Close()
        {
            // Only the first call gets past this, so OnDisConnected runs once.
            if (Interlocked.Exchange(ref m_nClosed, 1) != 0)
                return;

            try
            {
                // Shutdown can throw on a socket that is already broken; the error is ignored so
                // the stream and socket still get closed.
                m_Sock.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            m_Stream.Close();
            m_Sock.Close();
            OnDisConnected();
        }

        public virtual void OnConnected(int nErrCode, object state)
        {
        }

        public virtual void OnDisConnected()
        {
        }

        public virtual void OnReceived(RecvPacket packet)
        {
        }

        public virtual void OnSent(SendPacket packet)
        {
        }

        public virtual void OnBlockSendBuffer()
        {
        }
        #endregion

        protected virtual bool IsDoneRecvPacket(RecvPacket packet)
        {
            // The default treats everything received as one packet; a subclass overrides it to
            // find packet boundaries and return false until a packet is whole.
            packet.PacketLength = packet.RecvLength;
            return packet.RecvLength > 0;
        }

        private void SendQueue(object state)
        {
            while (true)
            {
                SendPacket packet;
                lock (m_SendQueue)
                {
                    // This check runs under the same lock as the enqueue, so a packet added just
                    // after it finds m_bSending false and starts a new writer. After Close, queued
                    // packets are never written.
                    if (m_SendQueue.Count == 0 || !IsConnected)
                    {
                        m_bSending = false;
                        // Signals anyone waiting on m_SendEvent that the queue is idle.
                        m_SendEvent.Set();
                        return;
                    }
                    packet = m_SendQueue.Dequeue();
                }
                SendAndNotify(packet);
            }
        }

        // writes the packet, then OnSent; a failed write closes the session
        private void SendAndNotify(SendPacket packet)
        {
            try
            {
                Send(packet);
                // OnSent runs only after the whole packet has been written.
                OnSent(packet);
            }
            catch (Exception)
            {
                // After a failed queued write, the writer's next pass sees the session closed and
                // stops.
                Close();
            }
        }
    }
}
