/*
 * Two adapters that plug the record-data manager into the CommonLib manager framework. Both tag
 * themselves as MAN_REC_DATA and forward every call to the BaseMan passed in. ISystemInputSink
 * passes Requests on, and ISystemInput passes on responses, events and media.
 */
using DllRecordMan;
using CommonLib;

namespace DllRecDataMan
{
    public class ISystemInputSink : CommonLib.IManager.IManInputSink
    {
        public ISystemInputSink(CommonLib.IManager.BaseMan baseMan)
        {
            m_nManType = MAN_TYPE.MAN_REC_DATA;
            // The sink's destination is fixed to the disk manager, unlike ISystemInput, whose
            // destination is chosen by the caller.
            m_nDestManType = MAN_TYPE.MAN_REC_DISK;

            m_BaseMan = baseMan;
        }

        public override int Request(RequestObj ReqObj)
        {
            return m_BaseMan.Request(ReqObj);
        }
    }

    public class ISystemInput : CommonLib.IManager.IManInput
    {
        public ISystemInput(CommonLib.IManager.BaseMan baseMan, MAN_TYPE nDestManType)
        {
            m_nManType = MAN_TYPE.MAN_REC_DATA;
            // The caller picks the target manager type here.
            m_nDestManType = nDestManType;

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
    }
}
