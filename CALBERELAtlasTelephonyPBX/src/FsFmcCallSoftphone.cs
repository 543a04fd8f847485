/*
 * Models one call on a line whose audio runs through a softphone, on top of a FreeSwitch B2BUA and
 * an XCC leg-control session. The class keeps its own signalling and media state and turns each
 * change into call-state flags and transfer modes before firing them. User requests such as
 * pickup, drop, hold, redirect, transfer, consultation, conference and DTMF go out as SipClient or
 * leg-control commands, and their callbacks report success or an error under the caller's async
 * id. Incoming B2BUA events, XCC leg events and conference join events drive the state back. The
 * SDP offer and answer pass to the softphone as phone-feature requests, and the answer is stored
 * for the final SIP answer. Shared fields are guarded by SyncRoot, and the busy timer is guarded
 * by OwnSyncRoot.
 */
namespace CALBEREL.Atlas.Telephony.PBX
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Remoting.Messaging;
    using System.Threading;
    using FreeSwitch;
    using FreeSwitch.Helper;
    using SipB2Bua.Events;
    using SipB2Bua;
    using SoftphoneXmlLib;
    using System.Text.RegularExpressions;
    using Action = SoftphoneXmlLib.Action;
    using FsLog = FreeSwitch.Log.Log;

    /// <summary>
    /// A call whose media end is a softphone client. State changes are bracketed by
    /// BeginStateChange and EndStateChange, and the local m_currentState, not the base State,
    /// decides whether idle has already been reported.
    /// </summary>
    public class FsFmcCallSoftphone : FsFmcCallBase, IDisposable
    {
        /// <summary>Bridged without signalling, with the call details last reported (nothing in the part sets them yet).</summary>
        internal bool NoteNonSignalBridged { get; set; }
        internal string LastCallDetails { get; set; }

        #region members

        /// <summary>
        /// Matches exactly one DTMF symbol: a digit, '*', '#' or a letter A–D. DialDigits counts
        /// the matches and requires one match per input character.
        /// </summary>
        static readonly Regex m_regexDigits = new Regex("\\d|[*#ABCD]", RegexOptions.Compiled);
        /// <summary>
        /// Set on the first CallEstablished that has a LegA, so that the legs are added to the XCC
        /// session once per call.
        /// </summary>
        internal bool XccSessionSet = false;
        /// <summary>
        /// Accumulated no-media time for the current burst. It is compared with the XccMediaTimeout
        /// property, which is given in seconds and multiplied by 1000.
        /// </summary>
        private uint m_noMediaTime = 0u; // 1/1000 s
        /// <summary>
        /// Time of the previous no-media event. Starting at MinValue makes the first event look
        /// more than 35 seconds after the previous one, so accumulation starts fresh.
        /// </summary>
        private DateTime m_lastNoMediaEvent = DateTime.MinValue;
        /// <summary>
        /// Read only in FirePartnerNumber. While false, a test call reports no partner number at
        /// all.
        /// </summary>
        private readonly bool PublishTestCallNumber;

        /// <summary>
        /// Media state tracked next to the signalling state. FireCallState changes it only when
        /// given a known value, and FireOnCallIdle moves a known value to MS_DISCONNECTED.
        /// </summary>
        private enumMediaStates m_currentMediaState = enumMediaStates.MS_UNKNOWN;
        /// <summary>
        /// default(enumCallStates) is not stored here. FireCallState treats it as "keep the current
        /// state", and CS_IDLE makes the event handlers and FireOnCallIdle return early.
        /// </summary>
        private enumCallStates m_currentState; // Need to have need to manage own state here because of timing issues. Otherwise double call idle can happen on quick hangup.
        /// <summary>
        /// One-shot timer created on each transition to CS_BUSY. After 30 seconds it drops the
        /// call. Drop, the timer callback and Dispose each release it.
        /// </summary>
        private Timer m_busyTimer;
        protected bool m_disposed;
        /// <summary>
        /// Test-call target. TestDestinationNumber replaces the partner number that is reported for
        /// a test call.
        /// </summary>
        internal string TestDestination { get; set; }
        internal string TestDestinationNumber { get; set; }
        /// <summary>
        /// Extra SIP headers passed to PreAnswerCall. OnAcceptCallback appends one spMobile header
        /// on each successful SDP exchange.
        /// </summary>
        internal List<string> CustomHeader { get; set; }
        /// <summary>
        /// Media connection state used with the signalling state. MS_UNKNOWN doubles as "no change"
        /// when passed to FireCallState.
        /// </summary>
        internal enum enumMediaStates
        {
            MS_UNKNOWN = 0,
            MS_CONNECTED = 1,
            MS_DISCONNECTED = 2
        }

        internal enumMediaStates CurrentMediaState { get { return m_currentMediaState; } }

        /// <summary>
        /// SDP offer for the call. Pickup refuses a non-assisted call without it, and it is sent to
        /// the softphone as the early and the initial SDP.
        /// </summary>
        internal string SDP { get; set; }
        /// <summary>
        /// Async id that is reported as successful when the B2BUA Disposed event starts a
        /// non-assisted call.
        /// </summary>
        internal string InitialAsync { get; set; }
        /// <summary>
        /// SDP returned by the softphone in OnAcceptCallback. FinalizeAnswer sends it as the final
        /// answer, so FinalizeAnswer is only meaningful after that callback succeeded.
        /// </summary>
        private string m_sdp;

        internal bool IsTestcall { get; set; }

        internal enumCallStates CurrentSignallingState { get { return m_currentState; } }

        /// <summary>
        /// Set by SetTransferred. When the call ends after a redirect or a terminate event, the
        /// flag makes the code report a disconnected state with the destination in m_transferred2.
        /// Both fields are reset once that report has been fired.
        /// </summary>
        private bool m_transferred;
        private string m_transferred2 = "";

        /// <summary>
        /// Set on the first Conference request. Nothing in this class clears it, so any later
        /// Conference request on the same object throws.
        /// </summary>
        private bool m_conferenced;

        /// <summary>
        /// Timestamped diagnostic messages, locked on the list itself. AddDiagnosticMesssage keeps
        /// the timestamps strictly increasing.
        /// </summary>
        private readonly List<(DateTime, string)> m_diagnostic = new List<(DateTime, string)>();

        #endregion
        #region  constructor / destructor

        /// <summary>
        /// Starts as a normal call with empty test destinations and no custom headers. Media and
        /// signalling state stay at their defaults until InitializeFmcCallObject runs.
        /// </summary>
        public FsFmcCallSoftphone()
        {
            this.IsTestcall = false;
            this.TestDestination = String.Empty;
            this.TestDestinationNumber = String.Empty;
            this.CustomHeader = new List<string>();
        }

        #endregion

        /// <summary>
        /// Every partner-number report in this class passes through here. A test call either
        /// suppresses the report or substitutes the test destination number, and all other calls
        /// pass the number unchanged to the base class.
        /// </summary>
        protected override void FirePartnerNumber(string a_number)
        {
            if (IsTestcall)
            {
                if (!PublishTestCallNumber)
                {
                    // Don't fire test destination number/name
                    return;
                }
                // A test call shows the configured test destination instead of the real far end.
                a_number = TestDestinationNumber;
            }

            base.FirePartnerNumber(a_number);
        }

        /// <summary>
        /// Announces a new call object: the offered or dialing state, then the local, redirecting
        /// and partner numbers, then the line state. It ends in one of three ways. A non-empty
        /// a_newDestination together with a_doHangup reports a forward as disconnected plus the new
        /// destination. a_doHangup alone goes straight to idle. Otherwise the call is counted as a
        /// new live call.
        /// </summary>
        internal void InitializeFmcCallObject(bool a_doSignalling = true, bool a_campon = false, bool a_doHangup = false, string a_newDestination = null)
        {
            this.AddDiagnosticMesssage($"InitializeFmcCallObject: enter, signalling={a_doSignalling}, campon={a_campon}");

            // Everything up to the finally block is one state-change bracket. EndStateChange(true)
            // runs even when a step throws, and the exception is only logged.
            this.BeginStateChange();
            try
            {
                m_currentMediaState = enumMediaStates.MS_UNKNOWN;
                // Inbound and assisted calls start as CS_OFFERED and outbound calls as CS_DIALING.
                // The campon flag is added to the state flags for camp-on calls.
                FireCallState(IsInbound || IsAssisted ? enumCallStates.CS_OFFERED : enumCallStates.CS_DIALING, enumMediaStates.MS_UNKNOWN, false, a_campon);

                // The early SDP goes to the softphone only when signalling is wanted and an offer
                // exists, so the softphone can prepare media before pickup.
                if (a_doSignalling && !string.IsNullOrEmpty(SDP))
                {
                    FireEarlyInitialSDP();
                }

                // Inform about number itself
                this.FireOnCallNumber(enumCallNumbers.CN_LOCAL, FmcLine.LineAddressE164);

                // Inform about redirect report if enabled
                if (IsInbound
                    && !String.IsNullOrEmpty(RedirectingNumber)
                    && !TelServices.NumberEquals(RedirectingNumber, base.Line.Properties["LineAddress0"].GetValue<string>(), base.Line.CnoService, base.Line.Trace)
                    && !TelServices.NumberEquals(RedirectingNumber, FmcLine.OneNumber, base.Line.CnoService, base.Line.Trace))
                {
                    // Redirecting to some other number than ours
                    string number = FmcLine.CnoService.PhoneToDisplayFmt(RedirectingNumber, true, enumCallNumberFormat.CNF_E164);

                    // Shows the raw redirecting name and number beside the E.164 display form that
                    // is reported.
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, $"RedirectingName {RedirectingName}, RedirectingNumber {RedirectingNumber}, RedirectingNumber_2 {number}");

                    // Reached only for inbound calls whose redirecting number matches neither
                    // LineAddress0 nor the line's OneNumber, so a forward from our own numbers is
                    // not shown as a redirect.
                    FireOnCallNumber(enumCallNumbers.CN_REDIRECTING, number, RedirectingName, enumCallStateFlags.CSF_SCREENED);
                }

                // Inbound calls report the caller and outbound calls the callee. The call goes
                // through the override, so test calls may be masked.
                FirePartnerNumber(IsInbound ? this.CallerNumber : this.CalleeNumber);

                if (IsTestcall)
                {
                    // Test calls carry a fixed camp-on text so that clients can tell them apart.
                    this.FireOnCallInfo(enumCallInfo.CI_CAMPON_DATA, "Audio Test");
                }

                if (IsInbound && a_doSignalling)
                {
                    // Only inbound calls with signalling ring the line. An inbound call without
                    // signalling fires no line state here.
                    FmcLine.FireOnLineState(enumLineStates.LS_RINGING);
                }
                else if (!IsInbound) // Outbound
                {
                    //Also conference / campon

                    if (FmcLine.FmcPbx.Properties["SpBridgeEarlyMediaOutbound"].GetValue<bool>())
                    {
                        // When the PBX bridges early media outbound, the extra flag is ORed into
                        // the current Flags2 and the existing flags are kept.
                        this.FireOnCallInfo(enumCallInfo.CI_FLAGS2_DATA, Flags2 | enumCallStateFlags2.CSF2_OPENSCAPE_REQUIRED);
                    }
                    FmcLine.FireOnLineState();
                }

                // Forward case: the call is shown as disconnected with "destination not
                // obtainable", the new destination is reported with the same flag, and then idle
                // is fired.
                if (!string.IsNullOrEmpty(a_newDestination) & a_doHangup)
                {
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, $"{this} -> Forwarded to {a_newDestination}");
                    FireOnCallState(enumCallChange.CC_CALLSTATE, enumCallStates.CS_DISCONNECTED, StateFlagsFixed.AddFlags(enumCallStateFlags.CSF_DEST_NOT_OBTAINABLE));
                    this.FireOnCallNumber(enumCallNumbers.CN_DESTINATION, a_newDestination, enumCallStateFlags.CSF_DEST_NOT_OBTAINABLE);
                    FireOnCallIdle();
                }
                else if (a_doHangup)
                {
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, $"{this} -> Hangup");
                    // Plain hangup goes through FireCallState, so the duplicate-state check and
                    // the idle diagnostics caching apply.
                    FireCallState(enumCallStates.CS_IDLE, enumMediaStates.MS_UNKNOWN);
                }
                else
                {
                    // Only this live-call path increments the line's call count. DecrementCalls in
                    // the drop callback and in the terminate events balances it.
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - new call - {((IsInbound || IsAssisted) ? "signalling" : "dialing")}");

                    if (!string.IsNullOrEmpty(SDP))
                    {
                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - sdp for new call:\n{SDP}");
                    }

                    // Assisted calls are marked as queued camp-on calls and get a timeout that
                    // drops them if nobody picks up in time.
                    if (IsAssisted)
                    {
                        this.FireOnCallInfo(enumCallInfo.CI_FLAGS2_DATA, Flags2 | enumCallStateFlags2.CSF2_CALL_QUEUE | enumCallStateFlags2.CSF2_CAMPON);
                        this.StartAssistedCallTimeout(() => Drop(null));
                    }

                    this.IncrementCalls();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a partly initialised call still leaves the
                // state-change bracket.
                Log.Write(FsLog.FileInfo(), ex);
            }
            finally
            {
                this.EndStateChange(true);

                this.AddDiagnosticMesssage("InitializeFmcCallObject: exit");
            }
        }

        /// <summary>
        /// Stores the new state and computes the flags, change mask and transfer modes under
        /// SyncRoot, then fires them outside the lock. Called with no arguments, it re-fires the
        /// current state with freshly computed flags, for example after PickedUp changes. Passing
        /// a_conference forces CS_CONFERENCED.
        /// </summary>
        internal void FireCallState(enumCallStates a_state = default(enumCallStates), enumMediaStates a_mediaState = enumMediaStates.MS_UNKNOWN, bool a_conference = false, bool a_campOn = false)
        {
            enumCallChange callChange;
            enumCallStates callState;
            // Only the Unscreened part of the previous flags survives. Every other flag is rebuilt
            // from the current situation on each call.
            enumCallStateFlags callFlags = m_currentStateFlags & enumCallStateFlags.Unscreened;
            enumTransferModes transferModes = enumTransferModes.TM_NONE;

            // Program Decision
            // and
            // Avoid Double Call-Idle Event: on not-answered call on TK system there are 2 hangup events!
            using (TimedLock.Lock(SyncRoot))
            {
                // A repeat of the same signalling and media state fires nothing. This is what
                // stops a second idle when two hangup events arrive for one call.
                if (m_currentState == a_state && a_mediaState == m_currentMediaState)
                {
                    return;
                }

                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} FireCallState a_state:{1} a_mediaState:{2}", this, a_state, a_mediaState);

                // The default state and MS_UNKNOWN mean "keep". For example,
                // FireCallState(CS_HELD) changes only the signalling state and leaves the media
                // state as it was.
                if (a_state != default(enumCallStates))
                {
                    m_currentState = a_state;
                }
                if (a_mediaState != enumMediaStates.MS_UNKNOWN)
                {
                    m_currentMediaState = a_mediaState;
                }

                // Direction of the call: CSF_REMOTE for inbound and CSF_LOCAL for outbound.
                enumCallStateFlags remoteInitiatedPhysicalFlag = IsInbound ? enumCallStateFlags.CSF_REMOTE : enumCallStateFlags.CSF_LOCAL;
                callState = m_currentState;
                callChange = enumCallChange.CC_CONNECTIVITY | enumCallChange.CC_CALLSTATE;
                callFlags |= remoteInitiatedPhysicalFlag;

                if (a_campOn)
                {
                    callFlags |= enumCallStateFlags.CSF_CAMPON;
                }
                if (IsAssisted)
                {
                    callFlags |= enumCallStateFlags.CSF_CALL_QUEUE | enumCallStateFlags.CSF_ASSISTED;
                }
                if (IsFailed)
                {
                    callFlags |= enumCallStateFlags.CSF_FAIL;
                }

                // A conference overrides whatever state was stored or passed and adds the info
                // change and the conferenced flag.
                if (a_conference)
                {
                    m_currentState = enumCallStates.CS_CONFERENCED;
                    callState = enumCallStates.CS_CONFERENCED;
                    callChange |= enumCallChange.CC_INFO;
                    callFlags |= enumCallStateFlags.CSF_CONFERENCED;
                }
                else
                {
                    FsFmcCallSoftphone othercallInstance = null;
                    // The partner of a consultation is looked up on the line. It stays null if
                    // DependCall is unset or the call is no longer found.
                    if (this.DependCall.HasValue)
                    {
                        othercallInstance = (FsFmcCallSoftphone)base.Line.FindCall(this.DependCall.Value);
                    }

                    switch (m_currentState)
                    {
                        case enumCallStates.CS_CONNECTED:
                            // CS_CONNECTED is announced only once media is connected. Without
                            // media the method returns here: the new state is already stored, but
                            // no event fires and the flags are not updated.
                            if (m_currentMediaState == enumMediaStates.MS_CONNECTED)
                            {
                                // A connected test call is flagged as conferenced rather than as
                                // an established call with media.
                                if (this.IsTestcall)
                                {
                                    callFlags |= enumCallStateFlags.CSF_CONFERENCED;
                                }
                                else
                                {
                                    callFlags |= enumCallStateFlags.CSF_MEDIA_ACTIVE | enumCallStateFlags.CSF_ESTABLISHED;
                                    callChange |= enumCallChange.CC_INFO;
                                    transferModes |= enumTransferModes.TM_PARTYCHANGE;

                                    // During a consultation the active call offers a consultation
                                    // transfer, and a conference only when a conference line
                                    // exists and the softphone is not in mobile mode. The partner
                                    // call is moved to CS_HELD.
                                    if (IsInConsultation)
                                    {
                                        callFlags |= enumCallStateFlags.CSF_DEST_OFFERED | enumCallStateFlags.CSF_SCREENED;
                                        transferModes |= enumTransferModes.TM_CONSULTATION | (HasConferenceLine() && !this.FmcLine.SoftphoneIsMobileActive ? enumTransferModes.TM_CONFERENCE : enumTransferModes.TM_NONE);
                                        if (othercallInstance != null)
                                        {
                                            othercallInstance.FireCallState(enumCallStates.CS_HELD);
                                        }
                                    }
                                    else
                                    {
                                        // This is required for modern SBCs which use re-invites to hold calls and thus
                                        // the OS misses a PBX event sequence for correct handling here. "displace" can't
                                        // used because of SBC compatibility issues.
                                        transferModes |= enumTransferModes.TM_PURE | enumTransferModes.TM_TONEDIAL;
                                    }
                                }
                            }
                            else
                            {
                                // EndPoint connected event. SBC like SNOM answers in generic way when FS is connected but there
                                // is no real media connect as UAD itself didn't connect. FS itself will try an additional ring
                                // then for some seconds. Only the UAD connected event will save the call then.
                                return;
                            }
                            break;
                        case enumCallStates.CS_DIALING:
                            // A dialing call is reported with media active, established and
                            // screened. A consultation call additionally shows that the
                            // destination is being offered.
                            callFlags |= enumCallStateFlags.CSF_MEDIA_ACTIVE | enumCallStateFlags.CSF_ESTABLISHED
                                | enumCallStateFlags.CSF_SCREENED;
                            if (IsInConsultation)
                            {
                                callFlags |= enumCallStateFlags.CSF_DEST_OFFERED;
                            }
                            break;
                        case enumCallStates.CS_OFFERED:
                            // A call that has not been picked up also carries CSF_LOCAL, so an
                            // inbound offered call has both REMOTE and LOCAL until Pickup sets
                            // PickedUp and re-fires the state.
                            if (!CallFlags.HasFlag(enumFsFmcCallFlags.PickedUp))
                            {
                                callFlags |= enumCallStateFlags.CSF_LOCAL;
                            }
                            callFlags |= enumCallStateFlags.CSF_MEDIA_ACTIVE;
                            callChange |= enumCallChange.CC_INFO;
                            transferModes |= enumTransferModes.TM_BRIDGE;
                            break;
                        case enumCallStates.CS_HELD:
                            // A held call is always marked local and offers a party change. In a
                            // consultation it also offers consultation transfer and, under the
                            // same rule as when connected, conference.
                            callFlags |= enumCallStateFlags.CSF_LOCAL;
                            callChange |= enumCallChange.CC_INFO;
                            transferModes |= enumTransferModes.TM_PARTYCHANGE;
                            if (IsInConsultation)
                            {
                                callFlags |= enumCallStateFlags.CSF_DEST_OFFERED | enumCallStateFlags.CSF_HELD;
                                transferModes |= enumTransferModes.TM_CONSULTATION | (HasConferenceLine() && !this.FmcLine.SoftphoneIsMobileActive ? enumTransferModes.TM_CONFERENCE : enumTransferModes.TM_NONE);
                            }
                            break;
                        case enumCallStates.CS_BUSY:
                            callFlags |= enumCallStateFlags.CSF_MEDIA_ACTIVE;
                            // A busy call stays visible for 30000 ms (30 seconds). The timer then
                            // releases itself under OwnSyncRoot and drops the call, and any
                            // exception is logged.
                            m_busyTimer = new Timer((a_stateInfo) =>
                            {
                                try
                                {
                                    using (TimedLock.Lock(OwnSyncRoot))
                                    {
                                        if (m_busyTimer != null)
                                        {
                                            m_busyTimer.Dispose();
                                            m_busyTimer = null;
                                        }
                                        Drop(null);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Write(FsLog.FileInfo(), ex);
                                }
                            }, null, 30000, Timeout.Infinite);
                            break;
                        case enumCallStates.CS_DISCONNECTED:
                        case enumCallStates.CS_IDLE:
                        case enumCallStates.CS_INVALID:
                            // When this call ends while its partner is still in a consultation,
                            // the partner's consultation is cleared and its state re-fired, so its
                            // flags lose the consultation bits.
                            if ((othercallInstance != null) && othercallInstance.IsInConsultation)
                            {
                                othercallInstance.CleanupConsultation();
                                othercallInstance.FireCallState(othercallInstance.State);
                            }
                            break;
                    }
                }

                // The computed flags are stored while the lock is still held. Events are fired
                // afterwards, outside the lock.
                m_currentStateFlags = callFlags;
            }

            this.BeginStateChange();
            try
            {
                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} callChange:{1}, callStates:{2}; callStateFlags:{3} transferModes:{4}",
                    this, callChange, callState, callFlags, transferModes);

                // Diagnostics are cached on the line before idle is announced, so they can still
                // be read after the call object is gone.
                if (callState == enumCallStates.CS_IDLE)
                {
                    FmcLine.CacheSoftphoneDiagnostics(Guid, GetSoftphoneDiagnostics());
                }

                this.FireOnCallState(callChange, callState, callFlags, transferModes);
                // Idle fires the state event and then the base idle notification.
                if (callState == enumCallStates.CS_IDLE)
                    base.FireOnCallIdle();
            }
            catch (Exception ex)
            {
                Log.Write(FsLog.FileInfo(), ex);
            }
            finally
            {
                this.EndStateChange(true);
            }
        }

        /// <summary>
        /// Answering is the same operation as pickup for this call type.
        /// </summary>
        public override void Answer(string a_async)
        {
            this.VerifyInitialized();

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} Answer a_async:{1}", this, a_async);

            this.Pickup(a_async);
        }

        /// <summary>
        /// Picks up an offered call or retrieves a held one. The flow is: choose and activate the
        /// softphone, mark the call PickedUp, optionally put a dependent call on hold, re-fire the
        /// state, then send the SDP offer to the softphone. OnAcceptCallback continues from there.
        /// Assisted calls take a separate callback path.
        /// </summary>
        public override void Pickup(string a_async)
        {
            this.VerifyInitialized();

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} Pickup a_async:{1}", this, a_async);

            // Retrieving a held call, for example from a park orbit, drops the dependent call,
            // clears the consultation link and resumes this call.
            if (State == enumCallStates.CS_HELD)
            {
                // Handle Orbit park retrieval
                if (this.DependCall != null)
                {
                    FsFmcCallSoftphone heldCall = (FsFmcCallSoftphone)Line.FindCall(this.DependCall.Value);
                    heldCall?.Drop(null);
                    RemoveFsCallFlags(enumFsFmcCallFlags.Consultation | enumFsFmcCallFlags.Consulted);
                    this.DependCall = null;
                }
                UnHold(a_async);
                return;
            }

            this.AddDiagnosticMesssage("Pickup: enter");

            Guid spActive;
            using (TimedLock.Lock(this.SyncRoot))
            {
                // If a dependent call exists and the active softphone can answer, that softphone
                // is kept. Otherwise the softphone of the calling thread is used. It must be set,
                // and if another softphone is already active the request is refused.
                spActive = this.FmcLine.SoftphoneActive;
                if ((this.DependCall != null) && this.FmcLine.SoftphoneIsPossibleClient(spActive, out var host, null, true))
                {
                    // active softphone is able to answer the call
                }
                else
                {
                    Guid? id = TelThreadContext.SofthoneGuid;
                    spActive = id.GetValueOrDefault();
                    if (spActive == Guid.Empty)
                    {
                        throw new ArgumentNullException("Softhone Guid is null or empty");
                    }

                    if (this.FmcLine.SoftphoneActive != Guid.Empty && this.FmcLine.SoftphoneActive != spActive)
                    {
                        throw new ApplicationException("Only the active softphone can pickup the call!");
                    }
                }

                // The chosen softphone must be a possible client. It becomes the line's active
                // softphone before the call proceeds.
                if (this.FmcLine.SoftphoneIsPossibleClient(spActive, out var xphoneHostname, null, true))
                {
                    this.FmcLine.SetSoftphoneActive(spActive);
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} The client on host '{1}' pickup the call", this, xphoneHostname);
                }
                else
                {
                    throw new ApplicationException("The pickup client is not a softphone client!");
                }

                // A second pickup is rejected until a failed SDP exchange removes PickedUp again.
                if (this.CallFlags.HasFlag(enumFsFmcCallFlags.PickedUp))
                {
                    throw new ApplicationException("You have already tried to \"answer/pickup\" the call!");
                }

                // A normal pickup needs an SDP offer to send to the softphone. Assisted calls are
                // set up by the line instead.
                if (!IsAssisted && string.IsNullOrEmpty(SDP))
                {
                    throw new ApplicationException("SDP is empty!");
                }

                // PickedUp is set while the lock is held, so two concurrent pickups cannot both
                // pass the check above.
                AddFsCallFlags(enumFsFmcCallFlags.PickedUp);
            }

            // Assisted calls re-fire their state and let the line execute the call.
            // OnPickupCallback reports the result, and no SDP exchange happens here.
            if (IsAssisted)
            {
                FireCallState();
                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} Pickup Callback Call", this);

                FmcLine.ExecuteCall(this, (a_args) => OnPickupCallback(a_args, a_async));

                AddDiagnosticMesssage("Pickup: exit, Callback pending");
                return;
            }
            else if (DependCall.HasValue)
            {
                // Picking up while another call is active puts that call on hold as the consulted
                // side and makes this call the consultation. Hold errors are only logged.
                FsFmcCallSoftphone heldCall = (FsFmcCallSoftphone)Line.FindCall(this.DependCall.Value);
                if (heldCall != null)
                {
                    // Put active/held call on hold
                    try
                    {
                        using (TimedLock.Lock(heldCall.SyncRoot))
                        {
                            heldCall.DependCall = Guid;
                            heldCall.AddFsCallFlags(enumFsFmcCallFlags.Consulted);
                        }
                        heldCall.Hold(null);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(FsLog.FileInfo(), ex);
                    }

                    AddFsCallFlags(enumFsFmcCallFlags.Consultation);
                }
                else
                {
                    // A DependCall that no longer resolves to a call is reset, so the steps below
                    // treat this as a plain pickup.
                    DependCall = null;  // Reset as it has been encountered that it was still set
                }
            }

            this.BeginStateChange();
            try
            {
                // Answer the call first
                FireCallState();
                this.FireOnCallInfo(enumCallInfo.CI_FLAGS2_DATA, Flags2 | enumCallStateFlags2.CSF2_UNPARK);
            }
            finally
            {
                this.EndStateChange(true);
            }

            // SoftphoneActive is read again because it may have been set just above.
            spActive = this.FmcLine.SoftphoneActive;

            // The initial SDP request carries the offer and the STUN/TURN server URIs for this
            // call. The softphone's reply reaches OnAcceptCallback together with the async id and
            // the softphone id.
            OperationData data = new OperationData(Guid, DataType.DT_SDP, SDP, Action.A_SET_INITIAL_SDP, spActive,
                Status.OK, null, FmcLine.GetStunTurnServerUris(this));

            AddDiagnosticMesssage("Pickup: SET_INITIAL_SDP pending");
            FmcLine.FirePhoneFeatureRequest(this, data, (a_args) => OnAcceptCallback(a_args, a_async, spActive, data));
        }

        /// <summary>
        /// Sends the final SIP answer using the SDP the softphone returned in OnAcceptCallback.
        /// OnAnswer only logs the result, and exceptions are logged and not raised.
        /// </summary>
        internal void FinalizeAnswer()
        {
            try
            {
                AddDiagnosticMesssage("FinalizeAnswer: enter");

                FmcLine.SipClient.AnswerCall(this.OnAnswer, Guid, m_sdp);
            }
            catch (Exception ex)
            {
                Log.Write(FsLog.FileInfo(), ex);
            }
        }

        /// <summary>
        /// Rejecting is a drop that passes a cause to the SIP layer.
        /// </summary>
        internal void Reject(EnumRejectCause a_cause)
        {
            Drop(null, a_cause);
        }

        /// <summary>
        /// A drop without a reject cause.
        /// </summary>
        public override void Drop(string a_async)
        {
            Drop(a_async, null);
        }

        /// <summary>
        /// Ends the call in a fixed order. First the busy timer is released, then any consultation
        /// partner is cleaned up, then the legs are removed from the XCC session, and finally the
        /// SIP drop is requested. Idle is announced in the DropCall callback.
        /// </summary>
        private void Drop(string a_async, EnumRejectCause? a_cause)
        {
            this.VerifyInitialized();

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} Drop a_async:{1}", this, a_async);

            // Double-checked release: the cheap null test avoids taking OwnSyncRoot when no timer
            // exists, and the test is repeated inside the lock.
            if (m_busyTimer != null)
            {
                using (TimedLock.Lock(OwnSyncRoot))
                {
                    if (m_busyTimer != null)
                    {
                        try
                        {
                            m_busyTimer.Dispose();
                            m_busyTimer = null;
                        }
                        catch (Exception ex)
                        {
                            Log.Write(FsLog.FileInfo(), ex);
                        }
                    }
                }
            }

            using (TimedLock.Lock(SyncRoot))
            {
                // Make sure to cleanup consultation first
                if (this.DependCall != null)
                {
                    FsFmcCallSoftphone c = (FsFmcCallSoftphone)base.Line.FindCall(this.DependCall.Value);
                    if (c != null)
                    {
                        c.CleanupConsultation();
                        c.FireCallState(c.State); // Make sure to set new call flags (SCREENED/ASSISTED...)
                    }
                }

                // Missing legs are passed as empty strings, and nothing is deleted when neither
                // leg is known.
                if (!string.IsNullOrEmpty(LegA) || !string.IsNullOrEmpty(LegB))
                {
                    FmcLine.XccPbx.XccSession.DeleteCall(new CallIds(string.IsNullOrEmpty(LegA) ? "" : LegA,
                        string.IsNullOrEmpty(LegB) ? "" : LegB, Guid));
                }
            }

            try
            {

                // The callback ignores calls that are no longer initialised. Otherwise it fires
                // idle and the line state, decrements the call count and tells the softphone that
                // was active at that moment to drop its side.
                FmcLine.SipClient.DropCall((a_args) =>
                {
                    try
                    {
                        if (!IsInitialized)
                        {
                            return;
                        }

                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} B2BuaEventArgs: Sender:{1}, Type:{2}; Message:{3}", this, a_args.Sender, a_args.Type, a_args.Message);
                        if (a_args.Type == EnumEventArgsType.Cxfr)
                        {
                            Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - call dropped");
                        }
                        else if (a_args.Type == EnumEventArgsType.Error)
                        {
                            Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_args.Message);
                        }

                        this.BeginStateChange();
                        try
                        {
                            var phoneInstanceGuid = this.FmcLine.SoftphoneActive;
                            FireOnCallIdle();
                            FmcLine.FireOnLineState();
                            this.DecrementCalls();
                            this.FmcLine.FirePhoneFeatureRequest(this, new OperationData(Guid, DataType.DT_NONE, "", Action.A_DROP_CALL,
                                    phoneInstanceGuid), (a_arguments) =>
                                    {
                                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} {1}", this, a_arguments);
                                    });
                        }
                        finally
                        {
                            this.EndStateChange(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(FsLog.FileInfo(), ex);
                    }
                }, Guid, a_cause);

                // Success is reported as soon as the drop request has been issued, before its
                // callback runs. A null async id means the drop is internal and nothing is
                // reported.
                if (a_async != null)
                {
                    FireOnSuccess(new List<Guid>(new[] { Guid }), a_async);
                }
            }
            catch (Exception ex)
            {
                Log.Write(FsLog.FileInfo(), ex);

                if (a_async != null)
                {
                    // A failed drop request is reported only when the caller supplied an async id.
                    FireOnLineError(enumTelErrors.TE_INTERNAL, string.Format("Could not drop the call: {0}", ex.Message), a_async);
                }
            }

            // The mute is cleared only when no dependent call exists, so a remaining consultation
            // partner keeps its mute setting.
            if (!DependCall.HasValue)
            {
                FmcLine.SetMute(false);
            }
        }

        /// <summary>
        /// Holds the call through ToggleHold, which sends a hold-via-displace command only if the
        /// call is connected. The callback reports success under the command's async id.
        /// </summary>
        public override void Hold(string a_async)
        {
            this.VerifyInitialized();

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} Hold a_async:{1}", this, a_async);
            Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - request: hold call");

            ToggleHold((a_source, a_cmd) =>
            {
                try
                {
                    if (a_cmd.JobResult == enumJobResult.Success && a_cmd.Async != null)
                    {
                        this.FireOnSuccess(null, a_cmd.Async);
                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - success: call put on hold");
                    }
                    else
                    {
                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_cmd.JobMessage);
                        this.FireOnLineError(enumTelErrors.TE_APPL, a_cmd.JobMessage, a_cmd.Async);
                    }

                }
                catch (Exception ex)
                {
                    Log.Write(FsLog.FileInfo(), ex);
                    this.FireOnLineError(enumTelErrors.TE_APPL, ex.Message, a_async);
                }
            }, a_async);
        }

        /// <summary>
        /// Resumes a held call through ToggleHold, which sends unhold-via-displace only when the
        /// state is CS_HELD. Success or the job message is reported under the command's async id.
        /// </summary>
        public override void UnHold(string a_async)
        {
            this.VerifyInitialized();

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} UnHold a_async:{1}", this, a_async);
            Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - request: resume call");

            ToggleHold((a_source, a_cmd) =>
            {
                try
                {
                    if (a_cmd.JobResult == enumJobResult.Success)
                    {
                        this.FireOnSuccess(null, a_cmd.Async);
                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - success: call resumed after hold");
                    }
                    else
                    {
                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_cmd.JobMessage);
                        this.FireOnLineError(enumTelErrors.TE_APPL, a_cmd.JobMessage, a_cmd.Async);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(FsLog.FileInfo(), ex);
                    this.FireOnLineError(enumTelErrors.TE_APPL, ex.Message, a_async);
                }
            }, a_async);
        }

        /// <summary>
        /// Redirects the call to a_destination. Both arguments are required. The other leg is first
        /// given the destination and a "partner|destination" number pair, and then the B2BUA
        /// redirects. The callback cleans up the XCC session and reports the call as ended.
        /// </summary>
        public override void Redirect(string a_destination, string a_async)
        {
            this.VerifyInitialized();

            if (String.IsNullOrEmpty(a_destination) ||
                 String.IsNullOrEmpty(a_async))
            {
                throw new ArgumentNullException("One of the arguments is null or empty!");
            }

            FmcLine.XccPbx.XccSession.LegControl.SetChannelVar(OtherLeg, "destination_number", a_destination);
            // The pair is the current partner and the target joined by '|'. For example, partner
            // 200 and destination 300 give "200|300". The leg-update handling reads such a
            // two-element list to choose a new partner number.
            FmcLine.XccPbx.XccSession.LegControl.SetChannelVar(OtherLeg, "calberel_post_consultation_transfer_numbers", $"{PartnerNumber}|{a_destination}");

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} Redirect a_destination:{1} a_async:{2}", this, a_destination, a_async);

            FmcLine.SipClient.RedirectCall((a_args) =>
            {
                try
                {
                    // Cleanup XCC session
                    if (!String.IsNullOrEmpty(LegA) || !String.IsNullOrEmpty(LegB))
                    {
                        FmcLine.XccPbx.XccSession.DeleteCall(new CallIds(
                            string.IsNullOrEmpty(LegA) ? "" : LegA,
                            string.IsNullOrEmpty(LegB) ? "" : LegB,
                            Guid));
                    }

                    // Process indication
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} B2BuaEventArgs: Sender:{1}, Type:{2}; Message:{3}", this, a_args.Sender, a_args.Type, a_args.Message);
                    // Only a confirmed redirect marks the call as transferred. The block below
                    // then reports it as disconnected to the redirect destination before going
                    // idle.
                    if (a_args.Type == EnumEventArgsType.CallRedirected)
                    {
                        FireOnSuccess(new List<Guid>(new[] { Guid }), a_async);
                        this.SetTransferred(a_destination);
                    }
                    else if (a_args.Type == EnumEventArgsType.Error)
                    {
                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_args.Message);
                        FireOnLineError(enumTelErrors.TE_CONFERENCE, String.Format("Could not redirect the call: {0}", a_args.Message), a_async);
                    }

                    BeginStateChange();
                    try
                    {
                        if (m_transferred)
                        {
                            FireOnCallState(enumCallChange.CC_CALLSTATE, enumCallStates.CS_DISCONNECTED,
                                StateFlagsFixed | enumCallStateFlags.CSF_DEST_OFFERED);
                            FireOnCallNumber(enumCallNumbers.CN_DESTINATION, m_transferred2, String.Empty, enumCallStateFlags.CSF_SCREENED | enumCallStateFlags.CSF_DEST_OFFERED);

                            m_transferred = false;
                            m_transferred2 = "";
                        }
                        // The active softphone is read before idle is fired and is then told to
                        // drop its side.
                        var phoneInstanceGuid = this.FmcLine.SoftphoneActive;

                        FireOnCallIdle();
                        FmcLine.FireOnLineState();

                        FmcLine.FirePhoneFeatureRequest(this, new OperationData(Guid, DataType.DT_NONE, "", Action.A_DROP_CALL,
                                phoneInstanceGuid), (a_arguments) =>
                                {
                                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} {1}", this, a_arguments);
                                });
                    }
                    finally
                    {
                        this.EndStateChange(true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(FsLog.FileInfo(), ex);
                    this.FireOnLineError(enumTelErrors.TE_APPL, ex.Message, a_async);
                }

            }, Guid, a_destination);
        }

        /// <summary>
        /// Transfers the call without consultation. Like Redirect it first sets the destination and
        /// the number pair on the other leg. A confirmed transfer only marks the call as
        /// transferred, and the disconnect and destination report follow when the terminate event
        /// reaches EvtOnCall.
        /// </summary>
        public override void BlindTransfer(string a_destination, string a_async)
        {
            this.VerifyInitialized();

            if (String.IsNullOrEmpty(a_destination) ||
                 String.IsNullOrEmpty(a_async))
            {
                throw new ArgumentNullException("One of the arguments is null or empty!");
            }

            FmcLine.XccPbx.XccSession.LegControl.SetChannelVar(OtherLeg, "destination_number", a_destination);
            FmcLine.XccPbx.XccSession.LegControl.SetChannelVar(OtherLeg, "calberel_post_consultation_transfer_numbers", $"{PartnerNumber}|{a_destination}");

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} BlindTransfer a_destination:{1} a_async:", this, a_destination, a_async);
            Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, "blind transfer to " + a_destination);

            FmcLine.SipClient.TransferCall((a_args) =>
            {
                try
                {
                    // Process indication
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} B2BuaEventArgs: Sender:{1}, Type:{2}; Message:{3}", this, a_args.Sender, a_args.Type, a_args.Message);
                    if (a_args.Type == EnumEventArgsType.CallTransferred)
                    {
                        this.SetTransferred(a_destination);

                        FireOnSuccess(new List<Guid>(new[] { Guid }), a_async);
                    }
                    else if (a_args.Type == EnumEventArgsType.Error)
                    {
                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_args.Message);
                        FireOnLineError(enumTelErrors.TE_CONFERENCE, String.Format("Could not redirect the call: {0}", a_args.Message), a_async);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(FsLog.FileInfo(), ex);
                    this.FireOnLineError(enumTelErrors.TE_APPL, ex.Message, a_async);
                }
            }, Guid, a_destination);

            // The mute is cleared as soon as the transfer request is issued, without waiting for
            // the result.
            FmcLine.SetMute(false);
        }

        /// <summary>
        /// Starts a consultation from this call to a_destination under a prepared call guid. The
        /// link and the Consultation flag are set first. If the call is already held, the new call
        /// is dialed at once. Otherwise the call is held first, and the consultation call is made
        /// from the hold callback.
        /// </summary>
        public override void Consultation(string a_destination, Guid a_guidConsultationCall, string a_async)
        {
            this.VerifyInitialized();

            if (String.IsNullOrEmpty(a_destination) ||
                  a_guidConsultationCall == Guid.Empty)
            {
                throw new ArgumentException("Destination or Call Guid may not be null or empty!");
            }
            else if (IsInConsultation)
            {
                throw new ApplicationException("Call is in a Consultation");
            }

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} Consultation a_destination:{1} a_guidConsultationCall:{2} a_async:{3}",
                this, a_destination, a_guidConsultationCall, a_async);
            Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - request: consultation to {a_destination}");

            // The link is set before the hold so that the state computed for CS_HELD already
            // contains the consultation flags. Any hold failure undoes it with
            // CleanupConsultation.
            using (TimedLock.Lock(SyncRoot))
            {
                this.DependCall = a_guidConsultationCall;
                AddFsCallFlags(enumFsFmcCallFlags.Consultation);
            }

            // An empty softphone guid on the thread is treated as none, so SpMakeCall receives
            // null.
            var softphoneGuid = TelThreadContext.SofthoneGuid;
            if (softphoneGuid.HasValue && softphoneGuid.Value == Guid.Empty)
            {
                softphoneGuid = null;
            }

            if (base.State == enumCallStates.CS_HELD)
            {
                FmcLine.SpMakeCall(a_destination, a_guidConsultationCall, a_async,
                                Guid, softphoneGuid);
            }
            else
            {
                ToggleHold((a_source, a_cmd) =>
                {
                    try
                    {
                        if (a_cmd.JobResult == enumJobResult.Success)
                        {
                            // The held state is fired explicitly before dialing, because the
                            // consultation call needs this call to be shown as held.
                            FireCallState(enumCallStates.CS_HELD);
                            Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - call put on hold, starting consultation");

                            FmcLine.SpMakeCall(a_destination, a_guidConsultationCall, a_async,
                                Guid, softphoneGuid);
                        }
                        else
                        {
                            Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_cmd.JobMessage);
                            this.FireOnLineError(enumTelErrors.TE_APPL, a_cmd.JobMessage, a_cmd.Async);
                            this.CleanupConsultation();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(FsLog.FileInfo(), ex);
                        this.FireOnLineError(enumTelErrors.TE_APPL, ex.Message, a_async);
                        this.CleanupConsultation();
                    }
                }, a_async);
            }
        }

        /// <summary>
        /// Swaps hold between this call and a_other. This call is toggled first and the other call
        /// only after that succeeds. Success is reported after the second toggle, and a failure of
        /// either step reports an error with that step's job message.
        /// </summary>
        public override void SwapHold(ICall a_other, string a_async)
        {
            this.VerifyInitialized();

            FsFmcCallSoftphone c = a_other as FsFmcCallSoftphone;
            if (c == null)
            {
                throw new ApplicationException("a_other is not a FsFmcCallSoftphone object!");
            }

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} SwapHold a_async:{1}", this, a_async);

            ToggleHold((a_source, a_cmd) =>
            {
                try
                {
                    if (a_cmd.JobResult == enumJobResult.Success)
                    {
                        c.ToggleHold((a_source_2, a_cmd_2) =>
                        {
                            try
                            {
                                if (a_cmd_2.JobResult == enumJobResult.Success)
                                {
                                    this.FireOnSuccess(null, a_cmd_2.Async);
                                }
                                else
                                {
                                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_cmd_2.JobMessage);
                                    this.FireOnLineError(enumTelErrors.TE_APPL, a_cmd_2.JobMessage, a_cmd_2.Async);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Write(FsLog.FileInfo(), ex);
                                this.FireOnLineError(enumTelErrors.TE_APPL, ex.Message, a_async);
                            }
                        }, a_async);
                    }
                    else
                    {
                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_cmd.JobMessage);
                        this.FireOnLineError(enumTelErrors.TE_APPL, a_cmd.JobMessage, a_cmd.Async);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(FsLog.FileInfo(), ex);
                    this.FireOnLineError(enumTelErrors.TE_APPL, ex.Message, a_async);
                }
            }, a_async);
        }

        /// <summary>
        /// Joins the far ends of this call and a_other through one leg-control command and marks
        /// both calls as transferred. Each call's terminate event then reports the other's partner
        /// as its destination.
        /// </summary>
        public override void ConsultationTransfer(ICall a_other, string a_async)
        {
            this.VerifyInitialized();

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} ConsultationTransfer a_async:{1}", this, a_async);

            if (a_other == null)
            {
                throw new ArgumentNullException("\"a_other\" is null!");
            }

            FsFmcCallSoftphone other = a_other as FsFmcCallSoftphone;
            if (other == null)
            {
                throw new ArgumentNullException("\"a_other\" is not from type \"FsFmcCall\"!");
            }

            var cmd = new AsyncCmd(enumJobType.sctConsultationTransfer, a_async, (a_source, a_cmd) =>
            {
                try
                {
                    if (a_cmd.JobResult == enumJobResult.Success)
                    {
                        this.FireOnSuccess(null, a_cmd.Async);
                    }
                    else
                    {
                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_cmd.JobMessage);
                        this.FireOnLineError(enumTelErrors.TE_APPL, a_cmd.JobMessage, a_cmd.Async);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(FsLog.FileInfo(), ex);
                    this.FireOnLineError(enumTelErrors.TE_APPL, ex.Message, a_async);
                }
            });

            using (TimedLock.Lock(SyncRoot))
            {
                FsFmcCallSoftphone aStart, bStart;
                // The call that started first supplies the leg that the third-leg data refers to,
                // and the call that started later supplies the destination. For partners 200
                // (earlier) and 300 (later) the data targets 300 and the transfer numbers are
                // "200|300".
                aStart = other.CallTimeStarted < this.CallTimeStarted ? other : this;
                bStart = other.CallTimeStarted > this.CallTimeStarted ? other : this;

                string aLeg;
                // The own leg of the earlier call: LegA if it is inbound, LegB if it is outbound.
                aLeg = (aStart.IsInbound) ? aStart.LegA : aStart.LegB;

                OriginateData legCData = new OriginateData(bStart.PartnerNumber, "", "", aLeg, "");
                CnoServiceClass currentCno = FmcLine.GatewayPbx.GwCnoServiceClass;
                // The destination is also converted to E.164 with the gateway's number service.
                legCData.E164DestinationNo = currentCno.DisplayToDisplayFmt(legCData.Destination, enumCallNumberFormat.CNF_E164);
                legCData.PostConsultationTransferNumbers = $"{aStart.PartnerNumber}|{bStart.PartnerNumber}";

                cmd.LegCData = legCData;

                // A held call puts the other call's leg first, so leg A is always the call that is
                // not on hold.
                if (State == enumCallStates.CS_HELD)
                {
                    cmd.SetLegA(other.IsInbound ? other.LegA : other.LegB);
                    cmd.SetLegB(IsInbound ? LegA : LegB);
                }
                else
                {
                    cmd.SetLegA(IsInbound ? LegA : LegB);
                    cmd.SetLegB(other.IsInbound ? other.LegA : other.LegB);
                }
            }

            FmcLine.GatewayPbx.XccSession.LegControl.TransferConsultationSpCall(cmd);

            // Each call records the other's partner, so each disconnect report names the party it
            // was connected to.
            SetTransferred(other.PartnerNumber);
            other.SetTransferred(this.PartnerNumber);

            FmcLine.SetMute(false);
        }

        /// <summary>
        /// Marks the call as transferred to a_destination. An empty destination leaves the earlier
        /// state untouched.
        /// </summary>
        internal void SetTransferred(string a_destination)
        {
            if (String.IsNullOrEmpty(a_destination))
            {
                return;
            }

            m_transferred = true;
            m_transferred2 = a_destination;
        }

        /// <summary>
        /// Prepares a conference but does not start it. The request is stored in m_conferenceData,
        /// the call is flagged Conference, and the call subscribes to conference session events.
        /// EvtOnConferenceEvent connects the legs once the conference named by a_guidConferenceCall
        /// reports a join.
        /// </summary>
        public override void Conference(ICall a_other, Guid a_guidConferenceCall, string a_async)
        {
            this.VerifyInitialized();

            if (m_conferenced)
            {
                throw new ApplicationException("You have already tried to change to a conference!");
            }

            m_conferenced = true;

            FsFmcCallSoftphone other;

            // The assignment inside the condition both casts and checks, so other is set whenever
            // the check passes. m_conferenced is already set when this throws.
            if (a_other == null || (other = (a_other as FsFmcCallSoftphone)) == null)
            {
                throw new ArgumentNullException("\"a_other\" is null or not from type \"FsFmcCallSoftphone\"");
            }

            if (a_guidConferenceCall == Guid.Empty)
            {
                throw new ArgumentException("The Guid \"a_guidConferenceCall\" may not be empty!");
            }

            using (TimedLock.Lock(SyncRoot))
            {
                if (m_conferenceData != null)
                {
                    m_conferenceData = null;
                }

                AddFsCallFlags(enumFsFmcCallFlags.Conference);
                // The conference language is fixed to "en" here. The conference handler passes it
                // as the connect command's Extended value.
                m_conferenceData = new FsFmcCallBase.TmpConferenceData(a_async, other,
                    a_guidConferenceCall, "en");

                // The handler removes this subscription itself when the matching join arrives or
                // when no conference data is left.
                SessionControl.Instance.m_conferenceSessionEvent += this.EvtOnConferenceEvent;
            }

            FmcLine.SetMute(false);
        }

        /// <summary>
        /// Sends DTMF on the call's leg. Local dial commands recognised by the line are handled
        /// first and send no tones. Other input must consist only of DTMF symbols, and the
        /// configured duration is appended before the leg-control command is issued.
        /// </summary>
        public override void DialDigits(string a_digits, string a_async)
        {
            this.VerifyInitialized();

            // Verify local commands
            Tuple<TelDialCommands.DialCommand, string, bool?> localActionRef;
            // A recognised local command is acknowledged at once. A Sequence command reports its
            // text as the partner number, or an empty string when there is none.
            if ((localActionRef = FmcLine.DialCommands.Parse(a_digits, true)) != null)
            {
                if (localActionRef.Item1 == TelDialCommands.DialCommand.Sequence)
                {
                    FirePartnerNumber(localActionRef.Item2 ?? string.Empty);
                }
                FireOnSuccess(a_async);
                return;
            }

            if (string.IsNullOrEmpty(a_digits))
            {
                throw new ArgumentNullException("\"a_digits\" my not be null or empty!");
            }
            else if (m_regexDigits.Matches(a_digits).Count != a_digits.Length)
            {
                throw new ArgumentException("Not all characters in \"a_digits\" are valid DTMF signal!");
            }

            string digits;
            digits = a_digits;
            // A positive SpDtmfDuration is appended after '@'. With a duration of 200, "12#" is
            // sent as "12#@200", and zero or less sends the digits alone.
            if ((int)FmcLine.GatewayPbx.Properties["SpDtmfDuration"].Value > 0)
            {
                digits = string.Format("{0}@{1}", a_digits,
                    (int)FmcLine.GatewayPbx.Properties["SpDtmfDuration"].Value);
            }

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} DialDigits a_digits {1} a_async:{2}", this, digits, a_async);

            var cmd = new AsyncCmd(enumJobType.sctSendDtmf, a_async, (a_source, a_cmd) =>
            {
                try
                {
                    if (a_cmd.JobResult == enumJobResult.Success)
                    {
                        this.FireOnSuccess(null, a_cmd.Async);
                    }
                    else
                    {
                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_cmd.JobMessage);
                        this.FireOnLineError(enumTelErrors.TE_APPL, a_cmd.JobMessage, a_cmd.Async);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(FsLog.FileInfo(), ex);
                    this.FireOnLineError(enumTelErrors.TE_APPL, ex.Message, a_async);
                }
            });

            using (TimedLock.Lock(SyncRoot))
            {
                // An outbound call sends on LegA. An inbound call sends on LegB, or on LegA while
                // LegB is unknown.
                if(!IsInbound)
                {
                    cmd.SetLegA(LegA);
                }
                else
                {
                    cmd.SetLegA(string.IsNullOrEmpty(LegB) ? LegA : LegB);
                }
            }

            cmd.Extended = digits;

            FmcLine.GatewayPbx.XccSession.LegControl.SendDTMF(cmd);
        }

        /// <summary>
        /// The prefix distinguishes this call type in the log lines, which all start with the
        /// call's string.
        /// </summary>
        public override string ToString()
        {
            return "-> " + base.ToString();
        }
        #region Xcc Event Handling

        /// <summary>
        /// Handles events from the B2BUA for this call. Disposed starts the call, trying and
        /// ringing forward the far-end SDP, established connects the call and registers its legs
        /// with XCC, and error, terminated and Cxfr end it. Every branch runs inside one
        /// state-change bracket.
        /// </summary>
        internal void EvtOnCall(B2BuaEventArgs a_evt)
        {
            // Once idle has been reported, late B2BUA events are ignored.
            if (m_currentState == enumCallStates.CS_IDLE)
            {
                // At this stage disposed event hasn't been processed
                return;
            }

            this.BeginStateChange();
            try
            {
                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, string.Format("m_state:{0} - evt:{1} - LegA:'{2}'=OwnLeg:{3} LegB:'{4}'",
                    State, a_evt.Type, LegA, LegA == OwnLeg, LegB));
                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} Sender:{1}; Type:{2}; Message:{3}", this, a_evt.Sender, a_evt.Type, a_evt.Message);
                switch (a_evt.Type)
                {
                    // For an assisted call, Disposed only adds camp-on. For any other call it
                    // acknowledges InitialAsync and runs the full initialisation with signalling.
                    case EnumEventArgsType.Disposed:

                        if (IsAssisted)
                        {
                            this.FireOnCallInfo(enumCallInfo.CI_FLAGS2_DATA, Flags2 | enumCallStateFlags2.CSF2_CAMPON);
                        }
                        else
                        {
                            this.FireOnSuccess(new List<Guid>(new[] { Guid }), InitialAsync);
                            InitializeFmcCallObject();
                        }
                        break;
                    case EnumEventArgsType.CallTrying:
                        // Provisional SDP from the far end is handed to the softphone as the
                        // answered SDP so early media can flow.
                        var trying = a_evt as CallTryingEventArgs;

                        if (!string.IsNullOrEmpty(trying.SDP))
                        {
                            FmcLine.FirePhoneFeatureRequest(this, new OperationData(Guid, DataType.DT_SDP,
                                trying.SDP, Action.A_GET_ANSWERED_SDP, FmcLine.SoftphoneActive), OnTryingCallback);
                        }

                        if (IsAssisted)
                        {
                            this.FireOnCallInfo(enumCallInfo.CI_FLAGS2_DATA, Flags2 | enumCallStateFlags2.CSF2_ASSISTED_SIGNALLING);
                        }
                        break;
                    case EnumEventArgsType.CallRinging:
                        var evtring = a_evt as CallRingingEventArgs;

                        // The user part of the first SIP URI becomes the partner number. For
                        // example, "<sip:1234@host>" gives "1234". The greedy pattern reads up to
                        // the last '@' in the header.
                        if (!string.IsNullOrWhiteSpace(evtring.RemotePartyId))
                        {
                            var m = Regex.Match(evtring.RemotePartyId, "<sip:(.*)@");
                            if (m.Captures.Count == 1)
                            {
                                string partnerNumber = String.Empty;
                                partnerNumber = m.Groups[1].Captures[0].Value;

                                this.FirePartnerNumber(partnerNumber);
                                PartnerNumber = partnerNumber;
                            }
                        }

                        // A Softphone was created before at the link release of the last softphone call
                        if (LegA != null && FmcLine.PreSpCalls.TryRemove(LegA, out var spCall))
                        {
                            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, $"{this} REMOVE pre softphone call");
                            spCall.Deinit();
                            spCall = null;
                        }

                        if (!string.IsNullOrEmpty(evtring.SDP))
                        {

                            FmcLine.FirePhoneFeatureRequest(this, new OperationData(Guid, DataType.DT_SDP,
                                evtring.SDP, Action.A_GET_ANSWERED_SDP, FmcLine.SoftphoneActive), OnRingingCallback);
                        }

                        if (IsAssisted)
                        {
                            this.FireOnCallInfo(enumCallInfo.CI_FLAGS2_DATA, Flags2 | enumCallStateFlags2.CSF2_ASSISTED_ALERTING);
                        }

                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - {(IsInbound ? "signalling" : "dialing")}");
                        break;
                    case EnumEventArgsType.CallEstablished:
                        // 2xx; (UAD picked up)
                        FmcLine.DisableSpMobileCallTimer();

                        using (TimedLock.Lock(SyncRoot))
                        {
                            this.FireCallState(enumCallStates.CS_CONNECTED);
                            FmcLine.FireOnLineState();
                        }

                        CallEstablishedEventArgs answer = a_evt as CallEstablishedEventArgs;

                        // The first uuid becomes LegA and the second, if present, LegB.
                        if (answer.Uuids != null && answer.Uuids.Count() > 0)
                        {
                            using (TimedLock.Lock(SyncRoot))
                            {
                                LegA = answer.Uuids[0];
                                if (answer.Uuids.Count() > 1)
                                {
                                    LegB = answer.Uuids[1];
                                }
                            }
                        }

                        // The legs are registered only once per call, so later XCC events reach
                        // EvtOnXccCallEvent.
                        if (!string.IsNullOrEmpty(LegA) && !this.XccSessionSet)
                        {
                            XccSessionSet = true;
                            FmcLine.XccPbx.XccSession.AddCall(new CallIds(LegA,
                                        string.IsNullOrEmpty(LegB) ? "" : LegB, Guid), this.EvtOnXccCallEvent);
                        }

                        // The answer SDP goes to the active softphone. Without one, the call stays
                        // connected and only a log line is written.
                        if (!string.IsNullOrEmpty(answer.SDP))
                        {
                            FmcLine.FirePhoneFeatureRequest(this, new OperationData(Guid, DataType.DT_SDP,
                                answer.SDP, Action.A_GET_ANSWERED_SDP, FmcLine.SoftphoneActive), (a_args) =>
                                {
                                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} {1}", this, a_args);
                                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, "SDP for established call:\n" + answer.SDP);
                                });
                        }
                        else
                        {
                            Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, "{0} The SDP string is empty!", this);
                        }

                        if (IsAssisted)
                        {
                            this.FireOnCallInfo(enumCallInfo.CI_FLAGS2_DATA, Flags2 | enumCallStateFlags2.CSF2_ASSISTED);
                        }

                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - call answered");
                        break;
                    // Error, CallTerminated and Cxfr all end the call: the XCC legs are removed,
                    // any consultation partner is released, then busy or idle is reported, and
                    // finally the softphone is told to drop.
                    case EnumEventArgsType.Error:
                    case EnumEventArgsType.CallTerminated:
                    case EnumEventArgsType.Cxfr:
                        // **********
                        // pls don't remove the check, it's required!
                        // if we remove the check for *** the primary call will be dropped after a device only call connected! 
                        FsFmcLine line = FmcLine;
                        if (line == null)
                        {
                            return;
                        }
                        // **********

                        if (!string.IsNullOrEmpty(LegA) || !string.IsNullOrEmpty(LegB))
                        {
                            // The legs are removed before any state change, so no further XCC
                            // events arrive for a finished call.
                            line.XccPbx.XccSession.DeleteCall(new CallIds(
                                string.IsNullOrEmpty(LegA) ? "" : LegA,
                                string.IsNullOrEmpty(LegB) ? "" : LegB,
                                Guid));
                        }
                        // The active softphone is read now, because later steps may change the
                        // line before the drop request goes out.
                        var otherEid = line.SoftphoneActive;

                        try
                        {
                            if (DependCall != null)
                            {
                                FsFmcCallSoftphone c = (FsFmcCallSoftphone)base.Line.FindCall(this.DependCall.Value);
                                if (c != null)
                                {
                                    c.CleanupConsultation();
                                    c.FireCallState(c.State); // Make sure to set new call flags (SCREENED/ASSISTED...)
                                }
                            }

                            // Checked again after the partner cleanup, because idle may have been
                            // fired in the meantime.
                            if (m_currentState == enumCallStates.CS_IDLE)
                            {
                                // At this stage disposed event hasn't been processed
                                return;
                            }

                            // These two causes show the call as busy, which starts the 30-second
                            // timer that drops it later. Every other cause goes straight to idle.
                            if (a_evt.Message == "BusyHere" || a_evt.Message == "RequestTerminated")
                            {
                                // Seems 604 "Does Not Exist Anywhere" and 487 "Request Terminated" are treated as
                                // line error
                                FireCallState(enumCallStates.CS_BUSY);
                            }
                            else
                            {
                                // A transferred call is first reported as disconnected with the
                                // transfer destination, and the transfer marker is then cleared.
                                if (m_transferred)
                                {
                                    FireOnCallState(enumCallChange.CC_CALLSTATE, enumCallStates.CS_DISCONNECTED,
                                        StateFlagsFixed | enumCallStateFlags.CSF_DEST_OFFERED);
                                    FireOnCallNumber(enumCallNumbers.CN_DESTINATION, m_transferred2, String.Empty, enumCallStateFlags.CSF_SCREENED | enumCallStateFlags.CSF_DEST_OFFERED);

                                    m_transferred = false;
                                    m_transferred2 = "";
                                }
                                FireOnCallIdle();
                            }
                            line.FireOnLineState();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(FsLog.FileInfo(), ex);
                        }

                        // The softphone is told to drop only if one was active when the call
                        // ended.
                        if (otherEid != Guid.Empty)
                        {
                            line.FirePhoneFeatureRequest(this, new OperationData(Guid, DataType.DT_NONE, "", Action.A_DROP_CALL,
                                    otherEid), (a_args) =>
                                    {
                                        Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} {1}", this, a_args);
                                    });
                        }

                        // Mute and speaker are reset only when no consultation partner remains.
                        if (!DependCall.HasValue)
                        {
                            line.SetMute(false);
                            line.SetSpeaker(false);
                        }
                        // The call count is decremented for every terminating event, including the
                        // busy case.
                        DecrementCalls();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Write(FsLog.FileInfo(), ex);
            }
            finally
            {
                this.EndStateChange(true);
            }
        }

        /// <summary>
        /// Handles XCC leg events for this call's legs. It collects SIP call ids, ignores events
        /// for foreign legs, and then, under SyncRoot, tracks hold and retrieve through
        /// music-on-hold media bugs, partner-number and leg updates, leg replacement, call quality
        /// and no-media time. EndStateChange receives conferenced, which is true only when a hold
        /// or retrieve was fired.
        /// </summary>
        internal void EvtOnXccCallEvent(object sender, CallLegEventArgs a_event)
        {
            if (m_currentState == enumCallStates.CS_IDLE)
            {
                // At this stage disposed event hasn't been processed
                return;
            }

            // Each distinct SIP call id is recorded once, and only the first one writes the
            // support log line.
            if (a_event is ISipCallId sipId && !SipCallIds.Any(x => x == sipId.SipCallId))
            {
                SipCallIds.Add(sipId.SipCallId);
                if (SipCallIds.Count == 1)
                {
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - call id received");
                }
            }

            bool conferenced = false;

            this.BeginStateChange();
            try
            {
                // Events without a leg uuid cannot be matched and are dropped with an error log.
                if (a_event == null || a_event.LegInfo == null || String.IsNullOrEmpty(a_event.LegInfo.Uuid))
                {
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} \"a_event\" or \"a_event.LegInfo\" or \"a_event.LegInfo.Uuid\" is null or empty!", this);
                    return;
                }
                else if (a_event.CallLegMsg != CallLegMsg.callChannelCallState)
                {
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} Event:{1};\n\t\tLegInfo:{2};\n\t\tSequence:{3}",
                        this, a_event.CallLegMsg, a_event.LegInfo, a_event.LegInfoOther, a_event.Sequence);
                }

                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, string.Format("m_state:{0} - evt:{1} - LegA:'{2}'=OwnLeg:{3} LegB:'{4}' - LegInfo.Uuid:'{5}' LegInfoOther.Uuid:'{6}'",
                        this.State, a_event.CallLegMsg, LegA, LegA == OwnLeg, LegB, a_event.LegInfo.Uuid, a_event.LegInfoOther?.Uuid ?? string.Empty));

                // Only events for LegA or LegB are handled. Other legs registered through OtherLeg
                // are logged and ignored here.
                if (a_event.LegInfo.Uuid != LegA && a_event.LegInfo.Uuid != LegB)
                {
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Warning, "{0} \"a_event\":{1} is not for this call!", this, a_event.CallLegMsg);
                    return;
                }

                using (TimedLock.Lock(SyncRoot))
                {
                    switch (a_event.CallLegMsg)
                    {
                        case CallLegMsg.callMediaBugStart:
                            var evtMbStart = a_event as CallLegMediaBugStartEventArgs;
                            if (evtMbStart.IsMusicOnHold)
                            {
                                // Music-on-hold started with "displace" on the far leg (LegA for
                                // inbound calls, LegB for outbound) means the call was held,
                                // possibly by the network side.
                                if (a_event.LegInfo.Uuid == (IsInbound ? LegA : LegB) && evtMbStart.Function == "displace")
                                {
                                    FireCallState(enumCallStates.CS_HELD);
                                    FmcLine.FireOnLineState();

                                    conferenced = true;
                                }
                            }
                            break;
                        case CallLegMsg.callMediaBugStop:
                            var evtMbStop = a_event as CallLegMediaBugStopEventArgs;
                            if (evtMbStop.IsMusicOnHold)
                            {
                                // Retrieved only when held and not transferred: a conferenced or transferred call's partner has its music stopped when moved on.
                                if (a_event.LegInfo.Uuid == (IsInbound ? LegA : LegB) && evtMbStop.Function == "displace" && m_currentState == enumCallStates.CS_HELD && !m_transferred)
                                {
                                    // MS_UNKNOWN keeps the current media state, so a retrieve
                                    // announces a connected call only if media was already
                                    // connected.
                                    FireCallState(enumCallStates.CS_CONNECTED, enumMediaStates.MS_UNKNOWN);
                                    FmcLine.FireOnLineState();

                                    conferenced = true;
                                }
                            }
                            break;
                        case CallLegMsg.callUpdate:
                            // callQueue - Caller & Callee Params (calee: cc_member_bridge_uuid)
                            // others - caller & callee params (Caller Leg Info)
                            CallLegUpdateEventArgs evt = a_event as CallLegUpdateEventArgs;

                            // In a call-center bridge the agent's uuid becomes LegB, and the call
                            // is re-registered with the new pair so the agent's leg events arrive
                            // here.
                            if (LegA == evt.LegInfo.Uuid && evt.CallCenterAgentBridged && !string.IsNullOrEmpty(evt.CallCenterAgentUuid) && LegB != evt.CallCenterAgentUuid)
                            {
                                // Update the Uuid from the agent
                                LegB = evt.CallCenterAgentUuid;
                                FmcLine.GatewayPbx.XccSession.DeleteCall(Guid);
                                FmcLine.GatewayPbx.XccSession.AddCall(new CallIds(LegA,LegB, Guid), this.EvtOnXccCallEvent);
                            }

                            // The event asks for no number change, so the partner is left as it
                            // is.
                            if (evt.IgnoreNumberUpdate)
                            {
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "Ignore number update!");
                                break;
                            }

                            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "calberel_post_consultation_transfer_numbers:" + (evt.PostConsultationTransferNumbers?.Aggregate("", (agg, str) => agg + "|" + str) ?? "not set"));

                            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, string.Format("LegA:'{0}'=OwnLeg:{1} LegB:'{2}' - LegInfo.Uuid:'{3}' LegInfoOther.Uuid:'{4}'",
                                LegA, LegA == OwnLeg, LegB, evt.LegInfo.Uuid, evt.LegInfoOther?.Uuid ?? string.Empty));

                            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "evt.PartnerNumber:'" + evt.PartnerNumber + "' evt.FromNumber:'" + evt.FromNumber + "' Bridge direction:'" + (evt.BridgeDirection ?? "not set") + "' Bridged-To-Uuid:'" + (evt.PartnerUuid ?? "not set") + "'");
                            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, string.Format("Caller: Leg:'{0}' CallerNumber:'{1}' CallerName:'{2}'" +
                                " CalleeNumber:'{3}' CalleeName:'{4}' Direction:'{5}' FmcCallDirection:'{6}'",
                                evt.LegInfo.Uuid == OwnLeg,
                                evt.LegInfo.CallerIDNumber,
                                evt.LegInfo.CallerIDName,
                                evt.LegInfo.CalleeIDNumber,
                                evt.LegInfo.CalleeIDName,
                                evt.LegInfo.Direction,
                                IsInbound ? "INBOUND" : "OUTBOUND"));
                            if (evt.LegInfoOther != null)
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, string.Format("Other: Leg:'{0}' CallerNumber:'{1}' CallerName:'{2}'" +
                                    " CalleeNumber:'{3}' CalleeName:'{4}' Direction:'{5}' FmcCallDirection:'{6}'",
                                    evt.LegInfoOther.Uuid == OwnLeg,
                                    evt.LegInfoOther.CallerIDNumber,
                                    evt.LegInfoOther.CallerIDName,
                                    evt.LegInfoOther.CalleeIDNumber,
                                    evt.LegInfoOther.CalleeIDName,
                                    evt.LegInfoOther.Direction,
                                    IsInbound ? "INBOUND" : "OUTBOUND"));

                            // Partner updates from leg pairs need this call's own leg in the event
                            // and both uuids present. If the other uuid has changed, OtherLeg is
                            // re-registered under the new value.
                            bool ownLegAvailable = (evt.LegInfo.Uuid == OwnLeg || evt.LegInfoOther?.Uuid == OwnLeg);
                            bool bothLegInfoUuidsSetInEvent = (!string.IsNullOrWhiteSpace(evt.LegInfo.Uuid) && !string.IsNullOrWhiteSpace(evt.LegInfoOther?.Uuid));
                            string newPartnerNumber = null;
                            if (ownLegAvailable && bothLegInfoUuidsSetInEvent)
                            {
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "ownLegAvailable && bothLegInfoUuidsSetInEvent");

                                string otherLeg = evt.LegInfo.Uuid == OwnLeg ? evt.LegInfoOther.Uuid : evt.LegInfo.Uuid;
                                if (OtherLeg != otherLeg)
                                {
                                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "Change the other leg OtherLeg:" + OtherLeg + " newOtherLeg:" + otherLeg);
                                    FmcLine.XccPbx.XccSession.DeleteCall(new CallIds(OtherLeg, null, Guid));
                                    OtherLeg = otherLeg;
                                    FmcLine.XccPbx.XccSession.AddCall(new CallIds(OtherLeg, null, Guid), this.EvtOnXccCallEvent);
                                }

                                // The number pair from a transfer gives the new partner as
                                // whichever number is not our own. For example, with our number
                                // 100, both "100|300" and "300|100" give 300. If neither is ours,
                                // there is no update.
                                if (evt.PostConsultationTransferNumbers != null &&
                                    evt.PostConsultationTransferNumbers.Count == 2)
                                {
                                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "evt.PostConsultationTransferNumbers != null && evt.PostConsultationTransferNumbers.Count == 2");

                                    string first = evt.PostConsultationTransferNumbers[0];
                                    string second = evt.PostConsultationTransferNumbers[1];
                                    // Below line is a bit complicated. Just say from one of the numbers from the list (from and to number are in the list)
                                    // the first and last part of the fmc number must not be equal to the ownExtension and fmcIndicationPrefix
                                    // and from the other number to must match this idea.
                                    // The reason is that in case of any id redirection like cfu the displayed numbers cannot be via cno mapped
                                    // and will simply stay the fmc ones we should and we cannot ignore
                                    string from = first;
                                    string to = second;
                                    bool fromNotEmpty = !string.IsNullOrWhiteSpace(from);
                                    bool toNotEmpty = !string.IsNullOrWhiteSpace(to);
                                    bool firstIsOwnNumber = FmcLine.IsOwnNumber(from);
                                    bool secondIsOwnNumber = false;
                                    if (!firstIsOwnNumber)
                                    {
                                        secondIsOwnNumber = FmcLine.IsOwnNumber(to);
                                    }
                                    if (toNotEmpty && firstIsOwnNumber)
                                    {
                                        newPartnerNumber = to;
                                    }
                                    else if (fromNotEmpty && secondIsOwnNumber)
                                    {
                                        newPartnerNumber = from;
                                    }
                                }
                                else if (!string.IsNullOrWhiteSpace(evt.SentCallerIdNumber) &&
                                    evt.LegInfo.Uuid == OwnLeg &&
                                    (FmcLine.FmcPbx.GetSipType() == FsGatewayPbx.SipGatewayType.UnifyOpenScape4000 ||
                                     FmcLine.FmcPbx.GetSipType() == FsGatewayPbx.SipGatewayType.InnovaPhoneV11))
                                {
                                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "Do Update SentCallerIdNumber:" + evt.SentCallerIdNumber);
                                    newPartnerNumber = evt.SentCallerIdNumber;
                                }

                            }
                            else if (FmcLine.FmcPbx.GetSipType() == FsGatewayPbx.SipGatewayType.UnifyOpenScape4000
                                && !string.IsNullOrEmpty(evt.PartnerNumber)
                                && m_currentState != enumCallStates.CS_CONNECTED
                                && IsInbound)
                            {
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, $"State:{m_currentState}; PartnerNumber:{PartnerNumber}; potential new PartnerNumber:{evt.PartnerNumber}");
                                if (evt.PartnerNumber != PartnerNumber)
                                {
                                    newPartnerNumber = evt.PartnerNumber;
                                }
                            }

                            // A candidate is dropped if it is empty, one of our own numbers,
                            // unchanged, anonymous, or an Fmc number of either leg. Anything else
                            // is reported and stored as the new partner.
                            if (string.IsNullOrEmpty(newPartnerNumber))
                            {
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "New partner number is empty!");
                            }
                            else if (FmcLine.IsOwnNumber(newPartnerNumber) || PartnerNumber == newPartnerNumber || newPartnerNumber == StringHelper.AnonymousString)
                            {
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "Update of the partner number is not required!");
                            }
                            else if (IsFmcNumber(newPartnerNumber, evt.FmcNoOwnLeg, evt.FmcNoOtherLeg))
                            {
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "Ignore the FmcNo:" + newPartnerNumber + "!");
                            }
                            else
                            {
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "Update partner old:" + PartnerNumber + " new:" + newPartnerNumber);
                                FirePartnerNumber(newPartnerNumber);
                                PartnerNumber = newPartnerNumber;
                            }

                            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, string.Format("LegA:'{0}'=OwnLeg:{1} LegB:'{2}' - LegInfo.Uuid:'{3}' LegInfoOther.Uuid:'{4}'",
                                LegA, LegA == OwnLeg, LegB, evt.LegInfo.Uuid, evt.LegInfoOther?.Uuid ?? string.Empty));
                            break;
                        case CallLegMsg.callChannelReplace:
                            CallLegReplaceEventArgs evtRepl = a_event as CallLegReplaceEventArgs;
                            // In case the call gets replaced the own Uuid has a new value. The FS Core library informs us about.
                            // Update the old Uuid with the new one.

                            if (IsInbound)
                            {
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "Replace LegA:[" + LegA + "] with:[" + evtRepl.LegInfo.Uuid + "]");
                                FmcLine.XccPbx.XccSession.DeleteCall(new CallIds(LegA, null, Guid));
                                LegA = evtRepl.LegInfo.Uuid;
                                FmcLine.XccPbx.XccSession.AddCall(new CallIds(LegA, null, Guid), this.EvtOnXccCallEvent);
                            }
                            else
                            {
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "Replace LegB:[" + LegB + "] with:[" + evtRepl.LegInfo.Uuid + "]");
                                FmcLine.XccPbx.XccSession.DeleteCall(new CallIds(LegB, null, Guid));
                                LegB = evtRepl.LegInfo.Uuid;
                                FmcLine.XccPbx.XccSession.AddCall(new CallIds(LegB, null, Guid), this.EvtOnXccCallEvent);
                            }

                            // After a replace, the partner is the number in the SIP From header.
                            this.FirePartnerNumber(evtRepl.SipFromNumber);
                            break;
                        case CallLegMsg.callChannelCallState:
                            CallLegRtcpMessageEventArgs qEvent = a_event as CallLegRtcpMessageEventArgs;
                            if (qEvent != null)
                            {
                                // Call-state messages that carry RTCP data are passed on for
                                // quality processing, and others are ignored.
                                ProcessCallQualityInfo(qEvent.GetRtpQualityInfo());
                            }
                            break;
                        case CallLegMsg.callStreamNoMedia:
                            CallLegNoMediaEventArgs evt1 = a_event as CallLegNoMediaEventArgs;
                            if (evt1 == null) return;
                            var now = DateTime.Now;
                            // No-media time adds up while events come less than 35 seconds apart.
                            // With a 20-second XccMediaTimeout, three 8000 ms events in a row
                            // reach 24000 ms against the 20000 ms limit and drop the call. A gap
                            // longer than 35 seconds restarts the count.
                            if (now - m_lastNoMediaEvent > TimeSpan.FromSeconds(35))
                            {
                                m_noMediaTime = evt1.NoMediaMs;
                            }
                            else
                            {
                                m_noMediaTime += evt1.NoMediaMs;
                            }
                            m_lastNoMediaEvent = now;

                            if (m_noMediaTime >= FmcLine.XccPbx.Properties["XccMediaTimeout"].GetValue<int>() * 1000)
                            {
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Warning, string.Format("Hangup because media timeout {0}s", m_noMediaTime / 1000));
                                Drop(null);
                            }
                            else
                            {
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Warning, string.Format("Media timeout {0}s", m_noMediaTime / 1000));
                            }
                            break;
                        // Channel destroy needs no action here, because the B2BUA terminate event
                        // ends the call.
                        case CallLegMsg.callChannelDestroy:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(FsLog.FileInfo(), ex);
            }
            finally
            {
                // The bracket is closed in every case, including the early returns.
                this.EndStateChange(conferenced);
            }
        }

        /// <summary>
        /// Completes a conference prepared by Conference. Only the join event of the conference
        /// named by the stored guid is used. It builds a connect command with this call's legs, and
        /// the consultation partner's leg if there is one, reports both calls as conferenced, and
        /// sends the command.
        /// </summary>
        internal override void EvtOnConferenceEvent(object a_sender, SessionConferenceEventArgs a_event)
        {
            try
            {
                // Only join events are of interest. Other events keep the subscription.
                if (a_event == null || a_event.EventType != ConfSessionEventType.Join)
                {
                    return;
                }

                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} Event:{1}; ConferenceName:{2}", this, a_event.EventType, a_event.ConferenceData.name);

                using (TimedLock.Lock(SyncRoot))
                {
                    // Without pending conference data the subscription is no longer needed and is
                    // removed.
                    if (m_conferenceData == null)
                    {
                        SessionControl.Instance.m_conferenceSessionEvent -= this.EvtOnConferenceEvent;
                        return;
                    }

                    // The conference name must equal the stored guid. The subscription is removed
                    // on the first match, so the conference is connected once.
                    if (a_event.ConferenceData.name == m_conferenceData.ConferenceGuid.ToString())
                    {
                        SessionControl.Instance.m_conferenceSessionEvent -= this.EvtOnConferenceEvent;
                    }
                    else
                    {
                        return;
                    }

                    // A join without members gives no dial-in data. The subscription is already
                    // gone at this point.
                    if (a_event.ConferenceData.members == null || a_event.ConferenceData.members.Length == 0)
                    {
                        return;
                    }

                    // The callback reports success with the command's call guids, if an async id
                    // exists, and updates the line state. Failures are reported as application
                    // errors.
                    var cmd = new AsyncCmd(enumJobType.sctConferenceConnect, m_conferenceData.Async, (a_s, a_cmd) =>
                    {
                        try
                        {
                            if (a_cmd.JobResult == enumJobResult.Success)
                            {
                                if (!string.IsNullOrEmpty(a_cmd.Async))
                                {
                                    this.FireOnSuccess(a_cmd.CallGuids, a_cmd.Async);
                                }
                                FmcLine.FireOnLineState();
                            }
                            else
                            {
                                Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "Conference get an error [{0}]!",
                                    string.IsNullOrEmpty(a_cmd.JobMessage) ? "NULL" : a_cmd.JobMessage);
                                this.FireOnLineError(enumTelErrors.TE_APPL, a_cmd.JobMessage, a_cmd.Async);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.FireOnLineError(enumTelErrors.TE_APPL, ex.Message, m_conferenceData.Async);
                        }
                    });

                    // The conference guid is the only call guid returned with success. Both leg
                    // collections are created empty when the command has none.
                    cmd.SetCallGuids(new List<Guid>() { m_conferenceData.ConferenceGuid });
                    if (cmd.AddMemberLegs == null)
                    {
                        cmd.AddMemberLegs = new Dictionary<string, string>();
                    }
                    if (cmd.DeleteObsoleteLegs == null)
                    {
                        cmd.DeleteObsoleteLegs = new List<string>();
                    }

                    cmd.Extended = m_conferenceData.Language;

                    // Dial-in numbers are parsed from the To header of the first member only.
                    var members = FsConferenceData.FsConferenceMemberData.ParseDialInNumbers(a_event.ConferenceData.members[0].toHeader);
                    string prefLang = "";
                    if (members != null && members.Count > 0)
                    {
                        string lang = FreeSwitchXmlLib.ConferenceHelper.FsXmlLibConference.LanguageToString(a_event.ConferenceData.language);
                        // The dial-in number for the room's language is used first, then the first
                        // non-empty number. FirstOrDefault returns a tuple of nulls when no member
                        // matches, and the number is then taken as empty.
                        prefLang = members.FirstOrDefault(x => lang == x.DialInLanguage).DialInNumber;
                        if (string.IsNullOrEmpty(prefLang))
                        {
                            prefLang = members.FirstOrDefault(x => !string.IsNullOrEmpty(x.DialInNumber)).DialInNumber ?? string.Empty;
                        }
                    }

                    // The camp-on data carries the room (the conference guid) and the start time
                    // as a binary-encoded UTC DateTime.
                    TelOptions options = new TelOptions();
                    options.SetString("Room", m_conferenceData.ConferenceGuid.ToString());
                    options.SetString("StartTime", DateTime.UtcNow.ToBinary().ToString());

                    // A held call also passes its legs as A and C: the own leg as A and the far
                    // leg as C.
                    if (base.State == enumCallStates.CS_HELD)
                    {
                        cmd.SetLegA(IsInbound ? LegB : LegA);
                        cmd.SetLegC(IsInbound ? LegA : LegB);
                    }

                    // This call's own leg joins as moderator and its far leg as member.
                    // Dictionary.Add throws if a leg is added twice.
                    string aLeg = IsInbound ? LegB : LegA;
                    cmd.AddMemberLegs.Add(aLeg, "moderator");

                    string bLeg = IsInbound ? LegA : LegB;
                    cmd.AddMemberLegs.Add(bLeg, "member");

                    string oldLeg = null;
                    if (cmd.AddMemberLegs != null &&
                        cmd.AddMemberLegs.Count > 0)
                    {
                        this.BeginStateChange();   // Block state change events as we need to update numbers as well
                        try
                        {
                            this.FireOnCallInfo(enumCallInfo.CI_CAMPON_DATA, options.Options);

                            // This call is reported as conferenced inside a bracket, so the
                            // partner number is updated in the same change.
                            FireCallState(default(enumCallStates), enumMediaStates.MS_UNKNOWN, true);
                            if (!string.IsNullOrEmpty(prefLang))
                            {
                                this.FirePartnerNumber(prefLang);
                                // Once a dial-in number is known, a consultation partner joins
                                // too: its far leg becomes a member, its own leg is listed as
                                // obsolete and removed from XCC, and it is reported as conferenced
                                // with the same camp-on data.
                                if (DependCall.HasValue)
                                {
                                    FsFmcCallSoftphone c = (FsFmcCallSoftphone)base.Line.FindCall(this.DependCall.Value);
                                    if (c != null)
                                    {
                                        bLeg = c.IsInbound ? c.LegA : c.LegB;
                                        cmd.AddMemberLegs.Add(bLeg, "member");

                                        oldLeg = c.IsInbound ? c.LegB : c.LegA;
                                        cmd.DeleteObsoleteLegs.Add(oldLeg);
                                        FmcLine.XccPbx.XccSession.DeleteCall(new CallIds(oldLeg, null, c.Guid));

                                        c.FireCallState(default(enumCallStates), enumMediaStates.MS_UNKNOWN, true);
                                        c.FireCallInfo(enumCallInfo.CI_CAMPON_DATA, options.Options);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            this.EndStateChange(true);
                        }
                        // The conference replaces the consultation, so the link to the partner is
                        // cleared.
                        this.CleanupConsultation();
                    }

                    // Execute after campon/auto answre are processed to have new Uuid
                    FmcLine.GatewayPbx.XccSession.LegControl.ConferenceCall(cmd);
                }
            }
            catch (Exception ex)
            {
                Log.Write(FsLog.FileInfo(), ex);
            }
        }
        #endregion
        #region helper

        /// <summary>
        /// Moves the call to idle at most once, under SyncRoot. Diagnostics are cached on the line
        /// before the base idle event fires. Errors are logged, not raised.
        /// </summary>
        private void FireOnCallIdle()
        {
            using (TimedLock.Lock(SyncRoot))
            {
                if (m_currentState == enumCallStates.CS_IDLE)
                {
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, $"{this} Skipped, Current State:{enumCallStates.CS_IDLE}");

                    return;
                }

                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} Current State:{1}", this, m_currentState);

                m_currentState = enumCallStates.CS_IDLE;
                // A known media state becomes MS_DISCONNECTED, and an unknown one stays unknown.
                if (m_currentMediaState != enumMediaStates.MS_UNKNOWN)
                {
                    m_currentMediaState = enumMediaStates.MS_DISCONNECTED;
                }
            }

            try
            {
                FmcLine.CacheSoftphoneDiagnostics(Guid, GetSoftphoneDiagnostics());

                base.FireOnCallIdle();
                ICall call = base.Line.FindCall(Guid);
                // Logs the state the line now holds for this guid, or "null" if the call is gone.
                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} New State:{1}", this, call == null || call.CallState == null ? "null" : call.CallState.State.ToString());
            }
            catch (Exception ex)
            {
                Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} Failed: {1}", this, ex);
            }
        }

        /// <summary>
        /// Removes both consultation flags and the link to the partner call in one locked step.
        /// </summary>
        internal void CleanupConsultation()
        {
            using (TimedLock.Lock(SyncRoot))
            {
                RemoveFsCallFlags(enumFsFmcCallFlags.Consultation | enumFsFmcCallFlags.Consulted);
                this.DependCall = null;
            }
        }

        /// <summary>
        /// Sends unhold for a held call and hold for a connected call, in both cases with the own
        /// leg as A and the far leg as B. In any other state no command is sent and a_callBack is
        /// never called. The mute is cleared in every case.
        /// </summary>
        internal void ToggleHold(Action<object, AsyncCmd> a_callBack, string a_async)
        {
            using (TimedLock.Lock(SyncRoot))
            {
                if (base.State == enumCallStates.CS_HELD)
                {
                    var cmd = new AsyncCmd(enumJobType.sctUnholdViaDisplace, a_async, a_callBack);
                    cmd.SetLegA(IsInbound ? LegB : LegA);
                    cmd.SetLegB(IsInbound ? LegA : LegB);

                    FmcLine.GatewayPbx.XccSession.LegControl.UnHoldViaDisplace(cmd);
                }
                else if (base.State == enumCallStates.CS_CONNECTED)
                {
                    var cmd = new AsyncCmd(enumJobType.sctHoldViaDisplace, a_async, a_callBack);
                    cmd.SetLegA(IsInbound ? LegB : LegA);
                    cmd.SetLegB(IsInbound ? LegA : LegB);

                    FmcLine.GatewayPbx.XccSession.LegControl.HoldViaDisplace(cmd);
                }

                FmcLine.SetMute(false);
            }
        }

        /// <summary>
        /// Releases the busy timer and suppresses finalisation.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first disposing call does any work. Later calls are ignored.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !m_disposed)
            {
                m_disposed = true;

                if (m_busyTimer != null)
                {
                    m_busyTimer.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends the offer to the softphone as a feature event rather than a request: no reply is
        /// awaited and no softphone id is given. Errors are only logged.
        /// </summary>
        private void FireEarlyInitialSDP()
        {
            try
            {
                if (String.IsNullOrEmpty(this.SDP)) return;

                OperationData data = new OperationData(Guid, DataType.DT_SDP, this.SDP, Action.A_SET_EARLY_INITIAL_SDP,
                    Guid.Empty, Status.OK, null, FmcLine.GetStunTurnServerUris(this));

                AddDiagnosticMesssage("Pickup: EARLY_INITIAL_SDP pending");
                FmcLine.FirePhoneFeatureEvent(this, data);

            }
            catch (Exception ex)
            {
                Log.Write(FsLog.FileInfo(), ex);
            }
        }

        /// <summary>
        /// Reply from the softphone to a feature request. Success decides the branch taken in the
        /// callbacks, Data carries the returned SDP, and ErrorMsg the failure text.
        /// </summary>
        internal class CallbackEventArgs : EventArgs
        {
            /// <summary>
            /// The event ID number.
            /// </summary>
            public long ID { get; private set; }

            /// <summary>
            /// A flag that indicates whether the operation was successful.
            /// </summary>
            public bool Success { get; private set; }

            /// <summary>
            /// The optional error message.
            /// </summary>
            public string ErrorMsg { get; private set; }
            /// <summary>
            /// The optional text data.
            /// </summary>
            public string Data { get; private set; }

            /// <summary>
            /// The action this reply belongs to. It is A_INVALID unless the constructor is given
            /// one.
            /// </summary>
            public Action Action { get; }

            /// <summary>
            /// Constructor for callback events.
            /// </summary>
            /// <param name="a_action">The action type.</param>
            /// <param name="a_id">The event ID number.</param>
            /// <param name="a_success">A flag that indicates whether the operation was successful.</param>
            /// <param name="a_errorMsg">The optional error message.</param>
            public CallbackEventArgs(long a_id, string a_data, bool a_success, string a_errorMsg = "", Action
                a_action = Action.A_INVALID)
            {
                ID = a_id;
                Data = a_data;
                Success = a_success;
                ErrorMsg = a_errorMsg;
                Action = a_action;
            }

            public override string ToString()
            {
                return string.Format("CallbackEventArgs: Action: {0}, ID: {1}, Success: {2}, ErrorMsg: {3}",
                    Action, ID, Success, ErrorMsg);
            }
        }

        /// <summary>
        /// Records a diagnostic message with a UTC timestamp. Blank messages are ignored. If two
        /// messages arrive at the same time t, the second is stored at t + 1 ms, so the list stays
        /// strictly ordered.
        /// </summary>
        internal void AddDiagnosticMesssage(string a_message)
        {
            if (String.IsNullOrWhiteSpace(a_message)) return;

            lock (m_diagnostic)
            {
                DateTime current = DateTime.UtcNow;

                // make sure that the list of diagnostic events is strictly ordered regarding timestamp with a fixed
                // granularity of 1ms: if current event timestamp is not greater than that of the list's last entry
                // bump it up to 1ms after that entry
                if (m_diagnostic.Count > 0)
                {
                    DateTime last = m_diagnostic[m_diagnostic.Count - 1].Item1;
                    if (current <= last)
                    {
                        current = last + TimeSpan.FromMilliseconds(1);
                    }
                }

                this.m_diagnostic.Add((current, a_message));
            }
        }

        /// <summary>
        /// Returns a copy of the diagnostic list taken under its lock, so callers can read it while
        /// new messages are added.
        /// </summary>
        public (DateTime, string)[] GetSoftphoneDiagnostics(string a_sOptions = null)
        {
            (DateTime, string)[] results;

            lock (m_diagnostic)
            {
                results = this.m_diagnostic.ToArray();
            }

            return results;
        }
        #endregion

        #region Callback
        /// <summary>
        /// Continues Pickup after the softphone has answered the initial SDP. On success it
        /// acknowledges the pickup, keeps the returned SDP for FinalizeAnswer and pre-answers the
        /// SIP call with it. On failure or exception it reports an error, and the block at the end
        /// removes PickedUp, re-fires the state and clears CSF2_UNPARK, so the call is offered
        /// again and can be picked up once more.
        /// </summary>
        private void OnAcceptCallback(CallbackEventArgs a_args, string a_async, Guid a_spActive, OperationData a_data)
        {
            AddDiagnosticMesssage("Pickup: SET_INITIAL_SDP done");
            bool failed = false;
            try
            {
                Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} {1}", this, a_args);

                if (a_args.Success)
                {
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Info, $"{LogInfoForSupport(default(enumCallStates))} - returned SDP:\n{a_args.Data}");

                    FireOnSuccess(new List<Guid>(new[] { Guid }), a_async);

                    m_sdp = a_args.Data;

                    AddDiagnosticMesssage("Pickup: PreAnswerCall pending");
                    // One header is added per successful exchange, telling the far side whether
                    // the softphone is in mobile mode.
                    CustomHeader.Add($"X-calberel-spMobile: {(FmcLine.SoftphoneIsMobileActive ? "true" : "false")}");
                    FmcLine.SipClient.PreAnswerCall(OnPreAnswerCallback, Guid, a_args.Data, CustomHeader);
                }
                else
                {
                    failed = true;
                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_args.ErrorMsg);
                    FireOnLineError(enumTelErrors.TE_CONNECT, FsFmcLine.FormatTelErrorMessage(a_data, "Unknown error occurred!"), a_async);

                    // A refused exchange deactivates the softphone that tried the pickup and asks
                    // it to drop its side of the call.
                    if (a_spActive != Guid.Empty)
                    {
                        FmcLine?.SetSoftphoneActive(a_spActive, false, this);
                        FmcLine?.FirePhoneFeatureRequest(this, new OperationData(Guid, DataType.DT_NONE, "", Action.A_DROP_CALL,
                                a_spActive), (a_arguments) =>
                                {
                                    Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} {1}", this, a_arguments);
                                });
                    }
                }
            }
            catch (Exception ex)
            {
                failed = true;
                Log.Write(FsLog.FileInfo(), ex);
                FireOnLineError(enumTelErrors.TE_APPL, ex.Message, a_async);
            }

            if (failed)
            {
                this.BeginStateChange();
                try
                {
                    RemoveFsCallFlags(enumFsFmcCallFlags.PickedUp);
                    FireCallState();
                    FireOnCallInfo(enumCallInfo.CI_FLAGS2_DATA, Flags2 & ~enumCallStateFlags2.CSF2_UNPARK);
                }
                finally
                {
                    this.EndStateChange(true);
                }
            }
        }

        /// <summary>
        /// Logs the pre-answer result. Anything other than a final response is logged as an error
        /// and changes no state.
        /// </summary>
        private void OnPreAnswerCallback(B2BuaEventArgs a_arg)
        {
            AddDiagnosticMesssage("Pickup: PreAnswerCall done");

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} B2BuaEventArgs: Sender:{1}, Type:{2}; Message:{3}", this, a_arg.Sender, a_arg.Type, a_arg.Message);

            if (a_arg.Type != EnumEventArgsType.FinalResponse)
            {
                Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_arg.Message);
            }
        }

        /// <summary>
        /// Result of FinalizeAnswer. It is only logged, and anything other than a final response is
        /// logged as an error.
        /// </summary>
        private void OnAnswer(B2BuaEventArgs a_arg)
        {
            AddDiagnosticMesssage("FinalizeAnswer: done");

            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} B2BuaEventArgs: Sender:{1}, Type:{2}; Message:{3}", this, a_arg.Sender, a_arg.Type, a_arg.Message);

            if (a_arg.Type != EnumEventArgsType.FinalResponse)
            {
                Log.Write(FsLog.FileInfo(), FsLog.Prio.Error, "{0} {1}", this, a_arg.Message);
            }
        }

        /// <summary>
        /// The reply to the trying SDP is only logged, and the call state does not depend on it.
        /// </summary>
        private void OnTryingCallback(CallbackEventArgs a_args)
        {
            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} {1}", this, a_args);
        }

        /// <summary>
        /// The reply to the ringing SDP is only logged, and the call state does not depend on it.
        /// </summary>
        private void OnRingingCallback(CallbackEventArgs a_args)
        {
            Log.Write(FsLog.FileInfo(), FsLog.Prio.Debug, "{0} {1}", this, a_args);
        }

        /// <summary>
        /// Result of an assisted pickup. Success is acknowledged. Failure reports a connect error
        /// and ends the call with idle and a line-state update in one bracket.
        /// </summary>
        private void OnPickupCallback(CallbackEventArgs a_args, string a_async)
        {
            if (a_args.Success)
            {
                FireOnSuccess(a_async);
            }
            else
            {
                FireOnLineError(enumTelErrors.TE_CONNECT, a_args.ErrorMsg, a_async);

                this.BeginStateChange();
                try
                {
                    FireOnCallIdle();
                    FmcLine.FireOnLineState();
                }
                finally
                {
                    this.EndStateChange(true);
                }
            }
        }

        #endregion
    }
}
