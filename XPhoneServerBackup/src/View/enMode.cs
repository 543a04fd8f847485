namespace XPhoneServerBackup.View
{
    /// <summary>
    /// Backup and restore modes.
    /// </summary>
    public enum enMode
    {
        /// <summary>
        /// To create backup.
        /// </summary>
        Backup,

        /// <summary>
        /// To restore backup from files.
        /// </summary>
        Restore
    }
}
