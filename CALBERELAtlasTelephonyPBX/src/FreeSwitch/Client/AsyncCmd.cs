using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    /// <summary>
    /// One call-control job: the legs it works on, the data for legs it creates, and its result. LegControl sends it as a
    /// background job (bgapi); the BACKGROUND_JOB event completes it and the callback is called with it.
    /// </summary>
    public class AsyncCmd
    {
        private readonly Action<object, AsyncCmd> m_callback;
        private enumAsyncCmdState m_state;

        public AsyncCmd(enumJobType a_jobType, string a_async, Action<object, AsyncCmd> a_callback)
        {
            JobType = a_jobType;
            Async = a_async;
            m_callback = a_callback;
            JobId = Guid.NewGuid();
            JobResult = enumJobResult.Pending;
        }

        public Guid JobId { get; private set; }
        public enumJobType JobType { get; private set; }
        public enumJobResult JobResult { get; private set; }
        public string JobMessage { get; private set; }
        public string Async { get; private set; }
        public object Extended { get; set; }

        public List<Guid> CallGuids { get; private set; } = new List<Guid>();
        public string LegA { get; private set; }
        public string LegB { get; private set; }
        public string LegC { get; private set; }
        public string Profile { get; private set; }
        public OriginateData LegAData { get; set; }
        public OriginateData LegCData { get; set; }
        public Dictionary<string, string> AddMemberLegs { get; set; }
        public List<string> DeleteObsoleteLegs { get; set; }
        public bool ReconnectAandB { get; set; }
        public bool BypassMediaChanged { get; private set; }
        public bool UndoBypassMedia { get; private set; }

        public void SetCallGuids(List<Guid> a_guids) => CallGuids = a_guids ?? new List<Guid>();
        public void SetLegA(string a_uuid) => LegA = a_uuid;
        public void SetLegB(string a_uuid) => LegB = a_uuid;
        public void SetLegC(string a_uuid) => LegC = a_uuid;
        public void SetProfile(string a_profile) => Profile = a_profile;
        public void SetDoBypassMedia() { BypassMediaChanged = true; UndoBypassMedia = false; }
        public void SetUndoBypassMedia() { BypassMediaChanged = true; UndoBypassMedia = true; }
        public bool HaveState(enumAsyncCmdState a_state) => (m_state & a_state) == a_state;
        internal void AddState(enumAsyncCmdState a_state) => m_state |= a_state;

        /// <summary>Sets the result once and calls the callback.</summary>
        internal void Complete(bool a_success, string a_message, object a_source)
        {
            lock (this)
            {
                if (JobResult != enumJobResult.Pending)
                    return;
                JobResult = a_success ? enumJobResult.Success : enumJobResult.Error;
                JobMessage = a_message;
            }
            m_callback?.Invoke(a_source, this);
        }

        public override string ToString() => $"AsyncCmd({JobType} Job:{JobId} A:{LegA} B:{LegB} C:{LegC} Result:{JobResult})";
    }

    /// <summary>Data for a leg to originate: where it goes, the caller-ID it shows and the uuid it gets.</summary>
    public class OriginateData
    {
        public OriginateData(string sipUri, string clip, string cpn, string callId, string cpnName)
        {
            Destination = sipUri;
            Clip = clip;
            CallerName = cpn;
            CallId = callId;
            CpnName = cpnName;
            if (!string.IsNullOrEmpty(cpnName) && cpnName.Contains("|"))
                PostConsultationTransferNumbers = cpnName;
        }

        public string Destination { get; set; }
        public string Clip { get; set; }
        public string CallerName { get; set; }
        public string CallId { get; set; }
        public string CpnName { get; set; }
        public string E164DestinationNo { get; set; }
        /// <summary>"first partner|second partner", kept on the channel for the number update after a transfer.</summary>
        public string PostConsultationTransferNumbers { get; set; }
    }

    /// <summary>The legs of one call and the call's guid, as registered with the session.</summary>
    public class CallIds
    {
        public CallIds(string a_legA, string a_legB, Guid? a_callGuid)
        {
            LegA = a_legA;
            LegB = a_legB;
            CallGuid = a_callGuid;
        }

        public string LegA { get; }
        public string LegB { get; }
        public Guid? CallGuid { get; }
    }

    /// <summary>A call registered on a leg: its guid and its event handler.</summary>
    public class CallAction
    {
        public CallAction(Guid a_callGuid, Action<object, CallLegEventArgs> a_action)
        {
            CallGuid = a_callGuid;
            Action = a_action;
        }

        public Guid CallGuid { get; }
        public Action<object, CallLegEventArgs> Action { get; internal set; }
    }

    /// <summary>A gateway (sofia profile) registered with the session: its event handler and its number handling.</summary>
    public partial class GatewayData
    {
        public GatewayData(Action<object, GatewayEventArgs> a_handler)
        {
            Handler = a_handler;
        }

        public Action<object, GatewayEventArgs> Handler { get; }
        /// <summary>Regular expression whose first group takes the diverting number out of an inbound leg's Diversion header.</summary>
        public string DiversionHeaderPattern { get; private set; }
        /// <summary>Prefix put in front of numbers that come in through this gateway.</summary>
        public string InPrefix { get; private set; }
    }

    /// <summary>The addresses a SIP gateway uses (for the satellite's firewall rules).</summary>
    public class SipGwNwInfoDto
    {
        public string LocalIp { get; set; }
        public string LocalPort { get; set; }
        public string RemoteIp { get; set; }
        public string RemotePort { get; set; }
        /// <summary>"udp" or "tcp".</summary>
        public string NwProtocolType { get; set; }
        public override string ToString() => $"{NwProtocolType} {LocalIp}:{LocalPort} -> {RemoteIp}:{RemotePort}";
    }
}
