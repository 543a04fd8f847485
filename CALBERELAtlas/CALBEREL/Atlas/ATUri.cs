using System;
using System.Text.RegularExpressions;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// An address of a user or contact together with its kind. The canonical text form is
    /// "scheme:address", one scheme per kind, so that <see cref="Parse"/> reads back what <see cref="Uri"/> wrote.
    /// </summary>
    [Serializable]
    public class ATUri : IEquatable<ATUri>
    {
        public enum UriKind
        {
            Unknown,
            XMPP,
            XMPP_user,
            XMPP_ONLY,
            XmppPrivate,
            SIP_ONLY,
            TelephoneUri,
            Reference,
            OriginatingFederationUser
        }

        public static readonly ATUri Empty = new ATUri(string.Empty, UriKind.Unknown);

        private static readonly Regex s_userAtHost = new Regex(@"^[^@\s/;:<>""]+@[A-Za-z0-9]([A-Za-z0-9\-\.]*[A-Za-z0-9])?$", RegexOptions.Compiled);
        private static readonly Regex s_telephone = new Regex(@"^\+?[0-9\-\.\(\) ]+$", RegexOptions.Compiled);

        private readonly string m_address;

        /// <summary>An address without scheme (a scheme that matches a_kind is removed).</summary>
        public ATUri(string a_address, UriKind a_kind)
        {
            string address = (a_address ?? string.Empty).Trim();
            int colon = address.IndexOf(':');
            if (colon > 0 && SchemeToKind(address.Substring(0, colon)) == a_kind)
            {
                address = address.Substring(colon + 1);
            }
            m_address = address;
            Kind = a_kind;
        }

        public UriKind Kind { get; }

        public bool IsEmpty => m_address.Length == 0;

        /// <summary>The canonical "scheme:address" form.</summary>
        public string Uri => IsEmpty ? string.Empty : KindToScheme(Kind) + ":" + m_address;

        public string Value => Uri;

        /// <summary>The address part before the '@' (empty for addresses without a user).</summary>
        public string UserInfo
        {
            get
            {
                string bare = BareAddress;
                int at = bare.LastIndexOf('@');
                return at < 0 ? (Kind == UriKind.TelephoneUri ? bare : string.Empty) : bare.Substring(0, at);
            }
        }

        /// <summary>The host after the '@' (empty for addresses without a host).</summary>
        public string Host
        {
            get
            {
                string bare = BareAddress;
                int at = bare.LastIndexOf('@');
                return at < 0 ? string.Empty : bare.Substring(at + 1);
            }
        }

        /// <summary>The address without ";parameters" and without an XMPP resource ("/resource").</summary>
        private string BareAddress
        {
            get
            {
                string bare = m_address;
                int semi = bare.IndexOf(';');
                if (semi >= 0) { bare = bare.Substring(0, semi); }
                int slash = bare.IndexOf('/');
                if (slash >= 0) { bare = bare.Substring(0, slash); }
                return bare;
            }
        }

        public bool IsValid
        {
            get
            {
                if (IsEmpty) { return false; }
                switch (Kind)
                {
                    case UriKind.TelephoneUri:
                        return s_telephone.IsMatch(BareAddress);
                    case UriKind.Reference:
                        return Guid.TryParse(m_address, out _) || s_userAtHost.IsMatch(BareAddress);
                    case UriKind.Unknown:
                        return false;
                    default:
                        return s_userAtHost.IsMatch(BareAddress);
                }
            }
        }

        /// <summary>
        /// Reads "scheme:address" (sip, sips, xmpp, tel, ref, ...); without a scheme a GUID is a reference, an
        /// address with '@' an XMPP address and a number a telephone URI.
        /// </summary>
        public static ATUri Parse(string a_text)
        {
            string text = (a_text ?? string.Empty).Trim().Trim('<', '>');
            if (text.Length == 0) { return Empty; }
            int colon = text.IndexOf(':');
            if (colon > 0 && SchemeToKind(text.Substring(0, colon)) is UriKind kind)
            {
                return new ATUri(text.Substring(colon + 1), kind);
            }
            if (Guid.TryParse(text, out _)) { return new ATUri(text, UriKind.Reference); }
            if (s_telephone.IsMatch(text)) { return new ATUri(text, UriKind.TelephoneUri); }
            return new ATUri(text, text.Contains("@") ? UriKind.XMPP : UriKind.Unknown);
        }

        public static ATUri FromUserGuid(ATGuid a_userGuid) => new ATUri(a_userGuid.ToString(), UriKind.Reference);

        /// <summary>The user's GUID of a reference address; <see cref="ATGuid.Empty"/> for any other address.</summary>
        public ATGuid ToUserGuid()
        {
            return Kind == UriKind.Reference && Guid.TryParse(m_address, out Guid guid) ? new ATGuid(guid) : ATGuid.Empty;
        }

        public static bool IsUriNullOrEmpty(ATUri a_uri) => a_uri == null || a_uri.IsEmpty;

        public static bool IsUriValidAndNotEmpty(ATUri a_uri) => a_uri != null && !a_uri.IsEmpty && a_uri.IsValid;

        /// <summary>Valid and of a_kind; with a_allowConversion also when it converts to a_kind.</summary>
        public static bool IsUriValidAndNotEmpty(ATUri a_uri, UriKind a_kind, bool a_allowConversion)
        {
            if (!IsUriValidAndNotEmpty(a_uri)) { return false; }
            return a_uri.Kind == a_kind || (a_allowConversion && a_uri.TryConvert(a_kind, null).Item1);
        }

        /// <summary>The bare XMPP user (no resource, no parameters) of an XMPP or SIP address; null when it has none.</summary>
        public ATUri ToXMPPUser()
        {
            if (!IsValid || Kind == UriKind.TelephoneUri || !s_userAtHost.IsMatch(BareAddress)) { return null; }
            return new ATUri(BareAddress, UriKind.XMPP_user);
        }

        /// <summary>
        /// Converts between the address kinds that share the form user@host. Returns (false, a_default) when the
        /// address has no such form.
        /// </summary>
        public Tuple<bool, ATUri> TryConvert(UriKind a_kind, ATUri a_default)
        {
            if (Kind == a_kind) { return Tuple.Create(true, this); }
            if (!IsValid || a_kind == UriKind.TelephoneUri || a_kind == UriKind.Unknown || !s_userAtHost.IsMatch(BareAddress))
            {
                return Tuple.Create(false, a_default);
            }
            return Tuple.Create(true, new ATUri(BareAddress, a_kind));
        }

        /// <summary>
        /// The address as a local user's XMPP account (kind XmppPrivate). Addresses without that form give this
        /// address itself when a_keepIfNotConvertible is set, else null.
        /// </summary>
        public ATUri ToLocalUserXmppAccount(bool a_keepIfNotConvertible)
        {
            var converted = TryConvert(UriKind.XmppPrivate, null);
            return converted.Item1 ? converted.Item2 : (a_keepIfNotConvertible ? this : null);
        }

        public string ToParameterlessString()
        {
            if (IsEmpty) { return string.Empty; }
            int semi = m_address.IndexOf(';');
            return KindToScheme(Kind) + ":" + (semi < 0 ? m_address : m_address.Substring(0, semi));
        }

        private static string KindToScheme(UriKind a_kind)
        {
            switch (a_kind)
            {
                case UriKind.XMPP: return "xmpp";
                case UriKind.XMPP_user: return "xmpp-user";
                case UriKind.XMPP_ONLY: return "xmpp-only";
                case UriKind.XmppPrivate: return "xmpp-private";
                case UriKind.SIP_ONLY: return "sip";
                case UriKind.TelephoneUri: return "tel";
                case UriKind.Reference: return "ref";
                case UriKind.OriginatingFederationUser: return "fed";
                default: return "unknown";
            }
        }

        private static UriKind? SchemeToKind(string a_scheme)
        {
            switch (a_scheme.ToLowerInvariant())
            {
                case "xmpp": return UriKind.XMPP;
                case "xmpp-user": return UriKind.XMPP_user;
                case "xmpp-only": return UriKind.XMPP_ONLY;
                case "xmpp-private": return UriKind.XmppPrivate;
                case "sip":
                case "sips": return UriKind.SIP_ONLY;
                case "tel": return UriKind.TelephoneUri;
                case "ref": return UriKind.Reference;
                case "fed": return UriKind.OriginatingFederationUser;
                default: return null;
            }
        }

        public bool Equals(ATUri a_other) =>
            !(a_other is null) && Kind == a_other.Kind && string.Equals(m_address, a_other.m_address, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object a_obj) => Equals(a_obj as ATUri);

        public override int GetHashCode() => (Kind, m_address.ToLowerInvariant()).GetHashCode();

        public static bool operator ==(ATUri a_left, ATUri a_right) => a_left is null ? a_right is null : a_left.Equals(a_right);

        public static bool operator !=(ATUri a_left, ATUri a_right) => !(a_left == a_right);

        public override string ToString() => Uri;
    }
}
