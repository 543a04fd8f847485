/*
 * Reads the text of one XML element from a file path or a zip entry, and unpacks zip archives into
 * a target folder. Each XPXML reader opens the document, requires the given root element, scans
 * forward to the first element with the wanted name and returns its text, or null if it is absent
 * or reading fails. The Bool and Int32 variants convert that string. ZipArchiveExtensions writes
 * entries, or only their folders, beneath a destination. Every target path is checked by
 * EnsureInsideDirectory before anything is created, and errors are shown or logged instead of
 * thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml;
using XPhoneServerBackup.Exceptions;

namespace XPhoneServerBackup
{
    /// <summary>
    /// Summary description for XPXML.
    /// </summary>
    public class XPXML
    {
        public XPXML()
        {
        }

        /// <summary>
        /// A missing element yields null, which Convert.ToBoolean turns into false. Text other than
        /// "True" or "False" throws FormatException here, outside the reader's try block.
        /// </summary>
        public static bool ReadXMLElementBool(string a_configFileName, string a_elementName, string a_startElement, Action<string> OutErrorLog)
        {
            return Convert.ToBoolean(ReadXMLElement(a_configFileName, a_elementName, a_startElement, OutErrorLog));
        }

        /// <summary>
        /// A missing element becomes 0 through Convert.ToInt32(null), so 0 cannot be told apart
        /// from absent. Non-numeric text throws to the caller.
        /// </summary>
        public static Int32 ReadXMLElementInt32(string a_configFileName, string a_elementName, string a_startElement, Action<string> OutErrorLog)
        {
            return Convert.ToInt32(ReadXMLElement(a_configFileName, a_elementName, a_startElement, OutErrorLog));
        }
        public static string ReadXMLElement(string a_configFileName, string a_elementName, string a_startElement, Action<string> OutErrorLog)
        {
            string ElementContent = "";
            bool ElementFound = false;

            try
            {
                using (XmlTextReader reader = new XmlTextReader(a_configFileName))
                {
                    reader.XmlResolver = null;
                    // If the document's root name differs from a_startElement, this throws
                    // XmlException. The catch logs it and the method returns null.
                    reader.ReadStartElement(a_startElement);

                    // Only the first element named a_elementName at any depth is taken. Once it is
                    // found, the loop stops after one more Read.
                    while (reader.Read() && !ElementFound)
                    {
                        reader.MoveToContent();
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == a_elementName)
                        {
                            // This reads the element's text and moves the reader past its end tag.
                            // Child elements inside it would make ReadElementString throw.
                            ElementContent = reader.ReadElementString(a_elementName);
                            ElementFound = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OutErrorLog($"Error reading XML-File {a_configFileName}. Message: {e.Message}");
            }

            // Null means the element was not found or reading failed. An element that is present
            // but empty returns "".
            return ElementFound ? ElementContent : null;
        }


        public static bool ReadXMLElementBool(ZipArchiveEntry myzipentry, string a_elementName, string a_startElement, Action<string> OutErrorLog)
        {
            return Convert.ToBoolean(ReadXMLElement(myzipentry, a_elementName, a_startElement, OutErrorLog));
        }

        public static Int32 ReadXMLElementInt32(ZipArchiveEntry myzipentry, string a_elementName, string a_startElement, Action<string> OutErrorLog)
        {
            return Convert.ToInt32(ReadXMLElement(myzipentry, a_elementName, a_startElement, OutErrorLog));
        }

        /// <summary>
        /// Same scan as the file overload, but over the entry's decompressed stream. Because
        /// OutErrorLog is optional and invoked with ?., errors can be dropped silently.
        /// </summary>
        public static string ReadXMLElement(ZipArchiveEntry myzipentry, string a_elementName, string a_startElement, Action<string> OutErrorLog = null)
        {
            string ElementContent = "";
            bool ElementFound = false;

            try
            {
                using (XmlTextReader reader = new XmlTextReader(myzipentry.Open()))
                {
                    reader.XmlResolver = null;
                    reader.ReadStartElement(a_startElement);

                    while (reader.Read() && !ElementFound)
                    {
                        reader.MoveToContent();
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == a_elementName)
                        {
                            ElementContent = reader.ReadElementString(a_elementName);
                            ElementFound = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OutErrorLog?.Invoke($"Error reading XML-File {myzipentry.Name}. Message: {e.Message}");
            }
            if (ElementFound)
            {
                return ElementContent;
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Extension of ZipArchive class to modifiy the desinationDirName
    /// Main reason is extraction of backup archives and update of supplementary settings
    /// </summary>
    public static class ZipArchiveExtensions
    {
        /// <summary>
        /// With overwrite false, the framework's ExtractToDirectory is used, which fails on files
        /// that already exist. With overwrite true, each entry's folders are created, then its file
        /// is written over any existing one.
        /// </summary>
        public static void ExtractToDirectory(this ZipArchive archive, string destinationDirectoryName, bool overwrite, Action<string, enLogMode> OutLog)
        {
            string current_file = string.Empty;
            try
            {
                //Original behavior
                //----------------------
                if (!overwrite)
                {
                    archive.ExtractToDirectory(destinationDirectoryName);
                    return;
                }
                foreach (ZipArchiveEntry file in archive.Entries)
                {
                    //zip file destination
                    string completeFileName = Path.Combine(destinationDirectoryName, file.FullName);
                    current_file = completeFileName;
                    // Validation runs before any folder or file is written, so an entry such as
                    // "..\x.dll" aborts extraction before anything is written for it.
                    EnsureInsideDirectory(destinationDirectoryName, completeFileName);

                    OutLog($"Extracting '{completeFileName}'", enLogMode.Log);

                    // The folder part is FullName minus Name. For "cfg\sub\a.xml" that is
                    // "cfg\sub\", which splits into "cfg", "sub" and "". The empty piece is
                    // skipped, and partialPath grows one level per piece.
                    string partialPath = destinationDirectoryName;
                    //Create folder if not existing
                    //Note - not every containing folder is part of the filename
                    foreach (string path in file.FullName.Substring(0, file.FullName.Length - file.Name.Length).Split('\\'))
                    {
                        if (!string.IsNullOrEmpty(path))
                        {
                            EnsureInsideDirectory(destinationDirectoryName, Path.Combine(partialPath, path));
                            if (!Directory.Exists(Path.Combine(partialPath, path)))
                            {
                                OutLog($"Creating Directory '{Path.Combine(partialPath, path)}'", enLogMode.Log);
                                Directory.CreateDirectory(Path.Combine(partialPath, path));
                                // Each newly created folder adds a 300 ms pause, so archives with
                                // many new folders extract noticeably slower.
                                System.Threading.Thread.Sleep(300);
                            }
                            partialPath = Path.Combine(partialPath, path);
                        }
                    }

                    // Entries whose FullName ends in a separator have an empty Name. They only
                    // create folders and have no file to extract.
                    if (!string.IsNullOrEmpty(file.Name))
                    {
                        file.ExtractToFile(completeFileName, true);
                    }
                }


            }
            catch (Exception e)
            {
                // The first failure ends the loop, and later entries are not extracted. The error
                // is shown, not rethrown, so the caller cannot tell that extraction stopped.
                MessageBox.Show(string.Format("{0} - {1}", current_file, e.ToString()));
            }
        }

        private static void EnsureInsideDirectory(string destinationDirectoryName, string path)
        {
            // An empty destination means the current directory. The root gets a trailing separator
            // so that "C:\dest" does not accept "C:\destination\x".
            string root = Path.GetFullPath(string.IsNullOrEmpty(destinationDirectoryName) ? "." : destinationDirectoryName);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            // A separator is appended to full so the root folder itself passes. The comparison
            // ignores case. Example: with root "C:\dest\", "C:\dest\..\x" resolves to "C:\x\",
            // which fails and throws.
            if (!(full + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException($"Entry is outside of the target directory: {path}");
            }
        }

        // Creates all the directories of a zip file if some of them were missing for 
        // example because of an incomplete supplementary settings file
        public static void CreateDirectories(this ZipArchive archive, string destinationDirectoryName, bool overwrite, Action<string, enLogMode> OutLog,
            ref bool a_canceled)
        {
            // Only folders are created here; file contents are not extracted. a_canceled is read
            // before every entry and every path piece, so setting it stops the work at the next
            // check.
            try
            {
                foreach (ZipArchiveEntry file in archive.Entries)
                {
                    if (a_canceled)
                    {
                        throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);
                    }
                    string partialPath = destinationDirectoryName;
                    //Create folder if not existing
                    //Note - not every containing folder is part of the filename
                    foreach (string path in file.FullName.Substring(0, file.FullName.Length - file.Name.Length).Split('\\'))
                    {
                        if (a_canceled)
                        {
                            throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);
                        }
                        if (!string.IsNullOrEmpty(path))
                        {
                            // The same containment rule as extraction, so a folder piece that
                            // resolves outside the destination throws. That exception is caught
                            // below and shown.
                            EnsureInsideDirectory(destinationDirectoryName, Path.Combine(partialPath, path));
                            if (!Directory.Exists(Path.Combine(partialPath, path)))
                            {
                                OutLog($"Creating Directory '{Path.Combine(partialPath, path)}'", enLogMode.Log);
                                Directory.CreateDirectory(Path.Combine(partialPath, path));
                                System.Threading.Thread.Sleep(300);
                            }
                            partialPath = Path.Combine(partialPath, path);
                        }
                    }
                }
            }
            catch(RestoreCanceledException)
            {
                // Just to suppress messagebox 
            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format("{0}", e.ToString()));
            }
        }
    }
}
