namespace XPhoneServerBackup
{
    /// <summary>
    /// Backup mode.
    /// </summary>
    public enum enBackupMode
    {
        /// <summary>
        /// Automatic mode to start backup without user input.
        /// </summary>
        Automatic = 0,

        /// <summary>
        /// Manual backup mode. User input required.
        /// </summary>
        Manual = 1
    }
}
