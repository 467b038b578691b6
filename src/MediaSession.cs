/*
 * A socket session first agrees a media type with its peer, then hands every other decoded object
 * to the owning RecDataMan. On connect, a session with no type yet sends a ReqMediaType request.
 * An incoming ReqMediaType sets the type. The type also chooses how Send delivers: REALTIME sends
 * synchronously, and any other type queues through BeginSend.
 */
using System;
using System.Net.Sockets;
using NetServerLib;
using NetServerLib.Define;
using CommonLib.Control;

namespace DllRecDataMan
{
    public class MediaSession : BaseSession
    {
        RecDataMan m_BaseMan;
        /// <summary>
        /// Starts as NONE unless set through MediaSessType before connecting.
        /// </summary>
        ObjectConvert.MEDIA_SESSION_TYPE m_sessType;

        public RecDataMan RecordMan { get { return m_BaseMan; } }
        public ObjectConvert.MEDIA_SESSION_TYPE MediaSessType
        {
            get 
            {
                return m_sessType;
            }
            set
            {
                m_sessType = value;
            }
        }

        public MediaSession(RecDataMan baseMan, Socket Sock)
            : base(Sock)
        {
            m_BaseMan = baseMan;
        }
        ~MediaSession()
        {
        }

        #region OVERRIDE_BASE_SESSION
        protected override bool IsDoneRecvPacket(RecvPacket packet)
        {
            return ObjectConvert.CheckRecvPacket(packet);
        }

        public override void OnConnected(int nErrCode, object state)
        {
            // Both socket buffers are set to 128 KB, which is 1024 × 128 = 131072 bytes.
            nSendSockBufferSize = 1024 * 128;
            nRecvSockBufferSize = 1024 * 128;
            // The type request goes out only while the type is still NONE. Because the type is
            // NONE at this point, Send takes the BeginSend path for it.
            if (m_sessType == ObjectConvert.MEDIA_SESSION_TYPE.NONE)
            {
                ReqMediaType reqMediaType = new ReqMediaType();
                byte[] sendBuffer = ObjectConvert.GetSendData(reqMediaType);
                Send(sendBuffer);
            }
        }
        public override void OnDisConnected()
        {
        }

        public override void OnReceived(RecvPacket packet)
        {
            BaseObj retObj = ObjectConvert.GetRecvData(packet);
            // This is an exact type match, so objects of any subclass of ReqMediaType fall through
            // to RecordMan instead. A null result also falls through.
            if (retObj != null && retObj.GetType() == typeof(ReqMediaType))
            {
                ReqMediaType reqMdType = retObj as ReqMediaType;
                // A reply carrying NONE throws instead of leaving the session untyped.
                if (reqMdType == null || reqMdType.MediaSessType == ObjectConvert.MEDIA_SESSION_TYPE.NONE)
                {
                    throw new MediaTypeException("MediaSessType is None. Please set another value.");
                }
                m_sessType = reqMdType.MediaSessType;
                NVRUtil.OutputDebugString(DebugLevel.DEBUG_LEVEL_5, this, String.Format("---------------- OnReceived MediaSession Type : [{0}]", m_sessType));
            }
            else
            {
                if (RecordMan != null)
                {
                    RecordMan.OnReceive_MediaObject(retObj);
                }
            }
        }

        /// <summary>
        /// Returns the synchronous byte count for REALTIME. For other types it returns
        /// buffer.Length if BeginSend accepts the packet, or -1 if it refuses.
        /// </summary>
        public int Send(byte[] buffer)
        {
            SendPacket sndpkt = new SendPacket(Client, buffer);
            if (m_sessType == ObjectConvert.MEDIA_SESSION_TYPE.REALTIME)
            {
                return Send(sndpkt);
            }
            else
            {
                if (BeginSend(sndpkt))
                {
                    return buffer.Length;
                }
                return -1;
            }
        }

        public override void OnSent(SendPacket packet)
        {
        }

        public override void OnBlockSendBuffer()
        {
            NVRUtil.OutputDebugString(DebugLevel.DEBUG_LEVEL_5, this, "==================== OnBlockSendBuffer()");
        }
        #endregion
    }
}
