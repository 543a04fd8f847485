/*
 * Builds and sends one notification mail over SMTP on port 25 from a notification configuration
 * and the caller-set Subject, Body and optional ErrorLog file. Send first checks that server,
 * sender and recipient are not blank. It then builds the message, adds credentials when a user or
 * password is configured, and attaches a temporary copy of the error log. Sending is tried up to
 * the given number of times. Progress and exceptions go out through the OutLog and OutErrorLog
 * delegates, which must be set before Send, and the last failure text is kept in ErrorMessage.
 */
using CALBEREL.Atlas.Cryptography;
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using XPhoneServerBackup.contracts;

namespace XPhoneServerBackup
{
    /// <summary>
    ///  Klasse zum Erstellen von Mails
    /// </summary>
    internal class MailFactory
    {
        /// <summary>
        /// Prefix, together with the method name, for lines sent to OutErrorLog.
        /// </summary>
        private const string LogPrefix = "MailFactory";
        /// <summary>
        /// outlog text
        /// </summary>
        public Action<string, enLogMode> OutLog;

        /// <summary>
        /// outErrorLog text
        /// </summary>
        public Action<string> OutErrorLog;

        /// <summary>
        /// Fixed SMTP port; nothing in the class changes it.
        /// </summary>
        int Port = 25;
        /// <summary>
        /// Backing field of ErrorMessage. It holds a validation text or an exception message and is
        /// not cleared when a later send succeeds.
        /// </summary>
        private string m_lastError = "";

        /// <summary>
        /// die Nachrichtenüberschrift
        /// </summary>
        public string Subject;

        /// <summary>
        /// der Nachrichtentext
        /// </summary>
        public string Body;

        /// <summary>
        /// das Errorlogfile
        /// </summary>
        public string ErrorLog;

        /// <summary>
        /// der letzte Fehler
        /// </summary>
        public string ErrorMessage
        {
            get { return m_lastError; }
            set { m_lastError = value; }
        }

        /// <summary>
        /// Mail senden
        /// </summary>
        /// <returns>TRUE wenn OK, FALSE wenn FEHLER</returns>
        public bool Send(BackupEmailNotification a_notificationConfig, int a_retrys)
        {
            // Path of the temporary attachment copy. Empty means no attachment was made and there
            // is nothing for finally to delete.
            string sendErrorFilePath = string.Empty;
            bool send = false;
            // Each blank check returns false with a resource message before any logging or
            // building happens.
            if (a_notificationConfig.MailServer.Trim().Length == 0)
            {
                m_lastError = ResX.Err_NoMailServer;
                return false;
            }

            if (a_notificationConfig.SenderMailAddress.Trim().Length == 0)
            {
                m_lastError = ResX.Err_NoSender;
                return false;
            }

            if (a_notificationConfig.RecipientMailAddress.Trim().Length == 0)
            {
                m_lastError = ResX.Err_NoRecipient;
                return false;
            }

            MailMessage message = new MailMessage();
            try
            {
                OutLog("Building Mail", enLogMode.Log);
                MailAddress address = new MailAddress(a_notificationConfig.SenderMailAddress);
                // The recipient text may hold several comma-separated addresses; the loop below
                // logs each parsed one.
                message.To.Add(a_notificationConfig.RecipientMailAddress);

                foreach (MailAddress ma in message.To)
                {
                    OutLog(string.Format("Recipient: {0}", ma.Address), enLogMode.Log);
                }

                message.From = address;
                OutLog(string.Format("Sender: {0}", address.Address), enLogMode.Log);
                message.Subject = Subject;

                string mailserver = a_notificationConfig.MailServer;

                OutLog(string.Format("Mailserver: {0} Port: {1}", a_notificationConfig.MailServer, Port), enLogMode.Log);
                SmtpClient smtpClient = new SmtpClient(mailserver, Port);
                message.Body = Body;

                // Credentials are set when either user or password is non-empty. The stored
                // password is decrypted before use.
                if ((a_notificationConfig.SMTPUser.Length + a_notificationConfig.SMTPPassword.Length) > 0)
                {
                    NetworkCredential credentials = new NetworkCredential(a_notificationConfig.SMTPUser, ATCryptographyBaseServices.Decrypt2String(a_notificationConfig.SMTPPassword, new ATKey()));
                    smtpClient.Credentials = credentials;
                    OutLog(string.Format("User and password for mailserver set. User: {0}", a_notificationConfig.SMTPUser), enLogMode.Log);
                }
                else
                {
                    OutLog("User and password for Mailserver not set", enLogMode.Log);
                }

                OutLog("Start sending mail", enLogMode.Log);
                int retrys = a_retrys;

                // msg an Error Log anhängen wenn file da ist
                if (!string.IsNullOrEmpty(ErrorLog) && File.Exists(ErrorLog))
                {
                    // The copy sits in a tmp subfolder beside the log, e.g. C:\Logs\err.log is
                    // copied to C:\Logs\tmp\err.log, and the attachment reads that copy.
                    sendErrorFilePath = Path.Combine(Path.GetDirectoryName(ErrorLog), "tmp", Path.GetFileName(ErrorLog));
                    if (!Directory.Exists(Path.GetDirectoryName(sendErrorFilePath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(sendErrorFilePath));
                    }
                    File.Copy(ErrorLog, sendErrorFilePath);
                    Attachment attachment = new Attachment(sendErrorFilePath, "text/richtext");
                    message.Attachments.Add(attachment);
                }

                // The post-decrement runs the body at most a_retrys times, e.g. 3 gives three
                // tries. A count of 0 or less never sends, so Send returns false and ErrorMessage
                // is left as it was.
                while (retrys-- > 0)
                {
                    try
                    {
                        smtpClient.Send(message);
                        send = true;
                        break;
                    }
                    catch (Exception e)
                    {
                        OutLog("Error sending mail", enLogMode.Log);
                        OutLog(string.Format("Stacktrace: {0}", e.StackTrace), enLogMode.Log);
                        OutLog(string.Format("Exception type: {0}", e.GetType().ToString()), enLogMode.Log);
                        OutLog(string.Format("Exception message text: {0}", e.Message), enLogMode.Log);

                        // ErrorMessage takes the inner exception's message if there is one,
                        // otherwise the exception's own message.
                        if (e.InnerException != null)
                        {
                            // Only exceptions with an inner exception are written to the error
                            // log, with the full exception text.
                            OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodInfo.GetCurrentMethod().Name, e));
                            m_lastError = e.InnerException.Message;
                        }
                        else
                        {
                            m_lastError = e.Message;
                        }
                    }
                }
                // Logged whether or not any attempt succeeded; the result is in send.
                OutLog("Finished sending mail", enLogMode.Log);
            }
            catch (Exception ex)
            {
                OutLog("Error composing mail", enLogMode.Log);
                OutLog(string.Format("Stacktrace: {0}", ex.StackTrace), enLogMode.Log);
                OutLog(string.Format("Exception type: {0}", ex.GetType().ToString()), enLogMode.Log);
                OutLog(string.Format("Exception message text: {0}", ex.Message), enLogMode.Log);

                if (ex.InnerException != null)
                {
                    OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodInfo.GetCurrentMethod().Name, ex));
                }
                m_lastError = ex.Message;
            }
            finally
            {
                // Disposing the message first releases the attachment's hold on the copy, so the
                // delete that follows can remove it.
                message.Dispose();
                if (!string.IsNullOrEmpty(sendErrorFilePath) && File.Exists(sendErrorFilePath))
                {
                    File.Delete(sendErrorFilePath);
                }
            }

            // True only if one attempt returned without throwing.
            return send;
        }
    }
}
