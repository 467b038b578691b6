/*
 * Listens for connections and turns each accepted socket into a session. The session class is the
 * SessionType given at construction, either ControlSession or MediaSession, and both share the
 * same RecDataMan. Each new session gets a queue limit and is registered with the acceptor before
 * its own OnAccepted runs.
 */
using System;
using System.Net.Sockets;
using NetServerLib;
using CommonLib.Control;


namespace DllRecDataMan
{
    public class RecordAcceptor : BaseAcceptor
    {
        RecDataMan m_BaseMan;

        public RecordAcceptor(RecDataMan baseMan, Type SessionType, PROTOCOL_TYPE nPtclType, String strListenAddress, int nPort)
           : base(SessionType, nPtclType, strListenAddress, nPort)
        {
            m_BaseMan = baseMan;
        }

        public RecordAcceptor(RecDataMan baseMan, Type SessionType, PROTOCOL_TYPE nPtclType, int nPort)
            : base(SessionType, nPtclType, nPort)
        {
            m_BaseMan = baseMan;
        }


        protected override void OnAccepted(AcceptInfo Info)
        {
            try
            {
                BaseSession newSession = null;
                // Only exact type matches are handled, so any other SessionType leaves newSession
                // null, and the socket is neither registered nor started.
                if (SessionType == typeof(ControlSession))
                {
                    newSession = new ControlSession(m_BaseMan, Info.m_Client);
                }
                else if (SessionType == typeof(MediaSession))
                {
                    newSession = new MediaSession(m_BaseMan, Info.m_Client);
                }

                if (newSession != null)
                {
                    // The queue limit of 2560 applies to control and media sessions alike.
                    newSession.nMaxQueueCount = 2560;
                    // The session is added before OnAccepted, so it is already in the session list
                    // when its start-up code runs.
                    AddSession(newSession);
                    newSession.OnAccepted();
                }
            }
            catch (Exception ex)
            {
                // The exception message and this method's location are logged, and the exception
                // is swallowed so it does not leave OnAccepted.
                NVRUtil.OutputDebugString(2, this, ex.Message + "\n" + "->RecordAcceptor::OnAccepted에서 예외발생!");
            }            
        }
    }
}
