// Stand-in for MSLib.Diagnostics: the debug log's end, which flushes what NVRUtil wrote.
using System;

namespace MSLib.Diagnostics
{
    public static class SOLRALIXDebug
    {
        public static void EndLogFunc()
        {
            Console.Out.Flush();
        }
    }
}
