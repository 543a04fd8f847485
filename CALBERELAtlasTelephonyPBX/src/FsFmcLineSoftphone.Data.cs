/*
 * Handles the data that softphone clients exchange with an FMC line. SetSoftphoneData parses XML
 * operation data and goes one of two ways. A "response" completes a pending entry in m_operations
 * by invoking its stored callback. A "request" acts on a call: it passes SDP or candidate text to
 * SipClient, or raises the connected state. Each outcome is reported through FireOnSuccess or
 * FireOnLineError with the caller's async token. The helpers turn configuration entries into
 * nullable flags, build the client config with ICE servers fetched through a callback that may
 * wait up to five seconds, and keep diagnostics for the three most recently cached calls.
 */
#region Using directives

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitchPbxLib;
using CALBEREL.Atlas.SipB2Bua;
using CALBEREL.Atlas.SipB2Bua.Events;
using CALBEREL.Atlas.Telephony.PBX.Utils;
using CALBEREL.Atlas.Telephony.SoftphoneXmlLib;

using Action = CALBEREL.Atlas.Telephony.SoftphoneXmlLib.Action;

#endregion Using directives
/// <summary>
/// Sonderbehandlung für Softphones an der FmcPbx
/// </summary>
namespace CALBEREL.Atlas.Telephony.PBX
{
    #region using 
    #endregion using 

    public partial class FsFmcLine
        : XccBaseLine
    {
        #region fields

        private static readonly Random m_random = new Random();

        #endregion fields

        #region methods

        /// <summary>
        /// Validates the client and data class first, then parses a_data and dispatches on
        /// a_dataClass. Paths that reach the end of the outer switch report FireOnSuccess. Paths
        /// that return early have already reported, or leave reporting to the media callback. An
        /// unrecognised a_dataClass does nothing and still ends in success.
        /// </summary>
        public void SetSoftphoneData(Guid a_clientGuid, string a_dataClass, long a_dataId, string a_dataType, string a_data, string a_async)
        {
            string hostName;
            // Both checks throw before TrackAsyncRequestBegin, so a rejected call never produces
            // an async success or error event.
            if (!SoftphoneIsPossibleClient(a_clientGuid, out hostName)) throw new InvalidOperationException(nameof(a_clientGuid));
            if (string.IsNullOrEmpty(a_dataClass)) throw new ArgumentOutOfRangeException(nameof(a_dataClass));
            Log.Write(Log.INFO, "a_clientGuid:{0} HostName:{1}", a_clientGuid, hostName);
            TrackAsyncRequestBegin(a_async, nameof(SetSoftphoneData));

            try
            {
                var data = default(OperationData);
                // Only the type "xml" is parsed. Any other a_dataType, including null, leaves data
                // null, and the request is rejected just below.
                if (a_dataType == "xml")
                {
                    data = OperationData.Deserialize(a_data);
                }

                if (data == null)
                {
                    Log.Write(Log.WARN, "Invalid a_data!");
                    FireOnLineError(enumTelErrors.TELERR_INVALIDARG, "Invalid a_data!", a_async);
                    return;
                }

                Log.Write(Log.INFO, "a_clientGuid:{0}, a_dataClass:{1}", a_clientGuid, a_dataClass);
                switch (a_dataClass)
                {
                    case "response":
                        // TryRemove means a pending operation can be completed only once. A
                        // duplicate or unknown a_dataId logs a warning, breaks, and still ends in
                        // FireOnSuccess. Item3 holds the serialized original request and Item5 the
                        // callback to run.
                        if (!m_operations.TryRemove(a_dataId, out Tuple<string, string, string, DateTime, Action<FsFmcCallSoftphone.CallbackEventArgs>, Action> operation))
                        {
                            Log.Write(Log.WARN, "No operation for dataID:{0} found!", a_dataId);
                            break;
                        }
                        // The stored request is parsed again to learn which action the response
                        // answers. The incoming data only carries the status and payload.
                        var responseData = OperationData.Deserialize(operation.Item3);
                        if (responseData == null)
                        {
                            Log.Write(Log.WARN, "Response data is invalid!");
                            FireOnLineError(enumTelErrors.TELERR_INVALIDARG, "Response data is invalid!", a_async);
                            return;
                        }
                        else
                        {
                            Log.Write(Log.INFO, "Do responseData.Action thinks");
                            // Only these five actions invoke the callback. Any other action in the
                            // stored request is dropped without a callback and falls through to
                            // success.
                            switch (responseData.Action)
                            {
                                case Action.AddConfserviceuser:
                                case Action.DeleteConfserviceuser:
                                case Action.Refresh:
                                case Action.RemoveUserFromConference:
                                case Action.AddUserToConference:
                                    if (operation.Item5 == null)
                                    {
                                        Log.Write(Log.WARN, "Operation is invalid!");
                                        FireOnLineError(enumTelErrors.TELERR_INVALIDARG, "Operation is invalid!", a_async);
                                        return;
                                    }
                                    else if (data != null && data.Status == Status.OK)
                                    {
                                        // On Status.OK the callback receives the response payload
                                        // data.Data and an empty error text.
                                        operation.Item5.Invoke(new FsFmcCallSoftphone.CallbackEventArgs(a_dataId, data.Data, true, "", responseData.Action));
                                    }
                                    else
                                    {
                                        // On any other status the callback gets null data and a
                                        // message from FormatTelErrorMessage. That message is the
                                        // default text unless the status is exactly ERROR.
                                        operation.Item5.Invoke(new FsFmcCallSoftphone.CallbackEventArgs(a_dataId, null, false, FormatTelErrorMessage(data), responseData.Action));
                                    }
                                    break;
                            }
                        }
                        break;
                    case "request":
                        // data.ID identifies the call, and FindCall may return null. Actions not
                        // handled below do nothing and end in success.
                        var call = (FsFmcCallSoftphone)FindCall(data.ID);
                        switch (data.Action)
                        {
                            #region Action.SDP

                            case Action.SDP:
                            case Action.Refresh:
                                if (call == null)
                                {
                                    Log.Write(Log.ERROR, "Call not found!");
                                    FireOnLineError(enumTelErrors.TELERR_INVALIDARG, "Call not found!", a_async);
                                    return;
                                }
                                if (string.IsNullOrEmpty(data.Data))
                                {
                                    Log.Write(Log.ERROR, "Data may not be null!");
                                    FireOnLineError(enumTelErrors.TELERR_INVALIDARG, "Invalid Data!", a_async);
                                    return;
                                }
                                // Data starting with "xxx" is not treated as a full SDP. The
                                // three-character prefix is cut off, for example "xxxabc" becomes
                                // "abc", and the rest goes to SipClient.AddCandidate. Success is
                                // reported at once, and the candidate callback only logs.
                                if (data.Data.StartsWith("xxx"))
                                {
                                    // do not wait for callback during UAS_pending triggering for offer
                                    var sdp = data.Data.Substring(3);
                                    SipClient.AddCandidate(a_args =>
                                    {
                                        try
                                        {
                                            Log.Write(Log.INFO, "{0} B2BuaEventArgs: Sender:{1}, Type:{2}; Message:{3}", this, a_args.Sender, a_args.Type, a_args.Message);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Write(Log.FileInfo(), ex);
                                        }
                                    },
                                    call.Guid,
                                    sdp);
                                    FireOnSuccess(null, a_async);
                                    return;
                                }

                                // Success or error for this path is reported from inside the
                                // UpdateMedia callback. That is why the method returns right after
                                // the call instead of reaching the FireOnSuccess at the end, which
                                // would report twice.
                                SipClient.UpdateMedia(a_arg =>
                                {
                                    Log.Write(Log.INFO, "{0} B2BuaEventArgs: Sender:{1}, Type:{2}; Message:{3}", this, a_arg.Sender, a_arg.Type, a_arg.Message);
                                    // Only a CallMediaUpdated event counts as success. Any other
                                    // event type or instance is logged and reported as
                                    // TELERR_INVALIDARG.
                                    if (a_arg.Type == EnumEventArgsType.CallMediaUpdated)
                                    {
                                        if (!(a_arg is CallMediaUpdated callMediaUpdated))
                                        {
                                            Log.Write(Log.ERROR, a_arg.Message);
                                            FireOnLineError(enumTelErrors.TELERR_INVALIDARG, a_arg.Message, a_async);
                                        }
                                        else
                                        {
                                            FireOnSuccess(null, a_async);

                                            // Refresh also updates media. Only SDP sends the
                                            // resulting SDP back to the softphone, through
                                            // FirePhoneFeatureResponse under the same a_dataId.
                                            if (data.Action == Action.SDP)
                                            {
                                                FirePhoneFeatureResponse(call, new OperationData(call.Guid, DataType.SDP, callMediaUpdated.SDP, Action.SDP, SoftphoneActive, Status.OK), a_dataId);
                                                Log.Write(Log.INFO, "{0} Response SDP send: ID:{1}; Action:{2}", this, a_dataId, data.Action);
                                            }
                                            else
                                            {
                                                Log.Write(Log.INFO, "{0} Response SDP ignored: ID:{1};  Action:{2}", this, a_dataId, data.Action);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Log.Write(Log.ERROR, a_arg.Message);
                                        FireOnLineError(enumTelErrors.TELERR_INVALIDARG, a_arg.Message, a_async);
                                    }
                                },
                                call.Guid,
                                data.Data);
                                return;

                            #endregion Action.SDP
                            #region Action.SetAsConnected

                            case Action.SetAsConnected:
                                call?.AddDiagnosticMesssage(@"State: SET_AS_CONNECTED");
                                {
                                    // For inbound calls the answer is finalized before the
                                    // connected state is raised.
                                    if (call.IsInbound)
                                    {
                                        call.FinalizeAnswer();
                                    }

                                    // The call state and line state events are raised together
                                    // while SyncRoot is held, so other holders of the lock do not
                                    // run between them.
                                    using (var l = TimedLock.Lock(SyncRoot))
                                    {
                                        call.FireCallState(enumCallStates.Connected, FsFmcCallSoftphone.enumMediaStates.MS_CONNECTED);
                                        FireOnLineState(null, true);
                                    }
                                }
                                break;

                            #endregion Action.SetAsConnected
                            #region Action.SetAsDisconnected

                            // Only records a diagnostic entry. No call state changes here, and the
                            // request then ends in FireOnSuccess.
                            case Action.SetAsDisconnected:
                                call?.AddDiagnosticMesssage(@"State: SET_AS_DISCONNECTED");
                                break;

                            #endregion Action.SetAsDisconnected
                        }
                        break;
                }
                Log.Write(Log.INFO, "FireOnSuccess!");
                FireOnSuccess(null, a_async);
            }
            catch (Exception x)
            {
                // Every exception in the dispatch is reported with the same
                // TELERR_MEDIA_CONNECTION_FAILED code, whatever its cause.
                FireOnLineError(enumTelErrors.TELERR_MEDIA_CONNECTION_FAILED, "Exception occurred while SetSoftphoneData!", a_async);
                Log.Write(Log.FileInfo(), x);
            }
        }

        /// <summary>
        /// Maps configuration entries to nullable outputs. null means the entry was absent, or an
        /// ON/OFF entry had another status. CanMute and CanSpeaker copy entry.Supported directly.
        /// An unsupported entry type returns false at once, but outputs set by earlier entries keep
        /// their values. The loop runs between BeginLineStateChange and EndLineStateChange, and the
        /// flag passed to the end call stays false.
        /// </summary>
        private bool UpdateSoftphoneConfig(ConfigurationData a_data, out bool? a_canVideo, out int? a_fmcDeviceTypes, out bool? a_slave, out bool? a_enabled, out bool? a_keepAliveEnabled, out bool? a_canMute, out bool? a_canSpeaker)
        {
            a_canVideo = null;
            a_fmcDeviceTypes = null;
            a_enabled = null;
            a_slave = null;
            a_keepAliveEnabled = null;
            a_canMute = null;
            a_canSpeaker = null;

            var bLineChange = false;
            BeginLineStateChange();
            try
            {
                foreach (ConfigurationData.Entry entry in a_data.Entries)
                {
                    switch (entry.Type)
                    {
                        case ConfigurationType.CanMute:
                            a_canMute = entry.Supported;
                            break;
                        case ConfigurationType.CanSpeaker:
                            a_canSpeaker = entry.Supported;
                            break;
                        case ConfigurationType.Video:
                            if (entry.ConfigurationStatus == ConfigurationStatus.ON)
                            {
                                a_canVideo = true;
                                break;
                            }
                            else if (entry.ConfigurationStatus == ConfigurationStatus.OFF)
                            {
                                a_canVideo = false;
                            }
                            break;
                        case ConfigurationType.FMCDeviceTypes:
                            {
                                // Data that is not an integer leaves the output null. For example
                                // "5" gives 5, and "x" gives null.
                                if (int.TryParse(entry.Data, out int i))
                                {
                                    a_fmcDeviceTypes = i;
                                }
                            }
                            break;
                        case ConfigurationType.Slave:
                            if (entry.ConfigurationStatus == ConfigurationStatus.ON)
                            {
                                a_slave = true;
                                break;
                            }
                            else if (entry.ConfigurationStatus == ConfigurationStatus.OFF)
                            {
                                a_slave = false;
                            }
                            break;
                        case ConfigurationType.Enabled:
                            if (entry.ConfigurationStatus == ConfigurationStatus.ON)
                            {
                                a_enabled = true;
                                break;
                            }
                            else if (entry.ConfigurationStatus == ConfigurationStatus.OFF)
                            {
                                a_enabled = false;
                            }
                            break;
                        case ConfigurationType.KeepAliveEnabled:
                            if (entry.ConfigurationStatus == ConfigurationStatus.ON)
                            {
                                a_keepAliveEnabled = true;
                                break;
                            }
                            else if (entry.ConfigurationStatus == ConfigurationStatus.OFF)
                            {
                                a_keepAliveEnabled = false;
                            }
                            break;
                        default:
                            Log.Write(Log.WARN, "Warning: ConfigurationType is not supported!");
                            // Returning from inside try still runs the finally block, so
                            // EndLineStateChange is called on this path too.
                            return false;
                    }
                }
                return true;
            }
            catch (Exception x)
            {
                Log.Write(Log.FileInfo(), x);
                return false;
            }
            finally
            {
                // Runs on every exit path, whether the method returns true, false, or catches an
                // exception.
                EndLineStateChange(bLineChange);
            }
        }

        public void SoftphoneKeepAlive(Guid a_clientGuid, string a_sOptions)
        {
            // A keep-alive for an unknown client guid is ignored without an error.
            if (m_softphoneClients.TryGetValue(a_clientGuid, out var client))
            {
                client.KeepAlive(true);
            }
        }

        public void UpdateSoftphoneClientConfig()
        {
            // Nothing is sent unless the softphone is enabled and the line state has the Connected
            // flag set.
            if (!SoftphoneEnabled) return;

            if ((StateObject.SimpleState & enumLineStates.Connected) != 0)
            {
                FireOnLineFeature(enumFeatures.SoftphoneClientConfig, enumFeatureStates.Supported, EvaluateSoftphoneClientConfig());
            }
        }
        #region Helper methods
        private object ev()
        {
            return string.Format("UserDirectory initialized: SoftphoneSelected={0}", SoftphoneSelected);
        }

        /// <summary>
        /// Reads the "SoftphoneClientConfig" property as TelOptions and may add TURN/STUN URIs as
        /// PRIVATE/IceServerList. Returns the options object, or null if anything throws.
        /// </summary>
        private object EvaluateSoftphoneClientConfig()
        {
            try
            {
                var turnCallback = FmcPbx.GetStunTurnServerUrisCallback;
                var turnUris = default(string[]);
                if (turnCallback != null)
                {
                    // This request passes no call context (null), unlike GetStunTurnServerUris,
                    // which passes the call guid.
                    var turnTask = turnCallback(LineGuid, null);
                    // Blocks the calling thread for at most five seconds. On timeout the config is
                    // built without URIs. A faulted task makes Wait throw, and the catch below
                    // returns null.
                    if (turnTask != null && turnTask.Wait(TimeSpan.FromSeconds(5)))
                    {
                        turnUris = turnTask.Result;
                    }
                }
                var softphoneClientConfig = new TelOptions((string)Properties["SoftphoneClientConfig"].Value);
                // A configured IceServerList is never overwritten. URIs are written only when the
                // list is empty, separated by '|'.
                if (turnUris != null && turnUris.Length > 0 && string.IsNullOrEmpty(softphoneClientConfig.GetString("PRIVATE", "IceServerList", null)))
                {
                    softphoneClientConfig.SetListString("PRIVATE", "IceServerList", turnUris, '|');
                }
                return softphoneClientConfig.Options;
            }
            catch (Exception x)
            {
                Log.Write(Log.FileInfo(), x);
            }
            return null;
        }

        /// <summary>
        /// Looks for a live call first, then the diagnostics cache. If neither has the call,
        /// returns a single entry saying it was not found. An unknown client throws before any
        /// lookup.
        /// </summary>
        public (DateTime Timestamp, string Diagnostic)[] GetSoftphoneDiagnostics(Guid a_clientGuid, Guid a_guidCall, string a_sOptions = null)
        {
            if (!SoftphoneIsPossibleClient(a_clientGuid, out var hostName)) throw new InvalidOperationException(nameof(a_clientGuid));
            var call = FindCall<FsFmcCallSoftphone>(a_guidCall);
            if (call == null)
            {
                lock (m_cachedDiagnostics)
                {
                    // If the same call was cached more than once, the oldest matching record is
                    // returned.
                    var record = m_cachedDiagnostics.FirstOrDefault(x => x.Item1 == a_guidCall);
                    if (record != null) return record.Item2;
                }
                return new[] { (DateTime.UtcNow, $"Line: call {a_guidCall} not found") };
            }
            return call.GetSoftphoneDiagnostics(a_sOptions);
        }

        /// <summary>
        /// Keeps at most three records in insertion order. Adding a fourth removes index 0, the
        /// oldest, so calls cached earlier can no longer be looked up.
        /// </summary>
        internal void CacheSoftphoneDiagnostics(Guid a_guidCall, (DateTime Timestamp, string Diagnostic)[] a_diagnostics)
        {
            lock (m_cachedDiagnostics)
            {
                m_cachedDiagnostics.Add(Tuple.Create(a_guidCall, a_diagnostics));
                while (m_cachedDiagnostics.Count > 3)
                {
                    m_cachedDiagnostics.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Disposing swallows any exception. The field is set to null afterwards, so a repeated
        /// call does nothing.
        /// </summary>
        internal void DisableSpMobileCallTimer()
        {
            if (m_spMobileCallTimer != null)
            {
                try
                {
                    m_spMobileCallTimer?.Dispose();
                }
                catch
                {
                }
                this.m_spMobileCallTimer = null;
            }
        }

        /// <summary>
        /// Returns null if the call is null, the callback is missing, the task does not finish
        /// within five seconds, or an exception occurs. The exit diagnostic is written only when no
        /// exception occurs.
        /// </summary>
        internal string[] GetStunTurnServerUris(FsFmcCallSoftphone a_call)
        {
            if (a_call == null) return null;

            a_call.AddDiagnosticMesssage("GetStunTurnServerUris: enter");
            try
            {
                var turnCallback = FmcPbx.GetStunTurnServerUrisCallback;
                var turnUris = default(string[]);
                if (turnCallback != null)
                {
                    // The context tuple carries the call guid and two null values, so the callback
                    // can resolve URIs for this call.
                    var turnTask = turnCallback(LineGuid, (a_call.Guid, null, null));
                    if (turnTask != null && turnTask.Wait(TimeSpan.FromSeconds(5)))
                    {
                        turnUris = turnTask.Result;
                    }
                }
                a_call.AddDiagnosticMesssage($"GetStunTurnServerUris: exit, found={turnUris?.Length ?? 0}");
                return turnUris;
            }
            catch (Exception x)
            {
                Log.Write(Log.FileInfo(), x);
            }
            return null;
        }

        /// <summary>
        /// Builds the text only for Status.ERROR. Any other status, or null data, returns
        /// a_default. If Data is not blank it is appended on a new line: ErrorMsg "Busy" with Data
        /// "x" gives "Busy\nx".
        /// </summary>
        internal static string FormatTelErrorMessage(OperationData a_data, string a_default = "Unknown error occurred!")
        {
            if (a_data == null || a_data.Status != Status.ERROR) return a_default;
            var message = a_data.ErrorMsg;
            if (!string.IsNullOrWhiteSpace(a_data.Data))
            {
                message += "\n";
                message += a_data.Data;
            }
            return message;
        }
        #endregion Helper methods

        #endregion methods
    }
}
