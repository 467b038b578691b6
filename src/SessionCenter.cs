/*
 * A thin facade over one NetServerMan, created in the constructor, that passes on service
 * lifecycle, listening, acceptor and session calls and returns their int results unchanged. On top
 * of that it adds queries by session type: deleting all sessions of a type, deleting every control
 * session except one, finding the single control session, and finding a media session by its media
 * type. Lock and Unlock pass straight through to the server manager.
 */
using System;
using System.Collections.Generic;
using NetServerLib;


namespace DllRecDataMan
{
    public class SessionCenter
    {
        protected NetServerMan m_ServerMan;

        public SessionCenter()
        {
            m_ServerMan = new NetServerMan();            
        }

        ~SessionCenter()
        {
        }

        public int StartService()
        {
            return m_ServerMan.Start();
        }

        public int PauseService()
        {
            return m_ServerMan.Pause();
        }

        public int ContinueService()
        {
            return m_ServerMan.Continue();
        }

        public int StopService()
        {
            return m_ServerMan.Stop();
        }

        public int StartListen()
        {
            return m_ServerMan.StartListen();
        }

        public int StopListen()
        {
            return m_ServerMan.StopListen();
        }

        public void AddAcceptor(BaseAcceptor newAcceptor)
        {
            m_ServerMan.AddAcceptor(newAcceptor);
        }

        public void DeleteAcceptorAll()
        {
            m_ServerMan.DeleteAcceptorAll();
        }

        public BaseSession GetSession(uint nSessID)
        {
            return m_ServerMan.GetSession(nSessID);
        }

        public void DeleteSession(uint nSessID)
        {
            m_ServerMan.DeleteSession(nSessID);
        }

        public void DeleteSessionAll()
        {
            m_ServerMan.DeleteSessionAll();
        }

        /// <summary>
        /// Each session that GetSessionListWithType returns for SessType is deleted by its id, one
        /// at a time.
        /// </summary>
        public void DeleteSession(Type SessType)
        {
            List<BaseSession> sessList = m_ServerMan.GetSessionListWithType(SessType);
            foreach (BaseSession sess in sessList)
                m_ServerMan.DeleteSession(sess.nSessID);
        }

        /// <summary>
        /// Only ControlSession instances are considered, so media sessions are never deleted here,
        /// whatever their id.
        /// </summary>
        public void DeleteSessionAllWithoutCertainSessionID(uint nSessID)
        {
            List<BaseSession> sessList = m_ServerMan.GetSessionListWithType(typeof(ControlSession));

            foreach (BaseSession sess in sessList)
            {
                if (sess.nSessID != nSessID)
                    m_ServerMan.DeleteSession(sess.nSessID);
            }
        }

        public BaseSession GetControlSession()
        {
            List<BaseSession> sessList = m_ServerMan.GetSessionListWithType(typeof(ControlSession));
            // A single control session is returned only when exactly one exists. With zero or with
            // two or more, for example two connected clients, the result is null.
            if (sessList.Count == 1)
            {
                return sessList[0];
            }
            else
            {
                return null;
            }
            
        }

        public BaseSession GetMediaSession(ObjectConvert.MEDIA_SESSION_TYPE type)
        {
            List<BaseSession> sessList = m_ServerMan.GetSessionListWithType(typeof(MediaSession));

            // The loop casts each listed session to MediaSession and returns the first one whose
            // MediaSessType matches. It returns null if none does.
            foreach (MediaSession sess in sessList)
            {
                if (sess.MediaSessType == type)
                    return sess;
            }

            return null;
        }

        /// <summary>
        /// Callers must pair each Lock with an Unlock, because both only forward to the
        /// NetServerMan.
        /// </summary>
        public void Lock()
        {
            m_ServerMan.Lock();
        }

        public void Unlock()
        {
            m_ServerMan.Unlock();
        }
    }
}
