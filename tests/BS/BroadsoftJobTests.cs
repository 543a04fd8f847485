/*
 * Drives the BroadWorks PBX plug-in end to end against the server held by the BsRig. It covers
 * start and stop, connection tests, login failures, loss of the server, address validation, line
 * monitoring, call control, features, registry configuration, the settings dialog and trace
 * logging. Each test builds its own rig in a using block, so the rig is disposed even when an
 * assertion throws. Most jobs are asynchronous: a request goes out with a tag such as "mk1", and
 * the test then waits on the rig's helpers (WaitSuccess, WaitCall, WaitNoCalls, WaitFor) for the
 * result or call state instead of asserting at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.PBX.Broadsoft;
using CALBEREL.Atlas.Telephony.PBX.Extensions;
using Xunit;

namespace Tests.BS
{
    /// <summary>The jobs of the BroadWorks plug-in, each through the plug-in as the host joins it, against the stand-in.</summary>
    public class BroadsoftJobTests
    {
        [Fact]
        public void StartGoesInServiceAndStopDisconnects()
        {
            using (var rig = new BsRig())
            {
                // A rig built without a_start: false has already started the plug-in, so the state
                // is checked before any call of Start.
                Assert.Equal(Pbx.PbxState.Inservice, rig.Pbx.State);
                rig.Pbx.Stop();
                Assert.Equal(Pbx.PbxState.Disconnected, rig.Pbx.State);
                // After Stop, every line must be back at Uninitialized, not only the plug-in
                // state.
                Assert.All(rig.Pbx.Lines.Snapshot, l => Assert.Equal(enumLineStates.Uninitialized, l.StateObject.State));
            }
        }

        [Fact]
        public void ConnectionTestTellsWrongPasswordFromSuccess()
        {
            // The plug-in is not started; ConnectionTestAsync takes host, port, user and password
            // as one tuple and needs no running connection.
            using (var rig = new BsRig(a_start: false))
            {
                var ok = rig.Pbx.ConnectionTestAsync(("127.0.0.1", rig.Server.Port, "admin@example.com", "secret"), null, "http").Result;
                // The two probes differ only in the password, so the second fails for the login
                // alone; lastError is shown if the good probe fails.
                var bad = rig.Pbx.ConnectionTestAsync(("127.0.0.1", rig.Server.Port, "admin@example.com", "wrong"), null, "http").Result;
                Assert.True(ok.success, ok.lastError?.ToString());
                Assert.False(bad.success);
                // The failed probe must also be flagged as an authentication failure, not merely
                // as unsuccessful.
                Assert.True(bad.isAuthenticationFailed);
            }
        }

        [Fact]
        public void WrongPasswordFailsStartAndReportsUnauthorized()
        {
            using (var rig = new BsRig(a_start: false, a_password: "wrong"))
            {
                // The rig is not started, so the handler is attached before Start makes the first
                // login.
                BSUserAuthenticationChangedEventArgs changed = null;
                rig.Pbx.BSAuthenticationManager.UserAuthenticationChanged += (s, e) => changed = e;
                var ex = Assert.Throws<TelException>(() => rig.Pbx.Start());
                Assert.Equal(enumTelErrors.TEL_E_IO, ex.Error);
                // Start throws TEL_E_IO, but the authentication event is waited for rather than
                // asserted at once.
                BsRig.WaitFor(() => changed != null, "UserAuthenticationChanged");
                Assert.False(changed.IsAuthorized);
                // The event carries the HTTP status of the refused login, 401 Unauthorized.
                Assert.Equal(System.Net.HttpStatusCode.Unauthorized, changed.Error);
            }
        }

        [Fact]
        public void ServerGoneMarksConnectionLostAndLinesDown()
        {
            using (var rig = new BsRig())
            {
                // The server is disposed while the plug-in runs, and the plug-in has to notice
                // this on its own, hence WaitFor.
                rig.Server.Dispose();
                BsRig.WaitFor(() => rig.Pbx.State == Pbx.PbxState.ConnectionLost, "ConnectionLost");
                // HasFlag is used because other state bits may be set alongside PhoneSvcDown; the
                // simple state must be Closed.
                Assert.All(rig.Pbx.Lines.Snapshot, l => Assert.True(l.StateObject.State.HasFlag(enumLineStates.PhoneSvcDown)));
                Assert.All(rig.Pbx.Lines.Snapshot, l => Assert.Equal(Line.LineState.Closed, l.SimpleState));
            }
        }

        [Fact]
        public void AddressValidationFindsExactlyOneDirectoryEntry()
        {
            using (var rig = new BsRig(a_start: false))
            {
                // Validation runs after an explicit Start. 1002 is expected to be valid and 4711
                // not.
                rig.Pbx.Start();
                Assert.True(rig.Pbx.IsValidAddressAsync("1002").Result);
                Assert.False(rig.Pbx.IsValidAddressAsync("4711").Result);
                // The filter keeps the input order and drops the rejected number: { 1001, 4711,
                // 1003 } gives { 1001, 1003 }.
                Assert.Equal(new[] { "1001", "1003" }, rig.Pbx.FilterValidAddressesAsync(new[] { "1001", "4711", "1003" }).Result);
            }
        }

        [Fact]
        public void OpenedLineMonitorsAndReadsServicesIntoCapabilities()
        {
            using (var rig = new BsRig())
            {
                var line = rig.Alice;
                Assert.Equal(Line.LineState.Inservice, line.SimpleState);
                Assert.Equal("alice@example.com", line.Properties[Prop.BSUserId0].GetValue<string>());
                // The user's services are turned into line capabilities: Features must include DND
                // and AlwaysForward, and the pickup flags must include Directed.
                var features = line.Properties[Prop.Features].GetValue<enumFeatures>();
                Assert.True(features.HasFlag(enumFeatures.DND) && features.HasFlag(enumFeatures.AlwaysForward));
                // The conference call limit reported for the line is checked exactly, as 8.
                Assert.Equal(8, line.Properties[Prop.MaxConferenceCalls].GetValue<int>());
                Assert.True(line.Properties[Prop.LinePickupFlags].GetValue<enumLinePickupFlags>().HasFlag(enumLinePickupFlags.Directed));
                // The DND state comes through its subscription after the line is in service, so it
                // is waited for; the user starts with DND off.
                BsRig.WaitFor(() => line.GetFwd(enumFeatures.DND).Any(x => x.State == enumFeatureStates.Disabled), "DND state from its subscription");
            }
        }

        [Fact]
        public void SubscriptionWithoutEventKeepsLineOutOfService()
        {
            // The Advanced Call package is added to the server's SilentPackages, and only alice's
            // line is installed; the line is then expected to stay Open with LineOutOfService set.
            using (var rig = new BsRig(a_setup: s => s.SilentPackages.Add("Advanced Call"), a_lines: "alice@example.com"))
            {
                // A fixed pause instead of a wait, since the expected outcome is that nothing
                // changes: after 1.5 s the line must still not be in service.
                Thread.Sleep(1500);
                Assert.Equal(Line.LineState.Open, rig.Alice.SimpleState);
                Assert.True(rig.Alice.StateObject.State.HasFlag(enumLineStates.LineOutOfService));
            }
        }

        [Fact]
        public void LineReopensWithoutTheForwardingService()
        {
            using (var rig = new BsRig(a_lines: "alice@example.com"))
            {
                rig.Alice.Close();
                // The service is removed on the server between Close and Open, so the reopened
                // line reads a service list without Call Forwarding Always and must still reach
                // Inservice.
                rig.Server.User("alice@example.com").Services.Remove("Call Forwarding Always");
                rig.Alice.Open(false);
                BsRig.WaitFor(() => rig.Alice.SimpleState == Line.LineState.Inservice, "alice in service again");
            }
        }

        [Fact]
        public void FailedSubscriptionCanBeMadeAgain()
        {
            using (var rig = new BsRig(a_start: false))
            {
                rig.Pbx.Start();
                // The subscription is made directly on the started connection, outside any line.
                using (var subscription = new BSSubscription(new BSSubscriptionRoot(rig.Pbx.Connection), global::BS.EventPackage.DoNotDisturb, global::BS.EntityType.User))
                {
                    // The same subscription object is reused: a failed subscribe for one user must
                    // leave it able to subscribe for alice.
                    Assert.False(subscription.SubscribeAsync("nobody@example.com").Result);
                    Assert.True(subscription.SubscribeAsync("alice@example.com").Result);
                }
            }
        }

        [Fact]
        public void MakeCallDialsAndRingsTheCallee()
        {
            using (var rig = new BsRig())
            {
                var guid = Guid.NewGuid();
                // The guid given to MakeCall must come back as the Guid of the created call.
                rig.Alice.MakeCall("1002", guid, "mk1");
                // WaitSuccess waits for the result of the job tagged mk1; the call is then waited
                // for in the Dialing state.
                rig.WaitSuccess("mk1");
                var call = rig.WaitCall(rig.Alice, enumCallStates.Dialing);
                Assert.Equal(guid, ((BaseCall)call).Guid);
                Assert.Equal("1002", call.GetNumber(enumCallNumbers.Partner));
                var ringing = rig.WaitCall(rig.Bob, enumCallStates.OnAlerting);
                // Bob is 1002 and sees the caller as 1001.
                Assert.Equal("1001", ringing.GetNumber(enumCallNumbers.Partner));
            }
        }

        [Fact]
        public void VoiceMailCallReachesTheOwnVoiceMail()
        {
            using (var rig = new BsRig())
            {
                // No number is given; the call must connect to partner *86 named Voicemail.
                rig.Alice.MakeVoiceMailCall(Guid.NewGuid(), "vm1");
                var call = rig.WaitCall(rig.Alice, enumCallStates.Connected);
                Assert.Equal("*86", call.GetNumber(enumCallNumbers.Partner));
                Assert.Equal("Voicemail", ((BaseCall)call).GetName(enumCallNumbers.Partner));
            }
        }

        [Fact]
        public void DirectedPickupTakesOverTheRingingCall()
        {
            using (var rig = new BsRig())
            {
                rig.Alice.MakeCall("1002", Guid.NewGuid(), "mk");
                rig.WaitCallCreated(rig.Bob);
                // The pickup is sent only after the call has reached Bob's line.
                rig.Carol.LinePickupCall("1002", true, Guid.NewGuid(), "pu");
                rig.WaitSuccess("pu");
                var picked = rig.WaitCall(rig.Carol, enumCallStates.Connected);
                // Carol is 1003: after the pickup she is connected to 1001, the call leaves Bob,
                // and Alice's call shows 1003 as its partner.
                Assert.Equal("1001", picked.GetNumber(enumCallNumbers.Partner));
                rig.WaitNoCalls(rig.Bob);
                rig.WaitCall(rig.Alice, enumCallStates.Connected, c => c.GetNumber(enumCallNumbers.Partner) == "1003");
            }
        }

        [Fact]
        public void AnswerConnectsBothSides()
        {
            using (var rig = new BsRig())
            {
                // Connect returns the caller's call first and the callee's second; only the
                // callee's carries the Incoming flag.
                var (a, b) = rig.Connect(rig.Alice, rig.Bob);
                Assert.True(b.Flags.HasFlag(enumCallStateFlags.Incoming));
                Assert.True(rig.Bob.StateObject.State.IsConnectedState());
            }
        }

        [Fact]
        public void DropRejectAndClearEndCalls()
        {
            using (var rig = new BsRig())
            {
                var (a, b) = rig.Connect(rig.Alice, rig.Bob);
                // Three ways of ending a call, in turn on one rig. The first is a drop from the
                // caller's side of a connected call.
                a.Drop("drop");
                rig.WaitSuccess("drop");
                rig.WaitNoCalls(rig.Alice);
                rig.WaitNoCalls(rig.Bob);

                rig.Alice.MakeCall("1003", Guid.NewGuid(), "mk2");
                var ringing = rig.WaitCall(rig.Carol, enumCallStates.OnAlerting);
                // Drop on a call that is still alerting rejects it, and both sides must lose the
                // call.
                ringing.Drop("reject");
                rig.WaitNoCalls(rig.Carol);
                rig.WaitNoCalls(rig.Alice);

                var (a2, b2) = rig.Connect(rig.Alice, rig.Bob);
                // ClearCall from the callee ends the call; the server's own list of bob's calls
                // must be empty too, not only the plug-in's view.
                b2.ClearCall("clear");
                rig.WaitSuccess("clear");
                rig.WaitNoCalls(rig.Bob);
                Assert.Empty(rig.Server.Calls("bob@example.com"));
            }
        }

        [Fact]
        public void DtmfIsSentOnTheCall()
        {
            using (var rig = new BsRig())
            {
                var (a, b) = rig.Connect(rig.Alice, rig.Bob);
                a.DialDigits("12#", "dtmf");
                rig.WaitSuccess("dtmf");
                // The digits go out as one job, so the server holds exactly one entry for alice,
                // 12#.
                Assert.Equal(new[] { "12#" }, rig.Server.User("alice@example.com").Digits);
            }
        }

        [Fact]
        public void HoldRetrieveSwapAndReconnect()
        {
            using (var rig = new BsRig())
            {
                var (a, b) = rig.Connect(rig.Alice, rig.Bob);
                a.Hold("h");
                rig.WaitCall(rig.Alice, enumCallStates.OnHold);
                // Hold and retrieve are checked from both ends: the holder's call state and the
                // RemoteHeld flag on Bob's call.
                BsRig.WaitFor(() => b.Flags.HasFlag(enumCallStateFlags.RemoteHeld), "bob sees remote hold");
                a.UnHold("u");
                rig.WaitCall(rig.Alice, enumCallStates.Connected);
                BsRig.WaitFor(() => !b.Flags.HasFlag(enumCallStateFlags.RemoteHeld), "bob sees retrieve");

                a.Hold("h2");
                rig.WaitCall(rig.Alice, enumCallStates.OnHold);
                var (a2, c) = rig.Connect(rig.Alice, rig.Carol);
                // With the first call held, a second connected call makes the held call the
                // consulted one and the new call the consultation.
                BsRig.WaitFor(() => a.IsConsultedState() && a2.IsConsultationState(), "consulted and consultation flags");
                // SwapHold exchanges the two states: the held call becomes Connected and the
                // active one OnHold.
                a.SwapHold(a2, "swap");
                rig.WaitSuccess("swap");
                BsRig.WaitFor(() => a.State == enumCallStates.Connected && a2.State == enumCallStates.OnHold, "swapped");

                a.Hold("h3");
                BsRig.WaitFor(() => a.State == enumCallStates.OnHold, "held again");
                // Both calls are brought to held and active again before Pickup; Pickup on the
                // held call must reconnect it and leave the other call Idle.
                a2.UnHold("u3");
                BsRig.WaitFor(() => a2.State == enumCallStates.Connected, "consultation back");
                a.Pickup("rc");
                rig.WaitSuccess("rc");
                BsRig.WaitFor(() => a.State == enumCallStates.Connected && a2.State == enumCallStates.Idle, "reconnected");
            }
        }

        [Fact]
        public void BlindTransferHandsTheCallOn()
        {
            using (var rig = new BsRig())
            {
                var (a, b) = rig.Connect(rig.Alice, rig.Bob);
                // Bob transfers without consulting. Bob must lose the call, Carol must get one,
                // and Alice's partner number must change to 1003.
                b.BlindTransfer("1003", "bt");
                rig.WaitSuccess("bt");
                rig.WaitNoCalls(rig.Bob);
                rig.WaitCallCreated(rig.Carol);
                BsRig.WaitFor(() => a.GetNumber(enumCallNumbers.Partner) == "1003", "alice's partner is carol");
            }
        }

        [Fact]
        public void RedirectAndVoiceMailTransferMoveAnAlertingCall()
        {
            using (var rig = new BsRig())
            {
                rig.Alice.MakeCall("1002", Guid.NewGuid(), "mk");
                var ringing = rig.WaitCall(rig.Bob, enumCallStates.OnAlerting);
                // Redirect works on a call that is still alerting: the call moves from Bob to
                // Carol, and VoiceMailTransfer then moves it on from Carol.
                ringing.Redirect("1003", "rd");
                rig.WaitSuccess("rd");
                rig.WaitNoCalls(rig.Bob);
                var atCarol = rig.WaitCall(rig.Carol, enumCallStates.OnAlerting);
                atCarol.VoiceMailTransfer("vt");
                rig.WaitSuccess("vt");
                rig.WaitNoCalls(rig.Carol);
                // After the voice mail transfer, Alice's call is Connected and still shows 1003 as
                // partner.
                rig.WaitCall(rig.Alice, enumCallStates.Connected, c => c.GetNumber(enumCallNumbers.Partner) == "1003");
            }
        }

        [Fact]
        public void ConsultationThenTransferJoinsTheOtherParties()
        {
            using (var rig = new BsRig())
            {
                var (a, b) = rig.Connect(rig.Alice, rig.Bob);
                // The consultation gets its own guid, so it can be picked out among Alice's calls
                // once Carol answers.
                var cg = Guid.NewGuid();
                a.Consultation("1003", cg, "cs");
                rig.WaitSuccess("cs");
                rig.WaitCallCreated(rig.Carol).Answer("ans");
                var consult = rig.WaitCall(rig.Alice, enumCallStates.Connected, c => ((BaseCall)c).Guid == cg);
                BsRig.WaitFor(() => consult.IsConsultationState(), "consultation flag");
                a.ConsultationTransfer(consult, "ct");
                rig.WaitSuccess("ct");
                // After the transfer Alice has no calls left, and the remaining parties are
                // joined: Bob's partner becomes 1003.
                rig.WaitNoCalls(rig.Alice);
                BsRig.WaitFor(() => b.GetNumber(enumCallNumbers.Partner) == "1003", "bob talks to carol");
            }
        }

        [Fact]
        public void ConferenceCreateAddHoldRetrieveDrop()
        {
            using (var rig = new BsRig(a_lines: new[] { "alice@example.com", "bob@example.com", "carol@example.com" }))
            {
                rig.Server.User("alice@example.com");
                var (a, b) = rig.Connect(rig.Alice, rig.Bob);
                a.Hold("h");
                rig.WaitCall(rig.Alice, enumCallStates.OnHold);
                var (a2, c) = rig.Connect(rig.Alice, rig.Carol);
                var confGuid = Guid.NewGuid();
                // Conference joins the held call and the active one. The resulting call is found
                // by its Conference flag, and both original calls must become its children.
                a.Conference(a2, confGuid, "cf");
                rig.WaitSuccess("cf");
                var conf = rig.WaitCall(rig.Alice, enumCallStates.Connected, x => x.Flags.HasFlag(enumCallStateFlags.Conference));
                BsRig.WaitFor(() => a.IsConfChildState() && a2.IsConfChildState(), "both calls are conference children");

                conf.Hold("ch");
                rig.WaitSuccess("ch");
                BsRig.WaitFor(() => conf.State == enumCallStates.OnHold, "conference held");
                conf.UnHold("cr");
                BsRig.WaitFor(() => conf.State == enumCallStates.Connected, "conference retrieved");

                // A call to 4711 is expected to connect here, although address validation rejects
                // that number; ConferenceConnect then adds it as a third child.
                rig.Alice.MakeCall("4711", Guid.NewGuid(), "ext");
                var outside = rig.WaitCall(rig.Alice, enumCallStates.Connected, x => x.GetNumber(enumCallNumbers.Partner) == "4711");
                conf.ConferenceConnect(outside, "add");
                rig.WaitSuccess("add");
                BsRig.WaitFor(() => outside.IsConfChildState(), "third call joined");

                // Dropping the conference must end every child, so no calls remain on Alice's or
                // Bob's line.
                conf.Drop("cd");
                rig.WaitSuccess("cd");
                rig.WaitNoCalls(rig.Alice);
                rig.WaitNoCalls(rig.Bob);
            }
        }

        [Fact]
        public void PhoneHandoverDialsTheHandoverKeyWithoutANewCall()
        {
            using (var rig = new BsRig())
            {
                var (a, b) = rig.Connect(rig.Alice, rig.Bob);
                a.PhoneHandover(null, "ho");
                rig.WaitSuccess("ho");
                // The pause gives any new call time to show up before the count is checked; the
                // handover must leave exactly one call.
                Thread.Sleep(800);
                Assert.Single(rig.Alice.SnapshotCalls);
            }
        }

        [Fact]
        public void DndAndForwardingIncludingVoiceMail()
        {
            using (var rig = new BsRig())
            {
                var line = rig.Alice;
                var user = rig.Server.User("alice@example.com");
                // AutoDndFwdSync turns one feature off when the other goes on, by requests of its own: wait till they are done.
                void WaitQuiet()
                {
                    // last starts at -1, so the first check is never quiet. The wait ends once two
                    // reads, 700 ms apart, see the same ServiceUpdates count.
                    int last = -1;
                    BsRig.WaitFor(() => { var n = user.ServiceUpdates; var quiet = n == last; last = n; if (!quiet) Thread.Sleep(700); return quiet; }, "no more service changes");
                }
                line.SetFeature(enumFeatures.DND, enumFeatureStates.Enabled, null, "dnd");
                rig.WaitSuccess("dnd");
                BsRig.WaitFor(() => line.GetFwd(enumFeatures.DND).Any(x => x.State == enumFeatureStates.Enabled), "DND on");
                WaitQuiet();
                // Enabling DND must leave both forwarding to a number and forwarding to voice mail
                // off on the server.
                Assert.True(user.Dnd && !user.CfaActive && !user.VmAlways);

                // Forwarding targets go in as a Count plus numbered entries: Count 1 with Number0
                // = 1003.
                var data = new TelOptions();
                data.SetInt("Count", 1);
                data.SetString("Number0", "1003");
                line.SetFeature(enumFeatures.AlwaysForward, enumFeatureStates.Enabled, data.Options, "fwd");
                rig.WaitSuccess("fwd");
                BsRig.WaitFor(() => line.GetFwd(enumFeatures.AlwaysForward).Any(x => x.State == enumFeatureStates.Enabled && x.FwdNumber == "1003"), "forwarding to 1003");
                BsRig.WaitFor(() => line.GetFwd(enumFeatures.DND).Any(x => x.State == enumFeatureStates.Disabled), "DND off by forwarding");
                WaitQuiet();
                Assert.True(!user.Dnd && user.CfaActive);
                // With forwarding to 1003 active, a call from Bob to Alice is expected to arrive
                // at Carol.
                rig.Bob.MakeCall("1001", Guid.NewGuid(), "call");
                rig.WaitCallCreated(rig.Carol);

                var vm = new TelOptions();
                vm.SetInt("Count", 1);
                // Forwarding to *86 becomes the user's voice mail forwarding: on the server
                // VmAlways comes on and plain forwarding goes off, and the line reports the
                // VoiceMail flag.
                vm.SetString("Number0", "*86");
                line.SetFeature(enumFeatures.AlwaysForward, enumFeatureStates.Enabled, vm.Options, "vmfwd");
                rig.WaitSuccess("vmfwd");
                BsRig.WaitFor(() => rig.Server.User("alice@example.com").VmAlways && !rig.Server.User("alice@example.com").CfaActive, "voice mail forwarding on the server");
                BsRig.WaitFor(() => line.GetFwd(enumFeatures.AlwaysForward).Any(x => x.State == enumFeatureStates.Enabled && x.FwdNumber == "*86" && x.Flags.HasFlag(enumFeatureForwardFlags.VoiceMail)), "voice mail forwarding reported");

                // The user's voice mail is turned off elsewhere: its forwarding ends with it.
                rig.Pbx.Connection.SetVoiceMailForwardingAsync(((BroadsoftLine)line).Authentication, true, new global::BS.VoiceMessaging { active = false, activeSpecified = true }).Wait();
                BsRig.WaitFor(() => line.GetFwd(enumFeatures.AlwaysForward).Any(x => x.State == enumFeatureStates.Disabled), "voice mail forwarding ended");
            }
        }

        [Fact]
        public void RegistryConfigurationFeedsPropertiesAndInstalledLines()
        {
            using (var rig = new BsRig(a_start: false))
            {
                // Opens or creates Software under the current user, so the key exists before
                // RegCfg writes below it.
                Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software")?.Dispose();
                var cfg = new RegCfg();
                cfg.ConnectionHost = "127.0.0.1";
                cfg.ConnectionPort = rig.Server.Port;
                cfg.AuthName = "admin@example.com";
                cfg.AuthPwd = "secret";
                cfg.LineName = "alice@example.com";
                cfg.LineAddress = "1001";
                try
                {
                    Assert.True(cfg.Write());
                    rig.Pbx.Properties["BSConnectionHost"].Value = "192.0.2.1";
                    rig.Pbx.Properties["EnableRegCfg"].Value = true;
                    Assert.Equal("127.0.0.1", rig.Pbx.Properties["BSConnectionHost"].GetValue<string>());
                    Assert.Equal("secret", rig.Pbx.Properties["BSAuthenticationPwd"].GetValue<string>());
                    // The installed lines come back keyed by line name; alice's address is the
                    // LineAddress written to the registry.
                    var installed = rig.Pbx.UpdateInstalledLines();
                    Assert.Equal("1001", installed["alice@example.com"][Prop.LineAddress].GetValue<string>());
                    rig.Pbx.Start();
                    Assert.Equal(Pbx.PbxState.Inservice, rig.Pbx.State);
                }
                finally
                {
                    // Removes the key tree so these settings do not carry into other tests; false
                    // means no exception if the key is already gone.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\CALBEREL\Telephony\BroadsoftPbx", false);
                }
            }
        }

        [Fact]
        public void ConfigDialogShowsAndSavesTheSettings()
        {
            // The dialog works on a RegCfg in memory without a rig; OK must copy the edited prefix
            // back and leave the untouched host as it was.
            var cfg = new RegCfg { UriPrefix = "com.example", ConnectionHost = "pbx.example.com" };
            using (var dlg = new ConfigDlg(cfg))
            {
                dlg.Show();
                var prefix = dlg.Controls.Find("txtUriPrefix", true).Single();
                Assert.Equal("com.example", prefix.Text);
                prefix.Text = "net.example";
                ((System.Windows.Forms.Button)dlg.Controls.Find("btOK", true).Single()).PerformClick();
                Assert.Equal("net.example", cfg.UriPrefix);
                Assert.Equal("pbx.example.com", cfg.ConnectionHost);
                dlg.Close();
            }
        }

        [Fact]
        public void LoggingWritesTheTraceFile()
        {
            // A unique name under the temp folder keeps runs apart; the finally block deletes the
            // file.
            var file = Path.Combine(Path.GetTempPath(), "bs-" + Guid.NewGuid().ToString("N") + ".log");
            try
            {
                using (var rig = new BsRig(a_start: false))
                {
                    rig.Pbx.Properties["LogFile"].Value = file;
                    rig.Pbx.Properties["LogLevel"].Value = (int)System.Diagnostics.TraceLevel.Info;
                    rig.Pbx.Properties["LogMode2"].Value = (int)enumLogModes2.Normal;
                    rig.Pbx.Start();
                    // Flush is a one-shot command: the property reads back as None, and the trace
                    // written so far is in the file.
                    rig.Pbx.Properties["LogCommand"].Value = (int)enumLogCommands.Flush;
                    Assert.Equal((int)enumLogCommands.None, rig.Pbx.Properties["LogCommand"].GetValue<int>());
                    Assert.Contains("Connecting to system=DLAN", File.ReadAllText(file));
                    // StateDescription must hold an entry mentioning Inservice after Start.
                    Assert.Contains(rig.Pbx.StateDescription, s => s.Contains("Inservice"));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
