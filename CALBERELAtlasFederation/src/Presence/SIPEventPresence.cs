/*
 * Converts a PIDF presence document to and from an object holding an entity URI, an optional
 * display name and a list of tuples, and maps it to an application presence state. Parse creates
 * an empty instance and fills it through Load, so parsed instances have no display name. The
 * two-argument constructor serves outgoing events, and ToXmlText then writes the entity, the
 * tuples and, if set, a cipid display-name. GetPresenceState uses only the first tuple's status
 * and falls back to the signed-off status.
 */
using System;

using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.UserPresence;
using CALBEREL.Atlas.Log;

using SIPSorcery.SIP;

using System.Xml;
using System.Xml.Linq;
using System.Text;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;

namespace CALBEREL.Atlas.Federation.Presence
{
    public class SIPEventPresence : SIPEvent
    {
        /// <summary>
        /// Should only be set by the caller when forming an event to send.
        /// When receiving an event this property should of course not be set.
        /// </summary>
        private SIPURI Entity;
        /// <summary>
        /// Set only by the two-argument constructor; it stays null for instances from Parse or the
        /// parameterless constructor.
        /// </summary>
        private readonly string DisplayName;

        /// <summary>
        /// Load appends to this list without clearing it, so loading twice into one instance keeps
        /// the tuples from both documents.
        /// </summary>
        public readonly List<SIPEventPresenceTuple> Tuples = new List<SIPEventPresenceTuple>();

        #region Constructors

        public SIPEventPresence()
        {
        }

        public SIPEventPresence(SIPURI a_entity, string a_displayName)
        {
            Entity = a_entity.CopyOf();
            DisplayName = a_displayName;
        }

        #endregion

        /// <summary>
        /// Populates the instance from the XML string from a presence event.
        /// </summary>
        /// <param name="a_presenceXmlStr"></param>
        public override void Load(string a_presenceXmlStr)
        {
            try
            {
                XNamespace pidfNamespace = SIPEventConstants.PIDF_XML_NAMESPACE_URN;
                XDocument presenceDoc = XDocument.Parse(a_presenceXmlStr);
                // The entity is read from FirstNode cast to XElement. The root element must
                // therefore be the document's first node and carry an entity attribute; otherwise
                // an exception is thrown, then logged and rethrown below.
                Entity = SIPURI.ParseSIPURI(((XElement)presenceDoc.FirstNode).Attribute((XName)"entity").Value);
                // Only direct children of the root named tuple in the pidf namespace are parsed; a
                // tuple in any other namespace is skipped.
                foreach (var tupleElement in presenceDoc.Root.Elements(pidfNamespace + "tuple"))
                {
                    Tuples.Add(SIPEventPresenceTuple.Parse(tupleElement));
                }
            }
            catch (Exception exc)
            {
                Log.Presence.ERROR(() => $"Exception in SIPEventPresence Load: a_presenceXmlStr = '{a_presenceXmlStr}'.\r\nException: {exc.Message}");
                // The bare throw rethrows the original exception with its stack trace after it has
                // been logged together with the full input string.
                throw;
            }
        }

        /// <summary>
        /// Parses an XML string representing a presence event message and loads it into an instance.
        /// </summary>
        /// <param name="a_presenceXmlStr"></param>
        /// <returns></returns>
        public static SIPEventPresence Parse(string a_presenceXmlStr)
        {
            SIPEventPresence sipEventPresence = new SIPEventPresence();
            sipEventPresence.Load(a_presenceXmlStr);

            return sipEventPresence;
        }

        public FederationDataPresenceState GetPresenceState(CultureInfo a_cultureInfo, string a_userAgentInfo)
        {
            Hashtable table = new Hashtable();

            if ((this.Tuples != null) && (this.Tuples.Count > 0))
            {
                SIPEventPresenceTuple firstTuple = this.Tuples[0];

                if (firstTuple != null)
                {
                    // Only the first tuple is mapped. If its status is not found, the table stays
                    // empty and the signed-off branch below fills it.
                    AUPAppointmentStatus tupleStatus = UserPresenceServices.FindStatus(firstTuple.Status);

                    if (tupleStatus != null)
                    {
                        table["STATUS_FLAGS"] = tupleStatus.Flags;
                        table["STATUS_GUID"] = tupleStatus.StatusGuid;
                        table["STATUS_NAME"] = tupleStatus.GetName(a_cultureInfo);
                        // Agent info that is only whitespace counts as absent, so the text is
                        // built from the status name alone. Otherwise the agent info is passed as
                        // a second argument.
                        if (string.IsNullOrWhiteSpace(a_userAgentInfo))
                        {
                            table["APPOINTMENT_TEXT_TEAM"] = ResX.Ids_PresenceState_ExternalNetworkObj(table["STATUS_NAME"]).GetInUserLanguage(a_cultureInfo);
                        }
                        else
                        {
                            table["APPOINTMENT_TEXT_TEAM"] = ResX.Ids_PresenceState_ExternalNetworkWithClientInfoObj(table["STATUS_NAME"], a_userAgentInfo).GetInUserLanguage(a_cultureInfo);
                        }

                        table["STATUS_ICONID"] = tupleStatus.IconId;
                        table["APPOINTMENT_PERIOD"] = AUPPeriod.NewPeriodUnlimited;
                    }
                }
            }

            // An empty table is the only sign that no status was mapped. For example, a document
            // with zero tuples arrives here with Count 0 and reports the standard signed-off
            // status.
            if (table.Count == 0)
            {
                AUPAppointmentStatus signedOffStatus = UserPresenceServices.FindStatus(UserPresenceServices.StdSignedOffStatusGuid);
                table["STATUS_FLAGS"] = signedOffStatus.Flags;
                table["STATUS_GUID"] = signedOffStatus.StatusGuid;
                table["STATUS_NAME"] = signedOffStatus.GetName(a_cultureInfo);
                if (string.IsNullOrWhiteSpace(a_userAgentInfo))
                {
                    table["APPOINTMENT_TEXT_TEAM"] = ResX.Ids_PresenceState_ExternalNetworkObj(table["STATUS_NAME"]).GetInUserLanguage(a_cultureInfo);
                }
                else
                {
                    table["APPOINTMENT_TEXT_TEAM"] = ResX.Ids_PresenceState_ExternalNetworkWithClientInfoObj(table["STATUS_NAME"], a_userAgentInfo).GetInUserLanguage(a_cultureInfo);
                }

                table["STATUS_ICONID"] = signedOffStatus.IconId;
                table["APPOINTMENT_PERIOD"] = AUPPeriod.NewPeriodUnlimited;
            }

            // DisplayName is null for parsed instances. The timestamp is the current UTC time, not
            // a time read from the document.
            return new FederationDataPresenceState(new AUPAppointmentInfo(table, DateTime.UtcNow), DisplayName);
        }


        public override string ToXmlText()
        {
            // Namespaces.
            XNamespace pidfNamespace = SIPEventConstants.PIDF_XML_NAMESPACE_URN;
            XNamespace rpidStatusNamespace = SIPEventConstants.PIDF_RPID_STATUS_XML_NAMESPACE_URN;
            XNamespace cipidNamespace = SIPEventConstants.PIDF_CIPID_STATUS_XML_NAMESPACE_URN;
            XNamespace tspidNamespace = SIPEventConstants.PIDF_TSPID_STATUS_XML_NAMESPACE_URN;
            
            // The root is in the pidf namespace and declares the ep, ci and ts prefixes, so
            // elements in those namespaces, such as display-name, are written with the short
            // prefixes.
            XDocument presenceDoc = new XDocument(
                new XElement(pidfNamespace + "presence",
                    new XAttribute("entity", Entity.ToString()),
                    new XAttribute(XNamespace.Xmlns + SIPEventConstants.PIDF_RPID_STATUS_XML_NAMESPACE_PREFIX, rpidStatusNamespace),
                    new XAttribute(XNamespace.Xmlns + SIPEventConstants.PIDF_CIPID_STATUS_XML_NAMESPACE_PREFIX, cipidNamespace),
                    new XAttribute(XNamespace.Xmlns + SIPEventConstants.PIDF_TSPID_STATUS_XML_NAMESPACE_PREFIX, tspidNamespace)));

            Tuples.ForEach(item =>
            {
                XElement tupleXml = item.ToXml();
                presenceDoc.Root.Add(tupleXml);
            });

            // display-name is placed after all tuples and is left out when the name is null or
            // empty.
            if (!string.IsNullOrEmpty(DisplayName))
            {
                XElement displaynameElement = new XElement(cipidNamespace + "display-name", DisplayName);
                presenceDoc.Root.Add(displaynameElement);
            }

            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.NewLineHandling = NewLineHandling.None;
            settings.Indent = true;
            // The writer's own declaration is omitted because, with a StringBuilder target, it
            // would state UTF-16 rather than UTF-8.
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                // Disposing the writer flushes all output into sb before the inserts below run.
                presenceDoc.WriteTo(writer);
            }

            // The newline is inserted at 0 first and the declaration at 0 second, so the result
            // reads declaration, newline, then the presence element.
            sb.Insert(0, Environment.NewLine);
            sb.Insert(0, @"<?xml version=""1.0"" encoding=""UTF-8""?>");

            return sb.ToString();
        }

    }
}
