/*
 * Carries every event a pbx, line or call reports in one argument type. TelEventKind says which
 * event it is, and only the fields that kind needs are filled; the others keep their defaults.
 * ToString turns an event into one log line that names the source and prints just the fields its
 * kind uses.
 */
using System;

namespace CALBEREL.Atlas.Telephony.PBX
{
    /// <summary>
    /// The kind decides which TelEventArgs fields mean anything. ToString formats Success through
    /// CallIdle each in its own way, and formats every conference kind through the default case
    /// with only Kind and Text.
    /// </summary>
    public enum TelEventKind
    {
        PbxState,
        LineState,
        LineError,
        LineFeature,
        Success,
        CallNewFailed,
        CallNew,
        CallState,
        CallNumber,
        CallInfo,
        CallIdle,
        ConferenceRoomState,
        ConferenceRoomData,
        ConferenceRoomClose,
        ConferenceMemberState,
        ConferenceMemberData,
        ConferenceMemberKicked,
        ConferenceMemberClose,
        ConferenceSecurityChanged,
    }

    /// <summary>One event a pbx, line or call reports to its owner (the server's pbx manager).</summary>
    public class TelEventArgs : EventArgs
    {
        public TelEventKind Kind { get; set; }
        public Line Line { get; set; }
        public ICall Call { get; set; }
        public Pbx.PbxState PbxState { get; set; }
        public enumLineStates LineState { get; set; }
        public enumCallStates CallState { get; set; }
        public enumCallStateFlags CallFlags { get; set; }
        public enumTransferModes TransferModes { get; set; }
        public enumFeatures Feature { get; set; }
        public enumFeatureStates FeatureState { get; set; }
        public enumTelErrors Error { get; set; }
        public enumCallNumbers NumberType { get; set; }
        public enumCallInfo Info { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public object Data { get; set; }
        public string Async { get; set; }
        public Guid Guid { get; set; }

        public override string ToString()
        {
            // The source is named by the most specific object that is set: a call wins over a
            // line, and with neither set the event is shown as coming from the pbx.
            var who = Call != null ? $"call {Call.Handle}" : Line != null ? $"line {Line.LineName}" : "pbx";
            switch (Kind)
            {
                case TelEventKind.PbxState: return $"{who}: PbxState {PbxState}";
                case TelEventKind.LineState: return $"{who}: LineState {LineState}";
                case TelEventKind.LineError: return $"{who}: Error {Error} {Text} (async={Async})";
                case TelEventKind.LineFeature: return $"{who}: Feature {Feature} {FeatureState} {Text}";
                case TelEventKind.Success: return $"{who}: Success (async={Async}, guid={Guid})";
                case TelEventKind.CallNewFailed: return $"{who}: CallNewFailed {Error} {Text} (async={Async}, guid={Guid})";
                case TelEventKind.CallNew: return $"{who}: CallNew guid={Guid}";
                case TelEventKind.CallState: return $"{who}: CallState {CallState} flags={CallFlags} modes={TransferModes}";
                case TelEventKind.CallNumber: return $"{who}: Number {NumberType} '{Number}' '{Name}' flags={CallFlags}";
                case TelEventKind.CallInfo: return $"{who}: Info {Info} {Data}";
                case TelEventKind.CallIdle: return $"{who}: Idle";
                // TrimEnd drops the trailing blank left by an empty or null Text, so a conference
                // event without text prints as just the source and the kind, e.g. 'pbx:
                // ConferenceRoomClose'.
                default: return $"{who}: {Kind} {Text}".TrimEnd();
            }
        }
    }
}
