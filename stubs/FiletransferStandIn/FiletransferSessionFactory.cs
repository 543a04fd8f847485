// Stand-in for the file transfer library the FreeSWITCH plug-ins use (FreeSwitch.Filetransfer on WinSCP), which can't be had
// here: it only keeps the session settings registered per target (host, port, user, protocol and options), from the one call
// the plug-ins make at start. No transfer is done.
using System;
using System.Collections.Generic;

namespace WinSCP
{
    /// <summary>The transfer protocols a session can use.</summary>
    public enum Protocol { Sftp, Scp, Ftp, Webdav, S3 }
}

namespace FreeSwitch.Filetransfer
{
    /// <summary>The session settings of one transfer target.</summary>
    public sealed class FiletransferTarget
    {
        public string Host { get; internal set; }
        public string User { get; internal set; }
        public string Password { get; internal set; }
        public int Port { get; internal set; }
        public string HostKeyFingerprint { get; internal set; }
        public WinSCP.Protocol Protocol { get; internal set; }
        public string PrivateKeyPath { get; internal set; }
        public IReadOnlyDictionary<string, string> Options { get; internal set; }
    }

    /// <summary>Registers where the sessions of a target go; a later Initialize of the same target replaces its settings.</summary>
    public static class FiletransferSessionFactory
    {
        public const string TARGET_ID_XCC = "XCC";

        private static readonly Dictionary<string, FiletransferTarget> s_targets = new Dictionary<string, FiletransferTarget>(StringComparer.OrdinalIgnoreCase);

        public static void Initialize(string a_targetId, string a_host, string a_user, string a_password, int a_port,
            string a_hostKeyFingerprint, WinSCP.Protocol a_protocol, string a_privateKeyPath, IDictionary<string, string> a_options)
        {
            if (string.IsNullOrEmpty(a_targetId))
                throw new ArgumentNullException(nameof(a_targetId));
            if (string.IsNullOrEmpty(a_host))
                throw new ArgumentException("No host for target " + a_targetId, nameof(a_host));
            var target = new FiletransferTarget
            {
                Host = a_host, User = a_user, Password = a_password, Port = a_port, HostKeyFingerprint = a_hostKeyFingerprint,
                Protocol = a_protocol, PrivateKeyPath = a_privateKeyPath,
                Options = new Dictionary<string, string>(a_options ?? new Dictionary<string, string>()),
            };
            lock (s_targets)
                s_targets[a_targetId] = target;
        }

        /// <summary>The settings of a target; null if it was not initialized.</summary>
        public static FiletransferTarget GetTarget(string a_targetId)
        {
            lock (s_targets)
                return s_targets.TryGetValue(a_targetId ?? "", out var t) ? t : null;
        }
    }
}
