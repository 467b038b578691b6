// Stand-in for DllRecordMan, the recording manager of the same service: nothing records here. It
// holds the three send delegates that RecDataMan.StartService sets, and logs its stop calls.
using System;
using CommonLib.Control;

namespace DllRecordMan
{
    public class RecordMan
    {
        static readonly RecordMan m_Instance = new RecordMan();

        public Func<BaseObj, int> D_Send_Control;
        public Func<byte[], int, int> D_Send_Playback;
        public Func<byte[], int, int> D_Send_Backup;

        public static RecordMan GetInstance()
        {
            return m_Instance;
        }

        public void StopService()
        {
            NVRUtil.OutputDebugString("RecordMan.StopService called");
        }

        public void CloseService()
        {
            NVRUtil.OutputDebugString("RecordMan.CloseService called");
        }
    }
}
