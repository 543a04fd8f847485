using System;

namespace XPhoneServerBackup.Exceptions
{
    /// <summary>
    /// Class to indicate backup has been canceled.
    /// </summary>
    public class BackupCanceledException : Exception
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupCanceledException"/> class.
        /// </summary>
        public BackupCanceledException()
            : base()
        { 
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupCanceledException"/> class.
        /// </summary>
        /// <param name="message"></param>
        public BackupCanceledException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupCanceledException"/> class.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public BackupCanceledException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        #endregion
    }
}
