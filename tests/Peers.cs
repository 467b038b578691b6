/*
 * Test support for the recording service. A shared fixture wires a recording system manager and
 * the service's manager to each other, starts the service, and opens playback and ESB media
 * connections over loopback TCP. The fake manager logs every request, response, event and media
 * object it receives, so tests can poll for them with WaitFor. Peer frames packets as a 4-byte
 * length header plus a body and decodes them with ObjectConvert. A custom orderer runs test cases
 * sorted by method name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;
using DllRecDataMan;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests
{
    /// <summary>The host's part: a system manager of the test's own, joined and started once.</summary>
    public class ServiceFixture : IDisposable
    {
        public readonly SystemMan System = new SystemMan();
        public readonly RecDataMan Rec = RecDataMan.GetInstance();
        public readonly Peer Playback;
        public readonly Peer Esb;

        public ServiceFixture()
        {
            // Rec is given a SystemInput over System, so the responses, events and media it passes
            // to that input reach System's log.
            Rec.AcceptInput(new SystemInput(System, MAN_TYPE.SYSTEM));
            // Every input Rec holds is handed back to System, which passes each one through a new
            // SystemSink; all this wiring is done before StartService.
            foreach (IManInput input in Rec.m_lstInput) System.AcceptInput(input);
            Rec.StartService();
            // The media peers connect only after the service has started, since they need its
            // media port to be listening.
            Playback = Peer.Media(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK);
            Esb = Peer.Media(ObjectConvert.MEDIA_SESSION_TYPE.ESB);
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            // The peers close before the service stops.
            Playback.Dispose();
            Esb.Dispose();
            Rec.StopService();
        }
    }

    public class SystemMan : BaseMan
    {
        /// <summary>
        /// Each callback appends a (kind, object) pair under the list's lock; nothing here removes
        /// entries, so WaitFor sees everything since the fixture was built.
        /// </summary>
        readonly List<Tuple<string, object>> m_lstSeen = new List<Tuple<string, object>>();

        public override int StartService() { return 0; }
        public override int StopService() { return 0; }
        public override int PauseService() { return 0; }
        public override int ContinueService() { return 0; }

        public override int AcceptInput(IManInput Input)
        {
            return new SystemSink(this).AcceptInput(Input);
        }

        public override int Request(RequestObj ReqObj) { return Seen("Request", ReqObj); }
        public override int OnResponse(RequestObj ResObj) { return Seen("OnResponse", ResObj); }
        public override int OnEvent(EventObj EvtObj) { return Seen("OnEvent", EvtObj); }
        public override int OnMedia(MediaObj MedObj) { return Seen("OnMedia", MedObj); }

        int Seen(string strKind, object obj)
        {
            lock (m_lstSeen) m_lstSeen.Add(Tuple.Create(strKind, obj));
            return 0;
        }

        /// <summary>The objects of the kind that match, once nCount of them have come or the
        /// wait is over.</summary>
        public List<T> WaitFor<T>(string strKind, Func<T, bool> match, int nCount = 1, int nWaitMs = 5000)
        {
            // Polls every 20 ms until nCount matches exist or the deadline passes. After the
            // deadline it returns whatever matched, so with nCount 2 and one match after 5000 ms
            // the list has one item; callers must check the count.
            for (DateTime end = DateTime.Now.AddMilliseconds(nWaitMs); ; Thread.Sleep(20))
            {
                List<T> found;
                // Filters by kind string, then by type T, then by match, taking a snapshot while
                // the lock is held.
                lock (m_lstSeen) found = m_lstSeen.Where(s => s.Item1 == strKind).Select(s => s.Item2).OfType<T>().Where(match).ToList();
                if (found.Count >= nCount || DateTime.Now > end) return found;
            }
        }
    }

    public class SystemInput : IManInput
    {
        public SystemInput(BaseMan baseMan, MAN_TYPE nManType)
        {
            m_nManType = nManType;
            m_BaseMan = baseMan;
        }

        public override int OnResponse(RequestObj ResObj) { return m_BaseMan.OnResponse(ResObj); }
        public override int OnEvent(EventObj EvtObj) { return m_BaseMan.OnEvent(EvtObj); }
        public override int OnMedia(MediaObj MedObj) { return m_BaseMan.OnMedia(MedObj); }
    }

    class SystemSink : IManInputSink
    {
        public SystemSink(BaseMan baseMan) { m_BaseMan = baseMan; }

        public override int Request(RequestObj ReqObj) { return m_BaseMan.Request(ReqObj); }
    }

    /// <summary>A client of the service on 127.0.0.1 that sends and reads ObjectConvert's packets.</summary>
    public class Peer : IDisposable
    {
        readonly TcpClient m_Client;
        readonly NetworkStream m_Stream;

        public Peer(int nPort)
        {
            m_Client = new TcpClient("127.0.0.1", nPort);
            m_Stream = m_Client.GetStream();
            // A read that waits longer than 5 seconds throws instead of blocking the test forever.
            m_Stream.ReadTimeout = 5000;
        }

        /// <summary>A control client that has logged in, so that it is the one control session.</summary>
        public static Peer Control()
        {
            Peer peer = new Peer(DEF_NETWORK.DEFAULT_CONTROL_RECORD_PORT);
            peer.Send(new RequestObj { m_nCommand = REQ_TYPE.LOGIN });
            // Packets other than the LOGIN reply are read and dropped.
            peer.ReadUntil<RequestObj>(r => r.m_nCommand == REQ_TYPE.LOGIN);
            return peer;
        }

        public static Peer Media(ObjectConvert.MEDIA_SESSION_TYPE type)
        {
            Peer peer = new Peer(DEF_NETWORK.DEFAULT_MEDIA_RECORD_PORT);
            // The service speaks first on the media port with a ReqMediaType; the peer checks for
            // it and answers with its own session type.
            Assert.IsType<ReqMediaType>(peer.Read());
            peer.Send(new ReqMediaType { MediaSessType = type });
            return peer;
        }

        public void Send(BaseObj obj)
        {
            Write(ObjectConvert.GetSendData(obj));
        }

        public void Write(byte[] data)
        {
            m_Stream.Write(data, 0, data.Length);
        }

        /// <summary>The next object, or null when the service closed the connection.</summary>
        public BaseObj Read()
        {
            byte[] header = ReadBytes(4);
            if (header == null) return null;
            // BitConverter uses the machine's byte order. Header and body are joined again because
            // RecvPacket takes the whole packet.
            byte[] body = ReadBytes(BitConverter.ToInt32(header, 0));
            return ObjectConvert.GetRecvData(new NetServerLib.RecvPacket(header.Concat(body).ToArray()));
        }

        public T ReadUntil<T>(Func<T, bool> match) where T : BaseObj
        {
            while (true)
            {
                BaseObj obj = Read();
                Assert.NotNull(obj);
                // Objects that are not T, or that fail match, are skipped. Close of the connection
                // fails the test through Assert.NotNull.
                if (obj is T && match((T)obj)) return (T)obj;
            }
        }

        byte[] ReadBytes(int nCount)
        {
            byte[] buf = new byte[nCount];
            // Stream.Read may return fewer bytes than asked, so the loop keeps reading. For nCount
            // 4, a read of 3 is followed by a read of 1. A read of 0 means the connection closed,
            // which gives null.
            for (int nDone = 0, nRead; nDone < nCount; nDone += nRead)
            {
                nRead = m_Stream.Read(buf, nDone, nCount - nDone);
                if (nRead == 0) return null;
            }
            return buf;
        }

        public void Dispose()
        {
            m_Client.Close();
        }
    }

    /// <summary>Runs a class's tests in the order of their names: job 4 needs the time before CONNECT.</summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name);
        }
    }
}
