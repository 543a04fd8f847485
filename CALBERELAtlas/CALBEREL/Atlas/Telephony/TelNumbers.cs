/*
 * Works with telephone numbers as text. TelUri.Normalize reduces a number to an optional leading
 * '+', digits, '*' and '#', and the parser, the rule array and the location service all build on
 * that form. TryParse sorts an address by scheme into tel, sip, mail or plain extension.
 * RegExpArray rewrites a number using the first rule that matches the whole string, and
 * CnoServiceClass shortens a canonical number relative to its own location. TelOptions is the
 * escaped key=value format that FwdItems uses to read and write a feature's forwardings, while
 * TelDialCommands picks '##' commands out of a dial string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CALBEREL.Atlas.Telephony
{
    /// <summary>A telephone address: tel:, sip:/sips: URI, or a plain number (extension).</summary>
    public class TelUri : IEquatable<TelUri>
    {
        public enum UriKind { Extension, Tel, Sip, Mail }

        private static readonly Regex s_mail = new Regex(@"^[^@\s:]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        public TelUri(string a_number, UriKind a_kind, string a_host = null)
        {
            Number = a_number ?? string.Empty;
            Kind = a_kind;
            Host = a_host;
        }

        public string Number { get; }
        public UriKind Kind { get; }
        public string Host { get; }

        public bool IsAnyKind(params UriKind[] a_kinds) => a_kinds != null && a_kinds.Contains(Kind);

        /// <summary>tel:+4989123;ext=1 -> Tel "+4989123"; sip:123@host -> Sip "123"; "0 89-12" -> Extension "08912".</summary>
        public static bool TryParse(string a_text, out TelUri a_uri)
        {
            a_uri = null;
            if (string.IsNullOrWhiteSpace(a_text))
                return false;
            var text = a_text.Trim();
            // Only a colon after at least one character starts a scheme. ':123' therefore has no
            // scheme, and since Normalize rejects ':', it fails to parse.
            int colon = text.IndexOf(':');
            var scheme = colon > 0 ? text.Substring(0, colon).ToLowerInvariant() : null;
            if (scheme == "tel")
            {
                // URI parameters after ';' are dropped. A tel number with letters, such as
                // 'tel:abc', normalizes to empty and fails.
                var number = Normalize(text.Substring(colon + 1).Split(';')[0]);
                if (string.IsNullOrEmpty(number))
                    return false;
                a_uri = new TelUri(number, UriKind.Tel);
                return true;
            }
            if (scheme == "sip" || scheme == "sips")
            {
                var rest = text.Substring(colon + 1).Split(';')[0];
                int at = rest.IndexOf('@');
                var user = at >= 0 ? rest.Substring(0, at) : rest;
                var host = at >= 0 ? rest.Substring(at + 1) : null;
                var number = Normalize(user);
                // A sip user that is not a number, such as 'alice', is kept as written, so sip
                // input always parses, even 'sip:@host' with an empty number. The host is kept
                // with any port.
                a_uri = new TelUri(string.IsNullOrEmpty(number) ? user : number, UriKind.Sip, host);
                return true;
            }
            if (scheme == "mailto" || s_mail.IsMatch(text))
            {
                // A mailto address is taken as everything after the colon, without checking it
                // against the mail pattern.
                a_uri = new TelUri(scheme == "mailto" ? text.Substring(colon + 1) : text, UriKind.Mail);
                return true;
            }
            // Any other scheme leaves its ':' in the text, which Normalize rejects, so e.g.
            // 'http:x' fails. For example, '+49 (89) 123-45' gives Extension '+498912345'.
            var plain = Normalize(text);
            if (string.IsNullOrEmpty(plain))
                return false;
            a_uri = new TelUri(plain, UriKind.Extension);
            return true;
        }

        /// <summary>Keeps a leading '+', digits, '*' and '#'; drops separators like blanks, '-', '/', '(', ')'.</summary>
        public static string Normalize(string a_number)
        {
            if (a_number == null)
                return null;
            var sb = new StringBuilder();
            foreach (var c in a_number.Trim())
            {
                // A '+' counts only before any kept character, so ' +49' keeps it but '49+1'
                // fails. char.IsDigit also accepts decimal digits of other scripts.
                if (char.IsDigit(c) || c == '*' || c == '#' || (c == '+' && sb.Length == 0))
                    sb.Append(c);
                else if (c == ' ' || c == '-' || c == '/' || c == '(' || c == ')' || c == '.')
                    continue;
                else
                    return string.Empty;
            }
            return sb.ToString();
        }

        public static bool IsValidEMail(string a_text) => !string.IsNullOrWhiteSpace(a_text) && s_mail.IsMatch(a_text.Trim());

        /// <summary>
        /// Host is ignored, so sip:123@a equals sip:123@b. Numbers compare ordinally, so mail
        /// addresses differing only in case are not equal. GetHashCode also leaves Host out, which
        /// keeps it consistent with Equals.
        /// </summary>
        public bool Equals(TelUri other) => !(other is null) && other.Kind == Kind && other.Number == Number;
        public override bool Equals(object obj) => Equals(obj as TelUri);
        public override int GetHashCode() => (Number ?? string.Empty).GetHashCode() ^ (int)Kind;
        public static bool operator ==(TelUri a, TelUri b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(TelUri a, TelUri b) => !(a == b);

        public override string ToString()
        {
            switch (Kind)
            {
                case UriKind.Tel: return "tel:" + Number;
                case UriKind.Sip: return "sip:" + Number + (Host != null ? "@" + Host : string.Empty);
                // Mail and Extension print just the number. TryParse reads that back as the same
                // kind, as long as a mail address fits the pattern.
                default: return Number;
            }
        }
    }

    /// <summary>
    /// Number rules "pattern=replacement", one per line or separated by ';'. TryReplace applies the first
    /// rule whose pattern matches the whole input. Mode Valid keeps a rule only if its pattern compiles;
    /// Strict rejects the whole set on one bad rule.
    /// </summary>
    public partial class RegExpArray
    {
        public enum enumMode { Valid, Strict, PARSE = Valid, eExtern = Valid }

        /// <summary>
        /// Each rule keeps its anchored regex, its replacement and its source line; TryReplace
        /// reports the source line as the matching rule.
        /// </summary>
        private List<(Regex regex, string replacement, string text)> m_rules = new List<(Regex, string, string)>();

        public RegExpArray(enumMode a_mode, string a_name)
        {
            Mode = a_mode;
            Name = a_name;
        }

        public enumMode Mode { get; }
        public string Name { get; }
        public int Count => m_rules.Count;
        public string ParseReport { get; private set; } = string.Empty;

        public InitResult Initialize(string a_rules)
        {
            var rules = new List<(Regex, string, string)>();
            var report = new StringBuilder();
            bool ok = true;
            // ';' and line breaks both separate rules, so a pattern can never contain ';'. Blank
            // pieces are skipped.
            foreach (var raw in (a_rules ?? string.Empty).Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim();
                if (line.Length == 0)
                    continue;
                int eq = line.IndexOf('=');
                // A missing '=' or an empty pattern is an error. The pattern ends at the first
                // '=', so only the replacement may contain one.
                if (eq <= 0)
                {
                    ok = false;
                    report.Append($"'{line}': missing '='; ");
                    continue;
                }
                var pattern = line.Substring(0, eq).Trim();
                try
                {
                    // The non-capturing wrap anchors the whole pattern without shifting group
                    // numbers. So a rule '0(\d+)=+4989$1' turns '0123' into '+4989123' but ignores
                    // 'x0123'.
                    rules.Add((new Regex("^(?:" + pattern + ")$", RegexOptions.CultureInvariant), line.Substring(eq + 1).Trim(), line));
                }
                catch (ArgumentException ex)
                {
                    ok = false;
                    report.Append($"'{line}': {ex.Message}; ");
                }
            }
            ParseReport = report.ToString();
            // Each call replaces all earlier rules. Strict drops every rule on a single error.
            // Valid keeps the good rules but still sets eError and returns Ok false.
            m_rules = ok || Mode == enumMode.Valid ? rules : new List<(Regex, string, string)>();
            InternalState = ok ? enumInternalState.OK : enumInternalState.eError;
            return new InitResult { Ok = ok };
        }

        /// <summary>On a match: a_output = replaced input, a_rule = the rule; returns true.</summary>
        public bool TryReplace(string a_input, ref string a_output, ref string a_rule, bool a_normalize = false)
        {
            if (a_input == null)
                return false;
            // Normalize returns null only for null, which was handled above. So an input it
            // rejects becomes the empty string and can only match a rule whose pattern accepts an
            // empty number.
            var input = a_normalize ? TelUri.Normalize(a_input) ?? a_input : a_input;
            foreach (var rule in m_rules)
            {
                // Rules are tried in the order they were written, and the first match wins. With
                // no match, a_output and a_rule keep the caller's values.
                if (rule.regex.IsMatch(input))
                {
                    // Because the regex is anchored, Replace rewrites the whole input exactly
                    // once.
                    a_output = rule.regex.Replace(input, rule.replacement);
                    a_rule = rule.text;
                    return true;
                }
            }
            return false;
        }

        public override string ToString() => $"{Name}: {m_rules.Count} rule(s){(ParseReport.Length > 0 ? ", errors: " + ParseReport : string.Empty)}";
    }

    /// <summary>
    /// Number service of a location: country code, area code, own number (trunk) and length of internal numbers.
    /// Converts canonical numbers (+CC AC HN EXT) to the shortest form a user there dials.
    /// </summary>
    public partial class CnoServiceClass
    {
        public string CountryCode { get; set; } = string.Empty;
        public string AreaCode { get; set; } = string.Empty;
        public string HomeNumber { get; set; } = string.Empty;
        public int InternalCnoLength { get; set; }
        /// <summary>Settings are kept in memory only, not stored.</summary>
        public bool DisableRegistryStorage { get; set; }
        public string InternationalDialPrefix { get; set; } = "00";
        public string LongDistanceDialPrefix { get; set; } = "0";

        /// <summary>
        /// Example with CountryCode 49, AreaCode 89, HomeNumber 1234: '0049891234567' becomes
        /// '+49891234567' and then '567'. '+4989555' gives '555', '+4930111' gives '030111', and
        /// '+33123' stays as it is.
        /// </summary>
        public string PhoneToDisplay(string a_number, bool a_incoming = false)
        {
            var n = TelUri.Normalize(a_number);
            // Null stays null, and a number Normalize rejects comes back empty.
            if (string.IsNullOrEmpty(n))
                return n;
            if (n.StartsWith(InternationalDialPrefix) && InternationalDialPrefix.Length > 0)
                n = "+" + n.Substring(InternationalDialPrefix.Length);
            var own = "+" + CountryCode + AreaCode + HomeNumber;
            // The own number alone is not longer than the prefix, so '+49891234' falls through to
            // the area rule and shows as '1234'.
            if (n.StartsWith("+") && HomeNumber.Length > 0 && n.StartsWith(own) && n.Length > own.Length)
                return n.Substring(own.Length);
            // Without an area code this rule is skipped, and the country rule below adds the
            // long-distance prefix.
            if (n.StartsWith("+" + CountryCode + AreaCode) && AreaCode.Length > 0)
                return n.Substring(1 + CountryCode.Length + AreaCode.Length);
            if (n.StartsWith("+" + CountryCode) && CountryCode.Length > 0)
                return LongDistanceDialPrefix + n.Substring(1 + CountryCode.Length);
            return n;
        }

        /// <summary>A number longer than the internal numbers, or canonical, is external.</summary>
        public bool IsExternal(string a_number)
        {
            var n = TelUri.Normalize(a_number);
            if (string.IsNullOrEmpty(n))
                return false;
            // With InternalCnoLength 3, '123' is internal and '0891234' is external. With 0, only
            // canonical '+' numbers count as external. A number Normalize rejects is never
            // external.
            return n.StartsWith("+") || (InternalCnoLength > 0 && n.Length > InternalCnoLength);
        }
    }

    /// <summary>
    /// Dial commands typed into the destination of a make call: "##command" or "##command=argument". A
    /// command is handed to the handler and not dialled.
    /// </summary>
    public class TelDialCommands
    {
        public enum DialCommand { Unknown, UpdateText, DefinePassword, Sequence }

        private const string Prefix = "##";
        private readonly Func<DialCommand, string, bool?> m_handler;

        public TelDialCommands(Func<DialCommand, string, bool?> a_handler = null, bool a_enabled = true)
        {
            m_handler = a_handler;
            Enabled = a_enabled;
        }

        public bool Enabled { get; set; }

        /// <summary>null: no dial command (dial it); else the handler's result (false: failed).</summary>
        public bool? Parse(string a_destination)
        {
            // Returning null hands the destination back to be dialled as it is; this also happens
            // when commands are disabled.
            if (!Enabled || a_destination == null || !a_destination.StartsWith(Prefix))
                return null;
            var body = a_destination.Substring(Prefix.Length);
            int eq = body.IndexOf('=');
            // The name ends at the first '=', so '##UpdateText=a=b' passes 'a=b' as the argument,
            // untrimmed. Without '=', the argument is null.
            var name = eq >= 0 ? body.Substring(0, eq) : body;
            var arg = eq >= 0 ? body.Substring(eq + 1) : null;
            // Names match in any case after trimming. Enum.TryParse also accepts a number, so
            // '##2' selects the command whose value is 2.
            if (!Enum.TryParse(name.Trim(), true, out DialCommand cmd) || cmd == DialCommand.Unknown)
                return null;
            // A recognised command is never dialled. With no handler, or with a handler that
            // returns null, the result is false.
            return m_handler?.Invoke(cmd, arg) ?? false;
        }

        /// <summary>The dial command in a_destination (command, argument, handler result); null if none. a_local: only parse.</summary>
        public Tuple<DialCommand, string, bool?> Parse(string a_destination, bool a_local)
        {
            if (!Enabled || a_destination == null || !a_destination.StartsWith(Prefix))
                return null;
            var body = a_destination.Substring(Prefix.Length);
            int eq = body.IndexOf('=');
            if (!Enum.TryParse((eq >= 0 ? body.Substring(0, eq) : body).Trim(), true, out DialCommand cmd) || cmd == DialCommand.Unknown)
                return null;
            var arg = eq >= 0 ? body.Substring(eq + 1) : null;
            // Unlike the other overload, a missing handler leaves the result null here. a_local
            // also leaves it null, because it only parses and never runs the handler.
            return Tuple.Create(cmd, arg, a_local ? (bool?)null : m_handler?.Invoke(cmd, arg));
        }
    }

    /// <summary>Options as a flat string "key=value;key=value"; ';' and '=' in values are escaped by '\'.</summary>
    public partial class TelOptions
    {
        /// <summary>
        /// A list, so keys keep their insertion order in Options. Lookups ignore case and take the
        /// first match.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> m_items = new List<KeyValuePair<string, string>>();

        public TelOptions(object a_data = null)
        {
            // The items are copied into this instance's own list, so later sets on either side do
            // not affect the other.
            if (a_data is TelOptions o)
                m_items.AddRange(o.m_items);
            else if (a_data != null)
                OptionsFromFlatString(a_data.ToString());
        }

        /// <summary>
        /// An empty value still writes 'key='. Setting a key again moves it to the end of the
        /// order.
        /// </summary>
        public string Options => string.Join(";", m_items.Select(x => Escape(x.Key) + "=" + Escape(x.Value)));

        public void OptionsFromFlatString(string a_text)
        {
            m_items.Clear();
            if (string.IsNullOrEmpty(a_text))
                return;
            // Example: 'a\;b=c\=d;e;;=x' gives key 'a;b' with value 'c=d' and key 'e' with an
            // empty value. The empty part and the part without a key are skipped.
            foreach (var part in Split(a_text, ';'))
            {
                var kv = Split(part, '=').ToList();
                if (kv.Count == 0 || kv[0].Length == 0)
                    continue;
                // Unescaped '=' after the first one are joined back, so 'k=a=b' keeps 'a=b'. A key
                // given twice is stored twice, and GetString sees the first.
                m_items.Add(new KeyValuePair<string, string>(Unescape(kv[0]), kv.Count > 1 ? Unescape(string.Join("=", kv.Skip(1))) : string.Empty));
            }
        }

        public string GetString(string a_key, string a_default = null)
        {
            var i = m_items.FindIndex(x => string.Equals(x.Key, a_key, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? m_items[i].Value : a_default;
        }

        /// <summary>
        /// A missing key, or text that is not an int, gives a_default.
        /// </summary>
        public int GetInt(string a_key, int a_default = 0) => int.TryParse(GetString(a_key), out var v) ? v : a_default;
        /// <summary>
        /// A present value is true only for '1' or 'true' in any case, so 'yes' and '0' both read
        /// as false.
        /// </summary>
        public bool GetBool(string a_key, bool a_default = false) { var s = GetString(a_key); return s == null ? a_default : s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase); }

        public void SetString(string a_key, string a_value)
        {
            // Removes every entry of the key in any case, so a null value just deletes it. The new
            // entry keeps the casing given here.
            m_items.RemoveAll(x => string.Equals(x.Key, a_key, StringComparison.OrdinalIgnoreCase));
            if (a_value != null)
                m_items.Add(new KeyValuePair<string, string>(a_key, a_value));
        }

        public void SetInt(string a_key, int a_value) => SetString(a_key, a_value.ToString());
        public void SetBool(string a_key, bool a_value) => SetString(a_key, a_value ? "1" : "0");

        public override string ToString() => Options;

        /// <summary>
        /// Backslashes are escaped first, so the backslashes added later for ';' and '=' are not
        /// doubled.
        /// </summary>
        private static string Escape(string s) => (s ?? string.Empty).Replace("\\", "\\\\").Replace(";", "\\;").Replace("=", "\\=");

        /// <summary>Splits at separators not escaped by '\'; the parts keep their escapes.</summary>
        private static IEnumerable<string> Split(string a_text, char a_sep)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < a_text.Length; i++)
            {
                var c = a_text[i];
                // An escape pair is copied whole and skipped over, so an escaped separator does
                // not split. A '\' at the very end stays literal.
                if (c == '\\' && i + 1 < a_text.Length) { sb.Append(c).Append(a_text[++i]); continue; }
                if (c == a_sep) { yield return sb.ToString(); sb.Clear(); continue; }
                sb.Append(c);
            }
            // Always yields at least one part: the empty string for empty text.
            yield return sb.ToString();
        }

        private static string Unescape(string a_text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < a_text.Length; i++)
                sb.Append(a_text[i] == '\\' && i + 1 < a_text.Length ? a_text[++i] : a_text[i]);
            return sb.ToString();
        }
    }

    /// <summary>One forwarding of a line feature (e.g. AlwaysForward to a number).</summary>
    public class FwdItem
    {
        public enumFeatures Type { get; set; }
        public enumFeatureForwardFlags Flags { get; set; }
        public enumFeatureStates State { get; set; }
        public string FwdNumber { get; set; }
        public int FwdDelay { get; set; }
        public enumFeatureForwardFlags Mode { get; set; }

        public override string ToString() => $"FwdItem({Type},{State},{Flags},{FwdNumber})";
    }

    /// <summary>
    /// The forwardings of a feature, read from and written to the feature data: options "Count", then per
    /// item i "Number{i}", "Flags{i}", "State{i}", "Delay{i}" (item 0 also without index).
    /// </summary>
    public partial class FwdItems : List<FwdItem>
    {
        public FwdItems() { }
        public FwdItems(IEnumerable<FwdItem> a_items) : base(a_items ?? Enumerable.Empty<FwdItem>()) { }

        /// <summary>Reads the items of a_type; an item without state takes a_state. No data and Disabled gives one disabled item.</summary>
        public void Parse(enumFeatures a_type, enumFeatureStates a_state, TelOptions a_data)
        {
            // Only items of a_type are replaced; forwardings of other features stay in the list.
            RemoveAll(x => x.Type == a_type);
            var data = a_data ?? new TelOptions();
            // Without a 'Count' entry there is one item if 'Number0' or 'Number' exists, and none
            // otherwise, so null data adds nothing.
            int count = data.GetInt("Count", data.GetString("Number0") != null || data.GetString("Number") != null ? 1 : 0);
            for (int i = 0; i < count; i++)
            {
                // Item 0 also reads the unindexed 'Number' and 'Flags' keys. A Count above the
                // stored entries gives items with a null number and flags 0.
                var number = data.GetString("Number" + i) ?? (i == 0 ? data.GetString("Number") : null);
                var flags = (enumFeatureForwardFlags)data.GetInt("Flags" + i, i == 0 ? data.GetInt("Flags") : 0);
                // A non-empty number always adds SendDestination, whatever the stored flags say.
                if (!string.IsNullOrEmpty(number))
                    flags |= enumFeatureForwardFlags.SendDestination;
                // The state is read by name in any case, and a missing or unparsable one takes
                // a_state. Example: 'Count=2;Number0=123;State1=Enabled' with a_state Disabled
                // gives '123', Disabled, with SendDestination, then an item with no number,
                // Enabled.
                var state = data.GetString("State" + i) is string s && Enum.TryParse(s, true, out enumFeatureStates st) ? st : a_state;
                Add(new FwdItem { Type = a_type, FwdNumber = number, Flags = flags, State = state, FwdDelay = data.GetInt("Delay" + i) });
            }
        }

        /// <summary>Writes the items of a_type; the feature state is Enabled if any item is. false if there is none.</summary>
        public bool Serialize(enumFeatures a_type, ref enumFeatureStates a_state, ref TelOptions a_data)
        {
            var items = this.Where(x => x.Type == a_type).ToList();
            // With no item of a_type, a_state and a_data are left as they were.
            if (items.Count == 0)
                return false;
            // A fresh TelOptions replaces a_data, so any other keys the caller had in it are lost.
            var data = new TelOptions();
            data.SetInt("Count", items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                // Keys are always written with an index. A null number is written as empty, which
                // Parse reads back without adding SendDestination.
                data.SetString("Number" + i, items[i].FwdNumber ?? string.Empty);
                data.SetInt("Flags" + i, (int)items[i].Flags);
                data.SetString("State" + i, items[i].State.ToString());
                // A zero delay is not written; Parse reads a missing delay as 0, so the round trip
                // keeps it.
                if (items[i].FwdDelay != 0)
                    data.SetInt("Delay" + i, items[i].FwdDelay);
            }
            // Any item state other than Enabled counts as Disabled for the feature.
            a_state = items.Any(x => x.State == enumFeatureStates.Enabled) ? enumFeatureStates.Enabled : enumFeatureStates.Disabled;
            a_data = data;
            return true;
        }
    }
}
