/*
 * Represents one line on a gateway PBX. It registers the line's SIP addresses with the XCC
 * session, publishes its capabilities as properties and reports state changes. Open resets the
 * per-session fields, computes capabilities, registers each address as a "profile;address" key,
 * fires the first line, phone and feature events, then writes configuration and reads forwardings.
 * Cleanup removes the same keys under the same condition. OnAsyncResponse handles finished
 * FreeSWITCH jobs under SyncRoot: a successful MAKE_CALL becomes an outgoing call object, and a
 * failed one is terminated or reported. Every line-state report goes through FireOnLineState,
 * which also records the state in m_lineStates.
 */
using CALBEREL.Atlas.SipB2Bua.Client;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.HandlingEnums.CapiInfos;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.PBX.Tasks;
using CALBEREL.Atlas.Telephony.SoftphoneXmlLib;
using CALBEREL.Atlas.Welcome.XilfLib.Auth;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsFmcLine : XccBaseLine
    {
        /// <summary>
        /// Pbx seen as the gateway PBX. Because the cast uses "as", this is null when Pbx is
        /// another type, and members such as OnInit then dereference null.
        /// </summary>
        internal FsGatewayPbx FmcPbx => Pbx as FsGatewayPbx;

        private TelOptions m_telOptions;

        enumFeatureStates m_fmcFeatureState = enumFeatureStates.uninstalled;

        /// <summary>
        /// Last state handed to the base FireOnLineState, as stored by FireOnLineState.
        /// </summary>
        enumLineStates m_lineStates;

        object OwnSyncRoot = new object();

        internal readonly TelDialCommands DialCommands = new TelDialCommands();

        string m_tag = "";

        bool? m_hasConferenceLine;

        DateTime m_lastHasConferenceLineRequest = DateTime.MinValue;

        internal string FmcNumber { get; private set; }
        string m_ctiNumber;

        internal string LineAddress { get; private set; }
        internal string LineAddressDialable { get; private set; }
        public string LineAddressExt { get; private set; }
        internal string LineAddressE164 { get; private set; }
        internal bool ForceCreateFsFmcCall;
        internal string[] OwnNumbers { get; private set; }

        /// <summary>
        /// FmcNumber without the external dial prefix, computed on first read and cached in
        /// m_plainFmcNumber. For example, with prefix "0", FmcNumber "0123456" and
        /// InternalCnoLength 3, six digits remain, which is more than 3, so "123456" is returned.
        /// If the PlainNoPrefixEnabled flag is set, FmcNumber is returned unchanged.
        /// </summary>
        internal string PlainFmcNumber
        {
            get
            {
                if (m_plainFmcNumber == null)
                {
                    using (TimedLock.Lock(SyncRoot))
                    {
                        m_plainFmcNumber = FmcNumber;
                        var cnoServiceClass = GatewayPbx.GwCnoServiceClass;
                        // Only the first configured external prefix is considered.
                        string externalDialPrefix = cnoServiceClass.ExternalDialPrefix[0];
                        // The length test keeps the prefix when removing it would leave a number
                        // no longer than an internal number.
                        if (!string.IsNullOrEmpty(externalDialPrefix) &&
                            ((cnoServiceClass.Flags & XdDispMisc.XdDispMiscFlags.PlainNoPrefixEnabled) == 0) &&
                            FmcNumber.StartsWith(externalDialPrefix) &&
                            (FmcNumber.Length - externalDialPrefix.Length) > cnoServiceClass.InternalCnoLength)
                        {
                            m_plainFmcNumber = FmcNumber.Substring(externalDialPrefix.Length);
                        }
                    }
                }

                return m_plainFmcNumber;
            }
        }
        /// <summary>
        /// Cache behind PlainFmcNumber. Null means it has not been computed yet.
        /// </summary>
        string m_plainFmcNumber;

        /// <summary>
        /// Uses the XccOwnerDisplayName property if it is non-empty. Otherwise it asks the PBX
        /// callback with LineGuid and blocks for up to five seconds for the returned task. It
        /// returns null or empty when neither source gives a name. An exception, including a
        /// faulted task, is logged and the value gathered so far is returned.
        /// </summary>
        internal string GetOwnerDisplayName()
        {
            var displayName = "";
            try
            {
                displayName = Properties["XccOwnerDisplayName"].Value as string;
                if (!string.IsNullOrEmpty(displayName))
                {
                    return displayName;
                }

                // The callback is optional; if no callback is set, temp stays null and the wait is
                // skipped.
                var temp = FmcPbx.GetOwnerDisplayNameCallback?.Invoke(LineGuid);
                if ((temp != null) && temp.Wait(TimeSpan.FromSeconds(5)))
                {
                    displayName = temp.Result;
                }
            }
            catch (Exception excp)
            {
                Log.Write(Log.FileInfo(), excp);
            }

            return displayName;
        }
        string m_callerId;
        string m_callerIdIntern;
        internal string OneNumber { get; private set; }
        bool m_callerIdInitialized;
        internal string DisplayName { get; private set; }
        bool m_userDirectory;

        CALBEREL.Atlas.SipB2Bua.Client.SipClient m_client;

        int m_fmcDeviceFlags;

        string m_tmpLegAUuid = string.Empty;

        string m_password = "";
        internal string RedirectionId { get; private set; }

        /// <summary>
        /// Customized caller id data. OnPropertyChangeEvt resets it to empty values.
        /// </summary>
        private (string number, string plainNumber, TimeSpan dtmfDelay)
            m_customizeCallerIdData = ("", "", TimeSpan.Zero);

        /// <summary>
        /// Pending jobs keyed by job id. OnAsyncResponse removes entries while holding SyncRoot.
        /// </summary>
        Dictionary<Guid, JobData> Jobs = new Dictionary<Guid, JobData>();

        Timer m_spMobileCallTimer;

        /// <summary>
        /// Calls prepared for a softphone, keyed by string. Open clears them.
        /// </summary>
        internal readonly ConcurrentDictionary<string, PreSoftphoneCall>
          PreSpCalls = new ConcurrentDictionary<string, PreSoftphoneCall>();

        bool m_firstInitForwardings;
        FollowMe m_followMe;
        bool m_isFollowMeEnabled;

        Dictionary<string, string> m_extended;
        internal dbApiCmd m_forwardings;

        Guid m_softphoneActive = Guid.Empty;

        readonly TelTaskQueue m_sipClientQueue = new TelTaskQueue();

        readonly ConcurrentDictionary<Guid, SoftphoneClientData> m_softphoneClients =
                                new ConcurrentDictionary<Guid, SoftphoneClientData>();

        readonly ConcurrentDictionary<long, Tuple<Tuple<Guid?, string, long, string, string>, DateTime, FsFmcCallSoftphone>>
          m_eventQueue = new ConcurrentDictionary<long, Tuple<Tuple<Guid?, string, long, string, string>, DateTime, FsFmcCallSoftphone>>();

        readonly ConcurrentDictionary<long, Tuple<string, string, string, DateTime, Action<FsFmcCallSoftphone.CallbackEventArgs>, SoftphoneXmlLib.Action>>
          m_operations = new ConcurrentDictionary<long, Tuple<string, string, string, DateTime, Action<FsFmcCallSoftphone.CallbackEventArgs>, SoftphoneXmlLib.Action>>();

        long m_eventId = 0;

        long m_oprationId = 0;

        readonly TelTaskQueue m_softphoneDataQueue = new TelTaskQueue();

        readonly List<Tuple<Guid, (DateTime time, string data)[]>> m_cachedDiagnostics =
                          new List<Tuple<Guid, (DateTime time, string data)[]>>();

        /// <summary>
        /// Subscribes the property-change handler and starts with every softphone flag off and
        /// empty SIP credentials.
        /// </summary>
        public FsFmcLine()
        {
            OnPropertyChange += OnPropertyChangeEvt;

            SoftphoneSelected = false;
            SoftphoneSelectedAck = false;
            SoftphoneInitialized = false;
            SoftphoneInService = false;
            SoftphoneRegisteredTypes = 0;
            SoftphoneRingingTypes = 0;
            SipUserName = "";
            SipPassword = "";
        }

        /// <summary>
        /// Subscribes to the PBX's config-written event. OnDeinit removes the same handler, so the
        /// two calls must stay paired.
        /// </summary>
        protected override void OnInit()
        {
            FmcPbx.OnConfigWrittenCompleted += EvtOnConfigWrittenCompleted;
        }

        protected override void OnDeinit()
        {
            FmcPbx.OnConfigWrittenCompleted -= EvtOnConfigWrittenCompleted;
        }

        /// <summary>
        /// Builds the state to report. An explicit zero state, or one carrying SP_ASSIST_ACTIVATED,
        /// is sent as given. Any other state is ORed with EvaluateState unless a_evaluateState is
        /// false. With no argument and evaluation on, the result is EvaluateState alone. With no
        /// argument and evaluation off, zero is sent.
        /// </summary>
        internal void FireOnLineState(enumLineStates? a_lineState = null, bool a_evaluateState = true)
        {
            enumLineStates lineState = 0;
            bool evaluateState = a_evaluateState;

            if (a_lineState != null)
            {
                lineState = (enumLineStates)a_lineState;
                if ((lineState == 0) || ((lineState & enumLineStates.SP_ASSIST_ACTIVATED) != 0))
                {
                    evaluateState = false;
                }
            }

            if (evaluateState)
            {
                lineState |= EvaluateState();
            }

            // Stored before the base event fires, so handlers that read m_lineStates see the new
            // value.
            m_lineStates = lineState;

            base.FireOnLineState(lineState);
        }

        /// <summary>
        /// Logs the job outcome, then handles MAKE_CALL results. Only jobs flagged UNSAVE are
        /// removed from Jobs.
        /// </summary>
        internal void OnAsyncResponse(object a_source, FreeSwitch.AsyncCmd a_cmd)
        {
            if (a_cmd == null)
            {
                Log.Write(Log.FileInfo(), Log.Prio.IMPORTANT, "\"a_asyncRequest\" may not be null!!!");
                return;
            }
            if (a_cmd.JobResult == enumJobResult.DONE)
            {
                Log.Write(Log.FileInfo(), Log.Prio.INFO,
                    "JobId:{0} JobType:{1} JobResult:{2}",
                    a_cmd.JobId, a_cmd.JobType, a_cmd.JobResult);
            }
            else
            {
                Log.Write(Log.FileInfo(), Log.Prio.EXCEPTION,
                    "JobId:{0} JobType:{1} JobResult:{2} JobMessage:{3}",
                    a_cmd.JobId, a_cmd.JobType, a_cmd.JobResult, a_cmd.JobMessage);
            }

            // Creating and finding calls and editing Jobs all happen under SyncRoot.
            using (TimedLock.Lock(SyncRoot))
            {
                if (a_cmd.JobType == enumJobType.MAKE_CALL)
                {
                    if (a_cmd.JobResult == enumJobResult.DONE)
                    {
                        if (a_cmd.Extended != null)
                        {
                            // Only NewCallData produces a call object and FireOnSuccess. A
                            // successful job with other or no extended data only refreshes the
                            // line state.
                            if (a_cmd.Extended is NewCallData newCall)
                            {
                                FireOnSuccess(a_cmd.CallGuids, a_cmd.Async);

                                // The call uses the first job call guid. ForceCreateFsFmcCall is
                                // cleared once the job ends, whether it succeeded or failed.
                                var call2 = (FsFmcCall)CreateNewCall(a_cmd.CallGuids[0]);
                                ForceCreateFsFmcCall = false;
                                call2.AddFsCallFlags(enumFsFmcCallFlags.Outgoing);
                                call2.LegA = newCall.LegA;
                                call2.LegB = newCall.LegB;

                                // Registers both legs with the session, so events for either leg
                                // reach call2.OnCallEvent.
                                XccPbx.XccSession.AddCall(new CallIds(newCall.LegA, newCall.LegB, a_cmd.CallGuids[0]),
                                                          call2.OnCallEvent);

                                call2.CallerNumber = OneNumber;
                                call2.CalleeNumber = newCall.Destination;
                                // Caller is the line's OneNumber and callee is the dialed
                                // destination. The call starts in A_ESTABLISHING.
                                call2.InitializeFmcCallObject(FsFmcCall.FmcCallState.A_ESTABLISHING);
                                call2.IncrementCalls();
                            }
                        }
                        FireOnLineState();
                    }
                    else
                    {
                        // If a call object already exists for the guid, it is terminated with
                        // CALL_ATTEMPT_FAILED. Otherwise a call-new failure is raised with
                        // INVALID_ARGUMENT and the job message.
                        var call = (FsFmcCall)FindCall(a_cmd.CallGuids[0]);
                        ForceCreateFsFmcCall = false;
                        if (call != null)
                        {
                            call.TerminateCallObject(FreeSwitch.SessionControlError.CALL_ATTEMPT_FAILED);
                        }
                        else
                        {
                            FireOnCallNewFailed(a_cmd.CallGuids, enumTelErrors.INVALID_ARGUMENT, a_cmd.JobMessage,
                                a_cmd.Async);
                        }
                    }
                }

                if (a_cmd.HaveState(FreeSwitch.enumAsyncCmdState.UNSAVE))
                {
                    Jobs.Remove(a_cmd.JobId);
                }
            }
        }

        /// <summary>
        /// Allows changes to the two customized-CLIP properties and drops caller id data derived
        /// from the old values. For any other property, a_allowed is left as received.
        /// </summary>
        void OnPropertyChangeEvt(Property a_prop, object a_oldValue, ref bool a_allowed)
        {
            switch (a_prop.Name)
            {
                case "EnableCustomizedDialClip":
                case "CustomizedDialClipScript":
                    a_allowed = true;
                    TmpCallerId = null;
                    m_customizeCallerIdData = ("", "", TimeSpan.Zero);
                    break;
            }
        }

        /// <summary>
        /// Resets per-session fields and registers the line. The steps between BeginStateChange and
        /// EndStateChange are wrapped so that EndStateChange runs even if one throws.
        /// </summary>
        public override void Open(bool a_async)
        {
            m_firstInitForwardings = true;
            m_userDirectory = false;
            ForceCreateFsFmcCall = false;
            // Checked before any field or event is touched.
            VerifyInitialized();

            Muted = false;
            SpeakerOn = false;
            SoftphoneActive = Guid.Empty;
            m_callerId = null;
            m_callerIdIntern = null;
            m_callerIdInitialized = false;
            m_ctiNumber = null;

            PreSpCalls.Clear();

            // Must run before the log is created, because the log name reads LineAddress0, which
            // UpdateCaps sets.
            UpdateCaps();

            Log = new XccLineLog(Trace, $"Line({ID}, {Properties["LineAddress0"].Value})");
            Log.Write(Log.FileInfo(), Log.Prio.NORMAL, "Start");

            enumLineStates lineState = enumLineStates.CONFIGURED | enumLineStates.IDLE;

            // Runs before the AddLine calls below, which read LineAddress and LineAddressE164.
            InitLineNumbers();

            Log.Write(Log.FileInfo(), Log.Prio.NORMAL, $"PbxState: {Pbx.State}");

            BeginStateChange();
            try
            {
                var sipUri = "";
                // The extra address is registered only when XccGatewayInPrefix is non-empty.
                // Cleanup checks the same property before deleting it.
                if (!string.IsNullOrEmpty(Pbx.Properties["XccGatewayInPrefix"].Value as string))
                {
                    sipUri = GetToHeader(false, true);
                    Log.Write(Log.FileInfo(), Log.Prio.NORMAL, "XccPbx.XccSession.AddLine:{0}", sipUri);
                    XccPbx.XccSession.AddLine(GatewayPbx.SipProfileName + ";" + GetToHeader(false, true), OnLineEvent);
                }

                sipUri = GetToHeader(false, false);
                Log.Write(Log.FileInfo(), Log.Prio.NORMAL, "XccPbx.XccSession.AddLine:{0}", sipUri);
                XccPbx.XccSession.AddLine(GatewayPbx.SipProfileName + ";" + sipUri, OnLineEvent);

                Log.Write(Log.FileInfo(), Log.Prio.NORMAL, "XccPbx.XccSession.AddLine:{0}", LineAddress);
                XccPbx.XccSession.AddLine(GatewayPbx.SipProfileName + ";" + LineAddress, OnLineEvent);

                Log.Write(Log.FileInfo(), Log.Prio.NORMAL, "XccPbx.XccSession.AddLine:{0}", LineAddressE164);
                XccPbx.XccSession.AddLine(GatewayPbx.SipProfileName + ";" + LineAddressE164, OnLineEvent);

                // The first state, CONFIGURED|IDLE, is sent without EvaluateState.
                FireOnLineState(lineState, false);

                // Clears the client list before HandleSoftphoneClientsChanged, so it works from an
                // empty set.
                m_softphoneClients.Clear();
                HandleSoftphoneClientsChanged();

                // With the softphone enabled, the phone starts UNINITIALIZED and
                // SELECT_SOFTPHONE_SIP is reported installed with the client config. Otherwise the
                // phone is OFF.
                if (SoftphoneEnabled)
                {
                    FireOnPhoneState(enumPhoneStates.UNINITIALIZED);
                    FireOnLineFeature(enumFeatures.SELECT_SOFTPHONE_SIP, enumFeatureStates.installed,
                                      EvaluateSoftphoneClientConfig());
                }
                else
                {
                    FireOnPhoneState(enumPhoneStates.OFF);
                }

                // Configuration is written before forwardings are read.
                WriteConfiguration();
                ReadForwarding();

                GetFeature(enumFeatures.CUSTOMER, out enumFeatureStates featureState, out object a_data);
                // GetFeature for CUSTOMER is expected to return TelOptions in its data; any other
                // type makes this cast throw inside Open; without data (no case for it) none is reported.
                FireOnLineFeature(enumFeatures.CUSTOMER, featureState,
                                  ((TelOptions)a_data)?.Options);
            }
            finally
            {
                EndStateChange();
            }
        }

        /// <summary>
        /// Always deletes the user directory entry, since Cleanup is called with its default.
        /// </summary>
        public override void Close()
        {
            Cleanup();
        }

        /// <summary>
        /// Undoes Open. Any exception stops the remaining steps and is only logged, so callers get
        /// no error.
        /// </summary>
        internal void Cleanup(bool a_deleteXccDbEntry = true)
        {
            try
            {
                Log.Write(Log.FileInfo(), Log.Prio.NORMAL, "Start");
                VerifyInitialized();

                // The softphone is deactivated and deinitialized before the configuration is
                // deleted.
                SoftphoneActive = Guid.Empty;
                DeinitSoftphone();
                DeleteConfiguration();

                m_password = "";
                m_fmcDeviceFlags = 0;

                SoftphoneSelected = false;
                SoftphoneSelectedAck = false;
                SoftphoneInService = false;
                SoftphoneRegisteredTypes = 0;
                SoftphoneRingingTypes = 0;

                // Removes the same "profile;address" keys that Open added.
                if (!string.IsNullOrEmpty(Pbx.Properties["XccGatewayInPrefix"].Value as string))
                {
                    XccPbx.XccSession.DeleteLine(GatewayPbx.SipProfileName + ";" + GetToHeader(false, true));
                }
                XccPbx.XccSession.DeleteLine(GatewayPbx.SipProfileName + ";" + GetToHeader(false, false));
                XccPbx.XccSession.DeleteLine(GatewayPbx.SipProfileName + ";" + LineAddress);
                XccPbx.XccSession.DeleteLine(GatewayPbx.SipProfileName + ";" + LineAddressE164);

                // Passing false keeps the LineAddressE164 entry in the user directory.
                if (a_deleteXccDbEntry)
                {
                    //remove line information from user directory
                    XccPbx.XccSession.LegControl.SendCalberelDbMessage(
                        FreeSwitchXmlLib.OneNumberHelper.FsXmlLibOneNumber.GetCommandObjectDeleteFmcNumber(LineAddressE164, GatewayPbx.SipProfileName));
                }

                // Zero is sent without evaluation, so m_lineStates becomes zero.
                FireOnLineState((enumLineStates)0, false);
            }
            catch (Exception excp)
            {
                Log.Write(Log.FileInfo(), excp);
            }
        }

        /// <summary>
        /// Computes the call infos, transfer modes, line address, flags, features and forward
        /// flags. Each value passes through its Adapt hook before SetProperty is called with false.
        /// </summary>
        public override void UpdateCaps()
        {
            VerifyInitialized();

            //call flags
            enumCallInfo callInfo = (enumCallInfo.SELECT_SOFTPHONE_SIP |
                                     enumCallInfo.SET_FWD_NOANSWER |
                                     enumCallInfo.SET_FWD_UNCOND |
                                     enumCallInfo.SET_FWD_BUSY |
                                     enumCallInfo.SET_FWD_BUSY_3 |
                                     enumCallInfo.SET_FWD_BUSY_2 |
                                     enumCallInfo.SET_FWD_UNCOND_2 |
                                     enumCallInfo.SET_FWD_UNCOND_3 |
                                     enumCallInfo.REJECT |
                                     enumCallInfo.CALLED_NUMBER_EVENT |
                                     (enumCallInfo)Properties["CallInfosExternal"].Value
                                    );
            AdaptCallInfos(ref callInfo);
            // WithEvents drops the forwarding-event bit. Readonly drops every installed-forwarding
            // bit.
            enumCallInfo callInfoWithEvents = callInfo & ~enumCallInfo.CALL_FORWARDING_EVENT;
            enumCallInfo callInfoReadOnly = callInfo & ~enumCallInfo.CALL_FORWARDING_INSTALLED_ALL;

            SetProperty("CallInfos", callInfo, false);
            SetProperty("CallInfosWithEvents", callInfoWithEvents, false);
            SetProperty("CallInfosReadonly", callInfoReadOnly, false);

            //transfer modes
            enumTransferModes supportedXferModes = enumTransferModes.CONSULT_INIT |
                                                   enumTransferModes.BLIND_INIT;
            AdaptTransferModes(ref supportedXferModes);
            SetProperty("TransferModes", supportedXferModes, false);

            //line address
            PropertyCollection searchLiProps = XccPbx.InstalledLines[(string)Properties["LineName"].Value];
            // Starts from the LineAddress of the installed line with the same LineName, if one
            // exists. A non-empty LineAddress property on this line overrides it. If neither
            // yields a value, LineAddress0 is left unchanged.
            string lineAddress = null;
            if (searchLiProps != null)
            {
                lineAddress = (string)searchLiProps["LineAddress"].Value;
            }

            string addr = (string)Properties["LineAddress"].Value;
            // Only a leading '!' is removed, so "!1234" becomes "1234" while "12!34" is kept as
            // is.
            if (addr != null && addr.IndexOf('!') == 0)
            {
                addr = addr.Remove(0, 1);
            }

            if (!string.IsNullOrEmpty(addr))
            {
                lineAddress = addr;
            }

            if (lineAddress != null)
            {
                SetProperty("LineAddress0", lineAddress, false);
            }

            //line flags
            enumLineFlags lineFlags = (enumLineFlags)Properties["LineFlags"].DefaultValue;
            // Starts from the property default and adds a bit for each enabled softphone kind.
            if (SoftphoneEnabled)
            {
                lineFlags |= enumLineFlags.PREV_SOFTPHONE;
            }

            if (SipSoftphoneEnabled)
            {
                lineFlags |= enumLineFlags.PREV_SIP_ADR;
            }

            AdaptLineFlags(ref lineFlags);
            SetProperty("LineFlags", lineFlags, false);

            //line features
            enumFeatures features = (enumFeatures)Properties["Features"].DefaultValue;
            // The softphone adds logout, busy and both auto-answer features.
            if (SoftphoneEnabled)
            {
                features |=
                    enumFeatures.FEATURE_39_LOGOUT |
                    enumFeatures.FEATURE_29_SET_BUSY |
                    enumFeatures.FEATURE_17_AUTO_ANSWER |
                    enumFeatures.FEATURE_16_AUTO_ANSWER_RCV;
            }

            AdaptFeatures(ref features);
            SetProperty("Features", features, false);
            SetProperty("FeaturesWithEvents", features, false);
            // Only the SET_BUSY and LOGOUT bits that are present become read-only.
            SetProperty("FeaturesReadonly", (features & (enumFeatures.FEATURE_29_SET_BUSY |
                                                         enumFeatures.FEATURE_39_LOGOUT)), false
                        );

            //line feature forward flags
            enumFeatureForwardFlags forwardFlags = (enumFeatureForwardFlags)Properties["FeatureForwardFlags"].DefaultValue;
            // Each Show flag must hold a bool, or the cast throws.
            if ((bool)XccPbx.Properties["ShowForwardNoAnswer"].Value)
            {
                forwardFlags |= enumFeatureForwardFlags.NO_ANSWER;
            }

            if ((bool)XccPbx.Properties["ShowForwardBusy"].Value)
            {
                forwardFlags |= enumFeatureForwardFlags.BUSY;
            }

            if ((bool)XccPbx.Properties["ShowForwardBusy_2"].Value)
            {
                forwardFlags |= enumFeatureForwardFlags.BUSY_2;
            }

            if ((bool)XccPbx.Properties["ShowForwardBusy_3"].Value)
            {
                forwardFlags |= enumFeatureForwardFlags.BUSY_3;
            }

            if ((bool)XccPbx.Properties["ShowForwardUnavailable"].Value)
            {
                forwardFlags |= enumFeatureForwardFlags.UNCOND;
            }

            if ((bool)XccPbx.Properties["ShowForwardUnavailable_2"].Value)
            {
                forwardFlags |= enumFeatureForwardFlags.UNCOND_2;
            }

            // If forwarding is missing after AdaptFeatures, every forward flag is cleared.
            // AdaptFeatureForwardFlags still runs afterward and may set flags again.
            if ((features & enumFeatures.FEATURE_04_FORWARD) == 0)
            {
                forwardFlags = 0;
            }
            AdaptFeatureForwardFlags(ref forwardFlags);
            SetProperty("FeatureForwardFlags", forwardFlags, false);

            // Only an idle line re-reports its state. XPHONE_CALLBACK_ENABLED is added to the
            // current state, which is then merged with EvaluateState.
            if ((StateObject.SimpleState & enumLineStates.IDLE) != 0)
            {
                FireOnLineState(StateObject.State | enumLineStates.XPHONE_CALLBACK_ENABLED);
            }
        }
    }
}
