using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Events;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Xml;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XpTel3;
using XccLogFile = CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log;

namespace CALBEREL.Atlas.Telephony.PBX
{
  public class FsFmcCallBase : Call
  {
    protected bool    m_bypassMediaDisabled = false;
    protected int m_maxJitter = 0;
    protected int m_maxAvgPackageLost = 0;
    private bool? m_hasConferenceLine;
    protected enumCallStateFlags m_currentStateFlags = 0;
    protected TmpConferenceData m_conferenceData = null;
    private enumFsFmcCallFlags m_callFlags = 0;
    /// <summary>
    /// An empty list. Means no conference is going on. Otherwise it is a list with all uuids of the
    /// parties of the conference.
    /// </summary>
    internal List<string> m_confMemberUuids = null;
    private DateTime m_callTimeStarted = DateTime.UtcNow;
    /// <summary>
    /// Indicates if a logic call "has been opened" in the admin counter service or not.
    /// Only used during "IncrementCalls" and "DecrementCalls" to open or close a logic
    /// call. This are to avoid the usage of "Interlock" in both methods.
    /// </summary>
    private int m_incrementValue;

    internal enumCallStateFlags CurrentSignalingStateFlags { get { return m_currentStateFlags; } }

    /// <summary>
    /// Keeps only the state flag bits inside the 0x0FE0 mask and drops all others.
    /// </summary>
    protected enumCallStateFlags StateFlagsFixed { get { return this.m_currentStateFlags & (enumCallStateFlags)0x0FE0; } }

    internal string CallerNumber { get; set; }

    internal string CalleeNumber { get; set; }

    protected object OwnSyncRoot = new object();
    protected DateTime m_timestampCallQualityInfo = DateTime.Now;
    internal string CallerName = "_undef_";
    internal string CalleeName = "_undef_";
    internal string RedirectingNumber { get; set; } = string.Empty;
    internal string RedirectingName { get; set; } = string.Empty;
    internal enumFsFmcCallFlags CallFlags { get { return m_callFlags; } }
    /// <summary>
    /// "legA" is the used name, Actually i'ts the call-id/sip-call-id (Be- and incoming call - means the call-id of the incoming call)
    /// </summary>
    public string LegA { get; internal set; }
    /// <summary>
    /// "legB" is the used name, Actually i'ts the call-id/sip-call-id (Be- and incoming call - means the call-id of the incoming call)
    /// </summary>
    public string LegB { get; internal set; }
    /// <summary>
    /// "DependCall" is the Id of another fmc-call, which was opened before.
    /// If this call is direct a normal microsoft-call (like a alerting call) DependCall stays null
    /// </summary>
    public Guid? DependCall { get; internal set; }
    /// <summary>
    /// Which leg belongs to this side depends on direction: inbound uses LegB as its own leg,
    /// outbound uses LegA. OtherLeg is always the opposite one.
    /// </summary>
    public string OwnLeg
    {
      get { return IsInbound ? LegB : LegA; }
      set
      {
        if (IsInbound)
          LegB = value;
        else
          LegA = value;
      }
    }
    public string OtherLeg
    {
      get { return IsInbound ? LegA : LegB; }
      set
      {
        if (IsInbound)
          LegA = value;
        else
          LegB = value;
      }
    }
    public bool IsInbound => CallFlags.HasFlag(enumFsFmcCallFlags.Incoming);
    public bool IsFailed => CallFlags.HasFlag(enumFsFmcCallFlags.Failed);
    /// <summary>
    /// The partner is the caller on inbound calls and the callee on outbound calls.
    /// </summary>
    public string PartnerNumber
    {
      get { return this.IsInbound ? this.CallerNumber : this.CalleeNumber; }
      set
      {
        if (this.IsInbound)
          this.CallerNumber = value;
        else
          this.CalleeNumber = value;
      }
    }
    protected FsFmcLine FmcLine => this.Line as FsFmcLine;
    protected XccLineLog Log
    {
      get
      {
        var line = this.FmcLine;
        // If the line is not an FsFmcLine, a null log is returned, so logging calls never need a
        // null check.
        return line != null ? line.Log : XccLineLog.Null;
      }
    }
    internal List<string> ConfMemberUuids
    {
      get
      {
        // The list is created lazily under the lock, so callers never get null. An empty list
        // means no conference.
        using (TimedLock.Lock(this.SyncRoot))
        {
          if (this.m_confMemberUuids == null)
            this.m_confMemberUuids = new List<string>();
          return m_confMemberUuids;
        }
      }
      set
      {
        using (TimedLock.Lock(this.SyncRoot))
        {
          this.m_confMemberUuids = value;
        }
      }
    }
    internal bool IsInConsultation => ((CallFlags & enumFsFmcCallFlags.Consultation) != 0) || ((CallFlags & enumFsFmcCallFlags.Consulted) != 0);
    internal bool IsConsulted => (CallFlags & enumFsFmcCallFlags.Consulted) != 0;
    internal bool IsConsultation => (CallFlags & enumFsFmcCallFlags.Consultation) != 0;
    internal List<string> SipCallIds { get; } = new List<string>();
    internal bool IsAssisted { get; set; }
    /// <summary>
    /// All numbers, that the fmc gateway or the backend system uses for an fmc call
    /// </summary>
    private List<string> m_fmcNumbers = new List<string>();

    public FsFmcCallBase()
      : base()
    {
      this.LegA = this.LegB = null;
      this.DependCall = null;
      this.m_callTimeStarted = DateTime.UtcNow;
      this.IsAssisted = false;
    }

    protected DateTime CallTimeStarted => this.m_callTimeStarted;

    public override string ToString()
    {
      return string.Format("Partner:{0} Direction:{1}",
        this.IsInbound ? this.CallerNumber : this.CalleeNumber,
        this.IsInbound ? "Inbound" : "Outbound");
    }

    public void AddConfMemberUuid(string a_confMemberUuid)
    {
      // Null or empty uuids are ignored. Duplicates are not filtered.
      if (!string.IsNullOrEmpty(a_confMemberUuid))
        this.ConfMemberUuids.Add(a_confMemberUuid);
    }

    internal void AddFsCallFlags(enumFsFmcCallFlags a_flags)
    {
      // Flag changes are done under SyncRoot, because |= and &= are read-modify-write and could
      // lose concurrent updates.
      using (TimedLock.Lock(this.SyncRoot))
      {
        this.m_callFlags |= a_flags;
      }
    }

    internal void RemoveFsCallFlags(enumFsFmcCallFlags a_flags)
    {
      using (TimedLock.Lock(this.SyncRoot))
      {
        this.m_callFlags &= ~a_flags;
      }
    }

    /// <summary>
    /// Call "IncrementCalls" to tell the admin counter service, to increment the calls.
    /// </summary>
    protected internal void IncrementCalls()
    {
      // The compare-exchange from 0 to 1 lets only the first caller report the call, so repeated
      // calls never count it twice. It pairs with DecrementCalls, which only acts after a
      // successful increment.
      if (Interlocked.CompareExchange(ref this.m_incrementValue, 1, 0) == 0)
      {
        this.Log.Write(XccLogFile.FileInfo(),
          XccLogFile.Prio.Normal, $"{this} -> Increment Call");

        this.FmcLine?.GatewayPbx?.IncrementCalls();
      }
    }

    /// <summary>
    /// Call "DecrementCalls" to tell the admin counter service, to decrement the calls.
    /// </summary>
    protected internal void DecrementCalls()
    {
      // The call is only reported as ended if it was reported as started; moving 1 back to 0 means
      // a second decrement, or one without a prior increment, does nothing.
      if (Interlocked.CompareExchange(ref this.m_incrementValue, 0, 1) == 1)
      {
        this.Log.Write(XccLogFile.FileInfo(),
          XccLogFile.Prio.Normal, $"{this} -> Decrement Call");
        this.FmcLine?.GatewayPbx?.DecrementCalls();
      }
    }

    /// <summary>
    /// Check if a conference device exists.
    /// </summary>
    /// <returns></returns>
    protected bool HasConferenceLine()
    {
      try
      {
        // The result is cached after the first successful query, so the line is asked at most once
        // per call.
        if (!this.m_hasConferenceLine.HasValue)
          this.m_hasConferenceLine = FmcLine.HasConferenceLine();
      }
      catch (Exception ex)
      {
        // On failure the value falls back to false only if nothing was cached, so Value below is
        // always set.
        if (!this.m_hasConferenceLine.HasValue)
          this.m_hasConferenceLine = false;
        this.Log.Write(XccLogFile.FileInfo(), ex);
      }
      return this.m_hasConferenceLine.Value;
    }

    protected override void OnDeinit()
    {
      // Deinit always tries to decrement; because of the guard in DecrementCalls this is harmless
      // if IncrementCalls never ran.
      this.DecrementCalls();
      this.Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Normal, $"{this} deinitialized!");
    }

    internal virtual void EvtOnConferenceEvent(object a_sender, SessionConferenceEventArgs a_event)
    {
    }

    internal void OnAsyncCommonResponse(object a_source, AsyncCmd a_cmd)
    {
      if (a_cmd is null)
      {
        Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Error, "{0} \"a_asyncRequest\" may not be null!!!", this);
        return;
      }
    }

    protected void ProcessCallQualityInfo(RTPQuality a_args)
    {
      switch (a_args.State)
      {
        case RTPQuality.enumState.OKAY:
          if (m_maxJitter < a_args.Jitter)
          {
            m_maxJitter = a_args.Jitter;
          }
          if (m_maxAvgPackageLost < a_args.AvgPackageLost)
          {
            m_maxAvgPackageLost = a_args.AvgPackageLost;
          }
          // Quality values are collected as maxima and reported at most once every 5 seconds.
          // After each report the maxima and the timestamp are reset, so each report covers only
          // its own window.
          var ts = DateTime.Now.Subtract(m_timestampCallQualityInfo);
          ts = new TimeSpan(ts.Ticks);
          if (ts.TotalMilliseconds > 5000)
          {
            FmcLine.GatewayPbx.ChangeCallQualityInfo(m_maxJitter, m_maxAvgPackageLost);
            // Values above either configured border are logged as a warning, otherwise as normal.
            // Both properties must hold boxed ints, or the cast throws.
            if ((m_maxJitter > (int)FmcLine.Properties["XccCallQualitiyJitterLogBorder"].Value) || (m_maxAvgPackageLost > (int)FmcLine.Properties["XccCallQualitiyAvgPackageLostLogBorder"].Value))
            {
              Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Warning,
                  "{0} Jitter:{1}; Average Package Lost:{2}", this,
                  m_maxJitter, m_maxAvgPackageLost);
            }
            else
            {
              Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Normal,
                  "{0} Jitter:{1}; Average Package Lost:{2}", this,
                  m_maxJitter, m_maxAvgPackageLost);
            }
            m_maxJitter = 0;
            m_maxAvgPackageLost = 0;
            m_timestampCallQualityInfo = DateTime.Now;
          }
          break;
        case RTPQuality.enumState.FATAL:
          // FATAL is logged at normal priority, while ERROR below is logged as an error.
          Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Normal,
              a_args.ToString());
          break;
        case RTPQuality.enumState.ERROR:
          Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Error,
              a_args.ToString());
          break;
        default:
          Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Warning,
              a_args.ToString());
          break;
      }
    }

    internal void FireCallInfo(enumCallInfo a_info, object a_obj)
    {
      try
      {
        // Exceptions from event handlers are logged instead of passed to the caller.
        this.FireOnCallInfo(a_info, a_obj);
      }
      catch (Exception ex)
      {
        this.Log.Write(XccLogFile.FileInfo(), ex);
      }
    }

    protected string LogInfoForSupport(enumCallStates a_state = 0)
    {
      string dir = this.IsInbound ? "Inbound" : "Outbound";

      string callIdText = "";
      // Builds a filter such as "sip.Call-ID == a || sip.Call-ID == b" from all collected SIP call
      // ids. With no ids, the call-id part is left out.
      if (this.SipCallIds.Any())
      {
        callIdText = "sip.Call-ID == " + this.SipCallIds.First();
      }

      if (this.SipCallIds.Count > 1)
      {
        callIdText += this.SipCallIds.Skip(1).
          Aggregate(string.Empty, (callIds, callId) => callIds + " || sip.Call-ID == " + callId);
      }

      return $"partner:{PartnerNumber}, {dir} {(!string.IsNullOrEmpty(callIdText) ? " - " + callIdText : "")} - ";
    }

    /// <summary>
    /// This method has to be implemented and overwritten from from every call
    /// handler type. It should do the task to send the number information on the 
    /// correct line with the correct device.
    /// </summary>
    /// <param name="a_number"></param>
    protected virtual void FirePartnerNumber(string a_number)
    {
      // A null number is treated as empty, so IsExternal and the events never receive null.
      var number = a_number ?? string.Empty;

      // Check, if the callnumber is an external call. Only read and modify it,
      // if its NOT a transfer!
      var service = this.FmcLine.GatewayPbx.GwCnoServiceClass;
      var flags = this.m_currentStateFlags;
      // The XOR is true only when the number's external status and the External flag disagree. For
      // example, an external number with the flag cleared sets the flag, and an internal number
      // with the flag set clears it. When they already agree, no flags event is fired.
      if (service.IsExternal(number) ^ ((flags & enumCallStateFlags.External) != 0))
      {
        // Modify the flags, that the LCOS knows, it's an external call!
        if ((flags & enumCallStateFlags.External) != 0)
          flags &= ~enumCallStateFlags.External;
        else
          flags |= enumCallStateFlags.External;
        // The updated flags are stored before the state event fires, so handlers that read
        // CurrentSignalingStateFlags see the new value.
        this.m_currentStateFlags = flags;
        this.FireOnCallState(enumCallChange.Flags, null, flags);
      }
      // The partner number is always reported, with the flags that were just adjusted, even when
      // no flag changed.
      this.FireOnCallNumber(enumCallNumbers.Partner, number, flags);
    }

    protected bool IsFmcNumber(string a_number, string a_ownFmcNumber, string a_otherFmcNumber)
    {
      try
      {
        this.Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Normal,
            "Potential new partner number '{0}'!",
            a_number);
        // An empty candidate is never treated as a gateway number, and in that case the gateway
        // numbers are not added to the list.
        if (string.IsNullOrEmpty(a_number))
          return false;
        string[] arrayFmcNos = new[] { a_ownFmcNumber, a_otherFmcNumber };
        // E164 for number in format with leading "0" for comparison (workaround with removing leading "0" again. It works, but to total not clean).
        string e164_tmpNo = FmcLine.CnoService.PhoneToDisplayFmt(a_number, false);
        // E164 for number in format with leading "+49" for comparison (workaround with removing leading "0" again. It works, but to total not clean)
        string e164_tmpNoII = FmcLine.CnoService.PhoneToDisplayFmt(a_number, true);
        this.Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Normal,
            "Partner number '" + a_number + "' and converted partner number '" + e164_tmpNo + "' - version 2 '" + e164_tmpNoII + "'!");
        // First check against numbers learned from earlier calls, before the list is extended with
        // the given gateway numbers.
        if (this.m_fmcNumbers.Count > 0 && this.m_fmcNumbers.FirstOrDefault(x => x == a_number || x == e164_tmpNo || x == e164_tmpNoII) != null)
        {
          this.Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.High, "Ignore potential new partner number because it is a fmc number!");
          return true;
        }
        int i = 0;
        foreach (string bNo in arrayFmcNos)
        {
          if (!string.IsNullOrEmpty(bNo))
          {
            // Each gateway number is added in its raw form and in both display forms. Contains
            // keeps the list free of duplicates across repeated calls.
            if (!this.m_fmcNumbers.Contains(bNo))
              this.m_fmcNumbers.Add(bNo);
            ++i;
            string e164_tmpBNo = FmcLine.CnoService.PhoneToDisplayFmt(bNo, false);
            string e164_tmpBNoII = FmcLine.CnoService.PhoneToDisplayFmt(bNo, true);
            if (!this.m_fmcNumbers.Contains(e164_tmpBNo))
              this.m_fmcNumbers.Add(e164_tmpBNo);
            if (!this.m_fmcNumbers.Contains(e164_tmpBNoII))
              this.m_fmcNumbers.Add(e164_tmpBNoII);
            this.Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Normal,
                "FMC number '" + bNo + "' and converted FMC number '" + e164_tmpBNo + "' - version 2 '" + e164_tmpBNoII + "'!");
            XccBaseLine.FmcModifierFlags flags = (XccBaseLine.FmcModifierFlags)FmcLine.Pbx.Properties["XccFmcNoFlags"].Value;
            string tmpNo = bNo;
            // STRIP_NULL wins over ADD_NULL when both flags are set. With STRIP_NULL, "0301234"
            // becomes "301234"; a number without a leading "0" is then left unchanged, and
            // ADD_NULL is not applied to it either.
            if ((flags & XccBaseLine.FmcModifierFlags.STRIP_NULL) != 0 && bNo.StartsWith("0"))
            {
              tmpNo = bNo.Substring(1, bNo.Length - 1);
            }
            else if ((flags & XccBaseLine.FmcModifierFlags.ADD_NULL) != 0)
            {
              tmpNo = "0" + bNo;
            }
            e164_tmpBNo = FmcLine.CnoService.DisplayToDisplayFmt(tmpNo);
            this.Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Normal,
                "Converted FMC number version 3 '" + e164_tmpBNo + "'!");
            // Only the third form is checked for empty, because DisplayToDisplayFmt may return
            // nothing for a modified number.
            if (!string.IsNullOrEmpty(e164_tmpBNo) && !this.m_fmcNumbers.Contains(e164_tmpBNo))
              this.m_fmcNumbers.Add(e164_tmpBNo);
          }
        }
        // The same match is run again now that this call's gateway numbers and their variants are
        // in the list.
        if (this.m_fmcNumbers.Count > 0 && this.m_fmcNumbers.FirstOrDefault(x => x == a_number || x == e164_tmpNo || x == e164_tmpNoII) != null)
        {
          this.Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.High, "Ignore potential new partner number because it is a fmc number!");
          return true;
        }
      }
      catch (Exception ex)
      {
        // Any failure, including a missing property or service, is logged and treated as not being
        // a gateway number.
        this.Log.Write(XccLogFile.FileInfo(), ex);
      }
      return false;
    }

    protected void StartAssistedCallTimeout(Action a_handleTimeout)
    {
      // 15.10.2022: new mode - to "help human being", we can set back in a given time which
      // is a safty closing when the mcs is not answering.
      // This is the timeout after "legA-connected":
      int timeout = this.Line.Properties["AssistedCallTimeout"].GetValue<int>();
      // A timeout of zero or less turns the assisted-call timeout off.
      if (timeout > 0)
      {
        Task.Run(async () =>
        {
          try
          {
            await Task.Delay(TimeSpan.FromSeconds(timeout));

            // After the delay, the handler runs only if the call is still initialized, not held,
            // and neither connected nor ringing. A call that progressed in the meantime is left
            // alone.
            if (this.IsInitialized &&
              (this.Flags2 & enumCallStateFlags2.CallHeld) == 0 &&
              (State & (enumCallStates.Connected | enumCallStates.Ringing)) == enumCallStates.Null)
            {
              this.Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Normal,
                () => $"{this} -> Hangup(AssistedCallTimeout) after " +
                $"timeout {timeout}s of legA-Connected");
              a_handleTimeout?.Invoke();
            }
          }
          catch (Exception ex)
          {
            // Exceptions are caught inside the task because nothing awaits it; otherwise they
            // would go unobserved.
            this.Log.Write(XccLogFile.FileInfo(), XccLogFile.Prio.Normal, () => string.Format("{0} {1}", this, ex));
          }
        });
      }
    }


    protected class NewCallData
    {
      public string Destination { get; set; }
      public string LegA { get; set; }
      public string LegB { get; set; }

      /// <summary>
      /// The default constructor uses empty strings rather than null for all three fields.
      /// </summary>
      public NewCallData() : this("", "", "")
      {
      }

      public NewCallData(string a_dest, string a_legA, string a_legB)
      {
        this.Destination = a_dest;
        this.LegA = a_legA;
        this.LegB = a_legB;
      }
    }

    protected class TmpConferenceData
    {
      public string Async { get; private set; }
      public FsFmcCallBase Other { get; private set; }
      public Guid ConferenceGuid { get; private set; }
      public string Language { get; private set; }

      /// <summary>
      /// Indicates that the moderator is the softphone.
      /// </summary>
      public bool ModIsSoftphone { get; private set; }

      /// <summary>
      /// The default constructor leaves all fields unset: null references, an empty guid and no
      /// softphone moderator.
      /// </summary>
      public TmpConferenceData() : this(null, null, Guid.Empty, null, false)
      {
      }

      public TmpConferenceData(string a_async, FsFmcCallBase a_other, Guid a_conferenceGuid, string a_language, bool a_modIsSoftphone = false)
      {
        this.Async = a_async;
        this.Other = a_other;
        this.ConferenceGuid = a_conferenceGuid;
        this.Language = a_language;
        this.ModIsSoftphone = a_modIsSoftphone;
      }
    }

  }
}
