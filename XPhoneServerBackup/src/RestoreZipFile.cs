/*
 * Extracts a zip backup into a restore folder in stages: chosen entries one at a time, then the
 * rest in portions capped by uncompressed size. Each call reopens the archive. The instance
 * remembers between calls which entries were taken singly and how far the portion scan has got.
 * Cancel sets a flag that the portion loop checks before each entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using XPhoneServerBackup.Exceptions;

namespace XPhoneServerBackup
{
    class RestoreZipFile
    {
        public Action<string> OutErrorLog;
        public Action<string, enLogMode> OutLog;
        private const string LogPrefix = "RestoreZipFile";
        public Action<string, Int32> OutUpdateProgress;

        private readonly string m_zipFilePath;
        private readonly string m_restorePath;

        /// <summary>
        /// Counted once in the constructor; the count includes directory entries.
        /// </summary>
        private readonly int m_fileCount = -1;
        /// <summary>
        /// Full names of entries taken by ExtractFile, which the portion loop skips.
        /// </summary>
        private List<string> m_extractedFilesSingle = new List<string>();
        private int m_lastExtractedFileIndex = -1;
        private bool m_isCanceled;

        /// <summary>
        /// True only when the single-file list holds as many names as the archive has entries.
        /// </summary>
        public bool IsExtractedCompletly => (m_fileCount == m_extractedFilesSingle.Count);

        public RestoreZipFile(string a_zipFilePath, string a_restorePath)
        {
            m_zipFilePath = a_zipFilePath;
            m_restorePath = a_restorePath;

            using (ZipArchive archive = ZipFile.OpenRead(m_zipFilePath))
            {
                m_fileCount = archive.Entries.Count;
            }
        }

        public void Cancel()
        {
            m_isCanceled = true;
        }

        private string GetDestinationPath(string a_entryName)
        {
            string destination = Path.Combine(m_restorePath, a_entryName);
            // The base path gets a trailing separator, so that C:\r does not accept C:\r2\x. With
            // base C:\r, an entry ..\x.txt resolves to C:\x.txt and throws.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(m_restorePath) ? "." : m_restorePath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;

            if (!Path.GetFullPath(destination).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new IOException(string.Format("Entry '{0}' lies outside of the restore folder '{1}'.", a_entryName, m_restorePath));

            return destination;
        }

        public void CreateDirectories()
        {
            using (ZipArchive archive = ZipFile.OpenRead(m_zipFilePath))
            {
                archive.CreateDirectories(m_restorePath, false, OutLog, ref m_isCanceled);
            }
        }

        public bool ExtractFile(string a_fileName, string a_renameTo = null, bool a_excludeFromExtractPortion = true)
        {
            using (ZipArchive archive = ZipFile.OpenRead(m_zipFilePath))
            {
                try
                {
                    // Needs the exact entry name; an unknown name returns false without writing
                    // anything.
                    ZipArchiveEntry entryToExtract = archive.GetEntry(a_fileName);
                    if (entryToExtract == null)
                        return false;

                    string nameToRestore = entryToExtract.FullName;
                    if (!string.IsNullOrEmpty(a_renameTo))
                        nameToRestore = a_renameTo;

                    string sDestinationFilename = string.IsNullOrEmpty(a_renameTo)
                        ? GetDestinationPath(nameToRestore)
                        : Path.Combine(m_restorePath, nameToRestore);
                    OutLog(string.Format("Extracting '{0}' to '{1}'", entryToExtract.Name, sDestinationFilename), enLogMode.Log);
                    // ExtractToFile without overwrite throws if the destination file already
                    // exists.
                    entryToExtract.ExtractToFile(sDestinationFilename);

                    // Records the original entry name, not the rename target.
                    if(a_excludeFromExtractPortion)
                        m_extractedFilesSingle.Add(entryToExtract.FullName);
                }
                catch
                {
                    throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Sizes are in bytes, and the default logs as 20MB through integer division. Returns true
        /// when this call wrote at least one file, and false once no entry remains to write.
        /// </summary>
        public bool ExtractPortion(long a_maxSize = 20000000)
        {
            OutLog(string.Format("Extracting a portion of max {0}MB from the zip file", a_maxSize / 1000000), enLogMode.Log);
            long actSize = 0;

            using (ZipArchive archive = ZipFile.OpenRead(m_zipFilePath))
            {
                try
                {
                    bool isSuccess = false;

                    // Starts after the last index; the field starts at -1, so the first portion
                    // begins with entry 0.
                    for (int i = m_lastExtractedFileIndex + 1; i < m_fileCount; i++)
                    {
                        if (m_isCanceled)
                            throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);

                        ZipArchiveEntry entryToExtract = archive.Entries[i];

                        // Directory entries have an empty Name. Skipped entries still advance the
                        // index, so later calls do not revisit them.
                        if (m_extractedFilesSingle.Contains(entryToExtract.FullName) || string.IsNullOrEmpty(entryToExtract.Name))
                        {
                            m_lastExtractedFileIndex = i;
                            continue;
                        }

                        long size = entryToExtract.Length;

                        // A portion stops before it would exceed the cap, but its first entry is
                        // taken even if that entry alone is larger. With a 20MB cap and entries of
                        // 8, 8 and 8MB, the third would make 24MB, so it waits for the next call.
                        if ((actSize + size > a_maxSize) && (actSize != 0))
                            break;

                        actSize += size;

                        string sDestinationFilename = GetDestinationPath(entryToExtract.FullName);

                        OutUpdateProgress(string.Format(ResX.Cap_ExtractingFile, entryToExtract.Name), Consts.RestoreProgressSteps.RestoreFiles);
                        OutLog(string.Format("Extracting '{0}' to '{1}'", entryToExtract.Name, sDestinationFilename), enLogMode.Log);
                        entryToExtract.ExtractToFile(sDestinationFilename);
                        m_lastExtractedFileIndex = i;
                        isSuccess = true;
                    }

                    return isSuccess;
                }
                catch (Exception ex)
                {
                    // Cancellation and extraction errors are logged and rethrown unchanged.
                    OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex));
                    throw;
                }
            }
        }
    }
}
