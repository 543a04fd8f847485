using System;
using System.Linq;

namespace XPhoneServerBackup
{
    /// <summary>
    /// Describes one entry to back up. UC and CTI are plain flags stored as given.
    /// </summary>
    class ATBackupFile
    {
        public string FileName;
        public Boolean IsDirectory;
        public Boolean Mandatory;
        public Boolean UC;
        public Boolean CTI;

        /// <summary>
        /// IsFile is simply the inverse of IsDirectory, so setting either one sets both.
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
        public ATBackupFile(string a_fileName, Boolean a_mandatory, Boolean a_uc, Boolean a_cti, Boolean a_directory)
        {
            this.FileName = a_fileName;
            this.Mandatory = a_mandatory;
            this.UC = a_uc;
            this.CTI = a_cti;
            this.IsDirectory = a_directory;
        }
    }
    class ATBackupFileCollection : System.Collections.ArrayList
    {
        public Int32 Add(ATBackupFile a_file)
        {
            return base.Add(a_file);
        }

        /// <summary>
        /// This hides ArrayList.Contains only for calls typed as ATBackupFileCollection. Equality
        /// is by reference, because ATBackupFile does not override Equals.
        /// </summary>
        new public bool Contains(ATBackupFile a_file)
        {
            return base.Contains(a_file);
        }
    }
}
