/*
 * Saves registry trees below HKEY_LOCAL_MACHINE into an XML file and writes such a file back into
 * the registry. Saving needs a fixed order. InitializeXMLWriter opens Registrykeys.xml in the
 * working data directory and writes the root element. SaveRegistryKey may run any number of times
 * and recurses into subkeys. CloseXmlWriter then ends the document. Restoring reads the XML from a
 * stream: each KeyName element creates its subkey below one fixed parent key, and each KeyValue
 * element after it is parsed line by line and set on the key named last. Errors are reported
 * through OutError instead of being thrown.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace XPhoneServerBackup
{
    /// <summary>
    ///  Tool zur Sicherung und Wiederherstellung von Registry-Einträgen
    /// </summary>
    public class SaveAndRestoreRegistry
    {
        #region Attributes

        /// <summary>
        /// Prefix, with the method name, for each OutError line.
        /// </summary>
        private const string LogPrefix = "SaveAndRestoreRegistry";

        /// <summary>
        /// der XMLWriter für das Schreiben von Registry-Einträgen
        /// </summary>
        private XmlWriter _xmlWriter;

        #endregion
        /// <summary>
        /// outlog text
        /// </summary>
        public event Action<string, enLogMode> OutLog;

        /// <summary>
        /// outError text
        /// </summary>
        public event Action<string> OutError;
        /// <summary>
        /// XmlWriter initialisieren
        /// </summary>
        public void InitializeXMLWriter(contracts.BackupConfig a_backupConfig)
        {
            try
            {
                // E.g. a data directory of D:\Work\Data gives D:\Work\Data\Registrykeys.xml.
                var outputPath = string.Format(@"{0}\{1}", a_backupConfig.WorkingDirectory_DataDir, "Registrykeys.xml");
                if (!Directory.Exists(a_backupConfig.WorkingDirectory_DataDir))
                {
                    Directory.CreateDirectory(a_backupConfig.WorkingDirectory_DataDir);
                }

                XmlWriterSettings writerSettings = new XmlWriterSettings();
                writerSettings.NewLineOnAttributes = true;
                writerSettings.Indent = true;
                writerSettings.IndentChars = "    ";
                writerSettings.NewLineOnAttributes = true;
                writerSettings.NewLineChars = Environment.NewLine;
                // Replace writes line breaks inside values as NewLineChars, so each entry of a
                // multi-string value lands on its own file line. AddValueToRegistry relies on this
                // when it reads values back line by line.
                writerSettings.NewLineHandling = NewLineHandling.Replace;

                _xmlWriter = XmlWriter.Create(outputPath, writerSettings);
                _xmlWriter.WriteStartDocument();
                // Root element closed by CloseXmlWriter; every KeyName is nested inside it.
                _xmlWriter.WriteStartElement("NumberProfiles");
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, MethodInfo.GetCurrentMethod().Name, ex));
            }
        }

        /// <summary>
        /// Xml Writer beenden
        /// </summary>
        public void CloseXmlWriter()
        {
            try
            {
                // Closes the root opened in InitializeXMLWriter, so this must run once, after all
                // SaveRegistryKey calls.
                _xmlWriter.WriteEndElement();
                _xmlWriter.WriteEndDocument();
                _xmlWriter.Close();
                _xmlWriter.Dispose();
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, MethodInfo.GetCurrentMethod().Name, ex));
            }
        }

        /// <summary>
        /// Registry-Schlüssel auslesen und in das XML-File schreiben
        /// </summary>
        public void SaveRegistryKey(string a_regKey)
        {
            try
            {
                // A key for which RegistryHelpers.GetRegistryKey returns null is skipped with no
                // output.
                if (RegistryHelpers.GetRegistryKey(a_regKey) != null)
                {
                    RegistryKey key = RegistryHelpers.GetRegistryKey(a_regKey);

                    // The key's full name, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\A, is written as the
                    // namespace URI of the KeyName element. RestoreRegistryKeys reads it back from
                    // NamespaceURI.
                    _xmlWriter.WriteStartElement("KeyName", key.ToString());

                    OutLog(string.Format("Saving Registry key '{0}'", key), enLogMode.Log);


                    //Zuerst alle Werte im NumberProfiles schreiben
                    foreach (string valueName in key.GetValueNames())
                    {
                        _xmlWriter.WriteStartElement("KeyValue");
                        _xmlWriter.WriteElementString("Name", valueName);
                        // The kind is stored as the RegistryValueKind name, e.g. "DWord", which
                        // AddRegistryValue maps back.
                        _xmlWriter.WriteElementString("Kind", key.GetValueKind(valueName).ToString());
                        // Binary values are stored as Base64 and MultiString values as one line
                        // per entry. Every other kind is stored as its ToString() text.
                        object rawValue = key.GetValue(valueName);
                        // E.g. the bytes 1, 2, 3 become "AQID", and the strings "a" and "b" become
                        // "a", a newline, then "b".
                        string valueText = rawValue is byte[] ? Convert.ToBase64String((byte[])rawValue)
                            : rawValue is string[] ? string.Join(Environment.NewLine, (string[])rawValue)
                            : rawValue.ToString();
                        _xmlWriter.WriteElementString("Value", valueText);
                        _xmlWriter.WriteEndElement();
                    }

                    //Jetzt die Subkeys im NumberProfiles bearbeiten
                    foreach (string subKey in key.GetSubKeyNames())
                    {
                        // The child path is rebuilt relative to HKEY_LOCAL_MACHINE, e.g.
                        // HKEY_LOCAL_MACHINE\SOFTWARE\A with child B gives SOFTWARE\A\B. Children
                        // come after the values, so in the file a key's values come before any
                        // child KeyName, which restore needs.
                        SaveRegistryKey(string.Format("{0}\\{1}", key.ToString().Replace("HKEY_LOCAL_MACHINE\\", ""), subKey));
                    }
                    // Closes this key's KeyName only after all its children, so the XML nesting
                    // follows the registry tree.
                    _xmlWriter.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, MethodInfo.GetCurrentMethod().Name, ex));
            }
        }

        /// <summary>
        /// Registry-Schlüssel wiederherstellen
        /// </summary>
        public void RestoreRegistryKeys(Stream a_stream)
        {
            XmlTextReader xmlTextReader = null;
            try
            {
                xmlTextReader = new XmlTextReader(a_stream);
                // A document containing a DTD throws here and ends in OutError.
                xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
                // Name of the last KeyName read; each later KeyValue is written to this key.
                string keyName = "";

                while (xmlTextReader.Read())
                {
                    // Skips whitespace and similar nodes so the checks below see elements.
                    xmlTextReader.MoveToContent();
                    if (xmlTextReader.NodeType == XmlNodeType.Element)
                    {
                        if (xmlTextReader.Name.Equals("KeyName"))
                        {
                            // Reads back the full key name that SaveRegistryKey stored as the
                            // namespace.
                            keyName = xmlTextReader.NamespaceURI;
                            AddRegistrySubKey(keyName);
                        }
                        if (xmlTextReader.Name.Equals("KeyValue"))
                        {
                            // ReadInnerXml gives the child elements as indented text. Splitting on
                            // '\n' yields lines such as "<Name>Timeout</Name>" for
                            // AddValueToRegistry.
                            AddValueToRegistry(xmlTextReader.ReadInnerXml().Split('\n'), keyName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, MethodInfo.GetCurrentMethod().Name, ex));
            }
            finally
            {
                if (xmlTextReader != null)
                {
                    xmlTextReader.Close();
                    xmlTextReader.Dispose();
                }
            }
        }

        /// <summary>
        /// SubKey hinzufügen falls nötig.
        /// </summary>
        private void AddRegistrySubKey(string a_key)
        {
            try
            {
                // The fixed parent path is removed, ignoring case, e.g. the parent path plus
                // \Profile1 leaves \Profile1, whose leading backslash is trimmed before
                // CreateSubKey. The parent itself leaves an empty string, so nothing is created.
                a_key = Regex.Replace(a_key.Replace("HKEY_LOCAL_MACHINE\\", ""), Regex.Escape(@"SOFTWARE\Wow6432Node\CALBEREL\XPhoneUMS\Local\1.0\NumberProfiles"), "", RegexOptions.IgnoreCase);
                if (string.IsNullOrEmpty(a_key))
                {
                    return;
                }
                // Opened writable. If the parent key is missing, no subkey is created.
                RegistryKey regKeyParent = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\CALBEREL\XPhoneUMS\Local\1.0\NumberProfiles".Replace("HKEY_LOCAL_MACHINE\\", ""), true);

                if (regKeyParent != null)
                {
                    regKeyParent.CreateSubKey(a_key.TrimStart('\\'));
                }
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, MethodInfo.GetCurrentMethod().Name, ex));
            }
        }

        /// <summary>
        /// Schlüssel und Werteattribut in die Registry eintragen
        /// </summary>
        private void AddValueToRegistry(string[] a_keyElements, string a_keyName)
        {
            try
            {
                // Each line that holds a Name, Kind or Value start tag gives its text after the
                // first '>', with the closing tag removed and XML entities decoded. A missing
                // field stays empty.
                int charPos = 0;
                string keyKey = "";
                string keyKind = "";
                string keyvalue = "";
                bool inValue = false;

                foreach (string s in a_keyElements)
                {
                    // Drops surrounding spaces and the '\r' left over when CRLF text is split on
                    // '\n'.
                    string curVal = s.TrimStart(' ').TrimEnd(' ').TrimEnd('\r');

                    if (inValue)
                    {
                        // Further lines of a multi-line value are taken as they are until the
                        // closing tag.
                        string line = s.TrimEnd('\r');
                        // Lines after an unclosed Value keep their leading spaces. E.g. the lines
                        // "<Value>a" and "b</Value>" build "a", a newline, then "b".
                        int endPos = line.IndexOf(string.Format("</{0}>", "Value"));
                        inValue = endPos < 0;
                        keyvalue += Environment.NewLine + WebUtility.HtmlDecode(inValue ? line : line.Substring(0, endPos));
                        continue;
                    }

                    if (!string.IsNullOrEmpty(curVal))
                    {
                        charPos = 0;
                        // E.g. "<Name>Timeout</Name>": the text after the first '>' is
                        // "Timeout</Name>", and removing the closing tag leaves "Timeout".
                        if (curVal.IndexOf(string.Format("<{0}", "Name")) > -1)
                        {
                            charPos = curVal.IndexOf(">") + 1;
                            keyKey = WebUtility.HtmlDecode(curVal.Substring(charPos, curVal.Length - charPos).Replace(string.Format("</{0}>", "Name"), ""));
                        }
                        if (curVal.IndexOf(string.Format("<{0}", "Kind")) > -1)
                        {
                            charPos = curVal.IndexOf(">") + 1;
                            keyKind = WebUtility.HtmlDecode(curVal.Substring(charPos, curVal.Length - charPos).Replace(string.Format("</{0}>", "Kind"), ""));
                        }
                        if (curVal.IndexOf(string.Format("<{0}", "Value")) > -1)
                        {
                            charPos = curVal.IndexOf(">") + 1;
                            keyvalue = WebUtility.HtmlDecode(curVal.Substring(charPos, curVal.Length - charPos).Replace(string.Format("</{0}>", "Value"), ""));
                            // A value with no closing tag on its line continues on the next lines.
                            // A self-closed "<Value />" gives an empty value and ends at once.
                            inValue = curVal.IndexOf(string.Format("</{0}>", "Value")) < 0 && !curVal.EndsWith("/>");
                        }
                    }
                }

                Console.WriteLine("Key: {0} Kind: {1} Value: {2}", keyKey, keyKind, keyvalue);
                // One registry value is written per KeyValue element, on the key named by the last
                // KeyName.
                AddRegistryValue(a_keyName, keyKey, keyKind, keyvalue);
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, MethodInfo.GetCurrentMethod().Name, ex));
            }
        }

        /// <summary>
        ///  Werteattribut in die Registry hinzufügen
        /// </summary>
        private void AddRegistryValue(string a_rootKey, string a_valuename, string a_kind, string a_value)
        {
            try
            {
                // The HKEY_LOCAL_MACHINE prefix is removed because the path is opened relative to
                // Registry.LocalMachine.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(a_rootKey.Replace("HKEY_LOCAL_MACHINE\\", ""), true);

                RegistryValueKind valueKind = RegistryValueKind.Unknown;
                // The names match those written by SaveRegistryKey. Any kind not listed, such as
                // None, stays Unknown, and SetValue then picks the kind from the data, here a
                // string.
                switch (a_kind)
                {
                    case "String":
                        valueKind = RegistryValueKind.String;
                        break;
                    case "DWord":
                        valueKind = RegistryValueKind.DWord;
                        break;
                    case "QWord":
                        valueKind = RegistryValueKind.QWord;
                        break;
                    case "Binary":
                        valueKind = RegistryValueKind.Binary;
                        break;
                    case "MultiString":
                        valueKind = RegistryValueKind.MultiString;
                        break;
                    case "ExpandString":
                        valueKind = RegistryValueKind.ExpandString;
                        break;
                    case "Unknown":
                        break;
                }
                // The value is passed as a string for every kind except Binary and MultiString, so
                // the registry must convert it, e.g. "42" for DWord. Text it cannot convert throws
                // into the catch.
                object valueData = a_value;
                if (valueKind == RegistryValueKind.Binary)
                {
                    // Reverses the Base64 encoding used when saving; invalid Base64 throws into
                    // the catch.
                    valueData = Convert.FromBase64String(a_value);
                }
                else if (valueKind == RegistryValueKind.MultiString && a_value != typeof(string[]).ToString())
                {
                    // Older archives hold only the type name for a MultiString value; that text is
                    // passed on as it is, so the registry refuses it and the live value stays.
                    valueData = a_value.Length == 0 ? new string[0] : a_value.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                }
                // Creates the value or overwrites an existing one with the same name.
                regKey.SetValue(a_valuename, valueData, valueKind);
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, MethodInfo.GetCurrentMethod().Name, ex));
            }
        }
    }
}
