/*
 * Models one fixed-mobile call on a FreeSWITCH-backed gateway as a pair of call legs (LegA and
 * LegB, plus a temporary LegTmp during a handover) and drives it with a private state machine held
 * in m_state. User requests such as Drop, Hold, Consultation, the transfers, Conference and
 * DialDigits lock SyncRoot, fill an AsyncCmd with leg ids chosen by call direction and hand it to
 * the gateway's leg control. The result comes back through OnAsyncResponse, which reports success
 * or a line error and can chain a follow-up step, as a hold does before a consultation. Leg events
 * registered through XccSession.AddCall arrive in OnCallEvent, which tracks leg ids, advances
 * m_state and publishes call states through FireCallState. Consultation and conference link two
 * call objects through DependCall, and TerminateCallObject tears a call down once, restoring a
 * consulted partner call when needed.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public class FsFmcCall : FsFmcCallBase
    {
        /// <summary>
        /// Matches one DTMF symbol: a decimal digit, star, hash or A to D. DialDigits compares the
        /// match count with the string length, so each character must match on its own. "12#" gives
        /// three matches for three characters and passes; "12x" gives two matches for three
        /// characters and is rejected.
        /// </summary>
        private static readonly Regex m_regexDigits = new Regex("\\d|[*#ABCD]", RegexOptions.Compiled);

        /// <summary>
        /// Set by Redirect. Once true, StartBypassMedia no longer sends a bypass-media command for
        /// this call.
        /// </summary>
        private bool m_redirected;
        /// <summary>
        /// State of the leg state machine, changed only inside this class. The public call state
        /// that clients see is published separately through FireCallState and FireOnCallState.
        /// </summary>
        private FmcCallState m_state;
        /// <summary>
        /// Set when the call reaches AB_CONNECTED. On an inbound LegB hangup it decides between
        /// IDLED, which keeps the call object, and IDLE, which terminates it.
        /// </summary>
        private bool m_wasConnected;
        /// <summary>
        /// Receives the FireCallState method of the consultation call that DoConsultation creates.
        /// </summary>
        private Action<enumCallStates> DependCallFireCallState;

        internal bool IsAgentCall = false;

        /// <summary>
        /// Set when this object asks for a hold: in Hold, in SwapHold from Connected, and in
        /// Consultation from Connected. A Hold event in AB_CONNECTED moves the call to PARTNER_HELD
        /// only while this is true, and that transition clears it, so a hold the call did not
        /// request leaves the state unchanged.
        /// </summary>
        private bool m_holdRequested;
        /// <summary>
        /// Guards Conference so that it runs at most once per call object.
        /// </summary>
        private bool m_conferenced;
        /// <summary>
        /// Set when the other leg hangs up in AB_CONNECTED. The next LegUpdate on the own leg
        /// adopts the new other leg and clears the flag.
        /// </summary>
        private bool m_otherLegHangup;
        /// <summary>
        /// Once-only guard for TerminateCallObject, read and written under m_syncRoot.
        /// </summary>
        private bool m_terminationInitialized;

        private object m_confMemberUuidsLock = new object();
        /// <summary>
        /// Lock taken by TerminateCallObject for its once-only check. The request methods lock the
        /// SyncRoot property instead.
        /// </summary>
        protected object m_syncRoot = new object();

        #region Anonymous `class`s

        /// <summary>
        /// Bundles call guids, the async token and a job kind. The constructor chain turns a single
        /// guid into a one-element list.
        /// </summary>
        private class JobData
        {
            public List<Guid> Guids { get; private set; }
            public string Async { get; private set; }
            public JobType Type { get; private set; }
            public object Extended { get; set; }

            /// <summary>
            /// Passes null as the guid list, so Guids stays null for this overload.
            /// </summary>
            public JobData(string a_async, JobType a_type) : this(null, a_async, a_type)
            {
            }

            public JobData(Guid a_guid, string a_async, JobType a_type) : this(new List<Guid>(new Guid[] { a_guid }), a_async, a_type)
            {
            }

            public JobData(List<Guid> a_guids, string a_async, JobType a_type)
            {
                Guids = a_guids;
                Async = a_async;
                Type = a_type;
            }
        }

        private enum JobType
        {
            DROP,
            HOLD,
            UNHOLD,
            UNKNOWN
        }

        #endregion

        #region Local Enumerator

        /// <summary>
        /// States of the leg state machine. On the assisted path the call moves through
        /// A_ESTABLISHING (the device leg rings), A_CONNECTED, B_ESTABLISHING (the partner leg),
        /// B_CONNECTED and AB_CONNECTED. Consultation calls start directly in B_ESTABLISHING. IDLE
        /// ends the call object, IDLED only reports Idle, and FORWARDED reports the forwarding and
        /// then terminates the object.
        /// </summary>
        internal enum FmcCallState
        {
            UNKNOWN,
            IDLE,
            IDLED,
            FORWARDED,

            A_ESTABLISHING,
            A_CONNECTED,
            B_ESTABLISHING,
            B_CONNECTED,
            AB_CONNECTED,
            AB_MODIFYING,
            AB_DISCONNECTING,
            AB_TERMINATING,
            AB_BRIDGED,
            PARTNER_HELD,
            AB_HANDOVER_C,
            CONFERENCE
        }

        #endregion

        #region Properties

        /// <summary>
        /// Id of the extra leg that SeamlessHandover creates. OnCallEvent accepts events for it
        /// alongside LegA and LegB. After the handover Join it replaces the inbound LegB or the
        /// outbound LegA.
        /// </summary>
        internal string LegTmp { get; set; }
        /// <summary>
        /// Set by the transfers and by Redirect on this call; ConsultationTransfer also sets it on
        /// the other call. A later hangup then deletes the dropped leg and restarts bypass media
        /// instead of running the normal hangup logic. TerminateCallObject leaves a consulted
        /// partner call alone when this is set.
        /// </summary>
        internal bool Transferred { get; set; }

        #endregion

        #region Loopback related

        /// <summary>
        /// Ids of the two loopback legs. While both are non-empty the call counts as being in a
        /// loopback transition, and OnCallEvent filters its events differently.
        /// </summary>
        internal string LoopbackLegA = "";
        internal string LoopbackLegB = "";

        /// <summary>
        /// Deletes both loopback legs in the XccSession and clears their ids, which ends the
        /// transition. When the call is not in a transition it does nothing.
        /// </summary>
        void CleanupLoopback()
        {
            if (IsInLoopbackTransition)
            {
                FmcLine.XccPbx.XccSession.DeleteLeg(LoopbackLegA);
                FmcLine.XccPbx.XccSession.DeleteLeg(LoopbackLegB);
                LoopbackLegA = "";
                LoopbackLegB = "";
            }
        }

        /// <summary>
        /// True only while both loopback ids are set; one empty id is enough to end the transition.
        /// </summary>
        private bool IsInLoopbackTransition
        {
            get
            {
                return !(String.IsNullOrEmpty(LoopbackLegA) || String.IsNullOrEmpty(LoopbackLegB));
            }
        }

        #endregion

        #region States

        private bool IsInHandover
        {
            get { return CallFlags.HasFlag(enumFsFmcCallFlags.Handover); }
        }

        /// <summary>
        /// The passive conference flag counts as well, so both conference roles skip the normal
        /// two-party hangup handling in OnCallEvent.
        /// </summary>
        private bool IsInConference
        {
            get { return CallFlags.HasFlag(enumFsFmcCallFlags.Conference) || CallFlags.HasFlag(enumFsFmcCallFlags.ConferencePassive); }
        }

        #endregion

        #region Constructors

        public FsFmcCall()
        {
            // Stays UNKNOWN until InitializeFmcCallObject sets the first real state.
            m_state = FmcCallState.UNKNOWN;
            Transferred = false;
        }

        #endregion

        #region Request/Command Methods

        public override void Drop(string a_async)
        {
            Log.Write(Log.FileInfo("Drop", 169), Log.Prio.Info, LogInfoForSupport() + " - starting to drop the call");
            VerifyInitialized();

            try
            {
                using (var tl = TimedLock.Lock(SyncRoot))
                {
                    // Dropping is rejected while the call is Held.
                    if (State == enumCallStates.Held)
                        throw new TelException(enumTelErrors.OperationNotValidInCurrentState, Line.Pbx);

                    // Outside a consultation the whole bridge is dropped with a DropBridge job.
                    // OnAsyncResponse reports success for it, or terminates the call object if the
                    // job fails.
                    if (!IsInConsultation)
                    {
                        var cmd = new AsyncCmd(enumJobType.DropBridge, a_async, OnAsyncResponse);
                        if (CallFlags.HasFlag(enumFsFmcCallFlags.Conference))
                        {
                            // In a conference only the inbound-LegB / outbound-LegA leg is
                            // dropped. OnCallEvent treats a hangup on that same leg as the end of
                            // a conference call. Example: an inbound call with LegA "x" and LegB
                            // "y" drops "y".
                            var toDrop = IsInbound ? LegB : LegA;
                            if (string.IsNullOrEmpty(toDrop))
                                throw new TelException(enumTelErrors.OperationNotValidInCurrentState, Line.Pbx);

                            cmd.SetLegA(toDrop);
                        }
                        else
                        {
                            // Both legs must be known even though only OwnLeg is sent, so a call
                            // whose second leg is still being set up is rejected.
                            if (String.IsNullOrEmpty(LegA) || String.IsNullOrEmpty(LegB))
                                throw new TelException(enumTelErrors.OperationNotValidInCurrentState, Line.Pbx);

                            cmd.SetLegA(OwnLeg);
                        }
                        FmcLine.GatewayPbx.XccSession.LegControl.DropCall(cmd);
                    }
                    else
                    {
                        // In a consultation the drop needs the first call. DependCall must point
                        // to it, and the line must still find it.
                        if (!DependCall.HasValue)
                            throw new ApplicationException("In a Consultation the \"DependCall\" may not be null");

                        FsFmcCall firstCall;
                        if ((firstCall = (FsFmcCall)FmcLine.FindCall(DependCall.Value)) == null)
                            throw new ApplicationException("In a Consultation the \"DependCall\" may not be null");

                        var cmd = new AsyncCmd(enumJobType.DropConsultation, a_async, OnAsyncResponse);

                        // cA and cB are the first call's legs, ordered by that call's direction.
                        // cC is this call's inbound-LegA / outbound-LegB leg. All three must be
                        // set.
                        var cA = firstCall.IsInbound ? firstCall.LegB : firstCall.LegA;
                        var cB = firstCall.IsInbound ? firstCall.LegA : firstCall.LegB;
                        var cC = IsInbound ? LegA : LegB;

                        if (String.IsNullOrEmpty(cA) || String.IsNullOrEmpty(cB) || String.IsNullOrEmpty(cC))
                            throw new TelException(enumTelErrors.OperationNotValidInCurrentState, Line.Pbx);

                        cmd.SetLegA(cA);
                        cmd.SetLegB(cB);
                        cmd.SetLegC(cC);
                        // When this call carries the Consulted flag, the job also asks for
                        // ReconnectAandB.
                        if (IsConsulted)
                            cmd.ReconnectAandB = true;

                        FmcLine.GatewayPbx.XccSession.LegControl.DropConsultationCall(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown, so the caller still receives the TelException
                // or ApplicationException.
                Log.Write(Log.FileInfo("Drop", 231), Log.Prio.Error, $"{this} -> {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Set from Join events. Once a bridge reports a softphone partner it stays true, and
        /// BypassMedia then stays off for this call.
        /// </summary>
        internal bool PartnerIsSoftphone { get; set; } = false;

        public override void Hold(string a_async)
        {
            Log.Write(Log.FileInfo("Hold", 244), Log.Prio.Info, LogInfoForSupport() + " - request: put call on hold");

            using (var tl = TimedLock.Lock(SyncRoot))
            {
                var cmd = new AsyncCmd(enumJobType.HoldBridge, a_async, OnAsyncResponse);

                // The command's first leg is the inbound-LegB / outbound-LegA leg and its second
                // leg is the opposite one. OnCallEvent expects the Hold event on that second leg.
                // Example: for an inbound call with LegA "x" and LegB "y", the command gets LegA
                // "y" and LegB "x", and the Hold event must come from "x".
                cmd.SetLegA(IsInbound ? LegB : LegA);
                cmd.SetLegB(IsInbound ? LegA : LegB);

                // When media bypass is in use the job undoes it first. OnAsyncResponse then
                // records the change in m_bypassMediaDisabled.
                if (BypassMedia)
                    cmd.SetUndoBypassMedia();

                // Set before the command is sent, so a Hold event that arrives at any point after
                // sending already finds the request flag set.
                m_holdRequested = true;
                FmcLine.GatewayPbx.XccSession.LegControl.HoldCall(cmd);
            }
        }

        public override void UnHold(string a_async)
        {
            Log.Write(Log.FileInfo("UnHold", 267), Log.Prio.Info, LogInfoForSupport() + " - request: resume call after hold");

            using (var tl = TimedLock.Lock(SyncRoot))
            {
                var cmd = new AsyncCmd(enumJobType.UnholdBridge, a_async, OnAsyncResponse);

                // Unlike Hold, the legs are passed in stored order, without the swap by direction.
                cmd.SetLegA(LegA);
                cmd.SetLegB(LegB);

                FmcLine.GatewayPbx.XccSession.LegControl.UnholdCall(cmd);
            }
        }

        public override void SwapHold(ICall a_other, string a_async)
        {
            Log.Write(Log.FileInfo("SwapHold", 286), Log.Prio.Debug, $"{this}");

            if (a_other == null || !(a_other is FsFmcCall))
                throw new ArgumentNullException("\"a_other\" is null or not from type \"FsFmcCall\"");

            using (var tl = TimedLock.Lock(SyncRoot))
            {
                var cmd = new AsyncCmd(enumJobType.SwapHoldBridge, a_async, OnAsyncResponse);

                // From Connected, this call is held and the gateway connects its partner to the
                // other call. m_holdRequested lets the resulting Hold event move this call to
                // PARTNER_HELD. The other call contributes its inbound-LegA / outbound-LegB leg.
                if (State == enumCallStates.Connected)
                {
                    m_holdRequested = true;
                    cmd.SetLegA(IsInbound ? LegB : LegA);
                    cmd.SetLegB(IsInbound ? LegA : LegB);
                    cmd.SetLegC((((FsFmcCall)a_other).IsInbound ? ((FsFmcCall)a_other).LegA : ((FsFmcCall)a_other).LegB));
                }
                else if (State == enumCallStates.Held)
                {
                    cmd.SetLegA(IsInbound ? LegB : LegA);
                    cmd.SetLegB((((FsFmcCall)a_other).IsInbound ? ((FsFmcCall)a_other).LegA : ((FsFmcCall)a_other).LegB));
                    cmd.SetLegC(IsInbound ? LegA : LegB);
                }

                FmcLine.GatewayPbx.XccSession.LegControl.SwapHoldCall(cmd);
            }
        }

        public override void Consultation(string a_destination, Guid a_guidConsultationCall, string a_async)
        {
            Log.Write(Log.FileInfo("Consultation", 322), Log.Prio.Info, LogInfoForSupport() + " starting consultation call to " + a_destination);
            Log.Write(Log.FileInfo("Consultation", 323), Log.Prio.Debug, $"{this} -> a_destination:{a_destination} a_guidConsultationCall:{a_guidConsultationCall}");

            using (var tl = TimedLock.Lock(SyncRoot))
            {
                // Both a destination and a non-empty guid for the new call object are required.
                // That guid becomes the consultation call's Guid.
                if (String.IsNullOrEmpty(a_destination) || a_guidConsultationCall == Guid.Empty)
                    throw new ArgumentException("Destination or Call Guid may not be null or empty!");

                if (IsInConsultation)
                    throw new ApplicationException("Call is in a Consultation");

                // cA is the inbound-LegB / outbound-LegA leg and cC is the other one. cB is a
                // fresh uuid that names the new outgoing leg before it exists. The command carries
                // them as LegA=cA, LegB=cC and LegC=cB.
                var cA = IsInbound ? LegB : LegA;
                var cC = !IsInbound ? LegB : LegA;
                var cB = Guid.NewGuid().ToString();

                var cmd = new AsyncCmd(enumJobType.ConsultationCall, a_async, OnAsyncResponse);

                cmd.SetCallGuids(new List<Guid>(new Guid[] { a_guidConsultationCall }));
                // NewCallData carries the destination and the leg ids that DoConsultation copies
                // into the consultation call object.
                cmd.Extended = new NewCallData(a_destination, cA, cB);
                cmd.SetLegA(cA);
                cmd.SetLegB(cC);
                cmd.SetLegC(cB);

                var ownerName = FmcLine.GetOwnerDisplayName();
                // Originate data for the new leg: the destination's SIP URI, the line's one number
                // as caller, the owner's display name (or the placeholder "_undef_" when it is
                // empty), and cB as the leg uuid.
                cmd.LegAData = new OriginateData(FmcLine.GetSipUri(a_destination), FmcLine.OneNumber, String.IsNullOrEmpty(ownerName) ? "_undef_" : ownerName, cB, "");
                {
                    var cno = FmcLine.GatewayPbx.GwCnoServiceClass;
                    // The gateway's number service also converts the destination to E.164 format.
                    cmd.LegAData.E164DestinationNo = cno.DisplayToDisplayFmt(a_destination, enumCallNumberFormat.E164Fmt);
                }

                // A call that is already Held goes straight to DoConsultation. A Connected call is
                // held first, with the consultation command carried in holdCmd.Extended, so
                // OnAsyncResponse starts DoConsultation only after the hold succeeds. In any other
                // state nothing is sent.
                if (State == enumCallStates.Held)
                {
                    DoConsultation(cmd);
                }
                else if (State == enumCallStates.Connected)
                {
                    var holdCmd = new AsyncCmd(enumJobType.HoldBridge, a_async, OnAsyncResponse);

                    m_holdRequested = true;
                    holdCmd.SetLegA(IsInbound ? LegB : LegA);
                    holdCmd.SetLegB(IsInbound ? LegA : LegB);
                    holdCmd.Extended = cmd;

                    if (BypassMedia)
                        holdCmd.SetUndoBypassMedia();

                    FmcLine.GatewayPbx.XccSession.LegControl.HoldCall(holdCmd);
                }
            }
        }

        /// <summary>
        /// Creates and registers the consultation call object, then sends the consultation job. It
        /// runs directly for a held call, or from the HoldBridge response. Exceptions are only
        /// logged, and EndStateChange in the finally block closes the BeginStateChange bracket in
        /// every case.
        /// </summary>
        private void DoConsultation(AsyncCmd a_cmd)
        {
            BeginStateChange();
            try
            {
                if (a_cmd.Extended != null)
                {
                    NewCallData nc;
                    if ((nc = a_cmd.Extended as NewCallData) != null)
                    {
                        // Success is reported with the new call's guid before the consultation job
                        // is sent. A later failure of that job is only logged, in OnAsyncResponse.
                        FireOnSuccess(a_cmd.CallGuids, a_cmd.Async);

                        // The flag is set only around CreateNewCall and reset right after it. The
                        // result is cast to FsFmcCall, so the line must create that type here.
                        FmcLine.ForceCreateFsFmcCall = true;

                        //AddOwnFmcCall
                        var call = (FsFmcCall)FmcLine.CreateNewCall(a_cmd.CallGuids[0]);

                        FmcLine.ForceCreateFsFmcCall = false;

                        call.AddFsCallFlags(enumFsFmcCallFlags.Outgoing | enumFsFmcCallFlags.Consultation);
                        // The consultation call points back to this call through DependCall. A few
                        // lines down this call points to the consultation call, so each can find
                        // the other with FindCall.
                        call.DependCall = this.Guid;

                        call.LegA = nc.LegA;
                        call.LegB = nc.LegB;

                        // Registers the consultation call's two legs with the session so that
                        // their events reach its OnCallEvent.
                        FmcLine.XccPbx.XccSession.AddCall(new CallIds(nc.LegA, nc.LegB, a_cmd.CallGuids[0]), call.OnCallEvent);

                        DependCallFireCallState = call.FireCallState;

                        call.CallerNumber = FmcLine.OneNumber;
                        call.CallerName = a_cmd.LegAData.CallerName;
                        call.CalleeNumber = nc.Destination;
                        // Starting in B_ESTABLISHING skips the device-leg states and leaves
                        // IsAssisted false for the consultation call.
                        call.InitializeFmcCallObject(FmcCallState.B_ESTABLISHING);

                        // Counts the new call. OnCallEvent decrements the count when a call
                        // reaches IDLE or FORWARDED.
                        IncrementCalls();
                    }
                }

                FmcLine.GatewayPbx.XccSession.LegControl.ConsultationCall(a_cmd);

                // This call is marked Consulted and linked to the new call. Its own state is then
                // re-published so that clients see the consultation flags.
                AddFsCallFlags(enumFsFmcCallFlags.Consulted);
                DependCall = a_cmd.CallGuids[0];
                FireCallState(State);
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("DoConsultation", 407), Log.Prio.Error, $"Exception, message : {e.Message}");
            }
            finally
            {
                EndStateChange();
            }
        }

        public override void ConsultationTransfer(ICall a_other, string a_async)
        {
            Log.Write(Log.FileInfo("ConsultationTransfer", 424), Log.Prio.Debug, $"{this}");

            FsFmcCall other;
            // The other call must be an FsFmcCall, because its legs, start time and partner number
            // are read directly.
            if (a_other == null || (other = a_other as FsFmcCall) == null)
                throw new ArgumentNullException("\"a_other\" is null or not from type \"FsFmcCall\"");

            using (var tl = TimedLock.Lock(SyncRoot))
            {
                var cmd = new AsyncCmd(enumJobType.TransferConsulation, a_async, OnAsyncResponse);

                FsFmcCall first = null;
                FsFmcCall second = null;

                // The call that started earlier becomes first and the later one becomes second.
                // Example: if this call started at t=5 s and the other at t=10 s, first is this
                // call and second is the other.
                first = other.CallTimeStarted < this.CallTimeStarted ? other : this;
                second = other.CallTimeStarted > this.CallTimeStarted ? other : this;

                // firstFirstLeg is the first call's inbound-LegA / outbound-LegB leg and becomes
                // the leg id in the originate data. The destination is the second call's partner.
                var firstFirstLeg = first.IsInbound ? first.LegA : first.LegB;

                // The transfer numbers are joined as "first partner|second partner". With partners
                // "111" and "222" the string is "111|222".
                var originateData = new OriginateData(second.PartnerNumber, "", "", firstFirstLeg,
                    first.PartnerNumber + "|" + second.PartnerNumber);

                var cno = FmcLine.GatewayPbx.GwCnoServiceClass;
                originateData.E164DestinationNo = cno.DisplayToDisplayFmt(originateData.Destination, enumCallNumberFormat.E164Fmt);
                cmd.LegCData = originateData;

                // The command carries this call's two legs, ordered by direction, plus the other
                // call's inbound-LegA / outbound-LegB leg.
                cmd.SetLegA(IsInbound ? LegB : LegA);
                cmd.SetLegB(IsInbound ? LegA : LegB);
                cmd.SetLegC(other.IsInbound ? other.LegA : other.LegB);

                // Both calls are marked Transferred before sending. The hangups that follow then
                // take the transferred branch in OnCallEvent, and TerminateCallObject skips
                // ClearConsultation.
                Transferred = true;
                other.Transferred = true;
                FmcLine.GatewayPbx.XccSession.LegControl.TransferConsultationCall(cmd);
            }
        }

        public override void BlindTransfer(string a_destination, string a_async)
        {
            Log.Write(Log.FileInfo("BlindTransfer", 461), Log.Prio.Debug, $"{this}");
            Log.Write(Log.FileInfo("BlindTransfer", 462), Log.Prio.Info, $"{this} - blind transfer to {a_destination}");

            if (String.IsNullOrEmpty(a_destination))
                throw new ArgumentNullException("\"a_destination\" may not be null or empty!");

            using (var tl = TimedLock.Lock(SyncRoot))
            {

                var cmd = new AsyncCmd(enumJobType.BlindTransfer, a_async, OnAsyncResponse);

                cmd.SetProfile(FmcLine.GatewayPbx.SipProfileName);
                // Blind transfer orders the legs the opposite way from Hold: the inbound-LegA /
                // outbound-LegB leg comes first.
                cmd.SetLegA(IsInbound ? LegA : LegB);
                cmd.SetLegB(IsInbound ? LegB : LegA);
                // The new leg presents this side's own identity (the caller fields for inbound,
                // the callee fields for outbound) and a fresh uuid. It carries
                // "partner|destination" as transfer numbers, for example "111|222".
                cmd.LegAData = new OriginateData(FmcLine.GetSipUri(a_destination), IsInbound ? CallerNumber : CalleeNumber,
                    IsInbound ? CallerName : CalleeName, Guid.NewGuid().ToString(), PartnerNumber + "|" + a_destination);

                var cno = FmcLine.GatewayPbx.GwCnoServiceClass;
                cmd.LegAData.E164DestinationNo = cno.DisplayToDisplayFmt(a_destination, enumCallNumberFormat.E164Fmt);

                Transferred = true;

                // Media bypass is requested on the transferred bridge when the call uses it.
                if (BypassMedia)
                    cmd.SetDoBypassMedia();

                Log.Write(Log.FileInfo("BlindTransfer", 484), Log.Prio.Debug, $"{this} Blind transfer to '{cmd.LegAData.E164DestinationNo}'");
                FmcLine.GatewayPbx.XccSession.LegControl.BlindTransfer(cmd);
            }
        }

        public override void Redirect(string a_destination, string a_async)
        {
            Log.Write(Log.FileInfo("Redirect", 497), Log.Prio.Debug, $"{this}");

            if (String.IsNullOrEmpty(a_destination))
                throw new ArgumentNullException("\"a_destination\" may not be null or empty!");

            using (var tl = TimedLock.Lock(SyncRoot))
            {

                var cmd = new AsyncCmd(enumJobType.Redirect, a_async, OnAsyncResponse);

                cmd.SetProfile(FmcLine.GatewayPbx.SipProfileName);
                // Same leg order as BlindTransfer, but the originate data has no caller name and
                // no transfer numbers. The "partner|destination" string is instead set as a
                // channel variable on the other leg.
                cmd.SetLegA(IsInbound ? LegA : LegB);
                cmd.SetLegB(IsInbound ? LegB : LegA);
                cmd.LegAData = new OriginateData(FmcLine.GetSipUri(a_destination), IsInbound ? CallerNumber : CalleeNumber,
                    "", Guid.NewGuid().ToString(), "");

                var cno = FmcLine.GatewayPbx.GwCnoServiceClass;
                cmd.LegAData.E164DestinationNo = cno.DisplayToDisplayFmt(a_destination, enumCallNumberFormat.E164Fmt);

                Transferred = true;
                // m_redirected stops later StartBypassMedia calls on this object.
                m_redirected = true;

                FmcLine.XccPbx.XccSession.LegControl.SetChannelVar(OtherLeg, "calberel_post_consultation_transfer_numbers",
                    PartnerNumber + "|" + a_destination);

                if (BypassMedia)
                    cmd.SetDoBypassMedia();

                Log.Write(Log.FileInfo("Redirect", 522), Log.Prio.Debug, $"{this} Redirect to '{cmd.LegAData.E164DestinationNo}'");
                FmcLine.GatewayPbx.XccSession.DeleteLegFromAllOtherCalls(OwnLeg, Guid);
                FmcLine.GatewayPbx.XccSession.LegControl.Redirect(cmd);
            }
        }

        /// <summary>
        /// Starts a seamless handover only from Connected; in other states nothing is sent and no
        /// response fires. It flags the call, creates LegTmp with a fresh uuid and asks the gateway
        /// to establish that leg toward a_destination. The BridgeSeamless response registers
        /// LegTmp. OnCallEvent then finishes the handover when LegTmp becomes Active and later
        /// joins.
        /// </summary>
        public void SeamlessHandover(string a_destination, Guid a_guidNewDestination, string a_async)
        {
            using (var tl = TimedLock.Lock(SyncRoot))
            {
                if (State == enumCallStates.Connected)
                {
                    AddFsCallFlags(enumFsFmcCallFlags.Handover);

                    var cmd = new AsyncCmd(enumJobType.BridgeSeamless, a_async, OnAsyncResponse);

                    // LegTmp is assigned inside the call, so the command and the field share the
                    // same uuid.
                    cmd.SetLegA(LegTmp = Guid.NewGuid().ToString());
                    cmd.LegAData = new OriginateData(a_destination, IsInbound ? CallerNumber : CalleeNumber
                        , "", LegTmp, "");

                    FmcLine.GatewayPbx.XccSession.LegControl.EstablishCallLeg(cmd);
                }
            }
        }

        /// <summary>
        /// Prepares a conference but sends nothing itself. It records the request in
        /// m_conferenceData and subscribes EvtOnConferenceEvent, which builds and sends the
        /// ConferenceCall job once the conference room reports its member list.
        /// </summary>
        public override void Conference(ICall a_other, Guid a_guidConferenceCall, string a_async)
        {
            Log.Write(Log.FileInfo("Conference", 556), Log.Prio.Debug, $"{this}");

            // The guard is set before the argument checks. After any first attempt, even one
            // rejected for a bad argument, every later call throws.
            if (m_conferenced)
                throw new ApplicationException("You have already tried to change to a conference!");
            m_conferenced = true;

            FsFmcCall other;
            if (a_other == null || (other = a_other as FsFmcCall) == null)
                throw new ArgumentNullException("\"a_other\" is null or not from type \"FsFmcCall\"");

            if (a_guidConferenceCall == Guid.Empty)
                throw new ArgumentException("The Guid \"a_guidConferenceCall\" may not be empty!");

            using (var tl = TimedLock.Lock(SyncRoot))
            {
                if (m_conferenceData != null)
                    m_conferenceData = null;

                AddFsCallFlags(enumFsFmcCallFlags.Conference);
                m_conferenceData = new TmpConferenceData(a_async, other, a_guidConferenceCall, "en", false);
                // The subscription lives on the SessionControl singleton. EvtOnConferenceEvent
                // removes it when the matching room reports or when m_conferenceData is gone.
                SessionControl.Instance.m_conferenceSessionEvent += EvtOnConferenceEvent;
            }
        }

        public override void ConferenceConnect(ICall a_other, string a_async)
        {
            throw new NotImplementedException("Not implemented!");
        }

        public override void DialDigits(string a_digits, string a_async)
        {
            if (string.IsNullOrEmpty(a_digits))
                throw new ArgumentNullException("\"a_digits\" my not be null or empty!");
            // Rejects the string unless every character matched as a DTMF symbol.
            if (m_regexDigits.Matches(a_digits).Count != a_digits.Length)
                throw new ArgumentException("Not all characters in \"a_digits\" are valid DTMF signal!");

            var digits = a_digits;

            // A positive AnyDeviceDtmfDuration gateway property is appended after an "@": with a
            // value of 100, "123" becomes "123@100". A value of zero or less sends the digits
            // alone.
            if ((int)FmcLine.GatewayPbx.Properties["AnyDeviceDtmfDuration"].Value > 0)
                digits = $"{a_digits}@{(int)FmcLine.GatewayPbx.Properties["AnyDeviceDtmfDuration"].Value}";

            Log.Write(Log.FileInfo("DialDigits", 602), Log.Prio.Debug, "{0} DialDigits a_digits {1} a_async:{2}", this, digits, a_async);

            var cmd = new AsyncCmd(enumJobType.SendDigits, a_async, OnAsyncResponse);

            // Only the choice of leg happens under the lock. Outbound calls use LegA; inbound
            // calls use LegB, or LegA while LegB is still empty.
            using (var tl = TimedLock.Lock(SyncRoot))
            {
                if (!IsInbound)
                    cmd.SetLegA(LegA);
                else
                    cmd.SetLegA(String.IsNullOrEmpty(LegB) ? LegA : LegB);
            }
            // Bypass is undone for the tones only if it is in use and not already undone, as
            // recorded by OnAsyncResponse.
            if (BypassMedia && !m_bypassMediaDisabled)
                cmd.SetUndoBypassMedia();
            // The digit string travels to the leg control in Extended.
            cmd.Extended = digits;
            FmcLine.GatewayPbx.XccSession.LegControl.SendDTMF(cmd);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Serves as the prefix of most log lines in this class.
        /// </summary>
        public override string ToString()
        {
            return $"{Guid} - Partner: {PartnerNumber}, {(IsInbound ? "Inbound" : "Outbound")} - {State}";
        }

        /// <summary>
        /// Entry point for every leg event that the session routes to this call. It filters events
        /// by leg id, updates leg ids and the partner number per message type, and runs the m_state
        /// switch for events that no earlier branch settled. It then acts on IDLE, IDLED or
        /// FORWARDED. Everything after the quality shortcut sits between BeginStateChange and
        /// EndStateChange(callStateChanged), and exceptions are logged and swallowed.
        /// </summary>
        internal void OnCallEvent(object sender, CallLegEventArgs a_event)
        {
            var callStateChanged = false;

            // Quality reports are processed and return before any leg check or state-change
            // bracket.
            if (a_event.CallLegMsg == CallLegMsg.CallQualityInfo)
            {
                var qualityReportEvent = a_event as CallLegRtcpMessageEventArgs;
                if (qualityReportEvent != null)
                {
                    ProcessCallQualityInfo(qualityReportEvent.GetRtpQualityInfo());
                }
                return;
            }

            // Each distinct SIP call id seen on this call's events is collected in SipCallIds.
            var sipId = a_event as ISipCallId;
            if (sipId != null && !SipCallIds.Any(x => x == sipId.SipCallId))
                SipCallIds.Add(sipId.SipCallId);

            Log.Write(Log.FileInfo("OnCallEvent", 664), Log.Prio.Debug, $"{this} -> Event: {a_event}");

            // Events without leg info or a leg uuid are dropped.
            if (a_event == null || a_event.LegInfo == null || String.IsNullOrEmpty(a_event.LegInfo.Uuid))
            {
                Log.Write(Log.FileInfo("OnCallEvent", 667), Log.Prio.Error, $"{this} \"a_event\" or \"a_event.LegInfo\" or \"a_event.LegInfo.Uuid\" may not be null or empty!");
                return;
            }

            Log.Write(Log.FileInfo("OnCallEvent", 670), Log.Prio.Debug, string.Format("m_state:{0} - evt:{1} - LegA:'{2}'=OwnLeg:{3} LegB:'{4}' - LegInfo.Uuid:'{5}' LegInfoOther.Uuid:'{6}'", m_state, a_event.CallLegMsg, LegA, LegA == OwnLeg, LegB, a_event.LegInfo.Uuid, a_event.LegInfoOther?.Uuid ?? string.Empty));

            BeginStateChange();
            try
            {
                // callFlags starts from the current Flags2 only for assisted calls. The state
                // handlers OR bits into it, and it is published only if the call is assisted and
                // the value then differs from Flags2.
                var callFlags = enumCallStateFlags2.None;

                if (IsAssisted)
                    callFlags = Flags2;

                // Replace puts the new uuid in place of the inbound LegA or the outbound LegB. The
                // old registration is deleted, a single-leg registration is added under the same
                // Guid, and the partner number is taken from the event's SIP From number.
                if (a_event.CallLegMsg == CallLegMsg.Replace)
                {
                    var replaceEvent = a_event as CallLegReplaceEventArgs;

                    if (IsInbound)
                    {
                        Log.Write(Log.FileInfo("OnCallEvent", 685), Log.Prio.Debug, $"{this} -> Replace LegA:[{LegA}] with:[{a_event.LegInfo.Uuid}]");

                        FmcLine.XccPbx.XccSession.DeleteCall(new CallIds(LegA, null, Guid));
                        LegA = a_event.LegInfo.Uuid;
                        FmcLine.XccPbx.XccSession.AddCall(new CallIds(LegA, null, Guid), OnCallEvent);
                    }
                    else
                    {
                        Log.Write(Log.FileInfo("OnCallEvent", 692), Log.Prio.Debug, $"{this} -> Replace LegB:[{LegB}] with:[{a_event.LegInfo.Uuid}]");

                        FmcLine.XccPbx.XccSession.DeleteCall(new CallIds(LegB, null, Guid));
                        LegB = a_event.LegInfo.Uuid;
                        FmcLine.XccPbx.XccSession.AddCall(new CallIds(LegB, null, Guid), OnCallEvent);
                    }

                    FirePartnerNumber(replaceEvent.SipFromNumber);
                    Log.Write(Log.FileInfo("OnCallEvent", 698), Log.Prio.Info, LogInfoForSupport() + " - new call");
                }
                else
                {
                    // Entered during a loopback transition, or when LegB is still unknown and the
                    // event's other leg is inbound; in the second case the event's leg simply
                    // becomes LegB. Outside both cases only events for LegA, LegB or LegTmp
                    // continue.
                    if (IsInLoopbackTransition
                        || (String.IsNullOrEmpty(LegB) && a_event.LegInfoOther != null && a_event.LegInfoOther.Direction == CallDirection.Inbound))
                    {
                        if (!IsInLoopbackTransition)
                            LegB = a_event.LegInfo.Uuid;
                        else if (a_event.CallLegMsg == CallLegMsg.Create)
                        {
                            var e = a_event as CallLegCreateEventArgs;
                            // This is the end of a transition: a non-loopback leg created opposite
                            // a loopback channel becomes LegB. The A/B pair is then registered and
                            // the loopback legs are deleted, which ends the transition.
                            if (!e.IsLoopback && e.OtherChannelIsLoopBack)
                            {
                                LegB = e.LegInfo.Uuid;
                                FmcLine.XccPbx.XccSession.AddCall(new CallIds(LegA, LegB, Guid), OnCallEvent);
                                CleanupLoopback();
                            }
                        }
                        else
                        {
                            // During a transition, events for legs other than LegA and the two
                            // loopback legs are rejected. Of the rest, only Hangup and Create go
                            // on to the message switch.
                            if (a_event.LegInfo.Uuid != LegA && a_event.LegInfo.Uuid != LoopbackLegA && a_event.LegInfo.Uuid != LoopbackLegB)
                            {
                                Log.Write(Log.FileInfo("OnCallEvent", 720), Log.Prio.Error, $"{this} Wrong Uuid for this call object (Loopback Transition)!");
                                return;
                            }
                            if (a_event.CallLegMsg != CallLegMsg.Hangup && a_event.CallLegMsg != CallLegMsg.Create)
                            {
                                Log.Write(Log.FileInfo("OnCallEvent", 725), Log.Prio.Debug, $"{this} Call is in a loopback transition and the event is uninteresting:{a_event.CallLegMsg}.");
                                return;
                            }
                            Log.Write(Log.FileInfo("OnCallEvent", 729), Log.Prio.Warning, $"{this} Unexpected loopback behavior!");
                        }
                    }
                    else if (a_event.LegInfo.Uuid != LegA && a_event.LegInfo.Uuid != LegB && a_event.LegInfo.Uuid != LegTmp)
                    {
                        Log.Write(Log.FileInfo("OnCallEvent", 733), Log.Prio.Error, $"{this} Wrong Uuid for this call object!");
                        return;
                    }

                    // Set by branches that have already settled m_state. When it stays false, the
                    // m_state switch further down handles the event.
                    var callStateHandled = false;

                    switch (a_event.CallLegMsg)
                    {
                        case CallLegMsg.Destroy:
                        case CallLegMsg.Hangup:
                            {
                                // A hangup during a loopback transition ends this call object
                                // outright: the session call under this Guid is deleted and
                                // m_state becomes IDLE.
                                if (IsInLoopbackTransition)
                                {
                                    m_state = FmcCallState.IDLE;
                                    FmcLine.GatewayPbx.XccSession.DeleteCall(Guid);
                                    callStateHandled = true;
                                    break;
                                }

                                // dropLeg is the inbound-LegB / outbound-LegA leg and tmp is the
                                // other one. Example: an inbound call with LegA "x" and LegB "y"
                                // gives dropLeg "y" and tmp "x".
                                var dropLeg = IsInbound ? LegB : LegA;
                                var tmp = LegA == dropLeg ? LegB : LegA;

                                // Hangups on a transferred call skip this block. The dropped leg
                                // is deleted, bypass media is restarted and the call goes IDLE.
                                if (!Transferred)
                                {
                                    // In a consultation any accepted hangup logs and falls through
                                    // to IDLE. In a conference only the dropLeg hangup does so;
                                    // hangups on other legs return without changing the state.
                                    if (IsInConsultation)
                                    {
                                        Log.Write(Log.FileInfo("OnCallEvent", 762), Log.Prio.Info, LogInfoForSupport() + " - call dropped");
                                    }
                                    else if (IsInHandover)
                                    {
                                        // During a handover, losing LegTmp removes its
                                        // registration and clears the handover flags. A hangup on
                                        // dropLeg is ignored by returning, and the finally block
                                        // still closes the state change.
                                        if (a_event.LegInfo.Uuid == LegTmp)
                                        {
                                            FmcLine.XccPbx.XccSession.DeleteCall(new CallIds(LegTmp, null, Guid));
                                            LegTmp = null;
                                            CleanUpHandoverFlags();
                                            m_state = FmcCallState.AB_CONNECTED;
                                        }
                                        else if (a_event.LegInfo.Uuid == LegA && !IsInbound
                                            || a_event.LegInfo.Uuid == LegB && IsInbound)
                                            return;
                                    }
                                    else if (!IsInConference)
                                    {
                                        var callFromPartner = a_event.RoutedInternal;

                                        // On an inbound LegB hangup with the partner held, the
                                        // remaining leg is terminated as well. A call that was
                                        // forwarded, was ever connected or is already IDLED goes
                                        // IDLE; otherwise it only goes IDLED. Example: an inbound
                                        // call that never connected goes IDLED on the first LegB
                                        // hangup and IDLE on the second.
                                        if (a_event.LegInfo.Uuid == LegB && IsInbound)
                                        {
                                            if (m_state == FmcCallState.PARTNER_HELD)
                                                FmcLine.GatewayPbx.XccSession.LegControl.TerminateCallLeg(tmp, null);

                                            if (m_state == FmcCallState.FORWARDED || m_wasConnected || m_state == FmcCallState.IDLED)
                                                m_state = FmcCallState.IDLE;
                                            else
                                                m_state = FmcCallState.IDLED;
                                        }
                                        // These checks decide whether the hangup ends the call. An
                                        // internally routed hangup of OwnLeg sets IDLE directly.
                                        // So does a hangup of OtherLeg while the partner is held,
                                        // which also terminates dropLeg. An inbound OtherLeg
                                        // hangup while B_ESTABLISHING sets IDLE too.
                                        if (callFromPartner && a_event.LegInfo.Uuid == OwnLeg)
                                        {
                                            if (m_state == FmcCallState.PARTNER_HELD)
                                                FmcLine.GatewayPbx.XccSession.LegControl.TerminateCallLeg(tmp, null);

                                            m_state = FmcCallState.IDLE;
                                            callStateHandled = true;
                                            break;
                                        }
                                        else if (a_event.LegInfo.Uuid == OtherLeg && m_state == FmcCallState.PARTNER_HELD)
                                        {
                                            FmcLine.GatewayPbx.XccSession.LegControl.TerminateCallLeg(dropLeg, null);
                                            m_state = FmcCallState.IDLE;
                                            callStateHandled = true;
                                            break;
                                        }
                                        else if (IsInbound && a_event.LegInfo.Uuid == OtherLeg && m_state == FmcCallState.B_ESTABLISHING)
                                        {
                                            m_state = FmcCallState.IDLE;
                                            callStateHandled = true;
                                            break;
                                        }
                                        else if (a_event.LegInfo.Uuid == OwnLeg)
                                        {
                                            // A plain OwnLeg hangup logs and falls through to
                                            // IDLE. A hangup on any other leg breaks out with
                                            // callStateHandled false, so the m_state switch still
                                            // runs and an IDLED set above is kept.
                                            Log.Write(Log.FileInfo("OnCallEvent", 824), Log.Prio.Info, LogInfoForSupport() + " - call dropped");
                                        }
                                        else
                                            break;
                                    }
                                    else if (IsInConference
                                        && ((IsInbound && a_event.LegInfo.Uuid != LegB) || (!IsInbound && a_event.LegInfo.Uuid != LegA)))
                                        return;
                                }
                                else
                                {
                                    // For a transferred call, the dropped leg is removed from the
                                    // session and bypass media is requested for the remaining
                                    // bridge.
                                    FmcLine.GatewayPbx.XccSession.DeleteLeg(dropLeg);
                                    StartBypassMedia();
                                }
                                // Every path that reaches here ends the call object through the
                                // IDLE case at the bottom.
                                m_state = FmcCallState.IDLE;
                                Log.Write(Log.FileInfo("OnCallEvent", 843), Log.Prio.Debug, $"{this} State[{m_state}] CallLegMessage[{a_event.CallLegMsg}]");
                                callStateHandled = true;
                                break;
                            }
                        case CallLegMsg.Forwarding:
                            Log.Write(Log.FileInfo("OnCallEvent", 851), Log.Prio.Debug, $"{this} a_event.LegInfo.Uuid:{a_event.LegInfo.Uuid} -- OtherLeg:{OtherLeg}!");
                            // Only forwarding of the other leg moves the call to FORWARDED. The
                            // bottom switch then reports Idle with ForwardedOff, and the finally
                            // block terminates the call after EndStateChange.
                            if (a_event.LegInfo.Uuid == OtherLeg)
                                m_state = FmcCallState.FORWARDED;

                            callStateHandled = true;
                            break;
                        case CallLegMsg.LegUpdate:
                            var legUpdateEvent = a_event as CallLegUpdateEventArgs;
                            Log.Write(
                                Log.FileInfo("OnCallEvent", 866), Log.Prio.Debug,
                                String.Format("LEG_UPDATE - LegA:'{0}'=OwnLeg:{1} LegB:'{2}' - LegInfo.Uuid:'{3}' LegInfoOther.Uuid:'{4}'",
                                              LegA, LegA == OwnLeg, LegB, legUpdateEvent.LegInfo.Uuid, legUpdateEvent.LegInfoOther?.Uuid ?? string.Empty));

                            string from_leg = "unknown";
                            if (legUpdateEvent.PartnerUuid == null)
                                from_leg = "empty";
                            else if (legUpdateEvent.PartnerUuid == OwnLeg)
                                from_leg = "ownLeg";
                            else if (legUpdateEvent.PartnerUuid == OtherLeg)
                                from_leg = "otherLeg";

                            // A call-center agent bridge reported on LegA while A_CONNECTED
                            // re-registers the session call with both legs and moves straight to
                            // AB_CONNECTED.
                            if (LegA == legUpdateEvent.LegInfo.Uuid && legUpdateEvent.CallCenterAgentBridged && m_state == FmcCallState.A_CONNECTED)
                            {
                                FmcLine.GatewayPbx.XccSession.DeleteCall(Guid);
                                FmcLine.GatewayPbx.XccSession.AddCall(new CallIds(LegA, LegB, Guid), OnCallEvent);
                                SetCallStateConnected();
                            }

                            // After the other leg hung up in AB_CONNECTED, the new other leg is
                            // taken over from this update on OwnLeg.
                            if (m_state == FmcCallState.AB_CONNECTED && !CallFlags.HasFlag(enumFsFmcCallFlags.Handover)
                                && m_otherLegHangup && OwnLeg == legUpdateEvent.LegInfo.Uuid && legUpdateEvent.LegInfoOther != null)
                            {
                                OtherLeg = legUpdateEvent.LegInfoOther.Uuid;
                                m_otherLegHangup = false;
                                FmcLine.XccPbx.XccSession.AddCall(new CallIds(OtherLeg, null, Guid), OnCallEvent);
                            }

                            // Events marked IgnoreNumberUpdate stop here, after the leg
                            // bookkeeping above.
                            if (legUpdateEvent.IgnoreNumberUpdate)
                            {
                                Log.Write(Log.FileInfo("OnCallEvent", 887), Log.Prio.Debug, "Ignore number update!");
                                return;
                            }

                            // The update belongs to this call when its leg is OwnLeg or OtherLeg
                            // and, if an other leg is given, that leg is one of the two as well.
                            bool forThisFmcCall = (legUpdateEvent.LegInfo.Uuid == OwnLeg || legUpdateEvent.LegInfo.Uuid == OtherLeg);
                            if (legUpdateEvent.LegInfoOther != null)
                            { forThisFmcCall = forThisFmcCall && (legUpdateEvent.LegInfoOther.Uuid == OwnLeg || legUpdateEvent.LegInfoOther.Uuid == OtherLeg); }

                            // For a SEND bridge of this call with no other FsFmcCall on the line,
                            // OtherLeg is re-pointed at the non-own leg of the pair,
                            // re-registered, and the call is set connected. When other calls
                            // exist, they are only sorted by start time and logged.
                            if (forThisFmcCall && legUpdateEvent.LegInfoOther != null && legUpdateEvent.BridgeDirection == "SEND")
                            {
                                var uuid = legUpdateEvent.LegInfo.Uuid == OwnLeg ? legUpdateEvent.LegInfoOther.Uuid : legUpdateEvent.LegInfo.Uuid;
                                var otherFmcCalls = FmcLine.FindManyCalls<FsFmcCall>(x => x.Guid != Guid, true, true, this); // choose all calls from this user (can have more than two)
                                if (!otherFmcCalls.Any())
                                {
                                    Log.Write(Log.FileInfo("OnCallEvent", 901), Log.Prio.Debug, "Only this FmcCall on this Line.");
                                    FmcLine.GatewayPbx.XccSession.DeleteCall(new CallIds(OtherLeg, null, Guid));
                                    OtherLeg = uuid;
                                    FmcLine.GatewayPbx.XccSession.AddCall(new CallIds(OtherLeg, null, Guid), OnCallEvent);
                                    SetCallStateConnected();
                                    OtherLeg = uuid;
                                }
                                else
                                {
                                    otherFmcCalls.Sort(delegate (FsFmcCall first, FsFmcCall second)
                                    {
                                        return (first.CallTimeStarted - second.CallTimeStarted).Milliseconds;
                                    });

                                    foreach (var otherFmcCall in otherFmcCalls)
                                    {
                                        Log.Write(Log.FileInfo("OnCallEvent", 915), Log.Prio.Debug,
                                                string.Format("OTHER CALLS --- state:{0} - LegA:'{1}'=OwnLeg:{2} LegB:'{3}' - LegInfo.Uuid:'{4}' LegInfoOther.Uuid:'{5}'",
                                                        otherFmcCall.State, otherFmcCall.LegA, otherFmcCall.LegA == otherFmcCall.OwnLeg, otherFmcCall.LegB, legUpdateEvent.LegInfo.Uuid, legUpdateEvent.LegInfoOther?.Uuid ?? string.Empty));
                                    }
                                }
                            }

                            var tmpName = "";
                            var tmpNumber = "";
                            // The two post-consultation transfer numbers are tried first, in
                            // order, and each is taken only if it is not one of the line's own
                            // numbers. Example: for ["111","222"] where "111" is an own number,
                            // "222" becomes the partner.
                            if (legUpdateEvent.PostConsultationTransferNumbers != null && legUpdateEvent.PostConsultationTransferNumbers.Count == 2)
                            {
                                tmpName = legUpdateEvent.PostConsultationTransferNumbers[0];
                                tmpNumber = legUpdateEvent.PostConsultationTransferNumbers[1];
                            }
                            Log.Write(
                                Log.FileInfo("OnCallEvent", 927), Log.Prio.Debug,
                                String.Format("IsForThisCall:'{0}' PostConsultationTransferNumbers:'{1}|{2}' evt.FromNumber:'{3}' Bridge direction:'{4}' Bridged-To-Uuid:'{5}'",
                                   forThisFmcCall, tmpName, tmpNumber, legUpdateEvent.FromNumber, legUpdateEvent.BridgeDirection ?? "not set", from_leg));
                            Log.Write(
                                Log.FileInfo("OnCallEvent", 928), Log.Prio.Debug,
                                String.Format("Caller: OwnLeg?:'{0}' CallerNumber:'{1}' CallerName:'{2}' CalleeNumber:'{3}' CalleeName:'{4}' Direction:'{5}' FmcCallDirection:'{6}'",
                                   legUpdateEvent.LegInfo.Uuid == OwnLeg, legUpdateEvent.LegInfo.CallerIDNumber, legUpdateEvent.LegInfo.CallerIDName, legUpdateEvent.LegInfo.CalleeIDNumber, legUpdateEvent.LegInfo.CalleeIDName, legUpdateEvent.LegInfo.Direction, IsInbound ? "INBOUND" : "OUTBOUND"));

                            if (legUpdateEvent.LegInfoOther != null)
                                Log.Write(
                                    Log.FileInfo("OnCallEvent", 930), Log.Prio.Debug,
                                    String.Format("Other: OwnLeg?:'{0}' CallerNumber:'{1}' CallerName:'{2}' CalleeNumber:'{3}' CalleeName:'{4}' Direction:'{5}' FmcCallDirection:'{6}'",
                                       legUpdateEvent.LegInfoOther.Uuid == OwnLeg, legUpdateEvent.LegInfoOther.CallerIDNumber, legUpdateEvent.LegInfoOther.CallerIDName, legUpdateEvent.LegInfoOther.CalleeIDNumber, legUpdateEvent.LegInfoOther.CalleeIDName, legUpdateEvent.LegInfoOther.Direction, IsInbound ? "INBOUND" : "OUTBOUND"));

                            var newPartnerNumber = PartnerNumber;
                            var partnerNumberFound = false;
                            var skipPartnerNumberUpdate = false;

                            if (!String.IsNullOrEmpty(tmpName))
                            {
                                var num = tmpName;
                                if (!FmcLine.IsOwnNumber(num))
                                {
                                    Log.Write(Log.FileInfo("OnCallEvent", 941), Log.Prio.Info, "Update partner number [{0}]", num);
                                    newPartnerNumber = num;
                                    partnerNumberFound = true;
                                }
                            }
                            if (!partnerNumberFound && !String.IsNullOrEmpty(tmpNumber))
                            {
                                var num = tmpNumber;
                                if (!FmcLine.IsOwnNumber(num))
                                {
                                    Log.Write(Log.FileInfo("OnCallEvent", 953), Log.Prio.Info, "Update partner number [{0}]", num);
                                    newPartnerNumber = num;
                                    partnerNumberFound = true;
                                }
                            }

                            // Without a usable transfer number, the other leg's caller number
                            // (inbound) or callee number (outbound) is considered. This happens
                            // only for a SEND bridge of this call outside a consultation; any
                            // other update skips the partner update.
                            if (!partnerNumberFound)
                            {
                                var otherLegNumber = IsInbound ? legUpdateEvent.LegInfoOther?.CallerIDNumber : legUpdateEvent.LegInfoOther?.CalleeIDNumber;
                                if (!forThisFmcCall && IsInConsultation)
                                {
                                    IsFmcNumber(otherLegNumber, legUpdateEvent.FmcNoOwnLeg, legUpdateEvent.FmcNoOtherLeg);
                                }

                                if (legUpdateEvent.BridgeDirection == "SEND" && legUpdateEvent.LegInfoOther != null && forThisFmcCall && !IsInConsultation)
                                {
                                    if (!string.IsNullOrWhiteSpace(legUpdateEvent.SentCallerIdNumber))
                                    {
                                        // For the two gateway types checked here, a sent caller id
                                        // that differs from the other leg's number replaces that
                                        // number.
                                        if (FmcLine.FmcPbx.GetSipType() == FsGatewayPbx.SipGatewayType.UnifyOpenScape4000 || FmcLine.FmcPbx.GetSipType() == FsGatewayPbx.SipGatewayType.InnovaPhoneV11)
                                        {  // numbers are not always set in LEG_UPDATE
                                            Log.Write(Log.FileInfo("OnCallEvent", 980), Log.Prio.Debug, "Do Update");
                                            if (otherLegNumber != legUpdateEvent.SentCallerIdNumber) // if numbers differ, use the sent caller id number
                                            {
                                                Log.Write(Log.FileInfo("OnCallEvent", 984), Log.Prio.Debug, "Update partner old:" + PartnerNumber + " tmpNumber:" + otherLegNumber + " sentCallIdNumber:" + legUpdateEvent.SentCallerIdNumber);
                                                otherLegNumber = legUpdateEvent.SentCallerIdNumber;
                                            }
                                        }
                                    }

                                    // Candidates are rejected in this order: the anonymous string;
                                    // an FMC number of the two legs; for outbound calls, the
                                    // line's TmpCallerId; and, unless AssistedDialCLIPMode is -1,
                                    // the configured assisted-dial CLIP numbers.
                                    if (otherLegNumber == StringHelper.AnonymousString)
                                    {
                                        Log.Write(Log.FileInfo("OnCallEvent", 991), Log.Prio.Debug, $"Ignore 'anonymous'!");
                                        skipPartnerNumberUpdate = true;
                                    }
                                    else if (IsFmcNumber(otherLegNumber, legUpdateEvent.FmcNoOwnLeg, legUpdateEvent.FmcNoOtherLeg))
                                    {
                                        Log.Write(Log.FileInfo("OnCallEvent", 997), Log.Prio.Debug, $"Ignore the FmcNo:{otherLegNumber}!");
                                        skipPartnerNumberUpdate = true;
                                    }
                                    else if (!String.IsNullOrEmpty(otherLegNumber))
                                    {
                                        if (!IsInbound && !string.IsNullOrWhiteSpace(FmcLine.TmpCallerId) && FmcLine.TmpCallerId == otherLegNumber)
                                            skipPartnerNumberUpdate = true;
                                        else
                                        {
                                            var assistedDialCli = (string)FmcLine.Properties["AssistedDialCLIP"].Value;
                                            var assistedDialCliIntern = (string)FmcLine.Properties["AssistedDialCLIPIntern"].Value;
                                            var assistedDialCliMode = (int)FmcLine.Properties["AssistedDialCLIPMode"].Value;
                                            Log.Write(Log.FileInfo("OnCallEvent", 1010), Log.Prio.Debug, $"Possible new partner number '{otherLegNumber}'");
                                            Log.Write(Log.FileInfo("OnCallEvent", 1011), Log.Prio.Debug,
                                                $"AssistedDialCLIP:{assistedDialCli} AssistedDialCLIPIntern:{assistedDialCliIntern} AssistedDialCLIPMode:{assistedDialCliMode} FmcNumber:{FmcLine.FmcNumber} OneNumber:{FmcLine.OneNumber}");

                                            if (assistedDialCliMode != -1 && (!String.IsNullOrEmpty(assistedDialCli) && assistedDialCli == otherLegNumber ||
                                                !String.IsNullOrEmpty(assistedDialCliIntern) && assistedDialCliIntern == otherLegNumber))
                                                skipPartnerNumberUpdate = true;
                                            else
                                            {
                                                if ((bool)FmcLine.GatewayPbx.Properties["XccFromHeaderAsCLIP"].Value)
                                                {
                                                    Log.Write(Log.FileInfo("OnCallEvent", 1022), Log.Prio.Debug, $"From Number because (XccFromHeaderAsCLIP==true) '{otherLegNumber}'");
                                                }

                                                // The line's own numbers are never adopted as
                                                // partner, even after passing the checks above.
                                                if (!FmcLine.IsOwnNumber(otherLegNumber))
                                                {
                                                    newPartnerNumber = otherLegNumber;
                                                    Log.Write(Log.FileInfo("OnCallEvent", 1028), Log.Prio.Info, "Update partner number old:" + PartnerNumber + " new:" + otherLegNumber);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                    skipPartnerNumberUpdate = true;
                            }

                            // A null or empty other-leg number sets no skip and changes nothing,
                            // so it ends in the equality log line below.
                            if (skipPartnerNumberUpdate)
                            {
                                Log.Write(Log.FileInfo("OnCallEvent", 1045), Log.Prio.Debug, "No partner number update.");
                                return;
                            }

                            // FirePartnerNumber is called before PartnerNumber is stored.
                            if (newPartnerNumber != PartnerNumber)
                            {
                                FirePartnerNumber(newPartnerNumber);
                                PartnerNumber = newPartnerNumber;
                            }
                            else
                            {
                                Log.Write(Log.FileInfo("OnCallEvent", 1040), Log.Prio.Debug, "newPartnerNumber equals PartnerNumber " + newPartnerNumber + "==" + PartnerNumber);
                            }

                            // A LegUpdate always returns in this case, so it never reaches the
                            // m_state switch or the flag publication below.
                            return;

                        case CallLegMsg.VdKitCommands:
                            // VdKitCommands re-publishes Connected and the line state, then still
                            // runs through the m_state switch.
                            FireCallState(enumCallStates.Connected);
                            FmcLine.FireOnLineState(null);
                            break;

                        case CallLegMsg.Progress:
                        case CallLegMsg.Ring:
                            // Progress and Ring fill in missing leg ids. An empty LegA takes the
                            // event's uuid unless that uuid is LegB, then an empty LegB is filled
                            // the same way. If neither applies, the event's other uuid is tried.
                            // Example: with LegA "x" known and LegB empty, a Ring on "y" sets LegB
                            // to "y".
                            if (String.IsNullOrEmpty(LegA) && a_event.LegInfo.Uuid != LegB)
                                LegA = a_event.LegInfo.Uuid;
                            else if (String.IsNullOrEmpty(LegB) && a_event.LegInfo.Uuid != LegA)
                                LegB = a_event.LegInfo.Uuid;
                            else
                            {
                                if (String.IsNullOrEmpty(LegA) && a_event.LegInfoOther?.Uuid != null && a_event.LegInfoOther?.Uuid != LegB)
                                    LegA = a_event.LegInfoOther.Uuid;

                                if (String.IsNullOrEmpty(LegB) && a_event.LegInfoOther?.Uuid != null && a_event.LegInfoOther?.Uuid != LegA)
                                    LegB = a_event.LegInfoOther.Uuid;
                            }

                            break;

                        case CallLegMsg.Join:
                            // Once true it is never reset here.
                            if (!PartnerIsSoftphone)
                                PartnerIsSoftphone = ((CallLegBridgedEventArgs)a_event).PartnerIsSoftphone;
                            // Outside a consultation, OtherLeg becomes whichever bridged leg is
                            // not OwnLeg.
                            if (!IsInConsultation)
                                OtherLeg = (OwnLeg == a_event.LegInfo.Uuid ? a_event.LegInfoOther?.Uuid : a_event.LegInfo.Uuid);
                            break;
                    }

                    if (!callStateHandled)
                    {
                        // Once the call is IDLE, unhandled events stop here. They skip the flag
                        // publication and the bottom switch, so DecrementCalls and termination do
                        // not run again for them.
                        if (m_state == FmcCallState.IDLE)
                            return;

                        // Marks the event as a state change for EndStateChange.
                        callStateChanged = true;

                        switch (m_state)
                        {
                            case FmcCallState.A_ESTABLISHING:
                                // In A_ESTABLISHING only LegA events count. Ring adds the Ringing
                                // flag; Active adds Answered and moves to A_CONNECTED.
                                if (a_event.LegInfo.Uuid != LegA)
                                {
                                    Log.Write(Log.FileInfo("OnCallEvent", 1102), Log.Prio.Warning, $"Wrong Uuid for the current state LegA:{LegA}!");
                                    return;
                                }
                                if (a_event.CallLegMsg == CallLegMsg.Ring)
                                {
                                    callFlags |= enumCallStateFlags2.Ringing;

                                    Log.Write(Log.FileInfo("OnCallEvent", 1109), Log.Prio.Info, LogInfoForSupport() + " - AnyDevice " + FmcLine.FmcNumber + " ringing");
                                }
                                else if (a_event.CallLegMsg == CallLegMsg.Active)
                                {
                                    callFlags |= enumCallStateFlags2.Answered;

                                    Log.Write(Log.FileInfo("OnCallEvent", 1115), Log.Prio.Info, LogInfoForSupport() + " - AnyDevice " + FmcLine.FmcNumber + " answered");

                                    m_state = FmcCallState.A_CONNECTED;
                                }

                                Log.Write(Log.FileInfo("OnCallEvent", 1120), Log.Prio.Debug, $"A_ESTABLISHING -> State[{m_state}] CallInfo[{callFlags}] CallLegMessage[{a_event.CallLegMsg}]");
                                break;

                            case FmcCallState.A_CONNECTED:
                                Log.Write(Log.FileInfo("OnCallEvent", 1128), Log.Prio.Debug, $"TempCallState {m_state} LegA:{LegA} LegB:{LegB} LegInfo.Uuid:{a_event.LegInfo.Uuid} LegInfo.Uuid:{a_event.LegInfoOther?.Uuid} CallLegMsg:{a_event.CallLegMsg} IsInLoopbackTransition:{IsInLoopbackTransition}");

                                // A CallForwarding info event re-publishes Connected before the
                                // LegB check below.
                                if (a_event.CallLegMsg == CallLegMsg.VdKitCommands)
                                {
                                    var vdKitEvent = a_event as CallLegCALBERELInfoEventArgs;
                                    if (vdKitEvent.CALBERELMsg == CallLegCALBERELMsg.CallForwarding)
                                    {
                                        Log.Write(Log.FileInfo("OnCallEvent", 1133), Log.Prio.Debug, $"CallLegMessage[{a_event.CallLegMsg}] Sender Gateway[{vdKitEvent.Gateway}] Destination[{vdKitEvent.Destination}] DestinationNo[{vdKitEvent.DestinationNumber}]");
                                        FireCallState(enumCallStates.Connected);
                                        FmcLine.FireOnLineState(null);
                                    }
                                }

                                // From A_CONNECTED only LegB events advance the state. Outgoing,
                                // Ringing or Create on LegB add SentConnected and move to
                                // B_ESTABLISHING.
                                if (a_event.LegInfo.Uuid != LegB)
                                {
                                    Log.Write(Log.FileInfo("OnCallEvent", 1139), Log.Prio.Debug, "Wrong Uuid for the current state!");
                                    return;
                                }

                                if (a_event.CallLegMsg == CallLegMsg.Outgoing || a_event.CallLegMsg == CallLegMsg.Ringing || a_event.CallLegMsg == CallLegMsg.Create)
                                {
                                    Log.Write(Log.FileInfo("OnCallEvent", 1144), Log.Prio.Info, LogInfoForSupport() + " - AnyDevice " + FmcLine.FmcNumber + " connected");
                                    callFlags |= enumCallStateFlags2.SentConnected;
                                    m_state = FmcCallState.B_ESTABLISHING;
                                }

                                Log.Write(Log.FileInfo("OnCallEvent", 1150), Log.Prio.Debug, $"A_CONNECTED -> State[{m_state}] CallInfo[{callFlags}] CallLegMessage[{a_event.CallLegMsg}]");
                                break;

                            case FmcCallState.B_ESTABLISHING:
                                {
                                    // A Join on LegA while the partner leg is being set up moves
                                    // to AB_BRIDGED. Events for other legs are logged but still
                                    // processed below.
                                    if (a_event.LegInfo.Uuid == LegA && a_event.CallLegMsg == CallLegMsg.Join)
                                        m_state = FmcCallState.AB_BRIDGED;

                                    if (a_event.LegInfo.Uuid != LegB)
                                        Log.Write(Log.FileInfo("OnCallEvent", 1165), Log.Prio.Debug, "Wrong Uuid for the current state!");

                                    // Early media or a music-on-hold stop publishes Offering for
                                    // inbound calls and Alerting for outbound calls.
                                    if (a_event.CallLegMsg == CallLegMsg.ProgressMedia || a_event.CallLegMsg == CallLegMsg.MohStop)
                                    {
                                        var state = IsInbound ? enumCallStates.Offering : enumCallStates.Alerting;
                                        FireCallState(state);
                                    }

                                    if (a_event.CallLegMsg == CallLegMsg.Outgoing && IsAssisted)
                                    {
                                        callFlags |= enumCallStateFlags2.Dialed;
                                        Log.Write(Log.FileInfo("OnCallEvent", 1177), Log.Prio.Info, LogInfoForSupport() + " - Dialing to " + CalleeNumber + " via AnyDevice " + FmcLine.FmcNumber);
                                    }

                                    if (a_event.CallLegMsg == CallLegMsg.Active)
                                        m_state = FmcCallState.B_CONNECTED;


                                    if (a_event.CallLegMsg == CallLegMsg.Create)
                                    {
                                        var e = a_event as CallLegCreateEventArgs;
                                        Log.Write(Log.FileInfo("OnCallEvent", 1187), Log.Prio.Debug, "Try to add redirecting ID:" + e.DiversionHeader);
                                        String name, number;
                                        // Redirecting info is taken from the Diversion header only
                                        // if it yields an internal number that is neither the
                                        // global follow-me number nor this line's address.
                                        if (!String.IsNullOrEmpty(e.DiversionHeader) && FmcLine.GatewayPbx.TryGetInternalDiversionNumber(e.DiversionHeader, out name, out number)
                                            && number != FmcLine.GatewayPbx.GlobalFollowMeNumberE164
                                            && !TelServices.NumberEquals(number, base.Line.Properties["LineAddress0"].GetValue<string>(), base.Line.CnoService, base.Line.Trace))
                                        {
                                            RedirectingNumber = number;
                                            RedirectingName = name;
                                            Log.Write(Log.FileInfo("OnCallEvent", 1199), Log.Prio.Debug, "Add redirecting info:" + number + "-" + name);
                                            FireOnCallNumber(enumCallNumbers.CN_REDIRECTING, number, name, IsInbound ? enumCallStateFlags.CallType : enumCallStateFlags.RedirectingType);
                                        }
                                    }

                                    Log.Write(Log.FileInfo("OnCallEvent", 1206), Log.Prio.Debug, $"B_ESTABLISHING -> State[{m_state}] CallInfo[{callFlags}] CallLegMessage[{a_event.CallLegMsg}]");
                                    break;
                                }

                            case FmcCallState.B_CONNECTED:
                                // A Join from B_CONNECTED connects the call as
                                // SetCallStateConnected does, and adds DialConnected for assisted
                                // calls. Bypass media starts only outside a consultation.
                                if (a_event.CallLegMsg == CallLegMsg.Join)
                                {
                                    if (IsAssisted)
                                    {
                                        callFlags |= enumCallStateFlags2.DialConnected;
                                    }
                                    m_state = FmcCallState.AB_CONNECTED;
                                    m_wasConnected = true;
                                    FireCallState(enumCallStates.Connected);
                                    string processingState = CallFlags.HasFlag(enumFsFmcCallFlags.Consultation) ? " consultation" : "";
                                    Log.Write(Log.FileInfo("OnCallEvent", 1224), Log.Prio.Info, LogInfoForSupport() + $" -{processingState} call answered.");
                                    FmcLine.FireOnLineState(null);

                                    if (!IsInConsultation)
                                        StartBypassMedia();
                                }

                                Log.Write(Log.FileInfo("OnCallEvent", 1237), Log.Prio.Debug, $"B_CONNECTED -> State[{m_state}] CallInfo[{callFlags}] CallLegMessage[{a_event.CallLegMsg}]");
                                break;

                            case FmcCallState.AB_BRIDGED:
                                // LegB going Active completes the bridged call through
                                // SetCallStateConnected.
                                if (a_event.LegInfo.Uuid == LegB && a_event.CallLegMsg == CallLegMsg.Active || a_event.CallLegMsg == CallLegMsg.LegUpdate)
                                {
                                    SetCallStateConnected();
                                }

                                Log.Write(Log.FileInfo("OnCallEvent", 1251), Log.Prio.Debug, $"AB_BRIDGED -> State[{m_state}] CallInfo[{callFlags}] CallLegMessage[{a_event.CallLegMsg}]");
                                break;

                            case FmcCallState.AB_CONNECTED:
                                // During a handover, LegTmp becoming Active sends the finalize job
                                // and moves to AB_HANDOVER_C. The legs are swapped only when the
                                // Join arrives.
                                if (CallFlags.HasFlag(enumFsFmcCallFlags.Handover))
                                {
                                    if (a_event.CallLegMsg == CallLegMsg.Active && a_event.LegInfo.Uuid == LegTmp)
                                    {
                                        SeamlessHandoverHelper();
                                        m_state = FmcCallState.AB_HANDOVER_C;
                                    }
                                }
                                else
                                {
                                    if (a_event.CallLegMsg == CallLegMsg.Hold)
                                    {
                                        // Hold events are ignored during a loopback transition.
                                        if (IsInLoopbackTransition)
                                            return;
                                        using (var tl = TimedLock.Lock(SyncRoot))
                                        {
                                            var holdLeg = IsInbound ? LegA : LegB;

                                            // Only a requested hold on the expected leg moves the
                                            // call to PARTNER_HELD. m_holdRequested is cleared
                                            // here, so a second Hold event does nothing.
                                            if (a_event.LegInfo.Uuid == holdLeg && m_holdRequested)
                                            {
                                                m_holdRequested = false;
                                                m_state = FmcCallState.PARTNER_HELD;

                                                FireCallState(enumCallStates.Held);
                                                Log.Write(Log.FileInfo("OnCallEvent", 1282), Log.Prio.Info, LogInfoForSupport() + $" - success: call put on hold.");
                                                FmcLine.FireOnLineState(null);
                                            }
                                        }
                                    }
                                    else if (a_event.CallLegMsg == CallLegMsg.Hangup)
                                    {
                                        // Records that the other leg hung up. The LegUpdate
                                        // handling then takes the next other leg from an update on
                                        // OwnLeg.
                                        if (OtherLeg == a_event.LegInfo.Uuid)
                                        {
                                            m_otherLegHangup = true;
                                        }
                                        Log.Write(Log.FileInfo("OnCallEvent", 1293), Log.Prio.Debug, $"IsInbound:{IsInbound}; LegA Uuid:{LegA}; LegB Uuid:{LegB}; IsInConsultation:{IsInConsultation}; CallLegMessage:{a_event.CallLegMsg}");
                                    }
                                    else if (a_event.CallLegMsg == CallLegMsg.LegUpdate)
                                    {
                                        if (OwnLeg == a_event.LegInfo.Uuid && m_otherLegHangup)
                                        {
                                            OtherLeg = a_event.LegInfoOther.Uuid;
                                            m_otherLegHangup = false;
                                            FmcLine.XccPbx.XccSession.AddCall(new CallIds(OtherLeg, null, Guid), OnCallEvent);
                                        }
                                        Log.Write(Log.FileInfo("OnCallEvent", 1305), Log.Prio.Debug, $"IsInbound:{IsInbound}; LegA Uuid:{LegA}; LegB Uuid:{LegB}; IsInConsultation:{IsInConsultation}; CallLegMessage:{a_event.CallLegMsg}");
                                    }
                                }
                                Log.Write(Log.FileInfo("OnCallEvent", 1310), Log.Prio.Debug, $"AB_CONNECTED -> State[{m_state}] CallLegMessage[{a_event.CallLegMsg}]");
                                break;

                            case FmcCallState.PARTNER_HELD:
                                // A Join while PARTNER_HELD resumes the call. Outside a
                                // consultation it always does; inside one, only when both bridged
                                // legs belong to this call. Any Join here also reports the
                                // Consultation line state.
                                if (a_event.CallLegMsg == CallLegMsg.Join)
                                {
                                    if (!IsInConsultation)
                                    {
                                        m_state = FmcCallState.AB_CONNECTED;
                                        FireCallState(enumCallStates.Connected);
                                        Log.Write(Log.FileInfo("OnCallEvent", 1325), Log.Prio.Info, LogInfoForSupport() + $" - success: call resumed after hold.");
                                        FmcLine.FireOnLineState(null);

                                        if (!IsInConsultation)
                                            StartBypassMedia();
                                    }
                                    else if (a_event.LegInfo.Uuid == LegA || a_event.LegInfo.Uuid == LegB)
                                    {
                                        if (a_event.LegInfoOther.Uuid == LegA || a_event.LegInfoOther.Uuid == LegB)
                                        {
                                            m_state = FmcCallState.AB_CONNECTED;
                                            FireCallState(enumCallStates.Connected);
                                        }
                                    }
                                    FmcLine.FireOnLineState(enumLineStates.Consultation);
                                }

                                Log.Write(Log.FileInfo("OnCallEvent", 1346), Log.Prio.Debug, $"PARTNER_HELD -> State[{m_state}] CallInfo[{callFlags}] CallLegMessage[{a_event.CallLegMsg}]");
                                break;

                            case FmcCallState.AB_HANDOVER_C:
                                {
                                    // The handover Join moves LegTmp into the inbound LegB or
                                    // outbound LegA slot, then clears LegTmp and the handover
                                    // flags.
                                    if (a_event.CallLegMsg == CallLegMsg.Join)
                                    {
                                        m_state = FmcCallState.AB_CONNECTED;
                                        CleanUpHandoverFlags();

                                        if (IsInbound)
                                            LegB = LegTmp;
                                        else
                                            LegA = LegTmp;
                                        LegTmp = null;
                                    }
                                }
                                break;
                        }
                    }
                }

                // Changes to Flags2 are published only for assisted calls.
                if (callFlags != Flags2)
                {
                    if (IsAssisted)
                        FireOnCallInfo(enumCallInfo.CI_CALLSTATEFLAGS2, callFlags);
                }

                // Acts on the resulting state. IDLE counts the call down and terminates it. IDLED
                // only reports Idle and keeps the object for a later hangup. FORWARDED reports the
                // forwarding when the event names a destination and counts the call down;
                // termination is left to the finally block.
                switch (m_state)
                {
                    case FmcCallState.IDLE:
                        DecrementCalls();
                        TerminateCallObject(SessionControlError.NoError);
                        break;

                    case FmcCallState.IDLED:
                        FireOnCallState(enumCallChange.State, enumCallStates.Idle, StateFlagsFixed);
                        break;

                    case FmcCallState.FORWARDED:
                        var forwardEvent = a_event as CallLegForwardingEventArgs;
                        if (!String.IsNullOrEmpty(forwardEvent.Destination))
                        {
                            FireOnCallState(enumCallChange.State, enumCallStates.Idle, StateFlagsFixed | enumCallStateFlags.ForwardedOff);
                            FireOnCallNumber(enumCallNumbers.CN_TRANSFERREDTO, forwardEvent.Destination, enumCallStateFlags.ForwardedOff);
                        }

                        DecrementCalls();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.FileInfo("OnCallEvent", 1418), ex);
            }
            finally
            {
                // A forwarded call is terminated only after EndStateChange has closed the
                // state-change bracket.
                EndStateChange(callStateChanged);
                if (m_state == FmcCallState.FORWARDED)
                    TerminateCallObject(SessionControlError.NoError);
            }
        }

        /// <summary>
        /// Shared path into AB_CONNECTED. It marks the call as connected at least once, publishes
        /// Connected and the line state, and starts bypass media outside a consultation.
        /// </summary>
        private void SetCallStateConnected()
        {
            m_state = FmcCallState.AB_CONNECTED;
            m_wasConnected = true;
            FireCallState(enumCallStates.Connected);
            FmcLine.FireOnLineState(null);

            if (!IsInConsultation)
                StartBypassMedia();
        }

        /// <summary>
        /// Completion callback for every AsyncCmd built in this class. It logs the result, then
        /// under SyncRoot reports success or a line error for each job type, and finally records
        /// whether bypass media was undone.
        /// </summary>
        internal void OnAsyncResponse(object a_source, AsyncCmd a_cmd)
        {
            if (a_cmd == null)
            {
                Log.Write(Log.FileInfo("OnAsyncResponse", 1445), Log.Prio.Error, "\"a_asyncRequest\" may not be null!!!");
                return;
            }
            if (a_cmd.JobResult == enumJobResult.Success)
            {
                Log.Write(Log.FileInfo("OnAsyncResponse", 1450), Log.Prio.Info, $"{LogInfoForSupport()} - JobType:{a_cmd.JobType} JobResult:{a_cmd.JobResult}");
            }
            else
            {
                Log.Write(Log.FileInfo("OnAsyncResponse", 1452), Log.Prio.Info, $"{LogInfoForSupport()} - JobType:{a_cmd.JobType} JobResult:{a_cmd.JobResult} JobMessage:{a_cmd.JobMessage}");
            }

            using (var tl = TimedLock.Lock(SyncRoot))
            {
                switch (a_cmd.JobType)
                {
                    case enumJobType.DropBridge:
                        {
                            if (a_cmd.JobResult == enumJobResult.Success)
                            {
                                FireOnSuccess(null, a_cmd.Async);
                            }
                            else
                            {
                                Log.Write(Log.FileInfo("OnAsyncResponse", 1464), Log.Prio.Error, "{0}\nJob Type:{1}\nJob Message:{2}", this, a_cmd.JobType, a_cmd.JobMessage);

                                // A failed DropBridge terminates the call object, reported as
                                // NoError, instead of raising a line error.
                                TerminateCallObject(SessionControlError.NoError);
                            }

                            break;
                        }

                    case enumJobType.DropConsultation:
                    case enumJobType.UnholdBridge:
                    case enumJobType.SwapHoldBridge:
                    case enumJobType.TransferConsulation:
                    case enumJobType.Redirect:
                    case enumJobType.BlindTransfer:
                    case enumJobType.SendDigits:
                        {
                            if (a_cmd.JobResult == enumJobResult.Success)
                            {
                                FireOnSuccess(null, a_cmd.Async);
                            }
                            else
                            {
                                Log.Write(Log.FileInfo("OnAsyncResponse", 1482), Log.Prio.Error, "{0}\nJob Type:{1}\nJob Message:{2}", this, a_cmd.JobType, a_cmd.JobMessage);

                                FireOnLineError(enumTelErrors.Operation_Failed, a_cmd.JobMessage, a_cmd.Async);
                            }
                            break;
                        }

                    case enumJobType.HoldBridge:
                        {
                            if (a_cmd.JobResult == enumJobResult.Success)
                            {
                                AsyncCmd data = null;
                                // A HoldBridge that carries an AsyncCmd in Extended is the first
                                // step of Consultation. Its success starts DoConsultation, which
                                // reports success for the consultation, so no separate success is
                                // fired for the hold.
                                if (a_cmd.Extended != null && (data = a_cmd.Extended as AsyncCmd) != null)
                                {
                                    DoConsultation(data);
                                }
                                else
                                    FireOnSuccess(null, a_cmd.Async);
                            }
                            else
                                FireOnLineError(enumTelErrors.Operation_Failed, a_cmd.JobMessage, a_cmd.Async);

                            break;
                        }

                    case enumJobType.ConsultationCall:
                        // ConsultationCall success was already reported in DoConsultation. Here
                        // success only refreshes the line state, and a failure is only logged.
                        if (a_cmd.JobResult == enumJobResult.Success)
                            FmcLine.FireOnLineState(null);
                        else
                            Log.Write(Log.FileInfo("OnAsyncResponse", 1516), Log.Prio.Error, "Consultation get an error [{0}]!", String.IsNullOrEmpty(a_cmd.JobMessage) ? "NULL" : a_cmd.JobMessage);
                        break;

                    case enumJobType.ConferenceCall:
                        {
                            if (a_cmd.JobResult == enumJobResult.Success)
                            {
                                // Success is fired only when the request carried an async token.
                                if (!string.IsNullOrEmpty(a_cmd.Async))
                                    FireOnSuccess(a_cmd.CallGuids, a_cmd.Async);
                                FmcLine.FireOnLineState(null);
                            }
                            else
                            {
                                Log.Write(Log.FileInfo("OnAsyncResponse", 1532), Log.Prio.Error, "Conference get an error [{0}]!",
                                    String.IsNullOrEmpty(a_cmd.JobMessage) ? "NULL" : a_cmd.JobMessage);

                                FireOnLineError(enumTelErrors.Operation_Failed, a_cmd.JobMessage, a_cmd.Async);
                            }

                            break;
                        }

                    case enumJobType.BridgeSeamless:
                        {
                            if (a_cmd.JobResult == enumJobResult.Success)
                            {
                                // Registers LegTmp (the command's LegA) so that its Active and
                                // Join events reach OnCallEvent. On failure the handover flags are
                                // cleared, so the call stops treating events as part of a
                                // handover.
                                FmcLine.XccPbx.XccSession.AddCall(new CallIds(a_cmd.LegA, null, Guid), OnCallEvent);
                                FireOnSuccess(null, a_cmd.Async);
                            }
                            else
                            {
                                Log.Write(Log.FileInfo("OnAsyncResponse", 1547), Log.Prio.Error, "SeamlessHandover get an error [{0}]!",
                                    String.IsNullOrEmpty(a_cmd.JobMessage) ? "NULL" : a_cmd.JobMessage);

                                CleanUpHandoverFlags();

                                FireOnLineError(enumTelErrors.Operation_Failed, a_cmd.JobMessage, a_cmd.Async);
                            }

                            break;
                        }
                }// switch (JobType)

                // Jobs that changed bypass media record whether it is now undone. DialDigits reads
                // this value before asking to undo bypass again.
                if (a_cmd.BypassMediaChanged)
                    m_bypassMediaDisabled = a_cmd.UndoBypassMedia;
            }
        }

        /// <summary>
        /// Handles ResourceListE events of the conference session after Conference has subscribed.
        /// It unsubscribes when the conference data is gone or when the room named after the
        /// conference guid reports, and it ignores other rooms. At least one member is needed
        /// before the ConferenceCall job is built.
        /// </summary>
        internal override void EvtOnConferenceEvent(object a_sender, SessionConferenceEventArgs a_event)
        {
            Log.Write(Log.FileInfo("EvtOnConferenceEvent", 1563), Log.Prio.Debug, "OnConferenceEvent");

            if (a_event == null || a_event.EventType != ConfSessionEventType.ResourceListE)
                return;

            using (var tl = TimedLock.Lock(SyncRoot))
            {
                if (m_conferenceData == null)
                {
                    SessionControl.Instance.m_conferenceSessionEvent -= EvtOnConferenceEvent;
                    return;
                }
                if (a_event.ConferenceData.name == m_conferenceData.ConferenceGuid.ToString())
                    SessionControl.Instance.m_conferenceSessionEvent -= EvtOnConferenceEvent;
                else
                    return;

                if (a_event.ConferenceData.members == null || a_event.ConferenceData.members.Length == 0)
                    return;

                var cmd = new AsyncCmd(enumJobType.ConferenceCall, m_conferenceData.Async, OnAsyncResponse);

                cmd.SetCallGuids(new List<Guid>() { m_conferenceData.ConferenceGuid });
                if (cmd.AddMemberLegs == null)
                    cmd.AddMemberLegs = new Dictionary<string, string>();
                if (cmd.DeleteObsoleteLegs == null)
                    cmd.DeleteObsoleteLegs = new List<string>();

                cmd.Extended = (this as FsFmcCall).m_conferenceData.Language;

                // The moderator number comes from the dial-in numbers in the first member's
                // header. It is the entry whose language matches the room's language, else the
                // first entry with a non-empty number, else empty.
                var collection = FsConferenceData.FsConferenceMemberData.ParseDialInNumbers(a_event.ConferenceData.members[0].toHeader);
                string moderator = "";
                if (collection != null && collection.Count > 0)
                {
                    string lang = FreeSwitchXmlLib.ConferenceHelper.FsXmlLibConference.LanguageToString(a_event.ConferenceData.language);
                    moderator = collection.FirstOrDefault(x => lang == x.Item2).Item1;
                    if (String.IsNullOrEmpty(moderator))
                        moderator = collection.FirstOrDefault(x => !String.IsNullOrEmpty(x.Item1)).Item1 ?? String.Empty;
                }

                // This call's inbound-LegB / outbound-LegA leg joins as moderator, and the
                // opposite leg joins as member.
                var moderatorLeg = IsInbound ? LegB : LegA;
                cmd.AddMemberLegs.Add(moderatorLeg, "moderator");

                var memberLeg = IsInbound ? LegA : LegB;
                cmd.AddMemberLegs.Add(memberLeg, "member");

                if (cmd.AddMemberLegs != null && cmd.AddMemberLegs.Count > 0)
                {
                    // The consultation flags are cleared and the state set to CONFERENCE before
                    // publishing, so FireCallState applies the conference capabilities.
                    CleanUpConsultationFlags();

                    m_state = FmcCallState.CONFERENCE;
                    BeginStateChange();

                    try
                    {
                        FireCallState(enumCallStates.Connected);

                        if (!String.IsNullOrEmpty(moderator))
                        {
                            FirePartnerNumber(moderator);
                            Log.Write(Log.FileInfo("EvtOnConferenceEvent", 1632), Log.Prio.Debug, "FireOnCallNumber(enumCallNumbers.CN_PARTNER, " + moderator + ")");
                        }

                        var dataConf = new TelOptions();
                        dataConf.SetString("Room", m_conferenceData.ConferenceGuid.ToString());
                        // StartTime is the current UTC time in DateTime.ToBinary form, written as
                        // a decimal string.
                        dataConf.SetString("StartTime",
                            DateTime.UtcNow.ToBinary().ToString());

                        FireOnCallInfo(enumCallInfo.CI_CONFERENCEPROPERTYDATA, dataConf.Options);

                        // With the Conference flag set, the depend call's leg also joins as
                        // member, and the depend call receives the same conference data before its
                        // object is terminated. Dictionary.Add throws if that leg id is already a
                        // key; the exception is logged and the job is not sent.
                        if (CallFlags.HasFlag(enumFsFmcCallFlags.Conference))
                        {
                            FsFmcCall dependCall = null;
                            if (DependCall.HasValue)
                            {
                                if ((dependCall = (FsFmcCall)this.Line.FindCall((Guid)DependCall)) != null)
                                {
                                    var dependLeg = dependCall.IsInbound ? dependCall.LegA : dependCall.LegB;
                                    cmd.AddMemberLegs.Add(dependLeg, "member");
                                    dependCall.FireCallInfo(enumCallInfo.CI_CONFERENCEPROPERTYDATA, dataConf.Options);
                                    dependCall.TerminateCallObject(SessionControlError.NoError);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(Log.FileInfo("EvtOnConferenceEvent", 1654), Log.Prio.Error, ex.Message);
                        return;
                    }
                    finally
                    {
                        EndStateChange();
                    }

                    // The job is sent after the state-change bracket closes, still under SyncRoot.
                    FmcLine.GatewayPbx.XccSession.LegControl.ConferenceCall(cmd);
                }
            } //lock
        }
        #endregion

        #region Private Methods
        private bool BypassMedia
        {
            // Bypass applies when the line enables it and the partner is not a softphone.
            get { return FmcLine.BypassMedia && !PartnerIsSoftphone; }
        }

        /// <summary>
        /// Builds the flags, change mask and transfer modes from m_state and publishes a_state with
        /// them. Only the MonitorCall bit of the previous flags survives; the direction, assisted
        /// and failed bits are derived again each time. Example: a non-consultation AB_CONNECTED
        /// call gets AssCTIsVoip and RemoteAssistedCapable, with transfer modes ConsultationAction,
        /// BlindAction and EnableIbt.
        /// </summary>
        private void FireCallState(enumCallStates a_state)
        {
            var callState = a_state;
            var callChange = enumCallChange.State;
            var callFlags = (m_currentStateFlags & enumCallStateFlags.MonitorCall);

            callFlags |= IsInbound ? enumCallStateFlags.CallType : enumCallStateFlags.RedirectingType;

            if (IsAssisted)
                callFlags |= enumCallStateFlags.AssistentsUsed;

            if (IsFailed)
                callFlags |= enumCallStateFlags.Failed;

            var tm = enumTransferModes.None;
            FsFmcCall dependCall = null;

            if (DependCall.HasValue)
                dependCall = (FsFmcCall)Line.FindCall((Guid)DependCall);
            var issueDependCallFireCallEvent = false;

            switch (m_state)
            {
                case FmcCallState.A_ESTABLISHING:

                    // All gateway types but the one excluded here get RemoteAssistedCapable while
                    // the device leg rings.
                    if (FmcLine.FmcPbx.GetSipType() != FsGatewayPbx.SipGatewayType.AvayaIpOffice)
                        callFlags |= enumCallStateFlags.RemoteAssistedCapable;

                    break;

                case FmcCallState.B_ESTABLISHING:

                    // An inbound call in B_ESTABLISHING offers call-type requests. An outbound
                    // consultation call offers the consultation action and gets the Consultation
                    // flag.
                    if (IsInbound)
                    {
                        callChange |= enumCallChange.Capabilities | enumCallChange.Flags;
                        tm |= enumTransferModes.RequestCalltype;
                    }
                    else if (!IsInbound && IsInConsultation)
                    {
                        callFlags |= enumCallStateFlags.Consultation;
                        callChange |= enumCallChange.Capabilities | enumCallChange.Flags;
                        tm |= enumTransferModes.ConsultationAction;
                    }


                    if (FmcLine.FmcPbx.GetSipType() == FsGatewayPbx.SipGatewayType.AvayaIpOffice)
                        callFlags |= enumCallStateFlags.AssCTIsVoip | enumCallStateFlags.AssCTConsultation;
                    else
                        callFlags |= enumCallStateFlags.AssCTIsVoip | enumCallStateFlags.AssCTConsultation | enumCallStateFlags.RemoteAssistedCapable;

                    break;

                case FmcCallState.AB_CONNECTED:
                    callChange |= enumCallChange.Capabilities | enumCallChange.Flags;

                    if (IsInConsultation)
                    {
                        callFlags |= enumCallStateFlags.Consultation | enumCallStateFlags.AssCTIsVoip;
                        tm |= enumTransferModes.TransferAction | (HasConferenceLine() ? enumTransferModes.ConferenceAction : enumTransferModes.None);
                        // When the consultation connects and the held first call lacks
                        // TransferAction, that call is re-published after this one. Its
                        // PARTNER_HELD branch can then add TransferAction because this call is
                        // Connected.
                        if (dependCall != null && dependCall.State == enumCallStates.Held && !dependCall.TransferModes.HasFlag(enumTransferModes.TransferAction))
                            issueDependCallFireCallEvent = true;
                    }
                    else
                    {
                        tm |= enumTransferModes.ConsultationAction | enumTransferModes.BlindAction;
                    }
                    callFlags |= enumCallStateFlags.AssCTIsVoip | enumCallStateFlags.RemoteAssistedCapable;
                    tm |= enumTransferModes.EnableIbt;

                    break;

                case FmcCallState.CONFERENCE:
                    callChange |= enumCallChange.Capabilities | enumCallChange.Flags;
                    callFlags |= enumCallStateFlags.RemoteAssistedCapable;

                    break;

                case FmcCallState.PARTNER_HELD:
                    callChange |= enumCallChange.Capabilities | enumCallChange.Flags;

                    if (IsInConsultation)
                    {
                        callFlags |= enumCallStateFlags.Held | enumCallStateFlags.AssCTIsVoip;
                        if (dependCall != null && dependCall.State == enumCallStates.Connected)
                            tm |= enumTransferModes.TransferAction | (HasConferenceLine() ? enumTransferModes.ConferenceAction : enumTransferModes.None);
                    }
                    tm |= enumTransferModes.ConsultationAction;
                    callFlags |= enumCallStateFlags.AssCTHold;

                    break;
            }

            // Stored before firing so that the next call to this method keeps its MonitorCall bit.
            m_currentStateFlags = callFlags;

            BeginStateChange();

            try
            {
                FireOnCallState(callChange, callState, callFlags, tm);

                if (issueDependCallFireCallEvent && dependCall != null)
                    dependCall.FireCallState(dependCall.State);
            }
            finally
            {
                EndStateChange();
            }
        }

        /// <summary>
        /// Sets the first m_state and publishes the call's initial state, flags, FMC number,
        /// monitor number and partner. The default A_ESTABLISHING marks the call assisted and
        /// starts a timeout that drops it. Any other start state, such as B_ESTABLISHING for
        /// consultation calls, leaves the call non-assisted.
        /// </summary>
        internal void InitializeFmcCallObject(FmcCallState a_state = FmcCallState.A_ESTABLISHING)
        {
            BeginStateChange();

            try
            {
                m_state = a_state;
                var callType = (CallFlags & enumFsFmcCallFlags.Consultation) == 0 ? " " : "consultation ";

                Log.Write(Log.FileInfo("InitializeFmcCallObject", 1803), Log.Prio.Info, LogInfoForSupport() + " - new " + callType + "call" + (IsInbound ? " - signalling" : " - dialing"));

                IsAssisted = a_state == FmcCallState.A_ESTABLISHING;
                FireCallState(IsInbound ? enumCallStates.Offering : enumCallStates.Alerting);
                FireOnCallInfo(enumCallInfo.CI_CALLSTATEFLAGS2, Flags2 | (IsAssisted ? enumCallStateFlags2.AssistedCall : enumCallStateFlags2.None));
                FireOnCallInfo(enumCallInfo.CI_FMCNUMBER, FmcLine.PlainFmcNumber);
                FireOnCallNumber(enumCallNumbers.CN_MONITOR, FmcLine.OneNumber);
                FirePartnerNumber(IsInbound ? CallerNumber : CalleeNumber);

                if (IsInbound)
                {
                    // Inbound redirecting info is published only when it differs from both the
                    // line address and the one number.
                    if (!string.IsNullOrEmpty(RedirectingNumber) && !TelServices.NumberEquals(RedirectingNumber, base.Line.Properties["LineAddress0"].GetValue<string>(), base.Line.CnoService, base.Line.Trace)
                        && !TelServices.NumberEquals(RedirectingNumber, FmcLine.OneNumber, base.Line.CnoService, base.Line.Trace))
                    {
                        Log.Write(Log.FileInfo("InitializeFmcCallObject", 1819), Log.Prio.Debug, "RedirectingName " + RedirectingName + ", RedirectingNumber " + RedirectingNumber);
                        FireOnCallNumber(enumCallNumbers.CN_REDIRECTING, RedirectingNumber, RedirectingName, enumCallStateFlags.CallType);
                    }
                }

                if (IsInbound) FmcLine.FireOnLineState(enumLineStates.CallDelivery);
                else FmcLine.FireOnLineState();

                if (IsAssisted)
                {
                    // The timeout calls Drop with no async token.
                    StartAssistedCallTimeout(() => Drop(null));
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.FileInfo("InitializeFmcCallObject", 1836), ex);
            }
            finally
            {
                EndStateChange();
            }
        }

        /// <summary>
        /// Ends a consultation on this call. When a_connectLegs is true and the Consultation flag
        /// is set, the legs are reconnected. The consultation flags are then removed and a Held or
        /// Connected state is re-published without them. DependCall is cleared last, so
        /// FireCallState can still find the partner call.
        /// </summary>
        private void ClearConsultation(bool a_connectLegs = false)
        {
            using (var tl = TimedLock.Lock(SyncRoot))
            {
                if (IsConsultation & a_connectLegs)
                    FmcLine.XccPbx.XccSession.LegControl.ConnectCallLegs(LegA, LegB);

                RemoveFsCallFlags(enumFsFmcCallFlags.Consultation | enumFsFmcCallFlags.Consulted);
                if (State == enumCallStates.Held || State == enumCallStates.Connected)
                    FireCallState(State);
                DependCall = null;
            }
        }

        /// <summary>
        /// Tears the call object down at most once; the guard is checked under m_syncRoot with a
        /// ten-second timeout. It publishes Dropped with ForwardedOff, or Idle, or an error
        /// followed by Dropped. It then restores the consulted partner call unless a transfer
        /// happened, deletes the session registration of both legs and refreshes the line state.
        /// Exceptions are logged, not thrown.
        /// </summary>
        internal void TerminateCallObject(SessionControlError a_sessionControlError, bool a_forwarded = false)
        {
            Log.Write(Log.FileInfo("TerminateCallObject", 1865), Log.Prio.Info, string.Format("Terminating Call Object. Error:{0}, forwarded:{1}", a_sessionControlError, a_forwarded));

            try
            {
                using (TimedLock lockObj = TimedLock.Lock(m_syncRoot, TimeSpan.FromSeconds(10)))
                {
                    if (!m_terminationInitialized)
                    {
                        m_terminationInitialized = true;
                    }
                    else
                    {
                        Log.Write(Log.FileInfo("TerminateCallObject", 1874), Log.Prio.Info, "Call object already terminated, returning.");
                        return;
                    }
                }

                var error = Services.Convert(a_sessionControlError);

                if (a_forwarded)
                {
                    FireOnCallState(enumCallChange.State, enumCallStates.Dropped, StateFlagsFixed | enumCallStateFlags.ForwardedOff);
                }
                else if (error == enumTelErrors.Success)
                {
                    FireOnCallIdle();
                }
                else
                {
                    FireOnCallInfo(enumCallInfo.CI_CALLERRORINFO, (int)error);
                    FireOnCallState(enumCallChange.State, enumCallStates.Dropped, StateFlagsFixed);
                }

                // A consultation call that ends without a transfer reconnects the first call's
                // legs through ClearConsultation(true).
                if (DependCall.HasValue && this.IsInConsultation && !Transferred)
                {
                    FsFmcCall dep = null;
                    if ((dep = (FsFmcCall)FmcLine.FindCall((Guid)DependCall)) != null)
                        dep.ClearConsultation(true);
                }
                FmcLine.XccPbx.XccSession.DeleteCall(new CallIds(LegA, LegB, Guid));
                FmcLine.FireOnLineState();
            }
            catch (Exception ex)
            {
                Log.Write(Log.FileInfo("TerminateCallObject", 1920), ex);
            }
        }

        /// <summary>
        /// Final handover job. It names LegTmp, then the inbound-LegA / outbound-LegB leg, then the
        /// opposite leg, and its response goes through the BridgeSeamless case.
        /// </summary>
        private void SeamlessHandoverHelper()
        {
            var cmd = new AsyncCmd(enumJobType.BridgeSeamless, null, OnAsyncResponse);

            cmd.SetLegA(LegTmp);
            cmd.SetLegB(IsInbound ? LegA : LegB);
            cmd.SetLegC(IsInbound ? LegB : LegA);

            FmcLine.GatewayPbx.XccSession.LegControl.FinalizeHandoverFromAnyDevice(cmd);
        }

        private void StartBypassMedia()
        {
            // No bypass media is requested after a redirect, or when the line disables it or the
            // partner is a softphone. The command names the inbound-LegA / outbound-LegB leg.
            if (BypassMedia && !m_redirected)
            {
                using (var tl = TimedLock.Lock(SyncRoot))
                {
                    var cmd = new AsyncCmd(enumJobType.BypassMedia, "", OnAsyncResponse);

                    cmd.SetDoBypassMedia();
                    cmd.SetLegA(IsInbound ? LegA : LegB);

                    FmcLine.GatewayPbx.XccSession.LegControl.BypassMedia(cmd);
                }
            }
        }

        /// <summary>
        /// Also clears RemoveConsultation, which ClearConsultation leaves set.
        /// </summary>
        private void CleanUpConsultationFlags()
        {
            RemoveFsCallFlags(enumFsFmcCallFlags.Consultation | enumFsFmcCallFlags.Consulted | enumFsFmcCallFlags.RemoveConsultation);
        }

        private void CleanUpHandoverFlags()
        {
            RemoveFsCallFlags(enumFsFmcCallFlags.Handover | enumFsFmcCallFlags.HandoverAnswered | enumFsFmcCallFlags.HandoverConnected);
        }
        #endregion
    }
}
