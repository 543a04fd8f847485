/*
 * Defines the argument objects that the FreeSWITCH client hands to its listeners, grouped by what
 * they report: the event-socket connection and its gateways, gateway configuration and publishing,
 * incoming calls on lines, and changes on individual call legs. Connection and gateway status
 * share one chain of types, so a gateway status is also a connection-status argument, with IsUp
 * and a session count of 0. Line and call-leg arguments are plain settable property bags filled by
 * the code that builds them. RTPQuality derives a verdict from the two figures of an RTCP report.
 */
using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    // ----- connection and node -----------------------------------------------------------------

    public class LegEventArgs : EventArgs
    {
        /// <summary>
        /// Base of the connection and gateway status arguments; LegControlMsg tells listeners which
        /// kind arrived.
        /// </summary>
        public LegEventArgs(LegControlMsg a_msg) { LegControlMsg = a_msg; }
        public LegControlMsg LegControlMsg { get; }
        /// <summary>
        /// Prints only the message kind; the status subclass adds its own fields.
        /// </summary>
        public override string ToString() => LegControlMsg.ToString();
    }

    /// <summary>The event-socket connection went up or down; SipSessionCount is the switch's session count.</summary>
    public class FreeSwitchStatusConnectionEventArgs : LegEventArgs
    {
        /// <summary>
        /// The message kind defaults to ConnectionStateChanged; the gateway subclass passes
        /// GatewayStatus instead.
        /// </summary>
        public FreeSwitchStatusConnectionEventArgs(bool a_isUp, int a_sipSessionCount, LegControlMsg a_msg = LegControlMsg.ConnectionStateChanged)
            : base(a_msg)
        {
            IsUp = a_isUp;
            SipSessionCount = a_sipSessionCount;
        }
        public bool IsUp { get; }
        public int SipSessionCount { get; }
        public override string ToString() => $"{LegControlMsg} IsUp:{IsUp} Sessions:{SipSessionCount}";
    }

    /// <summary>A gateway's state changed; a removed gateway asks its owner to finish stopping (and its B2BUA to go).</summary>
    public class FreeSwitchGatewayStatusEventArgs : FreeSwitchStatusConnectionEventArgs
    {
        public FreeSwitchGatewayStatusEventArgs(string a_gatewayName, bool a_isUp, bool a_downAndRequestDeinit)
            : base(a_isUp, 0, LegControlMsg.GatewayStatus)
        {
            GatewayName = a_gatewayName;
            // True asks the owner to finish removing the gateway and release its B2BUA; it is
            // stored independently of IsUp.
            GatewayDownAndRequestDeinitB2Bua = a_downAndRequestDeinit;
        }
        public string GatewayName { get; }
        public bool GatewayDownAndRequestDeinitB2Bua { get; }
    }

    // ----- gateways ----------------------------------------------------------------------------

    public class GatewayEventArgs : EventArgs
    {
        /// <summary>
        /// SequenceId is stored as given; nothing in these types orders or checks it.
        /// </summary>
        public GatewayEventArgs(GatewayControlMsg a_msg, long a_sequenceId) { Message = a_msg; SequenceId = a_sequenceId; }
        public GatewayControlMsg Message { get; }
        public long SequenceId { get; }
    }

    public class GatewayStatusEventArgs : GatewayEventArgs
    {
        /// <summary>
        /// Fixes the kind to Status.
        /// </summary>
        public GatewayStatusEventArgs(bool a_isUp, long a_seq) : base(GatewayControlMsg.Status, a_seq) { IsUp = a_isUp; }
        public bool IsUp { get; }
    }

    public class GatewayPublishEventArgs : GatewayEventArgs
    {
        /// <summary>
        /// Fixes the kind to GatewayPublish; IsUnpublish tells a withdrawal apart from a publish.
        /// </summary>
        public GatewayPublishEventArgs(bool a_isUnpublish, long a_seq) : base(GatewayControlMsg.GatewayPublish, a_seq) { IsUnpublish = a_isUnpublish; }
        public bool IsUnpublish { get; }
    }

    /// <summary>A configuration section was written by the module (ConfigurationWritten) or fetched by the switch (GatewayConfigurationReceived).</summary>
    public class GatewayConfigEventArgs : GatewayEventArgs
    {
        /// <summary>
        /// The kind is passed in, so one type serves both ConfigurationWritten and
        /// GatewayConfigurationReceived; ErrorMsg is stored beside Success without any check
        /// between them.
        /// </summary>
        public GatewayConfigEventArgs(GatewayControlMsg a_msg, long a_seq, enumConfigurationType a_type, ConfigurationAction a_action,
            string a_name, bool a_success, string a_errorMsg) : base(a_msg, a_seq)
        {
            Type = a_type; Action = a_action; Name = a_name; Success = a_success; ErrorMsg = a_errorMsg;
        }
        public enumConfigurationType Type { get; }
        public ConfigurationAction Action { get; }
        public string Name { get; }
        public bool Success { get; }
        public string ErrorMsg { get; }
    }

    // ----- lines -------------------------------------------------------------------------------

    public class LineBaseEventArgs : EventArgs
    {
        /// <summary>
        /// A null gateway name becomes an empty string, so GatewayName and ToString never show
        /// null.
        /// </summary>
        public LineBaseEventArgs(LineControlMsg a_msg, string a_gatewayName) { Message = a_msg; GatewayName = a_gatewayName ?? ""; }
        public LineControlMsg Message { get; }
        public string GatewayName { get; }
        public override string ToString() => $"{Message} Gateway:{GatewayName}";
    }

    /// <summary>
    /// Attached to LineCreateNewCallEventArgs; every value is set from outside after construction.
    /// </summary>
    public class LoopbackInfo
    {
        public bool LoopbackTypeA { get; set; }
        public bool LoopbackTypeB { get; set; }
        public string OriginalCallerUuid { get; set; }
        public string OtherLoopbackUuid { get; set; }
    }

    /// <summary>A call came in for a line: its leg, the leg the switch will ring next, and who calls.</summary>
    public class LineCreateNewCallEventArgs : LineBaseEventArgs
    {
        /// <summary>
        /// Always reported as LineControlMsg.Connected; all other fields are set after
        /// construction, so unset strings stay null.
        /// </summary>
        public LineCreateNewCallEventArgs(string a_gatewayName) : base(LineControlMsg.Connected, a_gatewayName) { }
        public string Uuid { get; set; }
        public string UuidLegA { get; set; }
        public string UuidLegB { get; set; }
        public string SipCallId { get; set; }
        public string SipFromNumber { get; set; }
        public string SourceAddress { get; set; }
        public string AlternativeFromNumber { get; set; }
        public bool IsLoopback { get; set; }
        public bool IsRoutedInternal { get; set; }
        public bool PartnerIsSoftphone { get; set; }
        public LoopbackInfo LoopbackInfo { get; set; }
        /// <summary>
        /// Example: a call on gateway "gw1" with Uuid "u1", UuidLegB "u2" and SipFromNumber "100"
        /// prints as "Connected Gateway:gw1 Uuid:u1 B:u2 From:100".
        /// </summary>
        public override string ToString() => $"{base.ToString()} Uuid:{Uuid} B:{UuidLegB} From:{SipFromNumber}";
    }

    public class LineConfigEventArgs : LineBaseEventArgs
    {
        /// <summary>
        /// The kind is always Config; Type tells which section the result is about.
        /// </summary>
        public LineConfigEventArgs(string a_gatewayName, enumConfigurationType a_type, bool a_success) : base(LineControlMsg.Config, a_gatewayName)
        {
            Type = a_type; Success = a_success;
        }
        public enumConfigurationType Type { get; }
        public bool Success { get; }
    }

    // ----- call legs ---------------------------------------------------------------------------

    /// <summary>The channel data of a leg, from the event's Caller-* / Other-Leg-* headers.</summary>
    public class LegInfo
    {
        /// <summary>
        /// All fields are settable, so a LegInfo may be only partly filled; ToString prints unset
        /// strings as empty.
        /// </summary>
        public string Uuid { get; set; }
        public CallDirection Direction { get; set; }
        public string CallerIDName { get; set; }
        public string CallerIDNumber { get; set; }
        public string CalleeIDName { get; set; }
        public string CalleeIDNumber { get; set; }
        public override string ToString() => $"{Uuid}({Direction} {CallerIDNumber}->{CalleeIDNumber})";
    }

    /// <summary>
    /// Lets code read the SIP Call-ID from create and update arguments without knowing which one it
    /// holds.
    /// </summary>
    public interface ISipCallId
    {
        string SipCallId { get; }
    }

    /// <summary>
    /// Common fields of every call-leg argument, all settable; CallLegMsg names the change while
    /// each subclass carries its details.
    /// </summary>
    public class CallLegEventArgs : EventArgs
    {
        public CallLegMsg CallLegMsg { get; set; }
        public LegInfo LegInfo { get; set; }
        public LegInfo LegInfoOther { get; set; }
        public bool IsLoopback { get; set; }
        public bool RoutedInternal { get; set; }
        public long Sequence { get; set; }
        /// <summary>
        /// LegInfo and LegInfoOther print through LegInfo.ToString, and an unset one prints as
        /// empty.
        /// </summary>
        public override string ToString() => $"{CallLegMsg} Leg:{LegInfo} Other:{LegInfoOther}";
    }

    /// <summary>
    /// Create arguments expose SipCallId through ISipCallId, alongside DiversionHeader and whether
    /// the other channel is a loopback.
    /// </summary>
    public class CallLegCreateEventArgs : CallLegEventArgs, ISipCallId
    {
        public string SipCallId { get; set; }
        public string DiversionHeader { get; set; }
        public bool OtherChannelIsLoopBack { get; set; }
    }

    public class CallLegBridgedEventArgs : CallLegEventArgs
    {
        public bool PartnerIsSoftphone { get; set; }
    }

    /// <summary>
    /// Update arguments also implement ISipCallId, so they share one Call-ID lookup with create
    /// arguments.
    /// </summary>
    public class CallLegUpdateEventArgs : CallLegEventArgs, ISipCallId
    {
        public string SipCallId { get; set; }
        /// <summary>"SEND" or "RECV", as the switch reports the update's direction.</summary>
        public string BridgeDirection { get; set; }
        public string PartnerUuid { get; set; }
        public string PartnerNumber { get; set; }
        public string FromNumber { get; set; }
        public string SentCallerIdNumber { get; set; }
        public bool IgnoreNumberUpdate { get; set; }
        public bool CallCenterAgentBridged { get; set; }
        public string CallCenterAgentUuid { get; set; }
        public string FmcNoOwnLeg { get; set; }
        public string FmcNoOtherLeg { get; set; }
        /// <summary>
        /// No initializer, so this stays null unless the builder sets it.
        /// </summary>
        public List<string> PostConsultationTransferNumbers { get; set; }
    }

    public class CallLegReplaceEventArgs : CallLegEventArgs
    {
        public string SipFromNumber { get; set; }
    }

    public class CallLegForwardingEventArgs : CallLegEventArgs
    {
        public string Destination { get; set; }
    }

    public class CallLegCALBERELInfoEventArgs : CallLegEventArgs
    {
        /// <summary>
        /// CALBERELMsg gives the sub-kind of this message next to the general CallLegMsg.
        /// </summary>
        public CallLegCALBERELMsg CALBERELMsg { get; set; }
        public string Gateway { get; set; }
        public string Destination { get; set; }
        public string DestinationNumber { get; set; }
    }

    /// <summary>
    /// Start and stop carry the same two fields, Function and IsMusicOnHold, in separate types.
    /// </summary>
    public class CallLegMediaBugStartEventArgs : CallLegEventArgs
    {
        public string Function { get; set; }
        public bool IsMusicOnHold { get; set; }
    }

    public class CallLegMediaBugStopEventArgs : CallLegEventArgs
    {
        public string Function { get; set; }
        public bool IsMusicOnHold { get; set; }
    }

    public class CallLegNoMediaEventArgs : CallLegEventArgs
    {
        /// <summary>
        /// Unsigned, so the duration cannot be negative.
        /// </summary>
        public uint NoMediaMs { get; set; }
    }

    public class CallLegRtcpMessageEventArgs : CallLegEventArgs
    {
        public int Jitter { get; set; }
        public int AvgPackageLost { get; set; }
        /// <summary>
        /// Builds a fresh RTPQuality on every call, so its State reflects the current Jitter and
        /// AvgPackageLost.
        /// </summary>
        public RTPQuality GetRtpQualityInfo() => new RTPQuality(Jitter, AvgPackageLost);
    }

    /// <summary>RTP quality of a leg from an RTCP report: jitter (ms) and average packet loss (%).</summary>
    public class RTPQuality
    {
        /// <summary>
        /// The constructor picks a state once, and it never changes afterwards.
        /// </summary>
        public enum enumState { OKAY, ERROR, FATAL }

        public RTPQuality(int a_jitter, int a_avgPackageLost)
        {
            Jitter = a_jitter;
            AvgPackageLost = a_avgPackageLost;
            // Negative values are checked first and give ERROR, then a loss of 100 or more gives
            // FATAL: (-1, 150) is ERROR, (20, 100) is FATAL and (20, 99) is OKAY; jitter alone
            // never leads to FATAL.
            State = a_jitter < 0 || a_avgPackageLost < 0 ? enumState.ERROR : a_avgPackageLost >= 100 ? enumState.FATAL : enumState.OKAY;
        }

        public enumState State { get; }
        public int Jitter { get; }
        public int AvgPackageLost { get; }
        /// <summary>
        /// Example: (20, 5) prints "RTP quality OKAY: jitter 20 ms, lost 5 %".
        /// </summary>
        public override string ToString() => $"RTP quality {State}: jitter {Jitter} ms, lost {AvgPackageLost} %";
    }
}
