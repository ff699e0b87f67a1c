/*
 * Relays responses, events and media arriving for the system manager to the BaseMan given at
 * construction, returning its int result unchanged.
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
    class ISystemInput : IManInput
    {
        #region public methods
        public ISystemInput(BaseMan baseMan)
        {
            

            // Tags this input as the system manager with the device manager as destination; unlike
            // the view sink, both are fixed.
            m_nManType =MAN_TYPE.MAN_SYSTEM;
            m_nDestManType = MAN_TYPE.MAN_DEVICE;
            
  
            m_BaseMan = baseMan;
        }
        public override int OnResponse(RequestObj ResObj)
        {
            return m_BaseMan.OnResponse(ResObj);
        }
 
        public override int OnEvent(EventObj EvtObj)
        {
            return m_BaseMan.OnEvent(EvtObj);
        }

        public override int OnMedia(MediaObj MedObj)
        {
            return m_BaseMan.OnMedia(MedObj);
        }
        #endregion

  
    }

}
