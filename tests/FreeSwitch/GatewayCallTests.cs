/*
 * Drives an FMC line through the gateway rig from start to finish. Each test starts a fresh rig
 * and opens a line for the home number +49301234100 with the mobile number +491701111. It then
 * runs one call feature: make, assisted, incoming, hold, transfer, redirect, conference, handover
 * or forwarding. Results are checked by polling the switch's channel list and the call's state
 * with Until, or by waiting for one event with the rig's Next. Disposing the rig ends every test,
 * so no call or line carries over. The xUnit collection keeps these tests from running in parallel
 * with others that use the FreeSWITCH session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX;
using FreeSwitchStandIn;
using Xunit;

namespace Tests.FreeSwitch
{
    /// <summary>The FMC line's calls through the gateway: the mobile phone first, then the destination, bridged by the switch.</summary>
    [Collection("FreeSWITCH session")]
    public class GatewayCallTests
    {
        /// <summary>
        /// Polls a_check every 50 ms until it holds or GatewayRig.Wait has passed, then checks once
        /// more and returns that last result, which the caller asserts on. A predicate that throws
        /// ends the wait with that exception, which is why later predicates reach the call through
        /// FindCall(...)?.State.
        /// </summary>
        private static bool Until(Func<bool> a_check)
        {
            var until = DateTime.UtcNow + GatewayRig.Wait;
            while (!a_check() && DateTime.UtcNow < until)
                Thread.Sleep(50);
            return a_check();
        }

        /// <summary>
        /// Follows one outgoing call through its whole life. The switch first opens a leg to the
        /// mobile number on gateway GW_gw1, then a leg to the dialled destination. Hold, unhold,
        /// DTMF and drop are each checked on the call's state and on the switch's channels.
        /// </summary>
        [Fact]
        public void Make_call_rings_the_mobile_then_the_destination_and_hold_dtmf_drop_act_on_its_legs()
        {
            using (var rig = new GatewayRig())
            {
                Assert.NotNull(rig.Start());
                var line = rig.OpenLine("+49301234100", "+491701111");
                // Opening the line registers it with the switch under the key gateway;home number,
                // here gw1;+49301234100.
                Assert.Contains("gw1;+49301234100", rig.Server.Switch.Lines);

                var guid = Guid.NewGuid();
                line.MakeCall("+4930555", guid, "make");
                // MakeCall returns before the line knows the call, so the test first waits until
                // FindCall sees the guid and only then reads the call.
                Assert.True(Until(() => line.FindCall(guid) != null), "no call");
                var call = line.FindCall(guid);
                Assert.True(Until(() => call.State == enumCallStates.Connected), "connected " + call.State);
                var legs = rig.Channels();
                // The mobile's leg is named after the mobile number, and the far leg after the
                // dialled number. Single also proves the destination was rung exactly once.
                Assert.Contains(legs, c => c.Name == "sofia/gateway/GW_gw1/+491701111" && c.State == "ACTIVE");
                var far = Assert.Single(legs, c => c.Name == "sofia/gateway/GW_gw1/+4930555");
                Assert.Equal("ACTIVE", far.State);
                // The partner is the dialled destination, not the mobile number.
                Assert.Equal("+4930555", call.GetNumber(enumCallNumbers.Partner));

                call.Hold("hold");
                Assert.True(Until(() => call.State == enumCallStates.OnHold), "held " + call.State);
                call.UnHold("unhold");
                Assert.True(Until(() => call.State == enumCallStates.Connected), "retrieved " + call.State);

                call.DialDigits("12", "dtmf");
                // DTMF is checked on the switch side: some channel's DtmfSent must contain the
                // digits as sent.
                Assert.True(Until(() => rig.Channels().Any(c => c.DtmfSent.Contains("12"))), "dtmf");

                call.Drop("drop");
                // Drop must clear both legs. Afterwards the call has either left the line or sits
                // Idle, whichever comes first.
                Assert.True(Until(() => rig.Channels().Length == 0), "dropped " + rig.Channels().Length);
                Assert.True(Until(() => line.FindCall(guid) == null || call.State == enumCallStates.Idle));

                line.Close();
                // Close unregisters the line with the switch asynchronously, hence the poll.
                Assert.True(Until(() => !rig.Server.Switch.Lines.Contains("gw1;+49301234100")), "line unregistered");
            }
        }

        /// <summary>
        /// An assisted call never rings the mobile. The first number is rung and bridged to the
        /// second, and no leg to +491701111 may exist.
        /// </summary>
        [Fact]
        public void Assisted_call_rings_the_calling_destination_first_and_bridges_it_with_the_called_one()
        {
            using (var rig = new GatewayRig())
            {
                Assert.NotNull(rig.Start());
                var line = rig.OpenLine("+49301234100", "+491701111");

                var guid = Guid.NewGuid();
                line.MakeAssistedCall("+4930111", "+4930222", guid, TimeSpan.FromSeconds(30), "assisted");
                Assert.True(Until(() => line.FindCall(guid)?.State == enumCallStates.Connected), "connected " + line.FindCall(guid)?.State);
                // Bridged here means the leg to +4930111 is ACTIVE and its Partner uuid names a
                // leg to +4930222.
                Assert.True(Until(() => rig.Channels().Any(c => c.Name.EndsWith("/+4930111") && c.State == "ACTIVE"
                    && rig.Channels().Any(o => o.Uuid == c.Partner && o.Name.EndsWith("/+4930222")))), "bridged");
                Assert.DoesNotContain(rig.Channels(), c => c.Name.EndsWith("/+491701111"));
            }
        }
    
        /// <summary>
        /// The switch raises a call on gw1 to the line's home number. The host sees it as Offering
        /// first, and it turns Connected once the leg the switch rang for the line is answered.
        /// </summary>
        [Fact]
        public void Incoming_call_for_the_line_is_offered_with_the_callers_number_and_connects_when_the_mobile_answers()
        {
            using (var rig = new GatewayRig())
            {
                Assert.NotNull(rig.Start());
                var line = rig.OpenLine("+49301234100", "+491701111");

                rig.Server.Switch.IncomingCall("gw1", "+4930777", "+49301234100");
                // The test did not create this call, so it takes the call object from the first
                // Offering event. NotNull fails the test if no such event arrives.
                var offered = rig.Next(e => e.Kind == TelEventKind.CallState && e.CallState == enumCallStates.Offering);
                Assert.NotNull(offered);
                var call = offered.Call;
                // The partner number may be set after the Offering event, so it is polled as well.
                Assert.True(Until(() => call.GetNumber(enumCallNumbers.Partner) == "+4930777"), "partner " + call.GetNumber(enumCallNumbers.Partner));
                Assert.True(Until(() => call.State == enumCallStates.Connected), "connected " + call.State);
                // The caller's leg is bridged to the leg the switch rang for the line.
                Assert.True(Until(() => rig.Channels().Count(c => c.State == "ACTIVE" && c.Partner != null) == 2), "bridged");
            }
        }
    
        /// <summary>
        /// Runs a chain of two-call features on one line. Consultation holds the first call and
        /// connects a second. SwapHold flips which partner the mobile is bridged with.
        /// ConsultationTransfer joins the two partners and leaves the line without calls. A blind
        /// transfer hands a fresh call's partner to another number without keeping the mobile.
        /// </summary>
        [Fact]
        public void Consultation_swap_hold_consultation_transfer_and_blind_transfer_leave_the_partners_bridged_and_the_line_idle()
        {
            using (var rig = new GatewayRig())
            {
                Assert.NotNull(rig.Start());
                var line = rig.OpenLine("+49301234100", "+491701111");
                // Makes a call with a new guid, waits until it is Connected (failing with the
                // destination in the message) and returns what FindCall gives after the wait.
                ICall Call(string a_destination)
                {
                    var guid = Guid.NewGuid();
                    line.MakeCall(a_destination, guid, "make");
                    Assert.True(Until(() => line.FindCall(guid)?.State == enumCallStates.Connected), "connected " + a_destination);
                    return line.FindCall(guid);
                }
                // True when an ACTIVE leg ending in /a has as Partner a leg ending in /b. Only the
                // first leg's state is tested.
                bool Bridged(string a, string b) => rig.Channels().Any(c => c.Name.EndsWith("/" + a) && c.State == "ACTIVE"
                    && rig.Channels().Any(o => o.Uuid == c.Partner && o.Name.EndsWith("/" + b)));

                var first = Call("+4930555");
                var consultGuid = Guid.NewGuid();
                first.Consultation("+4930666", consultGuid, "consult");
                Assert.True(Until(() => first.State == enumCallStates.OnHold), "held " + first.State);
                Assert.True(Until(() => line.FindCall(consultGuid)?.State == enumCallStates.Connected), "consultation");
                var consult = line.FindCall(consultGuid);
                // SwapHold on the consultation retrieves the first call and holds the
                // consultation, so the mobile's leg is bridged with the first partner again.
                consult.SwapHold(first, "swap");
                Assert.True(Until(() => first.State == enumCallStates.Connected && consult.State == enumCallStates.OnHold), "swapped " + first.State + " " + consult.State);
                Assert.True(Until(() => Bridged("+491701111", "+4930555")), "mobile with the first partner");
                first.SwapHold(consult, "swap back");
                Assert.True(Until(() => first.State == enumCallStates.OnHold && consult.State == enumCallStates.Connected), "swapped back");
                consult.ConsultationTransfer(first, "transfer");
                Assert.True(Until(() => Bridged("+4930555", "+4930666")), "transferred");
                // After the transfer the line has no calls, or only Idle ones that are still being
                // removed.
                Assert.True(Until(() => line.CountCalls == 0 || line.SnapshotCalls.All(c => c.State == enumCallStates.Idle)), "line idle");

                var second = Call("+4930444");
                second.BlindTransfer("+4930333", "blind");
                Assert.True(Until(() => Bridged("+4930444", "+4930333")), "blind transferred");
                // The mobile must not stay on any leg once the blind transfer is done.
                Assert.DoesNotContain(rig.Channels(), c => c.Name.EndsWith("/+491701111"));
            }
        }

        /// <summary>
        /// With the home number in NoAnswerNumbers, the leg rung for the line is never answered, so
        /// the call stays Offering and can be redirected. The caller must end up bridged to the new
        /// destination, and the ringing leg must go.
        /// </summary>
        [Fact]
        public void Redirect_of_an_offered_call_connects_the_caller_with_the_new_destination_and_releases_the_mobile()
        {
            using (var rig = new GatewayRig())
            {
                Assert.NotNull(rig.Start());
                var line = rig.OpenLine("+49301234100", "+491701111");
                rig.Server.Switch.NoAnswerNumbers.Add("+49301234100");

                rig.Server.Switch.IncomingCall("gw1", "+4930777", "+49301234100");
                var call = rig.Next(e => e.Kind == TelEventKind.CallState && e.CallState == enumCallStates.Offering)?.Call;
                Assert.NotNull(call);
                // The redirect is sent only after the switch's ringing leg for the line, named
                // GW_gw1/+49301234100, exists.
                Assert.True(Until(() => rig.Channels().Any(c => c.Name.EndsWith("GW_gw1/+49301234100"))), "mobile rings");
                call.Redirect("+4930888", "redirect");
                Assert.True(Until(() => rig.Channels().Any(c => c.Name.EndsWith("/+4930777@127.0.0.1") && c.State == "ACTIVE"
                    && rig.Channels().Any(o => o.Uuid == c.Partner && o.Name.EndsWith("/+4930888")))), "redirected");
                Assert.True(Until(() => !rig.Channels().Any(c => c.Name.EndsWith("GW_gw1/+49301234100"))), "mobile released");
            }
        }

        /// <summary>
        /// Starts a call on a_line with a new guid and returns it once Connected. It is shared by
        /// the tests below and works like the local Call helper of the consultation test.
        /// </summary>
        private static ICall ConnectedCall(Line a_line, string a_destination)
        {
            var guid = Guid.NewGuid();
            a_line.MakeCall(a_destination, guid, "make");
            Assert.True(Until(() => a_line.FindCall(guid)?.State == enumCallStates.Connected), "connected " + a_destination);
            return a_line.FindCall(guid);
        }

        /// <summary>
        /// Sets the number formats as pbx properties before Start. Dialled numbers must go out in
        /// E.164, seen in the far leg's name. External destinations see the E.164 home number
        /// rewritten by the XccAdaptFromHeader rule, and internal ones see the extension.
        /// </summary>
        [Fact]
        public void Make_call_dials_the_number_in_E164_and_shows_the_caller_id_the_rules_give_for_external_and_internal_destinations()
        {
            using (var rig = new GatewayRig())
            {
                rig.Pbx.Properties["XccFromHeaderFormat"].Value = 1;                   // E.164 ...
                rig.Pbx.Properties["XccAdaptFromHeader"].Value = @"\+4930(.*)=030$1";  // ... adapted by the caller-ID rule
                rig.Pbx.Properties["XccFromHeaderFormatIntern"].Value = 4;             // internal destinations see the extension
                Assert.NotNull(rig.Start());
                var line = rig.OpenLine("+49301234100", "+491701111");
                // National and internal numbers, through the line's number service (country 49, area 30, home 1234).
                foreach (var (dialled, e164, callerId) in new[] { ("0305555", "+49305555", "0301234100"), ("123", "+49301234123", "100") })
                {
                    // Worked through: 0305555 goes out as +49305555. The caller ID +49301234100
                    // matches \+4930(.*) with $1 = 1234100, so the rule gives 0301234100. The
                    // internal 123 goes out as +49301234123, with the extension 100 as caller ID.
                    var call = ConnectedCall(line, dialled);
                    // Exactly one leg is not the mobile's: the far one.
                    var far = rig.Channels().Single(c => !c.Name.EndsWith("/+491701111"));
                    Assert.Equal("sofia/gateway/GW_gw1/" + e164, far.Name);
                    Assert.Equal(callerId, far.CallerIdNumber);
                    call.Drop("drop");
                    // Both legs and the call must be gone before the next number, or Single above
                    // would find two far legs.
                    Assert.True(Until(() => rig.Channels().Length == 0 && line.CountCalls == 0), "dropped");
                }
            }
        }

        /// <summary>
        /// Conferences a consultation with the held first call. The test then acts as the server by
        /// booking the room through a conference pbx line. It expects three unheld legs in the
        /// room: the mobile's and both partners'.
        /// </summary>
        [Fact]
        public void Conference_of_a_call_and_its_consultation_brings_the_mobile_and_both_partners_into_the_room_the_server_booked()
        {
            using (var rig = new GatewayRig())
            {
                Assert.NotNull(rig.Start());
                var line = rig.OpenLine("+49301234100", "+491701111");
                var first = ConnectedCall(line, "+4930555");
                var consultGuid = Guid.NewGuid();
                first.Consultation("+4930666", consultGuid, "consult");
                Assert.True(Until(() => line.FindCall(consultGuid)?.State == enumCallStates.Connected), "consultation");
                var consultation = line.FindCall(consultGuid);

                var room = Guid.NewGuid();
                consultation.Conference(first, room, "conference");
                // The server's part: it books the ad-hoc conference, named by the conference call's guid, on the conference pbx's line.
                var booking = new FsConferenceData { CallGuid = room, DBGuid = room, Subject = "ad-hoc" };
                booking.Members.Add(new FsConferenceData.FsConferenceMemberData { DBGuid = Guid.NewGuid(), CallGuid = Guid.NewGuid(),
                    MemberType = FsConferenceData.FsConferenceMemberData.enumMemberType.Moderator, PossibleFromNumbers = new List<string> { "+49301234100" } });
                ((FsSipPbxLine)new FsSipPbx().AddLine("Conference")).FsInitConference(booking, "book");

                // The Success event carries the async tag that was passed to Conference.
                Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.Success && e.Async == "conference"));
                // A leg's Conference is compared with the room guid's string form. Held is false
                // on all three, so no one is still on hold after the merge.
                Assert.True(Until(() => rig.Channels().Count(c => c.Conference == room.ToString() && !c.Held) == 3), "mobile and both partners in the room, none held");
                Assert.Equal(enumCallStates.Connected, consultation.State);
                // The first call either leaves the line or goes Idle, while the consultation
                // carries on Connected.
                Assert.True(Until(() => line.FindCall(first.Guid) == null || first.State == enumCallStates.Idle), "the first call is the conference now");
            }
        }

        /// <summary>
        /// A handover opens a new leg through the given dial string, bridges it with the partner
        /// and hangs up the old mobile leg. The call object keeps its state and partner throughout.
        /// </summary>
        [Fact]
        public void Seamless_handover_bridges_the_new_leg_with_the_partner_and_releases_the_old_one()
        {
            using (var rig = new GatewayRig())
            {
                Assert.NotNull(rig.Start());
                var line = rig.OpenLine("+49301234100", "+491701111");
                var call = ConnectedCall(line, "+4930555");
                // The old mobile leg's uuid, kept to tell the new leg from it.
                var oldLeg = rig.Channels().Single(c => c.Name.EndsWith("/+491701111")).Uuid;

                // Over to the mobile's other network: a new leg to the FMC number.
                ((FsFmcCall)call).SeamlessHandover("sofia/gateway/GW_gw1/+491701111", Guid.NewGuid(), "handover");
                // Looks up the far leg anew on each check, since each Channels call returns a
                // fresh array.
                Channel Far() => rig.Channels().FirstOrDefault(c => c.Name.EndsWith("/+4930555"));
                // Handed over means the far leg has a partner, that partner is not the old leg,
                // and the old leg no longer exists.
                Assert.True(Until(() => Far()?.Partner != null && Far().Partner != oldLeg && rig.Channels().All(c => c.Uuid != oldLeg)), "handed over");
                Assert.Equal(enumCallStates.Connected, call.State);
                Assert.Equal("+4930555", call.GetNumber(enumCallNumbers.Partner));

                // The call goes on with the new leg.
                call.Drop("drop");
                // Dropping the same call object ends the new leg too, so no channel is left.
                Assert.True(Until(() => rig.Channels().Length == 0), "dropped " + rig.Channels().Length);
            }
        }

        /// <summary>
        /// Sets forwarding in the TelOptions layout the host uses: Count items, then NumberN,
        /// FlagsN and StateN for each index N, here one item at index 0. The line reports the
        /// module's data as its FMC_fwd feature, and GetFeature(FORWARDING) then yields a value
        /// containing the number.
        /// </summary>
        [Fact]
        public void Forwarding_set_as_the_host_sets_it_is_stored_by_the_module_and_read_back_with_its_number()
        {
            using (var rig = new GatewayRig())
            {
                Assert.NotNull(rig.Start());
                var line = rig.OpenLine("+49301234100", "+491701111");
                var data = new TelOptions();
                data.SetInt("Count", 1);
                data.SetString("Number0", "+4930999");
                // Always and external forwarding, combined and stored as an int.
                data.SetInt("Flags0", (int)(enumFeatureForwardFlags.ForwardAlways | enumFeatureForwardFlags.ForwardExternal));
                data.SetString("State0", enumFeatureStates.On.ToString());
                line.SetFeature(enumFeatures.FORWARDING, enumFeatureStates.Enabled, data.Options, "fwd");
                // The line reports the module's forwardings as its FMC_fwd feature, with their items.
                var fwd = rig.Next(e => e.Kind == TelEventKind.LineFeature && e.Feature == enumFeatures.FMC_fwd && (e.Text ?? "").Contains("+4930999"));
                Assert.NotNull(fwd);
                object value = null;
                // GetFeature can answer before the module's data arrives, so it is read up to 30
                // times about 100 ms apart (around 3 s) until the value contains the number. The
                // sleep sits in the loop's increment, so it follows each read that misses.
                for (int i = 0; i < 30 && (value?.ToString() ?? "").IndexOf("+4930999", StringComparison.Ordinal) < 0; i++, Thread.Sleep(100))
                    line.GetFeature(enumFeatures.FORWARDING, out var state, out value);
                Assert.Contains("+4930999", value?.ToString());
            }
        }
}
}
