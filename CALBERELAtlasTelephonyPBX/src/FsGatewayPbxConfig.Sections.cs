using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.PBXConfig;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.InternalHelpers;
using CALBEREL.Atlas.Telephony;
using System.Threading.Tasks;
using System.Text;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Device;

namespace CALBEREL.Atlas.Telephony.PBX
{
    /// <summary>
    /// This class implements a SIP client for FreeSWITCH and allows to use any
    /// SIP device with a XPhone system.
    /// </summary>
    public partial class FsGatewayPbx : XccGatewayBase
    {
        /// <summary>
        /// Flags indicating a restart of the gateway instance should happen.
        /// </summary>
        private struct RestartNeeded
        {
            public static readonly RestartNeeded None = default(RestartNeeded);
            public bool m_forDialplan;
            public bool m_forGateway;
            public bool m_forAcl;
            public bool m_forLogging;
        }

        /// <summary>
        /// Supported SIP Gateways
        /// </summary>
        internal enum SipGatewayType
        {
            Default,
            UnifyHiPath3000,
            UnifyOpenScapeBusiness,
            UnifyOpenScapeVoice,
            UnifyOpenScape4000,
            AvayaACM,
            AvayaIpOffice,
            AlcatelOXE,
            AlcatelOXO,
            CiscoCallManager,
            Aastra400,
            AastraMxOne,
            InnovaPhoneV11
        }

        //***********************************************************
        // class configuration functions
        //***********************************************************

        /// <summary>
        /// Update the network settings for the SIP gateway profiles
        /// </summary>
        /// <returns></returns>
        private void UpdateNetworkSettings()
        {
            try
            {
                var networkInfo = new SipGwNwInfoDto
                {
                    LocalIp = (string)Properties["XccGwLocalIP"].Value,
                    LocalPort = ((int)Properties["XccGwLocalPort"].Value).ToString(),
                    RemoteIp = (string)Properties["XccGwPbxIP"].Value,
                    RemotePort = ((int)Properties["XccGwPbxPort"].Value).ToString(),
                    NwProtocolType = ((int)Properties["XccSipProtocol"].Value) == 0 ? "udp" : "tcp"
                };

                List<SipGwNwInfoDto> lstNwInfo = new List<SipGwNwInfoDto>();
                lstNwInfo.Add(networkInfo);

                if (B2BuaEnabled)
                {
                    var networkInfo_B2Bua = new SipGwNwInfoDto
                    {
                        LocalIp = (string)Properties["GwB2BuaSetting_sip-ip"].Value,
                        LocalPort = ((int)Properties["XccGwB2BuaRemotePort"].Value).ToString(),
                        RemoteIp = (string)Properties["XccGwB2BuaLocalIP"].Value,
                        RemotePort = ((int)Properties["XccGwB2BuaLocalPort"].Value).ToString(),
                        NwProtocolType = ((int)Properties["XccB2BuaSipProtocol"].Value) == 0 ? "udp" : "tcp"
                    };

                    lstNwInfo.Add(networkInfo_B2Bua);
                }

                //update network settings for the XCC instance of this gateway device
                XccSession.DeleteSipGwNetworkInfo(SipProfileName);
                XccSession.AddSipGwNetworkInfo(SipProfileName, lstNwInfo);
            }
            catch (Exception e)
            {
                Log.Write(XccFileInfo, e);
            }
        }

        /// <summary>
        /// parse property values and get the buffer config string as an out parameter
        /// returns true if everythings works
        /// </summary>
        private bool TryGetBufferConfig(Property a_confBufferInitialSize, Property a_confBufferMaxSize, Property a_confBufferMaxDrift, out string a_bufferConfig)
        {
            // The out value stays null on every false return, so callers must check the result
            // before using the string.
            a_bufferConfig = null;
            // All three properties are required even though the log text names only two; any null
            // one fails the whole build.
            if (a_confBufferInitialSize == null || a_confBufferMaxSize == null || a_confBufferMaxDrift == null)
            {
                Log.Write(XccFileInfo, Log.Prio.Debug, "The arguments 'a_confBufferInitialSize'and 'a_confBufferMaxSize' may not be null!");
                return false;
            }

            try
            {
                // Each size starts at its default and is replaced only by a configured value that
                // passes the checks below.
                int initialSize = (int)a_confBufferInitialSize.DefaultValue;    // Order of Priority: 1. config value in file, 2. default value
                int maxSize = (int)a_confBufferMaxSize.DefaultValue;            // Order of Priority: 1. config value in file, 2. default value
                // Unlike the two sizes, the drift is never read from the configured value; only
                // its default is used.
                int maxDrift = (int)a_confBufferMaxDrift.DefaultValue;          // Order of Priority: 1. config value in file, 2. default value

                // we take the values that are set by default.
                if ((int)a_confBufferInitialSize.Value < 40 || (int)a_confBufferInitialSize.Value > 200)
                {
                    Log.Write(XccFileInfo, Log.Prio.Debug, $"Invalid jitter buffer initial size {(int)a_confBufferInitialSize.Value}");
                }
                else
                {
                    initialSize = (int)a_confBufferInitialSize.Value;
                }

                // The max is compared against the initial size in effect, which may be the default
                // if the configured initial size was rejected.
                if ((int)a_confBufferMaxSize.Value < initialSize)
                {
                    Log.Write(XccFileInfo, Log.Prio.Debug, $"Invalid jitter buffer max size {(int)a_confBufferMaxSize.Value}");
                    // If the default max is also below the initial size, the max is dropped
                    // entirely by setting it to zero, so only the initial size is emitted.
                    if (maxSize < initialSize)
                    {
                        maxSize = 0;
                    }
                }
                else
                {
                    maxSize = (int)a_confBufferMaxSize.Value;
                }

                // The result has the form "initial[:max[:drift]]"; e.g. 60, 200 and 40 give
                // "60:200:40", and a zero max gives just "60". Drift is written only after a max,
                // because its position depends on the max being present.
                StringBuilder sb = new StringBuilder();
                sb.Append(initialSize);
                if (maxSize > 0)
                {
                    sb.Append($":{maxSize}");
                    if (maxDrift > 0)
                    {
                        sb.Append($":{maxDrift}");
                    }
                }

                a_bufferConfig = sb.ToString();
            }
            catch (Exception e)
            {
                Log.Write(XccFileInfo, e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gets a list of dialplan context extension action elements which handle the device symmetric jitterbuffer settings.
        /// </summary>
        /// <param name="a_export">The action element to be: 
        /// "export" if true or 
        /// "set" if false.
        /// Default behavior exports the variable. 
        /// This wiil lead to better results.</param>
        private List<dialplanContextExtensionConditionAction> JitterBufferDialplanConditionActions(bool a_export = true)
        {
            // A null result means no jitter buffer actions at all, so callers must handle null as
            // well as a list.
            if (!TryGetBufferConfig(Properties["JitterBufferInitialSize"], Properties["JitterBufferMaxSize"], Properties["JitterBufferMaxDrift"], out var bufferconfig))
            {
                Log.Write(XccFileInfo, Log.Prio.Debug, "Could not get the buffer config!");
                return null;
            }

            //jitta jitta jitta conditions and actions
            var jitbufCondsAndActions = new List<dialplanContextExtensionConditionAction>();

            // With a_export set, the variables are exported so they also reach the bridged leg;
            // with it clear they stay on the current channel.
            var jitbufConAct_plc = new dialplanContextExtensionConditionAction
            {
                application = a_export ? "export" : "set",
                data = "rtp_jitter_buffer_plc=" + (((bool)Properties["JitterBufferActivatePLC"].Value) ? "true" : "false")
            };

            var jitbufConAct_inbar = new dialplanContextExtensionConditionAction
            {
                application = a_export ? "export" : "set",
                data = "rtp_jitter_buffer_during_bridge=true"
            };

            var jitbufConAct_cfg = new dialplanContextExtensionConditionAction
            {
                application = a_export ? "export" : "set",
                data = "jitterbuffer_msec=" + bufferconfig
            };

            // Order is PLC, in-bridge flag, then buffer size, with the optional debug action
            // always last.
            jitbufCondsAndActions.Add(jitbufConAct_plc);
            jitbufCondsAndActions.Add(jitbufConAct_inbar);
            jitbufCondsAndActions.Add(jitbufConAct_cfg);

            if ((bool)Properties["EnableJitterBufferDebugging"].Value)
            {
                // The debug action always uses the jitterbuffer application, whatever a_export
                // says.
                var jitbufConAct_debug = new dialplanContextExtensionConditionAction
                {
                    application = "jitterbuffer",
                    data = "debug:${uuid}"
                };

                jitbufCondsAndActions.Add(jitbufConAct_debug);
            }
            return jitbufCondsAndActions;
        }

        /// <summary>
        /// Gets a list of extension condition antiaction elements which handle the device symmetric jitterbuffer settings.
        /// </summary>
        /// <param name="a_export">The condition antiaction element to be: 
        /// "export" if true or 
        /// "set" if false.
        /// Default behavior exports the variable. 
        /// This wiil lead to better results.</param> 
        private List<dialplanContextExtensionConditionAntiaction> JitterBufferDialplanConditionAntiActions(bool a_export = true)
        {
            // Mirrors JitterBufferDialplanConditionActions with antiaction elements; both must be
            // kept in step when the settings change.
            if (!TryGetBufferConfig(Properties["JitterBufferInitialSize"], Properties["JitterBufferMaxSize"], Properties["JitterBufferMaxDrift"], out var bufferconfig))
            {
                Log.Write(XccFileInfo, Log.Prio.Debug, "Could not get the buffer config!");
                return null;
            }

            //jitta jitta jitta conditions and actions
            var jitbufCondsAndAntiActions = new List<dialplanContextExtensionConditionAntiaction>();

            var jitbufConAntiAct_plc = new dialplanContextExtensionConditionAntiaction
            {
                application = a_export ? "export" : "set",
                data = "rtp_jitter_buffer_plc=" + (((bool)Properties["JitterBufferActivatePLC"].Value) ? "true" : "false")
            };

            var jitbufConAntiAct_inbar = new dialplanContextExtensionConditionAntiaction
            {
                application = a_export ? "export" : "set",
                data = "rtp_jitter_buffer_during_bridge=true"
            };

            var jitbufConAntiAct_cfg = new dialplanContextExtensionConditionAntiaction
            {
                application = a_export ? "export" : "set",
                data = "jitterbuffer_msec=" + bufferconfig
            };

            jitbufCondsAndAntiActions.Add(jitbufConAntiAct_plc);
            jitbufCondsAndAntiActions.Add(jitbufConAntiAct_inbar);
            jitbufCondsAndAntiActions.Add(jitbufConAntiAct_cfg);

            if ((bool)Properties["EnableJitterBufferDebugging"].Value)
            {
                var jitbufConAntiAct_debug = new dialplanContextExtensionConditionAntiaction
                {
                    application = "jitterbuffer",
                    data = "debug:${uuid}"
                };

                jitbufCondsAndAntiActions.Add(jitbufConAntiAct_debug);
            }

            return jitbufCondsAndAntiActions;
        }

        /// <summary>
        /// Return the domain section
        /// </summary>
        /// <returns></returns>
        private domain GetDirectory()
        {
            domain directoryDomain = new domain();
            directoryDomain.name = SipDomainName;

            //<calberel_private>
            directoryDomain.calberel_private = new domainCalberel_private();

            //<pbx>
            directoryDomain.calberel_private.pbx = new domainCalberel_privatePbx();
            directoryDomain.calberel_private.pbx.name = SipProfileName;

            //<params>
            domainParam directoryParamDial = new domainParam();
            directoryParamDial.name = "dial-string";
            // The leading {^^:...} sets ':' as the separator for the channel variables in the
            // braces, because the values themselves contain commas-free text but ':'-joined pairs.
            directoryParamDial.value = "{^^:sip_invite_domain=${dialed_domain}:presence_id=${dialed_user}@${dialed_domain}}${sofia_contact(*/${dialed_user}@${dialed_domain})}";

            directoryDomain.@params = new domainParam[1];
            directoryDomain.@params[0] =
                         directoryParamDial;

            // <variables>
            domainVariable directoryVariableRecord = new domainVariable();
            directoryVariableRecord.name = "record-stereo";
            directoryVariableRecord.value = "true";

            domainVariable directoryVariableGateway = new domainVariable();
            directoryVariableGateway.name = "default_gateway";
            // The "GW_" prefix plus the profile name must match the gateway name produced for this
            // profile elsewhere.
            directoryVariableGateway.value = "GW_" + SipProfileName;

            directoryDomain.variables = new domainVariable[2];
            directoryDomain.variables[0] =
                directoryVariableRecord;

            directoryDomain.variables[1] =
                directoryVariableGateway;

            // <groups>
            domainGroupUsersXPREPROCESS directoryXpreprocess = new domainGroupUsersXPREPROCESS();
            directoryXpreprocess.cmd = "include";
            // The include pattern is built from the domain name, so user files must live in a
            // folder named after SipDomainName.
            directoryXpreprocess.data = $"{directoryDomain.name}/*.xml";

            domainGroup directoryGroup = new domainGroup();
            directoryGroup.name = SipProfileName;

            directoryGroup.users = new domainGroupUsers();
            directoryGroup.users.XPREPROCESS = new domainGroupUsersXPREPROCESS[1];
            directoryGroup.users.XPREPROCESS[0] = directoryXpreprocess;

            directoryDomain.groups = new domainGroup[1];
            directoryDomain.groups[0] =
                directoryGroup;

            return directoryDomain;
        }

        /// <summary>
        /// Return the acl section
        /// </summary>
        /// <returns></returns>
        private acl GetAcl()
        {
            //generate acl configuration
            acl ACL = new acl();


            aclConfiguration aclConfiguration = new aclConfiguration();
            aclConfiguration.name = $"acl_{SipProfileName}.conf";
            aclConfiguration.description = "Network Lists";

            var nwLists = new List<aclConfigurationNetworklistsList>();

            //local networks
            if (!string.IsNullOrEmpty((string)Properties["XccLocalACLs"].Value))
            {
                aclConfigurationNetworklistsList _aclConfig_NWList_Localnet = null;
                // Local networks are written as a deny list, while WAN networks below are an allow
                // list; a list is added only if its string parses.
                if (TryGetAclNetworkList($"{SipProfileName}_localnet", "deny", (string)Properties["XccLocalACLs"].Value, out _aclConfig_NWList_Localnet))
                {
                    nwLists.Add(_aclConfig_NWList_Localnet);

                }
            }

            //wan networks
            if (!string.IsNullOrEmpty((string)Properties["XccWanV4ACLs"].Value))
            {
                aclConfigurationNetworklistsList _aclConfig_NWList_Wan = null;

                if (TryGetAclNetworkList($"{SipProfileName}_wan", "allow", (string)Properties["XccWanV4ACLs"].Value, out _aclConfig_NWList_Wan))
                {
                    nwLists.Add(_aclConfig_NWList_Wan);

                }
            }

            //add registrar networks
            var nodelist = new List<aclConfigurationNetworklistsListNode>();
            if (!string.IsNullOrEmpty((string)Properties["XccRegisterACLs"].Value))
            {
                // Registrar entries are '|'-separated CIDR strings passed through unchecked; an
                // empty segment yields an empty cidr node.
                foreach (var registerACLEntry in ((string)Properties["XccRegisterACLs"].Value).Split('|'))
                {
                    aclConfigurationNetworklistsListNode _aclConfig_NWNode = new aclConfigurationNetworklistsListNode
                    {
                        type = "allow", // like the others
                        cidr = registerACLEntry
                    };
                    nodelist.Add(_aclConfig_NWNode);
                }
            }
            else
            {
                // Case last fallback or None because no registration acl is set or we are in b2bua mode without any registration host property setting.
                aclConfigurationNetworklistsListNode _aclConfig_NWNode = new aclConfigurationNetworklistsListNode
                {
                    type = "allow", // like the others
                    cidr = $"{((string.IsNullOrEmpty((string)Properties["XccGwB2BuaLocalIP"].Value)) ? (string)Properties["XccGwLocalIP"].Value : (string)Properties["XccGwB2BuaLocalIP"].Value)}/32"
                };
                nodelist.Add(_aclConfig_NWNode);
            }

            //add network lists to acl configuration
            aclConfiguration.networklists = new aclConfigurationNetworklists();
            // Only nwLists is attached here; the registrar nodes collected in nodelist are not
            // added to any list in this method.
            aclConfiguration.networklists.list = nwLists.ToArray();

            //add configuration to acl object
            ACL.configuration = aclConfiguration;

            return ACL;
        }

        /// <summary>
        /// gets the sip profile local information
        /// as well the gateway network information
        /// of the actual configuration as xml strings.
        /// </summary>
        /// <returns></returns>
        private void GetProfileConfigurationString(out string a_sofiaProfile, out string a_sofiaGateway, out string a_sofia_B2BuaProfile, out string a_sofiaB2BuaGateway)
        {
            // init null
            a_sofiaProfile = null;
            a_sofiaGateway = null;
            a_sofia_B2BuaProfile = null;
            a_sofiaB2BuaGateway = null;

            // If either main profile object is missing, all four outputs stay null, including the
            // B2BUA ones.
            if (m_sofiaProfile == null || m_sofiaGateway == null)
            {
                return;
            }

            string errorDesc = null;

            //serialize sip settings of configuration
            a_sofiaProfile = FsXmlLibHelper.ObjectToXmlString(m_sofiaProfile, out errorDesc);
            // errorDesc is overwritten by each call, so only the last serializer message would
            // survive.
            a_sofiaGateway = FsXmlLibHelper.ObjectToXmlString(m_sofiaGateway, out errorDesc);

            if (B2BuaEnabled)
            {
                a_sofia_B2BuaProfile = FsXmlLibHelper.ObjectToXmlString(m_sofiaB2BuaProfile, out errorDesc);
                a_sofiaB2BuaGateway = FsXmlLibHelper.ObjectToXmlString(m_sofiaB2buaGateway, out errorDesc);
            }
        }

        /// <summary>
        /// Convert a config object to xml string
        /// </summary>
        private string GetConfigXmlString(Object a_config)
        {
            string ret = null;

            if (a_config == null)
            {
                Log.Write(XccFileInfo, Log.Prio.CError, $"a_config my not be null!");
                return ret;
            }

            try
            {
                string errorDesc = null;
                ret = FsXmlLibHelper.ObjectToXmlString(a_config, out errorDesc);
            }
            catch (Exception ex)
            {
                Log.Write(XccFileInfo, ex);
            }

            return ret;
        }

        /// <summary>
        /// delegate function to supply additional B2Bua calls to the proprietary interface
        /// function protocol: (Guid a_tenantGuid)
        /// </summary>
        public System.Func<Guid, Task<bool>> HasConferenceLineCallback { get; set; }
        /// <summary>
        /// delegate function to set forwarding 
        /// function protocol: (Guid a_userGuid, string a_destNr) => bool
        /// </summary>
        public System.Func<Guid, string, System.Threading.Tasks.Task<bool>> SetForwardingCallback { get; set; }
        /// <summary>
        /// delegate function to get forwarding 
        /// function protocol: (Guid a_userGuid)
        /// </summary>
        public System.Func<Guid, System.Threading.Tasks.Task<string>> GetForwardingCallback { get; set; }
        /// <summary>
        /// delegate function to get owner displayname 
        /// function protocol: (Guid a_userGuid)
        /// </summary>
        public System.Func<Guid, System.Threading.Tasks.Task<string>> GetOwnerDisplayNameCallback { get; set; }

        /// <summary>
        /// delegate function to call CNO conversions
        /// function protocol: (Guid a_tenantGuid)
        /// </summary>
        public System.Func<Guid, System.Threading.Tasks.Task<CnoServiceClass>> CnoServiceCallback { get; set; }

        /// <summary>
        /// delegate function to call StunTurnServer string retrieval
        /// function protocol: (Guid a_userGuid, (Guid a_deviceGuid, Guid? a_workPlaceGuid, string a_mobAppUseCase)? a_sipSoftPhoneParams)
        /// </summary>
        public Func<Guid, (Guid a_deviceGuid, Guid? a_workPlaceGuid, string a_mobAppUseCase)?, Task<string[]>> GetStunTurnServerUrisCallback { get; set; }

        /// <summary>
        /// Delegate for handling incoming misc XPCommEvent Data from the Sofia SIPin FSEvent "custom"
        /// (Action<a_userGuid, a_otlId, Tuple<a_workPlaceGuid, a_data, a_dataType, a_dataDesc, a_header>>
        /// </summary>
        public Action<Guid, long, Tuple<Guid?, string, long, string, string>> OnSoftphoneDataEvent { get; set; }

        /// <summary>
        /// gets the CNO service for the given guid, falls back to a local instance
        /// </summary>
        private CnoServiceClass GetCnoService(Guid a_guid)
        {
            CnoServiceClass cnoService = null;

            try
            {
                // The delegate is copied to a local so a concurrent reset of the property between
                // check and call cannot cause a null call.
                var _cnoServiceCallback = CnoServiceCallback;
                if (_cnoServiceCallback != null)
                {
                    var csTask = _cnoServiceCallback(a_guid);
                    // Waits at most 20 seconds; a timeout, fault or null task falls through to the
                    // fallback service.
                    if (csTask != null && csTask.Wait(TimeSpan.FromSeconds(20)))
                    {
                        cnoService = csTask.Result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(XccFileInfo, ex);
            }

            if (cnoService == null)
            {
                cnoService = m_cnoServiceFallback;

                if (cnoService == null)
                {
                    // The fallback is created on an MTA thread, stored for reuse and does not
                    // write to the registry.
                    cnoService = TelServices.InvokeOnMTA(new Func<CnoServiceClass>(() => { return new CnoServiceClass(); }));
                    cnoService.DisableRegistryStorage = true;
                    m_cnoServiceFallback = cnoService;
                }
            }

            return cnoService;
        }

        /// <summary>
        /// contructs a list of dial in configuration tuple from the string data
        /// </summary>
        /// <returns></returns>
        private List<(string ccqGuidStr, string ccqName, string ccqHotlineDialInAstDisplayFormatted)> ParseCallCenterDialInData()
        {
            List<(string ccqGuidStr, string ccqName, string ccqHotlineDialInAstDisplayFormatted)> ccDialInList = new List<(string ccqGuidStr, string ccqName, string ccqHotlineDialInAstDisplayFormatted)>();

            string ccDialInStr = Properties["CallCenterDialInData"].Value as string;

            if (string.IsNullOrEmpty(ccDialInStr))
            {
                return ccDialInList;
            }

            // Records are split on "||" and fields on '|', with empty entries removed, so an empty
            // field shifts the following fields left.
            string[] arrCallCenterDialInData = ccDialInStr.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string oneCcData in arrCallCenterDialInData)
            {
                string[] arrOneCcData = oneCcData.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                if (arrOneCcData.Length < 3)
                {
                    Log.Write(XccFileInfo, Log.Prio.CError, $"\"CallCenterDialInData\" have a wrong format!");
                    continue;
                }

                string astDisplayFormat;
                string ccqGuidStr = arrOneCcData[0];

                // Records with an empty GUID are skipped, and only a GUID that parses and is
                // non-empty is added; the display number is converted to asterisk format first.
                if (ccqGuidStr != Guid.Empty.ToString())
                {
                    astDisplayFormat = GwCnoServiceClass.DisplayToDisplayFmt(arrOneCcData[2], enumCallNumberFormat.ASTERISK);

                    if (Guid.TryParse(arrOneCcData[0], out Guid ccqGuid) && ccqGuid != Guid.Empty)
                        ccDialInList.Add((arrOneCcData[0], arrOneCcData[1], astDisplayFormat));
                }
            }

            return ccDialInList;
        }

        /// <summary>
        /// contructs a list of dial in configuration tuple from the string data
        /// </summary>
        /// <returns></returns>
        private List<(string conferenceNr, string ownerDisplayName)> ParseConferenceDialInData()
        {

            List<(string conferenceNr, string ownerDisplayName)> dialInList = new List<(string conferenceNr, string ownerDisplayName)>();

            string dialInStr = Properties["ConferenceDialInData"].Value as string;

            if (string.IsNullOrEmpty(dialInStr))
            {
                return dialInList;
            }

            string[] arrConferenceDialInData = dialInStr.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string oneConfData in arrConferenceDialInData)
            {
                string[] arrOneConfData = oneConfData.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                // Fewer than three fields skips the record; only fields 0 and 2 are kept, as
                // number and owner display name.
                if (arrOneConfData.Length < 3)
                {
                    Log.Write(XccFileInfo, Log.Prio.Debug, $"\"data.Length\" not equal 3!");
                    continue;
                }

                dialInList.Add((arrOneConfData[0], arrOneConfData[2]));
            }

            return dialInList;
        }
    }

    /// <summary>
    /// Exception raised when a property could not be initialized
    /// </summary>
    [Serializable]
    internal class PropertyInitializationException : Exception
    {
        public PropertyInitializationException(string message) : base(message)
        {
        }
    }
}
