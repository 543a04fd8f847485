/*
 * Holds the description of one backup entry and a typed list of such entries built on ArrayList.
 */
using System;
using System.Linq;

namespace XPhoneServerBackup
{
    /// <summary>
    /// Describes one entry to back up: a single file, or a folder taken recursively.
    /// </summary>
    class ATBackupFile
    {
        public string FileName;
        public Boolean IsDirectory;
        public Boolean Mandatory;
        public Boolean UC;
        public Boolean CTI;
        public Boolean Backup;
        public Boolean Overwrite;

        /// <summary>
        /// IsFile is the inverse of IsDirectory, so setting either one changes the other.
        /// </summary>
        public Boolean IsFile
        {
            get
            {
                return !IsDirectory;
            }
            set
            {
                IsDirectory = !value;
            }
        }
        /// <summary>
        /// a_recursive sets IsDirectory; UC and CTI are not set here and stay false.
        /// </summary>
        public ATBackupFile(string a_fileName, Boolean a_mandatory, Boolean a_backup, Boolean overwrite, Boolean a_recursive)
        {
            this.FileName = a_fileName;
            this.Mandatory = a_mandatory;
            this.Backup = a_backup;
            this.Overwrite = overwrite;
            this.IsDirectory = a_recursive;
        }
    }
    class ATBackupFileCollection : System.Collections.ArrayList
    {
        public Int32 Add(ATBackupFile a_file)
        {
            return base.Add(a_file);
        }

        /// <summary>
        /// Hides ArrayList.Contains, and since ATBackupFile does not override Equals, a match
        /// requires the same instance.
        /// </summary>
        new public bool Contains(ATBackupFile a_file)
        {
            return base.Contains(a_file);
        }
    }
}
