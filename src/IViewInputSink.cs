/*
 * Sink through which the system manager sends requests toward a destination manager chosen by the
 * caller, handing each to the BaseMan it was built with.
 */
using CommonLib;
using CommonLib.IManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NetworkLib;
using System.Net.Sockets;

using LogLib;
namespace DllCsServerMan
{
    public class IViewInputSink : IManInputSink
    {
        #region public methods
        public IViewInputSink(BaseMan baseMan,MAN_TYPE nDestManType)
        {
            m_nManType = MAN_TYPE.MAN_SYSTEM;
            m_nDestManType = nDestManType;
            m_BaseMan = baseMan;
           
            
        }
        ~IViewInputSink()
        {
            
        }
        /// <summary>
        /// ReqObj is passed by ref, so any replacement object BaseMan assigns reaches the caller.
        /// </summary>
        public override int Request(ref RequestObj ReqObj)
        {
            return m_BaseMan.Request(ref ReqObj);
        }

        #endregion



    }
}
