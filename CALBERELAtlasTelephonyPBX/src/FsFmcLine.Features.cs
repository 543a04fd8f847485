/*
 * Handles a line's outgoing calls and its switchable features (mute, speaker, FMC control,
 * forwarding, forwarded-call list) on a FreeSWITCH-backed PBX. A plain call sets up two legs: leg
 * A rings the user's own FMC device or a given calling number, leg B reaches the destination, and
 * the completion is reported through OnAsyncResponse. When a softphone is selected, calls go
 * through SpMakeCall instead. SetFeature and GetFeature check that the line is open and that the
 * feature bit is set in the "Features" property, then hold SyncRoot while they dispatch. Most
 * feature changes end by sending a command object through LegControl.SendCalberelDbMessage and
 * firing either FireOnSuccess or FireOnLineError with the caller's async token.
 */
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Config;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.FileTransfer;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Constants;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using CALBEREL.Atlas.Telephony.PbxLib.DbSvc;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Property;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.SettingsFile;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.SoftphoneEntry;
using CALBEREL.Atlas.Telephony.PbxLib.TelHelpers;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.EventHandling;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsFmcLine : CALBEREL.Atlas.Telephony.PBX.XccBaseLine
    {
        #region MakeCall / SetFeature / GetFeature / NotifyFeature ...

        /// <summary>
        /// Starts a call from this line in one of three ways: through the softphone, as a
        /// consultation on the single existing call, or as a new two-leg call that first rings the
        /// user's FMC device.
        /// </summary>
        public override void MakeCall(string a_calledDestination, System.Guid a_guidCall, string a_async)
        {
            // Adds a " via AnyDevice" suffix to the log text only when the caller id differs from
            // a non-empty PlainFmcNumber.
            var addOn = string.Empty;  if (m_callerId != PlainFmcNumber && !string.IsNullOrEmpty(PlainFmcNumber)) addOn = " via AnyDevice "+PlainFmcNumber;
            Log.Write(Log.FileInfo(), Log.Prio.NORMAL, "request: new " + (this.SoftphoneSelected?"softphone":"") + " call" +addOn);

            Log.Write(Log.FileInfo(), Log.Prio.DEBUG, "a_calledDestination:{0} a_guidCall:{1} a_async:{2}", a_calledDestination, a_guidCall, a_async);

            base.VerifyInitialized();

            if (string.IsNullOrEmpty(a_calledDestination) || a_guidCall == System.Guid.Empty || string.IsNullOrEmpty(a_async))
            {
                throw new System.ArgumentNullException("One of the arguments is null or empty!");
            }

            // Softphone mode skips every FMC check, so the FmcNumber and OneNumber checks below
            // apply only to device calls.
            if (SoftphoneSelected)
            {
                // Call via SIP client (e.g. WIN-CLient)
                SpMakeCall(a_calledDestination, a_guidCall, a_async, null, null);
                return;
            }

            if (string.IsNullOrEmpty(this.FmcNumber) || string.IsNullOrEmpty(this.OneNumber))
            {
                throw new System.ApplicationException("\"OneNumber\" or \"FmcNumber\" is null or empty!");
            }

            // Works on a snapshot, so the count and state checks below all see the same list of
            // calls.
            var calls = SnapshotCalls;

            // Exactly one call that is CALLED or ON_HOLD turns this request into a consultation
            // from that call; in that case no new legs are created here.
            if (calls.Count == 1 && (calls[0].State == enumCallStates.CALLED || calls[0].State == enumCallStates.ON_HOLD))
            {
                FsFmcCall call = calls[0] as FsFmcCall;

                if (call == null)
                {
                    throw new System.ApplicationException("The existing call is not a FsFmcCall object!");
                }

                call.Consultation(a_calledDestination, a_guidCall, a_async);

                return;
            }

            // Any other existing call, or two or more calls, means the line is busy and the
            // request is rejected.
            if (calls.Count > 0)
            {
                throw new System.ApplicationException("Line have a Call or Invalid State!");
            }

            // Fresh ids for leg A (callId) and leg B (otherLegUuid); both go into NewCallData so
            // that the async response can link the legs to a_guidCall.
            var callId = System.Guid.NewGuid().ToString();
            var otherLegUuid = System.Guid.NewGuid().ToString();

            // This default is always replaced by one of the three branches below.
            var clip = a_calledDestination; // Default

            // The caller id shown on leg A is chosen in this order: the line's
            // AssistedCallerClipFirstLeg property if it is non-empty, then the line's own E.164
            // address if the PBX flag XccLineNumberAsClipFirstLeg is set, otherwise the configured
            // no-screening number for the destination.
            var assistedCallerClipFirstLeg = (string)Properties["AssistedCallerClipFirstLeg"].Value;
            if (!string.IsNullOrEmpty(assistedCallerClipFirstLeg))
            {
                clip = assistedCallerClipFirstLeg;
            }
            else if ((bool)((CALBEREL.Atlas.Telephony.PBX.Pbx)GatewayPbx).Properties["XccLineNumberAsClipFirstLeg"].Value)
            {
                clip = LineAddressE164;
            }
            else
            {
                clip = GetClipNoScreeningNumber(a_calledDestination); // Configured Clip depended of OneNumber, FMC or else..
            }

            // Leg A rings the user's own FMC number. It carries the formatted destination in
            // E164DestinationNo, so the dialplan knows where to bridge once the device answers.
            FreeSwitch.OriginateData originateDataA = new FreeSwitch.OriginateData
            (
                sipUri: GetSipUri(this.FmcNumber),
                clip: clip,
                cpn: "",
                callId: callId,
                cpnName: ""
            );
            originateDataA.E164DestinationNo = base.CnoService.DisplayToDisplayFmt(a_calledDestination, enumCallNumberFormat.ForCall);

            // Leg B goes to the destination and shows the caller id returned by GetCallerId
            // together with the owner's display name.
            FreeSwitch.OriginateData originateDataB = new FreeSwitch.OriginateData
            (
                sipUri: GetSipUri(a_calledDestination),
                clip: GetCallerId(a_calledDestination),
                cpn: GetOwnerDisplayName(),
                callId: otherLegUuid,
                cpnName: ""
            );

            // The job type Call, the async token and OnAsyncResponse tie the originate result back
            // to this line, and SetCallGuids attaches the client's call guid.
            FreeSwitch.AsyncCmd asyncCmd = new FreeSwitch.AsyncCmd(FreeSwitch.enumJobType.Call, a_async, OnAsyncResponse);
            asyncCmd.SetCallGuids(new System.Collections.Generic.List<System.Guid>() { a_guidCall } );

            asyncCmd.Extended = new NewCallData(a_calledDestination, callId, otherLegUuid);

            // Originates leg A over the gateway's SIP profile and then hands control to the
            // dialplan with both sets of originate data.
            GatewayPbx.XccSession.LegControl.EstablishCallLegAndGoToDialplan
            (
                originateDataA: originateDataA,
                originateDataB: originateDataB,
                asyncCmd: asyncCmd,
                a_sipProfileName: GatewayPbx.SipProfileName
            );
        }

        /// <summary>
        /// Works like MakeCall, except that leg A rings the given calling destination instead of
        /// the FMC number. There is no softphone path and no consultation: any existing call makes
        /// the request fail.
        /// </summary>
        public override void MakeAssistedCall(string a_callingDestination, string a_calledDestination, System.Guid a_guidCall, System.TimeSpan a_timeout, string a_async)
        {
            Log.Write(Log.FileInfo(), Log.Prio.DEBUG, "a_callingDestination:{0} a_calledDestination:{1} a_guidCall:{2} a_async:{3}", a_callingDestination, a_calledDestination, a_guidCall, a_async);

            base.VerifyInitialized();

            // These are checked one at a time, so the exception names the first missing argument.
            if (a_guidCall == System.Guid.Empty)
            {
                throw new System.ArgumentNullException("\"a_guidCall\" is empty!");
            }

            if (string.IsNullOrEmpty(a_async))
            {
                throw new System.ArgumentNullException("\"a_async\" is null or empty!");
            }

            if (string.IsNullOrEmpty(a_calledDestination))
            {
                throw new System.ArgumentNullException("\"a_calledDestination\" is null or empty!");
            }

            if (string.IsNullOrEmpty(a_callingDestination))
            {
                throw new System.ApplicationException("\"a_callingDestination\" is null or empty!");
            }

            if (SnapshotCalls.Count > 0)
            {
                throw new System.ApplicationException("Line have a Call or Invalid State!");
            }

            // callIdA is the id of leg A and callIdB the id of leg B; both go into NewCallData in
            // that order.
            var callIdA = System.Guid.NewGuid().ToString();
            var callIdB = System.Guid.NewGuid().ToString();

            // The caller id for leg A is picked by the same rules as in MakeCall.
            var clip = a_calledDestination; // Default

            var assistedCallerClipFirstLeg = (string)Properties["AssistedCallerClipFirstLeg"].Value;
            if (!string.IsNullOrEmpty(assistedCallerClipFirstLeg))
            {
                clip = assistedCallerClipFirstLeg;
            }
            else if ((bool)((CALBEREL.Atlas.Telephony.PBX.Pbx)GatewayPbx).Properties["XccLineNumberAsClipFirstLeg"].Value)
            {
                clip = LineAddressE164;
            }
            else
            {
                clip = GetClipNoScreeningNumber(a_calledDestination); // Configured Clip depended of OneNumber, FMC or else..
            }

            FreeSwitch.OriginateData originateDataA = new FreeSwitch.OriginateData
            (
                sipUri: GetSipUri(a_callingDestination),
                clip: clip,
                cpn: "",
                callId: callIdA,
                cpnName: ""
            );
            originateDataA.E164DestinationNo = base.CnoService.DisplayToDisplayFmt(a_calledDestination, enumCallNumberFormat.ForCall);

            FreeSwitch.OriginateData originateDataB = new FreeSwitch.OriginateData
            (
                sipUri: GetSipUri(a_calledDestination),
                clip: GetCallerId(a_calledDestination),
                cpn: GetOwnerDisplayName(),
                callId: callIdB,
                cpnName: ""
            );

            FreeSwitch.AsyncCmd asyncCmd = new FreeSwitch.AsyncCmd(FreeSwitch.enumJobType.Call, a_async, OnAsyncResponse);
            asyncCmd.SetCallGuids(new System.Collections.Generic.List<System.Guid>() { a_guidCall } );
            asyncCmd.Extended = new NewCallData(a_calledDestination, callIdA, callIdB);

            // Set before the originate, so the call created from the resulting events is built as
            // an FsFmcCall.
            ForceCreateFsFmcCall = true;

            GatewayPbx.XccSession.LegControl.EstablishCallLegAndGoToDialplan
            (
                originateDataA: originateDataA,
                originateDataB: originateDataB,
                asyncCmd: asyncCmd,
                a_sipProfileName: GatewayPbx.SipProfileName
            );
        }

        /// <summary>
        /// Checks the preconditions, then runs the handler for the requested feature while holding
        /// SyncRoot. An unknown feature type is ignored without any success or error event.
        /// </summary>
        public override void SetFeature(enumFeatures a_type, enumFeatureStates a_state, object a_data, string a_async)
        {
            Log.Write(Log.FileInfo(), Log.Prio.DEBUG, string.Format("type:{0} state:{1}", a_type, a_state));

            base.VerifyInitialized();

            // The line must be open; otherwise TelException LinePbxInconsistent is thrown.
            if ((base.SimpleState & Line.LineState.Open) == 0)
            {
                throw new TelException(enumTelErrors.LinePbxInconsistent, Pbx);
            }

            // a_type is tested as a bit flag against the "Features" property; a feature that is
            // not in the mask throws LineFeaturesNotSupported.
            if ((a_type & (enumFeatures)Properties["Features"].Value) == 0)
            {
                throw new TelException(enumTelErrors.LineFeaturesNotSupported, Pbx);
            }

            // Every handler below runs inside this lock, so changes to feature state from
            // different requests are serialized.
            using (var autoLock = TimedLock.Lock(SyncRoot))
            {
                switch (a_type)
                {
                    case enumFeatures.LSM:
                        LsmFeatureHandler(a_state, a_data, a_async);
                        break;
                    case enumFeatures.AS:
                        AsFeatureHandler(a_state, a_data, a_async);
                        break;
                    case enumFeatures.FMC_CONTROLL:
                        FmcContollHandler(a_state, a_data, a_async);
                        break;
                    case enumFeatures.FORWARDING:
                        ForwardingFeatureHandler(a_type, a_state, a_data, a_async);
                        break;
                    case enumFeatures.FORWARDED_CALL_LIST:
                        ForwardedCallListFeatureHandler(a_state, a_data, a_async);
                        break;
                    default:
                        break;
                }
            }       
        }
        #region Feature Handlers
        /// <summary>
        /// Mute control, allowed only when the softphone has been acknowledged. Toggle flips the
        /// current Muted value. On or Off when the line is already in that state does not call
        /// SetMute again; it only repeats the feature event, and only if CanMute is true.
        /// </summary>
        private void LsmFeatureHandler(enumFeatureStates a_state, object a_data, string a_async)
        {

            if (!SoftphoneSelectedAck)
            {
                FireOnLineError(enumTelErrors.UnspecifiedError, "Line is not set to a softphone!", a_async);
                return;
            }

            // An invalid state fires a line error and returns before FireOnSuccess, so the caller
            // gets exactly one of the two responses.
            switch (a_state)
            {
                case enumFeatureStates.Toggle:
                    SetMute(!Muted);
                    break;
                case enumFeatureStates.On:
                    if (Muted)
                    {
                        if(CanMute)
                            FireOnLineFeature(enumFeatures.LSM, enumFeatureStates.On);
                    }
                    else
                    {
                        SetMute(true);
                    }
                    break;
                case enumFeatureStates.Off:
                    if (!Muted)
                    {
                        if(CanMute)
                            FireOnLineFeature(enumFeatures.LSM, enumFeatureStates.Off);
                    }
                    else
                    {
                        SetMute(false);
                    }
                    break;
                default:
                    FireOnLineError(enumTelErrors.UnspecifiedError, "Invalid FeatureState!", a_async);
                    return;
            }
            // Success is reported once SetMute has been called, not when the mute state has been
            // confirmed.
            base.FireOnSuccess(null, a_async);
        }
        /// <summary>
        /// Speaker control, built the same way as the mute handler: Toggle flips SpeakerOn, and a
        /// request for the state the line is already in only repeats the event when CanSpeaker is
        /// true.
        /// </summary>
        private void AsFeatureHandler(enumFeatureStates a_state, object a_data, string a_async)
        {
            
            if (!SoftphoneSelectedAck)
            {
                base.FireOnLineError(enumTelErrors.UnspecifiedError, "Line is not set to a softphone!", a_async);
                return;
            }

            switch (a_state)
            {
                case enumFeatureStates.Toggle:
                    SetSpeaker(!SpeakerOn);
                    break;
                case enumFeatureStates.On:
                    if (SpeakerOn)
                    {
                        if(CanSpeaker)
                            base.FireOnLineFeature(enumFeatures.AS, enumFeatureStates.On);
                    }
                    else
                    {
                        SetSpeaker(true);
                    }
                    break;
                case enumFeatureStates.Off:
                    if (!SpeakerOn)
                    {
                        if(CanSpeaker)
                            base.FireOnLineFeature(enumFeatures.AS, enumFeatureStates.Off);
                    }
                    else
                    {
                        SetSpeaker(false);
                    }
                    break;
                default:
                    FireOnLineError(enumTelErrors.UnspecifiedError, "Invalid FeatureState!", a_async);
                    return;
            }
            FireOnSuccess(null, a_async);
        }
        /// <summary>
        /// Applies FMC settings sent by the client as TelOptions. An "Action" option handles
        /// special requests and returns early; otherwise the handler updates the softphone
        /// selection and device flags, normalizes the feature state, and either writes or deletes
        /// the FMC number. Any exception is reported as a line error on a_async.
        /// </summary>
        private void FmcContollHandler(enumFeatureStates a_state, object a_data, string a_async)
        {
            try
            {
                // A SIP profile name is needed for every command built below.
                if (string.IsNullOrEmpty(GatewayPbx.SipProfileName))
                {
                    throw new System.ApplicationException("XccProfileName is empty!");
                }

                TelOptions telOptions = new TelOptions(a_data);

                if (Log.IsPrioAllowed(Log.Prio.DEBUG))
                {
                    Log.Write(Log.FileInfo(), Log.Prio.DEBUG, "TelOptions {0}", telOptions.Options);
                }

                // Special Action requested?
                var action = telOptions.GetString("Action", "");
                if (!string.IsNullOrEmpty(action))
                {
                    // SIP user name from fs_xcc_port_sip_control_protocol_e8f45a98-6563-427e-95cf-efcac43ecda0 received.
                    if (action == "SipSoftphoneData")
                    {
                        this.SipUserName = telOptions.GetString("UserName", "");
                        this.SipPassword = telOptions.GetString("Password", "");
                        FireOnSuccess(null, a_async);
                        return;
                    }
                    else if (action.StartsWith("handover"))
                    {
                        FireOnSuccess(null, a_async);

                        var call = SnapshotCalls.FirstOrDefault() as FsFmcCall; // The new Primary Call

                        if (call == null)
                        {
                            return;
                        }

                        call.SeamlessHandover("sofia/gateway/GW_H3KSip/170", Guid.NewGuid(), "test");

                        return;
                    }
                }

                // The previous softphone mode is read before SoftphoneSelected is overwritten,
                // because the switch-back step below compares the old mode with the new one.
                var isSoftphoneUsedInOldMode = SoftphoneSelectedAck || SoftphoneSelected;
              
                // Softphone used in Ack-Mode (TelOptions["Code"] == 0) or in Basic-Mode (TelOptions["Code"] == -1).  
                SoftphoneSelected = telOptions.GetBool("Softphone", false);

                // An absent option defaults to 0.
                FmcDeviceFlags = telOptions.GetInt("FmcDeviceFlags", 0);

                // FMC-Control was used in old mode with Softphone and the Client
                // is still using the old mode, let the handler switch over back to Desktop-Phone.
                if (isSoftphoneUsedInOldMode && !SoftphoneSelected)
                {

                    // Stop SIP Client if it was used.
                    this.StopSipClient();

                    // Clear any Softphone Client Data.
                    m_softphoneClients.Clear();

                    // Synchronize changes with the Storage.
                    HandleSoftphoneClientsChanged();

                    // Switch back to Desktop-Phone.
                    FireOnPhoneState(enumPhoneStates.None);
                }

                // Only On and Off are kept. Any other state, for example Toggle, is logged and
                // stored as Off.
                m_fmcFeatureState = a_state;
                switch (a_state)
                {
                    case enumFeatureStates.On:
                        Log.Debug(Log.FileInfo(), "\"OneNumber\" will turn on!");
                        break;
                    case enumFeatureStates.Off:
                        Log.Debug(Log.FileInfo(), "\"OneNumber\" will turn off!");
                        break;
                    default:
                        {
                            Log.Warn(Log.FileInfo(), "{0} is not supported for the ONE_NUMBER feature and will turn off", a_state);
                            m_fmcFeatureState = enumFeatureStates.Off;
                            break;
                        }
                }

                // If the FMC number cannot be built or sent, the number is deleted on the gateway
                // for this line. This handler still reports success in that case.
                if (!SetFmcNumber(telOptions))
                {
                    XccPbx.XccSession.LegControl.SendCalberelDbMessage(FsXmlLibOneNumber.GetCommandObjectDeleteFmcNumber(LineAddressE164, GatewayPbx.SipProfileName));
                }
                // Last needed settings are written, proceed with DelayStart
                else if (SoftphoneSelected && FmcPbx.ConfigWrittenCompleted)
                {
                    Log.Debug(Log.FileInfo(), () => "DelayedSipClientStart()");
                    DelayedSipClientStart();
                }
                
                base.FireOnSuccess(null, a_async);
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
                base.FireOnLineError(enumTelErrors.UnspecifiedError, e.Message, a_async);
            }
        }
        /// <summary>
        /// Parses the forwarding options into FwdItems, builds the gateway command for this line's
        /// E.164 address with ForwardingHelper, and sends it. Success is fired once the command has
        /// been sent; any exception becomes a line error.
        /// </summary>
        private void ForwardingFeatureHandler(enumFeatures a_type, enumFeatureStates a_state, object a_data, string a_async)
        {
            try
            {
                FwdItems fwdItems = new FwdItems();

                var telOptions = new TelOptions(a_data);
                fwdItems.Parse(a_type, a_state, telOptions);

                var setCommand = ForwardingHelper.GetForwarding(GatewayPbx.SipProfileName, LineAddressE164, fwdItems, this);

                XccPbx.XccSession.LegControl.SendCalberelDbMessage(setCommand);
                base.FireOnSuccess(null, a_async);
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
                base.FireOnLineError(enumTelErrors.UnspecifiedError, e.Message, a_async);
            }
        }
        /// <summary>
        /// Updates the forwarding entries held in m_forwardings and sends the whole object to the
        /// gateway. On puts each dialOneNumber entry into CallList_On; any other state puts it back
        /// to On.
        /// </summary>
        private void ForwardedCallListFeatureHandler(enumFeatureStates a_state, object a_data, string a_async)
        {
            try
            {
                FmcForwarding dialOneNumber = null;

                bool bSetStateOn = false;
                // Items is cast to object[], and entries that are not FmcForwarding are skipped.
                foreach (object o in m_forwardings.Items as object[])
                {
                    FmcForwarding fmcForwarding = o as FmcForwarding;
                    if (null != fmcForwarding)
                    {
                        if (fmcForwarding.type == ForwardingType.dialOneNumber)
                        {
                            // State can be "On" or "CallListOff"
                            if (a_state == enumFeatureStates.On)
                            {
                                fmcForwarding.state = ForwardState.CallList_On;
                                bSetStateOn = true;
                            }
                            else     // off!
                            {
                                fmcForwarding.state = ForwardState.On;
                            }

                        }
                        else if (fmcForwarding.type == ForwardingType.FollowMe)
                        {
                            // get the FmcForwarding FollowMe reference out of the for-loop
                            dialOneNumber = fmcForwarding;
                        }
                    }
                }
                // Applies only when at least one dialOneNumber entry was switched to CallList_On
                // and a FollowMe entry was found; that FollowMe entry's state is then set to On.
                if (bSetStateOn && dialOneNumber != null)
                {
                    // maybe DialOneNumber is "On" so Switch "FollowMe" off to show Forwarded Call List in XPhone
                    dialOneNumber.state = ForwardState.On;
                }

                XccPbx.XccSession.LegControl.SendCalberelDbMessage(m_forwardings);
                base.FireOnSuccess(null, a_async);
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
                base.FireOnLineError(enumTelErrors.UnspecifiedError, e.Message, a_async);
            }
        }

        #endregion
        /// <summary>
        /// Builds the set-FMC-number command for this line, lets FillCommand fill in its FmcGw
        /// item, and sends it. Returns true only when FillCommand succeeds and the send does not
        /// throw; exceptions are logged and give false.
        /// </summary>
        private bool SetFmcNumber(TelOptions a_telOp = null)
        {
            try
            {
                // Avoid to apply old TelOptions from a previous event.
                if (a_telOp != null)
                {
                    m_telOptions = a_telOp;
                }
                    
              // Get Settings
                var cmd = FsXmlLibOneNumber.GetCommandObjectSetFmcNumber(GatewayPbx.SipProfileName, LineAddressE164);

                //NOTE - The encapsulated Items{} may contain more than one item.
                CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.FmcGw fmcGw = ((IEnumerable<Object>)cmd.Items).ElementAt(0) as FmcGw;

                // FillCommand decides whether there is anything to apply; when it returns false,
                // nothing is sent and the method returns false.
                if (FillCommand(fmcGw))
                {
                    // Apply Settings
                    Log.Write(Log.FileInfo(), Log.Prio.INFO, string.Format("IsSoftphone:[{0}] ", fmcGw.FmcUser.isSoftphoneEnabled) +
                                                           string.Format("IsActive:[{0}] ", fmcGw.FmcUser.isActive) +
                                                           "fmcNumber:[" + fmcGw.FmcUser.fmcNumber + "] " +
                                                           "RedirectId:[" + fmcGw.FmcUser.redirectingId + "] " +
                                                           "OneNumber:[" + fmcGw.FmcUser.fromNumber + "] " +
                                                           "FromName:[" + fmcGw.FmcUser.fromName + "] " +
                                                           string.Format("FollowMe:[{0}] ", fmcGw.FmcUser.followMe) +
                                                           "Tag:[" + fmcGw.FmcUser.tag + "]!");
                    XccPbx.XccSession.LegControl.SendCalberelDbMessage(cmd);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
            }
            return false;
        }

        /// <summary>
        /// Reports the current state of a feature under the same open-line and feature-mask checks
        /// as SetFeature. Feature types without a case return NotDefined and null data.
        /// </summary>
        public override void GetFeature(enumFeatures a_type, out enumFeatureStates a_state, out object a_data)
        {
            Log.Write(Log.FileInfo(), Log.Prio.DEBUG, string.Format("type: {0}", a_type));

            // The out values get their defaults before any check, so types that have no case still
            // return NotDefined and null.
            a_state = enumFeatureStates.NotDefined;
            a_data = null;

            base.VerifyInitialized();

            if ((base.SimpleState & Line.LineState.Open) == 0)
            {
                throw new TelException(enumTelErrors.LinePbxInconsistent, Pbx);
            }

            if ((a_type & (enumFeatures)Properties["Features"].Value) == 0)
            {
                throw new TelException(enumTelErrors.LineFeaturesNotSupported, Pbx);
            }

            using (var autoLock = TimedLock.Lock(SyncRoot))
            {
                switch (a_type)
                {
                    case enumFeatures.FMC_CONTROLL:
                        {
                            // FMC control counts as On whenever GetFmcTelOptions returns options,
                            // and those options are returned as the data; null means Off.
                            TelOptions tmpTelOptions = GetFmcTelOptions();
                            a_data = tmpTelOptions;
                            if (tmpTelOptions != null)
                            {
                                a_state = enumFeatureStates.On;
                            }
                            else
                            {
                                a_state = enumFeatureStates.Off;
                            }
                            break;
                        }
                    case enumFeatures.FORWARDING:
                        {
                            // Converts the stored m_forwardings into FwdItems and serializes them
                            // back into a state and TelOptions.
                            FwdItems fwdItems = ForwardingHelper.GetFwdItems(m_forwardings);

                            TelOptions telOp = null;
                            fwdItems.Serialize(enumFeatures.FORWARDING, ref a_state, ref telOp);
                            a_data = telOp;
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }


        }

        /// <summary>
        /// Serializes m_forwardings to XML while holding SyncRoot and passes it to the PBX's
        /// SetForwardingCallback with the line's GUID. Returns the task's result only if the task
        /// exists and finishes within 20 seconds; every other path logs and returns false.
        /// </summary>
        private bool StoreForwarding()
        {
            try
            {
                var callback = GatewayPbx.SetForwardingCallback;
                if (callback == null)
                {
                    Log.Error(Log.FileInfo(), "callback (SetForwardingCallback) is null!");
                    return false;
                }

                string xmlContent = null;
                // Only the serialization runs under the lock; the callback and the wait run after
                // it is released, so a wait of up to 20 seconds does not block other users of
                // SyncRoot.
                using (TimedLock.Lock(SyncRoot))
                {
                    if (null == m_forwardings)
                    {
                        Log.Error(Log.FileInfo(), "m_forwarding is null!");
                        return false;
                    }

                    string error;
                    xmlContent = FsXmlLibHelper.ObjectToXmlString(m_forwardings, out error);
                }

                // When serialization gives no XML, the callback is not called, and the error below
                // is logged.
                if (xmlContent != null)
                {
                    var setForwardingTask = callback((Guid)Properties["LineGUID"].Value, xmlContent);

                    if (setForwardingTask != null && setForwardingTask.Wait(TimeSpan.FromSeconds(20)))
                    {
                        return setForwardingTask.Result;
                    }
                }
                Log.Write(Log.FileInfo(), Log.Prio.ERROR, "Could not store forwarding informations!");
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
            }
            return false;
        }
        #endregion
    }
}
