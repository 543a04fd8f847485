/*
 * Manages the softphone side of an FMC line: deciding whether a ringing softphone can be reached,
 * deriving media capabilities from the registered clients, and creating, starting, stopping and
 * deleting the line's SIP client. Lifecycle steps on the SIP client are run through
 * m_sipClientQueue, so creation, start, stop and deletion do not interleave. DelayedSipClientStart
 * enqueues on a PBX-wide queue and calls StartSipClient. StartSipClient first runs InitSoftphone,
 * which generates the client if none exists, and then starts it. StopSipClient stops the client,
 * and its stop callback calls DeinitSoftphone, which detaches events and deletes the client.
 * Credentials, clamped register intervals and the user directory XML pushed as Directory
 * configuration feed this lifecycle.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using CALBEREL.Atlas.Telephony.PBX.Tasks;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.SipB2Bua.Events;
using CALBEREL.Atlas.SipB2Bua.Client;

// ReSharper disable once CheckNamespace
namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsFmcLine
    {
        #region Softphone Helpers
        /// <summary>
        /// Decides whether a ringing call can reach a softphone, using three masks read once at
        /// entry. The first branch applies when some All types are selected and no All_CallOut type
        /// is. It returns true if any registered ringing type lies in All, and false if no
        /// registered type rings at all. The second branch handles call-out and Any selections.
        /// There, call-out clients are accepted only while their keep-alive is valid.
        /// a_handleTimeout is set only on the final false path, and only when a_enableTimeout is
        /// true.
        /// </summary>
        internal bool SoftphoneIsRingingTypeAvailable(bool a_enableTimeout, out TimeSpan? a_handleTimeout)
        {
            a_handleTimeout = null;
            SoftphoneType registeredTypes = SoftphoneRegisteredTypes;
            SoftphoneType ringingTypes = SoftphoneRingingTypes;
            SoftphoneType selectedTypes = SoftphoneSelectedTypes;
            // Computed once and reused by both branches. It is true when at least one registered
            // type is also a ringing type.
            bool anyRingingAvailable = (registeredTypes & ringingTypes) > 0;

            // ret mirrors every returned value, because the finally block cannot see what the try
            // block returned and needs it for the debug log.
            bool ret = false;
            try
            {
                // all types selected, any type with ringing is registered
                if ((selectedTypes & SoftphoneType.All) != SoftphoneType.None &&
                    (selectedTypes & SoftphoneType.All_CallOut) == SoftphoneType.None)
                {
                    // A return here skips the second branch entirely, so an All selection with a
                    // registered ringing type never checks call-out keep-alives.
                    if ((registeredTypes & ringingTypes & SoftphoneType.All) != SoftphoneType.None)
                    {
                        ret = true;
                        return true;
                    }
                    // When neither return fires (some other ringing type is registered), control
                    // falls through to the Any/call-out checks below.
                    if (!anyRingingAvailable)
                    {
                        return false;
                    }
                }

                // any type selected, any type ringing registered
                if ((selectedTypes & SoftphoneType.Any_CallOut) != SoftphoneType.None ||
                    ((selectedTypes & SoftphoneType.Any) != SoftphoneType.None && anyRingingAvailable))
                {
                    // With no call-out type registered, there are no keep-alives to check, and the
                    // answer is simply whether anything ringing is registered.
                    if ((registeredTypes & SoftphoneType.Any_CallOut) == SoftphoneType.None)
                    {
                        ret = anyRingingAvailable;
                        return anyRingingAvailable;
                    }

                    // mobile register expired
                    var timeout = new Lazy<TimeSpan>(() => TimeSpan.FromSeconds((int)GatewayPbx.Properties["SpMobileCallTimeout"].Value));
                    var timeoutReg = new Lazy<DateTime>(() => DateTime.UtcNow - timeout.Value);
                    foreach (var cdata in m_softphoneClients.Values)
                    {
                        // Only enabled clients that carry a call-out type are considered. The
                        // first one whose keep-alive passes the cutoff ends the search with true.
                        if ((cdata.SoftphoneTypes & SoftphoneType.Any_CallOut) != SoftphoneType.None && cdata.ClientIsEnabled)
                        {
                            if (cdata.KeepAliveValid(timeoutReg, true))
                            {
                                ret = true;
                                return true;
                            }
                        }
                    }
                    // No call-out client qualified. The caller receives the configured timeout so
                    // it can handle the call itself.
                    if (a_enableTimeout)
                    {
                        a_handleTimeout = timeout.Value;
                    }
                    return false;
                }

                return false;
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
            }
            finally
            {
                // Copied into a local because C# does not allow an out parameter to be captured by
                // the logging lambda.
                var handleTimeout = a_handleTimeout;
                Log.Write(Log.FileInfo(), Log.Prio.Debug,
                    () => $"Available={ret}: enableTimeout={a_enableTimeout}, registeredTypes={registeredTypes}, ringingTypes={ringingTypes}, selectedTypes={selectedTypes}, anyRingingAvailable={anyRingingAvailable}, handleTimeout={handleTimeout}");
            }
            // Reached only after an exception was caught and logged.
            return false;
        }
        /// <summary>
        /// Guid.Empty marks that no client is the active one. Any other id counts as active, even
        /// if it is not in m_softphoneClients.
        /// </summary>
        internal bool SoftphoneIsActive => SoftphoneActive != Guid.Empty;
        /// <summary>
        /// Setting this packs two masks into one value. The whole value maps to the selected types,
        /// and bits 8 to 15, shifted down, map to the ringing types. For example, 0x0302 yields
        /// ringing types from 0x03. The setter is private, so both derived properties only change
        /// together with this field.
        /// </summary>
        internal int FmcDeviceFlags 
        {
            get => m_fmcDeviceFlags;
            private set
            {
                m_fmcDeviceFlags = value;

                SoftphoneSelectedTypes = FsFmcSoftphoneHelper.FmcDeviceTypeToSoftphoneType(value);
                SoftphoneRingingTypes = FsFmcSoftphoneHelper.FmcDeviceTypeToSoftphoneType((value & 0xFF00) >> 8);
            }
        }
        #endregion

        #region MediaQuality Helpers

        internal bool CanVideo
        {
            get
            {
                // True only if at least one enabled client exists and every enabled client
                // supports video. With no enabled clients the result is false, and disabled
                // clients are ignored.
                bool any = false;

                foreach (var cdata in m_softphoneClients.Values)
                {
                    if (cdata.ClientIsEnabled)
                    {
                        if (cdata.CanVideo == false)
                        {
                            return false;
                        }
                        any = true;
                    }
                }
                return any;
            }
        }
        internal bool CanMute
        {
            get
            {
                // The active client's capability wins, even if that client is disabled. Otherwise
                // any enabled client that can mute is enough.
                if (m_softphoneClients.TryGetValue(SoftphoneActive, out var cdata)) return cdata.CanMute;
                return m_softphoneClients.Values.Any(x => x.ClientIsEnabled && x.CanMute);
            }
        }
        internal bool CanSpeaker
        {
            get
            {
                // Same rule as CanMute: the active client decides first, then any enabled client.
                if (m_softphoneClients.TryGetValue(SoftphoneActive, out var cdata)) return cdata.CanSpeaker;
                return m_softphoneClients.Values.Any(x => x.ClientIsEnabled && x.CanSpeaker);
            }
        }

        #endregion

        #region FMC Specific Properties
        /// <summary>
        /// Unboxes the line property on every read, so a missing or non-bool value throws here.
        /// </summary>
        internal bool SipSoftphoneEnabled => (bool)base.Properties["XccSipSoftphone"].Value;
        internal string SipUserName { get; private set; }
        internal string SipPassword { get; private set; }
        public bool Muted { get; private set; }
        public bool SpeakerOn { get; private set; }
        #endregion

        #region SIP Client Start/Stop
        /// <summary>
        /// Returns false without touching the queue when the B2BUA or softphone is disabled, or
        /// when the user directory flag or the PBX config-written flag is not set. Otherwise it
        /// generates a client on m_sipClientQueue. The boolean comes from GenerateSoftphoneClient,
        /// or it is true when a client already exists.
        /// </summary>
        private async Task<bool> InitSoftphone()
        {
            if (!FmcPbx.B2BuaEnabled || !SoftphoneEnabled)
            {
                return false;
            }
            if (!m_userDirectory || !FmcPbx.ConfigWrittenCompleted)
            {
                return false;
            }

            try
            {
                Log.Write(Log.FileInfo(), Log.Prio.Debug, "Generating SipClient...");
                var ret = await m_sipClientQueue.EnqueueFunc2<bool>(() =>
                {
                    if (SipClient != null)
                    {
                        Log.Write(Log.FileInfo(), Log.Prio.Debug, "Success: SipClient already generated");
                        // An existing client with no snapshot calls re-announces the line as Idle.
                        // A line with calls keeps its state.
                        if (base.SnapshotCalls.Count == 0)
                        {
                            FireOnLineState(enumLineStates.Idle, q_bFromEvent: false);
                        }
                        return Task.FromResult(true);
                    }
                    // EvtOnGenerateSipClient receives the generation result. The E.164 address and
                    // the Password property serve as credentials, with the clamped alive and fail
                    // intervals.
                    return FmcPbx.GenerateSoftphoneClient(EvtOnGenerateSipClient,
                        LineAddressE164, Password, LineAddress, "",
                        SoftphoneAliveInterval, SoftphoneFailInterfal);
                }).ConfigureAwait(false);
                Log.Write(Log.FileInfo(), Log.Prio.Debug, $"Generating SipClient: result={ret}");
                return ret;
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
            }
            return false;
        }
        /// <summary>
        /// async void, so callers cannot await deletion. Every exception is therefore caught and
        /// logged inside the method.
        /// </summary>
        private async void DeinitSoftphone()
        {
            try
            {
                await m_sipClientQueue.EnqueueFunc2<bool>(() =>
                {
                    var sipClient = SipClient;
                    if (sipClient == null)
                    {
                        return Task.FromResult(true);
                    }

                    // The client is cleared and its handlers removed before deletion, so no
                    // further B2BUA, connection or call events reach this line while the delete is
                    // pending.
                    SoftphoneInitialized = false;
                    SipClient = null;
                    sipClient.OnCommon -= EvtOnB2BuaServerCommonEvent;
                    sipClient.OnConnectionState -= EvtOnConnectionState;
                    sipClient.OnCall -= EvtOnSoftphoneCall;

                    // The URI is read before deletion, because DeleteSoftphoneClient identifies
                    // the client by it and the line no longer holds a reference.
                    var sipUriStr = sipClient.SipUriStr;

                    // The deletion callback only logs. Success with a message is logged as a
                    // notice, and a failure is logged as an error with the server message.
                    return FmcPbx.DeleteSoftphoneClient(a_args =>
                    {
                        try
                        {
                            var args = a_args as DeleteSipClientEventArgs;
                            if (args == null)
                            {
                                Log.Write(Log.FileInfo(), Log.Prio.Error, "Error args == null!");
                                return;
                            }
                            if (args.Deleted)
                            {
                                Log.Write(Log.FileInfo(), Log.Prio.Notice,
                                    "SipClient is stopped and deleted successfully!");
                                if (!string.IsNullOrEmpty(args.Message))
                                {
                                    Log.Write(Log.FileInfo(), Log.Prio.Notice, "Warning {0}", args.Message);
                                }
                            }
                            else
                            {
                                Log.Write(Log.FileInfo(), Log.Prio.Error,
                                    "Error while deleting the SipClient [{0}]", args.Message);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write(Log.FileInfo(), e);
                        }
                    }, sipUriStr);
                });
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
            }
        }
        /// <summary>
        /// Returns at once if a client is already started. The same check is repeated inside the
        /// queued task, because the state can change between enqueueing and execution.
        /// </summary>
        internal void DelayedSipClientStart(bool a_fireLineState = false)
        {
            if (SipClient?.Started == true)
            {
                return;
            }

            FmcPbx.SipClientDelayedStartQueue.EnqueueFunc2<bool>(async () =>
            {
                if (SipClient?.Started == true)
                {
                    return true;
                }
                // Waits 20 ms before starting. Because the PBX-wide queue runs items one after
                // another, line starts are spaced apart.
                await Task.Delay(20).ConfigureAwait(false);

                // StartSipClient is async void and not awaited, so the Idle state and DND-off
                // feature below are fired without waiting for the client to finish starting.
                StartSipClient();

                if (a_fireLineState)
                {
                    FireOnLineState(enumLineStates.Idle, q_bFromEvent: false);
                    base.FireOnLineFeature(enumFeatures.DND, enumFeatureStates.Off, GetFmcTelOptions().Options);
                }

                return true;
            }).ConfigureAwait(false);
        }
        /// <summary>
        /// Two queued steps: InitSoftphone ensures a client exists, then a second item starts it.
        /// The second step returns false if the client vanished or the softphone is not selected,
        /// and true if it is already running.
        /// </summary>
        private async void StartSipClient()
        {
            try
            {
                if (!await InitSoftphone().ConfigureAwait(false))
                {
                    return;
                }
                await m_sipClientQueue.EnqueueFunc2<bool>(() =>
                {
                    var sipClient = SipClient;
                    if (sipClient == null || SoftphoneSelected == false)
                    {
                        return Task.FromResult(false);
                    }
                    if (sipClient.Started)
                    {
                        Log.Write(Log.FileInfo(), Log.Prio.Notice, () =>
                            "SIP Client is already started!");
                        return Task.FromResult(true);
                    }

                    // The start callback only logs the outcome. A failed start is logged at notice
                    // level, and nothing is retried here.
                    return SipClient.Start(a_args =>
                    {
                        var args = a_args as StartEventArgs;
                        if (args == null)
                        {
                            Log.Write(Log.FileInfo(), Log.Prio.Error, "Error args == null!");
                            return;
                        }
                        if (args.Started)
                        {
                            Log.Write(Log.FileInfo(), Log.Prio.Notice,
                                "SipClient is started successfully!");
                            if (!string.IsNullOrEmpty(args.Message))
                            {
                                Log.Write(Log.FileInfo(), Log.Prio.Warning, "Warning: {0}!", args.Message);
                            }
                        }
                        else
                        {
                            Log.Write(Log.FileInfo(), Log.Prio.Notice,
                                "Error while starting the SipClient {0}", args.Message);
                        }
                    });
                }).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
            }
        }
        /// <summary>
        /// Uses EnqueueFunc rather than EnqueueFunc2 on the same queue. It does nothing when there
        /// is no client or the client is not running. A selected softphone is never stopped, and
        /// that case returns false.
        /// </summary>
        private async void StopSipClient()
        {
            try
            {
                await m_sipClientQueue.EnqueueFunc(() =>
                {
                    var sipClient = SipClient;
                    if (sipClient == null || sipClient.Started == false)
                    {
                        return Task.FromResult(true);
                    }
                    if (SoftphoneSelected)
                    {
                        return Task.FromResult(false);
                    }
                    return SipClient.Stop(a_args =>
                    {
                        var args = a_args as StopEventArgs;
                        // Deinit is triggered before the arguments are inspected. The client is
                        // therefore deleted even if the stop reports failure or the arguments are
                        // null.
                        DeinitSoftphone();
                        if (args == null)
                        {
                            Log.Write(Log.FileInfo(), Log.Prio.Error, "Error args == null!");
                            return;
                        }
                        if (args.Stopped)
                        {
                            Log.Write(Log.FileInfo(), Log.Prio.Notice,
                                "SipClient stopped successfully!");
                            if (!string.IsNullOrEmpty(args.Message))
                            {
                                Log.Write(Log.FileInfo(), Log.Prio.Warning, "Warning: {0}!", args.Message);
                            }
                        }
                        else
                        {
                            Log.Write(Log.FileInfo(), Log.Prio.Notice,
                                "Error while stopping the SipClient: {0}!", args.Message);
                        }
                    });
                }).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Resolved once and cached in m_password. The XccSoftphonePw property is used when
        /// non-empty; otherwise a random password is generated on first access.
        /// </summary>
        private string Password
        {
            get
            {
                if (string.IsNullOrEmpty(m_password))
                {
                    if (!string.IsNullOrEmpty((string)base.Properties["XccSoftphonePw"].Value))
                    {
                        m_password = (string) base.Properties["XccSoftphonePw"].Value;
                    }
                    else
                    {
                        m_password = GetNewPassword();
                    }
                }
                return m_password;
            }
        }

        private string GetNewPassword()
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // Four random bytes form a uint. The value taken modulo 89999999 and offset by
            // 10000000 lands in 10000000 to 99999998, always eight digits. For example, 100000000
            // gives 10000001 + 10000000 = 20000001.
            return (10000000 + BitConverter.ToUInt32(bytes, 0) % 89999999u).ToString();
        }

        /// <summary>
        /// Clamps the register expiry to 60 to 3600 seconds, so 30 becomes 60 and 7200 becomes
        /// 3600. The property is reread on each access, so the warning repeats on every read of an
        /// out-of-range value.
        /// </summary>
        private int SoftphoneAliveInterval
        {
            get
            {
                int interval = (int)base.Properties["XccSoftphoneAliveInterval"].Value;
                if (interval < 60)
                {
                    Log.Write(Log.FileInfo(), Log.Prio.Warning,
                        "Configured XccSoftphoneAliveInterval (SIP Register expire time) [{0}s] is to small an will be set to 60s", interval);
                    interval = 60;
                }
                else if (interval > 3600)
                {
                    Log.Write(Log.FileInfo(), Log.Prio.Warning,
                        "Configured XccSoftphoneAliveInterval (SIP Register expire time) [{0}s] is to big an will be set to 3600s",
                        interval);
                    interval = 3600;
                }
                return interval;
            }
        }
        /// <summary>
        /// Clamps the fail interval to 30 to 300 seconds, so 10 becomes 30 and 600 becomes 300.
        /// Like the alive interval, it is reread and re-warned on each access.
        /// </summary>
        private int SoftphoneFailInterfal
        {
            get
            {
                int interval = (int)base.Properties["XccSoftphoneFailInterval"].Value;
                if (interval < 30)
                {
                    Log.Write(Log.FileInfo(), Log.Prio.Warning,
                        "Configured XccSoftphoneFailInterval (SIP Register expire time) [{0}s] is to small an will be set to 30", interval);
                    interval = 30;
                }
                else if (interval > 300)
                {
                    Log.Write(Log.FileInfo(), Log.Prio.Warning,
                        "Configured XccSoftphoneFailInterval (SIP Register expire time) [{0}s] is to big an will be set to 300",
                        interval);
                    interval = 300;
                }
                return interval;
            }
        }
        #endregion

        #region FS User
        /// <summary>
        /// Runs only with the B2BUA enabled. It builds the user object, serializes it, and hands
        /// the XML to the leg control as Directory configuration.
        /// </summary>
        private void WriteConfiguration()
        {
            if (FmcPbx.B2BuaEnabled)
            {
                Log.Write(Log.FileInfo(), Log.Prio.Debug,
                    "Start WriteConfiguration!");

                user userDirectory = GetUserDirectory();
                string userDirectoryString = GetUserDirectoryXmlString(userDirectory);

                XccPbx.XccSession.LegControl.SetConfigXml(userDirectoryString, enumConfigurationType.Directory);
            }
        }
        /// <summary>
        /// Clears only the m_userDirectory flag. That blocks later InitSoftphone calls until the
        /// flag is set again.
        /// </summary>
        private void DeleteConfiguration()
        {
            if (FmcPbx.B2BuaEnabled)
            {
                m_userDirectory = false;
            }
        }
        /// <summary>
        /// Returns null both for a null user and when serialization throws. The reason text
        /// reported by ObjectToXmlString is not used.
        /// </summary>
        private string GetUserDirectoryXmlString(user a_user)
        {
            string ret = null;

            if (a_user == null)
            {
                Log.Write(Log.FileInfo(), Log.Prio.Error, "a_domain may not be null!");
                return ret;
            }
            try
            {
                string reason = null;
                ret = a_user.ObjectToXmlString(out reason);
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
            }
            return ret;
        }
        #endregion
    }
}
