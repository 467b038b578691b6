/*
 * Frames BaseObj objects for the sessions and reads them back. GetSendData writes a 4-byte body
 * length followed by the BinaryFormatter bytes. CheckRecvPacket accepts a buffer once it holds at
 * least that many body bytes. GetRecvData and GetMediaObject deserialize such a buffer and give
 * null when it is short, unreadable or of another type.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using NetServerLib;
using CommonLib;
using CommonLib.Control;

namespace DllRecDataMan
{
    /// <summary>
    /// Packet format of every session: a 4-byte header with the body's length, then the object
    /// through BinaryFormatter.
    /// </summary>
    public static class ObjectConvert
    {
        public enum MEDIA_SESSION_TYPE { NONE, REALTIME, PLAYBACK, ESB }

        const int HEADER_SIZE = 4;

        public static bool CheckRecvPacket(RecvPacket packet)
        {
            byte[] buf = packet.Buffer;
            // Example: a header of 120 needs at least 124 bytes in the buffer; extra bytes after
            // the body still pass.
            return buf != null && buf.Length >= HEADER_SIZE && buf.Length - HEADER_SIZE >= BitConverter.ToInt32(buf, 0);
        }

        public static byte[] GetSendData(BaseObj baseObj)
        {
            MemoryStream stream = new MemoryStream();
            stream.Write(new byte[HEADER_SIZE], 0, HEADER_SIZE);
            new BinaryFormatter().Serialize(stream, baseObj);
            byte[] buf = stream.ToArray();
            // The length is written only now that it is known: a 300-byte array gets a header of
            // 296.
            BitConverter.GetBytes(buf.Length - HEADER_SIZE).CopyTo(buf, 0);
            return buf;
        }

        public static BaseObj GetRecvData(RecvPacket packet)
        {
            if (!CheckRecvPacket(packet))
            {
                return null;
            }
            try
            {
                int nLength = BitConverter.ToInt32(packet.Buffer, 0);
                // Only the nLength body bytes are read, so any bytes after the body are ignored.
                return new BinaryFormatter().Deserialize(new MemoryStream(packet.Buffer, HEADER_SIZE, nLength)) as BaseObj;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static MediaObj GetMediaObject(byte[] buf)
        {
            return GetRecvData(new RecvPacket(buf)) as MediaObj;
        }
    }

    /// <summary>
    /// Asked by a new media session; the peer answers with its type.
    /// </summary>
    [Serializable]
    public class ReqMediaType : BaseObj
    {
        public ObjectConvert.MEDIA_SESSION_TYPE MediaSessType { get; set; }
    }

    public class MediaTypeException : Exception
    {
        public MediaTypeException(string message) : base(message)
        {
        }
    }
}
