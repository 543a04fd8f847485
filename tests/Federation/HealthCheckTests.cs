using System;
using System.Reflection;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.MessageStore.MailTemplates;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Visualization.Config;
using Xunit;

namespace Tests.Federation
{
    [Collection("Federation")]
    public class HealthCheckTests
    {
        [Fact]
        public void DailyCheckMailsTheAdminsAndReportsAnErrorWhenTheNetworkInterfaceIsGone()
        {
            // The daily health check (HealthManager.Check, which the schedule runs at the server's clean-up time) on the stored
            // certificate, two days from its end, with the module's address on no network interface; the mail from the template the
            // module ships (MailTemplates/FedAdminAlert.en.xml in the output folder).
            FederationHost.Set();
            AtlasConfig.CountOfDaysCertificateIsValidBeforeNotification = 14;
            var health = new HealthManager();
            try
            {
                using (var own = new StoredCertificate(CertificateInspectorTests.Create(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(2).AddHours(1),
                    CertificateInspectorTests.ServerAuth, CertificateInspectorTests.ClientAuth)))
                {
                    while (FederationHost.Mail.Sent.TryTake(out _)) { }
                    ATResourceString error = null;
                    health.OnChangeToErrorState += a_error => error = a_error;
                    // 198.51.100.7 (documentation range) is on no interface of this machine; nothing connects to it.
                    health.Start(new CFGFederationSettings { CertificateThumbprint = own.Certificate.Thumbprint, LocalhostAddress = "198.51.100.7" });

                    typeof(HealthManager).GetMethod("Check", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(health, null);

                    Assert.True(FederationHost.Mail.Sent.TryTake(out MailItem mail, TimeSpan.FromSeconds(5)));
                    Assert.Equal("admin@" + FederationHost.LocalDomain, mail.To);
                    Assert.Equal("Federation alert", mail.Subject);
                    Assert.Matches("Certificate: .*" + own.Certificate.Thumbprint, mail.Body);
                    Assert.Contains("Network interface: The SIP Network Interface is not available.", mail.Body);
                    Assert.False(FederationHost.Mail.Sent.TryTake(out _), "the administrator without an address got a mail");
                    Assert.NotNull(error);
                }
            }
            finally
            {
                health.Stop();
            }
        }
    }
}
