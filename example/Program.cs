/*
 * Hosts RecDataMan in a console, with SystemMan playing the system manager and printing each
 * request, response, event and media object that reaches it. Main links the two managers both ways
 * before the service starts. RecDataMan takes a SystemInput that passes responses, events and
 * media on to the SystemMan. The SystemMan takes each input listed in RecDataMan's m_lstInput
 * through its own SystemSink, which passes requests on to SystemMan.Request. Console lines then
 * pause or continue the service until an empty line or the end of input stops it.
 */
using System;
using CommonLib;
using CommonLib.IManager;
using DllRecDataMan;

namespace Host
{
    /// <summary>
    /// Does the service host's part: joins RecDataMan to a system manager of its own that prints
    /// what reaches it, and starts, pauses, continues and stops the service from the console.
    /// </summary>
    class Program
    {
        static void Main()
        {
            SystemMan systemMan = new SystemMan();
            RecDataMan recDataMan = RecDataMan.GetInstance();
            recDataMan.AcceptInput(new SystemInput(systemMan));
            // Runs after RecDataMan has accepted the SystemInput and before StartService, so every
            // input RecDataMan lists at this point is joined to a sink before the service starts.
            foreach (IManInput input in recDataMan.m_lstInput)
            {
                systemMan.AcceptInput(input);
            }
            recDataMan.StartService();
            Console.WriteLine("Listening: control port {0}, media port {1}. Type pause, continue, or an empty line to stop.",
                DEF_NETWORK.DEFAULT_CONTROL_RECORD_PORT, DEF_NETWORK.DEFAULT_MEDIA_RECORD_PORT);

            string line;
            // ReadLine gives null at the end of input, so a closed console stops the service the
            // same way an empty line does.
            while (!String.IsNullOrEmpty(line = Console.ReadLine()))
            {
                // The commands are matched case-sensitively, and any other text is ignored.
                if (line == "pause") recDataMan.PauseService();
                else if (line == "continue") recDataMan.ContinueService();
            }
            recDataMan.StopService();
        }
    }

    class SystemMan : BaseMan
    {
        public SystemMan() { m_nManType = MAN_TYPE.SYSTEM; }

        public override int StartService() { return 0; }
        public override int StopService() { return 0; }
        public override int PauseService() { return 0; }
        public override int ContinueService() { return 0; }

        /// <summary>
        /// Each call makes a new sink and registers it before linking it to the input, so one
        /// SystemMan can serve several inputs, each through its own sink; the result is whatever
        /// the sink's AcceptInput returns.
        /// </summary>
        public override int AcceptInput(IManInput Input)
        {
            SystemSink sink = new SystemSink(this);
            AddInputSink(sink);
            return sink.AcceptInput(Input);
        }

        /// <summary>
        /// Enum values print by name, so a LOGIN request with no data items prints as "[SYSTEM]
        /// Request: LOGIN data 0".
        /// </summary>
        public override int Request(RequestObj ReqObj) { return Print("Request", ReqObj.m_nCommand + " data " + ReqObj.m_lstData.Count); }
        public override int OnResponse(RequestObj ResObj) { return Print("Response", ResObj.m_nCommand + " data " + ResObj.m_lstData.Count); }
        public override int OnEvent(EventObj EvtObj) { return Print("Event", EvtObj.m_nCommand); }
        public override int OnMedia(MediaObj MedObj) { return Print("Media", "ID " + MedObj.m_nMediaID + " " + MedObj.m_nStreamType); }

        static int Print(string strKind, object what)
        {
            Console.WriteLine("[SYSTEM] {0}: {1}", strKind, what);
            return 0;
        }
    }

    /// <summary>
    /// What the SystemMan offers RecDataMan: it is marked as going from SYSTEM to REC and passes
    /// responses, events and media on to the SystemMan's print handlers.
    /// </summary>
    class SystemInput : IManInput
    {
        public SystemInput(BaseMan baseMan)
        {
            m_nManType = MAN_TYPE.SYSTEM;
            m_nDestManType = MAN_TYPE.REC;
            m_BaseMan = baseMan;
        }

        public override int OnResponse(RequestObj ResObj) { return m_BaseMan.OnResponse(ResObj); }
        public override int OnEvent(EventObj EvtObj) { return m_BaseMan.OnEvent(EvtObj); }
        public override int OnMedia(MediaObj MedObj) { return m_BaseMan.OnMedia(MedObj); }
    }

    /// <summary>
    /// The SystemMan's receiving side for one of RecDataMan's inputs; requests that arrive through
    /// it go to SystemMan.Request and are printed.
    /// </summary>
    class SystemSink : IManInputSink
    {
        public SystemSink(BaseMan baseMan)
        {
            m_nManType = MAN_TYPE.SYSTEM;
            m_nDestManType = MAN_TYPE.REC;
            m_BaseMan = baseMan;
        }

        public override int Request(RequestObj ReqObj) { return m_BaseMan.Request(ReqObj); }
    }
}
