/*
 * Builds the directory entry that describes this line to the FreeSwitch side, and drives outgoing
 * softphone calls and the mute and speaker features through the line's softphone clients.
 * SpMakeCall checks the line state and decides which client places the call while holding
 * OwnSyncRoot, then creates the call object, fills in caller data and custom headers, and either
 * runs it through ExecuteCall or starts it as an assisted call. ExecuteCall sends a MakeCall
 * request to the active client. When that succeeds, it passes the returned data to
 * SipClient.MakeCall. SetMute and SetSpeaker send commands to the active client and update the
 * line feature state. Connection events from the SIP client are turned into phone state changes.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

using CALBEREL.Atlas.Telephony.SoftphoneXmlLib;
using CALBEREL.Atlas.SipB2Bua.Events;
using Action = CALBEREL.Atlas.Telephony.SoftphoneXmlLib.Action;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsFmcLine : XccBaseLine
    {
        /// <summary>
        /// Builds the user element for this line: the id is LineAddressE164, the private section
        /// holds the SIP URI, the profile name and the line address, and the only param is the line
        /// password. The softphone gateway parts are added only when SipSoftphoneEnabled. One
        /// generated name, for example "GW_200_ext" for LineAddressExt "200" and profile "ext", is
        /// used for default_gateway, for register-gateway and as the gateway's own name, so all
        /// three have to stay in step.
        /// </summary>
        private FreeSwitchXmlLib.user GetUserDirectory()
        {
            FreeSwitchXmlLib.user domain = new FreeSwitchXmlLib.user();

            domain.id = LineAddressE164;

            domain.calberel_private = new FreeSwitchXmlLib.userCalberel_private();
            domain.calberel_private.uri = new FreeSwitchXmlLib.userCalberel_privateUri();
            // SipUri is an empty string when SoftphoneEnabled is false, so the uri name can be
            // empty here.
            domain.calberel_private.uri.name = SipUri;
            domain.calberel_private.pbx = new FreeSwitchXmlLib.userCalberel_privatePbx();
            domain.calberel_private.pbx.name = GatewayPbx.SipProfileName;
            domain.calberel_private.line = new FreeSwitchXmlLib.userCalberel_privateLine();
            domain.calberel_private.line.name = LineAddress;
            
            // params
            FreeSwitchXmlLib.userParam passwordParam = new FreeSwitchXmlLib.userParam();
            passwordParam.name = "password";
            passwordParam.value = Password;
            domain.@params = new FreeSwitchXmlLib.userParam[] { passwordParam };

            if (SipSoftphoneEnabled)
            {
                // variables
                FreeSwitchXmlLib.userVariable defaultGatewayVariable = new FreeSwitchXmlLib.userVariable();
                defaultGatewayVariable.name = "default_gateway";
                defaultGatewayVariable.value = "GW_" + LineAddressExt + "_" + GatewayPbx.SipProfileName;
                FreeSwitchXmlLib.userVariable registerGatewayVariable = new FreeSwitchXmlLib.userVariable();
                registerGatewayVariable.name = "register-gateway";
                registerGatewayVariable.value = "GW_" + LineAddressExt + "_" + GatewayPbx.SipProfileName;

                // gateway
                FreeSwitchXmlLib.userGateway gateway = new FreeSwitchXmlLib.userGateway();
                gateway.name = "GW_" + LineAddressExt + "_" + GatewayPbx.SipProfileName;
                FreeSwitchXmlLib.userGatewayParam userNameParam = new FreeSwitchXmlLib.userGatewayParam();
                userNameParam.name = "username"; userNameParam.value = SipUserName;
                FreeSwitchXmlLib.userGatewayParam gatewayPasswordParam = new FreeSwitchXmlLib.userGatewayParam();
                gatewayPasswordParam.name = "password"; gatewayPasswordParam.value = SipPassword;
                FreeSwitchXmlLib.userGatewayParam proxyParam = new FreeSwitchXmlLib.userGatewayParam();
                proxyParam.name = "proxy";
                // The proxy is written as "host:port" from FmcPbx properties, for example "gw" and
                // 5060 give "gw:5060". The direct casts throw if those properties hold values of
                // other types.
                proxyParam.value = string.Format("{0}:{1}", (string)FmcPbx.Properties["XccGwPbxIP"].Value, (int)FmcPbx.Properties["XccGwPbxPort"].Value);
                FreeSwitchXmlLib.userGatewayParam registerParam = new FreeSwitchXmlLib.userGatewayParam();
                registerParam.name = "register";
                // The gateway's register param is taken from this line's permanent-register
                // property and written as the literal "true" or "false".
                registerParam.value = (bool)this.Properties["XccSipSoftphonePermanentRegister"].Value ? "true" : "false";

                gateway.param = new FreeSwitchXmlLib.userGatewayParam[] { userNameParam, gatewayPasswordParam, proxyParam, registerParam };

                domain.variables = new FreeSwitchXmlLib.userVariable[] { defaultGatewayVariable, registerGatewayVariable };
                domain.gateways = new FreeSwitchXmlLib.userGateway[] { gateway };
            }
            else
            {
                // Without the softphone, variables becomes an empty array and gateways is not
                // assigned in this method.
                domain.variables = new FreeSwitchXmlLib.userVariable[0];
            }

            return domain;
        }

        /// <summary>
        /// The URI has the form "&lt;E164 address&gt;@&lt;SIP domain&gt;", for example
        /// "4930123@domain". It is empty when the softphone is disabled.
        /// </summary>
        public string SipUri
        {
            get
            {
                if (SoftphoneEnabled)
                {
                    return string.Format("{0}@{1}", LineAddressE164, FmcPbx.SipDomainName);
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Throws unless the phone state has the Inservice flag. A consultation to a test number is
        /// reported through FireOnLineError and the method returns without throwing. Client
        /// selection and call creation happen together under OwnSyncRoot, so other code holding
        /// that lock sees either both or neither.
        /// </summary>
        internal void SpMakeCall(string a_calledDestination, Guid a_guidCall, string a_async, Guid? a_dependGuid = null, Guid? a_softphoneGuid = null)
        {
            if (!StateObject.PhoneState.HasFlag(enumPhoneStates.Inservice))
            {
                throw new ApplicationException("Softphone is not INSERVICE!");
            }

            // On isPilotlineFmc the callTarget could also be a testCallNumber
            string testCallDestination;
            bool isTestCall = false;
            if (GatewayPbx.IsTestCallNumber(a_calledDestination, out testCallDestination))
            {
                // A consultation is marked by a_dependGuid being set. Such a call to a test number
                // is rejected before any call object exists.
                if (a_dependGuid != null)
                {
                    Log.Error("Consultation to a test call is not supported!");
                    FireOnLineError(enumTelErrors.NOT_SUPPORTED, "Consultation to a test call is not supported!", a_async);
                    return;
                }
                isTestCall = true;
                Log.Debug("It is a test call and the destination " + a_calledDestination + " will changed to " + testCallDestination + ".");
            }


            // When no client guid is passed, the guid is taken from the thread context, and a
            // Guid.Empty there is treated as no client.
            if (!a_softphoneGuid.HasValue) // own client request
            {
                a_softphoneGuid = TelThreadContext.SofthoneGuid;
                if (a_softphoneGuid.HasValue && a_softphoneGuid.Value == Guid.Empty)
                {
                    a_softphoneGuid = null;
                }
            }

            // This check can only fail for a Guid.Empty passed in explicitly, because an empty
            // guid from the context was already cleared above.
            if (a_softphoneGuid.HasValue && a_softphoneGuid == Guid.Empty)
            {
                throw new ArgumentNullException("Softhone Guid is empty");
            }

            bool assisted = false;
            FsFmcCallSoftphone fsCall;

            using (var l = TimedLock.Lock(OwnSyncRoot))
            {
                SetSoftphoneActive(Guid.Empty, false);

                string reqClientName;

                //WIN-14452: Allowed consultation initiated on any connected device
                if (a_dependGuid.HasValue && SoftphoneIsPossibleClient(SoftphoneActive, out reqClientName))
                {
                    string clientName;
                    SoftphoneIsPossibleClient(a_softphoneGuid.GetValueOrDefault(), out clientName);
                    // In the consultation branch, the currently active client places the call, and
                    // the active client is not changed.
                    Log.Info("The client on host '{0}' will initialize a new consultation call initiated by host '{1}'", reqClientName, clientName);
                }
                else if (SoftphoneIsPossibleClient(a_softphoneGuid.GetValueOrDefault(), out reqClientName,
                    CheckFmcDeviceTypes.OutgoingCall, true))
                {
                    // Another client is already active, so this request is refused. The error
                    // message names the requesting host and the host that must be used.
                    if (SoftphoneActive != Guid.Empty && SoftphoneActive != a_softphoneGuid.Value)
                    {
                        string clientName;
                        SoftphoneIsPossibleClient(SoftphoneActive, out clientName);

                        throw new ApplicationException(
                            string.Format("Invalid client: '{0}' required: '{1}'", reqClientName, clientName));
                    }

                    // The first client to place a call becomes the active one.
                    if (SoftphoneActive == Guid.Empty)
                    {
                        SetSoftphoneActive(a_softphoneGuid.Value);
                    }

                    Log.Info("The client on host '{0}' will initialize a new call", reqClientName);
                }
                else
                {
                    // The requester cannot place the call itself, so the call is assisted. This is
                    // allowed only when at least one enabled client supports outgoing calls on
                    // this line's device types.
                    if (!m_softphoneClients.Values.Any(x => x.ClientIsEnabledAndHasFmcDeviceTypes(this.FmcDeviceFlags, CheckFmcDeviceTypes.OutgoingCall, true)))
                    {
                        throw new ApplicationException("No softphone client available!");
                    }
                    Log.Info("New AssistedCall initiated by host '{0}'", reqClientName);
                    assisted = true;
                }

                // Creating the call inside the lock ties the call object to the client decision
                // made just above.
                fsCall = (FsFmcCallSoftphone)CreateNewCall(a_guidCall);
                fsCall.IsAssisted = assisted;
            }

            if (isTestCall)
            {
                fsCall.IsTestcall = true;
                fsCall.TestDestination = testCallDestination;
                fsCall.TestDestinationNumber = a_calledDestination;
            }

            // DependGuid information has to be added to the FsFmcCallSoftphone object before the fsCall.AddFsCallFlags(enumFsFmcCallFlags.Outgoing).
            // The congestion change event requires the DependInformation
            if (a_dependGuid != null)
            {
                fsCall.AddFsCallFlags(enumFsFmcCallFlags.Consulted);
                fsCall.DependCall = a_dependGuid;
            }
            fsCall.AddFsCallFlags(enumFsFmcCallFlags.Outgoing);

            // Identity information
            string displayName = GetOwnerDisplayName();
            fsCall.CallerNumber = OneNumber;
            fsCall.CallerName = displayName;

            // CalleeNumber keeps the number as dialed, even for test calls. The test destination
            // is stored separately above.
            fsCall.CalleeNumber = a_calledDestination;
            fsCall.InitialAsync = a_async;

            //Relevant for the outgoing call mapping
            string calledE164 = CnoService.DisplayToDisplayFmt(a_calledDestination, enumCallNumberFormat.E164_NO_PLUS);
            // The callee is normalised to E.164 without a plus sign, so the mapping header does
            // not depend on how the number was dialed.
            fsCall.CustomHeader.Add("X-calberel-callee-e164: " + calledE164);
            fsCall.CustomHeader.Add("X-calberel-caller-e164: " + LineAddressE164);

            // FmcIs1PlusN Configuration
            fsCall.CustomHeader.Add(string.Format("X-calberel-oneNumber: {0}", GetCallerId(a_calledDestination)));
            // The caller name is wrapped in quotes. "_undef_" stands in when there is no display
            // name, so the header is never empty.
            fsCall.CustomHeader.Add(string.Format("X-calberel-callerName: \"{0}\"", string.IsNullOrEmpty(displayName) ? "_undef_" : displayName));
            fsCall.CustomHeader.Add(string.Format("X-calberel-spMobile: {0}", (this.SoftphoneIsMobileActive) ? "true" : "false"));

            var recordPath = GatewayPbx.GetRecordPath();
            if (!string.IsNullOrEmpty(recordPath))
            {
                fsCall.CustomHeader.Add(string.Format("X-calberel-recordPath: {0}", recordPath));
            }

            // A direct call reports failure through ExecuteCall's callback and has no
            // FireOnSuccess here. An assisted call reports success at once with its call guid and
            // is then started through InitializeFmcCallObject.
            if (!fsCall.IsAssisted)
            {
                ExecuteCall(fsCall);
                return;
            }

            FireOnSuccess(new List<Guid>() { fsCall.Guid }, a_async);

            // Assisted call can start promptly, if a SoftinhoneGuid from TelThreadContext is available
            fsCall.InitializeFmcCallObject(true, false, false, null);
        }

        /// <summary>
        /// SoftphoneActive is read once and captured, so the MessageError after a failure goes to
        /// the client that got the MakeCall request, even if the active client changes before the
        /// callback runs. The optional a_callback runs after the built-in handling, whether the
        /// request succeeded or failed.
        /// </summary>
        internal void ExecuteCall(FsFmcCallSoftphone a_call, 
            Action<FsFmcCallSoftphone.CallbackEventArgs> a_callback = null)
        {
            var spActive = SoftphoneActive;

            var data = new OperationData(a_call.Guid, DataType.None, "", Action.MakeCall,
                                         spActive, Status.Enabled, null,
                                         GetStunTurnServerUris(a_call));

            Log.Info(string.Format("FirePhoneFeatureRequest CallGuid:{0}", a_call.Guid));
            FirePhoneFeatureRequest(a_call, data,
                            (a_args) =>
                            {
                                if (a_args.Success)
                                {
                                    Log.Info(string.Format("SipClient.MakeCall CallGuid:{0}", a_call.Guid));
                                    Log.Debug("sdp:\n" + a_args.Data);
                                    // The data returned by the client is logged as SDP and passed
                                    // on as the session description. Test calls dial
                                    // TestDestination instead of CalleeNumber.
                                    SipClient.MakeCall(a_call.EvtOnCall, a_call.IsTestcall?a_call.TestDestination:a_call.CalleeNumber, a_args.Data,
                                                       a_call.Guid, a_call.CustomHeader, a_call.CallerName);
                                }
                                else
                                {
                                    Log.Error("Could not create Call: {0}", a_args.ErrorMsg);
                                    // Assisted calls get no failure event or client error message
                                    // here. Only a_callback learns of the failure.
                                    if (!a_call.IsAssisted)
                                    {
                                        FireOnCallNewFailed(a_call.Guid, enumTelErrors.OPERATION_FAILED,
                                                            a_args.ErrorMsg, a_call.InitialAsync);

                                        // A client error message is sent only when a client was
                                        // active at request time.
                                        if (spActive != Guid.Empty)
                                        {
                                            FirePhoneFeatureRequest(a_call, 
                                                new OperationData(a_call.Guid, DataType.None, "", Action.MessageError, spActive,
                                                                     Status.Enabled),
                                                (a_arguments) => Log.Info("{0} {1}", this, a_arguments));
                                        }
                                    }
                                }

                                if (a_callback != null)
                                {
                                    a_callback(a_args);
                                }
                            });
        }

        /// <summary>
        /// When mute is not possible, Muted is forced to false and NotAvailable is announced only
        /// if the feature was not already in that state. A request for the current value is skipped
        /// unless the feature is marked NotAvailable. In that case the command is sent again, so
        /// the feature state gets announced again.
        /// </summary>
        internal void SetMute(bool a_mute)
        {
            enumFeatureStates state;
            object val;

            GetFeature(enumFeatures.FeatMute, out state, out val);

            if (!CanMute)
            {
                Muted = false;

                if (state != enumFeatureStates.NotAvailable)
                {
                    FireOnLineFeature(enumFeatures.FeatMute, enumFeatureStates.NotAvailable, null);
                }
                return;
            }

            if (a_mute == Muted && state != enumFeatureStates.NotAvailable)
            {
                return;
            }

            var data = new OperationData(Guid.Empty, DataType.SoftphoneCommand, a_mute ? "true" : "false", Action.Mute,
                                         SoftphoneActive, Status.Enabled);

            // With no active client there is no answer to wait for, so the request is fired
            // without a callback and the new state is applied and announced at once.
            if (data.ClientGuid == Guid.Empty)
            {
                FirePhoneFeatureRequest(null, data, null);

                Muted = a_mute;

                FireOnLineFeature(enumFeatures.FeatMute, Muted ? enumFeatureStates.On : enumFeatureStates.Off, null);

                return;
            }

            // With an active client, Muted changes only after the client confirms. On failure, the
            // error is logged and the old value stays.
            FirePhoneFeatureRequest(null, data, a_args =>
                                                    {
                                                        if (a_args.Success)
                                                        {
                                                            Muted = a_mute;

                                                            FireOnLineFeature(enumFeatures.FeatMute, Muted ? enumFeatureStates.On : enumFeatureStates.Off, null);
                                                        }
                                                        else
                                                        {
                                                            Log.Error("Error: {0}", a_args.ErrorMsg);
                                                        }
                                                    });
        }

        /// <summary>
        /// Works like SetMute, with one difference: a request equal to the current SpeakerOn value
        /// returns without looking at the current feature state.
        /// </summary>
        internal void SetSpeaker(bool a_speakerOn)
        {
            enumFeatureStates state;
            object val;

            GetFeature(enumFeatures.FeatSpeaker, out state, out val);

            if (!CanSpeaker)
            {
                SpeakerOn = false;

                if (state != enumFeatureStates.NotAvailable)
                {
                    FireOnLineFeature(enumFeatures.FeatSpeaker, enumFeatureStates.NotAvailable, null);
                }
                return;
            }
            if (a_speakerOn == SpeakerOn)
            {
                return;
            }

            var data = new OperationData(Guid.Empty, DataType.SoftphoneCommand, a_speakerOn ? "true" : "false", Action.Speaker,
                                         SoftphoneActive, Status.Enabled);

            // No active client: the command is fired and the speaker state is updated right away,
            // without a confirmation.
            if (data.ClientGuid == Guid.Empty)
            {
                FirePhoneFeatureRequest(null, data, null);

                SpeakerOn = a_speakerOn;

                FireOnLineFeature(enumFeatures.FeatSpeaker, SpeakerOn ? enumFeatureStates.On : enumFeatureStates.Off, null);

                return;
            }

            FirePhoneFeatureRequest(null, data, a_args =>
            {
                if (a_args.Success)
                {
                    SpeakerOn = a_speakerOn;

                    FireOnLineFeature(enumFeatures.FeatSpeaker, SpeakerOn ? enumFeatureStates.On : enumFeatureStates.Off, null);
                }
                else
                {
                    Log.Error("Error: {0}", a_args.ErrorMsg);
                }
                    });
        }

        /// <summary>
        /// Events are ignored while the softphone is disabled. State changes are made between
        /// BeginLineStateChange and EndLineStateChange, and the finally block closes that bracket
        /// even when an exception is logged and swallowed.
        /// </summary>
        private void EvtOnConnectionState(ConnectionStateEventArgs a_evt)
        {
            if (!SoftphoneEnabled)
                return;

            BeginLineStateChange();
            try
            {
                Log.Info(() => string.Format("SipClient: STARTED={0}, CONNECTED={1}, SoftphoneInService={2}", 
                    a_evt.IsStarted, a_evt.IsUp, SoftphoneInService));

                // No phone state is raised unless the client has started and SoftphoneSelectedAck
                // is set. Inservice needs the softphone in service, the connection up and the
                // simple state in service. Any other combination reports NowInservice.
                if (a_evt.IsStarted && SoftphoneSelectedAck)
                {
                    if (SoftphoneInService && a_evt.IsUp && SimpleState.IsInservice())
                    {
                        FireOnPhoneState(enumPhoneStates.Inservice);
                    }
                    else
                    {
                        FireOnPhoneState(enumPhoneStates.NowInservice);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            finally
            {
                EndLineStateChange();
            }
        }

        /// <summary>
        /// Returns a new list of softphone calls that leaves out calls still in the Initial
        /// signalling state.
        /// </summary>
        internal List<FsFmcCallSoftphone> SnapshotSoftphoneCalls
        {
            get
            {
                var calls = SnapshotCallsWithFilter<FsFmcCallSoftphone>();

                calls.RemoveAll(x => x.CurrentSignallingState == enumCallStates.Initial);

                return calls;
            }
        }
    }
}
