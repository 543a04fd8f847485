/*
 * Base class for sessions that holds a log, a lock object and a closed flag; Close sets the flag
 * and stops the event thread pool if one was assigned.
 */
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;

namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    public class FsInternalSessionBase
    {
        protected bool m_closed;
        protected TelThreadPool m_eventThreads;
        protected TelThreadPoolQueue m_eventQueue;

        protected XccLog Log { get; private set; }

        protected object m_syncRoot = new object();

        protected FsInternalSessionBase(XccLog a_log)
        {
            Log = a_log;
        }

        internal virtual void Close()
        {
            // Once the flag is set, later calls return here without taking the lock.
            if (m_closed) { return; }

            lock (m_syncRoot)
            {
                m_closed = true;
                m_eventThreads?.StopAndWait(10000);
            }
        }
    }
}
