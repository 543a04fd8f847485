/*
 * Builds this gateway's FreeSWITCH dialplan as an object tree of the dialplan classes, ready for
 * XmlSerializer. GetDialplan reads the gateway's Properties to choose extensions, conditions and
 * actions, and refills m_callCenterDialInDataParsed along the way. The main context, named after
 * SipProfileName, handles inbound calls: it normalises numbers through CALBEREL_CnoService, asks
 * CALBEREL_GetFmcNumber for a target, and bridges to a softphone user or back out through
 * GW_<profile>. For the full dialplan, five more contexts follow, for softphone outbound calls,
 * redirects, test calls, AnyDevice outbound legs and deflect or consultation bridges. Actions in
 * the main context reach them by name.
 */
using CALBEREL.Atlas.Sip;
using CALBEREL.Atlas.Tapi;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Lib.FsService.LibFsLog;
using CALBEREL.Lib.FsService.LibFsService;
using CALBEREL.Lib.FsService.LibFsXmlRPCNet4;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Xml.Serialization;
using Atlas_CALBEREL_B2BUA;
using CALBEREL.XpTel;
using CALBEREL.Atlas.Filetransfer;


namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsGatewayPbx : XccGatewayBase
    {

        /// <summary>
        /// When a_mainContextOnly is true, the dialplan holds only the profile's own context;
        /// otherwise it holds six contexts in a fixed order. FreeSWITCH tries extensions and
        /// conditions in list order, so the position of each Add below decides when a test or
        /// action runs.
        /// </summary>
        private dialplan GetDialplan(bool a_mainContextOnly = false)
        {
            dialplan l_dialplan = new dialplan();

            //------------------ dialplanContext
            dialplanContext dialplanContext = new dialplanContext();
            // The main context takes the SIP profile's name. The other contexts derive their names
            // from it with suffixes such as _SP_outbound and _redirect, and transfer actions refer
            // to them by those names.
            dialplanContext.name = SipProfileName;

            // l_s_earlymedie ends in a comma so it can go straight into a {var=value,...}
            // origination prefix. A property value of ring_ready gives
            // "ignore_early_media=ring_ready,"; an empty property leaves the fragment empty and
            // the variable unset.
            string l_s_earlymedie = "";
            if (!string.IsNullOrEmpty((string)Properties["XccSipIgnoreEarlyMedieAnyDevice"].Value))
            {
                l_s_earlymedie = string.Format("ignore_early_media={0},", (string)Properties["XccSipIgnoreEarlyMedieAnyDevice"].Value);
            }
            // Like l_s_earlymedie, this fragment ends in a comma. It is empty unless
            // XccCallerIdType is 2 or Sp_widh_SylekExtension; in that case every gateway bridge
            // and forwarding line below carries origination_privacy with hidden number and name.
            string l_urigination_privacy = "";
            if ((int)Properties["XccCallerIdType"].Value == 2 || (int)Properties["XccCallerIdType"].Value == (int)CallerIdType.Sp_widh_SylekExtension)
            {
                l_urigination_privacy = "origination_privacy=screen+hide_number+hide_name,";
            }

            List<dialplanContextExtension> l_dialplanextension = new();
            dialplanContextExtension l_plnExtension;

            // unloop: its first condition has no break attribute, so under FreeSWITCH's default a
            // false result stops the extension. As a result, deflect to destination_number is
            // queued only when both unroll_loops and sip_looped_call are true. The extension has
            // no continue flag, so a matching call ends hunting here.
            l_plnExtension = new() { name = "unloop" };
            var l_ePBB1 = new dialplanContextExtensionCondition() { field = "${unroll_loops}", expression = "^true$" };
            var l_eePBB2 = new dialplanContextExtensionCondition()
            {
                field = "${sip_looped_call}",
                expression = "^true$",
                action = new dialplanContextExtensionConditionAction[]
                {
                   new dialplanContextExtensionConditionAction() { application = "deflect", data = "${destination_number}" }
                }
            };
            l_plnExtension.condition = new dialplanContextExtensionCondition[] { l_ePBB1, l_eePBB2 };
            l_dialplanextension.Add(l_plnExtension);

            // outside_call has a condition without a field, which always matches. continue=true
            // lets hunting go on to the next extensions, so every call in this context gets
            // outside_call=true queued.
            l_plnExtension = new();
            l_plnExtension.name = "outside_call";
            l_plnExtension.@continue = "true";

            var l_eOutsideCall2 = new dialplanContextExtensionConditionAction()
            {
                application = "set",
                data = "outside_call=true"
            };

            var l_eOutsideCall = new dialplanContextExtensionCondition()
            {
                action = new dialplanContextExtensionConditionAction[] { l_eOutsideCall2 }
            };

            l_plnExtension.condition = new dialplanContextExtensionCondition[] { l_eOutsideCall };
            l_dialplanextension.Add(l_plnExtension);

            // call_debug queues the debug application only when call_debug is true. break=never
            // and continue=true keep the rest of the dialplan running either way.
            l_plnExtension = new();
            l_plnExtension.name = "call_debug";
            l_plnExtension.@continue = "true";

            var l_eCDebug = new dialplanContextExtensionCondition()
            {
                field = "${call_debug}",
                expression = "^true$",
                @break = "never"
            };

            var l_eCDebug2 = new dialplanContextExtensionConditionAction()
            {
                application = "debug"
            };

            l_eCDebug.action = new dialplanContextExtensionConditionAction[] { l_eCDebug2 };

            l_plnExtension.condition = new dialplanContextExtensionCondition[] { l_eCDebug };
            l_dialplanextension.Add(l_plnExtension);

            // loopDetection collects conditions that only log values or fill defaults. All of them
            // use break=never, so none can stop the extension, and continue=true passes the call
            // on.
            List<dialplanContextExtensionCondition> l_common_conditions = new();
            // A default is written only for values from 1 to 69; 0, negatives and 70 or more leave
            // max_session_transfers alone. With 5, a call that already has the variable just logs
            // it, and one without it gets max_session_transfers=5 set inline during hunting.
            if (Properties["XccMaxSessionTransfers"].GetValue<int>() > 0 &&
                Properties["XccMaxSessionTransfers"].GetValue<int>() < 70)
            {
                l_common_conditions.Add(new dialplanContextExtensionCondition()
                {
                    field = "${max_session_transfers}",
                    expression = "^.+$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[] {
                        new() { application = "log", data = "NOTICE [CALBEREL] max_session_transfers:[${max_session_transfers}]"}
                    },
                    antiaction = new dialplanContextExtensionConditionAntiaction[] {
                        new() {
                            inline="true",
                            application="set", data=$"max_session_transfers={Properties["XccMaxSessionTransfers"].GetValue<int>()}"
                        }
                    }
                });
            }
            // max_forwards is only logged when present. There is no anti-action, so a missing
            // value gets no default here.
            l_common_conditions.Add(new dialplanContextExtensionCondition()
            {
                field = "${max_forwards}",
                expression = "^.+$",
                @break = "never",
                action = new dialplanContextExtensionConditionAction[] {
                    new() { application = "log", data = "NOTICE [CALBEREL] max_forwards:[${max_forwards}]"}
                }
            });
            l_dialplanextension.Add(new dialplanContextExtension() { name = "loopDetection", @continue = "true", condition = l_common_conditions.ToArray() });

            // Customizing
            string l_customNmbr = (string)Properties["CustomizingNumbers"].Value;
            // CustomizingNumbers is a '|'-separated list, and each number becomes one alternative
            // of a single anchored regex, with '+' written as [+] so it matches literally. For
            // "+4930|110" the expression is ^([+]4930|110)$, and a single entry "110" gives
            // ^(110)$. Empty entries are dropped, so "|" alone yields no expression and no
            // extension.
            if (!string.IsNullOrEmpty(l_customNmbr))
            {
                var l_CustomNmbrExp = "";
                var l_custNmbrParts = l_customNmbr.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (l_custNmbrParts.Length == 1 && !string.IsNullOrEmpty(l_custNmbrParts[0]))
                {
                    l_CustomNmbrExp = "^(" + l_custNmbrParts[0].Replace("+", "[+]") + ")$";
                }
                else if (l_custNmbrParts.Length > 1)
                {
                    StringBuilder l_CustomExp = new StringBuilder();
                    l_CustomExp.Append("^(");
                    foreach (var l_val in l_custNmbrParts)
                    {
                        // After "^(" the builder holds 2 characters, so the separator is appended
                        // only before the second and later numbers.
                        if (l_CustomExp.Length > 2)
                        {
                            l_CustomExp.Append("|");
                        }
                        l_CustomExp.Append(l_val.Replace("+", "[+]") ?? "");
                    }
                    l_CustomExp.Append(")$");
                    l_CustomNmbrExp = l_CustomExp.ToString();
                }
                if (!string.IsNullOrEmpty(l_CustomNmbrExp))
                {
                    // customizing has continue=false and break=on-true. A matching destination is
                    // logged as a warning and transferred with the captured number into the
                    // CUSTOMIZE context, and no later extension of this context is tried.
                    l_dialplanextension.Add(new dialplanContextExtension()
                    {
                        name = "customizing",
                        @continue = "false",
                        condition = new dialplanContextExtensionCondition[]
                        {
                            new dialplanContextExtensionCondition() {
                                field = "${destination_number}",
                                expression = l_CustomNmbrExp,
                                @break = "on-true",
                                action = new dialplanContextExtensionConditionAction[]
                                {
                                    new dialplanContextExtensionConditionAction()
                                    { application = "log", data = "WARNING [CALBEREL] !! ENTER CUSTOMIZE PART !!" },
                                    new dialplanContextExtensionConditionAction()
                                    { application = "transfer", data = "$1 XML CUSTOMIZE"}
                                }
                            }
                        }
                    });
                }
            }

            // common always matches through its fieldless first condition, and continue=true
            // passes the call on. It computes the normalised callee and caller numbers that the
            // call-center, conference and inbound extensions test later. Its sets are inline so
            // that later conditions in the same hunt already see the values.
            dialplanContextExtension l_commonDpEx = new()
            {
                name = "common",
                @continue = "true"
            };

            dialplanContextExtensionCondition l_eCommon = new()
            {
                action = new dialplanContextExtensionConditionAction[]
                {
                    new dialplanContextExtensionConditionAction() {
                        // The ${command(args)} form runs the XccCALBERELCommand API during hunting
                        // and stores its output. convertedToNumber is therefore the callee number
                        // as CALBEREL_CnoService returns it for this profile, role callee and
                        // direction inbound.
                        inline="true",
                        application="set", data= $"convertedToNumber=${{{XccSession.XccCALBERELCommand}(CALBEREL_CnoService profile:|{SipProfileName}]|[number:|${{destination_number}}]|[numberrole:|callee]|[direction:|inbound)}}" },
                    new dialplanContextExtensionConditionAction() {
                        inline = "true",
                        application="set", data= "localGw=" + SipProfileName }
                },
                antiaction = null
            };

            // The caller number's source depends on how the call arrived. Calls transferred in
            // from an AnyDevice outbound leg, which sets anydevice_outbound_routed_internal, use
            // origination_caller_id_number_leg_b and take sip_from_uri as the redirect source.
            // Other calls use sip_from_user when XccFromHeaderAsCLIP is set (otherwise
            // caller_id_number) and take sip_to_uri. A non-empty XCCAdaptFromHeaderInbound adds
            // matchreplace:|true to the service call.
            dialplanContextExtensionCondition l_eCommon1 = new()
            {
                field = "${anydevice_outbound_routed_internal}",
                expression = "^true$",
                @break = "never",
                action = new dialplanContextExtensionConditionAction[] {
                        new dialplanContextExtensionConditionAction(){ application="log", data="INFO [CALBEREL] fill 'fromTmp' - origination_caller_id_number_leg_b:${origination_caller_id_number_leg_b}!"},
						new dialplanContextExtensionConditionAction() { inline = "true", application = "set", data = "fromTmp=${" + XccSession.XccCALBERELCommand + "(CALBEREL_CnoService profile:|" + SipProfileName + "]|[number:|" + "${origination_caller_id_number_leg_b}" + "]|[location:|true" + (!string.IsNullOrEmpty((string)Properties["XCCAdaptFromHeaderInbound"].Value) ? "]|[matchreplace:|true" : "") + ")}" },
						new dialplanContextExtensionConditionAction() { inline = "true", application = "set", data = "redirectTmp=${sip_from_uri}" }
					},
                antiaction = new dialplanContextExtensionConditionAntiaction[]
                {
                    new() {
                        // The log text names the same number source that the next anti-action
                        // passes. Both are chosen from XccFromHeaderAsCLIP when the dialplan is
                        // built, not per call.
                        application="log", data= (bool)Properties["XccFromHeaderAsCLIP"].Value
						    ? "INFO [CALBEREL] fill 'fromTmp' - sip_from_user:${sip_from_user}!"
						    : "INFO [CALBEREL] fill 'fromTmp' - caller_id_number:${caller_id_number}!"
                    },
                    new() {
                        inline="true", application="set",
                        data="fromTmp=${"+XccSession.XccCALBERELCommand+"(CALBEREL_CnoService profile:|"+SipProfileName+"]|[number:|"+
								((bool)Properties["XccFromHeaderAsCLIP"].Value
									? "${sip_from_user}"
									: "${caller_id_number}")
								+"]|[location:|true"+
								(!string.IsNullOrEmpty((string)Properties["XCCAdaptFromHeaderInbound"].Value)
									? "]|[matchreplace:|true" :"")+")}"
                    },
                    new dialplanContextExtensionConditionAntiaction() { inline="true", application="set", data="redirectTmp=${sip_to_uri}" },
				}
            };

            // If the service returned nothing, fromTmp is computed again from caller_id_number
            // without matchreplace, as a fallback. The error line records that this happened.
            dialplanContextExtensionCondition l_eCommon2 = new()
            {
                field = "${fromTmp}",
                expression = "^$",
                @break = "never",
                action = new dialplanContextExtensionConditionAction[] {
                   new dialplanContextExtensionConditionAction() {
                       application="log", data="ERR [CALBEREL] 'fromTmp' is empty, try caller_id_number:${caller_id_number}!"
                   },
                   new dialplanContextExtensionConditionAction() {
                       application="set", data="fromTmp=${"+XccSession.XccCALBERELCommand+"(CALBEREL_CnoService profile:|"+SipProfileName+"]|[number:|${caller_id_number}]|[location:|true)}", inline="true"
                   }
               }
            };

            // The service answers in the form number|location, such as +4930123|extern. The
            // captures split this into convertedFromNumber=+4930123 and location=extern, and any
            // other shape leaves both unset.
            dialplanContextExtensionCondition l_common3 = new()
            {
                field = "${fromTmp}",
                expression = "^([+]?[0-9]+)[|](intern|extern)$",
                @break = "never",
                action = new dialplanContextExtensionConditionAction[]
                {
                    new() { inline="true", application="set", data="location=$2"},
                    new(){ inline = "true", application="set", data= "convertedFromNumber=$1"},
                    new(){ application = "log", data= "INFO [CALBEREL] location:${location} convertedFromNumber:${convertedFromNumber}"}
                }
            };

            // convertedFromNumber is never left blank: when nothing was captured it becomes the
            // word empty. That word is what CALBEREL_ForceOverwriteCallerID and
            // CALBEREL_ConferenceIVR then receive as their caller argument.
            dialplanContextExtensionCondition l_common4 = new()
            {
                field = "${convertedFromNumber}",
                expression = "^(.+)$",
                @break = "never",
                antiaction = new dialplanContextExtensionConditionAntiaction[]
                {
                    new() { inline = "true", application="set", data= "convertedFromNumber=empty"},
                }
            };

            l_commonDpEx.condition = new dialplanContextExtensionCondition[] { l_eCommon, l_eCommon1, l_eCommon2, l_common3, l_common4 };
            l_dialplanextension.Add(l_commonDpEx);

            // _redirect names the redirect context built further down. Call-center and softphone
            // bridges export it as force_transfer_context and sip_redirect_context, so transfers
            // and SIP redirects of those legs land there.
            string _redirect = string.Format("{0}_redirect", SipProfileName);

            // The list is cleared on every build and refilled only when call centers are permitted
            // and dial-in data is set, so it always matches the dialplan last built.
            m_callCenterDialInDataParsed.Clear();
            if ((bool)Properties["CallCenterPermitted"].Value
                && !string.IsNullOrEmpty((string)Properties["CallCenterDialInData"].Value))
            {
                m_callCenterDialInDataParsed.AddRange(ParseCallCenterDialInData());

                if (m_callCenterDialInDataParsed.Count > 0)
                {
                    try
                    {
                        // callCenter gets one condition per queue, each with break=on-true. The
                        // first queue whose number or queueName@domain equals convertedToNumber
                        // takes the call, and the remaining queue conditions are skipped.
                        var l_eHG1 = new dialplanContextExtension() { name = "callCenter" };
                        List<dialplanContextExtensionCondition> l_dialplancondition = new();
                        foreach (var _data in m_callCenterDialInDataParsed)
                        {
                            try
                            {
                                var l_eHG2 = new dialplanContextExtensionCondition()
                                {
                                    field = "${convertedToNumber}",
                                    expression = "^(?:" + _data.number.Replace("+", "[+]") + "|" + _data.queueName + "@" + _data.domain + ")$",
                                    @break = "on-true",
                                    action = new dialplanContextExtensionConditionAction[] {
                                        new dialplanContextExtensionConditionAction()
                                        {
                                           // The queue name is written into the log text when the
                                           // dialplan is built, while convertedToNumber is
                                           // expanded per call.
                                           application="log", data="INFO [CALBEREL] Call [${convertedToNumber}] for call center queue [" + _data.queueName + "]"
                                        },
                                        new dialplanContextExtensionConditionAction()
                                        {
                                            application="event", data=@"Event-Subclass=calberel::channel,Event-Name=CUSTOM,CALBEREL-Channel-Event-Type=info,CALBEREL-Sender=dialplan,CALBEREL-Gateway=" + SipProfileName + ",CALBEREL-Target=callcenter,CALBEREL-Destination="+ _data.number +",CALBEREL-Uuid=${uuid}"
                                        },
                                        new dialplanContextExtensionConditionAction()
                                        {
                                           application="export", data="force_transfer_context=" + _redirect
                                        },
                                        new dialplanContextExtensionConditionAction()
                                        {
                                           application="export", data="sip_redirect_context=" + _redirect
                                        },
                                        new dialplanContextExtensionConditionAction()
                                        {
                                           application=XccSession.XccCALBERELCommand, data="CALBEREL_ForceOverwriteCallerID ${convertedFromNumber} ${convertedToNumber}"
                                        },
                                        new dialplanContextExtensionConditionAction()
                                        {
                                           application="export", data="calberel_redirecting_id=${redirectTmp}"
                                        },
                                        new dialplanContextExtensionConditionAction()
                                        {
                                           application="set", data="CallCenterFallbackFwdDestCounter=" + ""
                                        },
                                        new dialplanContextExtensionConditionAction()
                                        {
                                           application="transfer", data=_data.queueName + "@" + _data.domain + " XML "+ _data.queueName + "@" + _data.domain ,
                                        }
                                    }
                                };

                                // Conditions are added in the parsed order, which is the order
                                // FreeSWITCH tests the queues in.
                                l_dialplancondition.Add(l_eHG2);
                            }
                            catch (Exception ex)
                            {
                                // A failure while building one queue's condition is logged and
                                // only that queue is left out; the other queues are still added.
                                Log.Write(CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.FileInfo(nameof(GetDialplan), "E:\\vc4btfs3\\Publish\\XPhone 9\\V9.0.x-1\\Applications\\Telephone\\XCC\\FsSipPbx\\FMC\\FsGatewayPbxConfig.cs", 1428), ex);
                            }
                        }
                        // The extension has no continue flag. Once a queue condition matches,
                        // hunting stops here and the queued transfer hands the call to the queue
                        // context.
                        l_eHG1.condition = l_dialplancondition.ToArray();
                        l_dialplanextension.Add(l_eHG1);
                    }
                    catch (Exception ex)
                    {
                        // A failure outside the per-queue loop is logged, and the dialplan is
                        // built without the callCenter extension.
                        Log.Write(CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.FileInfo(nameof(GetDialplan), "E:\\vc4btfs3\\Publish\\XPhone 9\\V9.0.x-1\\Applications\\Telephone\\XCC\\FsSipPbx\\FMC\\FsGatewayPbxConfig.cs", 1437), ex);
                    }
                }
            }

            // Write conference dialplan parts
            if ((bool)Properties["ConferencePermitted"].Value
                && !string.IsNullOrEmpty((string)Properties["ConferenceDialInData"].Value))
            {

                try
                {
                    // m_conferenceDialInDataParsed is used as it stands when this method runs. If
                    // it is empty, the error is logged and an empty conference_ivr extension is
                    // still added.
                    if (!m_conferenceDialInDataParsed.Any())
                    {
                        Log.Write(CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.FileInfo("GetDialplan", "E:\\vc4btfs3\\Publish\\XPhone 9\\V9.0.x-1\\Applications\\Telephone\\XCC\\FsSipPbx\\FMC\\FsGatewayPbxConfig.cs", 1452), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Error, "\"ConferenceDialInData\" have a wrong format!");
                    }

                    List<dialplanContextExtensionCondition> conferenceDialpllanCondition = new();
                    dialplanContextExtension conf_Ex = new() { name = "conference_ivr" };
                    // Each conference number gets an exact-match condition with break=on-true; for
                    // example, +4940200 becomes ^[+]4940200$. The first matching number therefore
                    // handles the call.
                    foreach (var _data in m_conferenceDialInDataParsed)
                    {
                        dialplanContextExtensionCondition l_confExtCond = new()
                        {
                            field = "${convertedToNumber}",
                        };
                        List<dialplanContextExtensionConditionAction> l_confExtActions = new();
                        l_confExtCond.expression = $"^{_data.number.Replace("+", "[+]")}$";
                        l_confExtCond.@break = "on-true";

                        l_confExtActions.Add(new dialplanContextExtensionConditionAction()
                        {
                            application = "log",
                            data = "INFO [CALBEREL] Call for Conference[${convertedToNumber}] language[" + _data.lang + "] from[${channel_name}]."
                        });
                        // The custom event announces the call to a conference target, with the
                        // gateway, the configured number and the channel uuid as headers.
                        l_confExtActions.Add(new dialplanContextExtensionConditionAction()
                        {
                            application = "event",
                            data = @"Event-Subclass=calberel::channel,Event-Name=CUSTOM,CALBEREL-Channel-Event-Type=info,CALBEREL-Sender=dialplan,CALBEREL-Gateway=" + SipProfileName + ",CALBEREL-Target=conference,CALBEREL-Destination=" + _data.number + ",CALBEREL-Uuid=${uuid}",
                        });

                        // When ConferenceEnableJitterBuffer is set, the jitter-buffer actions are
                        // placed before answer. A null result from
                        // JitterBufferDialplanConditionActions adds nothing.
                        List<dialplanContextExtensionConditionAction> actions = null;
                        if ((bool)Properties["ConferenceEnableJitterBuffer"].Value)
                        {
                            actions = JitterBufferDialplanConditionActions(false);
                            if (actions != null)
                            {
                                l_confExtActions.AddRange(actions);
                            }
                        }
                        l_confExtActions.Add(new()
                        {
                            application = "answer",
                        });
                        // start_dtmf turns on in-band DTMF detection after answer, only when
                        // ConferenceUseInBandDtmf is set.
                        if ((bool)Properties["ConferenceUseInBandDtmf"].Value)
                        {
                            l_confExtActions.Add(new dialplanContextExtensionConditionAction()
                            {
                                application = "start_dtmf",
                            });
                        }

                        // The conference IVR receives the callee number, the caller number (or the
                        // word empty) and the entry's language code, in that order.
                        l_confExtActions.Add(new()
                        {
                            application = XccSession.XccCALBERELCommand,
                            data = $"CALBEREL_ConferenceIVR ${{convertedToNumber}} ${{convertedFromNumber}} {_data.lang}"
                        });

                        l_confExtCond.action = l_confExtActions.ToArray();
                        conferenceDialpllanCondition.Add(l_confExtCond);
                    }
                    conf_Ex.condition = conferenceDialpllanCondition.ToArray();
                    l_dialplanextension.Add(conf_Ex);

                }
                catch (Exception ex)
                {
                    // Any failure while building the conference part is logged, and the dialplan
                    // is returned without conference_ivr.
                    Log.Write(CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.FileInfo(nameof(GetDialplan), "E:\\vc4btfs3\\Publish\\XPhone 9\\V9.0.x-1\\Applications\\Telephone\\XCC\\FsSipPbx\\FMC\\FsGatewayPbxConfig.cs", 1513), ex);
                }
            }

            // inbound_anydevice is the main inbound route. It finds the redirecting party, asks
            // CALBEREL_GetFmcNumber where the call goes, and handles transfer, DND, busy and
            // call-center cases. It then bridges to a softphone user or out through GW_<profile>,
            // and its conditions run in the order they are added.
            dialplanContextExtension l_dp_inbound = new();
            var l_inbn_cond = new List<dialplanContextExtensionCondition>();
            l_dp_inbound.name = "inbound_anydevice";
            l_dp_inbound.@continue = "true";


            // The regex accepts a Diversion header with at least one non-space character, after
            // optional leading spaces. A blank or missing header only logs a warning, and the next
            // condition tries another source.
            var l_eInbnd = new dialplanContextExtensionCondition()
            {
                field = "${sip_h_Diversion}",
                expression = "^[[:space:]]*[^[:space:]]+.*$",
                @break = "never",
                action = new dialplanContextExtensionConditionAction[]
                {
                   new dialplanContextExtensionConditionAction()
                   {
                       inline="true",
                       application="set",
                       data="redirectingID=${sip_h_Diversion}"
                    },
                },
                antiaction = new dialplanContextExtensionConditionAntiaction[] {
                                new dialplanContextExtensionConditionAntiaction()
                                {
                                    application="log",
                                    data="WARNING [CALBEREL] [sip_h_Diversion] is empty!"
                                 }
                            },

            };
            l_inbn_cond.Add(l_eInbnd);

            // If Diversion gave nothing, redirectingID falls back to sip_history_info. It is set
            // inline so the fmc lookup below can pass it on.
            var l_eInbnd1 = new dialplanContextExtensionCondition()
            {
                field = "${redirectingID}",
                expression = "^.+$",
                @break = "never",
                action = new dialplanContextExtensionConditionAction[]
                {
                   new dialplanContextExtensionConditionAction()
                   {
                       application="log",
                       data="INFO [CALBEREL] sip_History_Info Header:[${redirectingID}]"
                    }
                },
                antiaction = new dialplanContextExtensionConditionAntiaction[]
                {
                    new dialplanContextExtensionConditionAntiaction()
                    {
                        inline="true",
                        application="set",
                        data="redirectingID=${sip_history_info}"
                    },
                    new dialplanContextExtensionConditionAntiaction()
                    {
                        application="log",
                        data="INFO [CALBEREL] sip_history_info Header:[${redirectingID}]"
                    }
                }
            };
            l_inbn_cond.Add(l_eInbnd1);

            var l_fmc_anydevice0 = new dialplanContextExtensionConditionAction()
            {
                inline = "true",
                application = "set",
                data = "effective_caller_id_name=_undef_"
            };

            // fmc_number is CALBEREL_GetFmcNumber's answer for gateway GW_<profile>, the callee,
            // redirectingID, uuid and location; the caller number is added only with
            // XccUseAdaptedInboundCallerClipOnLeg2. Later conditions branch on the answer's form:
            // transfer|context|destination, -ERR, dnd, or a plain number.
            var l_fmc_anydevice1 = new dialplanContextExtensionConditionAction()
            {
                inline = "true",
                application = "set",
                data =
                    $"fmc_number=${{{XccSession.XccCALBERELCommand}(CALBEREL_GetFmcNumber gateway:|GW_{SipProfileName}]|[to:|${{convertedToNumber}}]|["
                    + ((bool)Properties["XccUseAdaptedInboundCallerClipOnLeg2"].Value ? "from:|${convertedFromNumber}]|[" : "")
                    + "redirectingid:|${redirectingID}]|[uuid:|${uuid}]|[location:|${location})}"
            };

            // Both actions are inline so the following conditions can already test fmc_number. An
            // answer such as transfer|ctxA|1234 matches the next condition, which transfers 1234
            // into context ctxA and, with break=on-true, ends this extension's conditions.
            l_inbn_cond.Add(new dialplanContextExtensionCondition() { field = "setfmcnumber", action = new dialplanContextExtensionConditionAction[] { l_fmc_anydevice0, l_fmc_anydevice1 } });

            // caller is not softphone and call to UCB Knopf
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                field = "${fmc_number}",
                expression = @"^transfer[|]([^|]+)[|]([^|]+)$",
                @break = "on-true",
                action = new dialplanContextExtensionConditionAction[]
                {
                    new() { application = "transfer", data = "$2 XML $1" },
                }
            });

            // SendDataToCallCenter
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                field = "${CallCenterFallbackFwdDest}",
                expression = "^.+$",
                @break = "never",
                action = new dialplanContextExtensionConditionAction[]
                {
                   new() { application="set", data="ignore_early_media=ring_ready" },
                   new() { application="set", data="ringback=" + (string)Properties["XccSipEarlyRingBackSound"].Value }
                }
            });

            // When the lookup failed with -ERR and a call-center fallback destination is set, the
            // call goes straight out through GW_<profile> to destination_number with the outbound
            // codec list, and break=on-true ends the extension. The fallback condition just before
            // this one only queued early-media and ringback settings for this case.
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                @break = "on-true",
                regex1 = "all",
                regex = new dialplanContextExtensionConditionRegex[]
                {
                    new dialplanContextExtensionConditionRegex() { field = "${fmc_number}", expression = "^-ERR$" },
                    new() { field = "${CallCenterFallbackFwdDest}", expression = "^.+$" }
                },
                action = new dialplanContextExtensionConditionAction[]
                {
                    new() { application = "export", data = $"nolocal:absolute_codec_string={Properties["GwSetting_outbound-codec-prefs"].Value}" },
                    new() {application = "bridge", data = $"{{{l_s_earlymedie}{l_urigination_privacy}}}sofia/gateway/GW_{SipProfileName}/${{destination_number}}"}
                }
            });
            // fmc_number
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                field = "${fmc_number}",
                expression = string.Format("^{0}$", "dnd"),
                @break = "never",
                action = new dialplanContextExtensionConditionAction[]
                {
                    new() { application="log", data="INFO [CALBEREL] Hangup because DND is aktive!" },
                    new() { application="hangup", data="USER_BUSY" }
                }
            });

            // A dnd answer has just queued a USER_BUSY hangup. l_dialpAction and l_dialpAntiAction
            // belong to the plain-number condition below: a numeric fmc_number gets the have_call
            // check and bridge settings, and any other answer hangs up with
            // NORMAL_TEMPORARY_FAILURE.
            List<dialplanContextExtensionConditionAction> l_dialpAction = new();
            List<dialplanContextExtensionConditionAntiaction> l_dialpAntiAction = new();
            var l_eInbnd7bridgeForward = "";
            if (B2BuaEnabled)
            {
                // With the B2BUA on, CALBEREL_HaveChannelTo also gets "
                // @<XccGwB2BuaLocalIP>:<XccGwB2BuaLocalPort>". The leading space separates it from
                // the SoftphoneEnabled argument before it.
                l_eInbnd7bridgeForward = string.Format(" @{0}:{1}", (string)Properties["XccGwB2BuaLocalIP"].Value, (int)Properties["XccGwB2BuaLocalPort"].Value);
            }

            // have_call holds CALBEREL_HaveChannelTo's answer for the fmc number. The busy
            // conditions below compare it with YES and NO while hunting, so it must be set inline.
            l_dialpAction.Add(new dialplanContextExtensionConditionAction()
            {
                inline = "true",
                application = "set",
                data = $"have_call=${{{XccSession.XccCALBERELCommand}(CALBEREL_HaveChannelTo ${{fmc_number}} {SipProfileName} ${{SoftphoneEnabled}}{l_eInbnd7bridgeForward} ${{uuid}})}}"
            });
            // ring_ready sends 180 Ringing to the caller before the bridge, only when
            // XccForceSip180Ringing is set.
            if ((bool)Properties["XccForceSip180Ringing"].Value)
            {
                l_dialpAction.Add(new dialplanContextExtensionConditionAction() { application = "ring_ready" });
            }

            l_dialpAction.Add(new dialplanContextExtensionConditionAction()
            {
                application = "log",
                data = "INFO [CALBEREL] Inbound fmc_number:[${fmc_number}] redirectingID:[${redirectingID}] have_call:[${have_call}]"
            });
            // If the caller hangs up while holding, FreeSWITCH transfers the held party to
            // extension beep in XML context default.
            l_dialpAction.Add(new dialplanContextExtensionConditionAction()
            {
                application = "set",
                data = "hold_hangup_xfer_exten=beep:XML:default"
            });
            // continue_on_fail keeps the channel in the queued actions when the bridge fails.
            // hangup_after_bridge=false keeps it there after a finished bridge, so the forwarding
            // actions queued after the bridge can still run.
            l_dialpAction.Add(new dialplanContextExtensionConditionAction()
            {
                application = "set",
                data = "continue_on_fail=true"
            });
            l_dialpAction.Add(new dialplanContextExtensionConditionAction()
            {
                application = "set",
                data = "hangup_after_bridge=false"
            });

            l_dialpAntiAction.Add(new dialplanContextExtensionConditionAntiaction()
            {
                application = "log",
                data = "WARNING [CALBEREL] Hangup because the fmc_number is empty!"
            });
            l_dialpAntiAction.Add(new dialplanContextExtensionConditionAntiaction()
            {
                application = "hangup",
                data = "NORMAL_TEMPORARY_FAILURE"
            });

            // Only a plain number, with an optional + and then digits, goes on to the bridge. For
            // example, +4989123 matches, while dnd, -ERR or an empty answer get the anti-actions
            // and a hangup.
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                field = "${fmc_number}",
                expression = "^([+]?[0-9]+)$",
                @break = "never",
                action = l_dialpAction.ToArray(),
                antiaction = l_dialpAntiAction.ToArray()
            });

            // l_forwarding_acl is the argument line for CALBEREL_Forwarding. It is an origination
            // prefix with privacy, the outbound codec list and variable_calberel_inbound=true,
            // followed by sofia/gateway/GW_<profile>. The busy conditions append USER_BUSY as the
            // reason, and the last consultation anti-action passes it without a reason.
            string l_forwarding_acl = "CALBEREL_Forwarding {" + l_urigination_privacy + "absolute_codec_string='"
                + (string)Properties["GwSetting_outbound-codec-prefs"].Value
                + "',variable_calberel_inbound=true}sofia/gateway/GW_" + SipProfileName;

            // handle busy
            if (B2BuaEnabled)
            {
                // With the B2BUA on, a busy mobile softphone user whose FwdBusySpMobile is numeric
                // is forwarded with reason USER_BUSY. regex=all requires all three tests to match.
                l_inbn_cond.Add(new dialplanContextExtensionCondition()
                {
                    regex1 = "all",
                    @break = "never",
                    regex = new dialplanContextExtensionConditionRegex[]
                    {
                        new() { field = "${have_call}", expression="YES" },
                        new() { field = "${SoftphoneTypeIsMobile}", expression="true" },
                        new() { field = "${FwdBusySpMobile}", expression="^([+]?[0-9]+)$" }
                    },
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new dialplanContextExtensionConditionAction()
                        {
                            application = XccSession.XccCALBERELCommand,
                            data = l_forwarding_acl + " USER_BUSY"
                        }
                    }
                });
            }

            // A busy user whose FwdBusy is numeric is forwarded with reason USER_BUSY, whatever
            // the softphone type. When the mobile case above also applied, both forwarding actions
            // are queued.
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                regex1 = "all",
                @break = "never",
                regex = new dialplanContextExtensionConditionRegex[]
                {
                    new() { field = "${have_call}", expression="YES" },
                    new() { field = "${FwdBusy}", expression="^([+]?[0-9]+)$" }
                },
                action = new dialplanContextExtensionConditionAction[]
                {
                    new dialplanContextExtensionConditionAction()
                    {
                        application = XccSession.XccCALBERELCommand,
                        data = l_forwarding_acl + " USER_BUSY"
                    }
                }
            });

            // regex=any passes when the user is free, when FwdBusy is campon, or when the call is
            // a CTI call. Only when none of these holds (busy, no campon and not CTI) is the call
            // hung up with USER_BUSY.
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                regex1 = "any",
                @break = "never",
                regex = new dialplanContextExtensionConditionRegex[]
                {
                    new() { field = "${have_call}", expression="NO" },
                    new() { field = "${FwdBusy}", expression="^campon$" },
                    new() { field = "${calberel_is_CTI_call}", expression="^true$" }
                },
                antiaction = new dialplanContextExtensionConditionAntiaction[]
                {
                    new dialplanContextExtensionConditionAntiaction()
                    {
                        application = "log",
                        data = "WARNING [CALBEREL] Hangup because the User is busy and campon is not set!"
                    },
                    new dialplanContextExtensionConditionAntiaction()
                    {
                        application = "hangup",
                        data = "USER_BUSY"
                    }
                }
            });


            // l_sIgnoreEarlyMedia goes into the softphone bridge prefix. It is true by default,
            // false when XccSipEarlyMedia is on, and ring_ready when early ringback is on but
            // early media is off.
            string l_sIgnoreEarlyMedia = "ignore_early_media=true,";
            if ((bool)Properties["XccSipEarlyMedia"].Value)
            {
                l_sIgnoreEarlyMedia = "ignore_early_media=false,";
            }

            if ((bool)Properties["XccSipEarlyRingBack"].Value)
            {

                // For callees that are not softphones, early ringback sends 180, sets the ringback
                // sound and plays it at once through instant_ringback.
                l_inbn_cond.Add(new dialplanContextExtensionCondition()
                {
                    field = "${SoftphoneEnabled}",
                    expression = "^true$",
                    @break = "never",
                    antiaction = new dialplanContextExtensionConditionAntiaction[]
                    {
                        new dialplanContextExtensionConditionAntiaction()
                        {
                            application = "ring_ready",
                        },
                        new dialplanContextExtensionConditionAntiaction()
                        {
                            application = "set",
                            data = string.Format("ringback={0}", (string)Properties["XccSipEarlyRingBackSound"].Value)
                        },
                        new dialplanContextExtensionConditionAntiaction()
                        {
                            application = "set",
                            data = string.Format("instant_ringback=true")
                        }
                    }
                });
                if (!(bool)Properties["XccSipEarlyMedia"].Value)
                {
                    l_sIgnoreEarlyMedia = "ignore_early_media=ring_ready,";
                }
            }

            // legB_uuid is created only if no earlier step set it. It becomes the B-leg's
            // origination_uuid and appears in the P-CALBEREL-Private header, so both legs can be
            // matched by one id.
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                field = "${legB_uuid}",
                expression = "^$",
                @break = "never",
                action = new dialplanContextExtensionConditionAction[]
                {
                   new() { application="set", data="legB_uuid=${create_uuid()}" },
                }
            });

            // A call handed on by a call-center queue carries calberel_redirecting_id, which the
            // queue exported from redirectTmp. Here it becomes a Diversion header with reason
            // unconditional and counter 1.
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                field = "${calberel_redirecting_id}",
                expression = "^(.+)$",
                @break = "never",
                action = new dialplanContextExtensionConditionAction[]
                {
                    new dialplanContextExtensionConditionAction()
                    {
                        application = "export",
                        data = "sip_h_Diversion=\"CallCenter\" <sip:$1>;reason=unconditional;counter=1"
                    }
                }
            });

            // With XccQueueNumberAsFromHeaderForCTI, the queue's redirecting id also becomes the
            // caller number. callcenterCaller is set to the text
            // ",origination_caller_id_number=<id>", which the leg-b bridge prefix expands right
            // after variable_calberel_inbound=true.
            if ((bool)Properties["XccQueueNumberAsFromHeaderForCTI"].Value)
            {
                l_inbn_cond.Add(new() { field = "${calberel_is_CTI_call}", expression = "^true$", @break = "never" });
                l_inbn_cond.Add(new dialplanContextExtensionCondition()
                {
                    field = "${calberel_redirecting_id}",
                    expression = "^(.+)$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new(){ inline="true", application="set", data="callcenterCaller=,origination_caller_id_number=$1"}
                    }
                });
            }

            // Consultation and deflect calls get hangup_after_bridge=false set inline during
            // hunting, so the A-leg stays after the B-leg ends.
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                field = "${consultation_or_deflect}",
                expression = "^true$",
                @break = "never",
                action = new dialplanContextExtensionConditionAction[]
                    { new() { inline="true", application="set", data="hangup_after_bridge=false"} }
            });

            // Blind transfers queue hangup_after_bridge=true. It comes after the false value
            // queued by the plain-number condition, so it is the value in force when the bridge
            // ends.
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                field = "${calberel_blind_transfer}",
                expression = "^true$",
                @break = "never",
                action = new dialplanContextExtensionConditionAction[]
                    { new() { application="set", data="hangup_after_bridge=true"} }
            });

            // calberel_originator_uuid names the leg that started the call. It is the call-center
            // member session when a softphone callee takes a queue call, and this channel's uuid
            // otherwise, and it is sent in the softphone bridge's P-CALBEREL-Private header.
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                @break = "never",
                regex1 = "all",
                regex = new dialplanContextExtensionConditionRegex[]
                {
                    new() { field = "${SoftphoneEnabled}", expression="^true$" },
                    new() { field = "${cc_member_session_uuid}", expression="^.+$" }
                },
                action = new dialplanContextExtensionConditionAction[]
                { new() { inline="true", application="set", data="calberel_originator_uuid=${cc_member_session_uuid}"}},
                antiaction = new dialplanContextExtensionConditionAntiaction[]
                { new() { inline="true", application="set", data="calberel_originator_uuid=${uuid}"}}
            });

            // For softphone outbound legs toward a softphone, the early ringback sound becomes the
            // ringback. This happens only when SpBridgeEarlyMediaOutbound is on and a sound is
            // configured.
            if((bool)Properties["SpBridgeEarlyMediaOutbound"].GetValue<bool>()
                && !string.IsNullOrEmpty(Properties["XccSipEarlyRingBackSound"].GetValue<string>()))
            {
                l_inbn_cond.Add(new dialplanContextExtensionCondition()
                {
                    @break = "never",
                    regex1 = "all",
                    regex = new dialplanContextExtensionConditionRegex[]
                    {
                        new() { field = "${outboundSpCallLeg}", expression="true" },
                        new() { field = "${SoftphoneEnabled}", expression="true" }
                    },
                    action = new dialplanContextExtensionConditionAction[] {
                        new() { application="log", data="INFO [CALBEREL] Play ringback" },
                        new() { application="set", data="ringback="+Properties["XccSipEarlyRingBackSound"].GetValue<string>() }
                    }
                });
            }

            // With media bypass on, calls that involve a softphone keep their media through
            // FreeSWITCH (bypass_media=false). Other calls bypass media only when
            // XccBypassMediaInboundDirectly is set; otherwise nothing is set for them.
            if ((bool)Properties["XccBypassMedia"].Value)
            {
                l_inbn_cond.Add(new dialplanContextExtensionCondition()
                {
                    @break = "never",
                    regex1 = "any",
                    regex = new dialplanContextExtensionConditionRegex[] {
                        new() { field = "${SoftphoneEnabled}", expression="^true$" },
                        new() { field = "${calberel_is_Softphone_call}", expression="^true$" }
                    },
                    action = new dialplanContextExtensionConditionAction[] { new() { application= "set", data="bypass_media=false"} },
                    antiaction = (bool)Properties["XccBypassMediaInboundDirectly"].Value
                       ? new dialplanContextExtensionConditionAntiaction[] { new() { application= "set", data="bypass_media=true"} }
                       : null
                });
            }

            // With SP2SPEnableJitterBuffer, regex=any applies the jitter buffer when either side
            // is a softphone. Without it, xor is used, so a softphone-to-softphone call (both
            // tests true) gets no jitter buffer while a call with one softphone side does.
            if ((bool)Properties["EnableJitterBuffer"].Value)
            {
                List<dialplanContextExtensionConditionAction> actions = JitterBufferDialplanConditionActions(true);
                if (actions != null)
                {
                    l_inbn_cond.Add(new dialplanContextExtensionCondition()
                    {
                        regex1 = (bool)Properties["SP2SPEnableJitterBuffer"].Value ? "any" : "xor",
                        @break = "never",
                        regex = new dialplanContextExtensionConditionRegex[] {
                            new() { field = "${SoftphoneEnabled}", expression="^true$" },
                            new() { field = "${outboundSpCallLeg}", expression="^true$" }
                        },
                        action = actions.ToArray()
                    });
                }
            }

            // Queue calls to softphone agents with recording on start record_session on answer.
            // The file is <recordings_dir>/<legB_uuid>.wav at 8000 Hz, and $${recordings_dir} is a
            // global variable expanded when the dialplan loads. The nolocal: prefix exports the
            // values only to the B-leg.
            if((bool)Properties["CallCenterRecordingEnabled"].GetValue<bool>())
            {
                l_inbn_cond.Add(new dialplanContextExtensionCondition()
                {
                    @break = "never",
                    regex1 = "all",
                    regex = new dialplanContextExtensionConditionRegex[]
                    {
                        new() { field = "${SoftphoneEnabled}", expression="^true$" },
                        new() { field = "${calberel_recording}", expression="^true$" },
                        new() { field = "${calberel_agent_profile}", expression="^.+$" },
                    },
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { application = "log", data="INFO [CALBEREL] calberel_recording(${calberel_recording}) SoftphoneEnabled(${SoftphoneEnabled}) calberel_agent_profile(${calberel_agent_profile})!"},
                        new() { application = "export", data="nolocal:record_sample_rate=8000"},
                        new() { application = "export", data="nolocal:execute_on_answer=record_session '$${recordings_dir}'/${legB_uuid}.wav"}
                    },
                    antiaction = new dialplanContextExtensionConditionAntiaction[]
                    {
                        new() { application = "log", data="ERR [CALBEREL] calberel_recording(${calberel_recording}) SoftphoneEnabled(${SoftphoneEnabled}) calberel_agent_profile(${calberel_agent_profile})!"}
                    }
                });
            }

            // l_softphone_calleeIsSp splits the final bridge. A softphone callee is bridged as
            // user/<fmc_number>@<SipB2BuaDomainName>, and any other callee through
            // sofia/gateway/GW_<profile>/<fmc_number>.
            List<dialplanContextExtensionConditionAction> l_sp_actions = new();
            dialplanContextExtensionCondition l_softphone_calleeIsSp = new()
            {
                field = "${SoftphoneEnabled}",
                expression = "^true$",
                @break = "never",
            };

            if(!string.IsNullOrEmpty((string)Properties["SpExtraSipHeaderFilter"].Value))
            {
                // exclude_outgoing_extra_header passes SpExtraSipHeaderFilter as given, so the
                // softphone leg omits those extra SIP headers.
                l_sp_actions.Add(new dialplanContextExtensionConditionAction() { application = "export", data = "exclude_outgoing_extra_header=" + Properties["SpExtraSipHeaderFilter"].Value});
            }
            // Exporting _redirect as both transfer and redirect context makes a softphone that
            // transfers or redirects the call continue in the redirect context.
            l_sp_actions.Add(new dialplanContextExtensionConditionAction() { application = "export", data="force_transfer_context="+ _redirect });
            l_sp_actions.Add(new dialplanContextExtensionConditionAction() { application = "export", data="sip_redirect_context="+ _redirect });
            l_sp_actions.Add(new dialplanContextExtensionConditionAction() { application = "set", data = "CalleeIsSoftphone=true"});
            // With SpForceCodec, the softphone leg uses the B2BUA profile's inbound codec list,
            // not the gateway's outbound list.
            if ((bool)Properties["SpForceCodec"].Value)
            {
                l_sp_actions.Add(new() { application = "export", data = $"nolocal:absolute_codec_string={Properties["GwB2BuaSetting_inbound-codec-prefs"].Value}" });
            }
            // With STUN, the B-leg includes the external IP. In restrictive NAT mode,
            // CALBEREL_UdpHolePuncher also runs on pre-answer with the B2BUA local IP.
            if (StunEnabled)
            {
                l_sp_actions.Add(new() { application = "export", data = "nolocal:include_external_ip=true" });
                if (IsRestrictiveNatMode)
                {
                    l_sp_actions.Add(new() { application = "export", data = "nolocal:execute_on_pre_answer=" + XccSession.XccCALBERELCommand + " CALBEREL_UdpHolePuncher " + Properties["XccGwB2BuaLocalIP"].Value });
                }
            }

            // With default settings and no privacy, the result is
            // {ignore_early_media=true,sip_h_P-CALBEREL-Private=uuid=${legB_uuid}|${calberel_originator_uuid},origination_uuid=${legB_uuid},media_webrtc=true}${CallTimeout}user/${fmc_number}@<SipB2BuaDomainName>.
            // ${CallTimeout} is expanded per call between the brace block and the endpoint.
            string l_forwarding = "{" + l_sIgnoreEarlyMedia + l_urigination_privacy
                + "sip_h_P-CALBEREL-Private=uuid=${legB_uuid}|${calberel_originator_uuid},origination_uuid=${legB_uuid},media_webrtc=true}${CallTimeout}user/${fmc_number}@" + SipB2BuaDomainName;

            l_sp_actions.Add(new dialplanContextExtensionConditionAction() { application = "log", data = string.Format("INFO [CALBEREL] bridge {0}", l_forwarding) });
            l_sp_actions.Add(new dialplanContextExtensionConditionAction() { application = "bridge", data = l_forwarding });

            l_softphone_calleeIsSp.action = l_sp_actions.ToArray();


            // The non-softphone leg uses l_s_earlymedie instead of l_sIgnoreEarlyMedia. It appends
            // ${callcenterCaller}, which is empty unless the CTI queue-number rule above set it.
            string l_forwarding_legb = "{" + l_s_earlymedie + l_urigination_privacy
                + "origination_uuid=${legB_uuid},variable_calberel_inbound=true${callcenterCaller}}${CallTimeout}sofia/gateway/GW_" + SipProfileName + "/${fmc_number}";

            l_softphone_calleeIsSp.antiaction = new dialplanContextExtensionConditionAntiaction[]
            {
                new dialplanContextExtensionConditionAntiaction()
                {
                    application = "log", data = string.Format("DEBUG [CALBEREL] bridge {0}", l_forwarding_legb)
                },
                new dialplanContextExtensionConditionAntiaction()
                {
                    application = "export", data = string.Format("nolocal:absolute_codec_string={0}", (string)Properties["GwSetting_outbound-codec-prefs"].Value)
                },
                new dialplanContextExtensionConditionAntiaction()
                {
                    application = "bridge", data = l_forwarding_legb
                }
            };
            l_inbn_cond.Add(l_softphone_calleeIsSp);

            // This is queued after the bridge. With continue_on_fail and
            // hangup_after_bridge=false, it runs once the bridge returns, provided a fallback
            // destination was set during hunting. break=on-true then stops the consultation
            // condition below from queuing anything.
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                field = "${CallCenterFallbackFwdDest}",
                expression = "^.+$",
                @break = "on-true",
                action = new dialplanContextExtensionConditionAction[]
                {
                    new() { application = XccSession.XccCALBERELCommand, data = "CALBEREL_CallCenterFallbackForwarding" }
                }
            });

            // Consultation and deflect calls are answered and parked once the bridge returns. All
            // other calls go to CALBEREL_Forwarding with the bare forwarding line and no reason.
            l_inbn_cond.Add(new dialplanContextExtensionCondition()
            {
                field = "${consultation_or_deflect}",
                expression = "^true$",
                @break = "never",
                action = new dialplanContextExtensionConditionAction[]
                {
                    new() { application="answer" },
                    new() { application="park" }
                },
                antiaction = new dialplanContextExtensionConditionAntiaction[]
                {
                    new() { application=XccSession.XccCALBERELCommand, data = l_forwarding_acl }
                }
            });

            l_dp_inbound.condition = l_inbn_cond.ToArray();
            l_dialplanextension.Add(l_dp_inbound);

            //Callback-Route
            dialplanContextExtension l_callback_route = new()
            {
                name = "callcenter_fallback",
                @continue = "true",
                condition = new dialplanContextExtensionCondition[1]
                {
                    new(){ field = "${CallCenterFallbackFwdDest}", expression="^.+$", @break = "on-true",
                        action = new dialplanContextExtensionConditionAction[]
                        {
                            new() { application = XccSession.XccCALBERELCommand, data = "CALBEREL_CallCenterFallbackForwarding" }
                        }
                    }
                }
            };
            // callcenter_fallback is the main context's last extension. It queues
            // CALBEREL_CallCenterFallbackForwarding whenever CallCenterFallbackFwdDest is set when
            // hunting reaches it.
            l_dialplanextension.Add(l_callback_route);

            dialplanContext.Items = l_dialplanextension.ToArray();
            // The extra contexts are built only for the full dialplan. With a_mainContextOnly,
            // only the main context list above is returned.
            if (!a_mainContextOnly)
            {
                // Softphone-originated calls are routed in this context. Test calls go to the
                // _testcall context, and a call to one's own number hears a tone and is hung up.
                // Numbers known to CALBEREL_InternalGateway go to that gateway's context, and
                // everything else is bridged out through GW_<profile>.
                dialplanContext l_context_SP_outbound = new dialplanContext()
                {
                    name = SipProfileName + "_SP_outbound"
                };

                dialplanContextExtension l_plnExtension2 = new()
                {
                    name = "outbound_softphone"
                };

                List<dialplanContextExtensionCondition> l_conditions = new();
                List<dialplanContextExtensionConditionAction> l_actions = new();

                if (StunEnabled)
                {
                    l_actions.Add(new dialplanContextExtensionConditionAction() { application = "set", data = "include_external_ip=true" });
                    if (IsRestrictiveNatMode) //IsRestrictiveNatMode mode must be set to bypasmedia = false
                    {
                        l_actions.Add(new dialplanContextExtensionConditionAction()
                        {
                            application = "set",
                            inline = "true",
                            data = "execute_on_pre_answer=" + XccSession.XccCALBERELCommand + " CALBEREL_UdpHolePuncher " + Properties["XccGwB2BuaLocalIP"].Value
                        });
                    }
                }
                // l_bRingback records that SpRingBack was used, so the bridge prefix and the
                // redirect context pick ignore_early_media=ring_ready and repeat the same ringback
                // actions. Pre-answer for SpBridgeEarlyMediaOutbound takes priority over
                // SpRingBack.
                bool l_bRingback = false;
                if (base.Properties["SpBridgeEarlyMediaOutbound"].GetValue<bool>())
                {
                    l_actions.Add(new dialplanContextExtensionConditionAction()
                    {
                        application = "pre_answer",
                    });
                }
                else if (!string.IsNullOrEmpty((string)Properties["SpRingBack"].Value))
                {
                    l_bRingback = true;
                    l_actions.Add(new dialplanContextExtensionConditionAction()
                    {
                        application = "set",
                        data = "ringback=" + (string)Properties["SpRingBack"].Value
                    });
                    if ((bool)Properties["SpForceRingBack"].Value)
                    {
                        l_actions.Add(new dialplanContextExtensionConditionAction()
                        {
                            application = "set",
                            data = "instant_ringback=true"
                        });
                    }
                }

                // A condition without a field always matches. It is added only when it has actions
                // to carry.
                if (l_actions.Count > 0)
                {
                    l_conditions.Add(new dialplanContextExtensionCondition() { action = l_actions.ToArray() });
                }

                // Matches any two lower-case letters followed by _testcall (de_testcall,
                // en_testcall, ...) and video_record, video_play or video_echo with _testcall. The
                // call is transferred unchanged into <profile>_testcall, and break=on-true ends
                // the extension.
                var l_eOutbound7 = new dialplanContextExtensionCondition()
                {
                    field = "${destination_number}",
                    expression = "^(([a-z]{2})|video_(record|play|echo))_testcall$",
                    @break = "on-true",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                       new dialplanContextExtensionConditionAction()
                       {
                           application="set",
                           data="sip_rh_P-CALBEREL-Private=uuid=${uuid}"
                        },
                       new dialplanContextExtensionConditionAction()
                       {
                           application="transfer",
                           data=string.Format("${{destination_number}} XML {0}_testcall",SipProfileName)
                        }
                   }
                };
                l_conditions.Add(l_eOutbound7);

                // These actions run for every other softphone call. They mark the call as a
                // softphone call and outbound leg, look up internalGateway from the
                // X-calberel-callee-e164 header and isSpDst from destination_number, and export
                // the caller's name and one-number as the B-leg's caller id. The inline sets let
                // the next conditions test these values.
                var l_eOutBoundSpCommon = new dialplanContextExtensionCondition();
                List<dialplanContextExtensionConditionAction> l_spOutActions = new();
                l_spOutActions.Add(new dialplanContextExtensionConditionAction() { inline = "true", application = "set", data = "calberel_is_Softphone_call=true" });
                l_spOutActions.Add(new dialplanContextExtensionConditionAction()
                {
                    inline = "true",
                    application = "set",
                    data = "internalGateway=${" + XccSession.XccCALBERELCommand + "(CALBEREL_InternalGateway ${sip_h_X-calberel-callee-e164})}"
                });
                l_spOutActions.Add(new dialplanContextExtensionConditionAction() { inline = "true", application = "set", data = "outboundSpCallLeg=true" });
                if (!string.IsNullOrEmpty((string)Properties["SpExtraSipHeaderFilter"].Value))
                {
                    l_spOutActions.Add(new dialplanContextExtensionConditionAction() { application = "export", data = "exclude_outgoing_extra_header=" + Properties["SpExtraSipHeaderFilter"].Value });
                }
                l_spOutActions.Add(new dialplanContextExtensionConditionAction() { application = "export", data = "force_transfer_context=" + _redirect });
                l_spOutActions.Add(new dialplanContextExtensionConditionAction() { application = "export", data = "sip_redirect_context=" + _redirect });
                l_spOutActions.Add(new dialplanContextExtensionConditionAction() { application = "export", data = "origination_caller_id_name=${sip_h_X-calberel-callerName}" });
                l_spOutActions.Add(new dialplanContextExtensionConditionAction() { application = "export", data = "origination_caller_id_number=${sip_h_X-calberel-oneNumber}" });
                // The From URI of the next leg keeps the caller's host and port but takes the
                // one-number from the X-calberel-oneNumber header as its user part.
                l_spOutActions.Add(new dialplanContextExtensionConditionAction() { application = "export", data = "sip_from_uri=${sip_h_X-calberel-oneNumber}@${sip_from_host}:${sip_from_port}" });
                l_spOutActions.Add(new dialplanContextExtensionConditionAction() { inline = "true", application = "set", data = "legB_uuid=${create_uuid()}" });
                l_spOutActions.Add(new dialplanContextExtensionConditionAction() { application = "set", data = "continue_on_fail=true" });
                l_spOutActions.Add(new dialplanContextExtensionConditionAction() { application = "set", data = "sip_rh_P-CALBEREL-Private=uuid=${uuid}|${legB_uuid}" });
                l_spOutActions.Add(new dialplanContextExtensionConditionAction()
                {
                    inline = "true",
                    application = "set",
                    data = "isSpDst=${" + XccSession.XccCALBERELCommand + "(CALBEREL_CallSoftphoneDestination ${destination_number})}"
                });
                l_eOutBoundSpCommon.action = l_spOutActions.ToArray();
                l_conditions.Add(l_eOutBoundSpCommon);

                // A softphone that dials its own sip_from_user waits one second, hears three tones
                // and is hung up. break=on-true keeps the routing conditions below from queuing
                // anything.
                var l_eOutBoundSelfCall = new dialplanContextExtensionCondition()
                {
                    field = "${destination_number}",
                    expression = "^${sip_from_user}$",
                    @break = "on-true",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { application="log", data="INFO [CALBEREL] Caller ${sip_from_user} try to call ${destination_number}!" },
                        new() { application="sleep", data="1000" },
                        new() { application="playback", data="tone_stream://%(480,480,425);loops=3" },
                        new() { application="hangup" }
                    }
                };
                l_conditions.Add(l_eOutBoundSelfCall);

                // A destination that is not a softphone gets routed_internal=true exported to the
                // B-leg only, through nolocal:.
                var l_eOutBoundRoutedInternal = new dialplanContextExtensionCondition()
                {
                    field = "${isSpDst}",
                    expression = "^false$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { application="export", data="nolocal:routed_internal=true" }
                    }
                };
                l_conditions.Add(l_eOutBoundRoutedInternal);

                // For a known internal gateway, the call is transferred with the E.164 callee
                // number into the context named by internalGateway, with legB_uuid exported as the
                // next leg's uuid. Otherwise the anti-actions bridge out through GW_<profile> and
                // then run CALBEREL_AfterHangup.
                var l_eOutBoundGateway = new dialplanContextExtensionCondition()
                {
                    field = "${internalGateway}",
                    expression = "^(.+)$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { application="export", data="nolocal:CallerIsSoftphone=true" },
                        new() { application="export", data="nolocal:origination_uuid=${legB_uuid}" },
                        new() { application="transfer", data="${sip_h_X-calberel-callee-e164} XML ${internalGateway}" }
                    }
                };

                // With early media outbound, the data is
                // {ignore_early_media=false,origination_uuid=${legB_uuid}}sofia/gateway/GW_<profile>/${destination_number}.
                // With SpRingBack the flag is ring_ready, and otherwise it is true.
                StringBuilder l_spBridge = new StringBuilder();
                l_spBridge.Append("{");
                if (base.Properties["SpBridgeEarlyMediaOutbound"].GetValue<bool>())
                {
                    l_spBridge.Append("ignore_early_media=false,");
                }
                else if (l_bRingback)
                {
                    l_spBridge.Append("ignore_early_media=ring_ready,");
                }
                else
                {
                    l_spBridge.Append("ignore_early_media=true,");
                }
                l_spBridge.Append("origination_uuid=${legB_uuid}}");
                l_spBridge.AppendFormat("sofia/gateway/GW_{0}/${{destination_number}}", SipProfileName);
                string l_spBridgeData = l_spBridge.ToString();

                List<dialplanContextExtensionConditionAntiaction> l_spOutAntiActions = new();
                l_spOutAntiActions.Add(new dialplanContextExtensionConditionAntiaction()
                {
                    application = "export",
                    data = string.Format("nolocal:absolute_codec_string={0}", (string)Properties["GwSetting_outbound-codec-prefs"].Value)
                });
                // The jitter-buffer anti-actions, when enabled and returned, are placed between
                // the codec export and the bridge.
                if ((bool)Properties["EnableJitterBuffer"].Value)
                {
                    List<dialplanContextExtensionConditionAntiaction> l_jitterAntiActions = JitterBufferDialplanConditionAntiActions(true);
                    if (l_jitterAntiActions != null)
                    {
                        l_spOutAntiActions.AddRange(l_jitterAntiActions);
                    }
                }
                l_spOutAntiActions.Add(new dialplanContextExtensionConditionAntiaction() { application = "log", data = string.Format("DEBUG [CALBEREL] bridge {0}", l_spBridgeData) });
                l_spOutAntiActions.Add(new dialplanContextExtensionConditionAntiaction() { application = "bridge", data = l_spBridgeData });
                // CALBEREL_AfterHangup runs after the bridge returns; continue_on_fail, set above,
                // lets it run after a failed bridge too.
                l_spOutAntiActions.Add(new dialplanContextExtensionConditionAntiaction() { application = XccSession.XccCALBERELCommand, data = "CALBEREL_AfterHangup" });
                l_eOutBoundGateway.antiaction = l_spOutAntiActions.ToArray();
                l_conditions.Add(l_eOutBoundGateway);

                l_plnExtension2.condition = l_conditions.ToArray();
                l_context_SP_outbound.Items = new dialplanContextExtension[1] { l_plnExtension2 };

                // Calls exported with force_transfer_context or sip_redirect_context set to
                // _redirect continue here. The context re-resolves the dialled number and either
                // transfers it to an internal gateway or bridges it out.
                dialplanContext l_context_redirect = new()
                {
                    name = _redirect,
                };

                dialplanContextExtension l_eRedirect = new()
                {
                    name = "redirect"
                };
                List<dialplanContextExtensionCondition> l_conditions_redirect = new();

                // A call-center callback leg, whose channel is loopback/<number>-b and which has a
                // member session, parks that member session. It then transfers the session with
                // the dialled number into this redirect context; $1 is the member session uuid
                // captured by the second regex, and break=on-true ends the extension.
                var l_callback_condition = new dialplanContextExtensionCondition() { @break = "on-true", regex1 = "all", regex = new dialplanContextExtensionConditionRegex[] {
                           new dialplanContextExtensionConditionRegex(){ field = "${channel_name}", expression="^loopback/[+]?[0-9]+-b$" },
                           new dialplanContextExtensionConditionRegex(){ field = "${cc_member_session_uuid}", expression="^(.+)$" }
                       }
                };

                List<dialplanContextExtensionConditionAction> l_cbl_actions = new();
                l_cbl_actions.Add(new dialplanContextExtensionConditionAction() { application = "log", data = "INFO [CALBEREL] ${channel_name} - ${cc_member_session_uuid}" });
                l_cbl_actions.Add(new() { inline = "true", application = "set", data = $"api_result=${{uuid_park($1)}}" });
                l_cbl_actions.Add(new() { application = "log", data = $"DEBUG [CALBEREL] uuid_park result=${{api_result}}!" });
                l_cbl_actions.Add(new() { inline = "true", application = "set", data = $"api_result=${{uuid_transfer($1 ${{destination_number}} XML {SipProfileName}_redirect)}}" });
                l_cbl_actions.Add(new() { application = "log", data = $"DEBUG [CALBEREL] uuid_transfer result=${{api_result}}!" });
                l_callback_condition.action = l_cbl_actions.ToArray();
                l_conditions_redirect.Add(l_callback_condition);

                var l_eRedirect2 = new dialplanContextExtensionCondition()
                {
                    field = "common",
                };

                List<dialplanContextExtensionConditionAction> l_eRedirect2Action = new();

                // toE164 is the dialled number normalised by CALBEREL_CnoService as an outbound
                // callee. The gateway and softphone lookups below use it instead of the raw
                // destination_number.
                l_eRedirect2Action.Add(new dialplanContextExtensionConditionAction()
                {
                    inline = "true",
                    application = "set",
                    data = "toE164=${" + XccSession.XccCALBERELCommand + "(CALBEREL_CnoService profile:|" + SipProfileName + "]|[number:|${destination_number}]|[numberrole:|callee]|[direction:|outbound)}"
                });

                l_eRedirect2Action.Add(new dialplanContextExtensionConditionAction()
                {
                    inline = "true",
                    application = "set",
                    data = "internalGateway=${" + XccSession.XccCALBERELCommand + "(CALBEREL_InternalGateway ${toE164})}"
                });

                l_eRedirect2Action.Add(new dialplanContextExtensionConditionAction()
                {
                    inline = "true",
                    application = "set",
                    data = "isSpDst=${" + XccSession.XccCALBERELCommand + "(CALBEREL_CallSoftphoneDestination ${toE164})}"
                });

                // Empty redirecting header before transfer to next hop
                l_eRedirect2Action.Add(new() { application = "set", data = "calberel_redirecting_id=" });

                // Early-media and ringback handling follows the same priority as the softphone
                // outbound context: pre_answer first, then SpRingBack with optional instant
                // ringback.
                if ((bool)Properties["SpBridgeEarlyMediaOutbound"].GetValue<bool>())
                {
                    l_eRedirect2Action.Add(new dialplanContextExtensionConditionAction()
                    {
                        application = "pre_answer",
                    });
                }
                else if (l_bRingback)
                {
                    l_eRedirect2Action.Add(new dialplanContextExtensionConditionAction() { application = "set", data = string.Format("ringback={0}", (string)Properties["SpRingBack"].Value) });
                    if ((bool)Properties["SpForceRingBack"].Value)
                    {
                        l_eRedirect2Action.Add(new dialplanContextExtensionConditionAction() { application = "set", data = string.Format("instant_ringback=true") });

                    }
                }

                // Unlike the inbound route, redirected calls hang up once the bridge ends.
                // continue_on_fail still lets queued actions run after a failed bridge.
                l_eRedirect2Action.Add(new dialplanContextExtensionConditionAction() { application = "set", data = "continue_on_fail=true" });
                l_eRedirect2Action.Add(new dialplanContextExtensionConditionAction() { application = "set", data = "hangup_after_bridge=true" });
                // Each redirect gets a fresh legB_uuid, exported as the next leg's
                // origination_uuid and in its P-CALBEREL-Private header together with this
                // channel's uuid.
                l_eRedirect2Action.Add(new dialplanContextExtensionConditionAction() { application = "export", data = "legB_uuid=${create_uuid()}" });
                l_eRedirect2Action.Add(new dialplanContextExtensionConditionAction() { application = "export", data = "origination_uuid=${legB_uuid}" });
                l_eRedirect2Action.Add(new dialplanContextExtensionConditionAction() { application = "export", data = "sip_h_P-CALBEREL-Private=uuid=${legB_uuid}|${uuid}" });
                l_eRedirect2.action = l_eRedirect2Action.ToArray();

                l_conditions_redirect.Add(l_eRedirect2);

                // For AnyDevice calls, the redirected call shows the callee's one-number and name
                // as its caller id.
                var l_able_templates = new dialplanContextExtensionCondition() { field = "${calberel_is_AnyDevice_call}", expression = "^true$", @break = "never" };
                l_able_templates.action = new dialplanContextExtensionConditionAction[]
                {
                    new() { application = "log", data = "INFO [CALBEREL] change caller number to ${calberel_calleeOneNumber}" },
                    new() { application = "set", data = "effective_caller_id_number=${calberel_calleeOneNumber}" },
                    new() { application = "set", data = "effective_caller_id_name=${calberel_calleeName}" },
                };
                l_conditions_redirect.Add(l_able_templates);

                // routed_internal=true is exported to the B-leg only when the destination is not a
                // softphone and an internal gateway was found.
                var l_eOutBound8 = new dialplanContextExtensionCondition()
                {
                    regex1 = "all",
                    @break = "never",
                    regex = new dialplanContextExtensionConditionRegex[] {
						new dialplanContextExtensionConditionRegex() { field = "${isSpDst}", expression="^false$" },
						new dialplanContextExtensionConditionRegex() { field = "${internalGateway}", expression="^.+$" }
					},
                    action = new dialplanContextExtensionConditionAction[]
                    {
                       new dialplanContextExtensionConditionAction()
                       {
                           application="export",
                           data="nolocal:routed_internal=true"
                       }
                    }
                };
                l_conditions_redirect.Add(l_eOutBound8);

                // With XccBlindTransferRingbackEnabled, a redirect to a softphone destination
                // whose endpoint_disposition is ANSWER logs the change and sets the early ringback
                // sound as ringback.
                if ((bool)Properties["XccBlindTransferRingbackEnabled"].Value)
                {
                    l_conditions_redirect.Add(new dialplanContextExtensionCondition
                    {
                        regex = new dialplanContextExtensionConditionRegex[]
                        {
                            new() { field = "${isSpDst}", expression="^true$" },
                            new() { field = "${endpoint_disposition}", expression="^ANSWER$" }
                        },
                        action = new dialplanContextExtensionConditionAction[]
                        {
                            new() { application = "log", data="INFO [CALBEREL] Set ringback sound."},
                            new() { application = "set", data="ringback=" + (string)Properties["XccSipEarlyRingBackSound"].Value }
                        }
                    });
                }

                // The anti-action list repeats the early-media choice, because the anti-actions
                // run instead of the actions above when no internal gateway matched.
                List<dialplanContextExtensionConditionAntiaction> l_redirectAntiActions = new();
                if ((bool)Properties["SpBridgeEarlyMediaOutbound"].GetValue<bool>())
                {
                    l_redirectAntiActions.Add(new dialplanContextExtensionConditionAntiaction() { application = "pre_answer" });
                }
                else if (l_bRingback)
                {
                    l_redirectAntiActions.Add(new dialplanContextExtensionConditionAntiaction() { application = "set", data = string.Format("ringback={0}", (string)Properties["SpRingBack"].Value) });
                    if ((bool)Properties["SpForceRingBack"].Value)
                    {
                        l_redirectAntiActions.Add(new dialplanContextExtensionConditionAntiaction() { application = "set", data = "instant_ringback=true" });
                    }
                }
                // The bridge data is taken from the softphone outbound bridge, so redirects use
                // the same early-media flag, origination_uuid and GW_<profile> endpoint with
                // destination_number as the target.
                string l_redirectBridgeData = l_spBridgeData.Replace("sip_h_X-calberel-callee-e164", "destination_number");
                l_redirectAntiActions.Add(new dialplanContextExtensionConditionAntiaction() { application = "log", data = string.Format("DEBUG [CALBEREL] bridge {0}", l_redirectBridgeData) });
                l_redirectAntiActions.Add(new dialplanContextExtensionConditionAntiaction() { application = "export", data = "nolocal:absolute_codec_string=" + (string)Properties["GwSetting_outbound-codec-prefs"].Value });
                l_redirectAntiActions.Add(new dialplanContextExtensionConditionAntiaction() { application = "bridge", data = l_redirectBridgeData });

                // An internal gateway gets the toE164 number transferred into its context.
                // Otherwise the call is bridged out through GW_<profile> with the outbound codec
                // list.
                l_conditions_redirect.Add(new dialplanContextExtensionCondition()
                {
                    field = "${internalGateway}",
                    expression = "^(.+)$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { application= "transfer", data="${toE164} XML ${internalGateway}"}
                    },
                    antiaction = l_redirectAntiActions.ToArray()
                });
                l_eRedirect.condition = l_conditions_redirect.ToArray();
                l_context_redirect.Items = new dialplanContextExtension[1] { l_eRedirect };

                // The test-call context serves the destinations matched in the softphone outbound
                // context: video echo, play and record, and audio test calls in four languages.
                dialplanContext l_dp_outbound_testcall = new()
                {
                    name = $"{SipProfileName}_testcall"
                };
                dialplanContextExtension l_dp_outbound_testcall0 = new() { name = "testcall" };

                // The video echo test pre-answers, plays a 1500 ms tone pattern, answers and
                // echoes the caller's media back. break=on-true ends the extension.
                var l_uv_test_call = new dialplanContextExtensionCondition()
                {
                    field = "${destination_number}",
                    expression = "^video_echo_testcall$",
                    @break = "on-true",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { application = "pre_answer" },
                        new() { application = "playback", data="tone_stream://L=3;%(1500,3000,425)" },
                        new() { application = "answer" },
                        new() { application = "echo" }
                    }
                };

                // Video play replays
                // recordings/<SipProfileB2BuaName>_<caller_id_number>_videotest.fsv, the same path
                // the video record test below writes to.
                var l_uv_play_call = new dialplanContextExtensionCondition()
                {
                    field = "${destination_number}",
                    expression = "^video_play_testcall$",
                    @break = "on-true",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new dialplanContextExtensionConditionAction() { application = "answer" },
                        new dialplanContextExtensionConditionAction()
                        {
                            application = "play_fsv", data = "recordings/" + SipProfileB2BuaName + "_${caller_id_number}" + "_videotest.fsv"
                        }
                    }
                };
                // Video record answers and records the caller's video into the file that the play
                // test reads.
                var l_uv_record_call = new dialplanContextExtensionCondition()
                {
                    field = "${destination_number}",
                    expression = "^video_record_testcall$",
                    @break = "on-true",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { application="answer" },
                        new dialplanContextExtensionConditionAction()
                        {
                            application="record_fsv",
                            data=string.Format("recordings/{0}_{1}_videotest.fsv", SipProfileB2BuaName, "${caller_id_number}")
                        }
                    }
                };

                // The language conditions use break=never and set lang_path inline. For
                // de_testcall, the first prompt of the audio test resolves to
                // de/de/callie/testcall/start_testcall.wav.
                var l_audio_test_DE = new dialplanContextExtensionCondition()
                {
                    field = "${destination_number}",
                    expression = "^de_testcall$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[] {
						new dialplanContextExtensionConditionAction() { inline = "true", application="set", data="lang_path=de/de/callie/testcall/" }
					}
                };
                var l_audio_test_EN = new dialplanContextExtensionCondition()
                {
                    field = "${destination_number}",
                    expression = "^en_testcall$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[] {
						new dialplanContextExtensionConditionAction() { inline = "true", application="set", data="lang_path=en/gb/callie/testcall/" }
					}
                };
                var l_audio_test_FR = new dialplanContextExtensionCondition()
                {
                    field = "${destination_number}",
                    expression = "^fr_testcall$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[] {
						new dialplanContextExtensionConditionAction() { inline = "true", application="set", data="lang_path=fr/fr/callie/testcall/" }
					}
                };
                var l_audio_test_IT = new dialplanContextExtensionCondition()
                {
                    field = "${destination_number}",
                    expression = "^it_testcall$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[] {
						new dialplanContextExtensionConditionAction() { inline = "true", application="set", data="lang_path=it/it/callie/testcall/" }
					}
                };
                // When the call carries X-calberel-recordPath, uuid_record starts recording the
                // whole call into <path>/<profile>_<caller_id_number>_testcall.wav. The result is
                // stored in apiresult.
                var l_record_path = new dialplanContextExtensionCondition()
                {
                    field = "${sip_h_X-calberel-recordPath}",
                    expression = "^.+$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new dialplanContextExtensionConditionAction() { application="set", data=$"apiresult=${{uuid_record ${{uuid}} start '${{sip_h_X-calberel-recordPath}}/{SipProfileName}_${{caller_id_number}}_testcall.wav'}}"}
                     }
                };

                // The audio test always runs. It answers, allows # to stop playback, plays the
                // intro and a tone, records up to 10 seconds, plays the recording back, then
                // deletes it through bgapi CALBEREL_RemoveFile. On Windows the path is under
                // sounds/; elsewhere it is /usr/share/freeswitch/sounds/. Closing prompt, tones
                // and hangup follow.
                var l_test_call = new dialplanContextExtensionCondition()
                {
                    action = new dialplanContextExtensionConditionAction[]
                   {
                       new() { application="sleep", data="1000" },
                       new() { application="answer" },
                       new() { application="set", data="playback_terminators=#" },
                       new() { application="sleep", data="1000" },
                       new() { application="playback", data="${lang_path}start_testcall.wav" },
                       new() { application="playback", data="tone_stream://%(200,0,500,600,700)" },
                       new dialplanContextExtensionConditionAction()
                       {
                           application="record", data=SipProfileName + "_${caller_id_number}_testcall.wav" + " 10"
                       },
                       new() { application="playback", data="${lang_path}playback_testcall.wav" },
                       new dialplanContextExtensionConditionAction()
                       {
                           application="playback", data=SipProfileName + "_${caller_id_number}_testcall.wav"
                       },
                       new dialplanContextExtensionConditionAction()
                       {
                           application="set", data= XccSession.IsWindowsOs ?
                            string.Format("apiresult=${{bgapi({1} CALBEREL_RemoveFile sounds/{0}_${{caller_id_number}}_testcall.wav)}}", SipProfileName, XccSession.XccCALBERELCommand)
                          : string.Format("apiresult=${{bgapi({1} CALBEREL_RemoveFile /usr/share/freeswitch/sounds/{0}_${{caller_id_number}}_testcall.wav)}}", SipProfileName, XccSession.XccCALBERELCommand)
                       },
                       new() { application="playback", data="${lang_path}end_testcall.wav" },
                       new() { application="playback", data="tone_stream://%(480,480,425);loops=3" },
                       new() { application="hangup" }
                   }
                };

                l_dp_outbound_testcall0.condition = new dialplanContextExtensionCondition[]
                    {
                       l_uv_test_call,
                       l_uv_play_call,
                       l_uv_record_call,
                       l_audio_test_DE,
                       l_audio_test_EN,
                       l_audio_test_FR,
                       l_audio_test_IT,
                       l_record_path,
                       l_test_call
                    };

                l_dp_outbound_testcall.Items = new dialplanContextExtension[1]
                {
                    l_dp_outbound_testcall0
                };

                // B-legs of AnyDevice calls enter this context. The *_leg_b variables
                // (destination, uuid, caller number and name) are read as set on the channel, and
                // an internal gateway route takes the call back into the main context.
                dialplanContext l_dp_outbound_anyDevice = new dialplanContext()
                {
                    name = SipProfileName + "_AnyDevice_outbound"
                };

                dialplanContextExtension l_dp_outbound_anyDevice0 = new dialplanContextExtension()
                {
                    name = "outbound_anydevice"
                };

                // The fieldless first condition always runs. It sets isSpDst, internalGateway and
                // legB_uuid inline from e164_dest_leg_b and origination_uuid_leg_b, so the later
                // conditions can test them.
                var l_anydevice_destination = new dialplanContextExtensionCondition()
                {
                    action = new dialplanContextExtensionConditionAction[] {
                        new() { application = "log", data = "INFO [CALBEREL] in dialplan " + SipProfileName + "_AnyDevice_outbound" },
                        new() { application = "set", inline = "true", data = "isSpDst=${" + XccSession.XccCALBERELCommand + "(CALBEREL_CallSoftphoneDestination ${e164_dest_leg_b})}" },
                        new() { inline = "true", application="set", data="internalGateway=${"+XccSession.XccCALBERELCommand+"(CALBEREL_InternalGateway ${e164_dest_leg_b})}" },
                        new() { inline = "true", application="set", data="legB_uuid=${origination_uuid_leg_b}" },
                        new() { application = "log", data = "INFO [CALBEREL] internalGateway: ${internalGateway}" }
                    }
                };

                // A set fmcNo is exported to the other leg as calberel_fmc_no_other_leg and kept
                // on this leg as calberel_fmc_no_own_leg.
                var l_anydevice_fmc_no_own_leg = new dialplanContextExtensionCondition()
                {
                    field = "${fmcNo}",
                    expression = "^.+$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { application="export", data="nolocal:calberel_fmc_no_other_leg=${fmcNo}" },
                        new() { application="set", data="calberel_fmc_no_own_leg=${fmcNo}" }
                    }
                };

                var l_is_anydevice_soft_call = new dialplanContextExtensionCondition()
                {
                    field = "${isSpDst}",
                    expression = "^false$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                       new dialplanContextExtensionConditionAction()
                       {
                           application="export",
                           data="nolocal:routed_internal=true"
                       }
                    }
                };
                // An internal gateway route sets anydevice_outbound_routed_internal inline and
                // transfers e164_dest_leg_b into that gateway's context with the leg_b uuid and
                // caller id exported. The main context's common extension then takes fromTmp from
                // origination_caller_id_number_leg_b.
                var l_cross_anydevice = new dialplanContextExtensionCondition()
                {
                    field = "${internalGateway}",
                    expression = "^(.+)$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { inline = "true", application="set", data="anydevice_outbound_routed_internal=true" },
						new() { inline = "true", application="set", data="routed_internal=true" },
                        new() { application = "export", data="origination_uuid=${origination_uuid_leg_b}" },
                        new() { application = "export", data="origination_caller_id_name=${origination_caller_id_name_leg_b}" },
                        new() { application = "export", data="origination_caller_id_number=${origination_caller_id_number_leg_b}" },
                        new() { application="transfer", data="${e164_dest_leg_b} XML ${internalGateway}" }
                    }
                };

                // case hold_destination is set to a phonenumber -> consultate call with anydevice
                var l_is_anyDevice_consultation_or_deflect = new dialplanContextExtensionCondition()
                {
                    field = "${e164_dest_leg_b}",
                    expression = "^(.+)$",
                    @break = "on-true",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { inline="true", application = "set", data="continue_on_fail=true" },
                        new() { application = "bridge", data="{origination_uuid=${origination_uuid_leg_b},origination_caller_id_number=${origination_caller_id_number_leg_b},origination_caller_id_name=${origination_caller_id_name_leg_b},hold_hangup_xfer_exten=beep:XML:default}sofia/gateway/GW_" + SipProfileName + "/${destination_number}" },
                        new() { application = XccSession.XccCALBERELCommand, data= "CALBEREL_AfterHangup" }
                    }
                };
                // Order matters here: lookups first, then the fmc numbers, routed_internal and the
                // internal-gateway transfer. Last comes the bridge through GW_<profile>, which
                // applies to any non-empty e164_dest_leg_b and is followed by
                // CALBEREL_AfterHangup.
                l_dp_outbound_anyDevice0.condition = new dialplanContextExtensionCondition[]
                    {
                        l_anydevice_destination,
                        l_anydevice_fmc_no_own_leg,
                        l_is_anydevice_soft_call,
                        l_cross_anydevice,
                        l_is_anyDevice_consultation_or_deflect
                    };
                l_dp_outbound_anyDevice.Items = new dialplanContextExtension[]
                {
                    l_dp_outbound_anyDevice0
                };

                // Deflect and consultation bridges go through this context. It resolves the
                // variable destination and routes it to an internal gateway, or bridges to
                // calberel_dial_to.
                dialplanContext l_dp_conference = new()
                {
                    name = SipProfileName + "_DoDeflectBridge",
                };

                dialplanContextExtension l_dp_conference0 = new()
                {
                    name = "doDeflectBridge",
                };

                // consultation_or_deflect=true is set inline. In the main context, a call carrying
                // it keeps hangup_after_bridge=false and is answered and parked instead of
                // forwarded. The destination is normalised as an outbound callee, and the
                // Diversion header is cleared for the next legs.
                dialplanContextExtensionCondition l_eCd0 = new()
                {
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { inline="true", application="set", data="consultation_or_deflect=true" },
                        new() { inline="true", application="set", data="toE164=${" + XccSession.XccCALBERELCommand + "(CALBEREL_CnoService profile:|" + SipProfileName + "]|[number:|${destination}]|[numberrole:|callee]|[direction:|outbound)}" },
                        new() { inline="true", application="set", data="internalGateway=${" + XccSession.XccCALBERELCommand + "(CALBEREL_InternalGateway ${toE164})}" },
                        new() { inline="true", application="set", data="isSpDst=${" + XccSession.XccCALBERELCommand + "(CALBEREL_CallSoftphoneDestination ${toE164})}" },
                        new() { application="export", data="sip_h_Diversion=" }
                    }
                };

                dialplanContextExtensionCondition l_eCd1 = new()
                {
                    field = "${isSpDst}",
                    expression = "^false$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                       new dialplanContextExtensionConditionAction()
                       {
                           application="export",
                           data="nolocal:routed_internal=true"
                        }
                    }
                };

                // For softphone outbound legs, the consultation flag is cleared again and a fresh
                // legB_uuid is exported to the next leg.
                dialplanContextExtensionCondition l_eCd2 = new()
                {
                    field = "${outboundSpCallLeg}",
                    expression = "^true$",
                    @break = "never",
                    action = new dialplanContextExtensionConditionAction[] {
						new() { inline="true", application="set", data="consultation_or_deflect="},
						new() { inline="true", application="set", data="legB_uuid=${create_uuid()}" },
						new() { application="export", data="nolocal:origination_uuid=${legB_uuid}" }
					}
                };
                // For an internal gateway, destination_number is exported as destination and the
                // call is transferred into that gateway's context. break=on-true keeps the
                // consultation bridge below from being queued.
                dialplanContextExtensionCondition l_eOutBound9 = new()
                {
                    field = "${internalGateway}",
                    expression = "^(.+)$",
                    @break = "on-true",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { application="export", data="destination_number=${destination}" },
                        new() { application="transfer", data="${destination} XML ${internalGateway}" },
                    }
                };
                // case is consultation call
                dialplanContextExtensionCondition l_eCd3 = new()
                {
                    field = "${calberel_dial_to}",
                    expression = "^(.+)$",
                    action = new dialplanContextExtensionConditionAction[]
                    {
                        new() { application="answer" },
                        new() { application="set", data="hold_hangup_xfer_exten=" },
						new() { application="export", data="nolocal:absolute_codec_string=" + (string)Properties["GwSetting_outbound-codec-prefs"].Value },
						new() { application="bridge", data="$1" }
					}
                };

                // The last condition answers, clears hold_hangup_xfer_exten and bridges to the
                // whole calberel_dial_to value captured as $1, using the outbound codec list.
                l_dp_conference0.condition = new dialplanContextExtensionCondition[]
                {
                      l_eCd0, l_eCd1, l_eCd2, l_eOutBound9, l_eCd3
                };
                l_dp_conference.Items = new dialplanContextExtension[]
                {
                    l_dp_conference0
                };

                // The main context comes first, followed by the contexts it and its exported
                // variables refer to by name.
                l_dialplan.Items = new dialplanContext[] {
                    dialplanContext, l_context_SP_outbound, l_context_redirect, l_dp_outbound_testcall, l_dp_outbound_anyDevice, l_dp_conference
                };
            }
            else
            {
                l_dialplan.Items = new dialplanContext[] {
                    dialplanContext
                };
            }
            // The tree is returned unserialized. Serializing it yields an include root with one
            // context element per entry.
            return l_dialplan;
        }
    }
}
