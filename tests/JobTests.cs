/*
 * Drives a running RecDataMan end to end through ServiceFixture, which all facts of the class
 * share. The fixture exposes Rec, which takes the service calls; System, whose recorded calls the
 * facts search; and the Playback and Esb media peers. Facts talk to the service over TCP on the
 * DEF_NETWORK ports, call the send delegates held by RecordMan, and listen on the WatchDog named
 * pipe. Each fact then checks what came back to a peer or what System recorded. The facts share
 * this state and run in the order set by the Tests.ByName orderer, and Job13 disposes the shared
 * Esb peer.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.Control;
using CommonLib.Event;
using CommonLib.Service;
using CommonLib.Units;
using DllRecDataMan;
using DllRecordMan;
using NetServerLib;
using Xunit;

namespace Tests
{
    [TestCaseOrderer("Tests.ByName", "Tests")]
    public class JobTests : IClassFixture<ServiceFixture>
    {
        readonly ServiceFixture m_Service;

        public JobTests(ServiceFixture service)
        {
            m_Service = service;
        }

        /// <summary>
        /// Builds a request of the given command that carries one MediaReq; MediaID below reads
        /// that ID back.
        /// </summary>
        static RequestObj Setting(REQ_TYPE nCommand, uint nMediaID, STREAM_TYPE nStreamType)
        {
            RequestObj reqObj = new RequestObj { m_nCommand = nCommand };
            reqObj.m_lstData.Add(new MediaReq { m_nMediaID = nMediaID, m_nStreamType = nStreamType });
            return reqObj;
        }

        static uint MediaID(RequestObj reqObj)
        {
            // An empty data list gives 0, and a first item that is not a MediaReq makes the cast
            // throw InvalidCastException.
            return reqObj.m_lstData.Count > 0 ? ((MediaReq)reqObj.m_lstData[0]).m_nMediaID : 0;
        }

        [Fact]
        public void Job01_PauseStopsTakingConnectionsAndContinueTakesThemAgain()
        {
            // The media port accepts a connection first. After PauseService the control port
            // refuses one with a SocketException, and after ContinueService it accepts again.
            new TcpClient("127.0.0.1", DEF_NETWORK.DEFAULT_MEDIA_RECORD_PORT).Close();
            m_Service.Rec.PauseService();
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", DEF_NETWORK.DEFAULT_CONTROL_RECORD_PORT));
            m_Service.Rec.ContinueService();
            new TcpClient("127.0.0.1", DEF_NETWORK.DEFAULT_CONTROL_RECORD_PORT).Close();
        }

        [Fact]
        public void Job02_OnlyTheSystemManagersInputIsAccepted()
        {
            // The SystemInput built with MAN_TYPE.REC is refused with ERR_ADD_INPUT_SINK, while
            // the one built with MAN_TYPE.SYSTEM is accepted with ERR_OK.
            Assert.Equal((int)ERROR_CODE.ERR_ADD_INPUT_SINK, m_Service.Rec.AcceptInput(new SystemInput(m_Service.System, MAN_TYPE.REC)));
            Assert.Equal((int)ERROR_CODE.ERR_OK, m_Service.Rec.AcceptInput(new SystemInput(m_Service.System, MAN_TYPE.SYSTEM)));
        }

        [Fact]
        public void Job03_LoginComesBackWithAUserAndClosesTheOtherControlSessions()
        {
            using (Peer first = new Peer(DEF_NETWORK.DEFAULT_CONTROL_RECORD_PORT))
            using (Peer second = new Peer(DEF_NETWORK.DEFAULT_CONTROL_RECORD_PORT))
            {
                // Gives the service time to accept both connections, so that the first session
                // exists when the second one logs in.
                System.Threading.Thread.Sleep(200);
                second.Send(new RequestObj { m_nCommand = REQ_TYPE.LOGIN, m_nSeqID = 3 });
                // The reply must echo sequence ID 3 and carry a User as its only data item; Single
                // throws when there are none or more than one.
                RequestObj reply = Assert.IsType<RequestObj>(second.Read());
                Assert.Equal(3, reply.m_nSeqID);
                Assert.Equal("", Assert.IsType<User>(reply.m_lstData.Single()).m_strPassword);
                // The other control session gets no reply and its Read yields null, which is how
                // this fact expects the login to close it.
                Assert.Null(first.Read());
            }
        }

        [Fact]
        public void Job04_ConnectStopsTheRecordManReachesTheSystemAndAnswersWithAnEvent()
        {
            // Queuing a control object before this fact's CONNECT is expected to return 0.
            Assert.Equal(0, m_Service.Rec.EnqueueSendControlObj(new EventObj()));
            using (Peer control = Peer.Control())
            {
                control.Send(new RequestObj { m_nCommand = REQ_TYPE.CONNECT });
                // The client must get back an EventObj of type CONNECT, and System must have seen
                // the CONNECT request passed on to it.
                Assert.Equal(EVENT_TYPE.CONNECT, control.ReadUntil<EventObj>(e => true).m_nCommand);
                Assert.NotEmpty(m_Service.System.WaitFor<RequestObj>("Request", r => r.m_nCommand == REQ_TYPE.CONNECT));
            }
        }

        [Fact]
        public void Job05_TickSyncComesBackOnControlPlaybackAndEsb()
        {
            using (Peer control = Peer.Control())
            {
                control.Send(new RequestObj { m_nCommand = REQ_TYPE.TICK_SYNC, m_nSeqID = 5 });
                // One TICK_SYNC from the control client must come back with sequence ID 5 on the
                // control session and on both of the fixture's media peers.
                foreach (Peer peer in new[] { control, m_Service.Playback, m_Service.Esb })
                {
                    Assert.Equal(5, peer.ReadUntil<RequestObj>(r => r.m_nCommand == REQ_TYPE.TICK_SYNC).m_nSeqID);
                }
            }
        }

        [Fact]
        public void Job06_MediaSettingsReachTheSystemByStreamTypeAndDisableFreesTheMediaID()
        {
            using (Peer control = Peer.Control())
            {
                control.Send(Setting(REQ_TYPE.ENABLE_SETTING, 61, STREAM_TYPE.REC));
                control.Send(Setting(REQ_TYPE.ENABLE_ESB, 62, STREAM_TYPE.AUDIO));
                control.Send(Setting(REQ_TYPE.DISABLE_SETTING, 61, STREAM_TYPE.REC));
                // The ENABLE_SETTING and the DISABLE_SETTING for ID 61 must each reach System as a
                // response, two in all, while the ENABLE_ESB for ID 62 reaches System as a
                // request.
                Assert.Equal(2, m_Service.System.WaitFor<RequestObj>("OnResponse", r => MediaID(r) == 61, 2).Count);
                Assert.NotEmpty(m_Service.System.WaitFor<RequestObj>("Request", r => MediaID(r) == 62));
                m_Service.Playback.Send(new MediaObj { m_nMediaID = 61, m_nStreamType = STREAM_TYPE.REC });
                m_Service.Playback.Send(new MediaObj { m_nMediaID = 62, m_nStreamType = STREAM_TYPE.REC });
                // Playback media for ID 62 must reach System's OnMedia, while media for ID 61,
                // whose setting was disabled, must not.
                Assert.NotEmpty(m_Service.System.WaitFor<MediaObj>("OnMedia", m => m.m_nMediaID == 62));
                Assert.Empty(m_Service.System.WaitFor<MediaObj>("OnMedia", m => m.m_nMediaID == 61, 1, 500));
            }
        }

        [Fact]
        public void Job07_OtherRequestsAndEventsReachTheSystem()
        {
            using (Peer control = Peer.Control())
            {
                // A command value with no REQ_TYPE name and a plain event must both be passed on
                // to System, where they are found by sequence ID and sub-command.
                control.Send(new RequestObj { m_nCommand = (REQ_TYPE)99, m_nSeqID = 7 });
                control.Send(new EventObj { m_nSubCommand = 7, m_tEvent = DateTime.UtcNow });
                Assert.NotEmpty(m_Service.System.WaitFor<RequestObj>("Request", r => r.m_nSeqID == 7));
                Assert.NotEmpty(m_Service.System.WaitFor<EventObj>("OnEvent", e => e.m_nSubCommand == 7));
            }
        }

        [Fact]
        public void Job08_AMediaSessionAsksItsTypeAndANoneAnswerClosesItAlone()
        {
            // A media peer that answers the type question with NONE is closed, so its Read yields
            // null. Opening a REALTIME peer afterwards shows the service still takes media
            // sessions.
            using (Peer media = Peer.Media(ObjectConvert.MEDIA_SESSION_TYPE.NONE))
            {
                Assert.Null(media.Read());
            }
            Peer.Media(ObjectConvert.MEDIA_SESSION_TYPE.REALTIME).Dispose();
        }

        [Fact]
        public void Job09_RecordedMediaOfAnEnabledIDReachesTheSystemInOrder()
        {
            using (Peer control = Peer.Control())
            {
                control.Send(Setting(REQ_TYPE.ENABLE_SETTING, 90, STREAM_TYPE.REC));
                Assert.NotEmpty(m_Service.System.WaitFor<RequestObj>("OnResponse", r => MediaID(r) == 90));
                // Twenty stream types alternating REC, REC_SUB, REC and so on, so any arrival
                // order other than the send order fails the comparison below.
                STREAM_TYPE[] sent = Enumerable.Range(0, 20).Select(i => i % 2 == 0 ? STREAM_TYPE.REC : STREAM_TYPE.REC_SUB).ToArray();
                // ID 91 has no enabled setting and is sent ahead of the whole ID 90 stream.
                m_Service.Playback.Send(new MediaObj { m_nMediaID = 91, m_nStreamType = STREAM_TYPE.REC });
                foreach (STREAM_TYPE nStreamType in sent)
                {
                    m_Service.Playback.Send(new MediaObj { m_nMediaID = 90, m_nStreamType = nStreamType });
                }
                Assert.Equal(sent, m_Service.System.WaitFor<MediaObj>("OnMedia", m => m.m_nMediaID == 90, sent.Length).Select(m => m.m_nStreamType).ToArray());
                // ID 91 went out before every ID 90 object already seen, so with the order checked
                // above it would have arrived by now; it must not have.
                Assert.Empty(m_Service.System.WaitFor<MediaObj>("OnMedia", m => m.m_nMediaID == 91, 1, 0));
            }
        }

        [Fact]
        public void Job10_BackupMediaReachesTheSystem()
        {
            // Media sent by the ESB peer must reach System's OnMedia, although no setting for ID
            // 100 was sent in this fact.
            m_Service.Esb.Send(new MediaObj { m_nMediaID = 100, m_nStreamType = STREAM_TYPE.SUPER_ENCODING });
            Assert.NotEmpty(m_Service.System.WaitFor<MediaObj>("OnMedia", m => m.m_nMediaID == 100));
        }

        [Fact]
        public void Job11_AfterConnectTheRecordMansControlObjectsReachTheClient()
        {
            using (Peer control = Peer.Control())
            {
                // The CONNECT is answered first. After that, the RecordMan's control delegate must
                // return 1 and deliver its event to this client.
                control.Send(new RequestObj { m_nCommand = REQ_TYPE.CONNECT });
                control.ReadUntil<EventObj>(e => e.m_nCommand == EVENT_TYPE.CONNECT);
                Assert.Equal(1, RecordMan.GetInstance().D_Send_Control(new EventObj { m_nSubCommand = 11 }));
                control.ReadUntil<EventObj>(e => e.m_nSubCommand == 11);
            }
        }

        [Fact]
        public void Job12_PlaybackMediaGoesToThePlaybackSession()
        {
            // A framed MediaObj handed to the playback delegate returns 1 and reaches the playback
            // peer as ID 12, while a 5-byte raw array is refused with 0.
            Assert.Equal(1, RecordMan.GetInstance().D_Send_Playback(ObjectConvert.GetSendData(new MediaObj { m_nMediaID = 12 }), 0));
            Assert.Equal(12u, m_Service.Playback.ReadUntil<MediaObj>(m => true).m_nMediaID);
            Assert.Equal(0, RecordMan.GetInstance().D_Send_Playback(new byte[] { 1, 2, 3, 4, 5 }, 0));
        }

        [Fact]
        public void Job13_BackupMediaGoesToTheEsbSessionAndFailsWithoutOne()
        {
            Assert.Equal(1, RecordMan.GetInstance().D_Send_Backup(ObjectConvert.GetSendData(new MediaObj { m_nMediaID = 13 }), 0));
            Assert.Equal(13u, m_Service.Esb.ReadUntil<MediaObj>(m => true).m_nMediaID);
            // A framed RequestObj handed to the backup delegate is refused with 0.
            Assert.Equal(0, RecordMan.GetInstance().D_Send_Backup(ObjectConvert.GetSendData(new RequestObj()), 0));
            // With the ESB peer closed and 500 ms for the service to notice, a send with second
            // argument 1 must finish within 5 seconds and return 0. Running it as a task keeps a
            // hang from blocking the test.
            m_Service.Esb.Dispose();
            System.Threading.Thread.Sleep(500);
            Task<int> retry = Task.Run(() => RecordMan.GetInstance().D_Send_Backup(ObjectConvert.GetSendData(new MediaObj()), 1));
            Assert.True(retry.Wait(5000));
            Assert.Equal(0, retry.Result);
        }

        [Fact]
        public async Task Job14_TheWatchdogSendsAHeartBeatToThePipe()
        {
            // Plays the WatchDog: the pipe server waits up to 35 seconds for the service to
            // connect. WhenAny returns the connection task only if it finishes before the delay.
            // The fact then reads one BinaryFormatter object, a RecordHeartBeatUnit whose time
            // must not be 0.
            using (NamedPipeServerStream pipe = new NamedPipeServerStream("WatchDog", PipeDirection.In))
            {
                Task connected = pipe.WaitForConnectionAsync();
                Assert.Same(connected, await Task.WhenAny(connected, Task.Delay(35000)));
                Assert.NotEqual(0u, ((RecordHeartBeatUnit)new BinaryFormatter().Deserialize(pipe)).time);
            }
        }

        [Fact]
        public void Rule_AnEnableWithoutMediaReqIsIgnoredAndTheNextRequestStillPasses()
        {
            using (Peer control = Peer.Control())
            {
                // The ENABLE_SETTING without a MediaReq (sequence 21) must reach System neither as
                // a request nor as a response, and the request after it (sequence 22) must still
                // get through. Because 22 was sent after 21, its arrival shows that 21 has already
                // been handled.
                control.Send(new RequestObj { m_nCommand = REQ_TYPE.ENABLE_SETTING, m_nSeqID = 21 });
                control.Send(new RequestObj { m_nCommand = (REQ_TYPE)99, m_nSeqID = 22 });
                Assert.NotEmpty(m_Service.System.WaitFor<RequestObj>("Request", r => r.m_nSeqID == 22));
                Assert.Empty(m_Service.System.WaitFor<RequestObj>("Request", r => r.m_nSeqID == 21, 1, 0));
                Assert.Empty(m_Service.System.WaitFor<RequestObj>("OnResponse", r => r.m_nSeqID == 21, 1, 0));
            }
        }

        [Fact]
        public void Rule_PacketsJoinedInOneReadOrSplitOverSeveralArriveOneByOne()
        {
            using (Peer control = new Peer(DEF_NETWORK.DEFAULT_CONTROL_RECORD_PORT))
            {
                RequestObj big = new RequestObj { m_nCommand = REQ_TYPE.LOGIN, m_nSeqID = 32 };
                // The 100 KiB payload makes the second packet large. The first write carries the
                // whole first packet plus only 10 bytes of the second, so the service must split
                // one read and also join later reads.
                big.m_lstData.Add(new byte[100 * 1024]);
                byte[] first = ObjectConvert.GetSendData(new RequestObj { m_nCommand = REQ_TYPE.LOGIN, m_nSeqID = 31 });
                byte[] second = ObjectConvert.GetSendData(big);
                control.Write(first.Concat(second.Take(10)).ToArray());
                System.Threading.Thread.Sleep(200);
                control.Write(second.Skip(10).ToArray());
                // Each LOGIN is answered in turn, and the reply echoes its sequence ID as in
                // Job03.
                Assert.Equal(31, Assert.IsType<RequestObj>(control.Read()).m_nSeqID);
                Assert.Equal(32, Assert.IsType<RequestObj>(control.Read()).m_nSeqID);
            }
        }

        [Fact]
        public void Rule_APacketIsWholeOnlyWithAllItsBytesAndReadsBackTheSame()
        {
            foreach (BaseObj obj in new BaseObj[] { new RequestObj { m_nSeqID = 41 }, new EventObj { m_nSubCommand = 41 },
                new MediaObj { m_nMediaID = 41 }, new ReqMediaType { MediaSessType = ObjectConvert.MEDIA_SESSION_TYPE.ESB } })
            {
                byte[] data = ObjectConvert.GetSendData(obj);
                // For each of the four object kinds, a packet missing its last byte is not whole,
                // the full bytes are whole, and reading then framing again gives identical bytes.
                Assert.False(ObjectConvert.CheckRecvPacket(new RecvPacket(data.Take(data.Length - 1).ToArray())));
                Assert.True(ObjectConvert.CheckRecvPacket(new RecvPacket(data)));
                Assert.Equal(data, ObjectConvert.GetSendData(ObjectConvert.GetRecvData(new RecvPacket(data))));
            }
            // GetMediaObject gives back a MediaObj, and gives null for a packet of another type.
            Assert.Equal(41u, ObjectConvert.GetMediaObject(ObjectConvert.GetSendData(new MediaObj { m_nMediaID = 41 })).m_nMediaID);
            Assert.Null(ObjectConvert.GetMediaObject(ObjectConvert.GetSendData(new RequestObj())));
        }
    }
}
