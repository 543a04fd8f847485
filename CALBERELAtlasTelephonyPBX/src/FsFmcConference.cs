/*
 * Declares conference update modes and a Flags set of call-state bits. Each bit is a distinct
 * power of two from 1 to 8192, so several states combine in one value.
 */
using System;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;

using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;


namespace CALBEREL.Atlas.Telephony.PBX
{
	public enum FsConferenceUpdateMode
	{
		Empty,
		Members,
		Room
	}

	[Flags]
	internal enum enumFsFmcCallFlags
	{
		Empty = 0,
		Incoming = 1 << 0,
		Outgoing = 1 << 1,
		Consultation = 1 << 2,
		Consulted = 1 << 3,
		Handover = 1 << 4,
		HandoverAnswered = 1 << 5,
		HandoverConnected = 1 << 6,
		Conference = 1 << 7,
		ConferenceLegAConnected = 1 << 8,
		ConferenceLegBConnected = 1 << 9,
		RemoveConsultation = 1 << 10,
		ConferencePassive = 1 << 11,
		PickedUp = 1 << 12,
		Failed = 1 << 13
	}


}
