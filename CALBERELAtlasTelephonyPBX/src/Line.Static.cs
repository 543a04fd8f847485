/*
 * Handles the outcome of SIP client generation for this line. On success it attaches the
 * connection, common and call handlers to the new client, stores it as SipClient and marks the
 * softphone initialized. It then publishes a silent-ring phone state and a
 * monitor/ringing/assigned line state inside one begin/end line-state bracket. It also defines
 * per-client data that combines enable and slave flags, FMC device-type bitmasks with a 0xFF
 * fallback, and keep-alive timestamps, plus small holders for new-call legs and async job
 * tracking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;
using System.ServiceProcess;
using System.Threading;
using CALBEREL.Atlas.SipB2Bua.Client;
using CALBEREL.Atlas.SipB2Bua.Client.DialPlanEntry;
using CALBEREL.Atlas.SipB2Bua.Events;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.ESLCmd;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.PBXDialog;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Variables;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsFmcLine
    {

        internal enum enumSipSoftphoneType
        {
            Unknown,
            Default,
            OpenScapeBusiness,
            Innovaphone
        }

        /// <summary>
        /// Chooses how ClientIsEnabledAndHasFmcDeviceTypes reads its flags: only the low byte, or
        /// the low byte OR'd with the second byte shifted down into it.
        /// </summary>
        internal enum CheckFmcDeviceTypes
        {
            OutgoingCall = 0,
            OutgoingOrIncomingCall = 1,
        }

        private delegate void FireOnLineStateDelayed(enumLineStates? a_lineState, Boolean a_evaluateState = true);

        /// <summary>
        /// Arguments of any other type than GenerateSipClientEventArgs are logged as an error and
        /// ignored; a failed generation only logs the message and leaves SipClient and
        /// SoftphoneInitialized untouched.
        /// </summary>
        private void EvtOnGenerateSipClient(B2BuaEventArgs a_args)
        {
            var evt = a_args as GenerateSipClientEventArgs;

            if (evt == null)
            {
                Log.Write(Log.FileInfo("InitSoftphone"), Log.Prio.Error, "Error args == null");
                return;
            }

            if (evt.Generated)
            {
                Log.Write(Log.FileInfo("InitSoftphone"), Log.Prio.Info, "Success: SipClient generated");

                if (!String.IsNullOrEmpty(evt.Message))
                    Log.Write(Log.FileInfo("InitSoftphone"), Log.Prio.Debug, evt.Message);

                var sipClient = evt.Client;

                // client events
                sipClient.OnConnectionState += EvtOnConnectionState;
                // The handlers are attached before the client is published through SipClient and
                // SoftphoneInitialized is set.
                sipClient.OnCommon += EvtOnB2BuaServerCommonEvent;
                sipClient.OnCall += EvtOnSoftphoneCall;

                SipClient = sipClient;
                SoftphoneInitialized = true;

                // Groups the phone-state and line-state changes in one bracket; the finally block
                // always calls EndLineStateChange, and an exception from either fire call is
                // logged, not rethrown.
                BeginLineStateChange();
                try
                {
                    base.FireOnPhoneState(enumPhoneStates.Ring_Silent, null);
                    FireOnLineState(enumLineStates.Monitor | enumLineStates.Ringing | enumLineStates.Assigned, false);
                }
                catch (Exception e)
                {
                    Log.Write(Log.FileInfo("InitSoftphone"), e);
                }
                finally
                {
                    EndLineStateChange(true);
                }
            }
            else
                Log.Write(Log.FileInfo("InitSoftphone"), Log.Prio.Error, "Error while generating the SipClient [{0}]", evt.Message);
        }

        /// <summary>
        /// Holds all data (GUID, type...) of a soft- or hardphone client.
        /// </summary>
        internal class SoftphoneClientData
        {
            public Guid ClientGuid { get; private set; }

            public Int32 InterfaceVersion { get; private set; }

            /// <summary>
            /// Backing value for CanVideo; it is stored as given, but the getter also requires
            /// interface version 2 or higher.
            /// </summary>
            Boolean m_canVideo;
            public Boolean CanMute { get; set; }
            public Boolean CanSpeaker { get; set; }
            public Boolean CanVideo
            {
                // Example: InterfaceVersion 1 with a_canVideo true still reports false.
                get { return InterfaceVersion >= 2 && m_canVideo; }
                set { m_canVideo = value; }
            }

            public String HostName { get; private set; }

            public DateTime CreationTime { get; private set; }

            Int32 m_fmcDeviceTypes;
            public Int32 FmcDeviceTypes
            {
                get
                {
                    return m_fmcDeviceTypes;
                }
                set
                {
                    // Any change recomputes SoftphoneTypes from the fallback-applied mask, so 0
                    // maps as 0xFF. Assigning 0 always recomputes, even though the field already
                    // holds 0; this makes the constructor fill SoftphoneTypes when no device types
                    // are given.
                    if (m_fmcDeviceTypes != value || value == 0)
                    {
                        m_fmcDeviceTypes = value;
                        this.SoftphoneTypes = FsFmcSoftphoneHelper.FmcDeviceTypeToSoftphoneType(FmcDeviceTypesWithFallback());
                    }
                }
            }

            public SoftphoneType SoftphoneTypes { get; private set; }

            public Boolean? IsEnabled { get; set; }
            public Boolean IsSlave { get; private set; }

            /// <param name="a_lastKeepAliveTimeUtc">last keepalive time of the lines</param>
            /// <param name="a_fallback">if keep alive is not enabled, fallback value will be used</param>
            public Boolean KeepAliveValid(Lazy<DateTime> a_lastKeepAliveTimeUtc, Boolean a_fallback = true)
            {
                // With keep-alive disabled the caller's fallback decides. A stored time of 0 means
                // never stamped or marked not alive, so the result is false. Otherwise the decoded
                // UTC stamp must be at or after the line's last keep-alive time, whose Lazy value
                // is only evaluated on this last path.
                if (!KeepAliveEnabled)
                    return a_fallback;

                var t = KeepAliveTime;

                // not yet set ?
                if (t == 0)
                    return false;

                // return true if last line keepalive time is equal or later than the client keepalive time
                return DateTime.FromBinary(t) >= a_lastKeepAliveTimeUtc.Value;
            }
            public Boolean KeepAliveEnabled { get; private set; }

            /// <summary>
            /// Holds DateTime.ToBinary of a UTC time; 0 means unset.
            /// </summary>
            public Int64 KeepAliveTime { get; private set; }


            /// <summary>
            /// Does nothing when keep-alive is disabled; otherwise stamps the current UTC time, or
            /// resets the stamp to 0 when a_isAlive is false.
            /// </summary>
            public void KeepAlive(Boolean a_isAlive = true)
            {
                if (!KeepAliveEnabled)
                    return;

                if (a_isAlive)
                    KeepAliveTime = DateTime.UtcNow.ToBinary();
                else
                    KeepAliveTime = 0;
            }

            /// <summary>
            /// Example: a stored mask of 0 returns 0xFF (all types), while 0x05 returns 0x05
            /// unchanged.
            /// </summary>
            public Int32 FmcDeviceTypesWithFallback(Int32 a_deviceTypesFallback = 0xFF)
            {
                var deviceTypes = FmcDeviceTypes;

                if (deviceTypes == 0)
                    deviceTypes = a_deviceTypesFallback;

                return deviceTypes;
            }

            /// <summary>
            /// Check if client is enabled and has any of the given FMC device types. <br />
            /// Defaults: <br />
            /// - is enabled <br />
            /// - no fmc device types yet? -> all device types (0xFF)<br />
            /// - slave clients are only checked if requested
            /// </summary>
            public Boolean ClientIsEnabledAndHasFmcDeviceTypes(Int32 a_fmcDeviceFlags, CheckFmcDeviceTypes a_checkFmcDeviceTypes, Boolean a_withSlaves = false)
            {
                // A null IsEnabled counts as enabled.
                if (!IsEnabled.GetValueOrDefault(true))
                    return false;

                if (IsSlave && !a_withSlaves)
                    return false;

                var deviceTypesToFind = a_fmcDeviceFlags;

                // Example: flags 0x0201 with OutgoingCall yield 0x0201, whose low byte is 0x01;
                // with OutgoingOrIncomingCall they become 0x0203, low byte 0x03. Against device
                // types 0x02 the first gives 0 (false) and the second gives 0x02 (true).
                if (a_checkFmcDeviceTypes == CheckFmcDeviceTypes.OutgoingOrIncomingCall)
                    deviceTypesToFind |= (a_fmcDeviceFlags >> 8);

                return (deviceTypesToFind & FmcDeviceTypesWithFallback() & 0xFF) != 0;
            }

            /// <summary>
            /// True if the client is not a slave and is enabled.
            /// </summary>
            public Boolean ClientIsEnabled
            {
                get
                {
                    // Unlike ClientIsEnabledAndHasFmcDeviceTypes, this never counts slave clients.
                    return !IsSlave && IsEnabled.GetValueOrDefault(true);
                }
            }

            public override String ToString()
            {
                return String.Format("SoftphoneClientData({0}, {1}, IsSlave={2}, ClientIsEnabled={3}), FmcDeviceTypes=0x{4:X}", ClientGuid, HostName, IsSlave, ClientIsEnabled, FmcDeviceTypes);
            }

            public SoftphoneClientData(Guid a_clientGuid, Int32 a_interfaceVersion, Boolean a_canVideo, String a_hostName, Int32? a_fmcDeviceTypes, Boolean? a_slave, Boolean? a_enabled, Boolean? a_keepAliveEnabled, Boolean a_canMute, Boolean a_canSpeaker)
            {
                CreationTime = DateTime.UtcNow;
                ClientGuid = a_clientGuid;
                InterfaceVersion = a_interfaceVersion;
                CanVideo = a_canVideo;
                CanMute = a_canMute;
                CanSpeaker = a_canSpeaker;
                HostName = a_hostName;
                // Runs the setter even for 0 because of its value == 0 clause, so SoftphoneTypes
                // is set from the 0xFF fallback.
                FmcDeviceTypes = a_fmcDeviceTypes.GetValueOrDefault(); // could be null -> FmcDeviceTypes = 0
                IsSlave = a_slave.GetValueOrDefault();
                IsEnabled = a_enabled;
                KeepAliveEnabled = a_keepAliveEnabled.GetValueOrDefault();
                // Must follow the KeepAliveEnabled assignment: only then does KeepAlive stamp the
                // creation time; with keep-alive disabled the stamp stays 0.
                KeepAlive();
            }
        }

        /// <summary>
        /// Call target and the two leg values; the parameterless constructor sets empty strings
        /// rather than nulls.
        /// </summary>
        private class NewCallData
        {
            public string Destination { get; set; }
            public string LegA { get; set; }
            public string LegB { get; set; }

            public NewCallData() : this("", "", "") { }

            public NewCallData(string a_dest, string a_legA, string a_legB)
            {
                this.Destination = a_dest;
                this.LegA = a_legA;
                this.LegB = a_legB;
            }
        }


        enum JobType
        {
            MakeCall,
            UNKNOWN
        }

        /// <summary>
        /// Tracks an async job by its string, its type, any related GUIDs and an optional extra
        /// object.
        /// </summary>
        private class JobData
        {

            public List<Guid> Guids { get; private set; }
            public String Async { get; private set; }
            public JobType Type { get; private set; }
            public Object Extended { get; set; }

            /// <summary>
            /// Leaves Guids null instead of an empty list.
            /// </summary>
            public JobData(String a_async, JobType a_type)
                : this((List<Guid>)null, a_async, a_type) { }

            /// <summary>
            /// Wraps the single GUID in a new one-element list.
            /// </summary>
            public JobData(Guid a_guid, String a_async, JobType a_type)
                : this(new List<Guid>(new Guid[] { a_guid }), a_async, a_type) { }

            public JobData(List<Guid> a_guids, String a_async, JobType a_type)
            {
                Guids = a_guids;
                Async = a_async;
                Type = a_type;
            }
        }
    }
}
