/*
 * Models presence statuses. Each status has an id, flag bits, an icon and names per two-letter
 * language, and an appointment combines a field table with a time. AUPUserPresenceServices builds
 * one fixed list of six standard statuses with English and German names and exposes the list
 * together with the ids of four of them. The list and ids are static, so every service instance
 * returns the same objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace CALBEREL.Atlas.UserPresence
{
    public enum AUPStatusIcon
    {
        Generic,
        Available,
        Away,
        Busy,
        DoNotDisturb,
        Offline
    }

    /// <summary>
    /// Each status uses its own bit, so several can be combined and tested with &amp;.
    /// </summary>
    [Flags]
    public enum AUPStatusFlags
    {
        None = 0,
        StatusSignedOn = 1,
        StatusSignedOff = 2,
        StatusAway = 4,
        StatusBooked = 8,
        StatusDoNotDisturb = 16,
        StatusPause = 32
    }

    /// <summary>A period of an appointment; unlimited means "until changed".</summary>
    public class AUPPeriod
    {
        /// <summary>
        /// Spans DateTime.MinValue to DateTime.MaxValue; each access creates a new instance.
        /// </summary>
        public static AUPPeriod NewPeriodUnlimited => new AUPPeriod(DateTime.MinValue, DateTime.MaxValue);

        public AUPPeriod(DateTime a_start, DateTime a_end)
        {
            Start = a_start;
            End = a_end;
        }

        public DateTime Start { get; }
        public DateTime End { get; }
    }

    /// <summary>One presence status: its id, flags, icon and names by language.</summary>
    public class AUPAppointmentStatus
    {
        /// <summary>
        /// Keyed by two-letter language code; GetName relies on an "en" entry being present.
        /// </summary>
        private readonly Dictionary<string, string> m_names;

        public AUPAppointmentStatus(ATGuid a_statusGuid, AUPStatusFlags a_flags, AUPStatusIcon a_icon, int a_iconId, Dictionary<string, string> a_names)
        {
            StatusGuid = a_statusGuid;
            Flags = a_flags;
            Icon = a_icon;
            IconId = a_iconId;
            m_names = a_names;
        }

        public ATGuid StatusGuid { get; }
        public AUPStatusFlags Flags { get; }
        public AUPStatusIcon Icon { get; }
        public int IconId { get; }

        /// <summary>The name in a_culture's language, else the English name.</summary>
        public string GetName(CultureInfo a_culture)
        {
            // "de-AT" gives "de" and the German name, while "fr-FR" gives "fr" and falls back to
            // "en". A null culture uses the invariant culture, whose code "iv" is not a key here.
            // Without an "en" entry the fallback throws KeyNotFoundException.
            string language = (a_culture ?? CultureInfo.InvariantCulture).TwoLetterISOLanguageName;
            return m_names.TryGetValue(language, out string name) ? name : m_names["en"];
        }
    }

    public class AUPAppointmentStatusCollection : IEnumerable
    {
        private readonly List<AUPAppointmentStatus> m_items;

        /// <summary>
        /// The items are copied into a new list, so later changes to the source do not show here.
        /// </summary>
        public AUPAppointmentStatusCollection(IEnumerable<AUPAppointmentStatus> a_items) { m_items = new List<AUPAppointmentStatus>(a_items); }

        public int Count => m_items.Count;

        /// <summary>
        /// Non-generic enumeration: foreach yields object, so items must be cast to
        /// AUPAppointmentStatus.
        /// </summary>
        public IEnumerator GetEnumerator() => m_items.GetEnumerator();
    }

    /// <summary>An appointment (a presence status set for a time): the field table (STATUS_GUID, STATUS_NAME, ...) and its time.</summary>
    public class AUPAppointmentInfo
    {
        public AUPAppointmentInfo(Hashtable a_fields, DateTime a_time)
        {
            Fields = a_fields;
            Time = a_time;
        }

        public Hashtable Fields { get; }
        public DateTime Time { get; }
    }

    public interface IAUPUserPresenceServices
    {
        AUPAppointmentStatusCollection AppointmentStatusList { get; }
        ATGuid StdSignedOnStatusGuid { get; }
        ATGuid StdSignedOffStatusGuid { get; }
        ATGuid StdAwayStatusGuid { get; }
        ATGuid StdBookedStatusGuid { get; }
    }

    /// <summary>The server's standard presence statuses.</summary>
    public class AUPUserPresenceServices : IAUPUserPresenceServices
    {
        /// <summary>
        /// These ids appear both in s_list and in the Std...StatusGuid properties, which keeps the
        /// two in agreement.
        /// </summary>
        private static readonly ATGuid s_signedOn = new ATGuid("{6C0B2F71-1B3E-4C5A-9F0E-2D8E3C1A0001}");
        private static readonly ATGuid s_signedOff = new ATGuid("{6C0B2F71-1B3E-4C5A-9F0E-2D8E3C1A0002}");
        private static readonly ATGuid s_away = new ATGuid("{6C0B2F71-1B3E-4C5A-9F0E-2D8E3C1A0003}");
        private static readonly ATGuid s_booked = new ATGuid("{6C0B2F71-1B3E-4C5A-9F0E-2D8E3C1A0004}");
        private static readonly ATGuid s_doNotDisturb = new ATGuid("{6C0B2F71-1B3E-4C5A-9F0E-2D8E3C1A0005}");
        private static readonly ATGuid s_pause = new ATGuid("{6C0B2F71-1B3E-4C5A-9F0E-2D8E3C1A0006}");

        /// <summary>
        /// Static initializers run in text order. This list must therefore stay below the id
        /// fields, or Status would read them before they are assigned.
        /// </summary>
        private static readonly AUPAppointmentStatusCollection s_list = new AUPAppointmentStatusCollection(new[]
        {
            Status(s_signedOn, AUPStatusFlags.StatusSignedOn, AUPStatusIcon.Available, 1, "Available", "Anwesend"),
            Status(s_signedOff, AUPStatusFlags.StatusSignedOff, AUPStatusIcon.Offline, 2, "Offline", "Abgemeldet"),
            Status(s_away, AUPStatusFlags.StatusAway, AUPStatusIcon.Away, 3, "Away", "Abwesend"),
            Status(s_booked, AUPStatusFlags.StatusBooked, AUPStatusIcon.Busy, 4, "Busy", "Besetzt"),
            Status(s_doNotDisturb, AUPStatusFlags.StatusDoNotDisturb, AUPStatusIcon.DoNotDisturb, 5, "Do not disturb", "Nicht stören"),
            Status(s_pause, AUPStatusFlags.StatusPause, AUPStatusIcon.Away, 6, "Break", "Pause"),
        });

        /// <summary>
        /// Each status gets exactly the keys "en" and "de", which GetName resolves.
        /// </summary>
        private static AUPAppointmentStatus Status(ATGuid a_guid, AUPStatusFlags a_flags, AUPStatusIcon a_icon, int a_iconId, string a_en, string a_de) =>
            new AUPAppointmentStatus(a_guid, a_flags, a_icon, a_iconId, new Dictionary<string, string> { ["en"] = a_en, ["de"] = a_de });

        /// <summary>
        /// Every call returns the same collection. Do-not-disturb and pause are in the list but
        /// have no Std property.
        /// </summary>
        public AUPAppointmentStatusCollection AppointmentStatusList => s_list;
        public ATGuid StdSignedOnStatusGuid => s_signedOn;
        public ATGuid StdSignedOffStatusGuid => s_signedOff;
        public ATGuid StdAwayStatusGuid => s_away;
        public ATGuid StdBookedStatusGuid => s_booked;
    }
}
