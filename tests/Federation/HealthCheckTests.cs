using System;
using System.IO;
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
            // J8: the daily check (HealthManager.Check, which the schedule runs at the server's clean-up time) on the stored
            // certificate, two days from its end, with the module's address on no network interface.
            FederationHost.Set();
            AtlasConfig.CountOfDaysCertificateIsValidBeforeNotification = 14;
            string templates = Path.Combine(Path.GetTempPath(), "fed-mail-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(templates);
            string saved = MailTemplateLoader.TemplateDirectory;
            File.WriteAllText(Path.Combine(templates, "FedAdminAlert.en.xml"),
                "<MailTemplate><Subject>Federation alert</Subject><Body>%XP_FED_CERTIFICATE%|%XP_FED_NETWORK%</Body></MailTemplate>");
            MailTemplateLoader.TemplateDirectory = templates;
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
                    string[] parts = mail.Body.Split('|');
                    Assert.NotEqual(string.Empty, parts[0]);
                    Assert.NotEqual(string.Empty, parts[1]);
                    Assert.False(FederationHost.Mail.Sent.TryTake(out _), "the administrator without an address got a mail");
                    Assert.NotNull(error);
                }
            }
            finally
            {
                health.Stop();
                MailTemplateLoader.TemplateDirectory = saved;
                Directory.Delete(templates, true);
            }
        }
    }
}
