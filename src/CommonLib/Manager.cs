// Replacement for the maker's CommonLib, which is not available here: only what this module uses, written from its callers.
namespace CommonLib.Control
{
    public class IManager
    {
        public delegate int DeleRequest(ref RequestObj ReqObj);

        public delegate int DeleOnMedia(MediaObj MedObj);
    }
}

namespace CommonLib.IManager
{
    public enum MAN_TYPE
    {
        MAN_SYSTEM,
        MAN_DEVICE
    }

    /// <summary>
    /// A module of the server: requests go into it, replies, events and media come out of it.
    /// </summary>
    public abstract class BaseMan
    {
        #region public methods
        public virtual int Request(ref RequestObj ReqObj)
        {
            return 0;
        }

        public virtual int OnResponse(RequestObj ResObj)
        {
            return 0;
        }

        public virtual int OnEvent(EventObj EvtObj)
        {
            return 0;
        }

        public virtual int OnMedia(MediaObj MedObj)
        {
            return 0;
        }
        #endregion
    }

    /// <summary>
    /// What a module hands another so that it can pass back replies, events and media.
    /// </summary>
    public abstract class IManInput
    {
        protected MAN_TYPE m_nManType;
        protected MAN_TYPE m_nDestManType;
        protected BaseMan m_BaseMan;

        public abstract int OnResponse(RequestObj ResObj);

        public abstract int OnEvent(EventObj EvtObj);

        public abstract int OnMedia(MediaObj MedObj);
    }

    /// <summary>
    /// What a module holds to pass its requests to another.
    /// </summary>
    public abstract class IManInputSink
    {
        protected MAN_TYPE m_nManType;
        protected MAN_TYPE m_nDestManType;
        protected BaseMan m_BaseMan;

        public abstract int Request(ref RequestObj ReqObj);
    }
}
