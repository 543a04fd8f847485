/*
 * Handles line events for this line and reformats caller numbers for display. OnLineEvent switches
 * on the event message. Connected either records a pending softphone call or builds an FsFmcCall
 * and registers its legs with the session. Fmc_Number reloads the user's number, follow-me and
 * extended settings, then re-announces line state and features. Fmc_Forwarding stores forwarding
 * data and reports the forwarding features, and Config reacts to user-directory initialization.
 * Much of the shared line state is changed under a TimedLock on SyncRoot, and OnLineEvent is also
 * registered for the redirecting id, so events for that address come back here.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using CALBEREL.Atlas.Telephony.F2B__.F2B;
using CALBEREL.Atlas.Telephony.FW_Events;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.CSTA_Monitor;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.GenServices;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.SIP_B2BUA;
using CALBEREL.Atlas.SipB2Bua;
using CALBEREL.Atlas.SipB2Bua.ToBe.Media_Statistics;
using CALBEREL.Atlas.SoftphoneXmlLib;
using CALBEREL.Atlas.Telephony.Xml.CfgFile;
using CALBEREL.Atlas.Telephony.XML;
using CALBEREL.Atlas.Xml.CfgFile.XSD;
using AtlasXmlSerializer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.Telephony.PBX
{
  /// <summary>
  /// Represents the AnyDevice line.
  /// </summary>
  public partial class FsFmcLine : XccBaseLine
  {
    /// <summary>
    /// Exceptions from any branch are caught by the outer catch and logged, never rethrown.
    /// telOptions is filled only by the Fmc_Forwarding branch.
    /// </summary>
    private void OnLineEvent(object a_source, LineBaseEventArgs a_evt)
    {
      TelOptions telOptions = new TelOptions();
      try
      {
        Log.Write(nameof (OnLineEvent), 1, 1, "Event:[{0}]", a_evt);
        switch (a_evt.Message)
        {
          case LineControlMsg.Connected:
            LineCreateNewCallEventArgs evt = a_evt as LineCreateNewCallEventArgs;
            this.VerifyInitialized();
            string callerNumber = "";
            // When the gateway property XccFromHeaderAsCLIP is true and the call is not a
            // loopback, the SIP From number becomes the caller number. Otherwise SourceAddress is
            // used.
            bool fromHeaderAsClip = (bool) ((Pbx) this.GatewayPbx).Properties["XccFromHeaderAsCLIP"].Value;
            if (fromHeaderAsClip && !evt.IsLoopback)
              callerNumber = evt.SipFromNumber;
            else
              callerNumber = evt.SourceAddress;
            // The number is lower-cased before the comparison, so an anonymous value in any letter
            // case becomes an empty caller number.
            if (callerNumber.ToLower() == StringHelper.AnonymousString)
              callerNumber = "";
            // If the resolved caller is the line's own number, the alternative From number
            // replaces it, but only when one is present.
            if (this.IsOwnNumber(callerNumber) && !string.IsNullOrEmpty(evt.AlternativeFromNumber))
              callerNumber = evt.AlternativeFromNumber;
            // The guid is created before the lock, so the pending softphone call and the FsFmcCall
            // below are keyed by the same id.
            Guid callGuid = Guid.NewGuid();
            using (TimedLock.Lock(this.SyncRoot))
            {
              // When the softphone is selected, every path inside this block returns, so no
              // FsFmcCall is created for the event.
              if (this.SoftphoneSelectedAck)
              {
                // Matching the stored leg A uuid makes a repeated Connected event for the same leg
                // return at once.
                if (!this.m_isFollowMeEnabled || this.m_tmpLegAUuid == evt.Uuid)
                  return;
                if (this.CountCalls > 0)
                {
                  try
                  {
                    // A call counts as existing if it is non-signal bridged and its
                    // LastCallDetails contain the event's leg A uuid, or if either of its legs
                    // equals the event uuid. An exception here, for example from the cast, is
                    // logged and the pending call is still created.
                    if (this.SnapshotCalls.Cast<FsFmcCallSoftphone>().ToList().FirstOrDefault(x =>
                    {
                      if (x.NoteNonSignalBridged && x.LastCallDetails != null && x.LastCallDetails.Contains(evt.UuidLegA))
                        return true;
                      if (x.LegB != evt.Uuid)
                        return x.LegA == evt.Uuid;
                      return true;
                    }) != null)
                    {
                      Log.Write(nameof (OnLineEvent), 1, 2, "Missed-Call: Call exists " + evt.Uuid, new object[0]);
                      return;
                    }
                  }
                  catch (Exception ex)
                  {
                    Log.Write(nameof (OnLineEvent), ex);
                  }
                }
                // Storing the uuid makes the check above reject any later event for this leg.
                this.m_tmpLegAUuid = evt.Uuid;
                PreSoftphoneCall preSoftphoneCall = new PreSoftphoneCall(this, evt.Uuid, callGuid, callerNumber, "");
                preSoftphoneCall.Init();
                Log.Write(nameof (OnLineEvent), 1, 2, "Missed-Call: ADDED CallIds to calls: legA->" + preSoftphoneCall.UuidLegA);
                return;
              }
              // Events from a gateway whose name ends in "_B2Bua" are ignored while the line has
              // no calls.
              if (((LineBaseEventArgs) evt).GatewayName.EndsWith("_B2Bua") && this.SnapshotCalls.Count == 0)
                return;
              if (evt.IsRoutedInternal && !this.SoftphoneSelectedAck)
              {
                List<CallAction> list;
                // Registers leg B under the same call guid and action only when exactly one entry
                // exists for the event uuid, so events for leg B reach the same handler.
                if (this.XccPbx.XccSession.TryGetEntriesByLegUuid(evt.Uuid, out list) && list.Count == 1)
                {
                  CallAction callAction = list.First();
                  this.XccPbx.XccSession.AddCall(new CallIds(evt.UuidLegB, null, new Guid?(callAction.CallGuid)), callAction.Action);
                }
              }
            }
            // This check runs outside the lock. If either the feature or follow-me is off, no call
            // object is created.
            if (this.m_fmcFeatureState != enumFeatureStates.Enabled || !this.m_isFollowMeEnabled)
            {
              Log.Write(nameof (OnLineEvent), 1, 2, "AnyDevice feature or FollowMe is disabled.");
              break;
            }
            if (this.FmcNumber != this.LineAddressE164)
              Log.Write(nameof (OnLineEvent), 1, 2, "Call routed to AnyDevice " + this.FmcNumber);
            FsFmcCall call = (FsFmcCall) this.CreateNewCall(callGuid);
            call.AddFsCallFlags(enumFsFmcCallFlags.Incoming);
            // There are three cases. A normal call takes both legs from the event, with a null leg
            // B turned into an empty string. A type A loopback uses the original caller as leg A,
            // keeps the loopback legs separately and marks the call as an agent call. Any other
            // loopback terminates the new call object and ends the branch.
            if (!evt.IsLoopback)
            {
              call.LegA = evt.Uuid;
              call.LegB = evt.UuidLegB ?? string.Empty;
            }
            else if (evt.LoopbackInfo.LoopbackTypeA)
            {
              call.LegA = evt.LoopbackInfo.OriginalCallerUuid;
              call.LoopbackLegA = evt.Uuid;
              call.LoopbackLegB = evt.LoopbackInfo.OtherLoopbackUuid;
              call.IsAgentCall = true;
            }
            else
            {
              Log.Write(nameof (OnLineEvent), 1, 4, string.Format("evt.Loopback.Type:A-'{0}|B-{1}' is not supported here!", evt.LoopbackInfo.LoopbackTypeA, evt.LoopbackInfo.LoopbackTypeB));
              call.TerminateCallObject(SessionControlError.Cancel, false);
              break;
            }
            call.SipCallIds.Add(evt.SipCallId);
            call.PartnerIsSoftphone = evt.PartnerIsSoftphone;
            // Both leg pairs are registered under the same call guid, so events from the real legs
            // or the loopback legs reach call.OnCallEvent.
            this.XccPbx.XccSession.AddCall(new CallIds(call.LegA, call.LegB, new Guid?(callGuid)), new Action<object, CallLegEventArgs>(call.OnCallEvent));
            if (evt.IsLoopback)
              this.XccPbx.XccSession.AddCall(new CallIds(call.LoopbackLegA, call.LoopbackLegB, new Guid?(callGuid)), new Action<object, CallLegEventArgs>(call.OnCallEvent));
            call.CallerNumber = callerNumber;
            // The callee is the OneNumber set by the last Fmc_Number event.
            call.CalleeNumber = this.OneNumber;
            call.InitializeFmcCallObject(FsFmcCall.FmcCallState.B_ESTABLISHING);
            call.IncrementCalls();
            break;
          case LineControlMsg.Fmc_Number:
            try
            {
              using (TimedLock.Lock(this.SyncRoot))
              {
                LineFmcNumberEventArgs evtNum = a_evt as LineFmcNumberEventArgs;
                enumFeatureStates state = enumFeatureStates.Disabled;
                if (this.FmcNumber != evtNum.FmcData.FmcUser.fmcNumber)
                  Log.Write(nameof (OnLineEvent), 1, 2, "AnyDevice number changed from " + this.FmcNumber + " to " + evtNum.FmcData.FmcUser.fmcNumber);
                // Every identity field is cleared before it is refilled. An inactive user, or one
                // with an empty fmcNumber, therefore leaves them empty and takes the else branch.
                FmcNumber = "";
                this.m_plainFmcNumber = null;
                OneNumber = "";
                DisplayName = "";
                // The old redirection id is kept so that its registration can be removed once the
                // new id is known.
                string previousRedirectionId = RedirectionId;
                RedirectionId = "";
                this.m_tag = evtNum.FmcData.FmcUser.tag;
                this.SoftphoneSelectedAck = evtNum.FmcData.FmcUser.isSoftphoneEnabled;
                this.m_isFollowMeEnabled = evtNum.FmcData.FmcUser.isFollowMeEnabled;
                this.m_extended?.Clear();
                if (evtNum.FmcData.FmcUser.isActive && !string.IsNullOrEmpty(evtNum.FmcData.FmcUser.fmcNumber))
                {
                  if (this.m_followMe != evtNum.FmcData.FmcUser.followMe)
                    Log.Write(nameof (OnLineEvent), 1, 2, string.Format("Follow Me changed from {0} to {1}", this.m_followMe, evtNum.FmcData.FmcUser.followMe));
                  this.m_followMe = evtNum.FmcData.FmcUser.followMe;
                  state = enumFeatureStates.Enabled;
                  // The line property UseRedirectingIdAsOneNumber chooses between the redirecting
                  // id and the From number as the OneNumber.
                  bool useRedirectingId = (bool) this.Properties["UseRedirectingIdAsOneNumber"].Value;
                  if (useRedirectingId)
                    OneNumber = evtNum.FmcData.FmcUser.redirectingId;
                  else
                    OneNumber = evtNum.FmcData.FmcUser.fromNumber;
                  DisplayName = evtNum.FmcData.FmcUser.fromName;
                  this.m_followMe = evtNum.FmcData.FmcUser.followMe;
                  this.m_extended = FsXmlLibOneNumber.FmcGwFmcUserParamArrayToDictionary(evtNum.FmcData.FmcUser.param);
                  string outboundFmcNumber;
                  // An OutboundFmcNumber entry in the extended parameters overrides fmcNumber.
                  // Without it, FmcNumber is the user's fmcNumber.
                  if (this.m_extended.Count > 0 && this.m_extended.TryGetValue("OutboundFmcNumber", out outboundFmcNumber))
                    FmcNumber = outboundFmcNumber;
                  else
                    FmcNumber = evtNum.FmcData.FmcUser.fmcNumber;
                  // TestCallNumbers is added only when the softphone is selected and the gateway
                  // property is non-empty.
                  if (this.SoftphoneSelectedAck && !string.IsNullOrEmpty((string) ((Pbx) this.GatewayPbx).Properties["XccTestCallNumbers"].Value))
                    this.m_extended.Add("TestCallNumbers", (string) ((Pbx) this.GatewayPbx).Properties["XccTestCallNumbers"].Value);
                  // An id that is also one of the line's own addresses stays registered for the line.
                  if (!string.IsNullOrEmpty(previousRedirectionId) && previousRedirectionId != evtNum.FmcData.FmcUser.redirectingId
                      && previousRedirectionId != LineAddress && previousRedirectionId != LineAddressE164)
                    this.XccPbx.XccSession.DeleteLine(this.GatewayPbx.SipProfileName + ";" + previousRedirectionId);
                  // The new id is registered under the key "<SipProfileName>;<id>", the same key
                  // format used for deletion, with OnLineEvent as handler.
                  RedirectionId = evtNum.FmcData.FmcUser.redirectingId;
                  if (!string.IsNullOrEmpty(RedirectionId))
                    this.XccPbx.XccSession.AddLine(this.GatewayPbx.SipProfileName + ";" + RedirectionId, new Action<object, LineBaseEventArgs>(this.OnLineEvent));
                  // EndLineStateChange runs in finally, so the bracket is closed even when a
                  // notification throws. Such exceptions are logged inside.
                  this.BeginLineStateChange();
                  try
                  {
                    this.HandleSoftphoneClientsChanged();
                    // With calls present, the current line state is re-sent. With none, RemoteIdle
                    // is sent only once the configuration is written or B2Bua is disabled.
                    // Otherwise no line state is fired.
                    if (this.SnapshotCalls.Count > 0)
                      this.FireOnLineState(new enumLineStates?(this.m_lineStates), false);
                    else if (this.FmcPbx.ConfigWrittenCompleted || !this.FmcPbx.B2BuaEnabled)
                      this.FireOnLineState(new enumLineStates?(enumLineStates.RemoteIdle), false);
                    // The FMC feature is announced only when the data or the user entry is flagged
                    // as changed.
                    if (evtNum.FmcData.changed || evtNum.FmcData.FmcUser.changed)
                      this.FireOnLineFeature(enumFeatures.FMC, state, this.GetFmcTelOptions().Options);
                    // Forwardings are re-sent here only after the first send, which is handled
                    // after the if/else below.
                    if (this.m_forwardings != null && !this.m_firstInitForwardings)
                      this.XccPbx.XccSession.LegControl.SendCalberelDbMessage(this.m_forwardings);
                    if (this.SoftphoneInService)
                    {
                      if (this.SipClient?.Connected == true && this.SimpleState.IsInservice())
                        this.FireOnPhoneState(enumPhoneStates.Idle);
                    }
                  }
                  catch (Exception ex)
                  {
                    Log.Write(nameof (OnLineEvent), ex);
                  }
                  finally
                  {
                    this.EndLineStateChange(true);
                  }
                }
                else
                {
                  // For an inactive user, follow-me steps down one level: Enabled becomes Disabled
                  // and Disabled becomes None. Any other value is kept. FMC is then reported with
                  // state Disabled, and the line as RemoteBusy.
                  this.BeginStateChange();
                  try
                  {
                    this.HandleSoftphoneClientsChanged();
                    switch (this.m_followMe)
                    {
                      case FollowMe.Disabled:
                        this.m_followMe = FollowMe.None;
                        break;
                      case FollowMe.Enabled:
                        this.m_followMe = FollowMe.Disabled;
                        break;
                    }
                    this.FireOnLineFeature(enumFeatures.FMC, state, this.GetFmcTelOptions().Options);
                    this.FireOnLineState(new enumLineStates?(enumLineStates.RemoteBusy), false);
                  }
                  finally
                  {
                    this.EndStateChange(true);
                  }
                }
                // The first forwarding send happens here once the feature is enabled. Clearing the
                // flag routes later Fmc_Number events to the re-send inside the active branch.
                if (state == enumFeatureStates.Enabled && this.m_forwardings != null && this.m_firstInitForwardings)
                {
                  this.m_firstInitForwardings = false;
                  this.XccPbx.XccSession.LegControl.SendCalberelDbMessage(this.m_forwardings);
                }
              }
              break;
            }
            catch (Exception ex)
            {
              // Only the exception message is logged, and the switch ends.
              Log.Write(nameof (OnLineEvent), 1, 4, ex.Message);
              break;
            }
          case LineControlMsg.Fmc_Forwarding:
            using (TimedLock.Lock(this.SyncRoot))
            {
              LineFmcForwardingEventArgs evtfmch = a_evt as LineFmcForwardingEventArgs;
              enumFeatureStates state = enumFeatureStates.Disabled;
              // Serializes the forwarding items into state and telOptions, which are used for the
              // FMC_fwd feature below.
              ForwardingHelper.GetFwdItems(evtfmch.ForwardData).Serialize(enumFeatures.Forwarding, ref state, ref telOptions);
              m_forwardings = evtfmch.ForwardData;
              if (!StoreForwarding())
                Log.Write(nameof (OnLineEvent), 1, 4, "Could not store forwarding data!");
              // Takes the first forwarding of type nonReachable, if there is one.
              FmcForwarding fFmcForwardings = (FmcForwarding) ((object[]) m_forwardings.Items).FirstOrDefault(x => ((FmcForwarding) x).type == ForwardingType.nonReachable);
              if (fFmcForwardings != null)
              {
                // FMC_na is reported as the opposite of that forwarding. An enabled non-reachable
                // forwarding gives FMC_na Disabled. Otherwise FMC_na is Enabled, and state is
                // forced to Disabled before FMC_fwd is fired.
                if (fFmcForwardings.state == ForwardState.enabled)
                {
                  this.FireOnLineFeature(enumFeatures.FMC_na, enumFeatureStates.Disabled);
                }
                else
                {
                  state = enumFeatureStates.Disabled;
                  this.FireOnLineFeature(enumFeatures.FMC_na, enumFeatureStates.Enabled);
                }
              }
              this.FireOnLineFeature(enumFeatures.FMC_fwd, state, telOptions.Options);
            }
            break;
          case LineControlMsg.Config:
            if (!(a_evt is LineConfigEventArgs configEvt))
            {
              Log.Write(nameof (OnLineEvent), 1, 4, "a_evt is not a LineConfigEventArgs object!");
              break;
            }
            // Only the user-directory configuration type is handled. Any other type is logged as
            // unsupported.
            if (configEvt.Type == enumConfigurationType.C4BFMCLine_USER_DIRECTORY)
            {
              if (configEvt.Success)
              {
                Log.Write(nameof (OnLineEvent), 1, 1, (Func<object>) (() => string.Format("UserDirectory initialized: SoftphoneSelected={0}", this.SoftphoneSelected)));
                // Marks the user directory as ready. The SIP client start is requested here only
                // if the configuration is already written.
                this.m_userDirectory = true;
                if (this.FmcPbx.ConfigWrittenCompleted)
                {
                  Log.Write(nameof (OnLineEvent), 1, 1, (Func<object>) (() => "DelayedSipClientStart()"));
                  this.DelayedSipClientStart(false);
                }
              }
              else
                Log.Write(nameof (OnLineEvent), 1, 4, "Error -> evt.Message:{0}", new object[1]
                {
                  ((LineBaseEventArgs) configEvt).Message
                });
            }
            else
              Log.Write(nameof (OnLineEvent), 1, 4, "evt.Type:{0} is not supported!", new object[1]
              {
                configEvt.Type
              });
            break;
        }
      }
      catch (Exception ex)
      {
        Log.Write(nameof (OnLineEvent), ex);
      }
    }

    /// <summary>
    /// A null number becomes empty. A format value of zero or less, or an empty number, returns the
    /// input unchanged. Otherwise the dialable number is converted to display form and then
    /// formatted: 1 uses country format, 2 uses national format and 3 uses national format cut to
    /// its first two characters. Any other positive value returns the input. On an exception, the
    /// value assigned so far is returned.
    /// </summary>
    private string GetClipNoScreeningNumber(string a_number)
    {
      Log.Write(nameof (GetClipNoScreeningNumber), 1, 1, "a_number:{0}; XccClipNoScreeningFormat:{1}", new object[2]
      {
        a_number,
        (int) ((Pbx) this.GatewayPbx).Properties["XccClipNoScreeningFormat"].Value
      });
      string result = a_number ?? "";
      try
      {
        if ((int) ((Pbx) this.GatewayPbx).Properties["XccClipNoScreeningFormat"].Value > 0 && !string.IsNullOrEmpty(a_number))
        {
          CnoServiceClass gwCnoServiceClass = this.GatewayPbx.GwCnoServiceClass;
          string displayNumber = gwCnoServiceClass.DialableToDisplay(a_number);
          Log.Write(nameof (GetClipNoScreeningNumber), 1, 1, "displayNr:{0};", displayNumber);
          switch ((int) ((Pbx) this.GatewayPbx).Properties["XccClipNoScreeningFormat"].Value)
          {
            case 1:
              result = gwCnoServiceClass.DisplayToDisplayFmt(displayNumber, enumCallNumberFormat.format_country);
              break;
            case 2:
            case 3:
              result = gwCnoServiceClass.DisplayToDisplayFmt(displayNumber, enumCallNumberFormat.format_national);
              if ((int) ((Pbx) this.GatewayPbx).Properties["XccClipNoScreeningFormat"].Value == 3 && result.Length > 2)
              {
                // A national result of 10 characters keeps only its first two. A result of 2
                // characters or fewer is returned whole.
                result = result.Remove(2);
                break;
              }
              break;
          }
        }
      }
      catch (Exception ex)
      {
        Log.Write(nameof (GetClipNoScreeningNumber), ex);
      }
      Log.Write(nameof (GetClipNoScreeningNumber), 1, 1, "result:{0};", result);
      return result;
    }
  }
}
