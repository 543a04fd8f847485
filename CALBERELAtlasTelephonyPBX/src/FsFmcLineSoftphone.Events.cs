/*
 * Handles softphone-side events for the FMC line, chiefly the B2BUA signal for a new incoming
 * call. For that signal it checks whether another call may start, removes any pre-call, builds the
 * call object, reads redirection data from a Diversion header and checks whether a softphone can
 * ring, either dropping the call or binding it to the SIP client and the XCC session. Drop events
 * are passed to the matching call, and changes to the set of softphone clients recompute the
 * line's in-service state. Feature events, requests and responses share one path: each gets a
 * fresh event id, is stored in m_eventQueue with a timestamp and its call, and is passed through
 * m_softphoneDataQueue to FmcPbx.OnSoftphoneDataEvent. A request with a callback is stored in
 * m_operations under a nonzero operation id, so a later response can carry that id back.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CALBEREL.Atlas.SipB2Bua;
using CALBEREL.Atlas.SipB2Bua.Events;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.Tasks;
using CALBEREL.Atlas.Telephony.SoftphoneXmlLib;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;

#endregion

namespace CALBEREL.Atlas.Telephony.PBX
{
  public partial class FsFmcLine : XccBaseLine
  {
    #region private: void EvtOnSoftphoneCall (B2BuaCallEventArgs a_evt)

    /// <summary>
    /// Only CallNew and CallDropped are acted on; other types fall through to default. Any
    /// exception is logged and swallowed, so one faulty event does not reach the caller that raised
    /// it.
    /// </summary>
    private void EvtOnSoftphoneCall(B2BuaCallEventArgs a_evt)
    {
      try
      {
        Log.Write(Log.FileInfo(), Log.Prio.Debug, "Event:[{0}]", a_evt);
        if (a_evt == null)
          return;

        switch (a_evt.Type)
        {
          #region case CalLNew:

          case EnumEventArgsType.CallNew:
          {
            if (!(a_evt is CallNewEventArgs newArgs))
            {
              Log.Write(Log.FileInfo(), Log.Prio.Error, "a_evt is not a CallNewEventArgs!");
              return;
            }

            VerifyInitialized();

            // Uuids holds leg B at index 0 and leg A at index 1; missing entries stay empty. With
            // a single uuid, uuidB is set and uuidA stays "".
            string uuidA = "";
            string uuidB = "";
            if (newArgs.Uuids != null &&
                newArgs.Uuids.Count() > 0)
            {
              uuidB = newArgs.Uuids[0];
              if (newArgs.Uuids.Count() > 1)
                uuidA = newArgs.Uuids[1];
            }

            // The snapshot is taken once, so the admission check and the later "other calls
            // present" flag passed to InitializeFmcCallObject see the same call list.
            List<FsFmcCallSoftphone> snapshotCalls = SnapshotSoftphoneCalls;
            FsFmcCallSoftphone       testCall      = null;

            bool                     isForbidden = false;
            // Admission trace: no calls means allowed; one test call means forbidden; one call in
            // Connected or Hold means allowed; one call in any other state (for example Offering)
            // means forbidden; two or more calls means forbidden.
            if (snapshotCalls.Count == 1)
            {
              testCall = snapshotCalls[0];
              if (testCall.IsTestcall)
              {
                isForbidden = true;
                Log.Write(Log.FileInfo(), Log.Prio.Warning, "Have test call. Second call is forbidden!");
              }
            }

            if (!isForbidden)
            {
              // The assignment inside the condition stores the "two or more calls" result. The
              // single-call state check runs only when that result is false.
              if (!(isForbidden = (snapshotCalls.Count >= 2)))
              {
                isForbidden = (snapshotCalls.Count == 1 && snapshotCalls[0].State != enumCallStates.Connected &&
                               snapshotCalls[0].State != enumCallStates.Hold);
              }

              if (isForbidden)
                Log.Write(Log.FileInfo(), Log.Prio.Warning, "Invalid multicall state. Droping new call!");
            }

            PreSoftphoneCall preSpCall;
            // Any pre-call registered under the leg A uuid is removed and deinitialized, even when
            // the new call is about to be dropped.
            if (PreSpCalls.TryRemove(uuidA, out preSpCall))
            {
              Log.Write(Log.FileInfo(), Log.Prio.Debug, "REMOVE pre softphone call");
              preSpCall.Deinit();
              preSpCall = null;
            }

            // The call object is created even for a forbidden call, so the drop callback has a
            // call on which to report Idle.
            FsFmcCallSoftphone call = (FsFmcCallSoftphone) CreateNewCall(newArgs.ID);
            call.AddFsCallFlags(enumFsFmcCallFlags.Incoming);
            // An anonymous caller is stored as an empty number.
            call.CallerNumber = (newArgs.From == StringHelper.AnonymousString) ? "" : newArgs.From;
            call.CalleeNumber = this.OneNumber;

            if (newArgs.UnknownHeaders != null && newArgs.UnknownHeaders.Count > 0)
            {
              // Takes the first header whose trimmed text starts with "Diversion:". The prefix is
              // cut after TrimStart, so leading whitespace before the header name is allowed.
              String diversionHeader = newArgs.UnknownHeaders.FirstOrDefault(
                                                                             (x) => x != null && x.Trim().StartsWith("Diversion:")
                                                                            );
              int diversionPrefixLen = ("Diversion:").Length;
              if (!string.IsNullOrEmpty(diversionHeader) && (diversionHeader.Length > diversionPrefixLen))
              {
                diversionHeader = diversionHeader.TrimStart().Substring(
                                                                        diversionPrefixLen,
                                                                        diversionHeader.TrimStart().Length - diversionPrefixLen
                                                                       );
                string divertingNumber, divertingName;
                if (this.GatewayPbx.TryGetInternalDiversionNumber(diversionHeader, out divertingNumber, out divertingName))
                {

                  // The diverting name is formatted to E.164 and compared with the global
                  // follow-me number. On a match no redirection data is set, so a diversion
                  // through that number is not shown as a redirect.
                  divertingName = this.GatewayPbx.GwCnoServiceClass.DisplayToDisplayFmt(divertingName, enumCallNumberFormat.e164);
                  if (divertingName != this.GatewayPbx.GlobalFollowMeNumberE164)
                  {
                    call.RedirectingName   = divertingNumber;
                    call.RedirectingNumber = divertingName;
                  }
                }
              }
            }

            // A forbidden call is initialized and dropped. The callback logs any error and always
            // fires Idle, and the break skips inbound setup completely.
            if (isForbidden)
            {
              call.InitializeFmcCallObject(false, false, false, null);
              SipClient.DropCall(
                                 (a_args) =>
                                 {
                                   Log.Write(Log.FileInfo(), Log.Prio.Debug,
                                             "B2BuaEventArgs: Sender:{0}, Type:{1}; Message:{2}",
                                             a_args.Sender, a_args.Type, a_args.Message);
                                   if (a_args.Type == EnumEventArgsType.Error)
                                     Log.Write(Log.FileInfo(), Log.Prio.Error, "{0}", a_args.Message);

                                   call.FireCallState(enumCallStates.Idle, FsFmcCallSoftphone.enumMediaStates.MS_UNKNOWN, false, false);
                                 },
                                 newArgs.ID);
              break;
            }

            // This reads the live call list, not the snapshot. When exactly one call is present,
            // keep-alives are switched off for every client, any earlier timer is cancelled, and
            // ringing availability is checked.
            if (SnapshotSoftphoneCalls.Count == 1)
            {
              foreach (SoftphoneClientData clientData in m_softphoneClients.Values)
                clientData.KeepAlive(false);

              DisableSpMobileCallTimer();
              TimeSpan? delay;
              if (!SoftphoneIsRingingTypeAvailable(true, out delay))
              {
                // If no softphone can ring yet but a delay is known, a one-shot timer re-checks
                // this call after that delay. With no delay the call is dropped as Busy, flagged
                // Failed and set to Idle.
                if (delay.HasValue)
                  m_spMobileCallTimer = new Timer(this.EvtOnSpMobileCallTimerElapsed, call, delay.Value, Timeout.InfiniteTimeSpan);
                else
                {
                  Log.Write(Log.FileInfo(), Log.Prio.Info, () => "Reject call because Softphone ist not available");
                  SipClient.DropCall(
                                     (a_args) =>
                                     {
                                       Log.Write(Log.FileInfo(), Log.Prio.Debug,
                                                 "B2BuaEventArgs: Sender:{0}, Type:{1}; Message:{2}",
                                                 a_args.Sender, a_args.Type, a_args.Message);
                                       if (a_args.Type == EnumEventArgsType.Error)
                                         Log.Write(Log.FileInfo(), Log.Prio.Error, "{0}", a_args.Message);

                                       call.AddFsCallFlags(enumFsFmcCallFlags.Incoming | enumFsFmcCallFlags.Failed);
                                       call.InitializeFmcCallObject(false, false, false, null);
                                       call.FireCallState(enumCallStates.Idle, FsFmcCallSoftphone.enumMediaStates.MS_UNKNOWN, false, false);
                                     },
                                     newArgs.ID,
                                     EnumRejectCause.Busy);
                  break;
                }
              }
            }

            // From here the call is accepted: its inbound events are routed to call.EvtOnCall. A
            // test call and the new call point at each other through DependCall.
            SipClient.InitInboundCall(call.EvtOnCall, newArgs.ID);
            if (testCall != null)
            {
              call.DependCall     = testCall.Guid;
              testCall.DependCall = call.Guid;
            }

            call.SDP = newArgs.SDP;

            // Registration in the XCC session needs leg B. A missing leg A only logs a warning and
            // the call is still added; without leg B the call is not registered and XccSessionSet
            // stays unchanged.
            if (!string.IsNullOrEmpty(uuidB))
            {
              call.LegB = uuidB;
              call.LegA = uuidA;
              if (string.IsNullOrEmpty(call.LegA))
                Log.Write(Log.FileInfo(), Log.Prio.Warning, "Uuid LegA is empty!");

              call.XccSessionSet = true;
              this.XccPbx.XccSession.AddCall(new CallIds(call.LegB, call.LegA, newArgs.ID), call.EvtOnXccCallEvent);
            }
            else
            {
              Log.Write(Log.FileInfo(), Log.Prio.Error, "Uuid LegB is empty!");
            }

            // The second argument is true when other calls existed at snapshot time.
            call.InitializeFmcCallObject(true, snapshotCalls.Count > 0, false, null);

            break;
          }

          #endregion
          #region case CallDropped:

          case EnumEventArgsType.CallDropped:
          {
            CallDroppedEventArgs droppedArgs = a_evt as CallDroppedEventArgs;
            // The drop is forwarded to the call whose Guid equals the event ID; an unknown ID is
            // ignored.
            FsFmcCallSoftphone call = base.SnapshotCalls.Cast<FsFmcCallSoftphone>().ToList().FirstOrDefault(x => x.Guid == droppedArgs.ID);
            call?.EvtOnCall(a_evt);
            break;
          }

          #endregion
        default:
          {
            break;
          }
        }
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
      }
    }

    #endregion
    #region private: void EvtOnB2BuaServerCommonEvent (B2BuaEventArgs a_evt)

    private void EvtOnB2BuaServerCommonEvent(B2BuaEventArgs a_evt)
    {
    }

    #endregion
    #region private: void EvtOnConfigWrittenCompleted (object a_sender, EventArgs a_args)

    /// <summary>
    /// Acts only when B2BUA and softphone are enabled, the softphone is selected and no call is
    /// active. It then starts the SIP client with a delay, but only when m_userDirectory is set.
    /// </summary>
    private void EvtOnConfigWrittenCompleted(object a_sender, EventArgs a_args)
    {
      if (!FmcPbx.B2BuaEnabled ||
          !SoftphoneEnabled)
        return;

      if (SoftphoneSelected)
      {
        if (base.SnapshotCalls.Count > 0)
          return;

        Log.Write(Log.FileInfo(), Log.Prio.Info, "Setting softphone in service and fmc feature");

        if (m_userDirectory)
        {
          Log.Write(Log.FileInfo(), Log.Prio.Debug, () => "DelayedSipClientStart()");
          this.DelayedSipClientStart(m_userDirectory);
        }
      }
    }

    #endregion
    #region private: void EvtOnSpMobileCallTimerElapsed (object a_state)

    /// <summary>
    /// The timer is disabled first, so this check runs once per arming. The call is rejected as
    /// Busy only if it is still Offering and the availability re-check, made with false instead of
    /// true, still fails.
    /// </summary>
    private void EvtOnSpMobileCallTimerElapsed(object a_state)
    {
      try
      {
        DisableSpMobileCallTimer();
        FsFmcCallSoftphone call = a_state as FsFmcCallSoftphone;
        TimeSpan? delay;
        if (call != null &&
            call.CallState.State == enumCallStates.Offering &&
            !SoftphoneIsRingingTypeAvailable(false, out delay))
        {
          Log.Write(Log.FileInfo(), Log.Prio.Info, () => "Reject call because the Softphone-Mobile call-time has expired!");
          call.Reject(EnumRejectCause.Busy);
        }
        else
        {
          Log.Write(Log.FileInfo(), Log.Prio.Debug, () => "Nothing to do!");
        }
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
      }
    }

    #endregion

    #region bool SoftphoneIsPossibleClient (Guid a_guid, out string a_name, CheckFmcDeviceTypes? a_checkFmcDeviceTypes = null, bool a_onlyEnabled = true)

    /// <summary>
    /// Returns false with a null name for an empty guid or an unknown client. A known client also
    /// fails when a_onlyEnabled is set and the client is disabled, or when requested device types
    /// are given and it lacks them. Otherwise returns true with the client's host name.
    /// </summary>
    internal bool SoftphoneIsPossibleClient (Guid a_guid, out string a_name, CheckFmcDeviceTypes? a_checkFmcDeviceTypes = null, bool a_onlyEnabled = true)
    {
      bool isPossibleClient = false;
      a_name = null;

      if (a_guid == Guid.Empty)
        return isPossibleClient;

      SoftphoneClientData softphoneClientData;
      if (m_softphoneClients.TryGetValue(a_guid, out softphoneClientData))
      {
        if (a_onlyEnabled && !softphoneClientData.ClientIsEnabled)
          return isPossibleClient;

        if (a_checkFmcDeviceTypes.HasValue)
        {
          if (!softphoneClientData.ClientIsEnabledAndHasFmcDeviceTypes(FmcDeviceFlags, a_checkFmcDeviceTypes.Value, false))
            return isPossibleClient;
        }

        a_name = softphoneClientData.HostName;
        return true;
      }

      return isPossibleClient;
    }

    #endregion
    #region private: void HandleSoftphoneClientsChanged ()

    /// <summary>
    /// The minimum interface version starts at 0 and is set by the first client, then lowered by
    /// any smaller one; versions 3, 2 and 4 give 2, and no clients give 0. Registered types are the
    /// union of all clients' types.
    /// </summary>
    private void HandleSoftphoneClientsChanged()
    {
      int minVersion = 0;
      bool ringingTypeIsEnabled = false;
      SoftphoneType registeredTypes = SoftphoneType.None;
      foreach (SoftphoneClientData cl in m_softphoneClients.Values)
      {
        if (minVersion == 0 || minVersion > cl.InterfaceVersion)
          minVersion = cl.InterfaceVersion;

        if (cl.ClientIsEnabledAndHasFmcDeviceTypes(FmcDeviceFlags, CheckFmcDeviceTypes.OutgoingOrIncomingCall, true))
          ringingTypeIsEnabled = true;

        // Add SoftphoneType to registered types ...
        registeredTypes |= cl.SoftphoneTypes;
      }

      this.SofthoneInterfaceVersionMin = minVersion;
      bool inService = this.SoftphoneInService;

      // Being in service needs at least one enabled client with incoming or outgoing call device
      // types, plus SoftphoneSelectedAck and SoftphoneEnabled.
      this.SoftphoneInService = ringingTypeIsEnabled && this.SoftphoneSelectedAck && this.SoftphoneEnabled;

      this.SoftphoneRegisteredTypes = registeredTypes;
      // The phone state is fired only on a change. A change to in-service reports InService only
      // if the SIP client is connected and SimpleState is in service; otherwise it reports
      // OutOfService.
      if (this.SoftphoneInService != inService)
      {
        if (this.SoftphoneInService)
        {
          if ((SipClient?.Connected ?? false) && this.SimpleState.IsInservice())
          {
            this.FireOnPhoneState(enumPhoneStates.InService);
            return;
          }
        }

        this.FireOnPhoneState(enumPhoneStates.OutOfService);
      }
    }
    #endregion

    #region private: long NewEventId
    private long NewEventId
    {
      get
      {
        // Zero is skipped. After the counter wraps from -1 to 0 the id moves on to 1, so an event
        // id is never 0.
        long id = Interlocked.Increment(ref m_eventId);
        if (id == 0)
          id = Interlocked.Increment(ref m_eventId);

        return id;
      }
    }
    #endregion
    #region private: long NewOperationId
    private long NewOperationId
    {
      get
      {
        // Zero is skipped here too, because operation id 0 marks "no operation" in requests and is
        // rejected by FirePhoneFeatureResponse.
        long id = Interlocked.Increment(ref m_oprationId);
        if (id == 0)
          id = Interlocked.Increment(ref m_oprationId);

        return id;
      }
    }
    #endregion
    #region private: async void FireOnSoftphoneData (long a_eventId, Tuple<Guid?, string, long, string, string> a_data)

    /// <summary>
    /// An async void method, so callers do not wait for it and cannot see its exceptions; they are
    /// caught and logged here. Nothing is sent when there are no softphone clients or no subscriber
    /// to OnSoftphoneDataEvent.
    /// </summary>
    private async void FireOnSoftphoneData(long a_eventId, Tuple<Guid?, string, long, string, string> a_data)
    {
      Stopwatch watch = null;
      try
      {
        if (this.m_softphoneClients.Count == 0)
          return;

        Action<Guid, long, Tuple<Guid?, string, long, string, string>> callback = FmcPbx.OnSoftphoneDataEvent;
        if (callback != null)
        {
          // The stopwatch covers queueing as well as the callback, so a warning above 5 seconds
          // can come from waiting behind earlier items.
          watch        = Stopwatch.StartNew();
          await m_softphoneDataQueue.EnqueueAction(() => callback.Invoke(this.LineGuid, a_eventId, a_data)).ConfigureAwait(false);
        }
      }
      catch (Exception ex)
      {
        Log.Write(Log.FileInfo(), ex);
      }

      if (watch != null)
      {
        watch.Stop();
        if (watch.Elapsed > TimeSpan.FromSeconds(5))
          Log.Write(Log.FileInfo(), Log.Prio.Warning, "OnSoftphoneDataEvent takes {0} seconds", watch.Elapsed.TotalSeconds);
      }
    }
    #endregion
    #region private: private static Guid? GetClientGuid(OperationData a_data)

    /// <summary>
    /// Maps a missing data object or an empty client guid to null rather than to Guid.Empty.
    /// </summary>
    private static Guid? GetClientGuid(OperationData a_data)
    {
      return ((a_data == null) || (a_data.ClientGuid == Guid.Empty))
        ? null
        : (Guid?) a_data.ClientGuid
          ;
    }

    #endregion
    #region internal: void FirePhoneFeatureEvent (FsFmcCallSoftphone a_call, OperationData a_data)

    /// <summary>
    /// Tuple fields are client guid, kind, operation id, format and payload. An event carries
    /// operation id 0 because no reply is expected, and it is stored in m_eventQueue before it is
    /// sent.
    /// </summary>
    internal void FirePhoneFeatureEvent(FsFmcCallSoftphone a_call, OperationData a_data)
    {
      long eventId = NewEventId;
      var args = new Tuple<Guid?, string, long, string, string>(
                                                                GetClientGuid(a_data),
                                                                "event",
                                                                0,
                                                                "xml",
                                                                a_data.Serialize());
      m_eventQueue.TryAdd(eventId, new Tuple<Tuple<Guid?, string, long, string, string>, DateTime, FsFmcCallSoftphone>(args, DateTime.UtcNow, a_call));
      a_call?.AddDiagnosticMesssage($"FireEvent: {a_data?.Action}, id={eventId} fired");

      this.FireOnSoftphoneData(eventId, args);
      // Clients with a minimum interface version of 2 or lower also get a line feature activation
      // carrying the event id. The count check matters because no clients gives a minimum of 0.
      if (this.SofthoneInterfaceVersionMin <= 2 &&
          this.m_softphoneClients.Count > 0)
      {
        this.FireOnLineFeature(enumFeatures.XpectPhoneFeature, enumFeatureStates.Activate, eventId);
      }
    }

    #endregion
    #region internal: void FirePhoneFeatureRequest (FsFmcCallSoftphone a_call, OperationData a_data, Action<FsFmcCallSoftphone.CallbackEventArgs> a_callBack = null)

    /// <summary>
    /// An operation id is taken only when a callback is given. Serialized data, time, callback and
    /// action are stored under it so the reply can be matched; without a callback the request
    /// carries 0.
    /// </summary>
    internal void FirePhoneFeatureRequest (FsFmcCallSoftphone a_call, OperationData a_data, Action<FsFmcCallSoftphone.CallbackEventArgs> a_callBack = null)
    {
      long eventId = this.NewEventId;
      long oprationId = 0;
      if (a_callBack != null)
      {
        oprationId = this.NewOperationId;
        m_operations.TryAdd(oprationId, Tuple.Create("request", "xml", a_data.Serialize(), DateTime.UtcNow, a_callBack, a_data.Action));
      }

      var args = new Tuple<Guid?, string, long, string, string>(
                                                                GetClientGuid(a_data),
                                                                "request",
                                                                oprationId,
                                                                "xml",
                                                                a_data.Serialize());
      this.m_eventQueue.TryAdd(eventId, new Tuple<Tuple<Guid?, string, long, string, string>, DateTime, FsFmcCallSoftphone>(args, DateTime.UtcNow, a_call));
      a_call?.AddDiagnosticMesssage($"FireRequest: {a_data.Action}, id={eventId} fired");

      this.FireOnSoftphoneData(eventId, args);
      if (this.SofthoneInterfaceVersionMin <= 2 &&
          this.m_softphoneClients.Count > 0)
      {
        this.FireOnLineFeature(enumFeatures.XpectPhoneFeature, enumFeatureStates.Activate, eventId);
      }
    }

    #endregion
    #region internal: void FirePhoneFeatureResponse (FsFmcCallSoftphone a_call, OperationData a_data, long a_operationId)

    /// <summary>
    /// A response must refer to a nonzero operation id. It gets its own event id, but the
    /// diagnostic message logs the operation id.
    /// </summary>
    internal void FirePhoneFeatureResponse(FsFmcCallSoftphone a_call, OperationData a_data, long a_operationId)
    {
      if (0 == a_operationId)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Error, $"Could not add invalid Operation {a_operationId}");
        return;
      }

      long id = NewEventId;
      var args = new Tuple<Guid?, string, long, string, string>(
                                                                GetClientGuid(a_data),
                                                                "response",
                                                                a_operationId,
                                                                "xml", a_data.Serialize());
      this.m_eventQueue.TryAdd(id, new Tuple<Tuple<Guid?, string, long, string, string>, DateTime, FsFmcCallSoftphone>(args, DateTime.UtcNow, a_call));
      a_call?.AddDiagnosticMesssage($"FireResponse: {a_data?.Action}, id={a_operationId} fired");

      this.FireOnSoftphoneData(id, args);
      if (this.SofthoneInterfaceVersionMin <= 2 &&
          this.m_softphoneClients.Count > 0)
      {
        this.FireOnLineFeature(enumFeatures.XpectPhoneFeature, enumFeatureStates.Activate, id);
      }
    }

    #endregion
  }
}
