/*
 * Holds typed, named settings and lets their owner watch and veto changes. Every value passes
 * Normalize, so each type is stored in one form (int or long, bool, Guid, string), and the no-op
 * checks and IsDefault compare like with like. A PropertyCollection clones the definitions it is
 * built from and becomes the Owner of each copy. It routes every change through its AllowChange
 * check and its OnPropertyChange handlers, so an outside set through Value can be refused while
 * the owner's SetInternal cannot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.Telephony
{
    /// <summary>
    /// Raised before a property change takes effect; the value already holds the new value. a_oldValue is
    /// null for a set by the owner itself (SetProperty); a_allowed = false rejects an outside set.
    /// </summary>
    public delegate void PropertyChangeHandler(Property a_prop, object a_oldValue, ref bool a_allowed);

    /// <summary>A named, typed setting of a pbx or line.</summary>
    public partial class Property
    {
        /// <summary>
        /// The extra names are aliases of the four base values, so Int == Integer, and a switch on
        /// the base names covers every alias.
        /// </summary>
        public enum PropertyType { Integer, String, Boolean, TelGuid, Int = Integer, Bool = Boolean, GUID = TelGuid, TYPE_INT = Integer, TYPE_STRING = String, TYPE_BOOLEAN = Boolean, TypeLong = Integer, TypeString = String, TypeBool = Boolean, TypeGuid = TelGuid }

        [Flags]
        public enum PropertyFlag { Empty = 0, ReadOnly = 0x1, AlwaysReadOnly = 0x2, AlwaysWriteOnly = 0x4, CfgDlgOnly = 0x8, IgnoreForConfig = 0x10, NoConfig = 0x20, Invisible = 0x40, System = 0x80, None = Empty }

        private object m_value;

        public Property(string a_name, PropertyType a_type, PropertyFlag a_flag, object a_default)
        {
            Name = a_name ?? throw new ArgumentNullException(nameof(a_name));
            Type = a_type;
            Flag = a_flag;
            DefaultValue = Normalize(a_default);
            m_value = DefaultValue;
        }

        public string Name { get; }
        public PropertyType Type { get; }
        public PropertyFlag Flag { get; }
        public object DefaultValue { get; }
        public bool IsReadOnly => (Flag & (PropertyFlag.ReadOnly | PropertyFlag.AlwaysReadOnly)) != 0;
        public bool IsDefault => Equals(m_value, DefaultValue);

        /// <summary>The owner's collection; a set goes through it so that its handlers can veto.</summary>
        internal PropertyCollection Owner { get; set; }

        /// <summary>Sets from outside: read-only properties and vetoed changes throw and keep the old value.</summary>
        public object Value
        {
            get { return m_value; }
            set
            {
                // Normalizing first makes "5" and 5 on an Integer property the same value, so such
                // a set returns early without calling any handler.
                var newValue = Normalize(value);
                var old = m_value;
                if (Equals(old, newValue))
                    return;
                // A read-only property is refused up front. Otherwise AllowChange decides, and
                // with no owner or no AllowChange the change is allowed. Handlers still run on a
                // refused change and get the flag by ref, so the flag's value after the last
                // handler is what counts.
                bool allowed = !IsReadOnly && (Owner?.AllowChange?.Invoke(this) ?? true);
                // The new value is stored before the handlers run, so they can read it through the
                // property, as the delegate contract states.
                m_value = newValue;
                try
                {
                    Owner?.RaiseChange(this, old, ref allowed);
                }
                catch
                {
                    // A throwing handler leaves the old value in place, and the exception goes on
                    // to the caller.
                    m_value = old;
                    throw;
                }
                if (!allowed)
                {
                    // A veto restores the old value after the handlers have already seen the new
                    // one; they get no second call for the rollback.
                    m_value = old;
                    throw new TelException(enumTelErrors.Property_Denied, null, Name);
                }
            }
        }

        /// <summary>Sets by the owner: no veto; handlers see a null old value.</summary>
        internal void SetInternal(object a_value, bool a_raise)
        {
            var newValue = Normalize(a_value);
            if (Equals(m_value, newValue))
                return;
            m_value = newValue;
            // Any allowed flag a handler sets here is ignored. With a_raise false, the change
            // happens silently.
            bool allowed = true;
            if (a_raise)
                Owner?.RaiseChange(this, null, ref allowed);
        }

        public T GetValue<T>() => Convert<T>(m_value);

        public T GetDefaultValue<T>() => Convert<T>(DefaultValue);

        /// <summary>
        /// The copy keeps the current value but no Owner. It is a plain Property even when called
        /// on a TelProperty, and PropertyCollection sets the Owner afterwards.
        /// </summary>
        public Property Clone() => new Property(Name, Type, Flag, DefaultValue) { m_value = m_value };

        public override string ToString() => (Flag & PropertyFlag.AlwaysWriteOnly) != 0 ? $"{Name}=***" : $"{Name}={m_value}";

        private object Normalize(object a_value)
        {
            switch (Type)
            {
                case PropertyType.Integer:
                    // Held as int (as the plug-ins unbox it), as long only beyond the int range.
                    long n = a_value == null ? 0L
                        : a_value is string s ? (long.TryParse(s, out var l) ? l : 0L)
                        : System.Convert.ToInt64(a_value is Enum ? System.Convert.ChangeType(a_value, Enum.GetUnderlyingType(a_value.GetType())) : a_value);
                    // An enum on long (e.g. enumFeatures) stays long, as its readers unbox it (so does a long, its copy).
                    if (a_value is long || a_value is Enum && Enum.GetUnderlyingType(a_value.GetType()) == typeof(long))
                        return n;
                    // Examples: "12" gives int 12, "abc" or null gives 0, true gives 1, and
                    // 5000000000 gives a long. A long 7 stays long through the early return above.
                    return n >= int.MinValue && n <= int.MaxValue ? (object)(int)n : n;
                case PropertyType.Boolean:
                    // A string is read by bool.TryParse, which accepts "True" or "false" in any
                    // case. Any other string is true only when it is "1", so "yes" is false. Other
                    // values go through Convert.ToBoolean, where any nonzero number is true.
                    if (a_value is string b) return bool.TryParse(b, out var bv) ? bv : b == "1";
                    return a_value != null && System.Convert.ToBoolean(a_value);
                case PropertyType.TelGuid:
                    // Unparsable text, and any value that is neither a string nor a Guid (null
                    // included), falls back to Guid.Empty.
                    if (a_value is string g) return Guid.TryParse(g, out var gv) ? gv : Guid.Empty;
                    return a_value is Guid ? a_value : Guid.Empty;
                default:
                    // Null becomes the empty string, so no property type ever stores null, and
                    // m_value and DefaultValue are never null.
                    return a_value?.ToString() ?? string.Empty;
            }
        }

        private static T Convert<T>(object a_value)
        {
            // A Nullable target is converted to its underlying type. The boxed result still casts
            // to T, so GetValue<int?> works like GetValue<int>.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (a_value == null)
                return default(T);
            if (type.IsInstanceOfType(a_value))
                return (T)a_value;
            // An enum accepts a name (matched in any case; Enum.Parse throws on an unknown name)
            // or any number. For example, an Integer property holding 3 read as an enum gives the
            // value 3, whether a member is defined for it or not.
            if (type.IsEnum)
            {
                if (a_value is string s)
                    return (T)Enum.Parse(type, s, true);
                return (T)Enum.ToObject(type, System.Convert.ToInt64(a_value));
            }
            if (type == typeof(Guid))
                return (T)(object)Guid.Parse(a_value.ToString());
            // Everything else goes through ChangeType with the invariant culture. An int 1 read as
            // bool gives true, an int read as long widens, and a pair that cannot be converted
            // throws.
            return (T)System.Convert.ChangeType(a_value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A property definition with its default value.</summary>
    public class TelProperty : Property
    {
        public TelProperty(string a_name, PropertyType a_type, PropertyFlag a_flag, object a_default)
            : base(a_name, a_type, a_flag, a_default)
        {
        }
    }

    /// <summary>The properties of one pbx or line, by name.</summary>
    public partial class PropertyCollection : IEnumerable<Property>
    {
        /// <summary>
        /// Names match regardless of case, so the Prop constants find a property that was defined
        /// as 'linename'.
        /// </summary>
        private readonly Dictionary<string, Property> m_props = new Dictionary<string, Property>(StringComparer.OrdinalIgnoreCase);

        public PropertyCollection(IEnumerable<Property> a_definitions)
        {
            // A null definition list gives an empty collection. A later definition with the same
            // name, in any case, replaces the earlier one.
            foreach (var p in a_definitions ?? Enumerable.Empty<Property>())
            {
                // Each collection works on its own copies, so changing a value here leaves the
                // shared definitions and other collections untouched.
                var c = p.Clone();
                c.Owner = this;
                m_props[c.Name] = c;
            }
        }

        public event PropertyChangeHandler OnPropertyChange;

        /// <summary>Decides whether an outside change is allowed before the handlers see it.</summary>
        public Func<Property, bool> AllowChange { get; set; }

        /// <summary>Unknown names throw, as a mistyped setting must not pass silently.</summary>
        public Property this[string a_name]
        {
            get
            {
                if (a_name != null && m_props.TryGetValue(a_name, out var p))
                    return p;
                throw new TelException(enumTelErrors.InvalidParameter, null, "Unknown property " + a_name);
            }
        }

        public int Count => m_props.Count;
        /// <summary>The property at a_index in definition order; null outside the range.</summary>
        public Property this[int a_index] => a_index >= 0 && a_index < m_props.Count ? m_props.Values.ElementAt(a_index) : null;

        public bool Contains(string a_name) => a_name != null && m_props.ContainsKey(a_name);

        internal void RaiseChange(Property a_prop, object a_old, ref bool a_allowed)
        {
            // All handlers share the one allowed variable. Each handler sees what the one before
            // it left, and any of them can veto or re-allow.
            OnPropertyChange?.Invoke(a_prop, a_old, ref a_allowed);
        }

        public IEnumerator<Property> GetEnumerator() => m_props.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Names of the line properties the plug-ins read.</summary>
    public static class Prop
    {
        /// <summary>
        /// These strings are the keys for the PropertyCollection indexer, which throws on a name
        /// the collection does not define.
        /// </summary>
        public const string LineName = "LineName";
        public const string LineNameExternal = "LineNameExternal";
        public const string LineAddress = "LineAddress";
        public const string LineAddress0 = "LineAddress0";
        public const string LineClass = "LineClass";
        public const string LineFlags = "LineFlags";
        public const string LineChangeFilter = "LineChangeFilter";
        public const string CallChangeFilter = "CallChangeFilter";
        public const string CallNumberFilter = "CallNumberFilter";
        public const string EventFilter = "EventFilter";
        public const string PhoneChangeFilter = "PhoneChangeFilter";
        public const string AgentChangeFilter = "AgentChangeFilter";
        public const string FeatureFilter = "FeatureFilter";
        public const string CallInfoFilter = "CallInfoFilter";
        public const string OpenTimeout = "OpenTimeout";
        public const string CloseTimeout = "CloseTimeout";
        public const string UpdateCapsTimeout = "UpdateCapsTimeout";
        public const string Features = "Features";
        public const string FeaturesWithEvents = "FeaturesWithEvents";
        public const string FeatureForwardFlags = "FeatureForwardFlags";
        public const string MaskFeatures = "MaskFeatures";
        public const string CallInfos = "CallInfos";
        public const string CallInfosWithEvents = "CallInfosWithEvents";
        public const string CallInfosReadonly = "CallInfosReadonly";
        public const string CallInfosExternal = "CallInfosExternal";
        public const string TransferModes = "TransferModes";
        public const string MaxConferenceCalls = "MaxConferenceCalls";
        public const string LinePickupFlags = "LinePickupFlags";
        public const string MaskPickupStates = "MaskPickupStates";
        public const string BSCallEventPackage = "BSCallEventPackage";
        public const string BSUserId = "BSUserId";
        public const string BSUserId0 = "BSUserId0";
        public const string BSFlags = "BSFlags";
        public const string BSVoiceMailNumber = "BSVoiceMailNumber";
        public const string BSHandoverKey = "BSHandoverKey";
    }
}
