/*
 * Records a missed call for one incoming call leg that has no softphone call object yet. Init
 * registers the instance in the line's PreSpCalls map under the leg-A uuid and subscribes
 * OnCallEvent for that leg with the XCC session. Deinit undoes both steps and clears the
 * initialized flag. OnCallEvent acts only on Hangup, NoAnswer and Forwarded: it deinitializes
 * under m_syncRoot, then builds a failed incoming softphone call outside the lock.
 */
using System;

using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;

namespace CALBEREL.Atlas.Telephony.PBX
{
    using Log = CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log;
    class PreSoftphoneCall
    {
        internal string UuidLegA
        {
            get;
            private set;
        }

        internal Guid CallGuid
        {
            get;
            private set;
        }

        internal string CallerNumber
        {
            get;
            private set;
        }

        internal string CallerName
        {
            get;
            private set;
        }

        private FsFmcLine m_line;
        private readonly object m_syncRoot = new object();
        /// <summary>
        /// Only Deinit clears this flag. OnCallEvent checks it under the lock, so a later
        /// qualifying event for the same leg creates no second missed call.
        /// </summary>
        private bool m_initialized = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="PreSoftphoneCall"/> class.
        /// </summary>
        internal PreSoftphoneCall(FsFmcLine a_line, string a_uuidLegA, Guid a_callGuid, string a_callerNumber, string a_callerName)
        {
            UuidLegA = a_uuidLegA;
            CallGuid = a_callGuid;
            CallerNumber = a_callerNumber;
            CallerName = a_callerName;
            m_line = a_line;
        }

        internal void Init()
        {
            try 
            {
                using (var lk = TimedLock.Lock(m_syncRoot))
                {
                    // TryAdd fails if the uuid is already registered. In that case no event
                    // subscription is made and only an error is logged.
                    if (m_line.PreSpCalls.TryAdd(UuidLegA, this))
					{
                        m_line.FmcPbx.XccSession.AddCall(new CallIds(UuidLegA, "", CallGuid), OnCallEvent);
					}
                    else
					{
                        m_line.Log.Write(Log.FileInfo(),
							Log.Prio.Error, "Missed-Call: Call leg with the uuid:" + UuidLegA + " could not added!");
					}
                }
            }
            catch (Exception ex) { m_line.Log.Write(Log.FileInfo(), ex); }
        }

        internal void Deinit()
        {
            try
            {
                using (var lk = TimedLock.Lock(m_syncRoot))
                {
                    m_line.Log.Write(Log.FileInfo(), Log.Prio.Debug, "Missed-Call: Delete PreSoftphoneCall " + UuidLegA + "!");
                    PreSoftphoneCall pre;
                    // The result is ignored, so Deinit also runs cleanly when Init never added
                    // this instance.
                    m_line.PreSpCalls.TryRemove(UuidLegA, out pre);
                    m_line.FmcPbx.XccSession.DeleteCall(new CallIds(UuidLegA, "", CallGuid));

                    m_initialized = false;
                }
            }
            catch (Exception ex) { m_line.Log.Write(Log.FileInfo(), ex); }
        }

        /// <summary>
        /// Handling of events regarding the created call leg.
        /// </summary>
        /// <param name="a_event">Event information.</param>
        internal void OnCallEvent(object sender, CallLegEventArgs a_event)
        {
            // Every other message returns here, before any logging or locking.
            switch (a_event.CallLegMsg)
            {
				case CallLegMsg.Hangup:
					break;

				case CallLegMsg.NoAnswer:
					break;

				case CallLegMsg.Forwarded:
					break;

				default:
					return;
            }

            try
            {
                // Loopback legs return before the lock is taken, so the instance stays registered.
                if (a_event.IsLoopback)
				{
                    m_line.Log.Write(Log.FileInfo(), Log.Prio.Debug, "Missed-Call: Ignore loopback channel hangup!");
                    return;
				}
				
                m_line.Log.Write(Log.FileInfo(), Log.Prio.Debug, string.Format("Missed-Call: {0}", a_event.CallLegMsg));

                string destination = null;

                using (var lk = TimedLock.Lock(m_syncRoot))
                {
                    if (!m_initialized) 
					{ 
						return; 
					}
					
                    if (a_event.CallLegMsg == CallLegMsg.Forwarded)
                    {
                        var fw_args = a_event as CallLegForwardingEventArgs;
						
                        if(fw_args == null) 
						{ 
							return; 
						}
						
                        // Forwarding to the line's own E.164 address is not a missed call. It
                        // returns without Deinit, so the leg stays registered for later events.
                        if (fw_args.Destination == m_line.LineAddressE164) 
						{ 
							return; 
						}
						
                        destination = fw_args.Destination;
                    }

                    m_line.Log.Write(Log.FileInfo(), Log.Prio.Debug, "Missed-Call: Generate 'Missed Call' " + UuidLegA + "!");
					
                    // Deinit runs while this lock is held, so unregistering and clearing the flag
                    // finish before another event can pass the m_initialized check.
                    Deinit();
                }

                // If CreateNewCall returns anything other than FsFmcCallSoftphone, the cast throws
                // and the catch below only logs it.
                var newCall = (FsFmcCallSoftphone)m_line.CreateNewCall(CallGuid);
                newCall.AddFsCallFlags(enumFsFmcCallFlags.Incoming | enumFsFmcCallFlags.Failed);
                newCall.CallerNumber = this.CallerNumber; 
				newCall.CalleeNumber = m_line.OneNumber;
                // The destination is null for Hangup and NoAnswer. For Forwarded it is the forward
                // target.
                newCall.InitializeFmcCallObject(false, false, true, destination);
            }
            catch (Exception ex) { m_line.Log.Write(Log.FileInfo(), ex); }
        }
    }
}
