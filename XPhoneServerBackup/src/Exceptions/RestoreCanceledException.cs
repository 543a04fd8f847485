using System;

namespace XPhoneServerBackup.Exceptions
{
    /// <summary>
    /// Class to indicate restore has been canceled.
    /// </summary>
    public class RestoreCanceledException : Exception
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RestoreCanceledException"/> class.
        /// </summary>
        public RestoreCanceledException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RestoreCanceledException"/> class.
        /// </summary>
        /// <param name="message"></param>
        public RestoreCanceledException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RestoreCanceledException"/> class.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public RestoreCanceledException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        #endregion
    }
}
