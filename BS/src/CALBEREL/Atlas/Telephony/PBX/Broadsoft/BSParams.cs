using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CALBEREL.Atlas.Telephony.PBX.Extensions;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    /// <summary>
    /// Parameter encapsulation class for creation of BSOperations, consists of a list of parameters, all of type string.
    /// EMPTY singleton instance available to save memory, as long as created parameters are not changed.
    /// </summary>
    internal class BSParams: IEnumerable<Tuple<BSParamName,String>>
    {
        /// <summary>
        /// Shared instance; AddOrReplace refuses to modify it, so it can be handed out freely.
        /// </summary>
        public static readonly BSParams Empty = new BSParams();
        private static readonly XmlElement[] m_emptyXML = new XmlElement[0];

        private readonly List<Tuple<BSParamName, String>> m_params = new List<Tuple<BSParamName, String>>();

        public BSParams()
        {
        }

        public BSParams(BSParamName a_name, Object a_value)
        {
            AddOrReplace(a_name, a_value);
        }

        public BSParams(BSParamName a_name1, Object a_value1, BSParamName a_name2, Object a_value2)
        {
            AddOrReplace(a_name1, a_value1);
            AddOrReplace(a_name2, a_value2);
        }

        public BSParams(BSParamName a_name1, Object a_value1, BSParamName a_name2, String a_value2, BSParamName a_name3, Object a_value3)
        {
            AddOrReplace(a_name1, a_value1);
            AddOrReplace(a_name2, a_value2);
            AddOrReplace(a_name3, a_value3);
        }

        public BSParams(BSParamName a_name1, Object a_value1, BSParamName a_name2, String a_value2, BSParamName a_name3, Object a_value3, BSParamName a_name4, Object a_value4)
        {
            AddOrReplace(a_name1, a_value1);
            AddOrReplace(a_name2, a_value2);
            AddOrReplace(a_name3, a_value3);
            AddOrReplace(a_name4, a_value4);
        }
        public void AddOrReplace(BSParamName a_name, Object a_value)
        {
            // Reference comparison, so only the shared Empty instance is read-only.
            if((Object)this == (Object)Empty)
            {
                throw new InvalidOperationException($"{nameof(BSParams)} is readonly.");
            }
            // Null is stored as an empty string, so GetParam returns "" rather than the default
            // for such a parameter.
            if(a_value==null) a_value=String.Empty;
            // Each name appears at most once; replacing moves the parameter to the end of the
            // list.
            m_params.RemoveAll(p => p.Item1 == a_name);
            // Values implementing IBSParamValue supply their own text instead of ToString.
            var valueString = (a_value is IBSParamValue bsParamValue) ? bsParamValue.BSParamValue() : a_value.ToString();
            m_params.Add(Tuple.Create(a_name, valueString));
        }
        public String GetParam(BSParamName a_name, String a_default=null)
        {
            var param = m_params.FirstOrDefault(p => p.Item1 == a_name);
            return param != null ? param.Item2 : a_default;
        }
        public XmlElement[] ToXML()
        {
            try
            {
                // Any failure, such as a name that is not a valid XML element name, yields the
                // shared empty array instead of throwing.
                if(m_params.Count > 0)
                {
                    return m_params.Select(p=>
                    {
                        // Each element belongs to its own XmlDocument, so callers must import it
                        // before inserting it into another document.
                        var doc = new XmlDocument();
                        doc.AppendChild(doc.CreateElement(p.Item1.ToString())).InnerText = p.Item2;
                        return doc.DocumentElement;
                    }).ToArray();
                }
            }
            catch 
            {
            }
            return m_emptyXML;
        }
        /// <summary>
        /// Replaces all wildcard parameters in the given format, returns the format without any wildcards if BSParams is empty.
        /// Escapes the value of each wildcard to secure valid Uri creation.
        /// </summary>
        /// <param name="a_format">Uri format or format of BXML command to replace wildcard parameters in.</param>
        /// <returns>Format with replaced wildcard parameters.</returns>
        public String ReplaceWildcardParams(String a_format)
        {
            // Null, empty or blank formats are returned unchanged.
            if(String.IsNullOrWhiteSpace(a_format))
            {
                return a_format;
            }
            String ret = a_format;
            foreach(var p in m_params)
            {
                // A name Phone with value "a b" turns "%Phone%" into "a%20b"; the escaped value is
                // inserted, not the raw one.
                ret = ret.Replace(String.Format("%{0}%", p.Item1), System.Uri.EscapeDataString(p.Item2));
            }

            return ret;
        }

        public IEnumerator<Tuple<BSParamName, string>> GetEnumerator()
        {
            return m_params.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_params.GetEnumerator();
        }
    }
}
