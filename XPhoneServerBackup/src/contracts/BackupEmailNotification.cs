namespace XPhoneServerBackup.contracts
{
    /// <summary>
    /// Class for email notifications receiver.
    /// </summary>
    public class BackupEmailNotification
    {
        #region Properties

        /// <summary>
        /// Set to true in order to enable sending of notification emails - if configured.
        /// </summary>
        public bool SendMailBackupReport { get; set; }

        /// <summary>
        /// Mail server
        /// </summary>
        public string MailServer { get; set; }

        /// <summary>
        /// SMTP user (usually mail sender)
        /// </summary>
        public string SMTPUser { get; set; }

        /// <summary>
        /// SMTP password
        /// </summary>
        public string SMTPPassword { get; set; }

        /// <summary>
        /// mail address of sender
        /// </summary>
        public string SenderMailAddress { get; set; }

        /// <summary>
        /// mail address or mail addresses of recipients (with ";" as separator)
        /// </summary>
        public string RecipientMailAddress { get; set; }

        #endregion

        #region Constructors & Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupEmailNotification"/> class.
        /// </summary>
        public BackupEmailNotification()
        {
            // Mailing is off by default; every text field starts empty rather than null, so
            // WriteConfig writes empty elements instead of failing.
            SendMailBackupReport = false;
            MailServer = string.Empty;
            SMTPUser = string.Empty;
            SMTPPassword = string.Empty;
            SenderMailAddress = string.Empty;
            // Several recipients are given in this one string, separated by ";".
            RecipientMailAddress = string.Empty;
        }

        #endregion
    }
}
