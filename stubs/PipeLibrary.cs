// Stand-in for PipeLibrary: a named-pipe client that writes one message to a listening pipe, and
// the BinaryFormatter bytes of an object. The WatchDog that listens is another program.
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;

namespace PipeLibrary
{
    public enum PipeErrCode { Success, Failure }

    public static class SolralixPipe
    {
        public static PipeErrCode Send(string strPipeName, byte[] data, int nTimeoutMs)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", strPipeName, PipeDirection.Out))
                {
                    pipe.Connect(nTimeoutMs);
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();
                }
                return PipeErrCode.Success;
            }
            catch (Exception)
            {
                return PipeErrCode.Failure;
            }
        }
    }

    public static class PipeUtility
    {
        public static class ObjectManager
        {
            public static byte[] ObjectToBytes(object obj)
            {
                MemoryStream stream = new MemoryStream();
                new BinaryFormatter().Serialize(stream, obj);
                return stream.ToArray();
            }
        }
    }
}
