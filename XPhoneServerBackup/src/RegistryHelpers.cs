/*
 * Opens keys under HKEY_LOCAL_MACHINE in the registry view that matches the operating system's
 * bitness, not the process's. It also wraps subkey opening in callbacks that receive either the
 * key or an error message instead of an exception.
 */
using System;
using Microsoft.Win32;

namespace XPhoneServerBackup
{
    public class RegistryHelpers
   {
       public static RegistryKey GetRegistryKey()
       {
           return GetRegistryKey(null);
       }

       public static RegistryKey GetRegistryKey(string keyPath)
       {
           // On 64-bit Windows this selects the 64-bit view even from a 32-bit process, so paths
           // are not redirected to Wow6432Node.
           RegistryKey reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

           // A null or empty path returns the base HKLM key itself, and a missing subkey returns
           // null.
           if (!string.IsNullOrEmpty(keyPath))
               return reg.OpenSubKey(keyPath);
           return reg;
       }

       public static object GetRegistryValue(string keyPath, string keyName)
       {
           var registryKey = GetRegistryKey(keyPath);
           // Null when either the key or the value is absent.
           return registryKey?.GetValue(keyName);
       }

       public static string[] GetSubKeys(RegistryKey a_key)
       {
            return a_key.GetSubKeyNames();
       }

       /// <summary>
       /// out_exists runs only when the key opens, and then with true. A missing key or a failure
       /// goes to out_errMsg instead.
       /// </summary>
       public static bool Try_SubKey_Exists(RegistryKey a_root, string a_path, Action<bool> out_exists, Action<string> out_errMsg)
       {
           bool isSuccess = Try_OpenSubKey(a_root, a_path,
               x => out_exists(x != null),
               out_errMsg
               );

           return true;
       }

        private static bool Try_OpenSubKey(RegistryKey a_root, string a_path, Action<RegistryKey> out_key, Action<string> out_errMsg)
        {
            return Try_OpenSubKey(a_root, a_path, false, out_key, out_errMsg);
        }


       private static bool Try_OpenSubKey(RegistryKey a_root, string a_path, bool a_writeable, Action<RegistryKey> out_key, Action<string> out_errMsg)
       {
           RegistryKey key = null;
           bool isSuccess = false;

           try
           {
               key = a_root.OpenSubKey(a_path, a_writeable);

               if (key == null)
               {
                   out_errMsg(string.Format("RegistryKey '{0}' does not exits.", a_path));
               }
               else
               {
                   out_key(key);
                   isSuccess = true;
           }
           }
           catch (Exception ex)
           {
               out_errMsg(string.Format("OpenSubkey '{0}\\{1}' throws Exception: {2}", a_root, a_path, ex));
           }
           finally
           {
               // The key is closed after out_key returns, so a callback must finish using it
               // before it returns.
               Close_RegKey(key);
           }

           return isSuccess;
       }

        private static void Close_RegKey(RegistryKey a_key)
        {
            if (a_key != null)
               a_key.Close();
        }
    }
}
