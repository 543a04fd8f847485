/*
 * Base for lines owned by an XCC-backed PBX. It keeps a per-line log that is never null and wraps
 * the inherited state-change bracketing for internal callers.
 */
using System;

using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public abstract class XccBaseLine : TelLine
    {
        [Flags]
        internal enum FmcModifierFlags
        {
            STANDARD = 0x00,
            STRIP_NULL = 0x01,
            ADD_NULL = 0x02,
        }

        internal XccLineLog Log
        {
            get => m_log;
            set => m_log = value ?? XccLineLog.Null;
        }
        private XccLineLog m_log = XccLineLog.Null;

        protected XccBaseLine() { }

        /// <summary>
        /// Null when the owning Pbx is not an XccBasePbx.
        /// </summary>
        internal XccBasePbx XccPbx => Pbx as XccBasePbx;

        internal void BeginLineStateChange()
        {
            BeginStateChange();
        }

        internal void EndLineStateChange(bool a_changed = true)
        {
            EndStateChange(a_changed);
        }
    }
}
