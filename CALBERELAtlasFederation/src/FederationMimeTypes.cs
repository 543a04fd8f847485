/*
 * Extends the SIPSorcery MIME type constants with content types, a Supported token, a multipart
 * boundary, an endpoint id and presence category names for federated presence and messaging.
 */
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation
{
    public class FederationMimeTypes : SIPMIMETypes
    {
        public const string PRESENCE_SUBSCRIBE_CONTENT_TYPE_MSRTC = "application/msrtc-adrl-categorylist+xml";
        public const string PRESENCE_SUBSCRIBE_SUPPORTED_MSRTC = "eventlist";
        /// <summary>
        /// Content types for SDP session descriptions, XML bodies and plain-text bodies.
        /// </summary>
        public const string SDP_CONTENT_TYPE = "application/sdp";
        public const string XML_CONTENT_TYPE = "application/xml";
        public const string TEXT_CONTENT_TYPE = "text/plain";
        
        public const string PRESENCE_SUBSCRIBE_ENHANCED_PRESENCE_CONTENT_TYPE = "application/msrtc-event-categories+xml";
        public const string PRESENCE_SUBSCRIBE_MSRTC_CONTENT_TYPE  = "text/xml+msrtc.pidf";

        public const string PRESENCE_SUBSCRIBE_PIDF_CONTENT_TYPE  = "application/pidf+xml";
        public const string PRESENCE_SUBSCRIBE_XPIDF_CONTENT_TYPE = "application/xpidf+xml";
        public const string PRESENCE_SUBSCRIBE_RLMI_CONTENT_TYPE  = "application/rlmi+xml";

        /// <summary>
        /// Parts of a multipart/related body are separated by BOUNDARY. The boundary text must not
        /// occur inside any part.
        /// </summary>
        public const string PRESENCE_SUBSCRIBE_MULTIPART_CONTENT_TYPE = "multipart/related";
        public const string BOUNDARY = "9250dbba7cdf422e9d448b68ffb3644a";
        public const string EPID = "0";

        /// <summary>
        /// Presence category names, used as literal strings in presence content.
        /// </summary>
        public const string CATEGORY_CONTACT_CARD = "contactCard";
        public const string CATEGORY_STATE        = "state";
        public const string CATEGORY_CALENDAR_DATA = "calendarData";
        public const string CATEGORY_NOTE         = "note";
        public const string CATEGORY_SERVICES     = "services"; 
    }
}
