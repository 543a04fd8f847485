/*
 * Tests federation contact requests end to end against an in-process SQL server. The test creates
 * the Atlas database, sets it as the Main connection and lets PersistentData create its tables. It
 * then starts the federation module and resolves its client contract with the fake Client as both
 * connection and callback. From there it records a subscription, watches the pushed change,
 * repeats the subscription and queries and accepts it. The finally block clears pools, stops the
 * server and deletes its data folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Loader;
using Unity;
using Unity.Resolution;
using Xunit;

namespace Tests.Federation
{
    [Collection("Federation")]
    public class ContactRequestTests
    {
        /// <summary>A client of alice connected to the module's client contract, as the server's connection layer makes one.</summary>
        private sealed class Client : IATConnectionClientControl, IATConnectedUser, IFederationClientCallbackContract
        {
            /// <summary>
            /// Always the host's test user, whose requests the contract serves.
            /// </summary>
            public ATGuid UserGuid => FederationHost.Alice;
            public IATConnectedUser User => this;
            public bool IsConnected => true;
            /// <summary>
            /// Callbacks may come from other threads, so the test waits on them with TryTake and a
            /// timeout.
            /// </summary>
            public BlockingCollection<List<FederationContactRequest>> Changes { get; } = new BlockingCollection<List<FederationContactRequest>>();
            public void ContactRequestChanged(List<FederationContactRequest> a_requests) => Changes.Add(a_requests);
        }

        [Fact]
        public void PartnersSubscriptionBecomesAContactRequestTheUserAnswers()
        {
            // Contact requests: the one InboundSubscriptionManagerSip.Subscribe records after the licence check (the licence client
            // refuses), in the table PersistentData creates at the start, against the SQL Server stand-in; the user's client
            // reads and answers it through the module's client contract.
            FederationHost.Set();
            string data = Path.Combine(Path.GetTempPath(), "fed-sql-" + Guid.NewGuid().ToString("N"));
            // Port 0 lets the server choose; the chosen port comes back in port.
            object sql = SqlServerStandIn.Program.Start(data, 0, new Dictionary<string, string> { { "atlas", "pw" } }, 0, out int port);
            try
            {
                string server = $"Data Source=127.0.0.1,{port};User id=atlas;Password=pw";
                using (var connection = new SqlConnection(server + ";Initial Catalog=master"))
                using (var command = new SqlCommand("CREATE DATABASE Atlas", connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                ATDataServices.SetConnectionString("Main", server + ";Initial Catalog=Atlas");
                // Must follow CREATE DATABASE, since the tables are created in that database.
                PersistentData.Initialize();

                var module = new FederationModuleInfo();
                module.Init();
                module.Start();
                var user = new Client();
                // Overrides give the resolved contract this client as both its connection control
                // and its callback target.
                var client = ATObjectFactory.Instance.ServerObjectConfiguration.Resolve<IFederationClientContract>(
                    new DependencyOverride<IATConnectionClientControl>(user),
                    new DependencyOverride<ATCallbackContractWrapper<IFederationClientCallbackContract>>(new ATCallbackContractWrapper<IFederationClientCallbackContract>(user)));
                Assert.True(((IATConnectionServerControlEvents)client).OnInit(user));

                var carol = ATUri.Parse("sip:Carol@partner.example");
                // A first subscription is a NewIncoming request whose first and last attempts are
                // equal.
                FederationContactRequest first = DBServices.UpdateContactRequestState(carol, "Carol", ATUri.FromUserGuid(FederationHost.Alice));
                Assert.Equal(FederationContactRequestState.NewIncoming, first.State);
                Assert.Equal(first.FirstAttempt, first.LastAttempt);
                // Fired by hand; the client's callback puts the list into Changes.
                FederationServices.Instance.FireProxyOnContactRequestChanged(first.ReceiverId, new List<FederationContactRequest> { first });
                Assert.True(user.Changes.TryTake(out List<FederationContactRequest> changed, TimeSpan.FromSeconds(5)));
                Assert.Equal(first.Id, Assert.Single(changed).Id);

                // A repeated subscribe from the same partner user keeps the one request and only moves its last attempt.
                System.Threading.Thread.Sleep(20);
                FederationContactRequest again = DBServices.UpdateContactRequestState(carol, "Carol", ATUri.FromUserGuid(FederationHost.Alice));
                Assert.Equal(first.Id, again.Id);
                Assert.NotEqual(again.FirstAttempt, again.LastAttempt);

                Assert.Equal(1, client.GetNewContactRequestsCountAsync().Result);
                // Up to 10 requests of any state from long.MaxValue; the single request fits, so
                // the end is reached.
                var (requests, reachedEnd) = client.GetContactRequestsAsync(10, long.MaxValue, FederationContactRequestState.ALL).Result;
                Assert.True(reachedEnd);
                // The sender comes back in lower case.
                Assert.Equal("sip:carol@partner.example", Assert.Single(requests).SenderId.Uri);

                // Accepting pushes a change with the new state and takes the new-request count
                // down to zero.
                client.SetContactRequestsStateAsync(new List<long> { first.Id }, FederationContactRequestState.Accepted).Wait();
                Assert.True(user.Changes.TryTake(out changed, TimeSpan.FromSeconds(5)));
                Assert.Equal(FederationContactRequestState.Accepted, Assert.Single(changed).State);
                Assert.Equal(0, client.GetNewContactRequestsCountAsync().Result);
                Assert.Equal(FederationContactRequestState.Accepted, client.GetContactRequestsAsync(10, long.MaxValue, FederationContactRequestState.Accepted).Result.Item1.Single().State);
                ((IATConnectionServerControlEvents)client).OnDispose(user, ATClientDisconnectReason.ClientClosed);
            }
            finally
            {
                SqlConnection.ClearAllPools();
                SqlServerStandIn.Program.Stop(sql);
                Directory.Delete(data, true);
            }
        }
    }
}
