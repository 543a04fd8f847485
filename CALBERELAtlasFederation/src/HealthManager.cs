/*
 * Runs a daily health check of the federation server's certificate and network interface, timed to
 * the health management cleanup time. Start stores the configuration and a fresh cancellation
 * source. ScheduleCheck then chains a delayed task that runs Check and reschedules itself until
 * Stop cancels and clears that source. Check loads the certificate named by the configured
 * thumbprint. If the certificate is expired, or the interface holding the configured localhost
 * address is not up, it sends a mail and raises OnChangeToErrorState; a certificate that only
 * expires soon triggers just the mail. The predicates take a flag that suppresses logging, so the
 * mail and description builders can re-evaluate them quietly.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas;
using CALBEREL.Atlas.HealthManagement;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Visualization.Config;
using ATResourceString = CALBEREL.Atlas.Resource.ATResourceString;

namespace CALBEREL.Atlas.Federation
{
    /// <summary>
    /// Provides capabilities to check the health of server parts.
    /// </summary>
    internal class HealthManager
    {
        /// <summary>
        /// Gets raised, if the server part changed into a state that should initiate a shutdown with error.
        /// </summary>
        public event Action<ATResourceString> OnChangeToErrorState; 
        /// <summary>
        /// Replaced on each Start and set to null by Stop; a null or cancelled source means no
        /// further check gets scheduled.
        /// </summary>
        private CancellationTokenSource m_cancelScheduledCheck;
        private readonly CertificateInspector m_certificateInspector;
        /// <summary>
        /// Set by Start; supplies the certificate thumbprint and the localhost address used to find
        /// the network interface.
        /// </summary>
        private CFGFederationSettings m_configuration;
        /// <summary>
        /// Serialises Start, Stop and reads of the cancellation source and the thumbprint.
        /// </summary>
        private readonly object m_sync = new object();

        #region public methods

        /// <summary>
        /// Initializes a new instance of <see cref="HealthManager"/>.
        /// </summary>
        public HealthManager()
        {
            // Start cancels and replaces this source, so no check runs until Start is called.
            m_cancelScheduledCheck = new CancellationTokenSource();
            m_certificateInspector = new CertificateInspector();
        }

        /// <summary>
        /// Start the internal scheduled health checks.
        /// </summary>
        /// <param name="a_configuration">The configuration of the server.</param>
        public void Start(CFGFederationSettings a_configuration)
        {
            // Cancelling first ends any chain left from an earlier Start; without it, two daily
            // loops would run side by side.
            Stop();

            lock (m_sync)
            {
                m_configuration = a_configuration;
                m_cancelScheduledCheck = new CancellationTokenSource();
            }

            ScheduleCheck();
        }

        /// <summary>
        /// Stops the internal scheduled health checks.
        /// </summary>
        public void Stop()
        {
            lock (m_sync)
            {
                try
                {
                    m_cancelScheduledCheck?.Cancel();
                    m_cancelScheduledCheck?.Dispose();
                    m_cancelScheduledCheck = null;
                }
                catch (Exception e)
                {
                    Log.Common.ERROR(() => e);
                }
            }
        }

        private void ScheduleCheck()
        {
            // Ends the self-rescheduling chain once Stop has run.
            if (IsCancellationRequested())
            {
                return;
            }

            try
            {
                // The continuation is registered with the same token, so cancelling during the
                // delay skips Check. Each run calls ScheduleCheck again, which forms a daily loop
                // instead of a timer.
                Task.Delay(GetWaitingTimeSpanToStartCheck(), m_cancelScheduledCheck.Token).ContinueWith(a_t =>
                        {
                            Check();
                            ScheduleCheck();
                        }, m_cancelScheduledCheck.Token);
            }
            catch (Exception exception)
            {
                // An exception here creates no further delay, so the loop stops after logging.
                Log.Common.ERROR(()=> exception);
            }
        }

        private bool IsCancellationRequested()
        {
            lock (m_sync)
            {
                return m_cancelScheduledCheck == null || m_cancelScheduledCheck.IsCancellationRequested;
            }
        }

        private TimeSpan GetWaitingTimeSpanToStartCheck()
        {
            var startCheckTime = GetStartCheckTime();
            var now = DateTime.Now;

            // Example: cleanup time 02:30 and now 14:00. Today's 02:30 has passed, so the target
            // moves to tomorrow 02:30 and the wait is 12.5 hours. An exactly equal time is also
            // pushed a day, so the wait is never zero.
            if (startCheckTime <= now)
            {
                startCheckTime = startCheckTime.AddDays(1);
            }

            return startCheckTime - now;
        }

        private static DateTime GetStartCheckTime() 
        {
            var healthManagerTime = ATHealthManagementServices.GetHealthManager().ScheduledCleanUpTime;
            var now = DateTime.Now;
            // Today's date with the hour and minute of the cleanup time; seconds are dropped.
            return new DateTime(now.Year, now.Month, now.Day, healthManagerTime.Hour, healthManagerTime.Minute, 0);
        }

        /// <summary>
        /// Executes the health check of the server part.
        /// </summary>
        private void Check()
        {
            try
            {
                // A missing thumbprint or certificate ends the check with only a warning: no mail
                // and no error event.
                if (!TryGetCertificateThumbPrint(out var thumbPrint) 
                    || !TryGetCertificate(thumbPrint, out X509Certificate2 certificate))
                {
                    return;
                }

                // Short-circuit: an expired certificate skips the network test here, but
                // AddMessagesToMail re-evaluates both.
                if (IsCertificateExpired(certificate) || CanNotNetworkInterfaceTransmitDataPackets())
                {
                    CreateAndSendMailNotification(certificate);
                    // The return skips the expires-soon branch; the mail just sent already
                    // includes that message when it applies.
                    OnChangeToErrorState?.Invoke(GetDescriptionForNotification(certificate));
                    return;
                }

                if (WillCertificateExpireSoon(certificate))
                {
                    CreateAndSendMailNotification(certificate);
                }
            }
            catch (Exception e)
            {
                Log.Common.ERROR(()=> e);
            }
        }

        private bool TryGetCertificateThumbPrint(out string a_thumbPrint)
        {
            lock (m_sync)
            {
                // Read under the lock because Start may replace the configuration concurrently; a
                // null configuration yields a null thumbprint.
                a_thumbPrint = m_configuration?.CertificateThumbprint;
            }

            // Whitespace-only thumbprints count as missing.
            var value = !string.IsNullOrWhiteSpace(a_thumbPrint);

            if (!value)
            {
                Log.Common.WARNING(()=> "Failed to get Certificate ThumbPrint. ");
            }

            return value;
        }


        private bool TryGetCertificate(string a_thumbPrint, out X509Certificate2 a_certificate)
        {
            a_certificate = m_certificateInspector.GetOriginalCertificate(a_thumbPrint);

            var value = a_certificate != null;

            if (!value)
            {
                Log.Common.WARNING(() => "Failed to get Certificate by thumbprint '" + a_thumbPrint + "'");
            }

            return value;
        }

        private bool IsCertificateExpired(X509Certificate2 a_certificate, bool a_writeLogMsg = true)
        {
            // Any invalid result from the inspector is treated as expiry.
            var value = !m_certificateInspector.IsValid(a_certificate).Item1;

            if (value && a_writeLogMsg)
            {
                Log.Common.WARNING(() => "Certificate " + GetNameForLog(a_certificate) + " is expired.");
            }

            return value;
        }


        private bool CanNotNetworkInterfaceTransmitDataPackets(bool a_writeLogMsg = true)
        {
            // Finding no matching interface counts as failure, the same as an interface that is
            // down.
            var (isError, networkInterface) = GetNetworkInterface(a_writeLogMsg);

            if (isError)
            {
                return true;
            }

            return CanNotNetworkInterfaceTransmitDataPackets(networkInterface, a_writeLogMsg);
        }

        private (bool isError, NetworkInterface networkInterface) GetNetworkInterface(bool a_writeLogMsg = true)
        {
            // Picks the first interface whose unicast addresses include the configured localhost
            // address.
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (IsConfiguredNetworkInterface(networkInterface))
                {
                    return (false, networkInterface);
                }
            }

            if (a_writeLogMsg)
            {
                Log.Common.WARNING(()=> "Network interface not found!");
            }

            return (true, null);
        }

        private bool IsConfiguredNetworkInterface(NetworkInterface a_networkInterface)
        {
            var properties = a_networkInterface.GetIPProperties();
            // IPAddress.Parse throws on a malformed address; the exception reaches the catch in
            // Check.
            var localHostAddress = IPAddress.Parse(m_configuration.LocalhostAddress);
            
            return properties.UnicastAddresses.Any(a_unicastAddress => a_unicastAddress.Address.Equals(localHostAddress));
        }

        private bool CanNotNetworkInterfaceTransmitDataPackets(NetworkInterface a_networkInterface, bool a_writeLogMsg)
        {
            // Any status other than Up, such as Down, Dormant or Testing, counts as unable to
            // transmit.
            var value = a_networkInterface.OperationalStatus != OperationalStatus.Up;

            if (value && a_writeLogMsg)
            {
                Log.Common.WARNING(() => $"Network interface can not transmit data packets. Status: '{a_networkInterface.OperationalStatus}'");
            }

            return value;
        }

        private bool WillCertificateExpireSoon(X509Certificate2 a_certificate, bool a_writeLogMsg = true)
        {
            // The threshold is inclusive. Example: with a threshold of 30 and 30 days 5 hours
            // left, Days is 30, so this is true. Expired certificates have zero or negative days
            // and also match.
            var value = GetCountOfRemainingValidDays(a_certificate) <= AtlasConfig.CountOfDaysCertificateIsValidBeforeNotification;
            if (value && a_writeLogMsg)
            {
                Log.Common.WARNING(()=> GetMessageForCertificateThatWillExpire(a_certificate));
            }

            return value;
        }

        private int GetCountOfRemainingValidDays(X509Certificate2 a_certificate)
        {
            // TimeSpan.Days truncates toward zero, so 20 hours left and 12 hours past expiry both
            // give 0.
            return (a_certificate.NotAfter - DateTime.Now).Days;
        }

        private void CreateAndSendMailNotification(X509Certificate2 a_certificate)
        {
            var mail = new EMailNotification();

            AddMessagesToMail(a_certificate, mail);

            mail.Send();
        }

        private void AddMessagesToMail(X509Certificate2 a_certificate, EMailNotification a_eMail)
        {
            // Each condition is re-evaluated without logging. An expired certificate also
            // satisfies the expires-soon test, so both certificate messages can be added.
            if (IsCertificateExpired(a_certificate, false))
            {
                a_eMail.AddMessageCertificate(ResX.Ids_WatchDog_Certificate_IsExpired(GetNameForLog(a_certificate)));
            }

            if (WillCertificateExpireSoon(a_certificate, false))
            {
                a_eMail.AddMessageCertificate(GetMessageForCertificateThatWillExpire(a_certificate));
            }

            if (CanNotNetworkInterfaceTransmitDataPackets(false))
            {
                a_eMail.AddMessageNetworkInterface(ResX.Ids_WatchDog_NetworkInterface_IsDefect);
            }
        }

        private string GetMessageForCertificateThatWillExpire(X509Certificate2 a_certificate)
        {
            var remainingValidDays = GetCountOfRemainingValidDays(a_certificate);
            // With less than one whole day left, the message switches to hours. Example: 20 hours
            // left gives Days 0, so the message reports 20 hours.
            if (remainingValidDays <= 0)
            {
                return ResX.Ids_WatchDog_Certfificate_WillExpireInSomeHours(GetNameForLog(a_certificate), GetCountOfRemainingValidHours(a_certificate));
            }
            else
            {
                return ResX.Ids_WatchDog_Certfificate_WillExpireInSomeDays(GetNameForLog(a_certificate), remainingValidDays);
            }
        }

        private int GetCountOfRemainingValidHours(X509Certificate2 a_certificate)
        {
            // Only the hours component of the span, between -23 and 23; it is used only when Days
            // is at most 0.
            return (a_certificate.NotAfter - DateTime.Now).Hours;
        }

        private ATResourceString GetDescriptionForNotification(X509Certificate2 a_certificate)
        {
            // Expiry takes precedence over the network failure; null is returned if neither holds
            // at this moment.
            if (IsCertificateExpired(a_certificate, false))
            {
                return ResX.Ids_WatchDog_Certificate_IsExpiredObj(GetNameForLog(a_certificate));
            }

            if (CanNotNetworkInterfaceTransmitDataPackets(false))
            {
                return ResX.Ids_WatchDog_NetworkInterface_IsDefectObj;
            }

            return null;
        }

        private string GetNameForLog(X509Certificate2 a_certificate)
        {
            // The thumbprint is the fallback name when the certificate has no friendly name.
            if (string.IsNullOrWhiteSpace(a_certificate.FriendlyName))
            {
                return a_certificate.Thumbprint;
            }

            return a_certificate.FriendlyName;
        }
        #endregion
    }
}
