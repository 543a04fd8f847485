/*
 * Tracks one user id's Broadsoft credentials and authorization state, and reports changes through
 * Changed. In password mode the state is pending (null), authorized (true) or unauthorized
 * (false). SetPassword resets it to pending or false, SetAuthorized records a server answer, and
 * Update applies a list of configured credentials through those two calls. A lock flag keeps any
 * answer from counting as authorized until a new password unlocks it. Each change rebuilds an
 * immutable BSUserAuthentication snapshot under m_cs, and Changed is raised after the lock is
 * released.
 */
using System;
using System.Linq;
using System.Net;
using CALBEREL.Atlas.Telephony.PBX.Extensions;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    /// <summary>
    /// Carries the snapshot and outcome of one Changed notice. IsAuthorized is null when the flag
    /// did not change or is pending, and Authentication is never null.
    /// </summary>
    internal sealed class BSAuthenticationChangedEventArgs : EventArgs
    {
        public BSAuthenticationChangedEventArgs(BSUserAuthentication a_authentication,
            bool? a_authorized = null, HttpStatusCode? a_error = null)
        {
            Authentication = a_authentication ?? BSUserAuthentication.Empty;
            IsAuthorized = a_authorized;
            Error = a_error;
        }

        public BSUserAuthentication Authentication { get; private set; }

        public bool? IsAuthorized { get; private set; }

        public HttpStatusCode? Error { get; private set; }
    }

    /// <summary>
    /// Interne Infos zu Broadsoft Authentifizierung
    /// </summary>
    internal sealed class BSAuthentication : IBSParamValue
    {
        /// <summary>
        /// Built with a null id, so IsEmpty is true and SetAuthorized, SetPassword and Update all
        /// return false on it.
        /// </summary>
        public static readonly BSAuthentication Empty = new BSAuthentication((string)null);

        /// <summary>
        /// Clientreferenz auf die UserId deren UserId/Passwort von Broadsoft authentifiziert werden soll.
        /// </summary>
        /// <param name="a_userId"></param>
        /// <param name="a_password"></param>
        public BSAuthentication(string a_userId, string a_password)
        {
            if (string.IsNullOrEmpty(a_userId))
            {
                throw new ArgumentNullException(nameof(a_userId));
            }

            UserId = a_userId;
            Password = a_password ?? string.Empty;
            Key = CreateKey(UserId);
            IsPasswordUsed = true;

            // A non-empty password starts pending with Modified at 1. An empty one is recorded as
            // unauthorized at once, with Modified at 0.
            if (string.IsNullOrEmpty(Password))
            {
                m_authorized = false;
                Modified = 0;
            }
            else
            {
                Modified = 1;
            }
        }

        /// <summary>
        /// Creates a no-password instance, where a null id becomes empty. SetAuthorized ignores it
        /// until SetPassword switches it to password mode.
        /// </summary>
        public BSAuthentication(string a_userId)
        {
            UserId = a_userId ?? string.Empty;
            Password = string.Empty;
            Key = CreateKey(UserId);
            IsPasswordUsed = false;
            m_authorized = false;
            Modified = 0;
        }

        public static bool IsNullOrEmpty(BSAuthentication a_authentication)
        {
            return a_authentication == null || a_authentication.IsEmpty;
        }

        /// <summary>
        /// Diese Event wird geraised, wenn eine neue User/Password-Kombination gesendet wurde oder eine von Broadsoft
        /// als gültig oder ungültig bestätigt wurde.
        /// </summary>
        public event EventHandler<BSAuthenticationChangedEventArgs> Changed;

        /// <summary>
        /// Lets a plain user id stand in for a no-password instance. The reverse conversion yields
        /// the id, or an empty string for null.
        /// </summary>
        public static implicit operator BSAuthentication(string a_userId)
        {
            return new BSAuthentication(a_userId);
        }

        public static implicit operator string(BSAuthentication a_userId)
        {
            return a_userId?.UserId ?? string.Empty;
        }

        public BSUserAuthentication Authentication => GetAuthentication();

        public string UserId { get; private set; }

        public string Password { get; private set; }

        /// <summary>
        /// Starts at 1 for a non-empty constructor password and 0 otherwise. SetPassword adds 1
        /// only when the value actually differs.
        /// </summary>
        public int Modified { get; private set; }

        public string Key { get; private set; }

        public bool IsEmpty => string.IsNullOrEmpty(UserId);

        public bool IsPasswordUsed { get; private set; }

        public bool IsPasswordValid => IsPasswordUsed && !IsEmpty && !string.IsNullOrEmpty(Password);

        /// <summary>
        /// Das Password wurde bei der letzen Authorisierung nicht authorisiert.
        /// </summary>
        public bool IsUnauthorized => !m_authorized.GetValueOrDefault(true);

        /// <summary>
        /// Zeigt an, dass das Passwort authorisiert ist.
        /// </summary>
        public bool IsAuthorized => m_authorized.GetValueOrDefault(false);

        /// <summary>
        /// Wenn true, gilt am Ende nur ein neues Password als authorisiert.
        ///
        /// Typischerweise wird ein neues Password übergeben und ein authorisieren gestarte, durch die War-tezeit des Authorisieren
        /// könnte das Password geändert werden, dann ist das Result nicht mehr gültig.
        /// </summary>
        public bool IsLocked { get; private set; }

        /// <summary>
        /// Legt fest, ob der Benutzer authorisiert oder unauthorisiert ist.
        ///
        /// Bei Unauthorisiert (z.B. Unauthorized) handelt es sich um eine Bestätigung, dass das Passwort nicht gültig ist.
        ///
        /// Bei anderen Fehlern (z.B. Timeout) handelt es sich um ein technisches Problem, diese werden ignoriert.
        /// </summary>
        /// <param name="a_authorized"></param>
        /// <param name="a_error"></param>
        /// <param name="a_lock"></param>
        /// <returns></returns>
        public bool SetAuthorized(bool a_authorized, HttpStatusCode? a_error = null, bool a_lock = false)
        {
            if (IsEmpty)
            {
                return false;
            }
            if (!a_authorized && a_error != null && a_error != HttpStatusCode.Unauthorized)
            {
                return false;
            }

            if (a_authorized)
                a_error = null;

            BSUserAuthentication ua = null;
            bool? authorized = null;

            lock (m_cs)
            {
                // While locked, or when locking now, no answer may count as authorized, so the
                // requested state is forced to false.
                if (a_lock || IsLocked)
                {
                    a_authorized = false;
                }

                // Nothing is raised for no-password instances, or when the state is unchanged,
                // unless this call newly sets the lock. Example: with m_authorized false and no
                // lock, SetAuthorized(false, null, true) passes this check. It keeps authorized
                // null, sets IsLocked and raises Changed.
                if (!IsPasswordUsed || (m_authorized == a_authorized && (IsLocked || a_lock == false)))
                {
                    return false;
                }

                // An unchanged state is reported as IsAuthorized null and drops the error, so
                // listeners see only the lock.
                if (m_authorized == a_authorized)
                {
                    a_error = null;
                }
                else
                {
                    authorized = a_authorized;
                    m_authorized = a_authorized;
                }

                if (a_lock)
                    IsLocked = true;

                // The snapshot is rebuilt inside the lock so the event carries UserId, Password
                // and IsLocked exactly as of this change.
                ua = GetAuthentication(true);
            }

            Changed.SafeInvoke(this, () => new BSAuthenticationChangedEventArgs(ua, authorized, a_error));
            return true;
        }

        /// <summary>
        /// Übernimmt alle im Line-Konfiguration angegebenen Informationen.
        /// </summary>
        /// <param name="a_authentications"></param>
        /// <returns></returns>
        public bool Update(BSUserAuthentication[] a_authentications, ITelTrace a_trace = null)
        {
            // Entries are matched by Key, so the case of the user id does not matter. With no
            // entry the password is cleared; a locked entry locks this instance as unauthorized;
            // otherwise the entry's password is applied and any lock is lifted. The method returns
            // true only if that call changed state.
            var ua = a_authentications?.FirstOrDefault(x => x.Key == Key);
            if (ua == null)
            {
                if (SetPassword(null))
                {
                    a_trace?.TRACE_Information(() => $"Reset: {this}");
                    return true;
                }
            }
            else if (ua.IsLocked)
            {
                if (SetAuthorized(false, null, true))
                {
                    a_trace?.TRACE_Information(() => $"Locked: {this}");
                    return true;
                }
            }
            else if (SetPassword(ua.Password, true))
            {
                a_trace?.TRACE_Information(() => $"Password changed: {this}");
                return true;
            }
            return false;
        }

        public bool SetPassword(string a_password, bool a_unlock = false)
        {
            if (IsEmpty)
            {
                return false;
            }

            if (a_password == null)
                a_password = string.Empty;

            BSUserAuthentication ua = null;
            bool? authorized = null;

            lock (m_cs)
            {
                // Password mode is switched on even when the method then returns false because the
                // password is unchanged.
                IsPasswordUsed = true;

                // Reapplying the same password counts only when it lifts a lock. Example: locked,
                // same password, a_unlock true sets IsLocked false and m_authorized null, then
                // raises Changed with Modified unchanged.
                if (Password == a_password)
                {
                    if (!IsLocked || !a_unlock)
                        return false;
                }

                bool raisePasswordChanged = Password != a_password;

                Password = a_password;

                if (a_unlock)
                    IsLocked = false;

                // Setzen Passswortinformation zurück
                if (string.IsNullOrEmpty(a_password) || IsLocked)
                {
                    m_authorized = false;
                }
                else
                {
                    // A new non-empty password on an unlocked instance waits as pending until
                    // SetAuthorized reports the answer.
                    m_authorized = null;
                }

                authorized = m_authorized;

                if (raisePasswordChanged)
                {
                    Modified += 1;
                }

                ua = GetAuthentication(true);
            }

            Changed.SafeInvoke(this, () => new BSAuthenticationChangedEventArgs(ua, authorized));
            return true;
        }

        /// <summary>
        /// Only Key, Password and IsPasswordUsed are compared. For example, "abc" and "ABC" with
        /// the same password are equal whatever their authorization or lock state.
        /// </summary>
        public bool AuthenticationEquals(BSAuthentication a_other)
        {
            if (a_other == null)
                return false;

            if (a_other == this)
                return true;

            return string.Equals(Key, a_other.Key) &&
                   string.Equals(Password, a_other.Password) &&
                   IsPasswordUsed == a_other.IsPasswordUsed;
        }

        public override string ToString()
        {
            if (IsPasswordUsed)
            {
                var pw = IsPasswordValid ? "***" : "<empty>";
                return $"BSAuthentication({UserId}, {pw}, authorized={m_authorized}, locked={IsLocked}, modified={Modified})";
            }

            return $"BSAuthentication({UserId})";
        }

        #region IBSParamValue
        /// <summary>
        /// The parameter value is the plain user id, obtained through the implicit string
        /// conversion.
        /// </summary>
        string IBSParamValue.BSParamValue()
        {
            return (string)this;
        }
        #endregion

        /// <summary>
        /// The cached snapshot is reused unless a_reset is true. State-changing methods pass true
        /// so the snapshot follows the latest values.
        /// </summary>
        private BSUserAuthentication GetAuthentication(bool a_reset = false)
        {
            if (m_authentication == null || a_reset)
            {
                m_authentication = new BSUserAuthentication(UserId, Password, IsLocked);
            }

            return m_authentication;
        }
        /// <summary>
        /// Null becomes empty; for example, "abc" and "Abc" both yield "ABC".
        /// </summary>
        internal static string CreateKey(string a_userId) => (a_userId ?? string.Empty).ToUpperInvariant();

        // NULL -> wird authorisiert, FALSE -> nicht authorisiert
        // TRUE -> User/Password kombination war OK.
        private bool? m_authorized;
        private BSUserAuthentication m_authentication;

        /// <summary>
        /// Serializes SetAuthorized and SetPassword, so a password change and an incoming answer
        /// cannot interleave.
        /// </summary>
        private readonly object m_cs = new object();
    }
}
