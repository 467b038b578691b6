// Stand-in for NetServerLib, the TCP server library that the sessions, acceptors and SessionCenter
// stand on: real sockets, one receive thread a session, a send queue a session, one accept thread
// an acceptor.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetServerLib
{
    public enum PROTOCOL_TYPE { TCP }

    public class RecvPacket
    {
        public byte[] Buffer;

        public RecvPacket(byte[] buffer)
        {
            Buffer = buffer;
        }
    }

    public class SendPacket
    {
        public Socket Client;
        public byte[] Buffer;

        public SendPacket(Socket client, byte[] buffer)
        {
            Client = client;
            Buffer = buffer;
        }
    }

    public class AcceptInfo
    {
        public Socket m_Client;
    }

    public abstract class BaseSession
    {
        public Socket Client { get; private set; }
        public uint nSessID;
        public bool IsConnected { get; private set; }
        public int nSendSockBufferSize;
        public int nRecvSockBufferSize;
        public int nMaxQueueCount = int.MaxValue;

        internal NetServerMan m_Server;
        readonly Queue<SendPacket> m_SendQueue = new Queue<SendPacket>();

        protected BaseSession(Socket sock)
        {
            Client = sock;
        }

        protected abstract bool IsDoneRecvPacket(RecvPacket packet);
        public abstract void OnConnected(int nErrCode, object state);
        public abstract void OnDisConnected();
        public abstract void OnReceived(RecvPacket packet);
        public abstract void OnSent(SendPacket packet);
        public abstract void OnBlockSendBuffer();

        public void OnAccepted()
        {
            IsConnected = true;
            OnConnected(0, null);
            if (nSendSockBufferSize > 0) Client.SendBufferSize = nSendSockBufferSize;
            if (nRecvSockBufferSize > 0) Client.ReceiveBufferSize = nRecvSockBufferSize;
            new Thread(ReceiveProc) { IsBackground = true }.Start();
        }

        /// <summary>Queues the packet; a pool thread sends the queue in order.</summary>
        public bool BeginSend(SendPacket packet)
        {
            lock (m_SendQueue)
            {
                if (!IsConnected) return false;
                if (m_SendQueue.Count >= nMaxQueueCount)
                {
                    OnBlockSendBuffer();
                    return false;
                }
                m_SendQueue.Enqueue(packet);
                if (m_SendQueue.Count == 1) ThreadPool.QueueUserWorkItem(SendQueueProc);
            }
            return true;
        }

        public int Send(SendPacket packet)
        {
            try
            {
                return packet.Client.Send(packet.Buffer);
            }
            catch (Exception)
            {
                Close();
                return -1;
            }
        }

        void SendQueueProc(object state)
        {
            while (true)
            {
                SendPacket packet;
                lock (m_SendQueue)
                {
                    if (m_SendQueue.Count == 0) return;
                    packet = m_SendQueue.Peek();
                }
                if (Send(packet) < 0) return;
                OnSent(packet);
                lock (m_SendQueue)
                {
                    if (m_SendQueue.Count == 0) return;
                    m_SendQueue.Dequeue();
                    if (m_SendQueue.Count == 0) return;
                }
            }
        }

        void ReceiveProc()
        {
            byte[] readBuf = new byte[64 * 1024];
            byte[] pending = new byte[0];
            try
            {
                int nRead;
                while ((nRead = Client.Receive(readBuf)) > 0)
                {
                    byte[] joined = new byte[pending.Length + nRead];
                    Array.Copy(pending, joined, pending.Length);
                    Array.Copy(readBuf, 0, joined, pending.Length, nRead);
                    pending = joined;

                    int nLength;
                    while ((nLength = WholePacketLength(pending)) > 0)
                    {
                        OnReceived(new RecvPacket(Slice(pending, 0, nLength)));
                        pending = Slice(pending, nLength, pending.Length - nLength);
                    }
                }
            }
            catch (Exception ex)
            {
                if (IsConnected) Console.WriteLine("[NetServerLib] session {0} closed: {1}", nSessID, ex.Message);
            }
            Close();
        }

        /// <summary>
        /// The length of the shortest start of the bytes that IsDoneRecvPacket judges whole, or 0
        /// when no start is.
        /// </summary>
        int WholePacketLength(byte[] data)
        {
            if (data.Length == 0 || !IsDoneRecvPacket(new RecvPacket(data))) return 0;
            int nLow = 1, nHigh = data.Length;
            while (nLow < nHigh)
            {
                int nMid = nLow + (nHigh - nLow) / 2;
                if (IsDoneRecvPacket(new RecvPacket(Slice(data, 0, nMid)))) nHigh = nMid;
                else nLow = nMid + 1;
            }
            return nLow;
        }

        static byte[] Slice(byte[] data, int nOffset, int nLength)
        {
            byte[] part = new byte[nLength];
            Array.Copy(data, nOffset, part, 0, nLength);
            return part;
        }

        internal void Close()
        {
            bool bWasConnected;
            lock (m_SendQueue)
            {
                bWasConnected = IsConnected;
                IsConnected = false;
                m_SendQueue.Clear();
            }
            try { Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            Client.Close();
            if (m_Server != null) m_Server.RemoveSession(this);
            if (bWasConnected) OnDisConnected();
        }
    }

    public abstract class BaseAcceptor
    {
        public Type SessionType { get; private set; }

        internal NetServerMan m_Server;
        readonly IPAddress m_Address;
        readonly int m_nPort;
        TcpListener m_Listener;

        protected BaseAcceptor(Type SessionType, PROTOCOL_TYPE nPtclType, string strListenAddress, int nPort)
        {
            this.SessionType = SessionType;
            m_Address = IPAddress.Parse(strListenAddress);
            m_nPort = nPort;
        }

        protected BaseAcceptor(Type SessionType, PROTOCOL_TYPE nPtclType, int nPort)
            : this(SessionType, nPtclType, IPAddress.Any.ToString(), nPort)
        {
        }

        protected abstract void OnAccepted(AcceptInfo Info);

        protected void AddSession(BaseSession session)
        {
            m_Server.AddSession(session);
        }

        internal void Start()
        {
            lock (this)
            {
                if (m_Listener != null) return;
                m_Listener = new TcpListener(m_Address, m_nPort);
                m_Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                m_Listener.Start();
                new Thread(AcceptProc) { IsBackground = true }.Start(m_Listener);
            }
        }

        internal void Stop()
        {
            lock (this)
            {
                if (m_Listener == null) return;
                m_Listener.Stop();
                m_Listener = null;
            }
        }

        void AcceptProc(object listener)
        {
            try
            {
                while (true)
                {
                    OnAccepted(new AcceptInfo { m_Client = ((TcpListener)listener).AcceptSocket() });
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }
    }

    public class NetServerMan
    {
        readonly List<BaseAcceptor> m_lstAcceptor = new List<BaseAcceptor>();
        readonly List<BaseSession> m_lstSession = new List<BaseSession>();
        uint m_nLastSessID;
        bool m_bStarted;

        public int Start()
        {
            m_bStarted = true;
            return StartListen();
        }

        public int Pause()
        {
            return StopListen();
        }

        public int Continue()
        {
            return StartListen();
        }

        public int Stop()
        {
            m_bStarted = false;
            DeleteAcceptorAll();
            DeleteSessionAll();
            return 0;
        }

        public int StartListen()
        {
            lock (m_lstAcceptor)
            {
                foreach (BaseAcceptor acceptor in m_lstAcceptor) acceptor.Start();
            }
            return 0;
        }

        public int StopListen()
        {
            lock (m_lstAcceptor)
            {
                foreach (BaseAcceptor acceptor in m_lstAcceptor) acceptor.Stop();
            }
            return 0;
        }

        public void AddAcceptor(BaseAcceptor newAcceptor)
        {
            lock (m_lstAcceptor)
            {
                newAcceptor.m_Server = this;
                m_lstAcceptor.Add(newAcceptor);
                if (m_bStarted) newAcceptor.Start();
            }
        }

        public void DeleteAcceptorAll()
        {
            lock (m_lstAcceptor)
            {
                StopListen();
                m_lstAcceptor.Clear();
            }
        }

        internal void AddSession(BaseSession session)
        {
            lock (m_lstSession)
            {
                session.m_Server = this;
                session.nSessID = ++m_nLastSessID;
                m_lstSession.Add(session);
            }
        }

        internal void RemoveSession(BaseSession session)
        {
            lock (m_lstSession)
            {
                m_lstSession.Remove(session);
            }
        }

        public BaseSession GetSession(uint nSessID)
        {
            lock (m_lstSession)
            {
                return m_lstSession.Find(s => s.nSessID == nSessID);
            }
        }

        public void DeleteSession(uint nSessID)
        {
            BaseSession session = GetSession(nSessID);
            if (session != null) session.Close();
        }

        public void DeleteSessionAll()
        {
            List<BaseSession> sessList;
            lock (m_lstSession)
            {
                sessList = new List<BaseSession>(m_lstSession);
            }
            foreach (BaseSession session in sessList) session.Close();
        }

        public List<BaseSession> GetSessionListWithType(Type SessType)
        {
            lock (m_lstSession)
            {
                return m_lstSession.FindAll(s => s.GetType() == SessType);
            }
        }

        public void Lock()
        {
            Monitor.Enter(m_lstSession);
        }

        public void Unlock()
        {
            Monitor.Exit(m_lstSession);
        }
    }
}

namespace NetServerLib.Define
{
    public static class DebugLevel
    {
        public const int DEBUG_LEVEL_5 = 5;
    }
}
