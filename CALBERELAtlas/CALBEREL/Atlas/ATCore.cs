using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas
{
    /// <summary>An exception whose message is a resource string, so each reader gets it in his language.</summary>
    [Serializable]
    public class ATException : Exception
    {
        public ATException(ATResourceString a_message) : base(a_message?.GetLocalValue(CultureInfo.InvariantCulture))
        {
            ResourceMessage = a_message;
        }

        public ATResourceString ResourceMessage { get; }

        /// <summary>The message in a_culture; with a_withInner the messages of the inner exceptions follow, one a line.</summary>
        public string GetMessageLocale(CultureInfo a_culture, bool a_withInner)
        {
            string message = ResourceMessage?.GetLocalValue(a_culture) ?? Message;
            for (Exception inner = a_withInner ? InnerException : null; inner != null; inner = inner.InnerException)
            {
                message += Environment.NewLine + ((inner as ATException)?.GetMessageLocale(a_culture, false) ?? inner.Message);
            }
            return message;
        }
    }

    /// <summary>The server's run state as the loader announces it. Two names stand for the shutdown.</summary>
    public enum ATServerState
    {
        Starting,
        Running,
        ShuttingDown,
        ServerStateShutdownInProgress = ShuttingDown,
        Stopped
    }

    public static class ATServices
    {
        /// <summary>The server's own system user.</summary>
        public static readonly ATGuid UserXSSystemGuid = new ATGuid("{00000000-0000-0000-0000-000000000001}");
    }

    /// <summary>Settings of the server's configuration that the modules read; the host sets them.</summary>
    public static class AtlasConfig
    {
        public static bool IsFederationActivated { get; set; }
        public static bool BypassInboundCertificate { get; set; }
        public static bool BypassOutboundCertificate { get; set; }
        /// <summary>Longest subscription expiry (seconds) granted to an inbound SUBSCRIBE.</summary>
        public static int SubscriptionsExpiryInbound { get; set; } = 3600;
        public static int CountOfDaysCertificateIsValidBeforeNotification { get; set; } = 30;
        public static bool DeleteAuthorizations { get; set; }
    }

    /// <summary>A list of addresses (and optional values beside them) written for a trace line.</summary>
    public class ATUriTrace
    {
        private readonly List<ATUri> m_uris;
        private readonly List<object> m_values;

        public ATUriTrace(IEnumerable<ATUri> a_uris) : this(a_uris, null) { }

        public ATUriTrace(IEnumerable<ATUri> a_uris, IEnumerable<object> a_values)
        {
            m_uris = a_uris?.ToList() ?? new List<ATUri>();
            m_values = a_values?.ToList();
        }

        public override string ToString()
        {
            return string.Join(", ", m_uris.Select((uri, i) =>
                (uri?.ToString() ?? "null") + (m_values != null && i < m_values.Count ? "=" + m_values[i] : string.Empty)));
        }
    }

    /// <summary>Event arguments carrying one value.</summary>
    public class ATEventArg<T> : EventArgs
    {
        public ATEventArg(T a_value) { Value = a_value; }

        public T Value { get; }
    }
}
