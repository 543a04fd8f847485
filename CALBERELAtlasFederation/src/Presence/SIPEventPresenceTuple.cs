/*
 * Converts presence between SIP presence tuples and the application's status GUIDs. Three Parse
 * overloads build a tuple from a numeric enhanced-presence availability, a PIDF tuple XML string,
 * or a PIDF tuple XElement, filling ID, basic open/closed state, status GUID and contact details.
 * The Status setter derives BasicStatus from the status icon, so the order of assignments decides
 * which BasicStatus survives. ToXml and ToEnhancedAvailability map Status back out through
 * UserPresenceServices.GetStatusIcon, to a PIDF tuple element or to an Availability value.
 */
using System.Xml.Linq;
using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Federation.EnhancedPresence;
using CALBEREL.Atlas.UserPresence;
using SIPSorcery.SIP;


namespace CALBEREL.Atlas.Federation.Presence
{
    public class SIPEventPresenceTuple
    {
        /// <summary>
        /// Starts empty, so the first assignment of any non-empty GUID passes the setter's change
        /// check and derives BasicStatus.
        /// </summary>
        private ATGuid m_status = ATGuid.Empty;

        /// <summary>
        /// Used only by the Parse overloads, which fill the tuple through object initializers.
        /// </summary>
        private SIPEventPresenceTuple()
        {
        }

        /// <summary>
        /// Status is assigned here, so BasicStatus comes from the status icon rather than from a
        /// parameter; contact, priority and avatar default to null, zero and null.
        /// </summary>
        public SIPEventPresenceTuple(string a_id, ATGuid a_status, SIPURI a_contactUri = null, decimal a_contactPriority = decimal.Zero, string a_avatarUrl = null)
        {
            ID = a_id;
            Status = a_status;
            ContactURI = a_contactUri;
            ContactPriority = a_contactPriority;
            AvatarURL = a_avatarUrl;
        }

        public string ID { get; set; }
        public SIPEventPresenceStateEnum BasicStatus { get; set; }

        public ATGuid Status
        {
            get { return m_status; }
            set
            {
                // Assigning the current value again skips the derivation, so a BasicStatus set
                // directly afterwards is left alone.
                if( m_status != value )
                {
                    m_status = value;
                    var statusIcon = UserPresenceServices.GetStatusIcon(m_status);
                    // Only the Offline icon gives closed; Busy, Away, DoNotDisturb and Available
                    // all give open.
                    BasicStatus = statusIcon == AUPStatusIcon.Offline ? SIPEventPresenceStateEnum.closed : SIPEventPresenceStateEnum.open;
                }
            }
        }

        /// <summary>
        /// Contact-URI
        /// </summary>
        public SIPURI ContactURI { get; set; }

        /// <summary>
        /// Contact priority
        /// </summary>
        public decimal ContactPriority { get; set; }

        /// <summary>
        /// Avatar-URL
        /// </summary>
        public string AvatarURL { get; set; }

        /// <summary>
        /// Parses the incoming presence event to a user status guid.
        /// </summary>
        /// <param name="a_id"></param>
        /// <param name="a_state"></param>
        /// <param name="a_entity"></param>
        public static SIPEventPresenceTuple Parse(string a_id, State a_state, SIPURI a_entity)
        {
            // Status is assigned after BasicStatus in this initializer, so the setter replaces
            // none with a derived value whenever the unavailable GUID differs from the empty
            // starting status.
            var result = new SIPEventPresenceTuple{ BasicStatus = SIPEventPresenceStateEnum.none, Status = UserPresenceServices.StdUnavailableOffStatusGuid, ID = a_id, ContactURI = a_entity };

            int availability;
            // A null state gives a null string, and TryParse fails on it; so a missing state, a
            // non-number such as "abc", or a value such as "300" returns the unavailable default
            // unchanged.
            if (!int.TryParse(a_state?.Availability, out availability) || availability <= 500)
            {
                return result;
            }

            // 18000 or more gives closed and 501 to 17999 gives open; the Status assignment that
            // follows recomputes BasicStatus from the icon whenever the GUID changes.
            result.BasicStatus = availability > 17999 ? SIPEventPresenceStateEnum.closed : SIPEventPresenceStateEnum.open;
            result.Status = AvailabilityToStatus(availability);
            return result;
        }

        /// <summary>
        /// Parses the incoming presence element xml part to a user status guid.
        /// </summary>
        /// <param name="a_tupleXmlStr"></param>
        /// <returns></returns>
        public static SIPEventPresenceTuple Parse(string a_tupleXmlStr)
        {
            // XElement.Parse throws on malformed XML before any tuple is built.
            return Parse(XElement.Parse(a_tupleXmlStr));
        }

        /// <summary>
        /// Parses the incoming presence element xml part to a user status guid.
        /// </summary>
        /// <param name="a_tupleElement"></param>
        /// <returns></returns>
        public static SIPEventPresenceTuple Parse(XElement a_tupleElement)
        {
            var pidf = (XNamespace)"urn:ietf:params:xml:ns:pidf";
            // A missing id attribute or a missing status or basic element throws when .Value is
            // read; Enum.Parse ignores case, so "Open" gives open, and an unknown text throws.
            var result = new SIPEventPresenceTuple
                {
                    ID = a_tupleElement.Attribute("id").Value,
                    BasicStatus = (SIPEventPresenceStateEnum)Enum.Parse(typeof(SIPEventPresenceStateEnum), a_tupleElement.Element(pidf + "status").Element(pidf + "basic").Value, true ),
                };
            // More accurate status determination
            result.Status = GetStatusGuidByActivity(result.BasicStatus, a_tupleElement.Element(pidf + "status"));
            // Priority and avatar are read only when a contact element exists. The priority
            // attribute goes through decimal.Parse with the invariant culture and throws on a
            // malformed value.
            result.ContactURI = a_tupleElement.Element(pidf + "contact") != null ? SIPURI.ParseSIPURI( a_tupleElement.Element(pidf + "contact").Value ) : null;
            result.ContactPriority = ( result.ContactURI != null && a_tupleElement.Element(pidf + "contact").Attribute("priority") != null ) ? decimal.Parse(a_tupleElement.Element(pidf + "contact").Attribute("priority").Value, System.Globalization.CultureInfo.InvariantCulture) : decimal.Zero;
            // The attribute name must match "avatarurl" exactly; when there is no contact or no
            // such attribute, AvatarURL stays null.
            result.AvatarURL = ( result.ContactURI != null && a_tupleElement.Element(pidf + "contact").Attribute("avatarurl") != null ) ? a_tupleElement.Element(pidf + "contact").Attribute("avatarurl").Value : null;
            return result;
        }

        /// <summary>
        /// Converts SIPEventPresenceTuple object to PIDF xml
        /// </summary>
        /// <returns></returns>
        public XElement ToXml()
        {
            // Returns null when Status is empty or its icon is none of the five handled below.
            return GetActivityByStatusGuid(Status);
        }

        /// <summary>
        /// Converts status to PIDF xml activity
        /// </summary>
        /// <param name="a_statusGuid"></param>
        /// <returns></returns>
        private XElement GetActivityByStatusGuid(ATGuid a_statusGuid)
        {
            // A tuple whose status was never set produces no XML at all.
            if (a_statusGuid.IsEmptyGuid)
            {
                return null;
            }

            var pidf = (XNamespace)"urn:ietf:params:xml:ns:pidf";
            var rpid = (XNamespace)"urn:ietf:params:xml:ns:pidf:status:rpid-status";
            var terstate = (XNamespace)"urn:ietf:params:xml:ns:pidf:terminal-status";

            XElement activity = null;

            // Any icon outside these five cases leaves activity null. Each case writes the current
            // BasicStatus name, such as "open" or "closed", into basic, which Parse(XElement)
            // reads back ignoring case.
            switch (UserPresenceServices.GetStatusIcon(a_statusGuid))
            {
                case AUPStatusIcon.Busy:
                    activity = new XElement(pidf + "tuple", new XAttribute("id", ID),
                                                new XElement(pidf + "status",
                                                    new XElement(pidf + "basic", BasicStatus.ToString()), new XElement(rpid + "activities", new XElement(rpid + "activity", "busy"))));
                    break;
                case AUPStatusIcon.Away:
                    activity = new XElement(pidf + "tuple", new XAttribute("id", ID),
                                                new XElement(pidf + "status",
                                                    new XElement(pidf + "basic", BasicStatus.ToString()), new XElement(rpid + "activities", new XElement(rpid + "activity", "away"))));
                    break;
                case AUPStatusIcon.DoNotDisturb:
                    // DoNotDisturb is written as a busy activity plus a pidf dnd element with
                    // "true", the pair that GetStatusGuidByActivity turns back into the
                    // do-not-disturb GUID.
                    activity = new XElement(pidf + "tuple", new XAttribute("id", ID),
                                                new XElement(pidf + "status",
                                                    new XElement(pidf + "basic", BasicStatus.ToString()), new XElement(rpid + "activities", new XElement(rpid + "activity", "busy")), new XElement(pidf + "dnd", "true")));
                    break;
                case AUPStatusIcon.Available:
                    // Available carries no rpid activities, only the terminal-status state; when
                    // parsed back with basic open, the missing activities element maps to the
                    // signed-on GUID.
                    activity = new XElement(pidf + "tuple", new XAttribute("id", ID), new XElement(pidf + "status", new XElement(pidf + "basic", BasicStatus.ToString()), new XElement(terstate + "state", "reachable")));
                    break;
                case AUPStatusIcon.Offline:
                    activity = new XElement(pidf + "tuple", new XAttribute("id", ID), new XElement(pidf + "status", new XElement(pidf + "basic", BasicStatus.ToString())));
                    break;
            }

            return activity;
        }

        /// <summary>
        /// Converts status object to enhanced presence availability.
        /// </summary>
        /// <returns></returns>
        public Availability ToEnhancedAvailability()
        {
            return GetAvailabilityByStatusGuid(Status);
        }

        private Availability GetAvailabilityByStatusGuid(ATGuid a_statusGuid)
        {
            if (a_statusGuid.IsEmptyGuid)
            {
                // An empty status maps to Undefined instead of reaching the icon lookup.
                return Availability.Undefined;
            }

            switch (UserPresenceServices.GetStatusIcon(a_statusGuid))
            {
                case AUPStatusIcon.Offline:
                    return Availability.Offline;
                case AUPStatusIcon.Available:
                    return Availability.Available;
                case AUPStatusIcon.DoNotDisturb:
                    return Availability.DoNotDisturb;
                case AUPStatusIcon.Busy:
                    return Availability.Busy;
                case AUPStatusIcon.Away:
                    return Availability.Away;
                default:
                    // Any icon not listed above throws rather than returning a default.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Converts enhanced presence availability to AtlantIS standard status.
        /// </summary>
        /// <param name="a_availability"></param>
        /// <returns></returns>
        private static ATGuid AvailabilityToStatus(int a_availability)
        {
            // Bands by upper bound: below 6000 gives signed-on, 6000–8999 booked, 9000–11999
            // do-not-disturb, 12000–15999 pause, 16000–17999 away, 18000 and above signed-off. For
            // example 8000 gives booked and 15000 gives pause. Parse only calls this with values
            // above 500.
            if (a_availability < 5000)
            {
                return UserPresenceServices.StdSignedOnStatusGuid;
            }

            if (a_availability < 6000)
            {
                return UserPresenceServices.StdSignedOnStatusGuid;
            }
            if (a_availability < 7500)
            {
                return UserPresenceServices.StdBookedStatusGuid;
            }
            if (a_availability < 9000)
            {
                return UserPresenceServices.StdBookedStatusGuid;
            }
            if (a_availability < 12000)
            {
                return UserPresenceServices.StdDontDisturbStatusGuid;
            }
            if (a_availability < 16000)
            {
                return UserPresenceServices.StdPauseStatusGuid;
            }
            if (a_availability < 18000)
            {
                return UserPresenceServices.StdAwayStatusGuid;
            }

            return UserPresenceServices.StdSignedOffStatusGuid;
        }

        private static ATGuid GetStatusGuidByActivity(SIPEventPresenceStateEnum a_basicStatus, XElement a_status)
        {
            // Signed-off is the fallback for a null status element, a basic state other than open,
            // an activities element without an activity child, and any unrecognised activity text.
            var result = UserPresenceServices.StdSignedOffStatusGuid;

            if (a_status == null)
            {
                return result;
            }

            var pidf = (XNamespace)"urn:ietf:params:xml:ns:pidf";
            var rpid = (XNamespace)"urn:ietf:params:xml:ns:pidf:status:rpid-status";

            if (a_basicStatus != SIPEventPresenceStateEnum.open)
            {
                return result;
            }

            var status = a_status.Element(rpid + "activities");

            // An open basic state with no activities element counts as plain signed-on.
            if (status == null)
            {
                result = UserPresenceServices.StdSignedOnStatusGuid;
            }
            else
            {
                var activity = status.Element(rpid + "activity");
                if (activity != null)
                {
                    // The activity text is compared in lower case, so "Busy" and "AWAY" match
                    // their cases.
                    var act = activity.Value.ToLower();
                    switch (act)
                    {
                        case "busy":
                            var dnd = a_status.Element(pidf + "dnd");
                            // The dnd text must be exactly "true"; "True" or "1" gives the booked
                            // GUID instead.
                            if (dnd != null && dnd.Value == "true")
                            {
                                result = UserPresenceServices.StdDontDisturbStatusGuid;
                            }
                            else
                            {
                                result = UserPresenceServices.StdBookedStatusGuid;
                            }
                            break;
                        case "away":
                            result = UserPresenceServices.StdAwayStatusGuid;
                            break;
                        default:
                            // Other activity texts, such as "meeting", fall back to signed-off
                            // even though the basic state is open.
                            result = UserPresenceServices.StdSignedOffStatusGuid;
                            break;
                    }
                }
            }
            return result;
        }
    }
}
