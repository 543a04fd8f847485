using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.UserLanguage;
using CALBEREL.Atlas.UserService;
using CALBEREL.Atlas.UserService.Search;
using SIPSorcery.SIP;
using System;
using System.Globalization;

namespace CALBEREL.Atlas.Federation
{
    /// <summary>
    /// Implementierung eines Managerservices.
    /// 
    /// Hilfeklasse zum Zugriff auf die Daten eines AdAgent-Benutzers.
    /// </summary>
    internal static class UserManagerServices
    { 
        /// <summary>
        /// Liefert die Guid des XPhone Benutzerprofils zu a_uri, falls vorhanden. 
        /// </summary>
        public static ATGuid? GetXPhoneUserId(SIPURI a_uri)
        {
            if (a_uri == null)
            {
                return null;
            }

            try
            {
                // The address-of-record form of the URI is looked up as an XMPP address; an empty
                // guid means no matching user.
                var guidUser = FederationManagerServices.UserManager.UserGetGuid(a_uri.ToAOR(), ATUserIncludeFlag.XMPPAddress);

                return guidUser.IsEmptyGuid ? default(ATGuid?) : guidUser;
            }
            catch (Exception exc)
            {
                // Failures are only traced and give null, the same result as an unknown user.
                Log.Common.TRACE(() => string.Format("GetXPhoneUserId failed for uri: {0}\r\nException {1}", a_uri, exc));
            }

            return null;
        }

        /// <summary>
        /// Liefert die Guid des XPhone Benutzerprofils zu a_uri, falls vorhanden. 
        /// </summary>
        public static ATGuid? GetXPhoneUserId(ATUri a_uri)
        {
            if (a_uri == null || a_uri.IsEmpty || !a_uri.IsValid)
            {
                return null;
            }

            try
            {
                var guidUser = FederationManagerServices.UserManager.UserGetGuid(a_uri.UserInfo + "@" + a_uri.Host, ATUserIncludeFlag.XMPPAddress);

                return guidUser.IsEmptyGuid ? default(ATGuid?) : guidUser;
            }
            catch (Exception exc)
            {
                Log.Common.TRACE(() => string.Format("GetXPhoneUserId failed for uri: {0}\r\nException {1}", a_uri.Value, exc));
            }

            return null;
        }

        /// <summary>
        /// Liefert die SIPURI aus der übergebene a_guid, falls vorhanden.
        /// </summary>
        public static SIPURI GetSipUriByUserGuid(ATGuid a_guid)
        {
            if (a_guid.IsEmptyGuid)
            {
                return null;
            }

            try
            {
                var attURI = GetSipATUriByUserGuid(a_guid);

                if (attURI == null)
                {
                    return null;
                }

                return attURI.ToSipUri();
            }
            catch (Exception exc)
            {
                Log.Common.ERROR(() => string.Format("a_guid: {0}\r\nException: {1}", a_guid, exc));
            }

            return null;
        }

        /// <summary>
        /// Liefert die SIPURI aus der übergebene a_guid, falls vorhanden.
        /// </summary>
        private static ATUri GetSipATUriByUserGuid(ATGuid a_guid)
        {
            // The system user has no XMPP address, so it is answered with null without asking the
            // user manager.
            if (a_guid == ATServices.UserXSSystemGuid)
            {
                return null;
            }

            try
            {
                var xmppAddress = FederationManagerServices.UserManager.UserGetAccountName(a_guid);

                if (string.IsNullOrWhiteSpace(xmppAddress) == true)
                {
                    // The full user is loaded only to write the warning below and is not returned.
                    var user = FederationManagerServices.UserManager.UserGet(a_guid, ATUserIncludeFlag.XMPPAddress, false);

                    Log.Common.WARNING(() => string.Format("xmppAddress for user {0} is empty\r\nAccountName: {1}\r\nLastName: {2}\r\nIsAdmin: {3}\r\nInternalUser: {4}",
                                    a_guid, user.AccountName ?? "null", user.LastName ?? "null", user.IsAdmin, user.InternalUser));

                    return null;
                }

                var attURI = new ATUri(xmppAddress, ATUri.UriKind.XMPP);

                if (ATUri.IsUriValidAndNotEmpty(attURI, ATUri.UriKind.XMPP, true) == false)
                {
                    Log.Common.WARNING(() => string.Format("xmppAddress {0} for user {1} is not valid", xmppAddress, a_guid));

                    return null;
                }

                return attURI;
            }
            catch (ATUserExceptionUserNotFound)//inaktive S4B-Benutzer erzeugen beim Aufruf von UserGet(a_guid) eine ATUserException
            {
                Log.Common.TRACEHIGH(() => string.Format("user {0} not found.", a_guid));
            }
            catch (Exception exc)
            {
                Log.Common.ERROR(() => string.Format("a_guid: {0}\r\nException: {1}", a_guid, exc));
            }

            return null;
        }

        /// <summary>
        /// Liefert die XMPP-Addresse eines XPhone-Benutzers, der durch seine URI definiert wird.
        /// </summary>
        /// <param name="a_uri">URI (SIP oder XMPP) des XPhone-Benutzers</param>
        public static ATUri GetXMPPAccount(ATUri a_uri)
        {
            try
            {
                // A null a_uri throws here and the catch returns null.
                if (a_uri.IsEmpty || !a_uri.IsValid)
                {
                    return null;
                }

                USMUserInfo info = FederationManagerServices.UserSearchService.FindOneUserInfo(new ATUri[] { a_uri }, USMOneUserSearchType.XmppAccount);

                return info?.XmppAccount;
            }
            catch (Exception exc)
            {
                Log.Common.ERROR(exc);
                return null;
            }
        }

        /// <summary>
        /// Liest den Display-Namen eines Benutzers.
        /// </summary>
        public static string GetUserDisplayName(ATGuid a_guid)
        {
            // The display-name, email and company lookups all answer the system user with an empty
            // string, and they also return an empty string on failure rather than null.
            if (a_guid == ATServices.UserXSSystemGuid)
            {
                return string.Empty;
            }

            try
            {
                return FederationManagerServices.UserManager.UserGetDisplayName(a_guid, ATUserIncludeFlag.DisplayName, true);
            }
            catch (Exception exc)
            {
                Log.Common.WARNING(() => string.Format("GetUserDisplayName failed for guid: {0}\r\nException {1}",a_guid, exc));

                return string.Empty;
            }
        }

        /// <summary>
        /// Liest die Email-Adresse eines Benutzers.
        /// </summary>
        public static string GetEmailAddress(ATGuid a_guid)
        {
            if (a_guid == ATServices.UserXSSystemGuid)
            {
                return string.Empty;
            }

            try
            {
                return FederationManagerServices.UserManager.UserGetEmailAddress(a_guid, true);
            }
            catch (Exception exc)
            {
                Log.Common.WARNING(() => string.Format("GetEmailAddress failed for guid: {0}\r\nException {1}", a_guid, exc));

                return string.Empty;
            }
        }

        /// <summary>
        /// Liest den Firmennamen eines Benutzers.
        /// </summary>
        public static string GetCompanyName(ATGuid a_guid)
        {
            if (a_guid == ATServices.UserXSSystemGuid)
            {
                return string.Empty;
            }

            try
            {
                return FederationManagerServices.UserManager.UserGetCompanyName(a_guid, true);
            }
            catch (Exception exc)
            {
                Log.Common.WARNING(() => string.Format("GetCompanyName failed for guid: {0}\r\nException {1}",a_guid, exc));

                return string.Empty;
            }
        }

        /// <summary>
        /// Liest die bevorzugte Sprache des Benutzers.
        /// 
        /// Bei Fehler wird die auf dem Server verwendete standard-Sprache geliefert
        /// </summary>
        /// <returns>ISO 639-1 Sprach-Code, z.B. "en"</returns>
        private static string GetUserLanguage(ATGuid a_userGuid)
        {
            // Fallback order is user language, then the configured internal server language, then
            // "en"; errors at each level are swallowed.
            try
            {
                // Request the user language from the xsServer (refreshes the client cache if we need it ...)
                return FederationManagerServices.UserLanguageManager.GetUserLanguage(a_userGuid);
            }
            catch
            {
                try
                {
                    // In case of any error, return the configured internal server language.
                    return ATDataServices.GetServerInfo(1).ServerInternalLanguage;
                }
                catch { }
            }

            // If we could not even get the server language, we return some hard-coded value:
            return "en";
        }

        /// <summary>
        /// Cultures are created once and shared, so callers must not change them.
        /// </summary>
        private static readonly CultureInfo s_cultureInfoEn = new CultureInfo("en-us");
        private static readonly CultureInfo s_cultureInfoDe = new CultureInfo("de-DE");
        private static readonly CultureInfo s_cultureInfoFr = new CultureInfo("fr-FR");
        private static readonly CultureInfo s_cultureInfoIt = new CultureInfo("it-IT");

        private static CultureInfo LanguageToCultureInfo(string a_language)
        {
            switch (a_language)
            {
                case "en":
                    return s_cultureInfoEn;
                case "de":
                    return s_cultureInfoDe;
                case "fr":
                    return s_cultureInfoFr;
                case "it":
                    return s_cultureInfoIt;
                // Any language other than en, de, fr or it, including null, maps to en-us.
                default:
                    return s_cultureInfoEn;
            }   
        }

        /// <summary>
        /// Liest die bevorzugte Kultur-Info des Benutzers.
        /// 
        /// Bei Fehler wird die auf dem Server verwendete standard-Sprache geliefert
        /// </summary>
        public static CultureInfo GetUserCulture(ATGuid a_userGuid)
        {
			//Kulturinfo liefert u.a. das Datumsformat.
			return LanguageToCultureInfo(GetUserLanguage(a_userGuid));
        }

		/// <summary>
		/// Prüft, ob eine SIP-URI mit der lokalen XPhone-Domain registriert ist.
		/// </summary>
		public static bool MatchXPhoneDomain(SIPURI a_uri)
		{
			// The host is compared with the configured XMPP domain, ignoring case; a null a_uri
			// throws here.
			if (string.Compare(a_uri.Host, ATGeneralSettingsManager.Instance.XmppDomain, StringComparison.InvariantCultureIgnoreCase) != 0)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Ist der Benutzer als ein gültiger Föderationspatner für die lokale XPhone Domain bekannt?
		/// </summary>
		/// <param name="a_uri">URI (SIP oder XMPP) des XPhone-Benutzers</param>
		public static bool IsValidFederationPartner(SIPURI a_uri)
		{
			try
			{
				if (default(SIPURI) == a_uri)
				{
					return false;
				}

                // This calls an extension that turns the SIPURI into another type; the result then
                // goes to the ATUri overload.
                return IsValidFederationPartner(a_uri.ToSipUri());
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(exc);
				return false;
			}
		}

		/// <summary>
		/// Ist der Benutzer als ein gültiger Föderationspatner für die lokale XPhone Domain bekannt?
		/// </summary>
		/// <param name="a_uri">URI (SIP oder XMPP) des XPhone-Benutzers</param>
		public static bool IsValidFederationPartner(ATUri a_uri)
		{
			try
			{
                if (a_uri.IsEmpty || !a_uri.IsValid)
                {
					return false;
                }

				ATUri idToUse;

				if (a_uri.Kind == ATUri.UriKind.XMPP_user)
				{
					// An XMPP_user URI is turned into a plain XMPP URI before the search; if the
					// conversion fails, false is returned.
					idToUse = a_uri.ToXMPPUser().TryConvert(ATUri.UriKind.XMPP, null).Item2;
                    if (idToUse == null) { return false; }
				}
				else
				{
					idToUse = a_uri;
				}

				USMUserInfo user = FederationManagerServices.UserSearchService.FindOneUserInfo(new ATUri[] { idToUse }, USMOneUserSearchType.XmppAccount);
				// A search with no result leaves user null, which throws and is then logged and
				// returned as false.
				return ((user.UserStatus & USMUserStatusFlags.FederationPartner) == USMUserStatusFlags.FederationPartner);
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(exc);
				return false;
			}
		}
    }
}
