namespace XPhoneServerBackup.contracts
{
    /// <summary>
    /// Class that represents backup configation and availability of configuration.
    /// </summary>
    public class BackupConfigResult
    {
        #region Properties

        /// <summary>
        /// Gets or sets backup config.
        /// </summary>
        public BackupConfig Config { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether configuration exists.
        /// </summary>
        public bool hasConfig { get; set; }

        #endregion

        #region Constructors & Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupConfigResult"/> class.
        /// </summary>
        public BackupConfigResult()
        {
            // Config is never null on a new result, so callers can read it even when hasConfig is
            // false.
            Config = new BackupConfig();
            hasConfig = false;
        }

        #endregion
    }
}
