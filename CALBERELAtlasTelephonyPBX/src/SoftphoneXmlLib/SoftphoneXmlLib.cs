// The data a softphone client and the line exchange as XML: operations (requests, responses, events on a call or the line)
// and the client's configuration (what it supports). Names with two spellings are the ones the callers use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Telephony.SoftphoneXmlLib
{
    public enum Action
    {
        A_INVALID, MakeCall, MessageError, Mute, Speaker, SDP, Refresh, SetAsConnected, SetAsDisconnected,
        A_SET_INITIAL_SDP, A_SET_EARLY_INITIAL_SDP, A_GET_ANSWERED_SDP, A_DROP_CALL,
        // The names the line's response handling (SetSoftphoneData) gives the requests whose answer it hands back: the
        // client's offer for a call, its answer for an incoming call (pickup), mute, speaker (the early SDP goes as an event, unanswered).
        AddConfserviceuser = MakeCall, DeleteConfserviceuser = A_SET_INITIAL_SDP, AddUserToConference = Speaker,
        RemoveUserFromConference = Mute,
    }

    public enum DataType { None, SDP, SoftphoneCommand, DT_NONE = None, DT_SDP = SDP }

    public enum Status { OK, ERROR, Enabled }

    public enum ConfigurationType { Video, FMCDeviceTypes, Slave, Enabled, KeepAliveEnabled, CanMute, CanSpeaker }

    public enum ConfigurationStatus { OFF, ON }

    internal static class Xml
    {
        internal static string Write(object a_obj)
        {
            var ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            using (var writer = new StringWriter())
            {
                using (var xml = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
                    new XmlSerializer(a_obj.GetType()).Serialize(xml, a_obj, ns);
                return writer.ToString();
            }
        }

        internal static T Read<T>(string a_xml) where T : class
        {
            try
            {
                using (var reader = new StringReader(a_xml ?? ""))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    /// <summary>One operation on a call (ID = the call's guid, empty for the line) for one client (ClientGuid, empty: any).</summary>
    [XmlRoot("operation")]
    public class OperationData
    {
        public OperationData() { }

        public OperationData(Guid a_id, DataType a_dataType, string a_data, Action a_action, Guid a_clientGuid,
            Status a_status = Status.OK, string a_errorMsg = null, string[] a_stunTurnUris = null)
        {
            ID = a_id;
            DataType = a_dataType;
            Data = a_data;
            Action = a_action;
            ClientGuid = a_clientGuid;
            Status = a_status;
            ErrorMsg = a_errorMsg;
            StunTurnUris = a_stunTurnUris;
        }

        [XmlAttribute("id")] public Guid ID { get; set; }
        [XmlAttribute("clientGuid")] public Guid ClientGuid { get; set; }
        [XmlAttribute("action")] public Action Action { get; set; }
        [XmlAttribute("dataType")] public DataType DataType { get; set; }
        [XmlAttribute("status")] public Status Status { get; set; }
        [XmlAttribute("errorMsg")] public string ErrorMsg { get; set; }
        [XmlElement("data")] public string Data { get; set; }
        [XmlElement("iceServer")] public string[] StunTurnUris { get; set; }

        public string Serialize() => Xml.Write(this);

        /// <summary>The operation read from XML, or null when it is none.</summary>
        public static OperationData Deserialize(string a_xml) => Xml.Read<OperationData>(a_xml);
    }

    /// <summary>A softphone client's configuration: its interface version (-1: unreadable) and what it supports.</summary>
    [XmlRoot("configuration")]
    public class ConfigurationData
    {
        public class Entry
        {
            [XmlAttribute("type")] public ConfigurationType Type { get; set; }
            [XmlAttribute("supported")] public bool Supported { get; set; }
            [XmlAttribute("status")] public ConfigurationStatus ConfigurationStatus { get; set; }
            [XmlText] public string Data { get; set; }
        }

        [XmlAttribute("interfaceVersion")] public int InterfaceVersion { get; set; } = -1;
        [XmlElement("entry")] public List<Entry> Entries { get; set; } = new List<Entry>();

        public static ConfigurationData Deserialize(string a_xml) => Xml.Read<ConfigurationData>(a_xml) ?? new ConfigurationData();
    }
}
