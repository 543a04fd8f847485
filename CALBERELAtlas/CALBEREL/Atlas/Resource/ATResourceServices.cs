using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace CALBEREL.Atlas.Resource
{
    /// <summary>
    /// The server's texts by module and key. A module's texts are read from "&lt;module&gt;.resx" (neutral) and
    /// "&lt;module&gt;.&lt;culture&gt;.resx" files (the .resx data format) in <see cref="ResourceDirectory"/>, or added by
    /// <see cref="AddString"/>. A key without a text gives the key itself.
    /// </summary>
    public static class ATResourceServices
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> s_tables =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Folder of the .resx files; the folder of this assembly by default.</summary>
        public static string ResourceDirectory { get; set; } = Path.GetDirectoryName(typeof(ATResourceServices).Assembly.Location);

        public static void AddString(string a_module, string a_key, string a_text, CultureInfo a_culture = null)
        {
            Table(a_module, a_culture ?? CultureInfo.InvariantCulture)[a_key] = a_text;
        }

        public static string GetString(string a_module, string a_key) => GetString(a_module, a_key, CultureInfo.CurrentUICulture);

        /// <summary>The text in a_culture, else in its parent cultures, else the neutral text, else the key.</summary>
        public static string GetString(string a_module, string a_key, CultureInfo a_culture)
        {
            for (CultureInfo culture = a_culture ?? CultureInfo.InvariantCulture; ; culture = culture.Parent)
            {
                if (Table(a_module, culture).TryGetValue(a_key, out string text)) { return text; }
                if (culture.Equals(CultureInfo.InvariantCulture)) { return a_key; }
            }
        }

        public static string Format(string a_module, string a_key, object[] a_args) =>
            Format(a_module, a_key, a_args, CultureInfo.CurrentUICulture);

        public static string Format(string a_module, string a_key, object[] a_args, CultureInfo a_culture)
        {
            string text = GetString(a_module, a_key, a_culture);
            return a_args == null || a_args.Length == 0 ? text : string.Format(a_culture, text, a_args);
        }

        private static ConcurrentDictionary<string, string> Table(string a_module, CultureInfo a_culture)
        {
            string name = string.IsNullOrEmpty(a_culture.Name) ? a_module : a_module + "." + a_culture.Name;
            return s_tables.GetOrAdd(name, Load);
        }

        private static ConcurrentDictionary<string, string> Load(string a_name)
        {
            var table = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = ResourceDirectory == null ? null : Path.Combine(ResourceDirectory, a_name + ".resx");
            if (path != null && File.Exists(path))
            {
                foreach (XElement data in XDocument.Load(path).Root.Elements("data"))
                {
                    table[(string)data.Attribute("name")] = (string)data.Element("value") ?? string.Empty;
                }
            }
            return table;
        }
    }

    /// <summary>A text by module and key (and format arguments), turned into words only in the reader's culture.</summary>
    [Serializable]
    public class ATResourceString
    {
        public ATResourceString(string a_module, string a_key) : this(a_module, a_key, null) { }

        public ATResourceString(string a_module, string a_key, object[] a_args)
        {
            Module = a_module;
            Key = a_key;
            Args = a_args;
        }

        public string Module { get; }
        public string Key { get; }
        public object[] Args { get; }

        /// <summary>The key without its "ids_" prefix.</summary>
        public string ShortKey => Key != null && Key.StartsWith("ids_", StringComparison.OrdinalIgnoreCase) ? Key.Substring(4) : Key;

        public string GetLocalValue(CultureInfo a_culture) => ATResourceServices.Format(Module, Key, Args, a_culture ?? CultureInfo.CurrentUICulture);

        public override string ToString() => GetLocalValue(CultureInfo.CurrentUICulture);
    }
}
