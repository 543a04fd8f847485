/*
 * Drives the federation module end to end against a real SQL connection. It starts an SQL server
 * process in a temporary data directory, creates the two settings tables by hand, and points the
 * "Main" connection string at them. It then saves settings through FederationSettingsManager and
 * watches the numeric part of its State tuple. The test expects 1 while the module is inactive and
 * 4 once activation succeeds, and Item2 is the text shown when a wait fails. The finally block
 * stops the services and clears the connection pools before the server stops and its directory is
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Visualization.Config;
using Xunit;

namespace Tests.Federation
{
    [Collection("Federation")]
    public class SettingsTests
    {
        /// <summary>
        /// Both CREATE TABLE statements run as one batch: a single settings row with the three
        /// activation flags, and an endpoint table whose host, IP, port and active columns carry
        /// the static routes added through RemoteAddressList.
        /// </summary>
        private const string Tables =
            "CREATE TABLE FederationSettings (ID int IDENTITY(1,1) NOT NULL PRIMARY KEY, CertificateThumbprint nvarchar(100) NULL, FQDN nvarchar(255) NULL, " +
            "LocalHost nvarchar(100) NULL, LocalHostPort int NULL, LocalHostProtocol nvarchar(10) NULL, FederationActivation bit NOT NULL, " +
            "OpenFederationActivation bit NOT NULL, StaticRouteActivation bit NOT NULL); " +
            "CREATE TABLE FederationEndPoints (ID int IDENTITY(1,1) NOT NULL PRIMARY KEY, HostName nvarchar(255) NULL, IP nvarchar(100) NULL, " +
            "Port int NULL, Protocol nvarchar(10) NULL, IsActive bit NOT NULL, Remarks nvarchar(255) NULL)";

        [Fact]
        public void SavedSettingsActivateAndDeactivateTheModule()
        {
            // The settings change and the activation through the module's own path: FederationSettingsManager.Save (EF6 on the SQL Server stand-in) ->
            // OnConfigurationChanged -> activation (certificate and endpoint checks, TLS transport) or stop. No licence check on it.
            FederationHost.Set();
            // The flag is static, so it is reset in the finally block; otherwise it would carry
            // into later tests in the Federation collection.
            AtlasConfig.IsFederationActivated = true;
            string data = Path.Combine(Path.GetTempPath(), "fed-sql-" + Guid.NewGuid().ToString("N"));
            // The dictionary supplies the login used in the connection string below, and sqlPort
            // comes back as the port the server actually listens on.
            object sql = SqlServerStandIn.Program.Start(data, 0, new Dictionary<string, string> { { "atlas", "pw" } }, 0, out int sqlPort);
            // Binding to port 0 lets the OS pick a free port, and stopping the listener at once
            // releases it so the federation module can listen there when it activates.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            try
            {
                string server = $"Data Source=127.0.0.1,{sqlPort};User id=atlas;Password=pw";
                using (var connection = new SqlConnection(server + ";Initial Catalog=master"))
                {
                    connection.Open();
                    // The database is created from master, then ChangeDatabase switches the same
                    // open connection so the tables land in FedSettings and not in master.
                    new SqlCommand("CREATE DATABASE FedSettings", connection).ExecuteNonQuery();
                    connection.ChangeDatabase("FedSettings");
                    new SqlCommand(Tables, connection).ExecuteNonQuery();
                }
                // Enlist=false: Mono's System.Transactions fails the commit of Save's delegated transaction (README).
                ATDataServices.SetConnectionString("Main", server + ";Initial Catalog=FedSettings;Enlist=false");
                // The certificate is valid from yesterday until 30 days ahead and carries both
                // server and client authentication usages, so the activation's certificate checks
                // can pass.
                using (var own = new StoredCertificate(CertificateInspectorTests.Create(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30),
                    CertificateInspectorTests.ServerAuth, CertificateInspectorTests.ClientAuth)))
                {
                    // The module is brought up with an empty settings table, where it reports
                    // state 1, the same value the deactivation below waits for.
                    FederationServices.Instance.Init();
                    FederationServices.Instance.StartInternal();
                    Assert.Equal(1, FederationSettingsManager.Instance.State.Item1);

                    // Load returns the whole settings object, which is changed in place and
                    // written back in one Save.
                    var settings = FederationSettingsManager.Instance.Load();
                    settings.FederationActivation = true;
                    settings.CertificateThumbprint = own.Certificate.Thumbprint;
                    settings.LocalhostAddress = "127.0.0.1";
                    settings.LocalhostPort = port;
                    settings.LocalFQDN = FederationHost.LocalDomain;
                    settings.StaticRouteActivation = true;
                    // A single static route to the partner domain on loopback port 5061, used
                    // because StaticRouteActivation is set above.
                    settings.RemoteAddressList.Add(new CFGEndPoint { RemoteHostName = FederationHost.PartnerDomain, RemoteHostAddress = "127.0.0.1", RemoteHostPort = 5061, IsActive = true, RowStatus = 1 });
                    FederationSettingsManager.Instance.Save(settings);

                    // Activation completes asynchronously after Save, so WaitFor polls for state 4
                    // for about 30 seconds (300 checks, 100 ms apart).
                    Assert.True(WaitFor(4), "not activated: " + FederationSettingsManager.Instance.State.Item2);
                    // A successful connect shows the module now listens on the port chosen above.
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                    }
                    // A fresh Load reads from the database, so these checks prove the thumbprint
                    // and the single route were persisted and not only held in memory.
                    var stored = FederationSettingsManager.Instance.Load();
                    Assert.Equal(own.Certificate.Thumbprint, stored.SelectedCertificate.Thumbprint);
                    Assert.Equal(FederationHost.PartnerDomain, Assert.Single(stored.RemoteAddressList).RemoteHostName);

                    stored.FederationActivation = false;
                    FederationSettingsManager.Instance.Save(stored);
                    Assert.True(WaitFor(1), "not deactivated: " + FederationSettingsManager.Instance.State.Item2);
                    // After deactivation nothing listens on the port any more, so the connect is
                    // refused.
                    Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
                }
            }
            finally
            {
                // The module is stopped before the pools are cleared and the SQL server shut down,
                // so no open module connection is left when the server and its directory go.
                FederationServices.Instance.StopInternal();
                FederationServices.Instance.Deinit();
                AtlasConfig.IsFederationActivated = false;
                SqlConnection.ClearAllPools();
                SqlServerStandIn.Program.Stop(sql);
                Directory.Delete(data, true);
            }
        }

        /// <summary>
        /// Returns true as soon as State.Item1 equals a_state, and false after 300 checks 100 ms
        /// apart, about 30 seconds.
        /// </summary>
        private static bool WaitFor(int a_state)
        {
            for (int i = 0; i < 300; i++)
            {
                if (FederationSettingsManager.Instance.State.Item1 == a_state) { return true; }
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }
    }
}
