/*
 * Supplies four lazily created loggers under the Federation module, for general, chat, presence
 * and SIP messages. Each property uses double-checked locking on one shared lock object, so each
 * category is built once, even when it is first accessed from several threads at the same moment.
 */
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Federation
{
    sealed internal class Log
    {
        private static ATLoggingEx m_logCommon = null;
        private static ATLoggingEx m_logChat = null;
        private static ATLoggingEx m_logPresence = null;
        private static ATLoggingEx m_logSIP = null;
        /// <summary>
        /// A boxed integer used only as the lock object; the four properties share it, so their
        /// first creations serialise against each other.
        /// </summary>
        private static object m_csModule = 1;

        static public IATLoggingEx Common
        {
            get
            {
                // The outer check skips the lock once the logger exists. The inner check covers a
                // thread that was waiting while another created it.
                if (m_logCommon == null)
                {
                    lock (m_csModule)
                    {
                        if (m_logCommon == null)
                        {
                            m_logCommon = new ATLoggingEx("Federation", "General");
                        }
                    }
                }
                return m_logCommon;
            }
        }

        static public IATLoggingEx Chat
        {
            get
            {
                if (m_logChat == null)
                {
                    lock (m_csModule)
                    {
                        if (m_logChat == null)
                        {
                            m_logChat = new ATLoggingEx("Federation", "Chat");
                        }
                    }
                }
                return m_logChat;
            }
        }

        static public IATLoggingEx Presence
        {
            get
            {
                if (m_logPresence == null)
                {
                    lock (m_csModule)
                    {
                        if (m_logPresence == null)
                        {
                            m_logPresence = new ATLoggingEx("Federation", "Presence");
                        }
                    }
                }
                return m_logPresence;
            }
        }

        static public IATLoggingEx Sip
        {
            get
            {
                if (m_logSIP == null)
                {
                    lock (m_csModule)
                    {
                        if (m_logSIP == null)
                        {
                            m_logSIP = new ATLoggingEx("Federation", "SIP");
                        }
                    }
                }
                return m_logSIP;
            }
        }
    }
}
