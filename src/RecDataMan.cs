/*
 * Moves control objects and media frames between TCP sessions and the recording side. Objects that
 * arrive on the sessions are queued, and background threads pass them to the system input sink.
 * RecordMan sends control objects, playback media and backup media back out through delegates that
 * this class installs. Incoming control uses one queue and one thread. Incoming media is split by
 * stream type into two double-buffered queues, and record media is then spread over eight worker
 * queues, picked per media ID when that ID is enabled. A 30-second timer sends a heartbeat over a
 * named pipe and logs, then resets, the traffic counters.
 */
using System;
using CommonLib;
using CommonLib.Control;
using CommonLib.Event;
using CommonLib.IManager;
using CommonLib.Service;
using CommonLib.Units;
using CommonLib.Utility;
using DllRecordMan;
using MSLib.Diagnostics;
using NetServerLib;
using PipeLibrary;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DllRecDataMan
{
    /// <summary>
    /// Process-wide singleton. Only the static constructor builds it, and GetInstance hands it out.
    /// The receive threads deliver to m_ISystemSink, which exists only after AcceptInput has
    /// accepted a SYSTEM input.
    /// </summary>
    public class RecDataMan : BaseMan
    {
        #region CONFIGURATION

        /// <summary>
        /// Multiplier that turns WATCHDOG_TIME seconds into the milliseconds that Timer.Change
        /// expects. For example, 30 * 1000 gives a 30000 ms due time and period.
        /// </summary>
        const
        uint MILLISECOND = 1000;

        
        /// <summary>
        /// Heartbeat and statistics interval, in seconds. Every counter below therefore covers one
        /// such window before it is reset.
        /// </summary>
        const 
        uint WATCHDOG_TIME = 30;

        /// <summary>
        /// Number of worker queues and threads that forward record media to the system sink. Media
        /// IDs are mapped to worker indexes 0 to 7.
        /// </summary>
        const
        Int32 MAX_SEND_THREAD = 8;

        /// <summary>
        /// Upper bound on pending outgoing control objects. EnqueueSendControlObj rejects objects
        /// once 640 are waiting.
        /// </summary>
        const
        UInt16 MAX_CONTROLQUEUE_SIZE = 640;

        /// <summary>
        /// Per-buffer bound for each double-buffered media queue. A frame that arrives when the
        /// active buffer already holds 5000 items is dropped and counted as a skip.
        /// </summary>
        const
        UInt16 MAX_MEDIAQUEUE_SIZE = 5000;

        #endregion

        /// <summary>
        /// Win32 millisecond count since system start, as a 32-bit value. It wraps around. It
        /// stamps each watchdog heartbeat.
        /// </summary>
        [DllImport("kernel32")]
        public static extern UInt32 GetTickCount();

        #region SINGLETON

        // Parent.
        static readonly RecDataMan m_RecordDataMan;

        #endregion

        #region Declare

        /// <summary>
        /// Owns the acceptors and the live control and media sessions. Sends look up the current
        /// session here on every call.
        /// </summary>
        SessionCenter           m_SessCenter;
        /// <summary>
        /// Heartbeat object whose time field is refreshed and serialized on each watchdog tick.
        /// </summary>
        RecordHeartBeatUnit     m_RecHeartBeat;
        
        System.Threading.Timer
        m_WatchDogServiceCheckTimer;
        /// <summary>
        /// Set by a CONNECT request and cleared when a TICK_SYNC echo fails. While it is false,
        /// EnqueueSendControlObj refuses new objects and the send thread leaves the queue
        /// untouched.
        /// </summary>
        bool
        m_bConnected;

        // Control.
        Queue<BaseObj>
        m_QueSendControlObj;
        Queue<BaseObj>
        m_QueRecvControlObj;
        Thread
        m_SendControlObjThread;
        Thread
        m_RecvControlObjThread;

        // Media.
        AutoResetEvent
        m_SendMediaEvent_Playback = new AutoResetEvent(false);
        /// <summary>
        /// Two playback buffers. Producers fill the one at m_nQueSendIndex_Playback while the send
        /// thread drains the other, so the two sides only contend for the short index swap.
        /// </summary>
        Queue<BaseObj>[]
        m_QueSendMediaObj_Playback;
        Thread
        m_SendMediaObjThread_Playback;
        /// <summary>
        /// Index (0 or 1) of the playback buffer that producers currently write into. It is read
        /// and flipped only under m_LockSend_Playback.
        /// </summary>
        UInt32
        m_nQueSendIndex_Playback;

        // Statistics
        UInt32
        m_SendCount_Control;
        UInt32
        m_SendFailCount_Control;
        UInt32
        m_RecvCount_Control;

        /// <summary>
        /// Playback counters. A count is taken when a frame is queued, not when it is actually
        /// sent.
        /// </summary>
        UInt32
        m_SendCount_Playback;
        UInt32
        m_SendFailCount_Playback;

        
        Queue<BaseObj>
        m_QueRecvMediaObj;

        /// <summary>
        /// Double buffer for REC and REC_SUB frames, filled by OnReceive_Rec and drained by
        /// OnRecvMediaObjectProc_Rec.
        /// </summary>
        Queue<BaseObj>[]
        m_QueRecvMediaObj_Rec;
        /// <summary>
        /// Double buffer for AUDIO, COMMON and SUPER_ENCODING frames, filled by OnReceive_ESB and
        /// drained by OnRecvMediaObjectProc_ESB.
        /// </summary>
        Queue<BaseObj>[]
        m_QueRecvMediaObj_ESB;

        /// <summary>
        /// Auto-reset events. A Set that comes before the consumer waits is kept, so a frame queued
        /// before the thread reaches WaitOne still wakes it once.
        /// </summary>
        AutoResetEvent
        m_RecvMediaEvent_Rec = new AutoResetEvent(false);
        AutoResetEvent
        m_RecvMediaEvent_ESB = new AutoResetEvent(false);
        
        Thread
        m_RecvMediaObjThread_Rec;
        Thread
        m_RecvMediaObjThread_ESB;

        /// <summary>
        /// Active write indexes for the two receive double buffers. Each is guarded by
        /// m_LockRecv_Rec or m_LockRecv_ESB respectively.
        /// </summary>
        UInt32
        m_nQueRecvIndex_Rec;
        UInt32
        m_nQueRecvIndex_ESB;

        // Statistics
        UInt32
        m_RecvCount_Rec;
        UInt32 
        m_RecvCount_ESB;

        /// <summary>
        /// Frames dropped because the active receive buffer was full or enqueueing threw. These are
        /// reported as skip in the watchdog log.
        /// </summary>
        UInt32
        m_RecvFailCount_Rec;
        UInt32
        m_RecvFailCount_ESB;

        // Send Media
        Dictionary<uint, Int32>
        m_MediaThreadDictionary;
        /// <summary>
        /// One queue per worker thread, indexed by the value that m_MediaThreadDictionary stores
        /// for a media ID. Frames for one media ID always land in the same queue, so their order is
        /// kept. These queues have no size bound.
        /// </summary>
        Queue<BaseObj>[]
        m_QueueSendOnMedia;
        /// <summary>
        /// Worker indexes freed by DISABLE requests. ENABLE reuses them before it advances
        /// lastThreadID.
        /// </summary>
        Queue<Int32>
        m_QueueDeletedThreadID;
        /// <summary>
        /// Workers running SendMediaObjToRecordMan. Each gets its own array index as its thread
        /// parameter.
        /// </summary>
        Thread[]
        m_SendOnMediaThread;

        /// <summary>
        /// Next round-robin worker index for a new media ID when no freed index is waiting. It
        /// stays within 0 to MAX_SEND_THREAD - 1.
        /// </summary>
        Int32
        lastThreadID = 0;

        /// <summary>
        /// Loop condition polled by every media worker.
        /// </summary>
        bool
        isSendOnMediaThreadStop = false;

        // For Server
        object
        m_LockSend_Playback = 1;
        /// <summary>
        /// Each initializer boxes the integer into a separate object, so the four lock objects are
        /// distinct even though they hold the same value. This one serializes SendMediaObj_Backup
        /// callers.
        /// </summary>
        object
        m_LockSend_Backup = 1;
        object
        m_LockRecv_Rec = 1;
        object
        m_LockRecv_ESB = 1;
        /// <summary>
        /// Created by AcceptInput for the SYSTEM input. It receives responses, events and media
        /// from the receive threads.
        /// </summary>
        IManInputSink
        m_ISystemSink;
        /// <summary>
        /// Outbound channel to the SYSTEM manager. Requests this class does not answer itself are
        /// forwarded through it.
        /// </summary>
        IManInput
        m_ISystem;

        #endregion


        #region Constructor

        /// <summary>
        /// Names the service before anything logs. It then builds the singleton. If construction
        /// throws, the exception is swallowed, the field stays null, and GetInstance returns null.
        /// </summary>
        static RecDataMan()
        {
            try
            {
                NVRUtil.SetServiceName("REC");

                NVRUtil.OutputDebugString((int) DEBUG_FLAG_LEVEL.SERVICE_ONLY_LEVEL, null, null, "0-[Constructor] RecDataMan");
                
                m_RecordDataMan = new RecDataMan();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Builds only data structures and the session center. It starts no threads; StartService
        /// does that. The SYSTEM input is added to the inherited input list so the framework can
        /// connect it to the matching manager.
        /// </summary>
        private RecDataMan()
		{
			m_nManType	= MAN_TYPE.REC;
			m_ISystem	= new ISystemInput(this, MAN_TYPE.SYSTEM);
			
			m_lstInput.Add(m_ISystem);

            // Control
            m_bConnected = false;

            // Control PC
            m_QueSendControlObj = new Queue<BaseObj>();
            m_QueRecvControlObj = new Queue<BaseObj>();

            // Media
            m_QueSendMediaObj_Playback = new Queue<BaseObj>[2];
            m_QueSendMediaObj_Playback[0] = new Queue<BaseObj>();
            m_QueSendMediaObj_Playback[1] = new Queue<BaseObj>();

            m_QueRecvMediaObj = new Queue<BaseObj>();

            m_QueRecvMediaObj_Rec = new Queue<BaseObj>[2];
            m_QueRecvMediaObj_Rec[0] = new Queue<BaseObj>();
            m_QueRecvMediaObj_Rec[1] = new Queue<BaseObj>();

            m_QueRecvMediaObj_ESB = new Queue<BaseObj>[2];
            m_QueRecvMediaObj_ESB[0] = new Queue<BaseObj>();
            m_QueRecvMediaObj_ESB[1] = new Queue<BaseObj>();

            // Send Media Thread
            m_MediaThreadDictionary     = new Dictionary<uint, Int32>();
            m_QueueDeletedThreadID      = new Queue<Int32>();

            // Allocated eagerly so that the worker threads started in StartService can index their
            // queue at once.
            m_QueueSendOnMedia = new Queue<BaseObj>[MAX_SEND_THREAD];
            for (Int32 i = 0; i < MAX_SEND_THREAD; ++i)
            {
                m_QueueSendOnMedia[i] = new Queue<BaseObj>();
            }

            m_SessCenter    = new SessionCenter();
            m_RecHeartBeat  = new RecordHeartBeatUnit();
		}

		/// <summary>
		/// Finalizer that drops any sessions the session center still holds.
		/// </summary>
		~RecDataMan()
		{
            m_SessCenter.DeleteSessionAll();            
		}

        #endregion

        public static 
        RecDataMan GetInstance()
		{
			return m_RecordDataMan;
		}

		public override int StartService()
		{
            NVRUtil.OutputDebugString("1-[Start Service] RecDataMan");

            // Sessions and listeners come up before RecordMan's delegates are installed. Anything
            // RecordMan sends can therefore find a session once one connects.
            m_SessCenter.StartService();

            StartListen();

            // The timer is created without a schedule, and Change then arms it. The first tick
            // comes after 30000 ms and repeats every 30000 ms.
            m_WatchDogServiceCheckTimer = new System.Threading.Timer(OnWatchDogServiceHeartBeat);
            m_WatchDogServiceCheckTimer.Change(WATCHDOG_TIME*MILLISECOND, WATCHDOG_TIME*MILLISECOND);

            // Hands RecordMan the entry points for its outgoing traffic. Control and playback are
            // queued and sent asynchronously; backup is sent synchronously on the caller's thread.
            RecordMan.GetInstance().D_Send_Control = EnqueueSendControlObj;
            RecordMan.GetInstance().D_Send_Playback = EnqueueSendMediaObj_Playback;
            RecordMan.GetInstance().D_Send_Backup = SendMediaObj_Backup;

            // The workers start before the receive threads, so every worker queue already has a
            // consumer when record media begins to flow.
            m_SendOnMediaThread = new Thread[MAX_SEND_THREAD];
            for (Int32 i = 0; i < MAX_SEND_THREAD; i++)
            {
                m_SendOnMediaThread[i] = new Thread(SendMediaObjToRecordMan);
                m_SendOnMediaThread[i].Start(i);
            }
            
            m_SendMediaObjThread_Playback = new Thread(OnSendMediaObjectProc_Playback);
            m_SendMediaObjThread_Playback.Start();

            m_SendControlObjThread = new Thread(OnSendControlObjectProc);
            m_SendControlObjThread.Start();

            m_RecvMediaObjThread_Rec = new Thread(OnRecvMediaObjectProc_Rec);
            m_RecvMediaObjThread_Rec.Start();

            m_RecvMediaObjThread_ESB = new Thread(OnRecvMediaObjectProc_ESB);
            m_RecvMediaObjThread_ESB.Start();
            
            m_RecvControlObjThread = new Thread(OnRecvControlObjectProc);
            m_RecvControlObjThread.Start();

			return (int) ERROR_CODE.ERR_OK;
		}

		/// <summary>
		/// Stops sessions and the timer first, then closes RecordMan. After that it aborts the
		/// worker threads, disposes the wake events and clears every queue, so anything still
		/// pending is lost.
		/// </summary>
		public override int StopService()
        {
            NVRUtil.OutputDebugString((int) DEBUG_FLAG_LEVEL.DEBUGGER_ON, this, "1-[Stop Service] RecDataMan");

            m_SessCenter.StopService();

            m_WatchDogServiceCheckTimer.Dispose();

            RecordMan.GetInstance().CloseService();

            m_SendControlObjThread.Abort();

            m_SendMediaObjThread_Playback.Abort();
            m_SendMediaEvent_Playback.Dispose();
            
            m_RecvControlObjThread.Abort();
            
            m_RecvMediaObjThread_Rec.Abort();
            m_RecvMediaObjThread_ESB.Abort();
            m_RecvMediaEvent_Rec.Dispose();
            m_RecvMediaEvent_ESB.Dispose();
            
            m_QueSendMediaObj_Playback[0].Clear();
            m_QueSendMediaObj_Playback[1].Clear();
            m_QueRecvMediaObj.Clear();
            m_QueRecvMediaObj_Rec[0].Clear();
            m_QueRecvMediaObj_Rec[1].Clear();
            m_QueRecvMediaObj_ESB[0].Clear();
            m_QueRecvMediaObj_ESB[1].Clear();

            for (Int32 i = 0; i < MAX_SEND_THREAD; i++)
            {
                m_SendOnMediaThread[i].Abort();
            }
            m_MediaThreadDictionary.Clear();
            for (Int32 i = 0; i < MAX_SEND_THREAD; i++)
            {
                m_QueueSendOnMedia[i].Clear();
            }

            SOLRALIXDebug.EndLogFunc();

            return (int) ERROR_CODE.ERR_OK;
        }

        /// <summary>
        /// Pause and continue only affect the session center; the internal threads and queues keep
        /// running.
        /// </summary>
        public override int PauseService()
        {
            m_SessCenter.PauseService();
            return (int) ERROR_CODE.ERR_OK;
        }

        public override int ContinueService()
        {
            m_SessCenter.ContinueService();
            return (int) ERROR_CODE.ERR_OK;
        }
		
		/// <summary>
		/// Accepts only a SYSTEM input. It creates the sink, registers it with the base class, and
		/// lets the sink bind to the input. Any other manager type yields ERR_ADD_INPUT_SINK.
		/// </summary>
		public override int AcceptInput(IManInput Input)
		{
			MAN_TYPE Service = Input.ManType;
			
			switch (Service)
			{
				case MAN_TYPE.SYSTEM:
					m_ISystemSink = new ISystemInputSink(this);
					AddInputSink(m_ISystemSink);
					m_ISystemSink.AcceptInput(Input);
					break;
				default:
					return (int) ERROR_CODE.ERR_ADD_INPUT_SINK;
			}
			
			return (int) ERROR_CODE.ERR_OK;
		}

        #region PUBLIC FUNCTION

        /// <summary>
        /// Removes existing acceptors before adding new ones, so calling this again does not leave
        /// duplicate listeners. One acceptor opens control sessions and the other opens media
        /// sessions, each on its default record port over TCP.
        /// </summary>
        private void StartListen()
        {
            m_SessCenter.DeleteAcceptorAll();
            m_SessCenter.AddAcceptor(new RecordAcceptor(this, typeof(ControlSession), PROTOCOL_TYPE.TCP, DEF_NETWORK.DEFAULT_CONTROL_RECORD_PORT));
            m_SessCenter.AddAcceptor(new RecordAcceptor(this, typeof(MediaSession), PROTOCOL_TYPE.TCP, DEF_NETWORK.DEFAULT_MEDIA_RECORD_PORT));
        }

        /// <summary>
        /// Runs on a timer thread every WATCHDOG_TIME seconds. It tries the heartbeat pipe send
        /// twice and logs only if both attempts fail. It then writes the counters for the past
        /// window and zeroes them, so each logged figure is a per-interval count.
        /// </summary>
        private void OnWatchDogServiceHeartBeat(object stateInfo)
        {
            m_RecHeartBeat.time = GetTickCount();
            PipeErrCode pipeResult = SolralixPipe.Send("WatchDog", PipeUtility.ObjectManager.ObjectToBytes(m_RecHeartBeat), 500);
            if (pipeResult != PipeErrCode.Success)
            {
                pipeResult = SolralixPipe.Send("WatchDog", PipeUtility.ObjectManager.ObjectToBytes(m_RecHeartBeat), 500);
                if (pipeResult != PipeErrCode.Success)
                {
                    NVRUtil.OutputDebugString((int)DEBUG_FLAG_LEVEL.PROC_STEP, this, "OnWatchDogServiceHeartBeat Failed.");
                }
            }

            // The [ERROR] suffix appears only when either receive path dropped frames during this
            // window.
            NVRUtil.OutputDebugString((int) DEBUG_FLAG_LEVEL.SERVICE_ERR_ONLY_LEVEL, this, String.Format("[Recv] Rec recv[{0}]-skip[{1}] / Backup recv[{2}]-skip[{3}], Control[{4}] {5}"
                                                                                        , m_RecvCount_Rec, m_RecvFailCount_Rec, m_RecvCount_ESB, m_RecvFailCount_ESB, m_RecvCount_Control, m_RecvFailCount_Rec > 0 || m_RecvFailCount_ESB > 0 ? "[ERROR]" : ""));
            NVRUtil.OutputDebugString((int) DEBUG_FLAG_LEVEL.SERVICE_ERR_ONLY_LEVEL, this, String.Format("[Send] Playback send[{0}]-skip[{1}], Control send[{2}]-skip[{3}]"
                                                                                        , m_SendCount_Playback, m_SendFailCount_Playback, m_SendCount_Control, m_SendFailCount_Control));

            NVRUtil.OutputDebugString((int) DEBUG_FLAG_LEVEL.SERVICE_ERR_ONLY_LEVEL, this, String.Format("[Queue] Rec send[{0}][{1}]", m_QueSendMediaObj_Playback[0].Count, m_QueSendMediaObj_Playback[1].Count));

            m_SendCount_Playback = 0;
            m_SendFailCount_Playback = 0;

            m_SendCount_Control = 0;
            m_SendFailCount_Control = 0;

            m_RecvCount_Control = 0;

            m_RecvCount_Rec = 0;
            m_RecvFailCount_Rec = 0;

            m_RecvCount_ESB = 0;
            m_RecvFailCount_ESB = 0;
        }

        #endregion

        #region THREAD FUNCTION

        #region Send

        /*  SendControl()          */
        public void OnSendControlObjectProc()
        {
            // Polls every 10 ms while the queue is empty or the link is not marked connected. At
            // most one object is taken per pass. The try/catch keeps the thread alive when a send
            // throws.
            while (true)
            {
                try
                {
                    BaseObj baseObj = null;
                    bool bCheck     = false;
                    try
                    {
                        Monitor.Enter(m_QueSendControlObj, ref bCheck);
                        if (m_QueSendControlObj.Count <= 0 || !m_bConnected)
                        {
                            System.Threading.Thread.Sleep(10);
                            continue;
                        }
                        baseObj = m_QueSendControlObj.Dequeue();
                    }
                    finally
                    {
                        if (bCheck) Monitor.Exit(m_QueSendControlObj);
                    }

                    // The object has already been dequeued. If no connected control session exists
                    // at this point, it is discarded and not requeued.
                    ControlSession ctrlSession = m_SessCenter.GetControlSession() as ControlSession;
                    if (ctrlSession != null && ctrlSession.IsConnected)
                    {
                        SendControl(baseObj);
                    }
                }
                catch (Exception ex)
                {
                    NVRUtil.OutputDebugString((int) DEBUG_FLAG_LEVEL.ERROR, this,
                        String.Format("[EXECPTION] OnSendControlObjectProc() ex[{0}]", ex));
                }
            }
        }

        /*  SendMedia()            */
        public void OnSendMediaObjectProc_Playback()
        {
            // Sleeps until a producer signals. It then flips the write index under the lock and
            // drains the buffer that producers were filling. For example, with the index at 0 it
            // becomes 1, and queue[1 - 1], which is queue[0], is sent while new frames go to
            // queue[1].
            while (true)
            {
                bool bConnected;
                m_SendMediaEvent_Playback.WaitOne();
                
                bool bCheck = false;
                try
                {
                    Monitor.Enter(m_LockSend_Playback, ref bCheck);
                    m_nQueSendIndex_Playback = 1 - m_nQueSendIndex_Playback;
                }
                finally
                {
                    if (bCheck) Monitor.Exit(m_LockSend_Playback);
                }
                // The connection flag is reset for each batch. SendMedia overwrites it, and
                // nothing here acts on it, so every frame in the batch is attempted.
                bConnected = true;
                while (m_QueSendMediaObj_Playback[1 - m_nQueSendIndex_Playback].Count > 0)
                {
                    MediaObj mediaObj = m_QueSendMediaObj_Playback[1 - m_nQueSendIndex_Playback].Dequeue() as MediaObj;
                    if (mediaObj != null)
                    {
                        SendMedia(mediaObj, ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK, ref bConnected);
                    }
                }
            }
        }

        #endregion

        #region Recv

        /*  RecvControl()          */
        public void OnReceive_ControlObject(RecvPacket packet, UInt32 nSessID)
        {
            // Runs on the network callback for a control session. Empty packets and packets that
            // do not decode to an object are ignored.
            if (packet.Buffer.Length <= 0)
            {
                return;
            }
            BaseObj baseObj = ObjectConvert.GetRecvData(packet);
            if (baseObj == null)
            {
                return;
            }            

            if (baseObj.GetType() == typeof(RequestObj))
            {
                RequestObj reqObj = baseObj as RequestObj;
                // LOGIN is handled inline, not queued. Every session except the caller's is
                // dropped, a new User record is appended to the request data, and the request is
                // answered directly. This bypasses the send queue and the m_bConnected check.
                if (reqObj.m_nCommand == REQ_TYPE.LOGIN)
                {
                    m_SessCenter.DeleteSessionAllWithoutCertainSessionID(nSessID);

                    User secUser = new User();
                    secUser.m_strPassword = "";
                    reqObj.m_lstData.Add(secUser);

                    SendControl(reqObj);
                    return;
                }
            }

            // Every other decoded object goes to the receive queue for OnRecvControlObjectProc.
            try
            {
                Monitor.Enter(m_QueRecvControlObj);
                m_QueRecvControlObj.Enqueue(baseObj);
                m_RecvCount_Control++;
            }
            finally
            {
                Monitor.Exit(m_QueRecvControlObj);
            }
        }


        /// <summary>
        /// Single consumer of incoming control objects. It polls every 10 ms when the queue is
        /// empty and dispatches by base type: requests are either handled here or forwarded to the
        /// SYSTEM manager, and events go to the system sink.
        /// </summary>
        public void OnRecvControlObjectProc()
        {
            while (true)
            {
                BaseObj baseObj = null;
                try
                {
                    Monitor.Enter(m_QueRecvControlObj);
                    if (m_QueRecvControlObj.Count <= 0)
                    {
                        Thread.Sleep(10);
                        continue;
                    }

                    baseObj = m_QueRecvControlObj.Dequeue();
                }
                finally
                {
                    Monitor.Exit(m_QueRecvControlObj);
                }

                if (baseObj == null)
                {
                    continue;
                }

                if (baseObj.m_nBaseType == BASE_OBJ_TYPE.REQUEST) // Request
                {
                    RequestObj reqObj = (RequestObj)baseObj;

                    // TICK_SYNC is logged at its own debug level, apart from other commands, so
                    // its frequent traffic can be filtered on its own.
                    if (reqObj.m_nCommand == REQ_TYPE.TICK_SYNC)
                    {
                        NVRUtil.OutputDebugString((int)DEBUG_FLAG_LEVEL.RECV_PACKET,
                            this, String.Format("[RECV] CMD[{0}/{1}] SEQ[{2}], RES[{3}]",
                            reqObj.m_nCommand, reqObj.m_nSubCommand, reqObj.m_nSeqID, reqObj.m_nResCode));
                    }
                    else
                    {
                        NVRUtil.OutputDebugString((int)DEBUG_FLAG_LEVEL.RECV_PACKET_ALL,
                            this, String.Format("[RECV] CMD[{0}/{1}] SEQ[{2}], RES[{3}]",
                            reqObj.m_nCommand, reqObj.m_nSubCommand, reqObj.m_nSeqID, reqObj.m_nResCode));
                    }

                    // CONNECT stops RecordMan's service before marking the link connected. From
                    // then on EnqueueSendControlObj accepts objects. The request is forwarded to
                    // SYSTEM, and a CONNECT event is sent back directly on the control session.
                    if (reqObj.m_nCommand == REQ_TYPE.CONNECT) // Start Service
                    {
                        RecordMan.GetInstance().StopService();
                        m_bConnected = true;
                        m_ISystem.Request(reqObj);

                        EventObj cncObj = new EventObj();
                        cncObj.m_nCommand = EVENT_TYPE.CONNECT;
                        SendControl(cncObj);
                    }
                    else if (reqObj.m_nCommand == REQ_TYPE.TICK_SYNC)
                    {
                        // A failed TICK_SYNC echo on the control session marks the link
                        // disconnected, which halts the control send queue. The echo also goes to
                        // both media sessions, and their results are ignored.
                        if (!SendControl(reqObj))
                        {
                            m_bConnected = false;
                        }
                        
                        bool isConnected = true;
                        SendMedia(reqObj, ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK, ref isConnected);
                        SendMedia(reqObj, ObjectConvert.MEDIA_SESSION_TYPE.ESB, ref isConnected);
                    }
                    else if (reqObj.m_nCommand == REQ_TYPE.ENABLE_SETTING || reqObj.m_nCommand == REQ_TYPE.DISABLE_SETTING ||
                        reqObj.m_nCommand == REQ_TYPE.ENABLE_ESB || reqObj.m_nCommand == REQ_TYPE.DISABLE_ESB)
                    {
                        // Requests without a MediaReq as their first data item are dropped without
                        // any response.
                        if (reqObj.m_lstData == null || reqObj.m_lstData.Count <= 0)
                        {
                            continue;
                        }

                        MediaReq mediaReq = reqObj.m_lstData[0] as MediaReq;
                        if (mediaReq == null)
                        {
                            continue;
                        }

                        if (reqObj.m_nCommand == REQ_TYPE.ENABLE_SETTING || reqObj.m_nCommand == REQ_TYPE.ENABLE_ESB)
                        {
                            // An already-enabled media ID keeps its worker. A new one reuses a
                            // freed worker index if one exists, otherwise the next round-robin
                            // index. Example: enabling IDs 10 and 11 from lastThreadID 0 assigns
                            // workers 0 and 1 and leaves lastThreadID at 2. Disabling 10 frees
                            // worker 0, which the next enable then takes.
                            if (!m_MediaThreadDictionary.ContainsKey(mediaReq.m_nMediaID))
                            {
                                bool bCheck = false;
                                try
                                {
                                    Monitor.Enter(m_QueueDeletedThreadID, ref bCheck);
                                    if (m_QueueDeletedThreadID.Count > 0)
                                    {
                                        lock (m_MediaThreadDictionary) m_MediaThreadDictionary.Add(mediaReq.m_nMediaID, m_QueueDeletedThreadID.Dequeue());
                                    }
                                    else
                                    {
                                        lock (m_MediaThreadDictionary) m_MediaThreadDictionary.Add(mediaReq.m_nMediaID, lastThreadID);
                                        // The pre-increment then modulo wraps the index. From 7,
                                        // it becomes 8 and then 8 % 8 = 0. Round-robin does not
                                        // check whether a worker is still in use, so several media
                                        // IDs can share one worker.
                                        lastThreadID = (++lastThreadID) % MAX_SEND_THREAD;
                                    }
                                }
                                finally
                                {
                                    if (bCheck) Monitor.Exit(m_QueueDeletedThreadID);
                                }
                            }
                        }
                        else if (reqObj.m_nCommand == REQ_TYPE.DISABLE_SETTING || reqObj.m_nCommand == REQ_TYPE.DISABLE_ESB)
                        {
                            // Removing the mapping makes OnRecvMediaObjectProc_Rec drop later
                            // frames for this ID. The worker index goes back into the free queue
                            // for the next enable.
                            if (m_MediaThreadDictionary.ContainsKey(mediaReq.m_nMediaID))
                            {
                                Int32 threadId = 0;
                                m_MediaThreadDictionary.TryGetValue(mediaReq.m_nMediaID, out threadId);
                                lock (m_MediaThreadDictionary) m_MediaThreadDictionary.Remove(mediaReq.m_nMediaID);
                                bool bCheck = false;
                                try
                                {
                                    Monitor.Enter(m_QueueDeletedThreadID, ref bCheck);
                                    m_QueueDeletedThreadID.Enqueue(threadId);
                                }
                                finally
                                {
                                    if (bCheck) Monitor.Exit(m_QueueDeletedThreadID);
                                }
                            }

                        }

                        // For REC, ESB and COMMON stream types the response is produced locally
                        // through the sink. Other stream types are forwarded to the SYSTEM
                        // manager, which handles them.
                        if (mediaReq.m_nStreamType == STREAM_TYPE.REC || mediaReq.m_nStreamType == STREAM_TYPE.ESB ||
                            mediaReq.m_nStreamType == STREAM_TYPE.COMMON)
                        {
                            m_ISystemSink.OnResponse(reqObj);
                        }
                        else
                        {
                            m_ISystem.Request(reqObj);
                        }
                    }
                    else
                    {
                        m_ISystem.Request(reqObj);
                    }
                }
                else if (baseObj.m_nBaseType == BASE_OBJ_TYPE.EVENT) // Event
                {
                    EventObj evtObj = (EventObj)baseObj;
                    // The event time is converted only for the log line; the event object itself
                    // goes to the sink unchanged.
                    Int64 timeT = NVRUtil.ConvertDateTimeToTimeT(evtObj.m_tEvent);

                    NVRUtil.OutputDebugString(
                        (int)DEBUG_FLAG_LEVEL.RECV_PACKET_EVENT, this,
                        String.Format("[RECV] CMD[{0}/{1}] tEventUTC[{2}]",
                        evtObj.m_nCommand, evtObj.m_nSubCommand, timeT));

                    m_ISystemSink.OnEvent(evtObj);
                }
            }
        }
        
        /*  RecvMedia()         */
        public void OnReceive_MediaObject(BaseObj baseObj)
        {
            // Routes each media frame by stream type to one of the two receive paths. Frames with
            // any other stream type, or that are not MediaObj, are discarded.
            try
            {
                MediaObj mediaObject = baseObj as MediaObj;
                if (mediaObject == null)
                {
                    return;
                }
                if (mediaObject.m_nStreamType == STREAM_TYPE.REC || mediaObject.m_nStreamType == STREAM_TYPE.REC_SUB)
                {
                    OnReceive_Rec(mediaObject);
                }
                else if (mediaObject.m_nStreamType == STREAM_TYPE.AUDIO || mediaObject.m_nStreamType == STREAM_TYPE.COMMON || mediaObject.m_nStreamType == STREAM_TYPE.SUPER_ENCODING)
                {
                    OnReceive_ESB(mediaObject);
                }
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString((int) DEBUG_FLAG_LEVEL.ERROR, this,
                    String.Format("[OnReceive_MediaObject] Error : {0}\n", ex.Message));
            }
        }

        /*  OnReceive_Rec()         */
        private void OnReceive_Rec(MediaObj MediaObject)
        {
            // Bounded enqueue into the active record buffer. The wake event is set only when a
            // frame was actually stored. A full buffer or an exception counts the frame as
            // skipped.
            try
            {
                bool bCheck = false;
                try
                {
                    Monitor.Enter(m_LockRecv_Rec, ref bCheck);
                    if (m_QueRecvMediaObj_Rec[m_nQueRecvIndex_Rec].Count < MAX_MEDIAQUEUE_SIZE)
                    {
                        m_QueRecvMediaObj_Rec[m_nQueRecvIndex_Rec].Enqueue(MediaObject);
                        m_RecvMediaEvent_Rec.Set();
                        m_RecvCount_Rec++;
                    }
                    else
                    {
                        m_RecvFailCount_Rec++;
                    }
                }
                finally
                {
                    if (bCheck) Monitor.Exit(m_LockRecv_Rec);
                }

            }
            catch (Exception ex)
            {
                m_RecvFailCount_Rec++;

                NVRUtil.OutputDebugString((int) DEBUG_FLAG_LEVEL.ERROR, this,
                    String.Format("[OnReceive_MediaObject] m_QueRecvMediaObj_Rec Error : {0}\n", ex.Message));
            }
        }

        /*  OnReceive_ESB()         */
        private void OnReceive_ESB(MediaObj MediaObject)
        {
            // Same bounded, double-buffered enqueue as OnReceive_Rec, but for ESB-routed streams,
            // with their own lock, buffer and counters.
            try
            {
                bool bCheck = false;
                try
                {
                    Monitor.Enter(m_LockRecv_ESB, ref bCheck);
                    if (m_QueRecvMediaObj_ESB[m_nQueRecvIndex_ESB].Count < MAX_MEDIAQUEUE_SIZE)
                    {
                        m_QueRecvMediaObj_ESB[m_nQueRecvIndex_ESB].Enqueue(MediaObject);
                        m_RecvMediaEvent_ESB.Set();
                        m_RecvCount_ESB++;
                    }
                    else
                    {
                        m_RecvFailCount_ESB++;
                    }
                }
                finally
                {
                    if (bCheck) Monitor.Exit(m_LockRecv_ESB);
                }
            }
            catch (Exception ex)
            {
                m_RecvFailCount_ESB++;

                NVRUtil.OutputDebugString((int) DEBUG_FLAG_LEVEL.ERROR, this,
                    String.Format("[OnReceive_MediaObject] m_QueRecvMediaObj_ESB Error : {0}\n", ex.Message));
            }
        }

        
        /*  OnProccess_Rec()          */
        public void OnRecvMediaObjectProc_Rec()
		{
			// Swaps record buffers the same way as the playback sender. It then sends each drained
			// frame to the worker queue mapped to its media ID. Frames whose ID was never enabled,
			// or has been disabled, are discarded here.
			while (true)
			{
				MediaObj mediaObj;

				m_RecvMediaEvent_Rec.WaitOne();

                bool bCheck = false;
                try
                {
                    Monitor.Enter(m_LockRecv_Rec, ref bCheck);
                    m_nQueRecvIndex_Rec = 1 - m_nQueRecvIndex_Rec;
                }
                finally
                {
                    if (bCheck) Monitor.Exit(m_LockRecv_Rec);
                }             
				
				while (m_QueRecvMediaObj_Rec[1 - m_nQueRecvIndex_Rec].Count > 0)
				{
					mediaObj = m_QueRecvMediaObj_Rec[1 - m_nQueRecvIndex_Rec].Dequeue() as MediaObj;
                    if (mediaObj != null)
                    {
                        Int32 threadID = 0;
                        bool bFound;
                        // The dictionary lookup takes the same lock that the enable and disable
                        // paths use when they modify the map.
                        lock (m_MediaThreadDictionary) bFound = m_MediaThreadDictionary.TryGetValue(mediaObj.m_nMediaID, out threadID);
                        if (bFound == true)
                        {
                            bCheck = false;

                            try
                            {
                                Monitor.Enter(m_QueueSendOnMedia[threadID], ref bCheck);
                                m_QueueSendOnMedia[threadID].Enqueue(mediaObj);
                            }
                            finally
                            {
                                if (bCheck) Monitor.Exit(m_QueueSendOnMedia[threadID]);
                            }
                        }
                    }
				}
			}
		}

        /*  OnProccess_ESB()          */
        public void OnRecvMediaObjectProc_ESB()
        {
            // ESB frames skip the per-ID worker mapping. They are passed to the system sink in
            // arrival order on this thread, regardless of media ID.
            while (true)
            {
                MediaObj mediaObj;
              
                m_RecvMediaEvent_ESB.WaitOne();

                bool bCheck = false;
                try
                {
                    Monitor.Enter(m_LockRecv_ESB, ref bCheck);
                    m_nQueRecvIndex_ESB = 1 - m_nQueRecvIndex_ESB;
                }
                finally
                {
                    if (bCheck) Monitor.Exit(m_LockRecv_ESB);
                }


                while (m_QueRecvMediaObj_ESB[1 - m_nQueRecvIndex_ESB].Count > 0)
                {
                    mediaObj = m_QueRecvMediaObj_ESB[1 - m_nQueRecvIndex_ESB].Dequeue() as MediaObj;
                    if (mediaObj != null)
                    {
                        m_ISystemSink.OnMedia(mediaObj);
                    }
                }
            }
        }

        #endregion

        #endregion

        #region Etc

        // ENQUEUE
        public int EnqueueSendControlObj(BaseObj baseObj)
        {
            // Returns 1 when the object was queued. It returns 0 for a null object, before a
            // CONNECT request has marked the link connected, or when 640 objects are already
            // waiting.
            if (baseObj == null || !m_bConnected)
            {
                return 0;
            }

            bool bCheck = false;
            try
            {
                Monitor.Enter(m_QueSendControlObj, ref bCheck);
                if (m_QueSendControlObj.Count < MAX_CONTROLQUEUE_SIZE)
                {
                    m_QueSendControlObj.Enqueue(baseObj);
                    return 1;
                }
            }
            finally
            {
                if (bCheck) Monitor.Exit(m_QueSendControlObj);
            }

            return 0;
        }

        /// <summary>
        /// Installed as RecordMan's playback sender. It decodes the buffer into a MediaObj and
        /// queues it in the active playback buffer, then wakes the send thread. It returns 0 when
        /// decoding yields null or the buffer is full. It returns 1 otherwise, including after an
        /// exception has been logged.
        /// </summary>
        public int EnqueueSendMediaObj_Playback(byte[] buf, int bRetry)
        {
            MediaObj mediaObject = ObjectConvert.GetMediaObject(buf);
            if (mediaObject == null)
            {
                return 0;
            }

            try
            {
                bool bCheck = false;
                try
                {
                    Monitor.Enter(m_LockSend_Playback, ref bCheck);
                    if (m_QueSendMediaObj_Playback[m_nQueSendIndex_Playback].Count < MAX_MEDIAQUEUE_SIZE)
                    {
                        m_QueSendMediaObj_Playback[m_nQueSendIndex_Playback].Enqueue(mediaObject);
                        m_SendMediaEvent_Playback.Set();
                        m_SendCount_Playback++;
                    }
                    else
                    {
                        m_SendFailCount_Playback++;
                        return 0;
                    }
                }
                finally
                {
                    if (bCheck) Monitor.Exit(m_LockSend_Playback);
                }
            }
            catch (Exception ex)
            {
                m_SendFailCount_Playback++;

                NVRUtil.OutputDebugString((int) DEBUG_FLAG_LEVEL.ERROR, this,
                    String.Format("EnqueueSendMediaObj_Playback Error : {0}\n", ex.Message));
            }

            return 1;
        }

        /// <summary>
        /// Installed as RecordMan's backup sender and runs on the caller's thread. Sends are
        /// serialized by m_LockSend_Backup. The call returns 0 when decoding fails or the ESB media
        /// session is missing or disconnected. It returns 1 otherwise, even if the send itself
        /// failed without retry.
        /// </summary>
        public int SendMediaObj_Backup(byte[] buf, int bRetry)
        {
            MediaObj mediaObject = ObjectConvert.GetMediaObject(buf);
            if (mediaObject == null)
            {
                return 0;
            }

            try
            {
                bool bCheck = false;
                try
                {
                    Monitor.Enter(m_LockSend_Backup, ref bCheck);
                    bool bConnected = true;
                    // Retry 조건 :
                    //  1. Retry 설정되어 있는 경우
                    //  2. 실제 Send가 실패했을 경우 or Connect가 끊겼을 경우
                    Int32 iResult = 0;
                    // The loop repeats only while the send result is below 1, bRetry is nonzero,
                    // and the session still reports connected. Thread.Sleep(0) gives up the rest
                    // of the time slice between attempts. Without a session SendMedia returns -1
                    // and clears bConnected, which ends the loop at once.
                    do
                    {
                        Thread.Sleep(0);
                        iResult = SendMedia(mediaObject, ObjectConvert.MEDIA_SESSION_TYPE.ESB, ref bConnected);
                    }
                    while (iResult < 1 && (bRetry != 0 && bConnected != false));

                    if (!bConnected) return 0;
                }
                finally
                {
                    if (bCheck) Monitor.Exit(m_LockSend_Backup);
                }
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString((int) DEBUG_FLAG_LEVEL.ERROR, this, 
                    String.Format("SendMediaObj_Backup Error : {0}\n", ex.Message));
            }

            return 1;
        }

        // SEND
        private bool SendControl(BaseObj baseObj)
        {
            // Serializes the object and sends it on whichever control session the center holds
            // now. It returns false if no session exists or the send fails, and counts the outcome
            // either way.
            bool bSuccess = false;
            byte[] buf = ObjectConvert.GetSendData(baseObj);

            ControlSession ctrlSession = m_SessCenter.GetControlSession() as ControlSession;
            if (ctrlSession != null)
            {
                bSuccess = ctrlSession.Send(buf);
            }

            if (bSuccess)
            {
                m_SendCount_Control++;
            }
            else
            {
                m_SendFailCount_Control++;
            }

            return bSuccess;
        }

        /// <summary>
        /// Looks up the media session of the given type. It reports that session's IsConnected
        /// through bConnected and returns its Send result. Without a session it returns -1 and sets
        /// bConnected to false.
        /// </summary>
        private int SendMedia(BaseObj baseObj, ObjectConvert.MEDIA_SESSION_TYPE type, ref bool bConnected)
        {
            byte[] buf = ObjectConvert.GetSendData(baseObj);

            MediaSession mediaSession = m_SessCenter.GetMediaSession(type) as MediaSession;
            if (mediaSession != null)
            {
                bConnected = mediaSession.IsConnected;

                return mediaSession.Send(buf);
            }

            bConnected = false;
            return -1;
        }

        /// <summary>
        /// Worker loop for one worker index. It drains its queue with a locked dequeue per item,
        /// passes each frame to the system sink, and sleeps 1 ms when the queue is empty. The loop
        /// runs until isSendOnMediaThreadStop becomes true or the thread is aborted.
        /// </summary>
        private void SendMediaObjToRecordMan(Object _threadId)
        {
            Int32 threadId = (Int32)_threadId;
            MediaObj mediaObj = null;
            while (!isSendOnMediaThreadStop)
            {

                // Count is read without the lock. Only this worker dequeues from its queue, so a
                // non-zero count still leaves an item to take when the lock is held.
                while (m_QueueSendOnMedia[threadId].Count > 0)
                {
                    bool bCheck = false;
                    try
                    {
                        Monitor.Enter(m_QueueSendOnMedia[threadId], ref bCheck);
                        mediaObj = m_QueueSendOnMedia[threadId].Dequeue() as MediaObj;
                    }
                    finally
                    {
                        if (bCheck) Monitor.Exit(m_QueueSendOnMedia[threadId]);
                    }

                    if (mediaObj != null)
                    {
                        m_ISystemSink.OnMedia(mediaObj);
                    }
                }
                Thread.Sleep(1);
            }
        }
        #endregion


    }
}
