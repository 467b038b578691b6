/*
 * A socket session for control traffic to a RecDataMan. It checks each incoming packet with
 * ObjectConvert.CheckRecvPacket, sets 64 KB socket buffers when connected, and hands each received
 * packet to the owning manager together with this session's id. Send wraps raw bytes in a
 * SendPacket for the base class to send asynchronously.
 */
using System.Net.Sockets;
using NetServerLib;
using CommonLib;


namespace DllRecDataMan
{
    public class ControlSession : NetServerLib.BaseSession
    {
        private RecDataMan m_BaseMan;

        public RecDataMan RecordMan
        {
            get { return m_BaseMan; }
        }

        public ControlSession(RecDataMan baseMan, Socket Sock)
            : base(Sock)
        {
            m_BaseMan = baseMan;
        }

        ~ControlSession()
        {
        }

        /// <summary>
        /// The packet check is delegated entirely to ObjectConvert.CheckRecvPacket, so the framing
        /// rules live there.
        /// </summary>
        protected override bool IsDoneRecvPacket(RecvPacket packet)
        {
            return ObjectConvert.CheckRecvPacket(packet);
        }

        public override void OnConnected(int nErrCode, object state)
        {
            // Both buffers are set to 64 * 1024 = 65536 bytes.
            nSendSockBufferSize = 64 * 1024;
            nRecvSockBufferSize = 64 * 1024;
        }

        public override void OnDisConnected()
        {
        }

        public override void OnReceived(RecvPacket packet)
        {
            // If the session was built with a null manager, received packets are silently dropped.
            if (RecordMan != null)
            {
                RecordMan.OnReceive_ControlObject(packet, nSessID);
            }
        }

        public bool Send(byte[] buffer)
        {
            // The result is BeginSend's, so false comes back to the caller and is not raised as an
            // exception.
            SendPacket sendPacket = new SendPacket(Client, buffer);
            return BeginSend(sendPacket);
        }

        public override void OnSent(SendPacket packet)
        {
        }

        public override void OnBlockSendBuffer()
        {
        }
    }
}
