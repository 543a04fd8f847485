/*
 * Keeps a list of configured Broadsoft credentials per line and turns it into the BSAuthentication
 * each line uses, reporting failures through UserAuthenticationChanged. SetUserAuthentication
 * stores or removes a line's list. When user authentication is enabled and the line already has an
 * authentication, it applies the list to it at once. GetOrAddAuthentication reuses or builds a
 * line's authentication, taking the password from the stored list, from the PBX connection, or
 * from nowhere. Notices are raised on a thread-pool task, not on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using CALBEREL.Atlas.Telephony.PBX.Extensions;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    /// <summary>
    /// Error is set only when not authorized, defaulting to Unauthorized. Exactly one of
    /// PbxConnectionChanged and LineConnectionChanged is true, depending on whether a line Guid was
    /// given.
    /// </summary>
    public sealed class BSUserAuthenticationChangedEventArgs : EventArgs
    {
        internal BSUserAuthenticationChangedEventArgs(BSUserAuthentication a_authentication,
            bool a_authorized, HttpStatusCode? a_error, Guid? a_lineGuid = null)
        {
            Authentication = a_authentication ?? BSUserAuthentication.Empty;
            IsAuthorized = a_authorized;
            if (!IsAuthorized)
                Error = a_error ?? HttpStatusCode.Unauthorized;
            PbxConnectionChanged = !a_lineGuid.HasValue;
            LineGuid = a_lineGuid;
            LineConnectionChanged = a_lineGuid.HasValue;
        }

        public BSUserAuthentication Authentication { get; private set; }

        public bool IsAuthorized { get; private set; }

        public HttpStatusCode Error { get; private set; }

        public bool PbxConnectionChanged { get; private set; }

        public bool LineConnectionChanged { get; private set; }

        public Guid? LineGuid { get; private set; }
    }

    /// <summary>
    /// Immutable credential snapshot for callers. Key comes from BSAuthentication.CreateKey, so
    /// lookups match case-insensitively, and the public constructor rejects a null or empty user
    /// id.
    /// </summary>
    [Serializable]
    public sealed class BSUserAuthentication
    {
        public static readonly BSUserAuthentication Empty = new BSUserAuthentication();

        public BSUserAuthentication(string a_userId, string a_password = null, bool a_locked = false)
        {
            if (string.IsNullOrEmpty(a_userId))
                throw new ArgumentNullException(nameof(a_userId));

            UserId = a_userId;
            Password = a_password ?? string.Empty;
            IsLocked = a_locked;
            Key = BSAuthentication.CreateKey(UserId);
        }

        /// <summary>
        /// Builds Empty, whose user id, password and Key are all empty strings.
        /// </summary>
        private BSUserAuthentication()
        {
            UserId = string.Empty;
            Password = string.Empty;
            Key = string.Empty;
        }

        public string UserId { get; private set; }

        public string Password { get; private set; }

        public bool IsLocked { get; private set; }

        public string Key { get; private set; }

        public bool IsPasswordValid => !string.IsNullOrEmpty(Password);

        public override string ToString()
        {
            var pw = IsPasswordValid ? "***" : "<empty>";
            return $"BSUserAuthentication({UserId}, {pw}, locked={IsLocked})";
        }
    }

    public sealed class BSAuthenticationManager
    {
        private readonly BroadsoftPbx Pbx;
        private readonly ITelTrace Trace;
        /// <summary>
        /// Holds the latest credential list per line. Every access locks on this dictionary, which
        /// also serializes SetUserAuthentication against GetOrAddAuthentication.
        /// </summary>
        private readonly Dictionary<Guid, BSUserAuthentication[]> m_lineToAuthentications =
            new Dictionary<Guid, BSUserAuthentication[]>();

        internal BSAuthenticationManager(BroadsoftPbx a_pbx, ITelTrace a_trace = null)
        {
            Pbx = a_pbx ?? throw new ArgumentNullException(nameof(a_pbx));
            Trace = new TelTraceClient(a_trace.Verify(), true)
            {
                MessagePrefix = "BSAuthenticationManager."
            };
        }

        public event EventHandler<BSUserAuthenticationChangedEventArgs> UserAuthenticationChanged;

        /// <summary>
        /// Read from the PBX properties on each access, so a change takes effect at the next call
        /// that checks it.
        /// </summary>
        public bool Enabled => Pbx.Properties["BSCallControlUserAuthentication"].GetValue<bool>();

        public int Count
        {
            get { lock (m_lineToAuthentications) return m_lineToAuthentications.Count; }
        }

        /// <summary>
        /// Setzt die User/Password der Anlage.
        ///
        /// Wenn sich Wert geändert haben, wird in Folge autorisiert.
        /// </summary>
        /// <param name="a_lineGuid"></param>
        /// <param name="a_authentications"></param>
        public void SetUserAuthentication(Guid a_lineGuid, BSUserAuthentication[] a_authentications = null,
            bool a_resetAuthentication = false)
        {
            lock (m_lineToAuthentications)
            {
                // A null or empty array removes the line's list instead of storing it.
                if ((a_authentications?.Length ?? 0) == 0)
                    m_lineToAuthentications.Remove(a_lineGuid);
                else
                    m_lineToAuthentications[a_lineGuid] = a_authentications;

                if (Enabled)
                {
                    var line = Pbx.Lines[a_lineGuid] as BroadsoftLine;
                    var authentication = line?.Authentication;
                    if (authentication == null)
                    {
                        Trace.TRACE_Information(
                            () => $"Update (no line): cnt={a_authentications?.Length}, reset={a_resetAuthentication}");
                    }
                    else
                    {
                        // Wenn eine Neue Authentifizierung ergeben hat, dass Pdasswort ungültig ist
                        // und zuvor eines vorhanden war, dann löschen alle registierte Credentials
                        // für diese Id.
                        var raiseFailed = !authentication.Update(a_authentications, Trace) &&
                            a_resetAuthentication && authentication.IsPasswordUsed && !authentication.IsPasswordValid;
                        // Example: a line whose password was already cleared gets no change from
                        // Update, so on a reset it still receives a fresh failure notice.
                        if (raiseFailed)
                            RaiseUserAuthenticationChanged(authentication.Authentication, false, null, line.LineGuid);

                        Trace.TRACE_Information(() =>
                            $"Update (line found): cnt={a_authentications?.Length}, {authentication}, reset={a_resetAuthentication}, " +
                            $"raiseFailed={raiseFailed}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the line's authentication plus an optional action that raises a failure notice.
        /// The action is not run here, so the caller decides when to report. Lines without a user
        /// id get BSAuthentication.Empty and no action.
        /// </summary>
        internal (BSAuthentication userId, Action raiseFailed) GetOrAddAuthentication(BroadsoftLine a_line)
        {
            if (a_line == null)
                throw new ArgumentNullException(nameof(a_line));

            string userId = a_line.BSUserId;
            if (string.IsNullOrEmpty(userId))
                return (BSAuthentication.Empty, null);

            var key = BSAuthentication.CreateKey(userId);

            lock (m_lineToAuthentications)
            {
                Action raiseFailed = null;
                var authentication = a_line.Authentication;
                // An existing authentication with the same Key is kept while its mode matches
                // Enabled, and it is refreshed from any stored list. A changed user id or a switch
                // of Enabled builds a new one.
                if (authentication?.Key == key)
                {
                    if (Enabled == authentication.IsPasswordUsed)
                    {
                        if (m_lineToAuthentications.TryGetValue(a_line.LineGuid, out var authentications))
                        {
                            authentication.Update(authentications, Trace);
                        }

                        return (authentication, raiseFailed);
                    }

                    // Neues Authaentifizierungsverfahren
                    Trace.TRACE_Verbose(()=>$"Reset: {authentication}");
                }

                if (Enabled)
                {
                    // The new instance starts with an empty password. If the list has no matching
                    // entry, Update returns false because clearing an empty password changes
                    // nothing, and a failure is queued.
                    if (m_lineToAuthentications.TryGetValue(a_line.LineGuid, out var authentications))
                    {
                        authentication = new BSAuthentication(userId, string.Empty);
                        if(!authentication.Update(authentications, Trace))
                        {
                            raiseFailed = () =>RaiseUserAuthenticationChanged(authentication.Authentication, false, null,
                                a_line.LineGuid);
                        }
                        Trace.TRACE_Information(()=>$"Created with authentications: {authentication}, raiseFailed={raiseFailed!=null}");
                    }
                    else if (a_line.Pbx?.Connection.Pbx.Item3?.Key == key)
                    {
                        authentication = new BSAuthentication(userId, a_line.Pbx?.Connection.Pbx.Item3?.Password);
                        if (!authentication.IsPasswordValid)
                            raiseFailed = () =>RaiseUserAuthenticationChanged(authentication.Authentication, false, null,
                                a_line.LineGuid);
                        Trace.TRACE_Information(()=>$"Created with pbx-password: {authentication}");
                    }
                    else
                    {
                        // With no source for a password, the line starts unauthorized and a
                        // failure is always queued.
                        authentication = new BSAuthentication(userId, string.Empty);
                        raiseFailed = () =>RaiseUserAuthenticationChanged(authentication.Authentication, false, null,
                            a_line.LineGuid);
                        Trace.TRACE_Information(()=>$"Created without password: {authentication}");
                    }
                }
                else
                {
                    // With user authentication disabled, a no-password instance is created and no
                    // failure is queued.
                    authentication = new BSAuthentication(userId);
                }

                return (authentication, raiseFailed);
            }
        }

        /// <summary>
        /// Returns at once and runs handlers on a thread-pool task, so they never run under the
        /// caller's lock, as in SetUserAuthentication. The order of separate notices is not
        /// guaranteed.
        /// </summary>
        internal void RaiseUserAuthenticationChanged(BSUserAuthentication a_authentication, bool a_authorized,
            HttpStatusCode? a_error = null, Guid? a_lineGuid = null)
        {
            // brauchen wir, da der Aufruf ab und zu Deadlocks
            _ = Task.Run(() => UserAuthenticationChanged.SafeInvoke(this,
                () => new BSUserAuthenticationChangedEventArgs(a_authentication, a_authorized, a_error, a_lineGuid)));
        }
    }
}
