/*
 * Runs every installer assembly found under the configured install directory through the .NET
 * Framework InstallUtil.exe and reports whether all of them succeeded. MigrateExeConfigs locates
 * InstallUtil through the registry, collects candidate DLLs and hands each to RunInstallerDll.
 * RunInstallerDll starts InstallUtil as a hidden child process with a time limit. Any exception in
 * either method is sent to OutErrorLog and turned into a false result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using XPhoneServerBackup.contracts;

namespace XPhoneServerBackup.Model
{
    internal class InstallerDll
    {
        /// <summary>
        /// Matches file names ending in Installer plus digits, or digits plus ".install",
        /// optionally followed by numeric version parts before ".dll", ignoring case. Example:
        /// Foo.Installer2.dll and Bar.4.install.1.0.dll match, while Foo.Installer.dll does not.
        /// </summary>
        private static readonly Regex InstallerDllPattern = new Regex(@".*((Installer\d+)|(\d+\.install))\.(\d+\.)*dll$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Both events start with empty handlers, so raising them with no subscriber does not
        /// throw.
        /// </summary>
        public event Action<string, enLogMode> OutLog = (_, __) => {};
        public event Action<string> OutErrorLog = (_) => {};

        public bool MigrateExeConfigs(BackupConfig config)
        {
            try
            {
                OutLog("Running installer DLLs...", enLogMode.LogAndEvent);
                // If the registry value is absent, the folder is null and Path.Combine throws; the
                // catch turns that into false.
                string netFrameworkInstallFolder = RegistryHelpers.GetRegistryValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "InstallPath")?.ToString();
                OutLog("netFrameworkInstallFolder: " + netFrameworkInstallFolder, enLogMode.LogAndEvent);
                var installUtilsPath = Path.Combine(netFrameworkInstallFolder, "InstallUtil.exe");
                OutLog("installUtilsPath: " + installUtilsPath, enLogMode.LogAndEvent);
                // The file pattern prefilters across all subdirectories, and the regex then
                // narrows the result by file name only.
                var allFilesInInstallDir = Directory.GetFiles(config.InstallDir, "*Install*.dll", SearchOption.AllDirectories);
                var installerDllPaths = allFilesInInstallDir
                  .Where(path => InstallerDllPattern.IsMatch(Path.GetFileName(path)))
                  .ToArray();
                OutLog("installerDllPaths: " + String.Join(",",installerDllPaths), enLogMode.LogAndEvent);
                // ToList forces every DLL to run, so one failure does not stop the rest. With no
                // matching DLLs the list is empty and the method returns true.
                var failedInstallDlls = installerDllPaths
                  .Where(installerDllPath => !RunInstallerDll(installerDllPath, installUtilsPath))
                  .ToList();
                return !failedInstallDlls.Any();
            }
            catch (Exception ex)
            {
                OutErrorLog(ex.ToString());
                return false;
            }
        }

        private bool RunInstallerDll(string installerDllPath, string installUtilsPath)
        {
            try
            {
                OutLog("Running installer DLL " + installerDllPath, enLogMode.LogAndEvent);
                if (!File.Exists(installerDllPath))
                {
                    OutErrorLog("InstallerDll " + installerDllPath + " not found.");
                    return false;
                }
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = installUtilsPath;
                    // The path is quoted so that spaces in it keep it a single argument.
                    process.StartInfo.Arguments = "\"" + installerDllPath + "\"";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    // Both streams are read while waiting, so a process that fills a pipe buffer
                    // does not block. If the process is still running after 20 seconds, it is
                    // killed and treated as failed.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();
                    // wait for max 20 second because dll could ask yes/no to set up eCommerce database of newer versions
                    if (!process.WaitForExit(20000))
                    {
                        process.Kill();
                        OutErrorLog($"InstallerDll {installerDllPath} did not exit within 20 seconds and was terminated.");
                        return false;
                    }

                    // Reading Result after the exit check waits for both streams to finish; the
                    // text is used only in the failure message.
                    string output = outputTask.Result;
                    string error = errorTask.Result;

                    if (process.ExitCode != 0)
                    {
                        OutErrorLog($"InstallerDll {installerDllPath} failed with exit code {process.ExitCode}. Output: {output} Error: {error}");
                        return false;
                    }
                    else
                    {
                        OutLog($"Successfully executed {installerDllPath}", enLogMode.LogAndEvent);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                OutErrorLog(ex.ToString());
                return false;
            }
        }
    }
}
