namespace XPhoneServerBackup
{
    /// <summary>
    /// Log mode.
    /// </summary>
    public enum enLogMode
    {
        /// <summary>
        /// Log message.
        /// </summary>
        Log = 0,

        /// <summary>
        /// Warning message.
        /// </summary>
        Warning,

        /// <summary>
        /// Error message.
        /// </summary>
        Error,

        /// <summary>
        /// Additionally stores Log message in the Windows event log.
        /// </summary>
        Event,

        /// <summary>
        /// Additionally stores Error message in the Windows event log.
        /// </summary>
        EventError,

        /// <summary>
        /// Additionally stores Warning message in the Windows event log.
        /// </summary>
        EventWarning,

        /// <summary>
        /// Log message and Additionally stores message in the Windows event log.
        /// </summary>
        LogAndEvent
    }
}
