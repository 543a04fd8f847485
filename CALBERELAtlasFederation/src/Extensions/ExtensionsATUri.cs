extern alias FederationSrvExport;
extern alias UserServiceSrvExport;

using System;
using FederationSrvExport::CALBEREL.Atlas.Federation;
using CALBEREL.Atlas;
using SIPSorcery.SIP;
using UserServiceSrvExport::CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.Federation.Extensions
{
    /// <summary>
    /// class to add or change functionality to the <see cref="ATUri"/> type.
    /// </summary>
    internal static partial class ExtensionsATUri
    {
        /// <summary>
        /// Generally, the <see cref="ATUri"/> class shall not have any knowledge of XPhone. This method will therefore not be part of the <see cref="ATUri"/> type.
        /// </summary>
        /// <param name="a_uri">the <see cref="ATUri"/></param>
        /// <returns>a <see cref="SIPURI"/> according to the available information inside the <see cref="ATUri"/>.</returns>
        public static SIPURI ToSipUri(this ATUri a_uri)
        {
            // An empty or invalid address never yields a SIP URI; callers get null instead of an
            // exception.
            if (a_uri.IsEmpty || !a_uri.IsValid) { return null; }
            
            switch (a_uri.Kind)
            {
                case ATUri.UriKind.TelephoneUri:
                {
                    // A telephone URI has no SIP user part, so it is first resolved to the user's
                    // XMPP address; a false or null result falls through to the final null.
                    bool? l_success = FederationManagerServices.UserManager.UserConvertToXmppAddress(a_uri, out ATUri l_uri, ATUserIncludeFlag.XMPP_PRIVATE_INFO, false);
                    if (l_success == true)
                    {
                        // The resolved address is mapped to the local user account before its user
                        // and host form the sip: URI.
                        l_uri = l_uri.ToLocalUserXmppAccount(true);
                        return new SIPURI(l_uri.UserInfo, l_uri.Host, null, SIPSchemesEnum.sip);
                    }
                    break;
                }
                // Reference and private XMPP addresses map one to one onto a plain sip: URI.
                case ATUri.UriKind.Reference:
                case ATUri.UriKind.XMPP:
                case ATUri.UriKind.XmppPrivate:
                    return new SIPURI(a_uri.UserInfo, a_uri.Host, null, SIPSchemesEnum.sip);
                // Users of an originating federation partner get the sips scheme instead of sip.
                case ATUri.UriKind.OriginatingFederationUser:
                    return new SIPURI(a_uri.UserInfo, a_uri.Host, null, SIPSchemesEnum.sips);
            }

            // Every other kind, and a telephone number that could not be resolved, has no SIP
            // form.
            return null;
        }

        /// <summary>
        /// Makes up a <see cref="SIPURI"/> from the specified <see cref="ATUri"/> collection. This is done first searching for the XMPP address and then for the REFERENCE Kind.
        /// </summary>
        public static SIPURI ToSipUri(this ATUri[] a_uris)
        {
            // A null or empty array gives null, just like an array with no usable entry.
            if (a_uris == null || a_uris.Length == 0) { return null; }

            // First pass prefers XmppPrivate or OriginatingFederationUser whatever the order, e.g.
            // [Reference, XmppPrivate] yields the XmppPrivate entry.
            foreach (ATUri l_uri in a_uris)
            {
                if (l_uri.IsEmpty || !l_uri.IsValid) { continue; }
                if (l_uri.Kind == ATUri.UriKind.XmppPrivate || l_uri.Kind == ATUri.UriKind.OriginatingFederationUser)
                    return l_uri.ToSipUri();
            }

            // Reached only when no preferred kind exists; the first valid Reference wins.
            foreach (ATUri l_uri in a_uris)
            {
                if (l_uri.IsEmpty || !l_uri.IsValid) { continue; }
                if (l_uri.Kind == ATUri.UriKind.Reference)
                    return l_uri.ToSipUri();
            }
            return null;
        }

        /// <summary>
        /// Returns whether the specified <see cref="ATUri"/> has the XPhone domain as a Federation partner.
        /// </summary>
        public static bool IsValidFederationPartner(this ATUri a_uri)
        {
            return UserManagerServices.IsValidFederationPartner(a_uri);
        }

        /// <summary>
        /// Returns whether the specified <see cref="ATUri"/> belongs to an XPhone user.
        /// </summary>
        public static bool BelongsToXPhoneUser(this ATUri a_uri)
        {

            return UserManagerServices.GetXPhoneUserId(a_uri) != null;
        }

        /// <summary>
        /// Returns whether the domain of the specified Telephone URI matches the XPhone domain.
        /// </summary>
        public static bool MatchXPhoneDomain(this ATUri a_uri)
        {

            // The address is turned into a SIP URI first, so a kind with no SIP form passes null
            // on.
            return UserManagerServices.MatchXPhoneDomain(a_uri.ToSipUri());
        }
    }
}
