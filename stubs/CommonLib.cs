// Stand-in for CommonLib: the objects that cross the sessions, the manager framework that joins
// the managers of one service process, and the logging utilities.
using System;
using System.Collections.Generic;
using CommonLib.Control;
using CommonLib.Event;
using CommonLib.Service;

namespace CommonLib
{
    public enum MAN_TYPE { SYSTEM, REC, MAN_REC_DATA, MAN_REC_DISK }
    public enum REQ_TYPE { LOGIN, CONNECT, TICK_SYNC, ENABLE_SETTING, DISABLE_SETTING, ENABLE_ESB, DISABLE_ESB }
    public enum STREAM_TYPE { REC, REC_SUB, ESB, COMMON, AUDIO, SUPER_ENCODING }
    public enum BASE_OBJ_TYPE { REQUEST, EVENT, MEDIA }

    public static class DEF_NETWORK
    {
        public const int DEFAULT_CONTROL_RECORD_PORT = 9300;
        public const int DEFAULT_MEDIA_RECORD_PORT = 9301;
    }

    [Serializable]
    public class User
    {
        public string m_strPassword;
    }

    [Serializable]
    public class MediaReq
    {
        public uint m_nMediaID;
        public STREAM_TYPE m_nStreamType;
    }

    [Serializable]
    public class RequestObj : BaseObj
    {
        public REQ_TYPE m_nCommand;
        public int m_nSubCommand;
        public int m_nSeqID;
        public int m_nResCode;
        public List<object> m_lstData = new List<object>();

        public RequestObj()
        {
            m_nBaseType = BASE_OBJ_TYPE.REQUEST;
        }
    }

    [Serializable]
    public class EventObj : BaseObj
    {
        public EVENT_TYPE m_nCommand;
        public int m_nSubCommand;
        public DateTime m_tEvent;

        public EventObj()
        {
            m_nBaseType = BASE_OBJ_TYPE.EVENT;
        }
    }

    [Serializable]
    public class MediaObj : BaseObj
    {
        public uint m_nMediaID;
        public STREAM_TYPE m_nStreamType;

        public MediaObj()
        {
            m_nBaseType = BASE_OBJ_TYPE.MEDIA;
        }
    }
}

namespace CommonLib.Control
{
    [Serializable]
    public class BaseObj
    {
        public BASE_OBJ_TYPE m_nBaseType;
    }

    public static class NVRUtil
    {
        static string m_strServiceName = "";

        public static void SetServiceName(string strServiceName)
        {
            m_strServiceName = strServiceName;
        }

        public static void OutputDebugString(string strText)
        {
            Console.WriteLine("[{0}] {1}", m_strServiceName, strText);
        }

        public static void OutputDebugString(int nLevel, object sender, string strText)
        {
            OutputDebugString(nLevel, sender, null, strText);
        }

        public static void OutputDebugString(int nLevel, object sender, string strFunc, string strText)
        {
            OutputDebugString(String.Format("[{0}] {1}{2}", nLevel, strFunc, strText));
        }

        public static Int64 ConvertDateTimeToTimeT(DateTime tTime)
        {
            return (Int64)(tTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}

namespace CommonLib.Event
{
    public enum EVENT_TYPE { CONNECT }
}

namespace CommonLib.Service
{
    public enum ERROR_CODE { ERR_OK = 0, ERR_ADD_INPUT_SINK }
}

namespace CommonLib.Units
{
    [Serializable]
    public class RecordHeartBeatUnit
    {
        public uint time;
    }
}

namespace CommonLib.Utility
{
    public enum DEBUG_FLAG_LEVEL
    {
        ERROR, SERVICE_ONLY_LEVEL, SERVICE_ERR_ONLY_LEVEL, DEBUGGER_ON, PROC_STEP, RECV_PACKET, RECV_PACKET_ALL, RECV_PACKET_EVENT
    }
}

namespace CommonLib.IManager
{
    public abstract class BaseMan
    {
        public MAN_TYPE m_nManType;
        public List<IManInput> m_lstInput = new List<IManInput>();
        protected List<IManInputSink> m_lstInputSink = new List<IManInputSink>();

        public void AddInputSink(IManInputSink sink)
        {
            m_lstInputSink.Add(sink);
        }

        public abstract int StartService();
        public abstract int StopService();
        public abstract int PauseService();
        public abstract int ContinueService();
        public abstract int AcceptInput(IManInput Input);

        public virtual int Request(RequestObj ReqObj) { return (int)ERROR_CODE.ERR_OK; }
        public virtual int OnResponse(RequestObj ResObj) { return (int)ERROR_CODE.ERR_OK; }
        public virtual int OnEvent(EventObj EvtObj) { return (int)ERROR_CODE.ERR_OK; }
        public virtual int OnMedia(MediaObj MedObj) { return (int)ERROR_CODE.ERR_OK; }
    }

    /// <summary>What a manager offers another: responses, events and media come in through it,
    /// and its requests go out to the sink that accepted it.</summary>
    public abstract class IManInput
    {
        public MAN_TYPE m_nManType;
        public MAN_TYPE m_nDestManType;
        public BaseMan m_BaseMan;
        internal IManInputSink m_Sink;

        public MAN_TYPE ManType { get { return m_nManType; } }

        public abstract int OnResponse(RequestObj ResObj);
        public abstract int OnEvent(EventObj EvtObj);
        public abstract int OnMedia(MediaObj MedObj);

        public int Request(RequestObj ReqObj)
        {
            IManInputSink sink = m_Sink;
            return sink == null ? (int)ERROR_CODE.ERR_ADD_INPUT_SINK : sink.Request(ReqObj);
        }
    }

    /// <summary>The receiving side of an input: requests come in through it, and responses,
    /// events and media go out to the input it accepted.</summary>
    public abstract class IManInputSink
    {
        public MAN_TYPE m_nManType;
        public MAN_TYPE m_nDestManType;
        public BaseMan m_BaseMan;
        IManInput m_Input;

        public abstract int Request(RequestObj ReqObj);

        public int AcceptInput(IManInput Input)
        {
            m_Input = Input;
            Input.m_Sink = this;
            return (int)ERROR_CODE.ERR_OK;
        }

        public int OnResponse(RequestObj ResObj) { return m_Input.OnResponse(ResObj); }
        public int OnEvent(EventObj EvtObj) { return m_Input.OnEvent(EvtObj); }
        public int OnMedia(MediaObj MedObj) { return m_Input.OnMedia(MedObj); }
    }
}
