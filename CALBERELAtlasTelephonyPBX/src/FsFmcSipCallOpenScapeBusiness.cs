using System;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Device;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony;

namespace CALBEREL.Atlas.Telephony.PBX
{
    /// <summary>
    /// fmc specific sip call device implementation
    /// </summary>
    public sealed class FsFmcSipCallOpenScapeBusiness : FsFmcCallSoftphone, IDisposable
    {
        /// <summary>
        /// Tries to pickup this call. 
        /// </summary>
        /// <param name="a_async">Execution type: sync = "false" / async = "true" </param>
        public override void Pickup(string a_async)
        {
            // Adds no behaviour to the base pickup; this override only marks the OpenScape
            // Business class as its own point for vendor changes.
            base.Pickup(a_async);
        }

        /// <summary>
        /// Answers the call.
        /// </summary>
        /// <param name="a_async">Execution type: sync = false / async = true </param>
        public override void Answer(string a_async)
        {
            base.Answer(a_async);
        }

        /// <summary>
        /// overrides the disposing of this instance and does the baseclass disposal as well.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Base disposal runs only for explicit disposal and only once, guarded by m_disposed;
            // finalizer calls do nothing here.
            if (disposing)
            {
                if (!m_disposed)
                {
                    base.Dispose(disposing);
                }
            }
        }
    }
}
