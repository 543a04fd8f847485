/*
 * Provides the call-state, number-format and phone-state flag enums and adds helper members for
 * number conversion, per-thread softphone context, option keys, serialized tasks and call
 * forwarding. A number is converted in stages. PhoneToDisplayFmt applies the RegExpPhoneToDisplay
 * rules. DisplayToDisplayFmt then applies the RegExpDisplayToDisplay rules. DialableToDisplay
 * turns the result into canonical "+" form, and a final switch rewrites that form for the
 * requested enumCallNumberFormat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

// The framework members the FreeSWITCH gateway plug-in (003) calls in the form it calls them.
namespace CALBEREL.Atlas.Telephony
{
    /// <summary>Further call state flags (call info CI_FLAGS2_DATA / CI_CALLSTATEFLAGS2).</summary>
    [Flags]
    public enum enumCallStateFlags2 : long
    {
        /// <summary>
        /// Every member is its own bit, so states combine with | and are tested with &amp;.
        /// </summary>
        None = 0,
        Answered = 0x1,
        AssistedCall = 0x2,
        CallHeld = 0x4,
        DialConnected = 0x8,
        Dialed = 0x10,
        Ringing = 0x20,
        SentConnected = 0x40,
        CSF2_ASSISTED = 0x80,
        CSF2_ASSISTED_ALERTING = 0x100,
        CSF2_ASSISTED_SIGNALLING = 0x200,
        CSF2_CALL_QUEUE = 0x400,
        CSF2_CAMPON = 0x800,
        CSF2_OPENSCAPE_REQUIRED = 0x1000,
        CSF2_UNPARK = 0x2000,
    }

    /// <summary>Forms a number service writes a number in.</summary>
    public enum enumCallNumberFormat
    {
        /// <summary>
        /// E164Fmt, CNF_E164 and e164 share the value 0, so they compare equal, and ToString of 0
        /// may return any of the three names.
        /// </summary>
        E164Fmt = 0,
        CNF_E164 = E164Fmt,
        e164 = E164Fmt,
        ForCall = 1,
        E164_NO_PLUS = 2,
        format_country = 3,
        format_national = 4,
        ASTERISK = 5,
    }

    /// <summary>Number formats of a pbx setting.</summary>
    public enum enumTelephoneNumberFormat { eCanonical = 0, eInternational = 1, eNational = 2, eExtension = 3 }

    [Flags]
    public enum enumPhoneStates
    {
        None = 0,
        UNINITIALIZED = 0x1,
        OFF = 0x2,
        Idle = 0x4,
        Inservice = 0x8,
        InService = Inservice,
        /// <summary>
        /// 0x10 | 0x8 gives 0x18, so a test (x &amp; Inservice) == Inservice is also true for
        /// NowInservice.
        /// </summary>
        NowInservice = 0x10 | Inservice,
        OutOfService = 0x20,
        Ring_Silent = 0x40,
    }

    public enum enumTelephonyVersion { v4096 = 4096 }

    public enum enumCstaDeviceCategory { XCstaCategory_Unknown = 0, XCstaCategory_PhoneCallControl = 1 }

    /// <summary>Display flags of a number service.</summary>
    public class XdDispMisc
    {
        [Flags]
        public enum XdDispMiscFlags
        {
            None = 0,
            FLAG_STRIP_EXTDIALPREFIX_INBOUND = 0x1,
            FLAG_STRIP_EXTDIALPREFIX_OUTBOUND = 0x2,
            PlainNoPrefixEnabled = 0x4,
        }
    }

    /// <summary>Per-thread data of the telephony calls: the softphone a request came from.</summary>
    public static class TelThreadContext
    {
        /// <summary>
        /// Each thread sees its own value, starting as null. A value set before an await is not
        /// seen by code that resumes on another thread.
        /// </summary>
        [ThreadStatic] private static Guid? s_softphoneGuid;
        public static Guid? SofthoneGuid { get => s_softphoneGuid; set => s_softphoneGuid = value; }
    }

    /// <summary>The external dial prefixes of a number service; as text the first one.</summary>
    public class DialPrefixes : List<string>
    {
        /// <summary>
        /// Null entries are dropped, so Count covers only real prefixes; calling it with no
        /// arguments gives an empty list.
        /// </summary>
        public DialPrefixes(params string[] a_prefixes) : base(a_prefixes.Where(x => x != null)) { }
        /// <summary>
        /// An index at or past Count gives an empty string instead of throwing. This applies only
        /// when the indexer is called through the DialPrefixes type, since the base List indexer
        /// still throws.
        /// </summary>
        public new string this[int a_index] => a_index < Count ? base[a_index] : string.Empty;
        /// <summary>
        /// A null DialPrefixes converts to null; otherwise the result is the first prefix, or an
        /// empty string when there is none.
        /// </summary>
        public static implicit operator string(DialPrefixes a_prefixes) => a_prefixes?.ToString();
        public override string ToString() => Count > 0 ? base[0] : string.Empty;
    }

    public partial class Property
    {
        /// <summary>
        /// Throws FormatException when Value holds text that is not a number.
        /// </summary>
        public int IntValue => System.Convert.ToInt32(Value);
    }

    public partial class CnoServiceClass
    {
        public XdDispMisc.XdDispMiscFlags Flags { get; set; }
        public DialPrefixes ExternalDialPrefix { get; set; } = new DialPrefixes();
        /// <summary>Rules "pattern, replacement" (string[n,2]) applied before the conversions; null if none.</summary>
        public object RegExpPhoneToDisplay { get; set; }
        public object RegExpDisplayToDisplay { get; set; }

        /// <summary>A number as dialled or shown (external prefix, long distance, international, internal) in canonical form.</summary>
        public string DialableToDisplay(string a_number)
        {
            // Example with external prefix "0", international "00", long distance "0", country
            // "49" and internal length 3: "0030123" loses "0" to give "030123", which matches the
            // long-distance prefix and yields "+4930123".
            var n = TelUri.Normalize(a_number);
            // Empty input and numbers already in "+" form are returned unchanged.
            if (string.IsNullOrEmpty(n) || n.StartsWith("+"))
                return n;
            var ext = ExternalDialPrefix.ToString();
            // The external prefix is removed only when the rest is longer than an internal number.
            // With prefix "0" and internal length 3, "012" is kept as it is.
            if (ext.Length > 0 && n.StartsWith(ext) && n.Length - ext.Length > InternalCnoLength)
                n = n.Substring(ext.Length);
            // The international prefix is tested before the long-distance one because "0" is a
            // start of "00"; in the other order "0049..." would become "+49049...".
            if (InternationalDialPrefix.Length > 0 && n.StartsWith(InternationalDialPrefix))
                return "+" + n.Substring(InternationalDialPrefix.Length);
            if (LongDistanceDialPrefix.Length > 0 && n.StartsWith(LongDistanceDialPrefix))
                return "+" + CountryCode + n.Substring(LongDistanceDialPrefix.Length);
            // Short numbers count as internal extensions. With a HomeNumber they become "+" +
            // country + area + home + extension; without one they stay as dialled.
            if (InternalCnoLength > 0 && n.Length <= InternalCnoLength)
                return HomeNumber.Length > 0 ? "+" + CountryCode + AreaCode + HomeNumber + n : n;
            // Anything left is treated as a local number in the own area; without a CountryCode it
            // is returned unchanged.
            return CountryCode.Length > 0 ? "+" + CountryCode + AreaCode + n : n;
        }

        public string DisplayToDisplayFmt(string a_number, enumCallNumberFormat a_format = enumCallNumberFormat.E164Fmt)
        {
            var n = DialableToDisplay(Apply(RegExpDisplayToDisplay, a_number));
            // A result without "+" (no country code configured) is returned as it is, whatever
            // format was asked for.
            if (string.IsNullOrEmpty(n) || !n.StartsWith("+"))
                return n;
            switch (a_format)
            {
                // "+4930123" becomes "4930123".
                case enumCallNumberFormat.E164_NO_PLUS: return n.Substring(1);
                // With international prefix "00", "+4930123" becomes "004930123".
                case enumCallNumberFormat.format_country: return InternationalDialPrefix + n.Substring(1);
                case enumCallNumberFormat.format_national:
                    // Own country, long distance "0": "+4930123" becomes "030123". A foreign
                    // "+3312" becomes "003312".
                    return CountryCode.Length > 0 && n.StartsWith("+" + CountryCode) ? LongDistanceDialPrefix + n.Substring(1 + CountryCode.Length) : InternationalDialPrefix + n.Substring(1);
                default: return n;
            }
        }

        public string PhoneToDisplayFmt(string a_number, bool a_incoming, enumCallNumberFormat a_format = enumCallNumberFormat.E164Fmt)
            => DisplayToDisplayFmt(Apply(RegExpPhoneToDisplay, a_number), a_format);

        private static string Apply(object a_rules, string a_number)
        {
            // Rules that are null or not a string[,] leave the number unchanged.
            if (a_number == null || !(a_rules is string[,] rules))
                return a_number;
            // Only the first matching pattern is applied and later rules are not tried; an invalid
            // pattern makes the Regex constructor throw.
            for (int i = 0; i < rules.GetLength(0); i++)
            {
                var r = new System.Text.RegularExpressions.Regex(rules[i, 0]);
                if (r.IsMatch(a_number))
                    return r.Replace(a_number, rules[i, 1]);
            }
            return a_number;
        }
    }

    public partial class RegExpArray
    {
        /// <summary>
        /// OK, eSuccessful and eActive are the same value 0.
        /// </summary>
        public enum enumInternalState { OK = 0, eSuccessful = OK, eActive = OK, eError = 1, eEmpty = 2 }

        /// <summary>OK once the rules parsed, eEmpty without rules, eError after a failed parse.</summary>
        public enumInternalState InternalState { get; private set; } = enumInternalState.eEmpty;

        /// <summary>The result of Initialize: true / OK when the rules parsed.</summary>
        public struct InitResult
        {
            public bool Ok;
            public static implicit operator bool(InitResult a_result) => a_result.Ok;
            /// <summary>
            /// A failed result maps to eError, never to eEmpty.
            /// </summary>
            public static implicit operator enumInternalState(InitResult a_result) => a_result.Ok ? enumInternalState.OK : enumInternalState.eError;
        }
    }

    public partial class TelOptions
    {
        /// <summary>
        /// The key is section + "." + key, e.g. ("Sip", "Port") gives "Sip.Port".
        /// </summary>
        public string GetString(string a_section, string a_key, string a_default) => GetString(a_section + "." + a_key, a_default);
        public void SetListString(string a_section, string a_key, IEnumerable<string> a_values, char a_separator)
            => SetString(a_section + "." + a_key, string.Join(a_separator.ToString(), a_values ?? Enumerable.Empty<string>()));
    }

    public partial class TelTaskQueue
    {
        public Task<T> EnqueueFunc2<T>(Func<T> a_func) => EnqueueFunc(a_func);

        /// <summary>Runs the asynchronous function in turn; the next item waits until it completed.</summary>
        public Task<T> EnqueueFunc2<T>(Func<Task<T>> a_func)
        {
            // SetResult may run awaiting continuations synchronously on the thread that runs the
            // queued action.
            var tcs = new TaskCompletionSource<T>();
            EnqueueAction(() =>
            {
                // Blocking on GetResult holds the queue until the asynchronous work has finished.
                // Synchronous throws and faults of the returned task both reach the returned task,
                // unwrapped.
                try { tcs.SetResult(a_func().GetAwaiter().GetResult()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }
    }

    public partial class FwdItems
    {
        public FwdItems(enumFeatures a_type) { Type = a_type; }
        public enumFeatures Type { get; }

        /// <summary>The modes whose items are reset to their defaults when written.</summary>
        public enumFeatureForwardFlags ModesReset { get; set; }

        /// <summary>The forwarding modes the line offers that no item here sets.</summary>
        public enumFeatureForwardFlags ModesUnused(PBX.Line a_line)
        {
            // The modes of all items are ORed together; an empty collection gives None.
            var used = this.Aggregate(enumFeatureForwardFlags.None, (m, i) => m | i.Mode);
            var offered = a_line != null && a_line.Properties.Contains("FeatureForwardFlags")
                ? (enumFeatureForwardFlags)Convert.ToInt32(a_line.Properties["FeatureForwardFlags"].Value) : ~enumFeatureForwardFlags.None;
            return offered & ~used;
        }
    }

    public static class XccExtensions
    {
        /// <summary>
        /// x &amp; (x-1) clears the lowest set bit, so a zero result means one bit was set. 8 &amp;
        /// 7 = 0 gives true; 6 &amp; 5 = 4 gives false. Zero is excluded first.
        /// </summary>
        public static bool IsOnlyOneBitSet(this int a_value) => a_value != 0 && (a_value & (a_value - 1)) == 0;

        /// <summary>Lets a task run on; a fault is written to the debug output.</summary>
        public static void Forget(this Task a_task)
            => a_task?.ContinueWith(t => System.Diagnostics.Debug.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);

        public static string DictionaryToString(this Dictionary<string, string> a_dict)
            => a_dict == null ? null : string.Join(";", a_dict.Select(x => x.Key + "=" + x.Value));

        public static enumCallStateFlags AddFlags(this enumCallStateFlags a_flags, enumCallStateFlags a_add) => a_flags | a_add;

        /// <summary>
        /// True only when all bits of Inservice are set, whatever other bits are present.
        /// </summary>
        public static bool IsInservice(this PBX.Line.LineState a_state) => (a_state & PBX.Line.LineState.Inservice) == PBX.Line.LineState.Inservice;
    }
}
