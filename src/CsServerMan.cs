/*
 * Runs the system module's listener: an accept thread takes each TCP connection, and RunSession
 * wraps it, over TLS 1.2 when a certificate was given, as a MediaSession that reads on its own
 * thread until the connection ends. Each session is registered under a new id in a dictionary
 * shared by those threads and the device module's callers, so every access takes its lock.
 * Requests from sessions go through Request to the sink stored by SetDeviceMan, so SetDeviceMan
 * has to run before Start. Replies and media carry m_nSessID and are routed back to the matching
 * session; an id that is no longer registered gives -1.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CommonLib;
using CommonLib.IManager;
using LogLib;

namespace DllCsServerMan
{
    /// <summary>
    /// The system module: each peer (viewer or gateway) that connects is a MediaSession; its requests
    /// go to the device module, and the device module's replies and media come back to the session.
    /// </summary>
    public class CsServerMan : BaseMan
    {
        private Dictionary<uint, MediaSession> m_dicSession = new Dictionary<uint, MediaSession>();
        /// <summary>
        /// Only incremented under the dictionary lock, so the first session gets 1 and 0 is never
        /// handed out.
        /// </summary>
        private uint m_nLastSessID;
        private TcpListener m_Listener;
        private X509Certificate2 m_Cert;
        private IManInputSink m_DeviceSink;

        #region public methods
        /// <summary>
        /// Joins the device module: requests go to it, and it gets the input it answers through.
        /// </summary>
        public IManInput SetDeviceMan(BaseMan deviceMan)
        {
            m_DeviceSink = new IViewInputSink(deviceMan, MAN_TYPE.MAN_DEVICE);
            return new ISystemInput(this);
        }

        /// <summary>
        /// Listens on nPort (0: any free port), over TLS with cert when it is given; the port.
        /// </summary>
        public int Start(int nPort, X509Certificate2 cert)
        {
            m_Cert = cert;
            m_Listener = new TcpListener(IPAddress.Any, nPort);
            m_Listener.Start();
            // A background thread, so the listener does not keep the process alive on its own.
            new Thread(Accept) { IsBackground = true }.Start();
            // Read after Start, so a requested port of 0 reports the port that was assigned.
            return ((IPEndPoint)m_Listener.LocalEndpoint).Port;
        }

        public override int Request(ref RequestObj ReqObj)
        {
            return m_DeviceSink.Request(ref ReqObj);
        }

        public override int OnResponse(RequestObj ResObj)
        {
            MediaSession session = GetSession(ResObj.m_nSessID);
            if (session == null)
                return -1;

            // Only the first data item is examined, and only when it is a LogInMedia.
            LogInMedia login = ResObj.m_lstData.Count > 0 ? ResObj.m_lstData[0] as LogInMedia : null;
            if (ResObj.m_nCommand == REQ_TYPE.OPEN_SESSION && ResObj.m_nResCode == RES_TYPE.SUCCESS && login != null)
            {
                // Stored before the reply is forwarded, so the session already has its parent id
                // and type while it handles the reply.
                session.nParentSessID = login.m_nParentSessID;
                session.nSessType = (STREAM_TYPE)login.m_nSessType;
            }
            return session.OnResponse(ResObj);
        }

        public override int OnEvent(EventObj EvtObj)
        {
            LogManager.OutputDebugString("[LOG] CsServerMan.OnEvent() : " + EvtObj);
            return 0;
        }

        public override int OnMedia(MediaObj MedObj)
        {
            MediaSession session = GetSession(MedObj.m_nSessID);
            // The session's media delegate runs on the thread that delivered the media.
            return session == null ? -1 : session.GetDeleOnMedia()(MedObj);
        }
        #endregion

        private MediaSession GetSession(uint nSessID)
        {
            lock (m_dicSession)
            {
                MediaSession session;
                return m_dicSession.TryGetValue(nSessID, out session) ? session : null;
            }
        }

        private void Accept()
        {
            while (true)
            {
                Socket sock;
                try
                {
                    sock = m_Listener.AcceptSocket();
                }
                catch (Exception)
                {
                    // Any accept failure ends this thread, and after that no more connections are
                    // taken.
                    return;
                }
                // One thread per connection, because Run blocks on reads until the connection
                // ends.
                new Thread(() => RunSession(sock)) { IsBackground = true }.Start();
            }
        }

        private void RunSession(Socket sock)
        {
            MediaSession session;
            try
            {
                if (m_Cert == null)
                {
                    session = new MediaSession(Request, sock);
                }
                else
                {
                    SslStream stream = new SslStream(new NetworkStream(sock), false);
                    // TLS 1.2 only, with no client certificate and no revocation check; a failed
                    // handshake throws into the catch below, which closes the socket.
                    stream.AuthenticateAsServer(m_Cert, false, SslProtocols.Tls12, false);
                    session = new MediaSession(Request, sock, stream);
                }
            }
            catch (Exception ex)
            {
                LogManager.OutputDebugString("[EXCEPTION] CsServerMan.RunSession() : " + ex.Message);
                sock.Close();
                return;
            }

            lock (m_dicSession)
            {
                // The id is registered before Run, so the reply to the session's first request can
                // find the session.
                session.m_nSessID = ++m_nLastSessID;
                m_dicSession[session.m_nSessID] = session;
            }

            session.Run();

            lock (m_dicSession)
            {
                // Removal comes only after Run returns, that is, after the connection has closed;
                // later replies or media for this id get -1.
                m_dicSession.Remove(session.m_nSessID);
            }
        }
    }
}
