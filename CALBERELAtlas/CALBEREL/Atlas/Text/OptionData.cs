/*
 * Collects named string values and renders them as attributes of one XML root element, in the
 * order they were set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace CALBEREL.Atlas.Text
{
    /// <summary>Named values sent with a line feature, as a string "&lt;root name="value" .../&gt;".</summary>
    public interface IOptionData
    {
        void SetRootString(string a_name, string a_value);
        string GetRootString(string a_name);
        string String { get; }
    }

    public class OptionDataClass : IOptionData
    {
        private readonly List<KeyValuePair<string, string>> m_values = new List<KeyValuePair<string, string>>();

        public void SetRootString(string a_name, string a_value)
        {
            // Setting a name again removes the old entry and appends the new one, so that name
            // moves to the end. A null value is stored as "".
            m_values.RemoveAll(x => x.Key == a_name);
            m_values.Add(new KeyValuePair<string, string>(a_name, a_value ?? string.Empty));
        }

        /// <summary>
        /// An unknown name gives null, from the default KeyValuePair.
        /// </summary>
        public string GetRootString(string a_name) => m_values.FirstOrDefault(x => x.Key == a_name).Value;

        /// <summary>
        /// Values are XML-escaped, e.g. ("a", "x&lt;y") renders as &lt;root a="x&amp;lt;y"/&gt;.
        /// </summary>
        public string String => "<root" + string.Concat(m_values.Select(x => $" {x.Key}=\"{SecurityElement.Escape(x.Value)}\"")) + "/>";
    }
}
