/*
 * Supplies two machine identifiers kept under HKLM\Software\CALBEREL\XPhoneServer: an adapter's
 * physical address in value Info2 and a generated GUID in value Info. Each getter reads the
 * registry first. It then repairs or creates the stored value from the live adapters or a new GUID
 * and writes it back. Registry and adapter errors are sent to OutErrorLog, which is called without
 * a null check, so it must be assigned first.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using CALBEREL.Atlas;
using Microsoft.Win32;

namespace XPhoneServerBackup
{
    class HardwareIdReader
    {
        private const string LogPrefix = "HardwareIdReader";

        public Action<string, enLogMode> OutLog;
        public Action<string> OutErrorLog;

        public const string RegPath = @"Software\CALBEREL\XPhoneServer";
        public const string RegValHiddenGuid = "Info";
        public const string RegValMacAddress = "Info2";

        /// <summary>
        /// Keeps the stored address while some adapter still has it. If nothing is stored or no
        /// adapter matches, the first adapter that is up supplies a new address, which is saved
        /// before it is returned.
        /// </summary>
        public string GetMacAddress()
        {
            if (ExistsMacAddressInRegistry())
            {
                string macAddressFromRegistry = ReadFromRegistry(RegValMacAddress);

                if (IsNetworkAdapterMissing(macAddressFromRegistry))
                    return ProcessMacAddressFromNetworkInterface();
                else
                    return ProcessMacAddressFromRegistry();
            }
            else
                return ProcessMacAddressFromNetworkInterface();
        }

        private bool ExistsMacAddressInRegistry()
        {
            return !string.IsNullOrEmpty(ReadFromRegistry(RegValMacAddress));
        }

        /// <summary>
        /// Returns an empty string when the key or value is absent or reading fails; a non-string
        /// value comes back through ToString. Being virtual, a subclass can replace the registry
        /// source.
        /// </summary>
        internal virtual string ReadFromRegistry(string regValueName)
        {
            var rvalue = string.Empty;

            RegistryKey key = null;

            try
            {
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegPath);
                if (key == null)
                    return string.Empty;

                if (!key.GetValueNames().Contains(regValueName))
                    return string.Empty;

                rvalue = key.GetValue(regValueName).ToString();
            }
            catch (Exception ex)
            {
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex));
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                    key.Dispose();
                }
            }

            return rvalue;
        }

        private bool IsNetworkAdapterMissing(string macAddress)
        {
            try
            {
                // All on an empty adapter list is true, so a machine without adapters counts as
                // missing. On an exception the method logs it and reports not missing.
                return NetworkInterface.GetAllNetworkInterfaces().All(nic => nic.GetPhysicalAddress().ToString() != macAddress);
            }
            catch (Exception ex)
            {
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex));
            }

            return false;
        }

        internal virtual string GetMacAddressFromNetworkInterface()
        {
            var rvalue = string.Empty;

            try
            {
                // Takes the first adapter that is up, in enumeration order.
                // PhysicalAddress.ToString gives bare uppercase hex such as 00155D010203, the same
                // form compared elsewhere.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up))
                {
                    rvalue = nic.GetPhysicalAddress().ToString();
                    break;
                }
            }
            catch (Exception ex)
            {
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex));
            }

            return rvalue;
        }

        private string ProcessMacAddressFromRegistry()
        {
            // Reads the value again and repeats the adapter check, so an adapter removed since
            // GetMacAddress checked is still replaced.
            var macAddressFromRegistry = ReadFromRegistry(RegValMacAddress);

            if (IsNetworkAdapterMissing(macAddressFromRegistry))
            {
                macAddressFromRegistry = GetMacAddressFromNetworkInterface();

                // Either no adapter is up or reading the adapters failed; nothing can be stored,
                // so the call throws.
                if (string.IsNullOrEmpty(macAddressFromRegistry))
                    throw new Exception("Get DATA1 missing");

                WriteToRegistry(RegValMacAddress, macAddressFromRegistry);
            }

            return macAddressFromRegistry;
        }

        private string ProcessMacAddressFromNetworkInterface()
        {
            var macAddress = GetMacAddressFromNetworkInterface();

            if (string.IsNullOrEmpty(macAddress))
                throw new Exception("Get DATA1 missing");

            WriteToRegistry(RegValMacAddress, macAddress);

            return macAddress;
        }

        private void WriteToRegistry(string name, string val)
        {
            RegistryKey key = null;

            try
            {
                // Opened writable. A missing key makes the write do nothing, and a refused write
                // is only logged.
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegPath, true);
                if (key == null)
                    return;

                key.SetValue(name, val);
            }
            catch (Exception ex)
            {
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex));
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                    key.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates the GUID on first use and then rereads it, so the result is what the registry
        /// holds. An empty read after creation, such as after a failed write, throws.
        /// </summary>
        public string GetHiddenGuid()
        {
            if (IsHiddenGuidMissingInRegistry())
                CreateAndWriteHiddenGuidToRegistry();

            string hiddenGuid = ReadFromRegistry(RegValHiddenGuid);

            if (string.IsNullOrEmpty(hiddenGuid))
                throw new Exception();

            return RemoveLeadingNullCharacter(hiddenGuid);
        }

        private bool IsHiddenGuidMissingInRegistry()
        {
            return string.IsNullOrEmpty(ReadFromRegistry(RegValHiddenGuid));
        }

        private void CreateAndWriteHiddenGuidToRegistry()
        {
            // The GUID text is stored with a leading null character, which GetHiddenGuid strips
            // again.
            var guid = '\0' + ATGuid.NewGuid().ToString();
            WriteToRegistry(RegValHiddenGuid, guid);
        }

        private string RemoveLeadingNullCharacter(string hiddenGuid)
        {
            // Drops the first character whatever it is: "\0ab" has length 3 and yields
            // Substring(1, 2), which is "ab".
            int length = hiddenGuid.Length - 1;
            return hiddenGuid.Substring(1, length);
        }

        public bool ExistsNetworkAdapter()
        {
            try
            {
                // GetMacAddress runs for each adapter until one matches, and it may write the
                // registry. If it throws because no adapter is up, the exception is logged and
                // false is returned.
                return NetworkInterface.GetAllNetworkInterfaces().Any(nic => nic.GetPhysicalAddress().ToString().Equals(GetMacAddress()));
            }
            catch (Exception ex)
            {
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex));
            }

            return false;
        }
    }
}
