/*
 * Models one call on a PBX line. Telephony commands become asynchronous requests on the line's PBX
 * connection. PBX call and conference events become state, flag, transfer-mode, number and
 * tracking-id updates raised through the base Call class. Each command validates synchronously,
 * starts its request, and later reports completion through FireOnSuccess, FireOnLineError or
 * FireOnCallNewFailed with the caller's a_async token. Events enter through HandleCallEvent or
 * HandleConferenceEvent, which wrap a type-specific handler between BeginStateChange and
 * EndStateChange; most handlers pick a state, build flags through EvaluateOrigin,
 * EvaluateStateFlags and EvaluateCaps, derive transfer modes, fire the state, then refresh
 * tracking id and partner number.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.Telephony.PBX.Broadsoft;
using CALBEREL.Atlas.Telephony.PBX.Extensions;

namespace CALBEREL.Atlas.Telephony.PBX
{
    /// <summary>
    /// Each instance is bound to one PBX call id for its lifetime. An id carrying
    /// ConferenceCallIdPrefix turns the object into the line's conference call: drop, hold and
    /// unhold then use conference requests without a call id, EvaluateStateFlags always yields
    /// Conference, and HandleConferenceEvent accepts events only for such objects. Evaluating state
    /// flags also marks sibling calls on the same line as consulted, consultation or
    /// conference-child calls, and queued post-update actions run before each state change is
    /// closed.
    /// </summary>
    public sealed class BroadsoftCall : Call
    {
        #region Construction & Destruction

        #region Internal

        /// <summary>
        /// Call ids starting with this text are treated as conference calls by the constructor. The
        /// check is a plain StartsWith, so any id made of this prefix followed by any suffix
        /// qualifies.
        /// </summary>
        internal const string ConferenceCallIdPrefix = "CALBERELConferenceId";

        /// <summary>
        /// Null, empty and whitespace-only ids are all rejected with ArgumentNullException.
        /// BSCallId and IsBSConference are fixed here and have private setters, so the conference
        /// classification never changes after construction.
        /// </summary>
        internal BroadsoftCall(string a_callId)
        {
            if (string.IsNullOrWhiteSpace(a_callId))
            {
                throw new ArgumentNullException(nameof(a_callId));
            }

            BSCallId = a_callId;
            IsBSConference = a_callId.StartsWith(ConferenceCallIdPrefix);
        }

        /// <summary>
        /// Hides the base Line with an as-cast, which yields null when the base line is of another
        /// type. The commands and handlers below dereference Line, so a call of this class is only
        /// usable on a BroadsoftLine.
        /// </summary>
        internal BroadsoftLine Line => base.Line as BroadsoftLine;

        /// <summary>
        /// Initialises a call started from this side; Consultation passes the MakeCallAsync
        /// response here. It stores the dialled destination, which EvaluateNumber can show instead
        /// of the line's own number. It also queues the tracking id in m_callUpdate; the id is not
        /// announced here but by the next UpdateCall, which fires TrackingID once.
        /// </summary>
        internal void BSInit(BS.CallStartInfo a_newCallInfo,
                             string a_initialDestinationNumber)
        {
            if (a_newCallInfo is null)
            {
                throw new ArgumentNullException(nameof(a_newCallInfo));
            }

            // The start info must describe this very call; a response for another call id is
            // rejected with ArgumentOutOfRangeException instead of being applied.
            if (a_newCallInfo.callId != BSCallId)
            {
                throw new ArgumentOutOfRangeException(nameof(a_newCallInfo));
            }

            InitialDestinationNumber = a_initialDestinationNumber;

            // BSTrackingId is assigned even when the new value is blank; only the queued
            // announcement below is skipped in that case.
            BSTrackingId = a_newCallInfo.externalTrackingId;

            if (!string.IsNullOrWhiteSpace(BSTrackingId))
            {
                // The update factory returns the current BSTrackingId, so a still-pending older
                // tracking id is replaced and at most one value per key waits to be fired.
                m_callUpdate.AddOrUpdate(CallUpdate.TrackingID,
                                         BSTrackingId,
                                         (k, v) => BSTrackingId);
            }
        }

        /// <summary>
        /// Initialises the call from a PBX call record instead of a start response. Unlike the
        /// other overload it leaves InitialDestinationNumber untouched, so partner-number
        /// evaluation has no dialled destination to fall back on.
        /// </summary>
        internal void BSInit(BS.Call a_event)
        {
            if (a_event is null)
            {
                throw new ArgumentNullException(nameof(a_event));
            }

            if (a_event.callId != BSCallId)
            {
                throw new ArgumentOutOfRangeException(nameof(a_event));
            }

            BSTrackingId = a_event.extTrackingId;

            if (!string.IsNullOrWhiteSpace(BSTrackingId))
            {
                m_callUpdate.AddOrUpdate(CallUpdate.TrackingID,
                                         BSTrackingId,
                                         (k, v) => BSTrackingId);
            }
        }

        #endregion

        #endregion

        #region Public

        /// <summary>
        /// Uses the trace prefix built in OnInit, such as BSCall(handle,callId)., so log lines and
        /// string output identify the call the same way. When the trace client yields no prefix
        /// part, the base text is used.
        /// </summary>
        public override string ToString()
        {
            return Trace.MessagePrefixPart ?? base.ToString();
        }

        #endregion

        #region Internal

        /// <summary>
        /// string.Equals(string, string) compares ordinally and case-sensitively. BSCallId is never
        /// null after construction, so a null argument always yields false.
        /// </summary>
        internal bool IsEqualBSCallId(string a_callId)
        {
            return string.Equals(a_callId, BSCallId);
        }

        /// <summary>
        /// Set once in the constructor from the call id prefix; it selects the conference-specific
        /// requests, flag evaluation and transfer modes throughout.
        /// </summary>
        internal bool IsBSConference
        {
            get;
            private set;
        }

        /// <summary>
        /// Sequence number of the last event dispatched to this call by HandleCallEvent or
        /// HandleConferenceEvent, whether or not a handler marked it handled.
        /// </summary>
        internal int LastEventIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// Sequence number of the last dispatched event that actually changed State.
        /// AutoStartConference compares these values for two calls before and after its delay to
        /// detect state changes in between.
        /// </summary>
        internal int LastEventIndexStateChange
        {
            get;
            private set;
        }

        /// <summary>
        /// Set only by BSInit(CallStartInfo). EvaluateNumber shows it as partner number when the
        /// PBX reports the line's own number and this destination is neither the line address nor
        /// the voicemail number.
        /// </summary>
        internal string InitialDestinationNumber
        {
            get;
            private set;
        }

        public string BSCallId
        {
            get;
            private set;
        }

        /// <summary>
        /// Last tracking id seen for the call, updated by both BSInit overloads and by UpdateCall
        /// when an event carries a different non-blank id.
        /// </summary>
        public string BSTrackingId
        {
            get;
            private set;
        }

        #endregion

        #region Interface ICall

        /// <summary>
        /// On an alerting call, dropping means rejecting. With RejectCallToVoiceMail set and
        /// ToVoiceMail among the allowed transfer modes the call goes to voicemail instead;
        /// otherwise it is rejected, with reason Busy when RejectCallDeclineBusy is set. Example:
        /// an alerting call on a line with only RejectCallDeclineBusy leads to DropCallAsync(auth,
        /// id, true, "Busy"). Calls in any other state are dropped with no reject flag or reason.
        /// </summary>
        public override void Drop(string a_async)
        {
            VerifyInitialized();

            try
            {
                Trace.TRACE_Information();

                var rejectState = false;
                string rejectReason = null;

                if (State == enumCallStates.OnAlerting)
                {
                    if (Line.BSFlags.HasFlag(BSLineFlags.RejectCallToVoiceMail)
                        && TransferModes.HasFlag(enumTransferModes.ToVoiceMail))
                    {
                        // VoiceMailTransfer reports its own completion through a_async, so
                        // returning here keeps the drop path from reporting a second result for
                        // the same token.
                        VoiceMailTransfer(a_async);
                        return;
                    }

                    rejectState = true;

                    if (Line.BSFlags.HasFlag(BSLineFlags.RejectCallDeclineBusy))
                    {
                        rejectReason = "Busy";
                    }
                }

                // The request is started before the job is built. An exception thrown while
                // starting it reaches the outer catch and is rethrown to the caller, while
                // failures of the running request are reported asynchronously. The conference call
                // is dropped with a line-level request that takes no call id.
                var task = IsBSConference
                    ? Line.Pbx.Connection.DropConferenceAsync(Line.Authentication)
                    : Line.Pbx.Connection.DropCallAsync(Line.Authentication,
                                                        BSCallId,
                                                        rejectState,
                                                        rejectReason);

                // An async lambda stored in an Action: Invoke runs it up to the first await that
                // does not complete synchronously and then returns. Drop therefore returns before
                // the PBX answers, and the outcome arrives later through FireOnSuccess or
                // FireOnLineError for a_async. The other commands use the same pattern.
                var job = new Action(async () =>
                {
                    try
                    {
                        // ConfigureAwait(false) lets the continuation run on another thread, so
                        // the success or error notification may be raised on a thread other than
                        // the caller's. The op part of the tuple is only used to format the
                        // failure text.
                        var (isOk, op) = await task.ConfigureAwait(false);
                        if (isOk)
                        {
                            FireOnSuccess(a_async, null);
                        }
                        else
                        {
                            FireOnLineError(enumTelErrors.Drop_Failed_Pbx,
                                            op.FormatError(),
                                            a_async);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TRACE_Error(ex);

                        FireOnLineError(enumTelErrors.Drop_Failed_Pbx,
                                        ex.Message,
                                        a_async);
                    }
                });
                job.Invoke();
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Forces the call to end whatever the PBX says. The drop request and the local idle
        /// transition sit in separate try blocks, so a failed or throwing PBX request still leads
        /// to FireOnCallIdle and a line reset. The caller always receives success.
        /// </summary>
        public override void ClearCall(string a_async)
        {
            VerifyInitialized();

            Trace.TRACE_Information();

            var job = new Action(async () =>
            {
                try
                {
                    // Calls that are already idle are not sent to the PBX. This request carries no
                    // reject flag or reason.
                    if (State != enumCallStates.Idle)
                    {
                        await Line.Pbx.Connection.DropCallAsync(Line.Authentication, BSCallId)
                                  .ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TRACE_Error(ex);
                }

                try
                {
                    // State is read again because events handled while the drop was awaited may
                    // already have made the call idle. Checking keeps FireOnCallIdle and the line
                    // update from running a second time in that case.
                    if (State != enumCallStates.Idle)
                    {
                        FireOnCallIdle();
                        Line.UpdateLineState(enumLineStates.Idle, false);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TRACE_Error(ex);
                }

                FireOnSuccess(a_async, null);
            });
            job.Invoke();
        }

        /// <summary>
        /// Answers the alerting call on the PBX. Failures are reported with Pickup_Failed_Pbx, the
        /// same code that UnHold and the reconnect in Pickup use.
        /// </summary>
        public override void Answer(string a_async)
        {
            VerifyInitialized();

            Trace.TRACE_Information();

            try
            {
                var task = Line.Pbx.Connection.AnswerCallAsync(Line.Authentication, BSCallId);

                var job = new Action(async () =>
                {
                    try
                    {
                        var (isOk, op) = await task.ConfigureAwait(false);
                        if (isOk)
                        {
                            FireOnSuccess(a_async, null);
                        }
                        else
                        {
                            FireOnLineError(enumTelErrors.Pickup_Failed_Pbx,
                                            op.FormatError(),
                                            a_async);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TRACE_Error(ex);

                        FireOnLineError(enumTelErrors.Pickup_Failed_Pbx,
                                        ex.Message,
                                        a_async);
                    }
                });
                job.Invoke();
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Dialling on an existing call is not offered; it throws at once, before any
        /// initialisation check or PBX request. New outgoing calls come from Consultation through
        /// MakeCallAsync.
        /// </summary>
        public override void Dial(string a_destination, string a_async)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sends a_digits on this call as given, with no null or format check here; any validation
        /// is left to the connection request. Failures use Dial_Failed_Pbx.
        /// </summary>
        public override void DialDigits(string a_digits, string a_async)
        {
            VerifyInitialized();

            Trace.TRACE_Information();

            try
            {
                var task = Line.Pbx.Connection.DialDigitsAsync(Line.Authentication,
                                                               BSCallId,
                                                               a_digits);

                var job = new Action(async () =>
                {
                    try
                    {
                        var (isOk, op) = await task.ConfigureAwait(false);
                        if (isOk)
                        {
                            FireOnSuccess(a_async, null);
                        }
                        else
                        {
                            FireOnLineError(enumTelErrors.Dial_Failed_Pbx,
                                            op.FormatError(),
                                            a_async);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TRACE_Error(ex);

                        FireOnLineError(enumTelErrors.Dial_Failed_Pbx,
                                        ex.Message,
                                        a_async);
                    }
                });
                job.Invoke();
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
                throw;
            }
        }

        /// <summary>
        /// The conference call is held with a line-level request without call id; other calls are
        /// held by BSCallId. Failures use Hold_Failed_Pbx.
        /// </summary>
        public override void Hold(string a_async)
        {
            VerifyInitialized();

            Trace.TRACE_Information();

            try
            {
                var task = IsBSConference
                    ? Line.Pbx.Connection.HoldConferenceAsync(Line.Authentication)
                    : Line.Pbx.Connection.HoldCallAsync(Line.Authentication, BSCallId);

                var job = new Action(async () =>
                {
                    try
                    {
                        var (isOk, op) = await task.ConfigureAwait(false);
                        if (isOk)
                        {
                            FireOnSuccess(a_async, null);
                        }
                        else
                        {
                            FireOnLineError(enumTelErrors.Hold_Failed_Pbx,
                                            op.FormatError(),
                                            a_async);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TRACE_Error(ex);

                        FireOnLineError(enumTelErrors.Hold_Failed_Pbx,
                                        ex.Message,
                                        a_async);
                    }
                });
                job.Invoke();
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Mirror of Hold using the unhold requests. Failures are reported as Pickup_Failed_Pbx
        /// rather than with a hold code.
        /// </summary>
        public override void UnHold(string a_async)
        {
            VerifyInitialized();

            Trace.TRACE_Information();

            try
            {
                var task = IsBSConference
                    ? Line.Pbx.Connection.UnholdConferenceAsync(Line.Authentication)
                    : Line.Pbx.Connection.UnholdCallAsync(Line.Authentication, BSCallId);

                var job = new Action(async () =>
                {
                    try
                    {
                        var (isOk, op) = await task.ConfigureAwait(false);
                        if (isOk)
                        {
                            FireOnSuccess(a_async, null);
                        }
                        else
                        {
                            FireOnLineError(enumTelErrors.Pickup_Failed_Pbx,
                                            op.FormatError(),
                                            a_async);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TRACE_Error(ex);

                        FireOnLineError(enumTelErrors.Pickup_Failed_Pbx,
                                        ex.Message,
                                        a_async);
                    }
                });
                job.Invoke();
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Swaps a held and a connected call on the same line. Whichever of the two is on hold
        /// becomes callHold and the other callConnected, and both states are checked before any
        /// request; a wrong pair throws Call_HasNot_Desired_State carrying the state that failed.
        /// Example: this Connected and other OnHold give callConnected = this, callHold = other; if
        /// this is OnHold the roles are exchanged.
        /// </summary>
        public override void SwapHold(ICall a_other, string a_async)
        {
            VerifyInitialized();

            if (!(a_other is BroadsoftCall callHold))
            {
                throw new TelException(enumTelErrors.Invalid_Call,
                                       Line.Pbx,
                                       a_other?.Handle ?? default);
            }

            var callConnected = this;

            // Only this call's state decides the exchange; the other call's state is validated
            // afterwards, so two held or two connected calls are rejected by the checks below.
            if (State == enumCallStates.OnHold)
            {
                callConnected = callHold;
                callHold = this;
            }

            if (callHold.State != enumCallStates.OnHold)
            {
                throw new TelException(enumTelErrors.Call_HasNot_Desired_State,
                                       Line.Pbx,
                                       callHold.State);
            }

            if (callConnected.State != enumCallStates.Connected)
            {
                throw new TelException(enumTelErrors.Call_HasNot_Desired_State,
                                       Line.Pbx,
                                       callConnected.State);
            }

            Trace.TRACE_Information();

            try
            {
                // Unlike the other commands, the requests are created inside the job, so nothing
                // is sent to the PBX until the state checks above have passed and the job runs.
                var job = new Action(async () =>
                {
                    // With SwapHoldWithHold set, the connected call is explicitly held first and
                    // that request is awaited. Its result is not inspected; only the unhold of the
                    // held call decides success or failure.
                    if (Line.BSFlags.HasFlag(BSLineFlags.SwapHoldWithHold))
                    {
                        await (callConnected.IsBSConference
                                ? Line.Pbx.Connection.HoldConferenceAsync(Line.Authentication)
                                : Line.Pbx.Connection.HoldCallAsync(Line.Authentication,
                                                                                        callConnected.BSCallId)).ConfigureAwait(false);
                    }

                    var task = callHold.IsBSConference
                                    ? Line.Pbx.Connection.UnholdConferenceAsync(Line.Authentication)
                                    : Line.Pbx.Connection.UnholdCallAsync(Line.Authentication,
                                                                          callHold.BSCallId);

                    try
                    {
                        var (isOk, op) = await task.ConfigureAwait(false);
                        if (isOk)
                        {
                            FireOnSuccess(a_async, null);
                        }
                        else
                        {
                            FireOnLineError(enumTelErrors.Hold_Failed_Pbx,
                                            op.FormatError(),
                                            a_async);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TRACE_Error(ex);

                        FireOnLineError(enumTelErrors.Hold_Failed_Pbx,
                                        ex.Message,
                                        a_async);
                    }
                });
                job.Invoke();
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
                throw;
            }
        }

        /// <summary>
        /// When this call is in consulted state and another call on the line is in consultation
        /// state, picking it up reconnects this call on the PBX through ReconnectCallAsync. In
        /// every other case the base Pickup behaviour applies.
        /// </summary>
        public override void Pickup(string a_async)
        {
            VerifyInitialized();

            Trace.TRACE_Information();

            if (this.IsConsultedState())
            {
                // The found call only serves as a condition; the reconnect request itself is
                // addressed by this call's BSCallId.
                var call = Line.FindOneCall<BroadsoftCall>(c => c.IsConsultationState(), except: this);

                if (call != null)
                {
                    try
                    {
                        var task = Line.Pbx.Connection.ReconnectCallAsync(Line.Authentication, BSCallId);

                        var job = new Action(async () =>
                        {
                            try
                            {
                                var (isOk, op) = await task.ConfigureAwait(false);
                                if (isOk)
                                {
                                    FireOnSuccess(a_async, null);
                                }
                                else
                                {
                                    FireOnLineError(enumTelErrors.Pickup_Failed_Pbx,
                                                    op.FormatError(),
                                                    a_async);
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.TRACE_Error(ex);

                                FireOnLineError(enumTelErrors.Pickup_Failed_Pbx,
                                                ex.Message,
                                                a_async);
                            }
                        });
                        job.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Trace.TRACE_Error(ex);
                        throw;
                    }

                    // Returning keeps base.Pickup from running after the reconnect request was
                    // started.
                    return;
                }
            }

            base.Pickup(a_async);
        }

        /// <summary>
        /// Routes through Transfer with Blind mode, which needs a connected call and sends a mute
        /// transfer unless the destination equals the configured voicemail number.
        /// </summary>
        public override void BlindTransfer(string a_destination,
                                           string a_async)
        {
            Transfer(enumTransferModes.Blind,
                     a_destination,
                     a_async);
        }

        /// <summary>
        /// Routes through Transfer with Divert mode, which needs an alerting call and sends a blind
        /// transfer request, or a voicemail transfer for the voicemail number.
        /// </summary>
        public override void Redirect(string a_destination,
                                      string a_async)
        {
            Transfer(enumTransferModes.Divert,
                a_destination,
                a_async);
        }

        /// <summary>
        /// Starts a new outgoing call to a_destination and registers it on the line under
        /// a_guidConsultationCall. A null destination throws Invalid_Argument; an empty one is
        /// passed on. The caller gets the guid through FireOnSuccess, or FireOnCallNewFailed with
        /// New_Failed_Pbx when the PBX returns no response or anything throws.
        /// </summary>
        public override void Consultation(string a_destination,
                                          Guid a_guidConsultationCall,
                                          string a_async)
        {
            VerifyInitialized();

            if (a_destination is null)
            {
                throw new TelException(enumTelErrors.Invalid_Argument,
                                       Line.Pbx);
            }

            Trace.TRACE_Information(() => "Consultation " + a_destination);

            var job = new Action(async () =>
            {
                try
                {
                    // The line's external create-call lock is held across MakeCallAsync and
                    // GetOrCreateCallAsync, so both steps run under it. a_externalLock: true is
                    // passed because the lock is already held here.
                    using (var lck = await Line.GetOrAddCreateCallExernalLockAsync().ConfigureAwait(false))
                    {
                        var (response, op) = await Line.Pbx.Connection.MakeCallAsync(Line.Authentication,
                                                                                         a_destination).ConfigureAwait(false);

                        if (response != null)
                        {
                            // The callback initialises the new call object with the make-call
                            // response and the destination, which gives it its tracking id and
                            // InitialDestinationNumber.
                            await Line.GetOrCreateCallAsync(response.callId,
                                                            a_guidConsultationCall,
                                                            (BroadsoftCall c) => c.BSInit(response, a_destination), a_externalLock: true).ConfigureAwait(false);

                            FireOnSuccess(a_async, a_guidConsultationCall);

                            // The lock is released explicitly on both branches: after registering
                            // and reporting on success, and before reporting the failure. The
                            // using statement still calls Dispose when the block ends.
                            lck.SafeDispose();
                        }
                        else
                        {
                            lck.SafeDispose();

                            FireOnCallNewFailed(a_guidConsultationCall,
                                                enumTelErrors.New_Failed_Pbx,
                                                op.FormatError(),
                                                a_async);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TRACE_Error(ex);

                    FireOnCallNewFailed(a_guidConsultationCall,
                                        enumTelErrors.New_Failed_Pbx,
                                        ex.Message,
                                        a_async);
                }
            });
            job.Invoke();
        }

        /// <summary>
        /// Public conference request. The private overload is called with state verification, so at
        /// least one of the two calls must be in consultation state.
        /// </summary>
        public override void Conference(ICall a_other,
                                        Guid a_guidConferenceCall,
                                        string a_async)
        {
            Conference(a_other, true, a_guidConferenceCall, a_async);
        }

        /// <summary>
        /// Transfers the two calls of a consultation to each other on the PBX. At least one call
        /// must be in consultation state, and that call is always passed first to
        /// ConsultionTransferAsync. Example: this call held in consulted state and other in
        /// consultation gives call1 = other, call2 = this; if both qualify, this call goes first.
        /// </summary>
        public override void ConsultationTransfer(ICall a_other,
                                                  string a_async)
        {
            VerifyInitialized();

            if (!(a_other is BroadsoftCall other))
            {
                throw new TelException(enumTelErrors.Invalid_Call,
                                       Line.Pbx,
                                       a_other?.Handle ?? default);
            }

            if (!this.IsConsultationState() && !other.IsConsultationState())
            {
                throw new TelException(enumTelErrors.Call_HasNot_Desired_State,
                                       Line.Pbx,
                                       State);
            }

            try
            {
                BroadsoftCall call1, call2;

                if (!this.IsConsultationState())
                {
                    call1 = other;
                    call2 = this;
                }
                else
                {
                    call1 = this;
                    call2 = other;
                }

                // Failures of this transfer are reported with New_Failed_Pbx, not with a transfer
                // error code.
                var task = Line.Pbx.Connection.ConsultionTransferAsync(Line.Authentication,
                                                                       call1.BSCallId,
                                                                       call2.BSCallId);

                var job = new Action(async () =>
                {
                    try
                    {
                        var (isOk, op) = await task.ConfigureAwait(false);
                        if (isOk)
                        {
                            FireOnSuccess(a_async, null);
                        }
                        else
                        {
                            FireOnLineError(enumTelErrors.New_Failed_Pbx,
                                            op.FormatError(),
                                            a_async);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TRACE_Error(ex);

                        FireOnLineError(enumTelErrors.New_Failed_Pbx,
                                        ex.Message,
                                        a_async);
                    }
                });
                job.Invoke();
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Adds another connected call to this conference. This object must be the conference call,
        /// and the other call must be Connected and not already in conference state; otherwise
        /// Call_HasNot_Desired_State is thrown before any request.
        /// </summary>
        public override void ConferenceConnect(ICall a_other,
                                               string a_async)
        {
            VerifyInitialized();

            if (!IsBSConference)
            {
                throw new TelException(enumTelErrors.Call_HasNot_Desired_State,
                                       Line.Pbx,
                                       State);
            }

            if (!(a_other is BroadsoftCall call))
            {
                throw new TelException(enumTelErrors.Invalid_Call,
                                       Line.Pbx,
                                       a_other?.Handle ?? default);
            }

            if ((call.State != enumCallStates.Connected)
                || call.IsConferenceState())
            {
                throw new TelException(enumTelErrors.Call_HasNot_Desired_State,
                                       Line.Pbx,
                                       call.State);
            }

            var job = new Action(async () =>
            {
                try
                {
                    var (isOk, op) = await Line.Pbx.Connection.ConferenceAddCallAsync(Line.Authentication,
                                                                                          call.BSCallId).ConfigureAwait(false);

                    // A held conference is resumed only after the add succeeded. The outcome
                    // reported is that of the last request made, so a failed unhold is reported as
                    // Conference_Failed_Pbx.
                    if (isOk && State == enumCallStates.OnHold)
                    {
                        (isOk, op) = await Line.Pbx.Connection.UnholdConferenceAsync(Line.Authentication);
                    }

                    if (isOk)
                    {
                        FireOnSuccess(a_async, null);
                    }
                    else
                    {
                        FireOnLineError(enumTelErrors.Conference_Failed_Pbx,
                                        op.FormatError(),
                                        a_async);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TRACE_Error(ex);

                    FireOnLineError(enumTelErrors.Conference_Failed_Pbx,
                                    ex.Message,
                                    a_async);
                }
            });
            job.Invoke();
        }

        /// <summary>
        /// Hands the call over by dialling the number stored in the line property BSHandoverKey;
        /// a_destination is not used. Without a value there, NotSupportedException is thrown,
        /// traced and rethrown by the catch below.
        /// </summary>
        public override void PhoneHandover(object a_destination,
                                           string a_async)
        {
            VerifyInitialized();

            Trace.TRACE_Information();

            try
            {
                var phone = Line.Properties["BSHandoverKey"].GetValue<string>();

                if (string.IsNullOrEmpty(phone))
                {
                    throw new NotSupportedException();
                }

                // The make-call request starts before the job, and the create-call lock is taken
                // only when the job runs, so the request may already be under way while the lock
                // is awaited.
                var task = Line.Pbx.Connection.MakeCallAsync(Line.Authentication, phone);

                var job = new Action(async () =>
                {
                    try
                    {
                        using (var lck = await Line.GetOrAddCreateCallExernalLockAsync().ConfigureAwait(false))
                        {
                            var (response, op) = await task.ConfigureAwait(false);

                            // A successful handover call is not turned into a call object; its id
                            // is passed to the line's AddHiddenCall before the lock is released. A
                            // response without a call id counts as failure and is reported as
                            // Dial_Failed_Pbx.
                            if (response?.callId != null)
                            {
                                Line.AddHiddenCall(response?.callId);

                                lck.SafeDispose();

                                FireOnSuccess(a_async, null);
                            }
                            else
                            {
                                lck.SafeDispose();

                                FireOnLineError(enumTelErrors.Dial_Failed_Pbx,
                                                op.FormatError(),
                                                a_async);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TRACE_Error(ex);

                        FireOnLineError(enumTelErrors.Dial_Failed_Pbx,
                                        ex.Message,
                                        a_async);
                    }
                });
                job.Invoke();
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Voicemail transfer passes no destination; Transfer accepts null only for this mode.
        /// </summary>
        public override void VoiceMailTransfer(string a_async)
        {
            Transfer(enumTransferModes.ToVoiceMail, null, a_async);
        }

        #endregion

        #region private

        /// <summary>
        /// Keys of pending updates held in m_callUpdate until UpdateCall fires them.
        /// </summary>
        private enum CallUpdate
        {
            TrackingID
        }

        /// <summary>
        /// Set when a ClicktoDial originating event is handled; HandleCallOriginatedEvent then
        /// skips its mute-transfer detection for this call.
        /// </summary>
        private bool m_originating;
        /// <summary>
        /// Cache of the last partner URI classified by EvaluateOrigin and its Network or None
        /// result. Item2 stays null when no number service was available, and the whole tuple is
        /// cleared when the partner number is empty.
        /// </summary>
        private Tuple<TelUri, enumCallStateFlags?> m_currentPartnerOriginUri;
        /// <summary>
        /// Last partner URI announced by UpdateNumber, cleared when an empty partner number is
        /// fired. EvaluateNumber reads it to decide whether a SIP or Tel address may replace an
        /// extension already shown.
        /// </summary>
        private TelUri m_currentPartnerNumberUri;
        /// <summary>
        /// Pending updates queued by BSInit or UpdateCall and removed by UpdateCall when fired, so
        /// each queued value is announced once.
        /// </summary>
        private readonly ConcurrentDictionary<CallUpdate, object> m_callUpdate = new ConcurrentDictionary<CallUpdate, object>();
        /// <summary>
        /// Actions queued while an event is handled and run by ExecutePostUpdateActions at the end
        /// of the dispatch. The collection is synchronized and drained under its SyncRoot.
        /// </summary>
        private readonly SynchronizedCollection<Action> m_postUpdateActions = new SynchronizedCollection<Action>();

        /// <summary>
        /// Starts as the null trace client so Trace is never null before OnInit, which replaces it
        /// with a client bound to the line's trace.
        /// </summary>
        private TelTraceClient Trace = TelTraceClient.Null;

        /// <summary>
        /// Nothing is released on deinitialisation; the trace client set in OnInit stays in place.
        /// </summary>
        protected override void OnDeinit()
        {
        }

        /// <summary>
        /// Builds the trace client from the line's trace with a culture-invariant prefix such as
        /// BSCall(12,callId)., so every message names the handle and PBX call id. It needs Handle
        /// and Line, which is why it runs at init and not in the constructor.
        /// </summary>
        protected override void OnInit()
        {
            Trace = new TelTraceClient(Line.Trace, true)
            {
                MessagePrefix = FormattableString.Invariant($"BSCall({Handle},{BSCallId}).")
            };
        }

        /// <summary>
        /// Shared path for blind transfer, redirect and voicemail transfer. It checks the call
        /// state for the mode, chooses one of three PBX requests, and reports the outcome with
        /// Transfer_Failed_Pbx. Destinations are compared with the line's BSVoiceMailNumber
        /// property by exact string equality, not by number normalisation.
        /// </summary>
        private void Transfer(enumTransferModes a_mode,
                              string a_destination,
                              string a_async)
        {
            VerifyInitialized();

            // A null destination is only allowed for ToVoiceMail; empty strings pass this check.
            if (a_destination is null && a_mode != enumTransferModes.ToVoiceMail)
            {
                throw new TelException(enumTelErrors.Invalid_Argument, Line.Pbx);
            }

            var useMuteTransfer = false;
            var useVoiceMailTransfer = false;

            switch (a_mode)
            {
                // Blind transfer works on connected calls only. Example: destination 200 with
                // voicemail number 800 sets useMuteTransfer and sends MuteTransferAsync;
                // destination 800 sends VoiceMailTransferAsync instead.
                case enumTransferModes.Blind:
                    {
                        if (State != enumCallStates.Connected)
                        {
                            throw new TelException(enumTelErrors.Call_HasNot_Desired_State,
                                                   Line.Pbx,
                                                   State);
                        }

                        useVoiceMailTransfer = a_destination == Line.Properties["BSVoiceMailNumber"].GetValue<string>();

                        if (!useVoiceMailTransfer)
                        {
                            useMuteTransfer = true;
                        }

                        Trace.TRACE_Information(() => string.Format("BlindTransfer {0}, mute={1}, voiceMail={2}", a_destination, useMuteTransfer, useVoiceMailTransfer));

                        break;
                    }

                // Divert works on alerting calls only. useMuteTransfer stays false here, so a
                // non-voicemail destination ends in BlindTransferAsync; for example, a redirect to
                // 200 sends BlindTransferAsync(auth, id, "200").
                case enumTransferModes.Divert:
                    {
                        if (State != enumCallStates.OnAlerting)
                        {
                            throw new TelException(enumTelErrors.Call_HasNot_Desired_State,
                                                   Line.Pbx,
                                                   State);
                        }

                        useVoiceMailTransfer = a_destination == Line.Properties["BSVoiceMailNumber"].GetValue<string>();

                        Trace.TRACE_Information(() => string.Format("Redirect {0}, mute={1}, voiceMail={2}", a_destination, useMuteTransfer, useVoiceMailTransfer));

                        break;
                    }

                // Always a voicemail transfer; the line's voicemail number is not consulted here.
                case enumTransferModes.ToVoiceMail:
                    {
                        useVoiceMailTransfer = true;

                        Trace.TRACE_Information(() => "VoiceMailTransfer, mute=false, voiceMail=true");

                        break;
                    }

                // Any other mode, such as Park or Swap, is outside this method and throws
                // ArgumentOutOfRangeException before any request.
                default:
                    {
                        throw new ArgumentOutOfRangeException(nameof(a_mode));
                    }
            }

            try
            {
                // Precedence is mute transfer, then voicemail transfer, then blind transfer. The
                // voicemail request receives a null target even when the destination was the
                // voicemail number.
                var task = useMuteTransfer
                                   ? Line.Pbx.Connection.MuteTransferAsync(Line.Authentication,
                                                                           BSCallId,
                                                                           a_destination)
                                   : useVoiceMailTransfer
                                       ? Line.Pbx.Connection.VoiceMailTransferAsync(Line.Authentication,
                                                                                    BSCallId,
                                                                                    null)
                                       : Line.Pbx.Connection.BlindTransferAsync(Line.Authentication,
                                                                                BSCallId,
                                                                                a_destination);

                var job = new Action(async () =>
                {
                    try
                    {
                        var (isOk, op) = await task.ConfigureAwait(false);

                        if (isOk)
                        {
                            FireOnSuccess(a_async, null);
                        }
                        else
                        {
                            FireOnLineError(enumTelErrors.Transfer_Failed_Pbx,
                                            op.FormatError(),
                                            a_async);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TRACE_Error(ex);

                        FireOnLineError(enumTelErrors.Transfer_Failed_Pbx,
                                        ex.Message,
                                        a_async);
                    }
                });
                job.Invoke();
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Creates a conference from this call and a_other. The public Conference passes
        /// a_verifyCallStates true; AutoStartConference passes false with no guid and no async
        /// token. On success a call object for Line.Pbx.NextConferenceCallId is created under the
        /// given guid; failures go to FireOnCallNewFailed with Guid.Empty when no guid was given.
        /// </summary>
        private void Conference(ICall a_other,
                                bool a_verifyCallStates = false,
                                Guid? a_guidConferenceCall = null,
                                string a_async = null)
        {
            VerifyInitialized();

            if (!(a_other is BroadsoftCall call))
            {
                throw new TelException(enumTelErrors.Invalid_Call,
                                       Line.Pbx,
                                       a_other?.Handle ?? default);
            }

            // With verification, at least one of the two calls must be in consultation state;
            // otherwise Call_HasNot_Desired_State with this call's state is thrown before the job
            // runs.
            if (a_verifyCallStates
                && !this.IsConsultationState()
                && !call.IsConsultationState())
            {
                throw new TelException(enumTelErrors.Call_HasNot_Desired_State,
                                       Line.Pbx,
                                       State);
            }

            var job = new Action(async () =>
            {
                try
                {
                    // As in Consultation, the create-call lock covers both the PBX request and the
                    // registration of the new conference call object.
                    using (var lck = await Line.GetOrAddCreateCallExernalLockAsync().ConfigureAwait(false))
                    {
                        var (isOk, op) = await Line.Pbx.Connection.ConsultionConferenceAsync(Line.Authentication,
                                                                                         BSCallId,
                                                                                             call.BSCallId).ConfigureAwait(false);

                        if (isOk)
                        {
                            await Line.GetOrCreateCallAsync(Line.Pbx.NextConferenceCallId,
                                                            a_guidConferenceCall, a_externalLock: true).ConfigureAwait(false);

                            FireOnSuccess(a_async, a_guidConferenceCall);

                            lck.SafeDispose();
                        }
                        else
                        {
                            lck.SafeDispose();

                            FireOnCallNewFailed(a_guidConferenceCall ?? default,
                                                enumTelErrors.Conference_Failed_Pbx,
                                                op.FormatError(),
                                                a_async);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TRACE_Error(ex);

                    FireOnCallNewFailed(a_guidConferenceCall ?? default,
                                        enumTelErrors.Conference_Failed_Pbx,
                                        ex.Message, a_async);
                }
            });
            job.Invoke();
        }

        #endregion

        #region Internal events

        /// <summary>
        /// Ends the call on a hook status event unless it is already idle. EvaluateStateFlags is
        /// run only for its side effects, which may reset consultation flags on partner calls; its
        /// return value is dropped. This path fires idle without BeginStateChange and
        /// EndStateChange.
        /// </summary>
        internal void HandleOnHookEvent(BSEvent<BS.HookStatusEvent> a_event)
        {
            if (!IsInitialized
                || State == enumCallStates.Idle)
            {
                return;
            }

            var state = enumCallStates.Idle;
            EvaluateStateFlags(state, Flags, null);

            // State is read again because evaluating the idle flags fires state changes on other
            // calls; if this call has meanwhile become idle or uninitialised, no second idle is
            // raised.
            if (!IsInitialized
                || State == enumCallStates.Idle)
            {
                return;
            }

            FireOnCallIdle();
            a_event.IsHandled = true;

            Trace.TRACE_Information(() => string.Format("{0}", state));
        }

        /// <summary>
        /// Entry point for call events addressed to this call. The whole dispatch is wrapped by
        /// BeginStateChange and EndStateChange, and the finally block runs even when a handler
        /// throws.
        /// </summary>
        internal void HandleCallEvent(BSEvent a_event)
        {
            if (!IsInitialized)
            {
                return;
            }

            var stateOld = State;

            BeginStateChange();

            try
            {
                LastEventIndex = a_event.SequenceNumber;

                // Dispatch is by the event's runtime type and the first match wins. Event types
                // not listed fall through unhandled and trigger the warning below.
                if (a_event is BSEvent<BS.CallReleasedEvent> callReleased)
                {
                    HandleCallReleasedEvent(callReleased);
                }
                else if (a_event is BSEvent<BS.CallDetachedEvent> callDetached)
                {
                    HandleCallDetachedEvent(callDetached);
                }
                else if (a_event is BSEvent<BS.CallOriginatingEvent> callOriginating)
                {
                    HandleCallOriginatingEvent(callOriginating);
                }
                else if (a_event is BSEvent<BS.CallOriginatedEvent> callOriginated)
                {
                    HandleCallOriginatedEvent(callOriginated);
                }
                else if (a_event is BSEvent<BS.CallReceivedEvent> callReceived)
                {
                    HandleCallReceivedEvent(callReceived);
                }
                else if (a_event is BSEvent<BS.CallAnsweredEvent> callAnswered)
                {
                    HandleCallAnsweredEvent(callAnswered);
                }
                else if (a_event is BSEvent<BS.CallHeldEvent> callHeld)
                {
                    HandleCallHeldEvent(callHeld);
                }
                else if (a_event is BSEvent<BS.CallRetrievedEvent> callRetrieved)
                {
                    HandleCallRetrievedEvent(callRetrieved);
                }
                else if (a_event is BSEvent<BS.CallUpdatedEvent> callUpdated)
                {
                    HandleCallUpdatedEvent(callUpdated);
                }
                else if (a_event is BSEvent<BS.CallRedirectedEvent> callRedirected)
                {
                    HandleCallRedirectedEvent(callRedirected);
                }
                else if (a_event is BSEvent<BS.CallTransferredEvent> callTransferred)
                {
                    HandleCallTransferredEvent(callTransferred);
                }
                else if (a_event is BSEvent<BS.CallReleasingEvent> callReleasing)
                {
                    HandleCallReleasingEvent(callReleasing);
                }
                else if (a_event is BSEvent<BS.CallPickedUpEvent> callPickedUp)
                {
                    HandleCallPickedUpEvent(callPickedUp);
                }
                else if (a_event is BSEvent<BS.CallForwardedEvent> callForwarded)
                {
                    HandleCallForwardedEvent(callForwarded);
                }
                else if (a_event is BSEvent<BS.CallBargedInEvent> callBargedIn)
                {
                    HandleCallBargedInEvent(callBargedIn);
                }
                else if (a_event is BSEvent<BS.CallMonitoredEvent> callMonitored)
                {
                    HandleCallMonitoredEvent(callMonitored);
                }
                else if (a_event is BSEvent<BS.CallSecurityClassificationUpdatedEvent> callSecurityClassificationUpdated)
                {
                    HandleCallSecurityClassificationUpdatedEvent(callSecurityClassificationUpdated);
                }
                else if (a_event is BSEvent<BS.CallClientSessionInfoUpdatedEvent> callClientSessionInfoUpdated)
                {
                    HandleCallClientSessionInfoUpdatedEvent(callClientSessionInfoUpdated);
                }
                else if (a_event is BSEvent<BS.CallCollectingEvent> callCollecting)
                {
                    HandleCallCollectingEvent(callCollecting);
                }
            }
            finally
            {
                // Events held by an enabled event collector are expected to be unhandled at this
                // point, so no warning is logged for them.
                if (!a_event.IsHandled
                    && !a_event.IsEventCollectorEnabled)
                {
                    Trace.TRACE_Warning(() => string.Format("Event {0} not handled", a_event));
                }

                // The index is recorded before the post-update actions run, so an
                // AutoStartConference queued by this event captures the sequence number of this
                // very state change.
                if (State != stateOld)
                {
                    LastEventIndexStateChange = a_event.SequenceNumber;
                }

                // Post-update actions run after State and the indices reflect this event, and
                // before EndStateChange receives the handled flag.
                ExecutePostUpdateActions();
                EndStateChange(a_event.IsHandled);
            }
        }

        /// <summary>
        /// Set when a collecting event has been handled; nothing here resets it.
        /// </summary>
        internal bool IsCollecting { get; private set; }

        /// <summary>
        /// Counterpart of HandleCallEvent for conference events; only the conference call object
        /// processes them, others return at once. The finally block keeps the same order: warning,
        /// index update, post-update actions, EndStateChange.
        /// </summary>
        internal void HandleConferenceEvent(BSEvent a_event)
        {
            if (!IsInitialized || !IsBSConference)
            {
                return;
            }

            var stateOld = State;

            BeginStateChange();

            try
            {
                LastEventIndex = a_event.SequenceNumber;

                if (a_event is BSEvent<BS.ConferenceReleasedEvent> conferenceReleased)
                {
                    HandleConferenceReleasedEvent(conferenceReleased);
                }
                else if (a_event is BSEvent<BS.ConferenceUpdatedEvent> conferenceUpdated)
                {
                    HandleConferenceUpdatedEvent(conferenceUpdated);
                }
                else if (a_event is BSEvent<BS.ConferenceStartedEvent> conferenceStarted)
                {
                    HandleConferenceStartedEvent(conferenceStarted);
                }
                else if (a_event is BSEvent<BS.ConferenceRetrievedEvent> conferenceRetrieved)
                {
                    HandleConferenceRetrievedEvent(conferenceRetrieved);
                }
                else if (a_event is BSEvent<BS.ConferenceHeldEvent> conferenceHeld)
                {
                    HandleConferenceHeldEvent(conferenceHeld);
                }
                else if (a_event is BSEvent<BS.ConferenceCallUnMutedEvent> conferenceCallUnMuted)
                {
                    HandleConferenceCallUnMutedEvent(conferenceCallUnMuted);
                }
                else if (a_event is BSEvent<BS.ConferenceCallMutedEvent> conferenceCallMuted)
                {
                    HandleConferenceCallMutedEvent(conferenceCallMuted);
                }
                else if (a_event is BSEvent<BS.ConferenceCallMadeUnDeafEvent> conferenceCallMadeUnDeaf)
                {
                    HandleConferenceCallMadeUnDeafEvent(conferenceCallMadeUnDeaf);
                }
                else if (a_event is BSEvent<BS.ConferenceCallMadeDeafEvent> conferenceCallMadeDeaf)
                {
                    HandleConferenceCallMadeDeafEvent(conferenceCallMadeDeaf);
                }
            }
            finally
            {
                if (!a_event.IsHandled
                    && !a_event.IsEventCollectorEnabled)
                {
                    Trace.TRACE_Warning(() => string.Format("Event {0} not handled", a_event));
                }

                if (State != stateOld)
                {
                    LastEventIndexStateChange = a_event.SequenceNumber;
                }

                ExecutePostUpdateActions();
                EndStateChange(a_event.IsHandled);
            }
        }

        /// <summary>
        /// Handles forwarding of a call this line originated; other personalities stay unhandled.
        /// The call becomes Dialing with VoIP, NotInternal and Outgoing as base flags. Each
        /// evaluator result is then applied through EditFlags with the mask of the bits it governs:
        /// Network for origin, StateFlagsMask for consultation and conference bits, CapsMask for
        /// capabilities.
        /// </summary>
        private void HandleCallForwardedEvent(BSEvent<BS.CallForwardedEvent> a_event)
        {
            try
            {
                var call = a_event.Event.call;

                if (call.personality == BS.Personality.Originator)
                {
                    var state = enumCallStates.Dialing;

                    var flags = enumCallStateFlags.VoIP |
                                  enumCallStateFlags.NotInternal |
                                  enumCallStateFlags.Outgoing;

                    flags = flags.EditFlags(EvaluateOrigin(call, flags),
                                            enumCallStateFlags.Network,
                                            state);

                    flags = flags.EditFlags(EvaluateStateFlags(state, flags, call),
                                            StateFlagsMask,
                                            state);

                    flags = flags.EditFlags(EvaluateCaps(state, flags, call),
                                            enumCallStateFlags.CapsMask,
                                            state);

                    var transferModes = EvaluateTransferModes(state, flags, call);

                    FireOnCallState(stateNew: state,
                                    flagsNew: flags,
                                    transferModesNew: transferModes);

                    UpdateCall(call);

                    // The old partner number and name are read before UpdatePartnerNumber replaces
                    // them, so the previous party can be reported as the redirecting number.
                    var numberOld = GetNumber(enumCallNumbers.Partner);

                    var nameOld = GetInfo<string>(enumCallInfo.PartnerName);

                    var changedNumber = UpdatePartnerNumber(call);

                    // Example: partner 200 forwarded to 300. UpdatePartnerNumber returns 300, the
                    // Called number is set from the remote party, and 200 with its name is fired
                    // as Redirecting with Forward, Divert and Outgoing. Without a previous number
                    // only Called is updated.
                    if (!string.IsNullOrWhiteSpace(changedNumber))
                    {
                        _ = UpdateNumber(enumCallNumbers.Called, call.remoteParty, enumCallStateFlags.NotInternal);

                        if (!string.IsNullOrWhiteSpace(numberOld))
                        {
                            FireOnCallNumber(enumCallNumbers.Redirecting,
                                             numberOld,
                                             nameOld,
                                             enumCallStateFlags.Forward | enumCallStateFlags.Divert | enumCallStateFlags.Outgoing);
                        }
                    }

                    a_event.IsHandled = true;

                    Trace.TRACE_Information(() => string.Format("{0}: {1}",
                                                                state,
                                                                TracePartnerNumberChanged(changedNumber)));
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// A picked-up call that this line originated becomes Connected; Redirect and
        /// DivertTransfer are part of its base flags.
        /// </summary>
        private void HandleCallPickedUpEvent(BSEvent<BS.CallPickedUpEvent> a_event)
        {
            try
            {
                var call = a_event.Event.call;

                if (call.personality == BS.Personality.Originator)
                {
                    var state = enumCallStates.Connected;

                    var flags = enumCallStateFlags.VoIP |
                                  enumCallStateFlags.Redirect |
                                  enumCallStateFlags.DivertTransfer |
                                  enumCallStateFlags.Outgoing;

                    flags = flags.EditFlags(EvaluateOrigin(call, flags),
                                            enumCallStateFlags.Network,
                                            state);

                    flags = flags.EditFlags(EvaluateStateFlags(state, flags, call),
                                            StateFlagsMask,
                                            state);

                    flags = flags.EditFlags(EvaluateCaps(state, flags, call),
                                            enumCallStateFlags.CapsMask,
                                            state);

                    var transferModes = EvaluateTransferModes(state, flags, call);

                    FireOnCallState(stateNew: state,
                                    flagsNew: flags,
                                    transferModesNew: transferModes);

                    UpdateCall(call);

                    var changedNumber = UpdatePartnerNumber(call);

                    a_event.IsHandled = true;

                    Trace.TRACE_Information(() => string.Format("{0}: {1}",
                                                                state,
                                                                TracePartnerNumberChanged(changedNumber)));
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// A releasing event on an originated call is shown as OnHookError, a state for which
        /// EvaluateCaps still offers drop.
        /// </summary>
        private void HandleCallReleasingEvent(BSEvent<BS.CallReleasingEvent> a_event)
        {
            try
            {
                var call = a_event.Event.call;

                if (call.personality == BS.Personality.Originator)
                {
                    var state = enumCallStates.OnHookError;

                    var flags = enumCallStateFlags.VoIP |
                                  enumCallStateFlags.NotInternal |
                                  enumCallStateFlags.Redirect |
                                  enumCallStateFlags.Outgoing;

                    flags = flags.EditFlags(EvaluateOrigin(call, flags),
                                            enumCallStateFlags.Network,
                                            state);

                    flags = flags.EditFlags(EvaluateStateFlags(state, flags, call),
                                            StateFlagsMask,
                                            state);

                    flags = flags.EditFlags(EvaluateCaps(state, flags, call),
                                            enumCallStateFlags.CapsMask,
                                            state);

                    var transferModes = EvaluateTransferModes(state, flags, call);

                    FireOnCallState(stateNew: state,
                                    flagsNew: flags,
                                    transferModesNew: transferModes);

                    UpdateCall(call);

                    var changedNumber = UpdatePartnerNumber(call);

                    a_event.IsHandled = true;

                    Trace.TRACE_Information(() => string.Format("{0}: {1}",
                                                                state,
                                                                TracePartnerNumberChanged(changedNumber)));
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// A transfer keeps the current state and only re-evaluates origin, consultation and
        /// capability flags. Transfer modes are not recomputed here, and the partner number is
        /// refreshed from the event.
        /// </summary>
        private void HandleCallTransferredEvent(BSEvent<BS.CallTransferredEvent> a_event)
        {
            try
            {
                var call = a_event.Event.call;

                if (call.personality == BS.Personality.Originator
                    || call.personality == BS.Personality.Terminator)
                {
                    var state = State;

                    var flags = Flags;

                    flags = flags.EditFlags(EvaluateOrigin(call, flags),
                                            enumCallStateFlags.Network,
                                            state);

                    flags = flags.EditFlags(EvaluateStateFlags(state, flags, call),
                                            StateFlagsMask,
                                            state);

                    flags = flags.EditFlags(EvaluateCaps(state, flags, call),
                                            enumCallStateFlags.CapsMask,
                                            state);

                    FireOnCallState(flagsNew: flags);

                    UpdateCall(call);

                    var changedNumber = UpdatePartnerNumber(call);

                    a_event.IsHandled = true;

                    Trace.TRACE_Information(() => string.Format("{0}: {1}",
                                                                state,
                                                                TracePartnerNumberChanged(changedNumber)));
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Handles this call being redirected away. The matching entry is taken from the event's
        /// call list by call id, and events without one return unhandled. The call is first shown
        /// as Redirected when a redirection was recorded, and always ends idle afterwards.
        /// </summary>
        private void HandleCallRedirectedEvent(BSEvent<BS.CallRedirectedEvent> a_event)
        {
            try
            {
                var call = a_event.Event.calls.FirstOrDefault(c => IsEqualBSCallId(c.callId));

                if (call is null)
                {
                    return;
                }

                var state = enumCallStates.Redirected;

                var flags = Flags;

                (string number, enumCallStateFlags reason)? redirection = null;

                if (call.redirect != null)
                {
                    var reasonFlags = enumCallStateFlags.None;

                    // Deflection or transfer gives DivertTransfer when the call's state history
                    // includes Connected, Redirect otherwise. Forwarding reasons give NotInternal;
                    // donotdisturb gives NotInternal with DivertTransfer, outofservice NotInternal
                    // with Redirect. Hunt group, call center, route point and unknown give no
                    // flags. Example: an alerting call deflected before answer gets Redirect.
                    switch (call.redirect.reason)
                    {
                        case BS.RedirectReason.deflection:
                        case BS.RedirectReason.transfer:
                            {
                                reasonFlags = StateHistory.HasFlag(enumCallStates.Connected)
                                                  ? enumCallStateFlags.DivertTransfer
                                                  : enumCallStateFlags.Redirect;
                                break;
                            }
                        case BS.RedirectReason.userbusy:
                        case BS.RedirectReason.noanswer:
                        case BS.RedirectReason.unavailable:
                        case BS.RedirectReason.unconditional:
                        case BS.RedirectReason.timeofday:
                        case BS.RedirectReason.followme:
                        case BS.RedirectReason.voicemail:
                            {
                                reasonFlags = enumCallStateFlags.NotInternal;
                                break;
                            }
                        case BS.RedirectReason.donotdisturb:
                            {
                                reasonFlags = enumCallStateFlags.NotInternal | enumCallStateFlags.DivertTransfer;
                                break;
                            }
                        case BS.RedirectReason.outofservice:
                            {
                                reasonFlags = enumCallStateFlags.NotInternal | enumCallStateFlags.Redirect;
                                break;
                            }
                        case BS.RedirectReason.huntgroup:
                            break;
                        case BS.RedirectReason.callcenter:
                            break;
                        case BS.RedirectReason.routepoint:
                            break;
                        case BS.RedirectReason.unknown:
                            break;
                    }

                    // The redirect target is fired as the Called number with the reason flags; the
                    // return value is the new number, or null when nothing was fired.
                    var numberChanged = UpdateNumber(enumCallNumbers.Called,
                                                     call.redirect.address,
                                                     a_reason: reasonFlags);

                    flags = flags.AddFlags(reasonFlags, state);

                    if (numberChanged != null
                        || flags != enumCallStateFlags.None)
                    {
                        redirection = (numberChanged, reasonFlags);
                    }
                }

                if (call.personality == BS.Personality.Originator)
                {
                    _ = flags.AddFlags(enumCallStateFlags.Outgoing, state);
                }
                else if (call.personality == BS.Personality.Terminator)
                {
                    _ = flags.AddFlags(enumCallStateFlags.Incoming, state);
                }

                // The Redirected state is fired with no transfer modes, since the call is leaving
                // this line.
                if (redirection != null)
                {
                    flags = flags.EditFlags(EvaluateStateFlags(state, flags, call),
                                            StateFlagsMask,
                                            state);

                    flags = flags.EditFlags(EvaluateCaps(state, flags, call),
                                            enumCallStateFlags.CapsMask,
                                            state);

                    FireOnCallState(stateNew: state,
                                    flagsNew: flags,
                                    transferModesNew: enumTransferModes.None);
                }

                // Evaluating the idle flags resets consultation partners before the call is
                // reported idle, as the released handler does.
                state = enumCallStates.Idle;
                EvaluateStateFlags(state, flags, call);
                FireOnCallIdle();

                a_event.IsHandled = true;

                Trace.TRACE_Information(() => string.Format("{0}: redirection={1}", state, redirection));
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Brings the call in line with a PBX update. A call still Initializing or Undefined takes
        /// its first state from the PBX call state. Otherwise the state is kept and stateNew stays
        /// null, so only flags, transfer modes, tracking id and partner number change.
        /// </summary>
        private void HandleCallUpdatedEvent(BSEvent<BS.CallUpdatedEvent> a_event)
        {
            try
            {
                var call = a_event.Event.call;

                var state = State;

                enumCallStates? stateNew = null;
                enumCallStateFlags? flagsNew = null;

                if (state == enumCallStates.Initializing || state == enumCallStates.Undefined)
                {
                    // Initial mapping: Active to Connected, RemoteHeld to Connected with
                    // RemoteHeld, Alerting to OnAlerting, Held to OnHold. Other PBX states leave
                    // stateNew empty and the event unhandled.
                    switch (call.state)
                    {
                        case BS.CallState.Active:
                            stateNew = enumCallStates.Connected;
                            break;
                        case BS.CallState.RemoteHeld:
                            stateNew = enumCallStates.Connected;
                            flagsNew = enumCallStateFlags.RemoteHeld;
                            break;
                        case BS.CallState.Alerting:
                            stateNew = enumCallStates.OnAlerting;
                            break;
                        case BS.CallState.Held:
                            stateNew = enumCallStates.OnHold;
                            break;
                    }

                    if (!stateNew.HasValue)
                    {
                        /* XP-220895, when call state is Unknown.*/
                        return;
                    }
                    state = stateNew.Value;
                }

                // flagsNew from the initial mapping is added to the existing flags; for a call
                // past initialisation it is null and nothing is added.
                var flags = Flags.AddFlags(flagsNew, state);

                flags = flags.EditFlags(EvaluateOrigin(call, flags),
                                        enumCallStateFlags.Network,
                                        state);

                // ClicktoDial counts as outgoing here, like Originator. Any other personality
                // returns before anything is fired, leaving the event unhandled.
                if (call.personality == BS.Personality.Originator || call.personality == BS.Personality.ClicktoDial)
                {
                    flags = flags.AddFlags(enumCallStateFlags.Outgoing, state);
                }
                else if (call.personality == BS.Personality.Terminator)
                {
                    flags = flags.AddFlags(enumCallStateFlags.Incoming, state);
                }
                else
                {
                    return;
                }

                flags = flags.EditFlags(EvaluateStateFlags(state, flags, call),
                                        StateFlagsMask,
                                        state);

                flags = flags.EditFlags(EvaluateCaps(state, flags, call),
                                        enumCallStateFlags.CapsMask,
                                        state);

                var transferModes = EvaluateTransferModes(state, flags, call);

                FireOnCallState(stateNew: stateNew,
                                flagsNew: flags,
                                transferModesNew: transferModes);

                UpdateCall(call);

                var changedNumber = UpdatePartnerNumber(call);

                a_event.IsHandled = true;

                Trace.TRACE_Information(() => TracePartnerNumberChanged(changedNumber) ?? "");
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// A retrieved call is connected again and loses RemoteHeld. A post-update action then
        /// checks whether a conference should be started automatically with another connected call.
        /// </summary>
        private void HandleCallRetrievedEvent(BSEvent<BS.CallRetrievedEvent> a_event)
        {
            try
            {
                var call = a_event.Event.call;

                if (call.personality == BS.Personality.Originator
                    || call.personality == BS.Personality.Terminator)
                {
                    var state = enumCallStates.Connected;

                    var flags = Flags.RemoveFlags(enumCallStateFlags.RemoteHeld, state);

                    flags = flags.EditFlags(EvaluateStateFlags(state, flags, call),
                                            StateFlagsMask,
                                            state);

                    flags = flags.EditFlags(EvaluateCaps(state, flags, call),
                                            enumCallStateFlags.CapsMask,
                                            state);

                    var transferModes = EvaluateTransferModes(state, flags, call);

                    FireOnCallState(stateNew: state,
                                    flagsNew: flags,
                                    transferModesNew: transferModes);

                    UpdateCall(call);

                    var changedNumber = UpdatePartnerNumber(call);

                    a_event.IsHandled = true;

                    Trace.TRACE_Information(() => string.Format("{0}: {1}",
                                                                state,
                                                                TracePartnerNumberChanged(changedNumber)));

                    AddPostUpdateAction(() => AutoStartConference(state));
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// A held event covers both directions. Held means this side holds the call and gives
        /// OnHold without RemoteHeld; RemoteHeld keeps the call Connected with RemoteHeld and
        /// passes the line's EventCollectorTimeout to FireOnCallState. Any other PBX state leaves
        /// state as Undefined.
        /// </summary>
        private void HandleCallHeldEvent(BSEvent<BS.CallHeldEvent> a_event)
        {
            try
            {
                var call = a_event.Event.call;

                if (call.personality == BS.Personality.Originator
                    || call.personality == BS.Personality.Terminator)
                {
                    var state = enumCallStates.Undefined;

                    var flags = Flags;

                    System.TimeSpan? eventTimeout = null;

                    if (call.state == BS.CallState.Held)
                    {
                        state = enumCallStates.OnHold;

                        flags = flags.RemoveFlags(enumCallStateFlags.RemoteHeld, state);
                    }
                    else if (call.state == BS.CallState.RemoteHeld)
                    {
                        state = enumCallStates.Connected;

                        flags = flags.AddFlags(enumCallStateFlags.RemoteHeld, state);

                        eventTimeout = Line.EventCollectorTimeout;
                    }

                    flags = flags.EditFlags(EvaluateStateFlags(state, flags, call),
                                            StateFlagsMask,
                                            state);

                    flags = flags.EditFlags(EvaluateCaps(state, flags, call),
                                            enumCallStateFlags.CapsMask,
                                            state);

                    var transferModes = EvaluateTransferModes(state, flags, call);

                    FireOnCallState(null,
                                    state,
                                    flags,
                                    transferModes,
                                    eventTimeout);

                    UpdateCall(call);

                    var changedNumber = UpdatePartnerNumber(call);

                    a_event.IsHandled = true;

                    Trace.TRACE_Information(() => string.Format("{0}: {1}",
                                                                state,
                                                                TracePartnerNumberChanged(changedNumber)));
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Handles a call ringing on this line, Terminator personality only. With the AdvancedCall
        /// event package, an event collector named DetectFailedCalls may first be started to look
        /// ahead for a detach of the same call.
        /// </summary>
        private void HandleCallReceivedEvent(BSEvent<BS.CallReceivedEvent> a_event)
        {
            try
            {
                var call = a_event.Event.call;

                if (call.personality == BS.Personality.Terminator)
                {
                    // Collector rule: events for other calls are ignored, and the next event for
                    // this call ends collection, being kept only when it is a detach. When the
                    // collector is started the handler returns without marking the event handled,
                    // which the dispatcher tolerates for collector events.
                    if (Line.CallEventPackage == BS.EventPackage.AdvancedCall
                        && a_event.EnableEventCollector("DetectFailedCalls",
                                                        Line.DetectFailedCallsTimeout,
                                                        e => e.IsEqualCallId(BSCallId)
                                                               ? e.IsDetachCallEvent(BSCallId)
                                                                     ? BSEvent.CollectorResult.CollectAndFinish
                                                                     : BSEvent.CollectorResult.Finish
                                                               : BSEvent.CollectorResult.Ignore))
                    {
                        return;
                    }

                    var state = enumCallStates.OnAlerting;

                    var flags = enumCallStateFlags.Incoming;

                    flags = flags.EditFlags(EvaluateOrigin(call, flags),
                                            enumCallStateFlags.Network,
                                            state);

                    flags = flags.EditFlags(EvaluateStateFlags(state, flags, call),
                                            StateFlagsMask,
                                            state);

                    flags = flags.EditFlags(EvaluateCaps(state, flags, call),
                                            enumCallStateFlags.CapsMask,
                                            state);

                    // A detach for this call among the collected events means the call went away
                    // right after ringing; the alert is still reported, but flagged NotAnswered.
                    if (a_event.NextCollectedEvent.IsDetachCallEvent(BSCallId))
                    {
                        flags |= enumCallStateFlags.NotAnswered;

                        Trace.TRACE_Information("Detected failed call.");
                    }

                    var transferModes = EvaluateTransferModes(state, flags, call);

                    // Only the last redirection entry is used. Example: a call forwarded on no
                    // answer from 200 gets Divert and Forward; Dialled becomes 200, and
                    // Redirecting becomes 200 with Divert, Forward and Incoming.
                    var redirection = EvaluateRedirection(call.redirections?.LastOrDefault());

                    if (redirection != null)
                    {
                        flags = flags.AddFlags(redirection.Value.reason);
                    }

                    // Transfer modes were derived before the redirection flags were added, so
                    // those flags do not affect them.
                    FireOnCallState(stateNew: state,
                                    flagsNew: flags,
                                    transferModesNew: transferModes);

                    UpdateCall(call);

                    var changedNumber = UpdatePartnerNumber(call);

                    if (redirection != null)
                    {
                        if (redirection.Value.number != null)
                        {
                            FireOnCallNumber(enumCallNumbers.Dialled,
                                             redirection.Value.number,
                                             redirection.Value.name);

                            FireOnCallNumber(enumCallNumbers.Redirecting,
                                             redirection.Value.number,
                                             redirection.Value.name,
                                             redirection.Value.reason | enumCallStateFlags.Incoming);
                        }
                    }
                    else
                    {
                        // Without a redirection, the dialled number is the line's own user
                        // address. A redirection without a number fires no dialled number at all.
                        FireOnCallNumber(enumCallNumbers.Dialled,
                                         Line.BSUserAddress);
                    }

                    a_event.IsHandled = true;

                    Trace.TRACE_Information(() => string.Format("{0}: {1}, redirection={2}",
                                                                state,
                                                                TracePartnerNumberChanged(changedNumber),
                                                                redirection));
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// An answered call becomes Connected for either personality, with origin flags recomputed
        /// from the current flags. An automatic conference check is queued for after the event.
        /// </summary>
        private void HandleCallAnsweredEvent(BSEvent<BS.CallAnsweredEvent> a_event)
        {
            try
            {
                var call = a_event.Event.call;

                if (call.personality == BS.Personality.Originator
                    || call.personality == BS.Personality.Terminator)
                {
                    var state = enumCallStates.Connected;

                    var flags = Flags.EditFlags(EvaluateOrigin(call, Flags),
                                                  enumCallStateFlags.Network,
                                                  state);

                    flags = flags.EditFlags(EvaluateStateFlags(state, flags, call),
                                            StateFlagsMask,
                                            state);

                    flags = flags.EditFlags(EvaluateCaps(state, flags, call),
                                            enumCallStateFlags.CapsMask,
                                            state);

                    var transferModes = EvaluateTransferModes(state, flags, call);

                    FireOnCallState(stateNew: state,
                                    flagsNew: flags,
                                    transferModesNew: transferModes);

                    UpdateCall(call);

                    var changedNumber = UpdatePartnerNumber(call);

                    a_event.IsHandled = true;

                    Trace.TRACE_Information(() => string.Format("{0}: {1}",
                                                                state,
                                                                TracePartnerNumberChanged(changedNumber)));

                    AddPostUpdateAction(() => AutoStartConference(state));
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// A released call becomes idle. EvaluateStateFlags runs for its side effects on
        /// consultation partners before FireOnCallIdle, and its result is discarded.
        /// </summary>
        private void HandleCallReleasedEvent(BSEvent<BS.CallReleasedEvent> a_event)
        {
            try
            {
                var state = enumCallStates.Idle;

                EvaluateStateFlags(state, Flags, a_event.Event.call);

                FireOnCallIdle();

                a_event.IsHandled = true;

                Trace.TRACE_Information(() => string.Format("{0}", state));
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Detach is treated the same way as release.
        /// </summary>
        private void HandleCallDetachedEvent(BSEvent<BS.CallDetachedEvent> a_event)
        {
            try
            {
                var state = enumCallStates.Idle;

                EvaluateStateFlags(state, Flags, a_event.Event.call);

                FireOnCallIdle();

                a_event.IsHandled = true;

                Trace.TRACE_Information(() => string.Format("{0}", state));
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Only ClicktoDial originations are handled. They start a Dialing outgoing call and set
        /// m_originating, which later keeps HandleCallOriginatedEvent from waiting for a
        /// mute-transfer detach.
        /// </summary>
        private void HandleCallOriginatingEvent(BSEvent<BS.CallOriginatingEvent> a_event)
        {
            try
            {
                var call = a_event.Event.call;

                if (call.personality == BS.Personality.ClicktoDial)
                {
                    m_originating = true;

                    var state = enumCallStates.Dialing;

                    var flags = enumCallStateFlags.Outgoing;

                    flags = flags.EditFlags(EvaluateOrigin(call, flags),
                                            enumCallStateFlags.Network,
                                            state);

                    flags = flags.EditFlags(EvaluateStateFlags(state, flags, call),
                                            StateFlagsMask,
                                            state);

                    flags = flags.EditFlags(EvaluateCaps(state, flags, call),
                                            enumCallStateFlags.CapsMask,
                                            state);

                    var transferModes = EvaluateTransferModes(state, flags, call);

                    FireOnCallState(stateNew: state,
                                    flagsNew: flags,
                                    transferModesNew: transferModes);

                    UpdateCall(call);

                    var changedNumber = UpdatePartnerNumber(call);

                    a_event.IsHandled = true;

                    Trace.TRACE_Information(() => string.Format("{0}: {1}",
                                                                state,
                                                                TracePartnerNumberChanged(changedNumber)));
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Handles a call originated by this line. When no ClicktoDial originating event preceded
        /// it and the line is already in a connected state, a DetectMuteTransferCalls collector may
        /// look ahead for an immediate detach, using the same rule as DetectFailedCalls.
        /// </summary>
        private void HandleCallOriginatedEvent(BSEvent<BS.CallOriginatedEvent> a_event)
        {
            try
            {
                var call = a_event.Event.call;

                if (call.personality == BS.Personality.Originator)
                {
                    if (!m_originating
                        && Line.StateObject.State.IsConnectedState()
                        && a_event.EnableEventCollector("DetectMuteTransferCalls",
                                                        Line.DetectMuteTransferCallsTimeout,
                                                        e => e.IsEqualCallId(BSCallId)
                                                               ? e.IsDetachCallEvent(BSCallId)
                                                                     ? BSEvent.CollectorResult.CollectAndFinish
                                                                     : BSEvent.CollectorResult.Finish
                                                               : BSEvent.CollectorResult.Ignore))
                    {
                        return;
                    }

                    var state = enumCallStates.Dialing;

                    // A collected detach marks the call as a mute transfer call. It is reported
                    // with state Idle through FireOnCallState, and tracking id and partner number
                    // are not updated.
                    if (a_event.NextCollectedEvent.IsDetachCallEvent(BSCallId))
                    {
                        state = enumCallStates.Idle;

                        Trace.TRACE_Information("Detected mute transfer call.");
                    }

                    var flags = enumCallStateFlags.VoIP |
                                  enumCallStateFlags.Outgoing;

                    flags = flags.EditFlags(EvaluateOrigin(call, flags),
                                            enumCallStateFlags.Network,
                                            state);

                    flags = flags.EditFlags(EvaluateStateFlags(state, flags, call),
                                            StateFlagsMask,
                                            state);

                    flags = flags.EditFlags(EvaluateCaps(state, flags, call),
                                            enumCallStateFlags.CapsMask,
                                            state);

                    var transferModes = EvaluateTransferModes(state, flags, call);

                    FireOnCallState(stateNew: state,
                                    flagsNew: flags,
                                    transferModesNew: transferModes);

                    string changedNumber = null;

                    if (state != enumCallStates.Idle)
                    {
                        UpdateCall(call);

                        changedNumber = UpdatePartnerNumber(call);
                    }

                    a_event.IsHandled = true;

                    Trace.TRACE_Information(() => string.Format("{0}: {1}",
                                                                state,
                                                                TracePartnerNumberChanged(changedNumber)));
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Security classification, client session, barge-in and monitoring events reach empty
        /// handlers. They stay unhandled, so the dispatcher logs a warning unless the event's
        /// collector is enabled.
        /// </summary>
        private void HandleCallSecurityClassificationUpdatedEvent(BSEvent<BS.CallSecurityClassificationUpdatedEvent> a_event)
        {
        }

        private void HandleCallClientSessionInfoUpdatedEvent(BSEvent<BS.CallClientSessionInfoUpdatedEvent> a_event)
        {
        }

        private void HandleCallBargedInEvent(BSEvent<BS.CallBargedInEvent> a_event)
        {
        }

        private void HandleCallMonitoredEvent(BSEvent<BS.CallMonitoredEvent> a_event)
        {
        }

        /// <summary>
        /// Collecting digits on an originated call sets state Collecting with only Outgoing as
        /// flags. No origin, consultation or capability evaluation is done here, and IsCollecting
        /// stays true afterwards.
        /// </summary>
        private void HandleCallCollectingEvent(BSEvent<BS.CallCollectingEvent> a_event)
        {
            try
            {
                var call = a_event.Event.call;

                if (call.personality == BS.Personality.Originator)
                {
                    var state = enumCallStates.Collecting;

                    var flags = enumCallStateFlags.Outgoing;

                    FireOnCallState(stateNew: state,
                                    flagsNew: flags);

                    IsCollecting = true;

                    a_event.IsHandled = true;
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Ends the conference call and lets the other calls on the line re-check their conference
        /// child flag with no conference given; calls still marked as child lose the flag unless
        /// idle or redirected. The returned trace characters are concatenated, for example "-N" for
        /// one removed child and one untouched call.
        /// </summary>
        private void HandleConferenceReleasedEvent(BSEvent<BS.ConferenceReleasedEvent> a_event)
        {
            try
            {
                var state = enumCallStates.Idle;

                FireOnCallIdle();

                var confChilds = string.Empty;

                foreach (var call in Line.SnapshotCallsWithFilter<BroadsoftCall>(except: this))
                {
                    confChilds += call.TrySetConferenceChildCall();
                }

                a_event.IsHandled = true;

                Trace.TRACE_Information(() => string.Format("{0}: confChilds={1}", state, confChilds));
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Refreshes the conference call's state from the PBX: Active gives Connected, Held gives
        /// OnHold, other states fire nothing. Child calls are re-evaluated against the participant
        /// list in any case, with a null state when the conference state was not mapped.
        /// </summary>
        private void HandleConferenceUpdatedEvent(BSEvent<BS.ConferenceUpdatedEvent> a_event)
        {
            try
            {
                var conference = a_event.Event.conference;

                enumCallStates? state = null;

                switch (conference.state)
                {
                    case BS.ConferenceState.Active:
                        state = enumCallStates.Connected;
                        break;
                    case BS.ConferenceState.Held:
                        state = enumCallStates.OnHold;
                        break;
                }

                if (state != null)
                {
                    // Conference flags are rebuilt from Conference alone, with capabilities from
                    // EvaluateCaps; earlier flags of the conference object are not carried over.
                    var flags = enumCallStateFlags.Conference;

                    flags = flags.EditFlags(EvaluateCaps(state.Value, flags),
                                            enumCallStateFlags.CapsMask,
                                            state);

                    var transferModes = EvaluateTransferModes(state.Value, flags);

                    FireOnCallState(stateNew: state,
                                    flagsNew: flags,
                                    transferModesNew: transferModes);
                }

                var confChilds = string.Empty;

                foreach (var call in Line.SnapshotCallsWithFilter<BroadsoftCall>(except: this))
                {
                    confChilds += call.TrySetConferenceChildCall(conference, state);
                }

                a_event.IsHandled = true;

                Trace.TRACE_Information(() => string.Format("{0}: confChilds={1}", state, confChilds));
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Like the updated handler, but a conference state that maps to neither Connected nor
        /// OnHold returns unhandled without touching child calls.
        /// </summary>
        private void HandleConferenceStartedEvent(BSEvent<BS.ConferenceStartedEvent> a_event)
        {
            try
            {
                var conference = a_event.Event.conference;

                var state = enumCallStates.Idle;

                switch (conference.state)
                {
                    case BS.ConferenceState.Active:
                        state = enumCallStates.Connected;
                        break;
                    case BS.ConferenceState.Held:
                        state = enumCallStates.OnHold;
                        break;
                }

                if (state == enumCallStates.Idle)
                {
                    return;
                }

                var flags = enumCallStateFlags.Conference;

                flags = flags.EditFlags(EvaluateCaps(state, flags),
                                        enumCallStateFlags.CapsMask,
                                        state);

                var transferModes = EvaluateTransferModes(state, flags);

                FireOnCallState(stateNew: state,
                                flagsNew: flags,
                                transferModesNew: transferModes);

                var confChilds = string.Empty;

                foreach (var call in Line.SnapshotCallsWithFilter<BroadsoftCall>(except: this))
                {
                    confChilds += call.TrySetConferenceChildCall(conference, state);
                }

                a_event.IsHandled = true;

                Trace.TRACE_Information(() => string.Format("{0}: confChilds={1}", state, confChilds));
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Retrieved always means Connected; the participant list is used to mark or unmark child
        /// calls and to pass the new state on to them.
        /// </summary>
        private void HandleConferenceRetrievedEvent(BSEvent<BS.ConferenceRetrievedEvent> a_event)
        {
            try
            {
                var conference = a_event.Event.conference;

                var state = enumCallStates.Connected;

                var flags = enumCallStateFlags.Conference;

                flags = flags.EditFlags(EvaluateCaps(state, flags),
                                        enumCallStateFlags.CapsMask,
                                        state);

                var transferModes = EvaluateTransferModes(state, flags);

                FireOnCallState(stateNew: state,
                                flagsNew: flags,
                                transferModesNew: transferModes);

                var confChilds = string.Empty;

                foreach (var call in Line.SnapshotCallsWithFilter<BroadsoftCall>(except: this))
                {
                    confChilds += call.TrySetConferenceChildCall(conference, state);
                }

                a_event.IsHandled = true;

                Trace.TRACE_Information(() => string.Format("{0}: confChilds={1}", state, confChilds));
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Held always means OnHold; participating child calls that are Connected or OnHold take
        /// the same state.
        /// </summary>
        private void HandleConferenceHeldEvent(BSEvent<BS.ConferenceHeldEvent> a_event)
        {
            try
            {
                var conference = a_event.Event.conference;

                var state = enumCallStates.OnHold;

                var flags = enumCallStateFlags.Conference;

                flags = flags.EditFlags(EvaluateCaps(state, flags),
                                        enumCallStateFlags.CapsMask,
                                        state);

                var transferModes = EvaluateTransferModes(state, flags);

                FireOnCallState(stateNew: state,
                                flagsNew: flags,
                                transferModesNew: transferModes);

                var confChilds = string.Empty;

                foreach (var call in Line.SnapshotCallsWithFilter<BroadsoftCall>(except: this))
                {
                    confChilds += call.TrySetConferenceChildCall(conference, state);
                }

                a_event.IsHandled = true;

                Trace.TRACE_Information(() => string.Format("{0}: confChilds={1}", state, confChilds));
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Mute and deaf changes of participants reach these handlers but change nothing and stay
        /// unhandled.
        /// </summary>
        private void HandleConferenceCallUnMutedEvent(BSEvent<BS.ConferenceCallUnMutedEvent> a_event)
        {
        }

        private void HandleConferenceCallMutedEvent(BSEvent<BS.ConferenceCallMutedEvent> a_event)
        {
        }

        private void HandleConferenceCallMadeUnDeafEvent(BSEvent<BS.ConferenceCallMadeUnDeafEvent> a_event)
        {
        }

        private void HandleConferenceCallMadeDeafEvent(BSEvent<BS.ConferenceCallMadeDeafEvent> a_event)
        {
        }

        /// <summary>
        /// Announces each tracking id value once. Example: BSInit queued T1; the first event with
        /// extTrackingId T1 finds it equal to BSTrackingId, so nothing is re-queued, TryRemove
        /// takes T1 and TrackingID is fired. Later events with T1 fire nothing, and an event with
        /// T2 queues and fires T2.
        /// </summary>
        private void UpdateCall(BS.Call a_call)
        {
            if (!string.IsNullOrWhiteSpace(a_call.extTrackingId)
                && !string.Equals(BSTrackingId, a_call.extTrackingId))
            {
                BSTrackingId = a_call.extTrackingId;

                m_callUpdate.AddOrUpdate(CallUpdate.TrackingID,
                                         a_call.extTrackingId,
                                         (k, v) => a_call.extTrackingId);
            }

            // Runs on every call, so an id queued by BSInit is fired with the first event that
            // reaches UpdateCall, even when that event carries the same id or none.
            if (m_callUpdate.TryRemove(CallUpdate.TrackingID, out object o))
            {
                FireOnCallInfo(enumCallInfo.TrackingID, o);
            }
        }

        /// <summary>
        /// Classifies the partner as network or internal. The PBX call type gives a first answer:
        /// Group and Enterprise give None; Network, Emergency and Repair give Network; other types
        /// give none. A classification of the partner number by the line's number service, cached
        /// per URI, overrides it. Returns null when there is no remote party or neither source
        /// answers.
        /// </summary>
        private enumCallStateFlags? EvaluateOrigin(BS.Call a_call,
                                                   enumCallStateFlags a_flags)
        {
            if (a_call.remoteParty is null)
            {
                return null;
            }

            var result = default(enumCallStateFlags?);

            if (a_call.remoteParty.callTypeSpecified)
            {
                switch (a_call.remoteParty.callType)
                {
                    case BS.CallType.CityWideCentrex:
                    case BS.CallType.PrivateDialPlan:
                    case BS.CallType.Unknown:
                    case BS.CallType.Error:
                        break;
                    case BS.CallType.Group:
                    case BS.CallType.Enterprise:
                        result = enumCallStateFlags.None;
                        break;
                    case BS.CallType.Network:
                    case BS.CallType.Emergency:
                    case BS.CallType.Repair:
                        result = enumCallStateFlags.Network;
                        break;
                }
            }

            try
            {
                var record = EvaluateNumber(enumCallNumbers.Partner, a_call.remoteParty.address, a_call.remoteParty.userId);

                if (record != null)
                {
                    // The number service is asked only when the partner URI differs from the
                    // cached one and is not the line's own extension, so repeated events for the
                    // same partner reuse the cached result. Example: call type Group gives None,
                    // but PhoneToDisplay and IsExternal classify the number as external, so
                    // Network is returned.
                    if (record.Value.uri != m_currentPartnerOriginUri?.Item1
                        && !record.Value.internExtn)
                    {
                        if (!string.IsNullOrEmpty(record.Value.uri.Number))
                        {
                            enumCallStateFlags? flagsTemp = null;

                            var service = Line.CnoService;

                            if (service != null)
                            {
                                var extension = service.PhoneToDisplay(record.Value.uri.Number, a_flags.HasFlag(enumCallStateFlags.Incoming));

                                if (service.IsExternal(extension))
                                {
                                    flagsTemp = enumCallStateFlags.Network;
                                }
                                else
                                {
                                    flagsTemp = enumCallStateFlags.None;
                                }
                            }

                            m_currentPartnerOriginUri = Tuple.Create(record.Value.uri, flagsTemp);
                        }
                        else
                        {
                            // An empty partner number clears the cache, so the call-type result
                            // applies until a number arrives.
                            m_currentPartnerOriginUri = null;
                        }
                    }
                }

                // The cached classification wins whenever it is non-null; with no number service
                // Item2 is null and the call-type result stands.
                result = m_currentPartnerOriginUri?.Item2 ?? result;
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }

            return result;
        }

        /// <summary>
        /// Derives the transfer operations offered for a state and flag set, then masks them with
        /// the line property TransferModes so only modes enabled for the line survive. a_call is
        /// not used.
        /// </summary>
        private enumTransferModes? EvaluateTransferModes(enumCallStates a_state,
                                                         enumCallStateFlags a_flags,
                                                         BS.Call a_call = null)
        {
            var result = enumTransferModes.None;

            switch (a_state)
            {
                // Alerting calls can be diverted or sent to voicemail.
                case enumCallStates.OnAlerting:
                    {
                        result = enumTransferModes.Divert |
                                 enumTransferModes.ToVoiceMail;

                        break;
                    }
                // A dialling consultation call, with both VoIP and Consult set, can only be
                // swapped.
                case enumCallStates.Dialing:
                    {
                        if (a_flags.HasAllFlags(enumCallStateFlags.VoIP | enumCallStateFlags.Consult))
                        {
                            result = enumTransferModes.Swap;
                        }

                        break;
                    }
                // Connected: the conference master or conference object offers Conference, Park
                // and Consult, with Consult replaced by Consult_Transfer when another
                // non-conference call is on hold; a conference child offers Split. A plain call on
                // a conferencing line offers Consult_Transfer and Consult. Otherwise ToVoiceMail,
                // Conference, Park and Swap, plus Consult_Transfer and Consult for a consultation
                // call or Blind for a normal one.
                case enumCallStates.Connected:
                    {
                        if (a_flags.IsConferenceState()
                            || IsBSConference)
                        {
                            if (a_flags.IsConferenceMasterState()
                                || IsBSConference)
                            {
                                result = enumTransferModes.Conference |
                                         enumTransferModes.Park |
                                         enumTransferModes.Consult;

                                if (Line.FindFirstCall<BroadsoftCall>(
                                    c => !c.IsConferenceState()
                                    && c.State == enumCallStates.OnHold, except: this) != null)
                                {
                                    result |= enumTransferModes.Consult_Transfer;

                                    result &= ~enumTransferModes.Consult;
                                }
                            }
                            else
                            {
                                result = enumTransferModes.Split;
                            }
                        }
                        else if (Line.IsConferenceState())
                        {
                            result = enumTransferModes.Consult_Transfer |
                                     enumTransferModes.Consult;
                        }
                        else
                        {
                            result = enumTransferModes.ToVoiceMail |
                                     enumTransferModes.Conference |
                                     enumTransferModes.Park |
                                     enumTransferModes.Swap;

                            if (a_flags.HasAnyFlag(enumCallStateFlags.Consult))
                            {
                                result |= enumTransferModes.Consult_Transfer | enumTransferModes.Consult;
                            }
                            else
                            {
                                result |= enumTransferModes.Blind;
                            }
                        }

                        break;
                    }
                // OnHold: in a conference context the conference object offers Consult, and
                // Consult_Transfer is added when another non-conference call is connected; a held
                // non-conference call on a conferencing line offers Consult_Transfer. Outside
                // conferences a held call offers Swap, plus Consult_Transfer and Consult when it
                // carries Transfer and a connected consultation call exists.
                case enumCallStates.OnHold:
                    {
                        if (Line.IsConferenceState()
                            || IsBSConference)
                        {
                            if (a_flags.IsConferenceState())
                            {
                                if (IsBSConference)
                                {
                                    result = enumTransferModes.Consult;
                                }

                                if (Line.FindFirstCall<BroadsoftCall>(
                                    c => !c.IsConferenceState()
                                    && c.State == enumCallStates.Connected, except: this) != null)
                                {
                                    result |= enumTransferModes.Consult_Transfer;
                                }
                            }
                            else
                            {
                                result = enumTransferModes.Consult_Transfer;
                            }
                        }
                        else
                        {
                            result = enumTransferModes.Swap;

                            if (a_flags.HasAnyFlag(enumCallStateFlags.Transfer))
                            {
                                if (Line.FindFirstCall<BroadsoftCall>(
                                        c => c.IsConnectedConsultationState(), except: this
                                    ) != null)
                                {
                                    result |= enumTransferModes.Consult_Transfer | enumTransferModes.Consult;
                                }
                            }
                        }

                        break;
                    }
                default:
                    break;
            }

            // Example: a normal connected call yields ToVoiceMail, Conference, Park, Swap and
            // Blind; if TransferModes enables only Blind and Swap, the result is Blind and Swap.
            result &= Line.Properties["TransferModes"].GetValue<enumTransferModes>();

            return result;
        }

        /// <summary>
        /// Capabilities depend on the state alone: alerting calls can be picked up and dropped;
        /// held calls picked up; Collecting, Dialing, Connected, OnHookError and Redirected
        /// dropped; idle and other states get none.
        /// </summary>
        private enumCallStateFlags EvaluateCaps(enumCallStates a_state,
                                                  enumCallStateFlags a_flags,
                                                  BS.Call a_call = null)
        {
            switch (a_state)
            {
                case enumCallStates.OnAlerting:
                    return enumCallStateFlags.CapPickup |
                           enumCallStateFlags.CapDrop;
                case enumCallStates.Collecting:
                case enumCallStates.Dialing:
                case enumCallStates.Connected:
                case enumCallStates.OnHookError:
                case enumCallStates.Redirected:
                    return enumCallStateFlags.CapDrop;
                case enumCallStates.OnHold:
                    return enumCallStateFlags.CapPickup;
            }

            return enumCallStateFlags.None;
        }

        /// <summary>
        /// The bits owned by EvaluateStateFlags; handlers pass this mask with its result so only
        /// consultation and conference bits are replaced.
        /// </summary>
        private static readonly enumCallStateFlags StateFlagsMask = enumCallStateFlags.Transfer | enumCallStateFlags.Consult | enumCallStateFlags.Conference | enumCallStateFlags.ConferenceChild;

        /// <summary>
        /// Computes consultation and conference bits for a target state and, as a side effect,
        /// marks or resets the matching partner calls on the same line. The conference object
        /// always gets Conference.
        /// </summary>
        private enumCallStateFlags EvaluateStateFlags(enumCallStates a_state,
                                                      enumCallStateFlags a_flags,
                                                      BS.Call a_call = null)
        {
            if (IsBSConference)
            {
                return enumCallStateFlags.Conference;
            }

            switch (a_state)
            {
                // When the call ends: if it carries Transfer and another call is in consulted
                // state, the one call found in consultation state, or on a conferencing line, has
                // its consultation flags reset; if it carries Consult and another call is in a
                // consultation state, the consulted calls, or all calls on a conferencing line,
                // have Transfer reset. The incoming flags are returned unchanged.
                case enumCallStates.Idle:
                case enumCallStates.OnHookForced:
                    {
                        if (a_flags.HasFlag(enumCallStateFlags.Transfer)
                            && Line.FindFirstCall<BroadsoftCall>(c => c.IsConsultedState(), except: this) != null)
                        {
                            var other = Line.FindOneCall<BroadsoftCall>(c => c.IsConsultationState()
                                                                             || Line.IsConferenceState(), except: this);

                            other?.TryResetConsultationCall();
                        }
                        else if (a_flags.HasFlag(enumCallStateFlags.Consult))
                        {
                            if (Line.FindFirstCall<BroadsoftCall>(c => c.State.IsConsultationState(), except: this) != null)
                            {
                                Line.FindManyCalls<BroadsoftCall>(c => c.IsConsultedState()
                                                                       || Line.IsConferenceState(), except: this).ForEach(c => c.TryResetConsultedCall());
                            }
                        }

                        return a_flags;
                    }
                // Active-like states: the line's calls are offered TrySetConsultedCall, with this
                // call excluded through a_ignoreCall. If a held partner accepts, this call becomes
                // the Consult side unless conference state applies. When this call's state is
                // about to change, the marking is repeated with force after the event, so partners
                // recompute their transfer modes with this call's new state.
                case enumCallStates.Collecting:
                case enumCallStates.Dialing:
                case enumCallStates.Connected:
                case enumCallStates.OnHookError:
                    {
                        if (Line.SnapshotCallsWithFilter<BroadsoftCall>(c => c.TrySetConsultedCall(this, State != a_state)).Any())
                        {
                            if (State != a_state)
                            {
                                AddPostUpdateAction(() => Line.SnapshotCallsWithFilter<BroadsoftCall>(c => c.TrySetConsultedCall(this, true)));
                            }

                            if (!a_flags.IsConferenceState()
                                && !Line.IsConferenceState())
                            {
                                return enumCallStateFlags.Consult;
                            }
                        }

                        if (a_flags.IsConferenceState())
                        {
                            return a_flags;
                        }

                        break;
                    }
                // Held state mirrors the active case: connected partners become Consult calls and
                // this call becomes the Transfer side.
                case enumCallStates.OnHold:
                    {
                        if (Line.SnapshotCallsWithFilter<BroadsoftCall>(c => c.TrySetConsultationCall(this, State != a_state)).Any())
                        {
                            if (State != a_state)
                            {
                                AddPostUpdateAction(() => Line.SnapshotCallsWithFilter<BroadsoftCall>(c => c.TrySetConsultationCall(this, true)));
                            }

                            if (!a_flags.IsConferenceState()
                                && !Line.IsConferenceState())
                            {
                                return enumCallStateFlags.Transfer;
                            }
                        }

                        if (a_flags.IsConferenceState())
                        {
                            return a_flags;
                        }

                        break;
                    }
                // Redirected keeps the flags it is given; the remaining states yield no
                // consultation or conference bits.
                case enumCallStates.Redirected:
                    return a_flags;
            }

            return enumCallStateFlags.None;
        }

        /// <summary>
        /// Called on a partner by the call being evaluated; returns true when this call counts as
        /// the held side of a consultation. On a conferencing line its Transfer and Consult bits
        /// are reset and it counts only when on hold and not a conference child. Otherwise a
        /// consulted-state call without conference bits gets Transfer, fired again only when forced
        /// or missing.
        /// </summary>
        private bool TrySetConsultedCall(BroadsoftCall a_ignoreCall = null,
                                         bool a_force = false)
        {
            if (a_ignoreCall == this)
            {
                return false;
            }

            try
            {
                if (Line.IsConferenceState())
                {
                    _ = TryResetConsultedCall(a_ignoreCall);

                    return State == enumCallStates.OnHold && !this.IsConfChildState();
                }
                else if (State.IsConsultedState()
                    && !Flags.HasAnyFlag(enumCallStateFlags.Conference | enumCallStateFlags.ConferenceChild))
                {
                    if (a_force || !Flags.HasFlag(enumCallStateFlags.Transfer))
                    {
                        var flags = Flags.AddFlags(enumCallStateFlags.Transfer);

                        var transferModes = EvaluateTransferModes(State, flags);

                        FireOnCallState(flagsNew: flags, transferModesNew: transferModes);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Removes the consulted marking: on a conferencing line both Transfer and Consult are
        /// cleared, otherwise only Transfer on a consulted call. Returns true when flags were
        /// fired.
        /// </summary>
        private bool TryResetConsultedCall(BroadsoftCall a_ignoreCall = null)
        {
            if (a_ignoreCall == this)
            {
                return false;
            }

            try
            {
                if (Line.IsConferenceState())
                {
                    var flags = Flags.RemoveFlags(enumCallStateFlags.Transfer | enumCallStateFlags.Consult);

                    var transferModes = EvaluateTransferModes(State, flags);

                    FireOnCallState(flagsNew: flags, transferModesNew: transferModes);

                    return true;
                }
                else if (this.IsConsultedState())
                {
                    var flags = Flags.RemoveFlags(enumCallStateFlags.Transfer);

                    var transferModes = EvaluateTransferModes(State, flags);

                    FireOnCallState(flagsNew: flags, transferModesNew: transferModes);

                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Mirror of TrySetConsultedCall for the connected side. On a conferencing line it counts
        /// when Connected and not a conference child; otherwise Consult is added to a
        /// consultation-state call without conference bits.
        /// </summary>
        private bool TrySetConsultationCall(BroadsoftCall a_ignoreCall = null,
                                            bool a_force = false)
        {
            if (a_ignoreCall == this)
            {
                return false;
            }

            try
            {
                if (Line.IsConferenceState())
                {
                    _ = TryResetConsultationCall(a_ignoreCall);

                    return State == enumCallStates.Connected && !this.IsConfChildState();
                }
                else if (State.IsConsultationState()
                    && !Flags.HasAnyFlag(enumCallStateFlags.Conference | enumCallStateFlags.ConferenceChild))
                {
                    if (a_force || !Flags.HasFlag(enumCallStateFlags.Consult))
                    {
                        var flags = Flags.AddFlags(enumCallStateFlags.Consult);

                        var transferModes = EvaluateTransferModes(State, flags);

                        FireOnCallState(flagsNew: flags, transferModesNew: transferModes);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Mirror of TryResetConsultedCall: clears Consult on a consultation call, or both bits on
        /// a conferencing line.
        /// </summary>
        private bool TryResetConsultationCall(BroadsoftCall a_ignoreCall = null)
        {
            if (a_ignoreCall == this)
            {
                return false;
            }

            try
            {
                if (Line.IsConferenceState())
                {
                    var flags = Flags.RemoveFlags(enumCallStateFlags.Transfer | enumCallStateFlags.Consult);

                    var transferModes = EvaluateTransferModes(State, flags);

                    FireOnCallState(flagsNew: flags, transferModesNew: transferModes);

                    return true;
                }
                else if (this.IsConsultationState())
                {
                    var flags = Flags.RemoveFlags(enumCallStateFlags.Consult);

                    var transferModes = EvaluateTransferModes(State, flags);

                    FireOnCallState(flagsNew: flags, transferModesNew: transferModes);

                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Updates a call's conference child status from a participant list and returns one trace
        /// character: M conference object, _ ignored call, + newly marked child, S child given the
        /// conference state, Y child with refreshed transfer modes, - child flag removed, N no
        /// change, X error.
        /// </summary>
        private char TrySetConferenceChildCall(
            BS.Conference a_conference = null,
            enumCallStates? a_state = null,
            BroadsoftCall a_ignoreCall = null)
        {
            if (IsBSConference)
            {
                return 'M';
            }

            if (a_ignoreCall == this)
            {
                return '_';
            }

            try
            {
                if (a_conference?.conferenceParticipantList?.Any(x => IsEqualBSCallId(x.callId)) == true)
                {
                    // The conference state is passed on only to calls that are Connected or
                    // OnHold, so alerting or idle participants keep their own state.
                    if (a_state != null && !((State == enumCallStates.Connected) || (State == enumCallStates.OnHold)))
                    {
                        a_state = null;
                    }

                    if (!this.IsConferenceState())
                    {
                        var flags = Flags.AddFlags(enumCallStateFlags.ConferenceChild);

                        var transferModes = EvaluateTransferModes(a_state ?? State, flags);

                        FireOnCallState(stateNew: a_state, flagsNew: flags, transferModesNew: transferModes);

                        return '+';
                    }
                    else
                    {
                        if (a_state != null && State != a_state)
                        {
                            var transferModes = EvaluateTransferModes(a_state ?? State, Flags);

                            FireOnCallState(stateNew: a_state, transferModesNew: transferModes);

                            return 'S';
                        }
                        else
                        {
                            var transferModes = EvaluateTransferModes(a_state ?? State, Flags);

                            FireOnCallState(transferModesNew: transferModes);

                            return 'Y';
                        }
                    }
                }
                else if (this.IsConfChildState() && !((State == enumCallStates.Idle) || (State == enumCallStates.Redirected)))
                {
                    var flags = Flags.RemoveFlags(enumCallStateFlags.ConferenceChild);

                    var transferModes = EvaluateTransferModes(State, flags);

                    FireOnCallState(flagsNew: flags, transferModesNew: transferModes);

                    return '-';
                }

                return 'N';
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }

            return 'X';
        }

        /// <summary>
        /// Turns the reason of an incoming redirection into flags and the redirecting number:
        /// deflection gives Divert and Deflect, transfer gives Divert, forwarding reasons give
        /// Divert and Forward. Other or unspecified reasons return null, so the call is treated as
        /// not redirected.
        /// </summary>
        private (string number, string name, enumCallStateFlags reason)? EvaluateRedirection(BS.Redirection a_redirection)
        {
            if (a_redirection is null || !a_redirection.reasonSpecified)
            {
                return null;
            }

            enumCallStateFlags reasonFlags = enumCallStateFlags.None;

            switch (a_redirection.reason)
            {
                case BS.RedirectReason.deflection:
                    {
                        reasonFlags = enumCallStateFlags.Divert | enumCallStateFlags.Deflect;
                        break;
                    }
                case BS.RedirectReason.transfer:
                    {
                        reasonFlags = enumCallStateFlags.Divert;
                        break;
                    }
                case BS.RedirectReason.userbusy:
                case BS.RedirectReason.noanswer:
                case BS.RedirectReason.unavailable:
                case BS.RedirectReason.unconditional:
                case BS.RedirectReason.timeofday:
                case BS.RedirectReason.followme:
                case BS.RedirectReason.voicemail:
                    {
                        reasonFlags = enumCallStateFlags.Divert | enumCallStateFlags.Forward;
                        break;
                    }
                case BS.RedirectReason.huntgroup:
                    break;
                case BS.RedirectReason.callcenter:
                    break;
                case BS.RedirectReason.routepoint:
                    break;
                case BS.RedirectReason.unknown:
                    break;
            }

            if (reasonFlags == enumCallStateFlags.None)
            {
                return null;
            }

            // A party whose address yields no number still returns the reason flags, with null
            // number and name, so no dialled or redirecting number is fired for it.
            if (a_redirection.party != null)
            {
                var uri = a_redirection.party.address.ToUri();

                if (!string.IsNullOrWhiteSpace(uri?.Number))
                {
                    return (uri.Number, a_redirection.party.name, reasonFlags);
                }
            }

            return (null, null, reasonFlags);
        }

        /// <summary>
        /// A null call or remote party gives null, which means no change.
        /// </summary>
        private string UpdatePartnerNumber(BS.Call a_call)
        {
            return UpdateNumber(enumCallNumbers.Partner, a_call?.remoteParty);
        }

        private string UpdateNumber(enumCallNumbers a_type,
                                    BS.PartyInformation a_party,
                                    enumCallStateFlags? a_reason = null)
        {
            if (a_party is null)
            {
                return null;
            }

            // Blank names are set to null on the party object itself, so a blank name never counts
            // as a name change in UpdateNumber.
            if (string.IsNullOrWhiteSpace(a_party.name))
            {
                a_party.name = null;
            }

            return UpdateNumber(a_type,
                                a_party.address,
                                a_party.name,
                                a_party.userId,
                                a_reason);
        }

        /// <summary>
        /// Fires a number change for a_type when needed and returns the new number, string.Empty
        /// when the number was cleared, or null when nothing was fired. Numbers identified as the
        /// line's own extension are not fired, and a voicemail partner is named Voicemail.
        /// </summary>
        private string UpdateNumber(enumCallNumbers a_type,
                                    BS.Address a_address,
                                    string a_name = null,
                                    string a_userId = null,
                                    enumCallStateFlags? a_reason = null)
        {
            var record = EvaluateNumber(a_type, a_address, a_userId);

            if (record is null)
            {
                return null;
            }

            // An empty number clears an existing number, or is fired anyway when a reason is
            // given. Example: partner 200 known and the remote party now has no address, so the
            // partner number becomes empty and string.Empty is returned.
            if (string.IsNullOrEmpty(record.Value.uri.Number))
            {
                if (!string.IsNullOrEmpty(GetNumber(a_type))
                    || a_reason != null)
                {
                    if (a_type == enumCallNumbers.Partner)
                    {
                        m_currentPartnerNumberUri = null;
                    }

                    FireOnCallNumber(a_type, string.Empty, string.Empty, a_reason ?? enumCallStateFlags.None);

                    return string.Empty;
                }
            }

            if (record.Value.voiceMail)
            {
                a_name = "Voicemail";
            }

            // A change in number, or in a non-null name, triggers the event; a null name alone
            // never does.
            if (!string.Equals(GetNumber(a_type), record.Value.uri.Number)
                || (a_name != null && !string.Equals(GetName(a_type), a_name)))
            {
                if (!record.Value.internExtn)
                {
                    if (a_type == enumCallNumbers.Partner)
                    {
                        m_currentPartnerNumberUri = record.Value.uri;
                    }

                    FireOnCallNumber(a_type, record.Value.uri.Number, a_name, a_reason ?? enumCallStateFlags.None);

                    return record.Value.uri.Number;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves an address into a URI plus two markers: whether it is the line's own extension
        /// and whether it stands for voicemail. A missing address yields an empty extension URI
        /// rather than null. For the partner, null means skip this address: SIP and Tel URIs are
        /// dropped with PartnerNumber_IgnoreSip, or with PartnerNumber_PreferTel while an extension
        /// is shown.
        /// </summary>
        private (TelUri uri, bool internExtn, bool voiceMail)? EvaluateNumber(enumCallNumbers a_type,
                                                                              BS.Address a_address,
                                                                              string a_userId)
        {
            var uri = a_address.ToUri();
            if (uri is null)
            {
                return (new TelUri(string.Empty, TelUri.UriKind.Extension), false, false);
            }

            if (a_type == enumCallNumbers.Partner)
            {
                var uriOld = m_currentPartnerNumberUri;

                if (uri.IsAnyKind(TelUri.UriKind.Sip, TelUri.UriKind.Tel))
                {
                    if (Line.BSFlags.HasFlag(BSLineFlags.PartnerNumber_IgnoreSip))
                    {
                        return null;
                    }

                    if (uriOld?.IsAnyKind(TelUri.UriKind.Extension) == true
                        && Line.BSFlags.HasFlag(BSLineFlags.PartnerNumber_PreferTel))
                    {
                        return null;
                    }
                }
            }

            // Own-extension detection compares with the line property LineAddress0 through
            // TelServices.NumberEquals, using the line's number service.
            var internalExtn = TelServices.NumberEquals(uri.Number,
                                                        Line.Properties["LineAddress0"].GetValue<string>(),
                                                        Line.CnoService,
                                                        Trace);

            var voiceMail = false;

            if (internalExtn && a_type == enumCallNumbers.Partner)
            {
                var voicemailNumber = Line.Properties["BSVoiceMailNumber"].GetValue<string>();

                if (!string.IsNullOrWhiteSpace(InitialDestinationNumber) &&
                    !TelServices.NumberEquals(InitialDestinationNumber, Line.Properties["LineAddress0"].GetValue<string>(), Line.CnoService, Trace) &&
                    !TelServices.NumberEquals(InitialDestinationNumber, voicemailNumber, Line.CnoService, Trace))
                {
                    return (new TelUri(InitialDestinationNumber, TelUri.UriKind.Extension), false, false);
                }

                if (string.Equals(a_userId, Line.BSUserId))
                {
                    internalExtn = false;

                    if (!string.IsNullOrEmpty(voicemailNumber)
                        && Line.BSFlags.HasFlag(BSLineFlags.PartnerNumber_DetectVoiceMail))
                    {
                        voiceMail = true;
                        uri = new TelUri(voicemailNumber, TelUri.UriKind.Extension);
                    }
                }
            }

            return (uri, internalExtn, voiceMail);
        }

        /// <summary>
        /// Formats the trace suffix; a null number yields null, which string.Format renders as
        /// empty text.
        /// </summary>
        private static string TracePartnerNumberChanged(string a_number)
        {
            if (a_number is null)
            {
                return null;
            }
            else
            {
                return "PartnerNumber changed: " + a_number;
            }
        }

        /// <summary>
        /// Starts a conference automatically when two calls on the line are connected and no
        /// conference exists, after a settle delay. The first pass, from a post-update action,
        /// records both calls' LastEventIndexStateChange and schedules a second pass after
        /// Line.AutoStartConferenceDelay. The second pass conferences only if neither index moved,
        /// otherwise it restarts the delay.
        /// </summary>
        private void AutoStartConference(enumCallStates a_state, Tuple<int, int> a_eventIndex = null)
        {
            try
            {
                if (a_state != enumCallStates.Connected)
                {
                    // Cancellation is traced only on the delayed pass; the first pass returns
                    // silently.
                    if (a_eventIndex != null)
                    {
                        Trace.TRACE_Information(() => string.Format("Canceled: state={0}", a_state));
                    }
                    return;
                }

                if (!Line.BSFlags.HasFlag(BSLineFlags.AutoStartConference))
                {
                    return;
                }

                if (IsBSConference
                    || Flags.IsConferenceState()
                    || Line.IsConferenceState()
                    || Line.FindConferenceCall() != null)
                {
                    if (a_eventIndex != null)
                    {
                        Trace.TRACE_Information(() => "Canceled: existing conference");
                    }
                    return;
                }

                // The partner must be connected and not the conference object or a conference
                // call; FindOneCall picks it, excluding this call.
                var call = Line.FindOneCall<BroadsoftCall>(
                    c => c.State == enumCallStates.Connected
                         && !c.IsBSConference
                         && !c.IsConferenceState(), except: this);

                if (call is null)
                {
                    if (a_eventIndex != null)
                    {
                        Trace.TRACE_Information(() => "Canceled: second connected call not found");
                    }
                    return;
                }

                // Example: the first pass records (41, 37). If after the delay both calls still
                // have 41 and 37, Conference is called. If this call changed state at event 45 in
                // the meantime, the pair is dropped and a new delay with (45, 37) is scheduled.
                if (a_eventIndex != null)
                {
                    if (LastEventIndexStateChange != a_eventIndex.Item1
                        || call.LastEventIndexStateChange != a_eventIndex.Item2)
                    {
                        a_eventIndex = null;
                    }
                }

                if (a_eventIndex is null)
                {
                    a_eventIndex = Tuple.Create(LastEventIndexStateChange, call.LastEventIndexStateChange);

                    Trace.TRACE_Information(() => string.Format("Delayed... {0}", a_eventIndex));

                    // The continuation runs outside event dispatch and passes State as read when
                    // the delay ends, so a call that has left Connected cancels the start.
                    Task.Delay(Line.AutoStartConferenceDelay).ContinueWith(
                        (t) => AutoStartConference(State, a_eventIndex));
                }
                else
                {
                    Trace.TRACE_Information(() => string.Format("Pending...{0}", a_eventIndex));

                    // Uses the private overload without state verification, guid or async token,
                    // so no caller is notified of the outcome.
                    Conference(call, false);
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        /// <summary>
        /// Null actions are ignored; the queue is drained after the current event by
        /// ExecutePostUpdateActions.
        /// </summary>
        private void AddPostUpdateAction(Action a_action)
        {
            if (a_action is null)
            {
                return;
            }

            m_postUpdateActions.Add(a_action);
        }

        /// <summary>
        /// Runs and empties the queued actions. The list is copied and cleared under SyncRoot and
        /// the actions run outside the lock, so an action that queues another one adds it for the
        /// next drain rather than the running batch. An exception from one action is traced, and
        /// the rest of that batch does not run since the queue is already cleared.
        /// </summary>
        private void ExecutePostUpdateActions()
        {
            try
            {
                // The count check outside the lock only skips locking when nothing is queued.
                if (m_postUpdateActions.Count == 0)
                {
                    return;
                }

                var actions = default(List<Action>);

                lock (m_postUpdateActions.SyncRoot)
                {
                    actions = m_postUpdateActions.ToList();
                    m_postUpdateActions.Clear();
                }

                actions.ForEach(x => x());
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }

        #endregion
    }
}
