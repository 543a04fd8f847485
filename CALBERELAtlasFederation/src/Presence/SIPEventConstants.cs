/*
 * Holds XML namespace URNs and the prefixes bound to them for SIP event bodies.
 */
namespace CALBEREL.Atlas.Federation.Presence
{
    public class SIPEventConstants
    {
        public const string DIALOG_XML_NAMESPACE_URN =          "urn:ietf:params:xml:ns:dialog-info";

        public const string PIDF_XML_NAMESPACE_URN =            "urn:ietf:params:xml:ns:pidf";
        /// <summary>
        /// Each prefix pairs with the URN beside it: ep with rpid-status, ci with cipid and ts with
        /// terminal-status. SIPEventPresence.ToXmlText declares all three on the presence root.
        /// </summary>
        public const string PIDF_RPID_STATUS_XML_NAMESPACE_PREFIX = "ep";
        public const string PIDF_RPID_STATUS_XML_NAMESPACE_URN = "urn:ietf:params:xml:ns:pidf:status:rpid-status";
        public const string PIDF_CIPID_STATUS_XML_NAMESPACE_PREFIX = "ci";
        public const string PIDF_TSPID_STATUS_XML_NAMESPACE_PREFIX = "ts";
        public const string PIDF_CIPID_STATUS_XML_NAMESPACE_URN =   "urn:ietf:params:xml:ns:pidf:cipid";
        public const string PIDF_TSPID_STATUS_XML_NAMESPACE_URN =   "urn:ietf:params:xml:ns:pidf:terminal-status";

        public const string SIPSORCERY_DIALOG_XML_NAMESPACE_PREFIX = "ss";
        public const string SIPSORCERY_DIALOG_XML_NAMESPACE_URN =   "sipsorcery:dialog-info";
    }
}
