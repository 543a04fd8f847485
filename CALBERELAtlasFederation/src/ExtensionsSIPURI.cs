/*
 * Extension methods on SIP URIs: three pass the URI straight to UserManagerServices for user,
 * domain and partner checks, and two wrap its address-of-record in an ATUri limited to XMPP or
 * SIP.
 */
using CALBEREL.Atlas;

using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation
{
   internal static class ExtensionsSIPURI
   {
      public static bool BelongsToXPhoneUser(this SIPURI a_uri)
      {
         return UserManagerServices.GetXPhoneUserId(a_uri) != null;
      }

      public static bool IsValidFederationPartner(this SIPURI a_uri)
      {
         return UserManagerServices.IsValidFederationPartner(a_uri);
      }

      public static bool MatchXPhoneDomain(this SIPURI a_uri)
      {
         return UserManagerServices.MatchXPhoneDomain(a_uri);
      }

      public static ATUri ToXmppUri(this SIPURI a_uri)
      {
         // A null URI yields ATUri.Empty rather than throwing; ToSipUri below does the same.
         if (a_uri == null)
         {
            return ATUri.Empty;
         }

         return new ATUri(a_uri.ToAOR(), ATUri.UriKind.XMPP_ONLY); //no encoding
      }

      public static ATUri ToSipUri(this SIPURI a_uri)
      {
         if (a_uri == null)
         {
            return ATUri.Empty;
         }

         return new ATUri(a_uri.ToAOR(), ATUri.UriKind.SIP_ONLY); //no encoding
      }
   }
}
