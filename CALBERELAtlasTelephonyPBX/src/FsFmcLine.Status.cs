using System;
using System.Text;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.SipB2Bua;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsFmcLine : XccBaseLine
    {
        private void ReadForwarding()
        {
            string xtra = null;

            try
            {
                // get forwardings from FreeSWITCH via XCC
                var func = GatewayPbx.GetForwardingCallback;
                if (func != null)
                {
                    var task = func.Invoke((Guid)Properties["LineGUID"].Value);
                    // Waits at most 20 seconds; a null task, a timeout or a faulted task leaves
                    // xtra null, which falls back to the cached or database forwarding below.
                    var done = task?.Wait(TimeSpan.FromSeconds(20));
                    if (done == true)
                    {
                        xtra = task.Result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.FileInfo(), ex);
            }

            // The cached forwarding object is only replaced while holding SyncRoot, so other users
            // of m_forwardings never see a half-updated value.
            using (TimedLock.Lock(SyncRoot))
            {
                // current logic:
                //  if: we didn't get a forwarding object from XCC . and we don't have a forwarding local cached then get it from the database and store it in the cache
                //  if: we got a forwarding object from XCC . then set it in the cache


                if (string.IsNullOrEmpty(xtra))
                {
                    // no new forwarding object from XCC
                    if(m_forwardings == null)
                    {
                        // no old forwarding object exists . get a new one form the database
                        m_forwardings = ForwardingHelper.GetForwarding(GatewayPbx.SipProfileName, LineAddressE164, null, null);
                    }
                }
                else
                {
                    try
                    {
                        // success
                        //  new forwarding object from XCC
                        // build forwarding object for internal
                        string errorMsg = null;
                        m_forwardings = FsXmlLibHelper.XmlStringToObject(xtra, typeof(dbApiCmd), ref errorMsg) as dbApiCmd;
                        // A failed deserialization falls back to the database forwarding instead
                        // of leaving the cache null.
                        if (m_forwardings == null)
                        {
                            Log.Write(Log.FileInfo(), Log.Prio.Error, "The deserialization for the given object failed!");
                            Log.Write(Log.FileInfo(), Log.Prio.Info, "Generate new \"off\" forwarding object!");
                            m_forwardings = ForwardingHelper.GetForwarding(GatewayPbx.SipProfileName, LineAddressE164, null, null);
                        }
                        else
                        {
                            // Received items do not carry this gateway's profile and line number,
                            // so every item is stamped with them before use.
                            foreach (FmcForwarding item in m_forwardings.Items)
                            {
                                item.gwName = GatewayPbx.SipProfileName;
                                item.lineName = LineAddressE164;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // If the fallback itself throws, m_forwardings may already hold the
                        // deserialized object or null, depending on where the exception occurred.
                        Log.Write(Log.FileInfo(), ex);
                    }
                }
            }
        }

        internal bool HasConferenceLine()
        {
            bool result = false;

            // current logic:
            //  if: the value for the current line is unknown or cached for more than 20sec then request it from XCC
            //  this should avoid repeated calls on each method call

            try
            {
                var func = FmcPbx.HasConferenceLineCallback;

                // Without a callback the cache is never read and the result is always false.
                if (func != null)
                {
                    var renewCache = (DateTime.Now - m_lastHasConferenceLineRequest) > TimeSpan.FromSeconds(20);

                    // Single '|' evaluates both operands: the value is refetched when nothing is
                    // cached yet or when the last request is more than 20 seconds old, e.g. a
                    // request made 25 seconds ago forces a new one.
                    if (!m_hasConferenceLine.HasValue | renewCache)
                    {
                        // The timestamp is taken before the wait, so a request that times out also
                        // counts as fresh and is not retried for the next 20 seconds.
                        m_lastHasConferenceLineRequest = DateTime.Now;

                        var task = func.Invoke((Guid)Properties["LineGUID"].Value);
                        var done = task?.Wait(TimeSpan.FromSeconds(20));
                        if (done == true)
                        {
                            m_hasConferenceLine = task.Result;
                        }
                        else
                        {
                            Log.Write(Log.FileInfo(), Log.Prio.Info, "WARNING - TIME OUT!");
                            // A timeout caches false, so the line reports no conference line until
                            // the cache expires.
                            m_hasConferenceLine = false;
                        }
                    }

                    result = m_hasConferenceLine.Value;
                }
            }
            catch (Exception ex)
            {
                // On an exception an existing cached value is kept, but the result returned from
                // this call stays false.
                if(!m_hasConferenceLine.HasValue)
                {
                    m_hasConferenceLine = false;
                }

                Log.Write(Log.FileInfo(), ex);
            }

            return result;
        }




        protected override ICall CreateCall(object a_state)
        {
            // A softphone-specific call is only created once the softphone selection is
            // acknowledged and creating a plain FsFmcCall is not forced; any other case gets
            // FsFmcCall.
            if (SoftphoneSelectedAck == true && ForceCreateFsFmcCall == false)
            {
                switch (SipSoftphoneType)
                {
                    case enumSipSoftphoneType.Innovaphone:
                        return new FsFmcSipCallInnovaphone();
                    case enumSipSoftphoneType.OpenScapeBusiness:
                        return new FsFmcSipCallOpenScapeBusiness();

                    // Softphone types without their own call class use the generic softphone call.
                    default:
                        return new FsFmcCallSoftphone();
                }
            }
            else
            {
                return new FsFmcCall();
            }

        }

        public override string ToString()
        {
            return string.Format("Line({0}, {1})", ID, LineAddress);
        }

        /// <summary>
        /// Returns the status of the softphone for the current line.
        /// </summary>
        /// <returns>A pair containing the SoftphoneState and the SipClientState. Both, could have a null value, if because no softphone is associated to the Xphone or the SipClient wasn't initialized.</returns>
        public (bool? SoftphoneState, bool? SipClientState) GetSoftphoneStatus()
        {
            // Without an acknowledged softphone both states are null, so callers can tell an
            // unknown state apart from false.
            if (!SoftphoneSelectedAck)
            {
                return (null, null);
            }

            bool? sipClientState = null;

            // The client state stays null while the SIP client is missing or not started, because
            // its Connected flag is not reported then.
            if (SipClient?.Started ?? false)
            {
                sipClientState = SipClient?.Connected;
            }

            return (SoftphoneInService, sipClientState);
        }

        public string TraceSoftphoneStatus(string a_newLine = null)
        {
            if (a_newLine == null)
            {
                a_newLine = Environment.NewLine;
            }

            var sb = new StringBuilder();
            sb.Append($"InService: {SoftphoneInService}");
            sb.Append(a_newLine);
            sb.Append($"Registered: {SoftphoneRegisteredTypes}");
            sb.Append(a_newLine);
            sb.Append($"Ringing: {SoftphoneRingingTypes}");
            sb.Append(a_newLine);
            sb.Append($"Active: {SoftphoneActiveTypes}");
            sb.Append(a_newLine);
            sb.Append($"SipClient: started={SipClient?.Started}, connected={SipClient?.Connected}");
            return sb.ToString();
        }

        public (string HostName, bool Alive, DateTime CreationTime)? GetSoftphoneClientStatus(Guid a_clientGuid)
        {
            // An unknown client yields null rather than a status with default values.
            if (!m_softphoneClients.TryGetValue(a_clientGuid, out var client))
            {
                return null;
            }

            // The keep-alive limit is computed lazily, only if KeepAliveValid needs it. With
            // SpMobileKeepAliveTimeout = 60, a keep-alive is checked against the time 60 seconds
            // before now in UTC.
            return (client.HostName, 
                client.KeepAliveValid(new Lazy<DateTime>(() => 
                    DateTime.UtcNow - TimeSpan.FromSeconds((int)Pbx.Properties["SpMobileKeepAliveTimeout"].Value))), 
                client.CreationTime);
        }

        public bool IsSoftphoneAlive(Guid a_clientGuid)
        {
            if (m_softphoneClients.TryGetValue(a_clientGuid, out var client))
            {
                return client?.KeepAliveValid(new Lazy<DateTime>(() =>
                    DateTime.UtcNow - TimeSpan.FromSeconds((int)Pbx.Properties["SpMobileKeepAliveTimeout"].Value))) == true;
            }

            return false;
        }

        internal ICall CreateNewCall(Guid a_callGuid)
        {
            // The temporary caller id is cleared so a new call does not inherit one set for an
            // earlier call.
            TmpCallerId = null;

            return CreateNewCall(a_callGuid, null);
        }

    }
}
