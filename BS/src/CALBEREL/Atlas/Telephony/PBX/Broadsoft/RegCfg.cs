/*
 * Keeps the connector settings in memory and copies them to and from one per-user registry key.
 * Clear sets the defaults and also runs at construction. Read overwrites each property from the
 * key and substitutes a default for any missing value, while Write creates the key path as needed
 * and stores every property. Read and Write both report failure by returning false; Read also
 * traces the exception, whereas Write discards it.
 */
using Microsoft.Win32;
using System;
using CALBEREL.Atlas.Telephony.PBX.Extensions;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    /// <summary>
    /// Connector settings kept under HKCU\Software\CALBEREL\Telephony\BroadsoftPbx. Passwords are
    /// stored only as Base64, which encodes them but does not encrypt them.
    /// </summary>
    class RegCfg
    {
        private readonly ITelTrace Trace;

        public RegCfg(TelTrace a_trace = null)
        {
            // Constructor
            Trace = a_trace.Verify();

            // A new instance therefore holds usable default values before Read runs, and keeps
            // them if Read fails on its first value.
            Clear();
        }

        public BSConnectionType ConnectionType { get; set; }
        public string ConnectionHost { get; set; }
        public int ConnectionPort { get; set; }

        public string AuthName { get; set; }
        public string AuthPwd { get; set; }

        public string UriPrefix { get; set; }

        public string EnterpriseUserName { get; set; }
        public bool CallControlUserAuthentication { get; set; }

        public bool ProxyEnabled { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyUserPwd { get; set; }

        public string LocalIP { get; set; }
        public string LineName { get; set; }
        public string LineAddress { get; set; }

        public void Clear()
        {
            // Clear the registry settings
            ConnectionType = BSConnectionType.http;
            ConnectionHost = string.Empty;
            // Port 80 matches the http default returned by DefaultPort.
            ConnectionPort = 80;

            AuthName = string.Empty;
            AuthPwd = string.Empty;

            UriPrefix = "com.broadsoft";

            EnterpriseUserName = string.Empty;
            CallControlUserAuthentication = false;

            ProxyEnabled = false;
            ProxyHost = string.Empty;
            ProxyPort = 80;
            ProxyUserName = string.Empty;
            ProxyUserPwd = string.Empty;

            LocalIP = "0.0.0.0";
            LineName = "Broadsoft";
            LineAddress = string.Empty;
        }

        public bool Read()
        {
            // Read the registry settings
            RegistryKey xpKey = null;
            try
            {
                xpKey = Registry.CurrentUser.OpenSubKey(@"Software\CALBEREL\Telephony\BroadsoftPbx");
                // A missing key is not an error: the defaults are restored and true is returned.
                if (xpKey == null)
                {
                    Clear();
                    return true;
                }

                // The type is stored as its enum name, and an unknown name makes Enum.Parse throw,
                // so Read returns false. An exception on any later value leaves the properties
                // read before it updated and the rest unchanged.
                ConnectionType = (BSConnectionType)Enum.Parse(
                    typeof(BSConnectionType), (string)xpKey.GetValue("ConnectionType", BSConnectionType.http.ToString()));
                ConnectionHost = (string)xpKey.GetValue("ConnectionHost", string.Empty);
                // This must follow ConnectionType, since its default depends on it: a key with
                // ConnectionType https and no ConnectionPort gives 443.
                ConnectionPort = (int)xpKey.GetValue("ConnectionPort", ConnectionType.DefaultPort());

                AuthName = (string)xpKey.GetValue("AuthName", string.Empty);
                // Passwords are Base64 of UTF-16 text, as Write stores them, and a value that is
                // not valid Base64 throws and fails the whole Read.
                AuthPwd = ((string)xpKey.GetValue("AuthPwd", string.Empty)).Base64Decode();

                UriPrefix = (string)xpKey.GetValue("UriPrefix", "com.broadsoft");

                EnterpriseUserName = (string)xpKey.GetValue("EnterpriseUserName", string.Empty);
                // Flags are stored as integers, with nonzero meaning true. A value stored as a
                // string fails the int cast and so fails the whole Read.
                CallControlUserAuthentication = 0 != (int)xpKey.GetValue("CallControlUserAuthentication", 0);

                ProxyEnabled = 0 != (int)xpKey.GetValue("ProxyEnabled", 0);
                ProxyHost = (string)xpKey.GetValue("ProxyHost", string.Empty);
                ProxyPort = (int)xpKey.GetValue("ProxyPort", 80);
                ProxyUserName = (string)xpKey.GetValue("ProxyUserName", string.Empty);
                ProxyUserPwd = ((string)xpKey.GetValue("ProxyUserPwd", string.Empty)).Base64Decode();

                LocalIP = (string)xpKey.GetValue("LocalIP", "0.0.0.0");
                LineName = (string)xpKey.GetValue("LineName", "Broadsoft");
                // A blank name that is present but empty gets the same default as a missing one.
                if (string.IsNullOrWhiteSpace(LineName))
                {
                    LineName = "Broadsoft";
                }
                LineAddress = (string)xpKey.GetValue("LineAddress", string.Empty);

                return true;
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
            finally
            {
                xpKey.SafeDispose();
            }

            return false;
        }

        public bool Write()
        {
            // Write the registry settings into HKey_Current_User
            RegistryKey[] keys = new RegistryKey[4];
            try
            {
                // Write settings
                keys[0] = Registry.CurrentUser.OpenSubKey(@"Software", true);
                // CreateSubKey also opens an existing key, so each level of the path is created
                // only when it is missing.
                keys[1] = keys[0].CreateSubKey("CALBEREL");
                keys[2] = keys[1].CreateSubKey("Telephony");

                // Each opened key is kept in the array so the finally block can dispose all of
                // them, including those opened before a failure.
                var xpKey = keys[3] = keys[2].CreateSubKey("BroadsoftPbx");

                xpKey.SetValue("ConnectionType", ConnectionType.ToString());
                xpKey.SetValue("ConnectionHost", ConnectionHost ?? string.Empty);
                xpKey.SetValue("ConnectionPort", ConnectionPort);

                xpKey.SetValue("AuthName", AuthName ?? string.Empty);
                // Stored as Base64 to match the decode in Read; a null password is written as an
                // empty string.
                xpKey.SetValue("AuthPwd", AuthPwd.Base64Encode());

                xpKey.SetValue("UriPrefix", UriPrefix ?? string.Empty);

                xpKey.SetValue("EnterpriseUserName", EnterpriseUserName ?? string.Empty);
                // Booleans are written as 1 or 0 so that Read's nonzero test gets them back.
                xpKey.SetValue("CallControlUserAuthentication", CallControlUserAuthentication ? 1 : 0);

                xpKey.SetValue("ProxyEnabled", ProxyEnabled ? 1 : 0);
                xpKey.SetValue("ProxyHost", ProxyHost ?? string.Empty);
                xpKey.SetValue("ProxyPort", ProxyPort);
                xpKey.SetValue("ProxyUserName", ProxyUserName ?? string.Empty);
                xpKey.SetValue("ProxyUserPwd", ProxyUserPwd.Base64Encode());

                xpKey.SetValue("LocalIP", LocalIP ?? string.Empty);
                xpKey.SetValue("LineName", string.IsNullOrWhiteSpace(LineName) ? "Broadsoft" : LineName);
                xpKey.SetValue("LineAddress", LineAddress ?? string.Empty);

                return true;
            }
            catch { }
            finally
            {
                keys.SafeDisposeAll();
            }

            return false;
        }
    }
}
