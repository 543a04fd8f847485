using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;

namespace XPhoneServerBackup
{
    /// <summary>
    /// Static helpers for restore preconditions. Every check catches its own exceptions and reports
    /// them through OutErrorLog, so callers only see a return value: true, false, empty string, -1
    /// or null depending on the method.
    /// </summary>
    internal class Tools
    {
        private const string LogPrefix = "Tools";
        /// <summary>
        /// Raised directly without a null check, so at least one handler must be attached to OutLog
        /// and OutErrorLog before any method here runs, or the call itself throws.
        /// </summary>
        public static event Action<string, enLogMode> OutLog;
        public static event Action<string> OutErrorLog;

        public class ValueWrapper<T>
        {
            T value { get; set; }
        }

        /// <summary>
        /// Returns full paths of all files below sourceDirName, files of a directory before those
        /// of its subdirectories. A missing directory yields an empty collection rather than an
        /// exception.
        /// </summary>
        public static StringCollection GetFilesRecursive(string sourceDirName)
        {
            StringCollection files = new StringCollection();

            DirectoryInfo sourceDir = new DirectoryInfo(sourceDirName);

            if (sourceDir.Exists)
            {
                DirectoryInfo[] dirs = sourceDir.GetDirectories();
                foreach (FileInfo datei in sourceDir.GetFiles())
                {
                    files.Add(datei.FullName);
                }

                foreach (DirectoryInfo subDir in dirs)
                {
                    foreach (string file in GetFilesRecursive(subDir.FullName))
                    {
                        files.Add(file);
                    }
                }
            }

            return files;
        }

        public static void StartMeAsAdminAndRestore(string zipfile)
        {
            try
            {
                // The helper assembly is resolved relative to the current working directory, not
                // the executable folder, so the working directory must be the tool folder when
                // this runs.
                Assembly ass = Assembly.LoadFrom("XPhoneServerBackupHelper.dll");
                Type runAsAdmin = ass.GetType("XPhoneServerBackupHelper.RunAsAdmin");
                // The overload is selected by its single string parameter; a signature change in
                // the helper assembly leaves m null and the invoke fails into the catch below.
                MethodInfo m = runAsAdmin.GetMethod("RunToolAsAdminAndRestore", new Type[] { typeof(string) });
                object obj = Activator.CreateInstance(runAsAdmin);
                m.Invoke(obj, new object[] { zipfile });
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }
        }

        public static void StartMeAsAdmin()
        {
            try
            {
                Assembly ass = Assembly.LoadFrom("XPhoneServerBackupHelper.dll");
                Type runAsAdmin = ass.GetType("XPhoneServerBackupHelper.RunAsAdmin");
                // Looked up by name only, so this breaks with an ambiguity exception if the helper
                // type ever gains a second RunToolAsAdmin overload.
                MethodInfo m = runAsAdmin.GetMethod("RunToolAsAdmin");
                object obj = Activator.CreateInstance(runAsAdmin);

                m.Invoke(obj, null);
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }
        }

        /// <summary>
        /// Checks if both Atlas.dll versions are equal. Atlas.dll of restore version and Atlas.dll of current installed version
        /// has to be identical
        /// </summary>
        /// <param name="a_RestoreRootLoaction">Restore installation-folder</param>
        /// <param name="a_InstallRootLocation">Installed installation-folder</param>
        /// <returns>true-> Assembly Versions are the same, false-> Assembly Versions are not the same</returns>
        public static bool IsCompatibleAssemblyVersion(string a_RestoreRootLoaction, string a_InstallRootLocation)
        {
            try
            {
                string ArchiveAssembly = string.Empty;
                string InstalledAssembly = string.Empty;
                string ArchiveVersion = string.Empty;
                string InstalledVersion = string.Empty;

                if (File.Exists(Path.Combine(a_RestoreRootLoaction, "Atlas.dll")))
                {
                    ArchiveAssembly = Path.Combine(a_RestoreRootLoaction, "Atlas.dll");
                }
                if (File.Exists(Path.Combine(a_InstallRootLocation, "Atlas.dll")))
                {
                    InstalledAssembly = Path.Combine(a_InstallRootLocation, "Atlas.dll");
                }

                // Both files must exist; if either is missing the method falls through to the
                // not-compatible log and returns false.
                if (!string.IsNullOrEmpty(ArchiveAssembly) && (!string.IsNullOrEmpty(InstalledAssembly)))
                {
                    ArchiveVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(ArchiveAssembly).FileVersion;
                    InstalledVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(InstalledAssembly).FileVersion;
                    OutLog($"Assembly Version of file to restore = {ArchiveVersion}", enLogMode.Log);
                    OutLog($"Assembly Version of installed file = {InstalledVersion}", enLogMode.Log);

                    if (ArchiveVersion.Equals(InstalledVersion))
                    {
                        OutLog($"Assembly Versions between installed version and restore version are compatible", enLogMode.Log);
                        return true;
                    }
                }

                OutErrorLog($"Assembly Versions between installed version and restore version are NOT compatible");
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }
            return false;
        }

        /// <summary>
        /// Returns actual product version
        /// </summary>
        /// <param name="a_InstallRootLocation">Installation directory</param>
        /// <returns>Product version</returns>
        public static string GetProductVersion(string a_InstallRootLocation)
        {
            string InstalledAssembly = string.Empty;
            string InstalledProductVersion = string.Empty;

            try
            {
                // Returns an empty string when Atlas.dll is absent, and callers that parse the
                // result then throw on it.
                if (File.Exists(Path.Combine(a_InstallRootLocation, "Atlas.dll")))
                {
                    InstalledAssembly = Path.Combine(a_InstallRootLocation, "Atlas.dll");
                }
                if (!string.IsNullOrEmpty(InstalledAssembly))
                {
                    // ProductVersion is used here, while IsCompatibleAssemblyVersion compares
                    // FileVersion; the two can differ for the same file.
                    InstalledProductVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(InstalledAssembly).ProductVersion;
                    OutLog($"Product Version of installed file = {InstalledProductVersion}", enLogMode.Log);
                }
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }

            return InstalledProductVersion;
        }

        /// <summary>
        /// Compares if actual installed product version is greater than the product version of archive. Presents a messagebox 
        /// to ask the user if it's okay that the installed product version is greater than the version to restore.
        /// </summary>
        /// <param name="a_archiveVersion">Archive Product version</param>
        /// <param name="a_installDir">Actual installed product version</param>
        /// <returns>true -> User has confirmed to restore an older or identical version back</returns>
        public static bool AssemblyVersionCheck(string a_archiveVersion, string a_installDir)
        {
            try
            {
                //Don't display message for just installed server
                if (a_archiveVersion.Equals("n/a") || (String.IsNullOrEmpty(a_archiveVersion)))
                {
                    return true;
                }

                // Check it
                Version installedVersion = new Version(GetProductVersion(a_installDir));
                Version archiveVersion = new Version(a_archiveVersion);

                // Empty installed Version
                if (string.IsNullOrEmpty(installedVersion.ToString()))
                {
                    return true;
                }

                // Installed version older than archive version
                if ((installedVersion.CompareTo(archiveVersion) < 0))
                {
                    // Installed Version is older than archive ==> Display message
                    if (MessageBox.Show(string.Format(ResX.Cap_AssemblyVersionCheckInstalledIsOlder, installedVersion, archiveVersion), ResX.Cap_Warning, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes)
                    {
                        OutLog($"Warning! Installed XPhone Connect Server Version ({installedVersion}) is older than Restore Version ({archiveVersion})", enLogMode.Warning);
                        OutLog($"Warning! Installed XPhone Connect Server Version ({installedVersion}) is older than Restore Version ({archiveVersion})", enLogMode.EventWarning);
                        return true;
                    }
                }
                else if ((installedVersion.CompareTo(archiveVersion) == 0))
                {
                    //Installed version is equal to Archive version ==> return true;
                    return true;
                }
                else if ((installedVersion.CompareTo(archiveVersion) > 0))
                {
                    // Installed Version is newer than archive ==> Display message
                    if (MessageBox.Show(string.Format(ResX.Cap_AssemblyVersionCheckInstalledIsNewer, installedVersion, archiveVersion), ResX.Cap_Warning, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes)
                    {
                        OutLog($"Warning! Installed XPhone Connect Server Version ({installedVersion}) is newer than Restore Version ({archiveVersion})", enLogMode.Warning);
                        OutLog($"Warning! Installed XPhone Connect Server Version ({installedVersion}) is newer than Restore Version ({archiveVersion})", enLogMode.EventWarning);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }
            return false;
        }

        /// <summary>
        /// Compares product version of archive and installation and if installed major version is higher
        /// </summary>
        /// <param name="a_zipFilePath"></param>
        /// <param name="a_installDir"></param>
        /// <returns></returns>
        internal static bool IsMajorVersionUpgrade(string a_zipFilePath, string a_installDir)
        {
            try
            {
                //Get archive version
                String archiveAtlasVersion = "";
                // The archive version is read from ArchiveInfo.xml at the archive root, inside the
                // XPhoneBackupInfo element.
                using (ZipArchive myarchive = ZipFile.Open(a_zipFilePath, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry archiveInfoEntry = myarchive.GetEntry(@"ArchiveInfo.xml");
                    if (archiveInfoEntry != null)
                    {
                        archiveAtlasVersion = XPhoneServerBackup.XPXML.ReadXMLElement(archiveInfoEntry, "Version", "XPhoneBackupInfo", null);
                    }
                }

                //Get installed version
                Version installedVersion = new Version(GetProductVersion(a_installDir));
                // When the entry or the Version element is missing, archiveAtlasVersion stays
                // empty or becomes null, this constructor throws, and the method returns true.
                Version archiveVersion = new Version(archiveAtlasVersion);

                // Check if installed major version is higher than archive major version
                return installedVersion.Major > archiveVersion.Major;
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }

            //Default return value
            return true;
        }

        /// <summary>
        /// Compares hardware ID of backup archive with hardware ID of actual installed server.
        /// </summary>
        /// <param name="a_archiveHardwareID">Archive HardwareID</param>
        /// <returns>true -> User has confirmed to restore from wrong hardware</returns>
        public static bool HardwareIdCheck(string a_archiveHardwareID)
        {
            try
            {
                //Don't display message for just installed server
                if (a_archiveHardwareID.Equals("n/a") || String.IsNullOrEmpty(a_archiveHardwareID))
                {
                    return true;
                }

                //HardwareID differ
                if (!GetHardwareID().Equals(a_archiveHardwareID))
                {
                    if (MessageBox.Show(string.Format(ResX.Cap_localHardwareIDDoesNotMatchToBackup), ResX.Cap_Warning, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes)
                    {
                        OutLog(string.Format(ResX.Inf_RestoreWrongHardwareID), enLogMode.Warning);
                        OutLog(string.Format(ResX.Inf_RestoreWrongHardwareID), enLogMode.EventWarning);
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }
            return false;
        }

        /// <summary>
        /// Returns actual hardware ID
        /// </summary>
        /// <returns>Hardware ID of current machine</returns>
        public static string GetHardwareID()
        {
            try
            {
                HardwareIdReader HWReader = new HardwareIdReader();
                // The reader's log events are forwarded to this class's events so its messages
                // reach the same handlers.
                HWReader.OutLog += (x, y) => { OutLog(x, y); };
                HWReader.OutErrorLog += (x) => { OutErrorLog(x); };
                return HWReader.GetMacAddress();
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }
            return string.Empty;
        }

        /// <summary>
        /// Compares operating mode of backup archive with operating mode of actual installed server.
        /// </summary>
        /// <param name="a_archiveOperatingMode">Archive Operating Mode</param>
        /// <returns>true -> User has confirmed to restore from wrong operating mode</returns>
        public static bool OperatingModeCheck(string a_archiveOperatingMode)
        {
            try
            {
                // Unlike the other checks there is no "n/a" or empty shortcut; an empty archive
                // mode matches only when the registry value is also missing.
                if (!GetOperatingMode().Equals(a_archiveOperatingMode))
                {
                    if (MessageBox.Show(string.Format(ResX.Cap_localOperatingModeDoesNotMatchToBackup), ResX.Cap_Warning, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes)
                    {
                        OutLog(string.Format(ResX.Inf_RestoreWrongOperatingMode), enLogMode.Warning);
                        OutLog(string.Format(ResX.Inf_RestoreWrongOperatingMode), enLogMode.EventWarning);
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }
            return false;
        }

        /// <summary>
        /// Inspects the token of the current process; with UAC, an administrator account running
        /// unelevated returns false.
        /// </summary>
        public static bool IsAnAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Gets free disk space in GB on the specified drive
        /// </summary>
        /// <param name="a_drive"></param>
        /// <returns>free space in GB as double</returns>
        public static double GetAvailableDiskSpaceInGB(string a_drive)
        {
            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    // Drive names carry a trailing separator, so the argument must look like
                    // "C:\\"; "C:" never matches and gives -1.
                    if ((drive.Name == a_drive))
                    {
                        // Integer division happens before the conversion, so the result is
                        // truncated to whole GB: 1.9 GB free yields 1.
                        return Convert.ToDouble(drive.TotalFreeSpace / 1024 / 1024 / 1024);
                    }
                }
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }
            return -1;
        }

        /// <summary>
        /// Gets the emptiest drive from available drive list
        /// </summary>
        /// <returns>Drive info about the emptiest drive</returns>
        public static DriveInfo GetEmptiestLocalDrive()
        {
            try
            {
                DriveInfo[] allDrives = DriveInfo.GetDrives();

                // C: is the starting candidate, so another drive wins only with strictly more free
                // space. The method throws into the catch and returns null if C: does not exist.
                DriveInfo emptiestDrive = new DriveInfo("c:\\");

                foreach (DriveInfo d in allDrives)
                {
                    // Drives that are not ready, such as an empty optical drive, are skipped
                    // because reading their TotalFreeSpace throws.
                    if (d.IsReady && d.TotalFreeSpace > emptiestDrive.TotalFreeSpace)
                    { emptiestDrive = d; }
                }
                return emptiestDrive;
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }
            return null;
        }

        /// <summary>
        /// Gets the registry entry 'ControlMode' with the value of 'ConnectSM' or 'XPServers'. Value describes the operating modus of the actual server.
        /// </summary>
        /// <returns>'ConnectSM' or 'XPServers' if registry entry was found, otherwise empty string</returns>
        public static string GetOperatingMode()
        {
            string strOperatingMode = string.Empty;
            try
            {
                if (RegistryHelpers.GetRegistryKey(@"SOFTWARE\CALBEREL\Autorun\XPhoneServer") != null)
                {
                    // Throws into the catch if the key exists but ControlMode does not, leaving
                    // the empty string as the result.
                    strOperatingMode = RegistryHelpers.GetRegistryValue(@"SOFTWARE\CALBEREL\Autorun\XPhoneServer", "ControlMode").ToString();
                }
                else
                {
                    OutLog($"OperatingMode not found in registry", enLogMode.Warning);
                }
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }
            return strOperatingMode;
        }

        public static bool IsAnalyticsInstalled()
        {
            string InstalledFeaturesAnalytics = string.Empty;
            try
            {
                if (RegistryHelpers.GetRegistryKey(@"SOFTWARE\CALBEREL\XPhoneServer") != null)
                {
                    if (RegistryHelpers.GetRegistryValue(@"SOFTWARE\CALBEREL\XPhoneServer", "FeatureANALYTICS") != null)
                    {
                        InstalledFeaturesAnalytics = RegistryHelpers.GetRegistryValue(@"SOFTWARE\CALBEREL\XPhoneServer", "FeatureANALYTICS").ToString();
                    }
                }
                else
                {
                    OutLog($"InstalledFeaturesAnalytics not found in registry", enLogMode.Warning);
                }
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{System.Reflection.MethodBase.GetCurrentMethod().Name} {e}");
            }
            // Only the exact string "1" counts as installed; a missing key or value gives false.
            if (!string.IsNullOrEmpty(InstalledFeaturesAnalytics) && InstalledFeaturesAnalytics.Equals("1"))
            {
                return true;
            }
            return false;
        }
    }
}
