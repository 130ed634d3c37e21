// Stand-in for the simulator maker's client data library (NetDataLib), which can't be had.
// Client warnings (reported exceptions) are written to trace output.
using System;
using System.Diagnostics;

namespace NetDataLib
{
    public class ClientWarningManager
    {
        private static readonly ClientWarningManager instance = new ClientWarningManager();

        private ClientWarningManager()
        {
        }

        public static ClientWarningManager get()
        {
            return instance;
        }

        public void reportException(Exception e)
        {
            if (e == null)
            {
                Trace.TraceWarning("ClientWarningManager: an exception was reported without details");
                return;
            }
            Trace.TraceError("ClientWarningManager: " + e);
        }
    }
}
