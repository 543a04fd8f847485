/*
 * Builds a gateway PBX's FreeSWITCH configuration from its Properties collection and sends it
 * through XccSession.LegControl, either as configuration XML or as database messages.
 * InitGatewayConfig turns prefixed property entries into the sofia profile and gateway objects
 * held in fields. WriteConfiguration writes the gateway profile, dialplan, directory and ACL, each
 * only when its overwrite flag allows, and then sends the Cno number-format data.
 * DeleteConfiguration removes the gateway and the database entries again. Test-call numbers are
 * parsed from one property into a concurrent dictionary and later matched by number suffix.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.CnoDataHelper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.InternalNumberHelper;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsGatewayPbx
    {
        /// <summary>
        /// Runs the write steps in a fixed order: profile, dialplan, B2Bua directory and ACL, then
        /// Cno data. A failed step is only logged and never stops the later steps.
        /// ConfigWrittenCompleted is cleared first, and nothing in this method sets it again.
        /// </summary>
        private void WriteConfiguration()
        {
            Log.Write(Log.FileInfo("WriteConfiguration", LogPath), Log.Prio.Debug, "Start WriteConfiguration!");
            ConfigWrittenCompleted = false;
            if (OverwriteProfile)
            {
                string server, user, passwd, _params;
                // The gateway's connection strings come from GetProfileConfigurationString, and
                // the XccGwCnoGuid property is passed along as the extra cnoID parameter; that
                // property must hold a string, or the cast throws.
                GetProfileConfigurationString(out server, out user, out passwd, out _params);
                Dictionary<string, string> additionalConfigurationParameters = new Dictionary<string, string> { { "cnoID", (String)Properties["XccGwCnoGuid"].Value } };

                if (XccSession.LegControl.SetSofiaGateway(SipProfileName, server, user, passwd, _params, additionalConfigurationParameters))
                {
                    Log.Write(Log.FileInfo("WriteConfiguration", LogPath), Log.Prio.Debug, "Success writing gateway profile(s)");
                }
                else
                {
                    Log.Write(Log.FileInfo("WriteConfiguration", LogPath), Log.Prio.Error, "Error writing gateway profile(s)");
                }
            }
            else
            {
                Log.Write(Log.FileInfo("WriteConfiguration", LogPath), Log.Prio.Debug, "Overwriting gateway profiles is disabled, step omitted.");
            }
            if (OverwriteDialplan)
            {
                // WriteDialplan also rewrites the internal number map before it sends the dialplan
                // XML.
                WriteDialplan();
            }
            else
            {
                Log.Write(Log.FileInfo("WriteConfiguration", LogPath), Log.Prio.Debug, "Overwriting dialplans is disabled, step omitted.");
            }
            // The directory and the ACL are only written for a B2Bua gateway, and each one still
            // needs its own overwrite flag.
            if (B2BuaEnabled)
            {
                if (OverwriteDirectory)
                {
                    domain domain = GetDirectory();
                    string wd = GetConfigXmlString(domain);
                    if (XccSession.LegControl.SetConfigXml(wd, enumConfigurationType.Directory))
                    {
                        Log.Write(Log.FileInfo("WriteConfiguration", LogPath), Log.Prio.Debug, "Success writing directory");
                    }
                    else
                    {
                        Log.Write(Log.FileInfo("WriteConfiguration", LogPath), Log.Prio.Error, "Error writing directory");
                    }
                }
                if (OverwriteACL)
                {
                    WriteAcl();
                }
            }
            else
            {
                Log.Write(Log.FileInfo("WriteConfiguration", LogPath), Log.Prio.Debug, "B2Bua is disabled, overwriting directory and acl omitted.");
            }
            // The type pattern also rejects null, so the Cno step is skipped unless the service
            // class is a CnoServiceClass.
            if (GwCnoServiceClass is CnoServiceClass cnoService)
            {
                string t;
                // The property value is assigned inside the condition; GlobalFollowMeNumberE164
                // keeps its previous value when the property is empty.
                if (!string.IsNullOrEmpty(t = (String)Properties["XccGlobalFmcExt"].Value))
                {
                    GlobalFollowMeNumberE164 = cnoService.DisplayToDisplayFmt(t);
                }
                // Collects extra settings as semicolon-terminated key=value pairs; for example,
                // prefix "0" with only the inbound flag set gives
                // "externalDialPrefix=0;stripExtDialPrefixInbound=true;".
                var cnoAdditionalParameter = new StringBuilder();
                if (!string.IsNullOrEmpty(cnoService.ExternalDialPrefix))
                {
                    cnoAdditionalParameter.AppendFormat("externalDialPrefix={0};", cnoService.ExternalDialPrefix);
                }
                if ((cnoService.Flags & XdDispMisc.XdDispMiscFlags.FLAG_STRIP_EXTDIALPREFIX_INBOUND) != 0)
                {
                    cnoAdditionalParameter.Append("stripExtDialPrefixInbound=true;");
                }
                if ((cnoService.Flags & XdDispMisc.XdDispMiscFlags.FLAG_STRIP_EXTDIALPREFIX_OUTBOUND) != 0)
                {
                    cnoAdditionalParameter.Append("stripExtDialPrefixOutbound=true;");
                }
                // Only a two-dimensional string array is converted, and the key is left out
                // entirely when the helper cannot turn it into a string.
                if (cnoService.RegExpPhoneToDisplay != null && cnoService.RegExpPhoneToDisplay is String[,] phoneToDisplay)
                {
                    if (CnoDataHelper.TryCnoRegExpReplacerToString(phoneToDisplay, out string phoneToDisplayString))
                    {
                        cnoAdditionalParameter.AppendFormat("regExpPhoneToDisplay={0};", phoneToDisplayString);
                    }
                }
                if (cnoService.RegExpDisplayToDisplay != null && cnoService.RegExpDisplayToDisplay is String[,] displayToDisplay)
                {
                    if (CnoDataHelper.TryCnoRegExpReplacerToString(displayToDisplay, out string displayToDisplayString))
                    {
                        cnoAdditionalParameter.AppendFormat("regExpDisplayToDisplay={0};", displayToDisplayString);
                    }
                }
                // All Cno values go into one database command keyed by SipProfileName; when the
                // helper returns null, nothing is sent.
                dbApiCmd dbCmd = CnoDataHelper.GetCommandObjectSetCnoData(SipProfileName, cnoService.AreaCode, cnoService.CountryCode, cnoService.HomeNumber, (uint)cnoService.InternalCnoLength, cnoService.InternationalDialPrefix, cnoService.LongDistanceDialPrefix, cnoAdditionalParameter.ToString());
                if (dbCmd != null)
                {
                    XccSession.LegControl.SendCalberelDbMessage(dbCmd);
                }
            }
        }

        /// <summary>
        /// Gathers the internal numbers from the parsed conference dial-in data (Item2) and
        /// call-center dial-in data (Item3) into one list and sends it as a map for this profile.
        /// Duplicates are kept, and an empty list is still passed to the helper.
        /// </summary>
        private void WriteInternalNumberMap()
        {
            var internalNumbers = new List<string>();
            m_conferenceDialInDataParsed.ForEach(x =>
            {
                if (string.IsNullOrEmpty(x.Item2))
                {
                    // Returning from the lambda skips only this entry, not the rest of the
                    // ForEach.
                    return;
                }
                internalNumbers.Add(x.Item2);
            });
            m_callCenterDialInDataParsed.ForEach(x =>
            {
                if (string.IsNullOrEmpty(x.Item3))
                {
                    return;
                }
                internalNumbers.Add(x.Item3);
            });
            dbApiCmd dbCmd = InternalNumberHelper.GetCommandObjectSetInternalNumberMap(internalNumbers, SipProfileName);
            if (dbCmd != null)
            {
                XccSession.LegControl.SendCalberelDbMessage(dbCmd);
            }
        }

        /// <summary>
        /// Serializes the result of GetAcl to XML and sends it as the Acl configuration type; the
        /// outcome is only logged.
        /// </summary>
        private void WriteAcl()
        {
            acl acl = GetAcl();
            string aclString = GetConfigXmlString(acl);
            if (XccSession.LegControl.SetConfigXml(aclString, enumConfigurationType.Acl))
            {
                Log.Write(Log.FileInfo("WriteAcl", LogPath), Log.Prio.Debug, "Success writing acl");
            }
            else
            {
                Log.Write(Log.FileInfo("WriteAcl", LogPath), Log.Prio.Error, "Error writing acl");
            }
        }

        /// <summary>
        /// a_mainContextOnly is passed straight to GetDialplan. The internal number map is sent
        /// before serialization, so it is refreshed even when the dialplan XML cannot be built.
        /// </summary>
        private void WriteDialplan(Boolean a_mainContextOnly = false)
        {
            Boolean result = false;
            dialplan dialplan = GetDialplan(a_mainContextOnly);
            WriteInternalNumberMap();
            if (ConfigHelper.TryGetConfigXmlString(dialplan, out String _xmlString, out string eMsg))
            {
                result = XccSession.LegControl.SetConfigXml(_xmlString, enumConfigurationType.Dialplan);
            }
            else
            {
                // On a serialization failure, the helper's message is logged here and the general
                // error below is logged too, because result stays false.
                Log.Write(Log.FileInfo("WriteDialplan", LogPath), Log.Prio.Error, eMsg);
            }
            if (result)
            {
                Log.Write(Log.FileInfo("WriteDialplan", LogPath), Log.Prio.Debug, "Success writing dialplan(s)");
            }
            else
            {
                Log.Write(Log.FileInfo("WriteDialplan", LogPath), Log.Prio.Error, "Error writing dialplan(s)");
            }
        }

        /// <summary>
        /// Only acts while the XCC session is up and m_configWritten is set. Inside that guard, the
        /// gateway is deleted only when profile overwriting is on, while the Cno data and the
        /// internal number map are always asked to be deleted.
        /// </summary>
        private void DeleteConfiguration()
        {
            if (XccSession.IsUp && m_configWritten)
            {
                if (OverwriteProfile)
                {
                    if (XccSession.LegControl.DeleteSofiaGateway(SipProfileName, SipDomainName))
                    {
                        Log.Write(Log.FileInfo("DeleteConfiguration", LogPath), Log.Prio.Debug, "Deletion of configuration successful");
                    }
                    else
                    {
                        Log.Write(Log.FileInfo("DeleteConfiguration", LogPath), Log.Prio.Debug, "Error deleting configuration");
                    }
                }

                if (!string.IsNullOrEmpty(m_conferenceDialplanExp))
                {
                    // A conference IVR expression is removed only when one has been stored.
                    XccSession.LegControl.DeleteConferenceIVRExpression(m_conferenceDialplanExp);
                }
                dbApiCmd dbCmd = CnoDataHelper.GetCommandObjectDeleteCnoData(SipProfileName);
                if (dbCmd != null)
                {
                    XccSession.LegControl.SendCalberelDbMessage(dbCmd);
                }
                dbApiCmd dbCmd2 = InternalNumberHelper.GetCommandObjectDeleteInternalNumberMap(SipProfileName);
                if (dbCmd2 != null)
                {
                    XccSession.LegControl.SendCalberelDbMessage(dbCmd2);
                }
            }
        }

        /// <summary>
        /// Walks Properties by index, and each entry's name prefix decides its role: GwAlias
        /// entries are ignored, GwDomain entries set the domain flags, and GwSetting_ and
        /// GwGateway_ entries become profile and gateway parameters. Each entry has its own try
        /// block, so a failed cast or lookup is logged and the loop goes on to the next index.
        /// </summary>
        private void InitGatewayConfig()
        {
            List<profileAlias> profileAliases = new List<profileAlias>();
            List<profileDomain> profileDomains = new List<profileDomain>();
            List<profileParam> profileSettings = new List<profileParam>();
            List<gatewayParam> profileGwSettings = new List<gatewayParam>();
            profileDomain profileDomain = new profileDomain();

            // These contexts are set before the loop so that the GwSetting_context entry is read
            // with the profile name. The GwB2BuaSetting_ name matches none of the loop's prefixes.
            Properties["GwSetting_context"].Value = SipProfileName;
            Properties["GwB2BuaSetting_context"].Value = SipProfileName + "_SP_outbound";

            for (int i = 0; i <= Properties.Count; i++)
            {
                try
                {
                    if (Properties[i] == null)
                    {
                        continue;
                    }
                    if (Properties[i].Name.StartsWith("GwAlias"))
                    {
                        continue;
                    }
                    else if (Properties[i].Name.StartsWith("GwDomain"))
                    {
                        switch (Properties[i].Name)
                        {
                            case "GwDomainAlias":
                                profileDomain.alias = (bool)Properties[i].Value ? "true" : "false";
                                break;
                            case "GwDomainParse":
                                profileDomain.parse = (bool)Properties[i].Value ? "true" : "false";
                                break;
                        }
                    }
                    else if (Properties[i].Name.StartsWith("GwSetting"))
                    {
                        // The name must split into exactly two parts on '_'. "GwSetting_sip-port"
                        // yields "sip-port", while a name such as "GwSetting_a_b" has three parts
                        // and is skipped.
                        string[] split = Properties[i].Name.Split('_');
                        if (split.Length != 2 || string.IsNullOrEmpty(split[1]))
                        {
                            continue;
                        }
                        profileParam param = new profileParam();
                        param.name = split[1];
                        param.value = (string)Properties[i].Value;

                        // An empty value is replaced by a derived default for the names listed.
                        // Any other name keeps its empty value and is still added.
                        if (string.IsNullOrEmpty(param.value))
                        {
                            switch (param.name)
                            {
                                case "caller-id-type":
                                    param.value = GetCallerIdType(false);
                                    break;
                                case "sip-port":
                                    // The integer port property is turned into text; for example,
                                    // 5070 becomes "5070".
                                    param.value = ((int)Properties["XccGwLocalPort"].Value).ToString();
                                    break;
                                case "rtp-ip":
                                case "sip-ip":
                                case "ext-rtp-ip":
                                case "ext-sip-ip":
                                    param.value = (string)Properties["XccGwLocalIP"].Value;
                                    break;
                                case "rfc2833-pt":
                                    if (!string.IsNullOrEmpty(param.value))
                                    {
                                        break;
                                    }
                                    // The DTMF payload type comes from XccDtmfPayloadType and
                                    // falls back to "98" when that property is empty.
                                    param.value = string.IsNullOrEmpty((string)Properties["XccDtmfPayloadType"].Value) ? "98" :(string)Properties["XccDtmfPayloadType"].Value;
                                    break;
                                case "local-network-acl":
                                    // Without configured local ACLs, the session's LocalIPv4ACL is
                                    // used. Otherwise the setting names a list built from the
                                    // profile; for example, profile "pbx1" gives "pbx1_localnet".
                                    if (string.IsNullOrEmpty((string)Properties["XccLocalACLs"].Value))
                                    {
                                        param.value = XccSession.LocalIPv4ACL;
                                    }
                                    else
                                    {
                                        param.value = string.Format("{0}_localnet", SipProfileName);
                                    }
                                    break;
                            }
                        }
                        profileSettings.Add(param);
                    }
                    else if (Properties[i].Name.StartsWith("GwGateway"))
                    {
                        string[] split = Properties[i].Name.Split('_');
                        if (split.Length != 2 || string.IsNullOrEmpty(split[1]))
                        {
                            continue;
                        }
                        gatewayParam param = new gatewayParam();
                        param.name = split[1];
                        param.value = (string)Properties[i].Value;

                        if (string.IsNullOrEmpty(param.value))
                        {
                            switch (param.name)
                            {
                                case "realm":
                                    // The realm is the PBX address and port joined by a colon; for
                                    // example, "pbx-host" and 5060 give "pbx-host:5060".
                                    param.value = string.Format("{0}:{1}", (String)Properties["XccGwPbxIP"].Value, (int)Properties["XccGwPbxPort"].Value);
                                    break;
                                case "from-domain":
                                    // XccUseLocalIpAsFromDomain chooses whether the local IP or
                                    // the PBX IP is sent as the from-domain.
                                    if ((bool)Properties["XccUseLocalIpAsFromDomain"].Value)
                                    {
                                        param.value = (string)Properties["XccGwLocalIP"].Value;
                                    }
                                    else
                                    {
                                        param.value = (string)Properties["XccGwPbxIP"].Value;
                                    }
                                    break;
                            }
                        }

                        profileGwSettings.Add(param);
                    }
                }
                catch (Exception e)
                {
                    Log.Write(Log.FileInfo("InitGatewayConfig", LogPath), e);
                }
            }
            // For an AlcatelOXE gateway, disable-transfer=true is appended after all
            // property-driven settings.
            if (GetSipType() == SipGatewayType.AlcatelOXE)
            {
                profileSettings.Add(new profileParam
                {
                    name = "disable-transfer",
                    value = "true"
                });
            }
            gatewayParam gwRegisterTransport = new gatewayParam()
            {
                name = "register-transport",
            };
            // register-transport is always added. TCP gives "tcp", and any other transport value
            // gives "udp".
            if ((SipTransport)Properties["XccSipProtocol"].Value == SipTransport.TCP)
            {
                gwRegisterTransport.value = "tcp";
            }
            else
            {
                gwRegisterTransport.value = "udp";
            }
            profileGwSettings.Add(gwRegisterTransport);

            // An existing profile object is reused and its fields are overwritten. Its alias list
            // always ends up empty, because GwAlias entries are skipped above.
            if (m_sofiaProfile == null)
            {
                m_sofiaProfile = new profile();
            }

            m_sofiaProfile.name = SipProfileName;
            m_sofiaProfile.aliases = profileAliases.ToArray();
            profileDomain.name = SipDomainName;
            profileDomains.Add(profileDomain);
            m_sofiaProfile.domains = profileDomains.ToArray();
            m_sofiaProfile.settings = profileSettings.ToArray();
            // Gateways are not embedded in the profile. An include directive points to a separate
            // file named after the gateway; for example, profile "pbx1" gives
            // "external/GW_pbx1.conf.xml", which matches the gateway name "GW_pbx1" set below.
            profileGateways gateways = new profileGateways();
            profileGatewaysXPREPROCESS x = new profileGatewaysXPREPROCESS();
            x.cmd = "include";
            x.data = string.Format("external/{0}.conf.xml", "GW_" + m_sofiaProfile.name);
            gateways.XPREPROCESS = x;
            m_sofiaProfile.gateways = gateways;

            if (m_sofiaGateway == null)
            {
                m_sofiaGateway = new CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.gateway();
            }
            m_sofiaGateway.name = "GW_" + m_sofiaProfile.name;
            m_sofiaGateway.param = profileGwSettings.ToArray();

            // The B2Bua profile and gateway fields are only replaced when they can be built;
            // otherwise the previous values remain.
            if (TryGetB2BuaSofiaProfile(out profile profile, out gateway gateway))
            {
                m_sofiaB2BuaProfile = profile;
                m_sofiaB2buaGateway = gateway;
            }
        }

        /// <summary>
        /// Parses XccTestCallNumbers in the form "key:number|key:number"; for example,
        /// "de:999|en:998" gives the entries de→999 and en→998. An empty property returns before
        /// the dictionary is touched. A null or non-empty dictionary is replaced by a new one,
        /// pieces that do not split into exactly two parts are ignored, and a repeated key is
        /// logged as an error.
        /// </summary>
        private void InitTestCallNumbers()
        {
            try
            {
                string testCallNumberString = (String)Properties["XccTestCallNumbers"].Value;
                if (string.IsNullOrEmpty(testCallNumberString))
                {
                    return;
                }
                if (m_testCallNumbers == null || m_testCallNumbers.Count > 0)
                {
                    m_testCallNumbers = new ConcurrentDictionary<string, string>();
                }
                String[] testCallNumbers = testCallNumberString.Split(new Char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (String x in testCallNumbers)
                {
                    String[] y = x.Split(new Char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (y.Length == 2 && !m_testCallNumbers.TryAdd(y[0], y[1]))
                    {
                        Log.Write(Log.FileInfo("InitTestCallNumbers", LogPath), Log.Prio.Error, "Could not add test call number {0}:{1}", y[0], y[1]);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("InitTestCallNumbers", LogPath), e);
            }
        }

        /// <summary>
        /// Returns true when the number ends with any stored test number, and sets a_language to
        /// that entry's key plus "_testcall". For example, "0049999" matching de→999 gives
        /// "de_testcall". With several matches, the first one in the dictionary's enumeration order
        /// wins, and a null dictionary is logged as an error.
        /// </summary>
        internal Boolean IsTestCallNumber(String a_number, out String a_language)
        {
            a_language = null;
            if (m_testCallNumbers == null)
            {
                Log.Write(Log.FileInfo("IsTestCallNumber", LogPath), Log.Prio.Error, "No test numbers available");
                return false;
            }
            if (!String.IsNullOrEmpty(a_number))
            {
                // An empty dictionary or no match yields the default pair, whose key is null, so
                // the check below fails.
                var result = m_testCallNumbers.FirstOrDefault(x => a_number.EndsWith(x.Value));
                if (!String.IsNullOrEmpty(result.Key))
                {
                    a_language = result.Key + "_testcall";
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the directory of the LogFile property and converts backslashes to forward slashes;
        /// for example, "C:\logs\pbx.log" gives "C:/logs". An empty property or any exception
        /// results in an empty string.
        /// </summary>
        internal String GetRecordPath()
        {
            try
            {
                string logFile;
                if (!string.IsNullOrEmpty(logFile = (string)Properties["LogFile"].Value))
                {
                    return Path.GetDirectoryName(logFile).Replace("\\", "/");
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("GetRecordPath", LogPath), e);
            }
            return "";
        }
    }
}
