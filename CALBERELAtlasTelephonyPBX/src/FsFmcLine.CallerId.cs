/*
 * Derives the line's combined state flags from its calls, chooses the caller ID shown on outgoing
 * calls, and tracks which softphone client currently holds media and call control. EvaluateState
 * counts calls by state under the line's SyncRoot and ORs the matching enumLineStates flags
 * together. On the way it calls SetSoftphoneActive with an empty guid, which clears the active
 * softphone only once every call is idle. GetCallerId runs InitCallerIds on first use to fill
 * m_callerId and m_callerIdIntern, picks one by whether the callee is external, and can hand the
 * result to a PowerShell script for customization.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using CALBEREL.Atlas.SipB2Bua.Client;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsFmcLine : XccBaseLine
    {
        /// <summary>
        /// Builds the line state as a bit set from SnapshotCalls and returns LS_UNKNOWN when the
        /// line is not open or anything throws. Example: one connected and one held call give
        /// LS_STATIC, then LS_OFFHOOK and LS_ACTIVE because an active call exists, then LS_ONEHOLD
        /// because 1 + 1 == 2, plus LS_LICENSED if any call has an empty or external partner
        /// number.
        /// </summary>
        protected enumLineStates EvaluateState()
        {
            try
            {
                // The whole evaluation, including the softphone reset below, runs while holding
                // the line's SyncRoot through TimedLock.
                using (TimedLock.Lock(base.SyncRoot))
                {
                    enumLineStates lineState = enumLineStates.LS_UNKNOWN;
                    // Bit 0 of SimpleState marks the line as open; when it is clear, no flag is
                    // added and the state stays LS_UNKNOWN.
                    if (((int)this.SimpleState & 1) == 0)
                    {
                        Log.Write(1, "Not open, LineState:LS_UNKNOWN");
                        return lineState;
                    }

                    lineState |= enumLineStates.LS_STATIC;

                    int nbrRingingCalls = 0;
                    int nbrHoldCalls = 0;
                    int nbrActiveCalls = 0;
                    int nbrHeldActiveCalls = 0;
                    int nbrHeldTimesActiveCalls = 0;
                    int nbrHeldHeldActiveCalls = 0;
                    int nbrMixedHeldActiveCalls = 0;

                    var calls = this.SnapshotCalls;
                    bool idleCallFound = false;

                    // An empty guid with false asks SetSoftphoneActive to drop the active
                    // softphone, which it does only when no call is in a non-idle state. As a
                    // result, each evaluation clears a leftover softphone once all calls have gone
                    // idle.
                    this.SetSoftphoneActive(Guid.Empty, false);

                    foreach (FsFmcCallBase call in calls)
                    {
                        // States not listed here are not counted. Dialing calls are counted
                        // together with held ones, and a held-time call counts as active and also
                        // in its own counter.
                        switch (call.State)
                        {
                            case enumCallStates.CS_IDLE:
                                {
                                    idleCallFound = true;
                                    break;
                                }

                            case enumCallStates.CS_OFFERED:
                                {
                                    nbrRingingCalls++;
                                    break;
                                }

                            case enumCallStates.CS_DIALING:
                            case enumCallStates.CS_HELD:
                                {
                                    nbrHoldCalls++;
                                    break;
                                }

                            case enumCallStates.CS_CONNECTED:
                                {
                                    nbrActiveCalls++;
                                    break;
                                }

                            case enumCallStates.CS_HELD_TIME:
                                {
                                    nbrActiveCalls++;
                                    nbrHeldTimesActiveCalls++;
                                    break;
                                }
                        } // switch

                        // emergency call
                        if (call.State != enumCallStates.CS_IDLE
                            && call.IsAssisted == true)
                        {
                            // Any non-idle assisted call sets LS_EMERGENCYCALL, whatever the
                            // counters show.
                            lineState |= enumLineStates.LS_EMERGENCYCALL;
                        }
                    }

                    // A ringing call next to other calls, with none of them idle, marks the line
                    // as mixed. Example: one offered and one connected call give
                    // LS_MIXEDHELDACTIVE together with LS_RINGING.
                    if (calls.Count > 1
                        && nbrRingingCalls > 0
                        && !idleCallFound)
                    {
                        nbrMixedHeldActiveCalls++;
                    }

                    // Sets the hook state. Any active or held-time call means off-hook and active;
                    // otherwise held or dialing calls mean off-hook only; otherwise the line is
                    // on-hook.
                    if (nbrActiveCalls > 0)
                    {
                        lineState |= enumLineStates.LS_OFFHOOK | enumLineStates.LS_ACTIVE;
                        if (nbrHeldActiveCalls > 0)
                        {
                            lineState |= enumLineStates.LS_HOLD;
                        }
                        else if (nbrActiveCalls + nbrHoldCalls == 2)
                        {
                            // Set when active plus held or dialing calls add up to exactly two,
                            // e.g. one connected and one held call.
                            lineState |= enumLineStates.LS_ONEHOLD;
                        }
                        // Set when the only active call is in the held-time state.
                        if (nbrHeldTimesActiveCalls == 1 && nbrActiveCalls == 1)
                        {
                            lineState |= enumLineStates.LS_ONLYHELDTIME;
                        }
                    }
                    else if (nbrHoldCalls + nbrHeldHeldActiveCalls > 0)
                    {
                        lineState |= enumLineStates.LS_OFFHOOK;
                    }
                    else
                    {
                        lineState |= enumLineStates.LS_ONHOOK;
                    }

                    if (nbrRingingCalls > 0)
                    {
                        lineState |= enumLineStates.LS_RINGING;
                    }

                    if (nbrMixedHeldActiveCalls > 0)
                    {
                        lineState |= enumLineStates.LS_MIXEDHELDACTIVE;
                    }

                    // When there are no ringing, dialing, held or active calls (only idle calls,
                    // or none at all), LS_ONLYHELDTIME is set and the licensing check is skipped.
                    if (nbrRingingCalls + nbrHoldCalls + nbrActiveCalls + nbrHeldHeldActiveCalls == 0)
                    {
                        lineState |= enumLineStates.LS_ONLYHELDTIME;
                    }
                    else
                    {
                        // OPEN EXTERN - (a) 01, (b) 02, (c) 0049
                        var cnoService = this.GatewayPbx.GwCnoServiceClass;

                        // Takes a second snapshot from the base class. Any call with no partner
                        // number, or one that GwCnoServiceClass rates as external, sets
                        // LS_LICENSED.
                        var snapshot = base.SnapshotCalls
                            .Cast<FsFmcCallBase>()
                            .ToList();

                        foreach (var call in snapshot)
                        {
                            if (string.IsNullOrEmpty(call.PartnerNumber) == true
                                || cnoService.IsExternal(call.PartnerNumber) == true)
                            {
                                lineState |= enumLineStates.LS_LICENSED;
                            }
                        }
                    }

                    Log.Write(1, $"LineState:0x{(int)lineState:X}, #calls={calls.Count}");

                    return lineState;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged at level 4, and the method then falls through to return
                // LS_UNKNOWN.
                Log.Write(4, "LineState failed:{0}", ex);
            }

            return enumLineStates.LS_UNKNOWN;
        }

        /// <summary>
        /// True only when the line property DisableBypassMedia is false and the gateway property
        /// XccBypassMedia is true.
        /// </summary>
        internal bool BypassMedia => (bool)!(bool)this.Properties["DisableBypassMedia"].Value
                                     && (bool)((Pbx)this.GatewayPbx).Properties["XccBypassMedia"].Value;

        /// <summary>
        /// Holds the last customized caller ID produced by GetCallerId; it is not reset when a
        /// later customization does not apply.
        /// </summary>
        internal string TmpCallerId { get; private set; }
        #region New
        /// <summary>
        /// Fills m_callerId, used for external destinations, and m_callerIdIntern, used for
        /// internal ones. Mode 0 sets both from AssistedDialCLIP, with the internal one taking
        /// AssistedDialCLIPIntern when it is set. Mode 1 sets only the external ID, and mode 2 only
        /// the internal one, falling back to AssistedDialCLIP. Mode -1 and unknown modes only log.
        /// Any ID still empty afterwards is derived from the line address. m_callerIdInitialized is
        /// set at the end, so later GetCallerId calls skip this method.
        /// </summary>
        private void InitCallerIds()
        {
            bool invalidConfiguration = false;

            switch ((int)this.Properties["AssistedDialCLIPMode"].Value)
            {
                case 0:
                    {
                        if (string.IsNullOrEmpty((string)this.Properties["AssistedDialCLIP"].Value) == true)
                        {
                            Log.Write(1, $"AssistedDialCLIP is not activated AssistedDialCLIPMode:{this.Properties["AssistedDialCLIPMode"].Value} AssistedDialCLIP:{this.Properties["AssistedDialCLIP"].Value} AssistedDialCLIPIntern:{this.Properties["AssistedDialCLIPIntern"].Value}");
                        }
                        else
                        {
                            this.m_callerId = (string)this.Properties["AssistedDialCLIP"].Value;
                            this.m_callerIdIntern = string.IsNullOrEmpty((string)this.Properties["AssistedDialCLIPIntern"].Value) ? this.m_callerId : (string)this.Properties["AssistedDialCLIPIntern"].Value;
                        }
                        break;
                    }
                case 1:
                    {
                        if (string.IsNullOrEmpty((string)this.Properties["AssistedDialCLIP"].Value) == true)
                        {
                            // Mode 1 needs AssistedDialCLIP; without it, the external ID is left
                            // for the address fallback below.
                            invalidConfiguration = true;
                        }
                        else
                        {
                            this.m_callerId = (string)this.Properties["AssistedDialCLIP"].Value;
                        }
                        break;
                    }
                case 2:
                    {
                        if (string.IsNullOrEmpty((string)this.Properties["AssistedDialCLIP"].Value) == true
                            && string.IsNullOrEmpty((string)this.Properties["AssistedDialCLIPIntern"].Value) == true)
                        {
                            // Mode 2 is invalid only when both properties are empty.
                            invalidConfiguration = true;
                        }
                        else
                        {
                            this.m_callerIdIntern = string.IsNullOrEmpty((string)this.Properties["AssistedDialCLIPIntern"].Value) ? (string)this.Properties["AssistedDialCLIP"].Value : (string)this.Properties["AssistedDialCLIPIntern"].Value;
                        }
                        break;
                    }
                case -1:
                    {
                        Log.Write(1, $"AssistedDialCLIP feature is disabled AssistedDialCLIPMode:{this.Properties["AssistedDialCLIPMode"].Value} AssistedDialCLIP:{this.Properties["AssistedDialCLIP"].Value} AssistedDialCLIPIntern:{this.Properties["AssistedDialCLIPIntern"].Value}");
                        break;
                    }
                default:
                    {
                        Log.Write(3, $"AssistedDialCLIPMode does not exists AssistedDialCLIPMode:{this.Properties["AssistedDialCLIPMode"].Value} AssistedDialCLIP:{this.Properties["AssistedDialCLIP"].Value} AssistedDialCLIPIntern:{this.Properties["AssistedDialCLIPIntern"].Value}");
                        break;
                    }
            } // switch

            // An invalid configuration only raises the log level; the address fallbacks below
            // still run.
            if (invalidConfiguration == true)
            {
                Log.Write(4, $"AssistedDialCLIP - invalid configuration - AssistedDialCLIPMode:{this.Properties["AssistedDialCLIPMode"].Value} AssistedDialCLIP:{this.Properties["AssistedDialCLIP"].Value} AssistedDialCLIPIntern:{this.Properties["AssistedDialCLIPIntern"].Value}");
            }
            else
            {
                Log.Write(1, $"AssistedDialCLIP - configuration - AssistedDialCLIPMode:{this.Properties["AssistedDialCLIPMode"].Value} AssistedDialCLIP:{this.Properties["AssistedDialCLIP"].Value} AssistedDialCLIPIntern:{this.Properties["AssistedDialCLIPIntern"].Value}");
            }

            string tmpCallerId = null;
            string ruleName = null;
            string errReason = null;
            // When no external ID is configured, the line address is formatted according to
            // XccFromHeaderFormat. If an adaptor exists and TryReplace fails, m_callerId stays
            // empty and the rule text is logged at level 4; without an adaptor, the formatted
            // value is used as it is.
            if (string.IsNullOrEmpty(this.m_callerId) == true)
            {
                tmpCallerId = this.GetFormattedCallerId(((Pbx)this.FmcPbx).Properties["XccFromHeaderFormat"].IntValue);
                if (this.FmcPbx.CallerIdAdaptor != null)
                {// try to replace                    
                    if (this.FmcPbx.CallerIdAdaptor.TryReplace(tmpCallerId, ref tmpCallerId, ref ruleName, true) == true)
                    {                        
                        this.m_callerId = tmpCallerId;
                        Log.Write(1, ruleName);
                    }
                    else
                    {                        
                        Log.Write(4, ruleName);
                    }
                }
                else
                {
                    this.m_callerId = tmpCallerId;
                }
            }

            if (string.IsNullOrEmpty(this.m_callerIdIntern) == true)
            {                
                // A XccFromHeaderFormatIntern value of 0 means the internal ID reuses the external
                // format code.
                string number = "";
                //callerId intern ?
                if (((Pbx)this.FmcPbx).Properties["XccFromHeaderFormatIntern"].IntValue == 0)
                {//no so take extern
                    number = GetFormattedCallerId(((Pbx)this.FmcPbx).Properties["XccFromHeaderFormat"].IntValue);
                }
                else
                {
                    number = GetFormattedCallerId(((Pbx)this.FmcPbx).Properties["XccFromHeaderFormatIntern"].IntValue);
                }
                // The adaptor writes its result into tmpCallerId, which replaces the number only
                // on success; on failure, the formatted number is kept.
                if (FmcPbx.CallerIdAdaptorIntern != null)
                {// try to replace                    
                    if (FmcPbx.CallerIdAdaptorIntern.TryReplace(number, ref tmpCallerId, ref errReason, true) == true)
                    {                        
                        number = tmpCallerId;
                        Log.Write(1, errReason);
                    }
                    else
                    {                        
                        Log.Write(4, errReason);
                    }
                }

                this.m_callerIdIntern = number;
            }
            
            Log.Write(1, "m_callerId:" + this.m_callerId + " m_callerIdIntern:" + this.m_callerIdIntern);

            this.m_callerIdInitialized = true;
        }

        /// <summary>
        /// Chooses the caller ID for a callee. If both IDs are equal, no lookup is needed. An empty
        /// callee gets the external ID. Otherwise CnoService.IsExternal decides, and every
        /// destination counts as external when there is no service. Example: external "A" and
        /// internal "B" with an internal callee returns "B". If anything throws, the result stays
        /// OneNumber.
        /// </summary>
        private string GetCallerId(string a_calleeNumber)
        {
            string callerId = this.OneNumber;
            try
            {
                if (this.m_callerIdInitialized == false)
                {
                    this.InitCallerIds();
                }

                if (this.m_callerId == this.m_callerIdIntern)
                {
                    callerId = this.m_callerId;
                }
                else
                {
                    if (string.IsNullOrEmpty(a_calleeNumber) == true)
                    {
                        Log.Write(4, "\"a_number\" my not be empty!!!");
                        callerId = this.m_callerId;
                    }
                    else
                    {
                        bool dstExtern = true;
                        var cnoService = this.CnoService;
                        if (cnoService != null)
                        {
                            dstExtern = cnoService.IsExternal(a_calleeNumber);
                        }

                        if (dstExtern == true)
                        {
                            Log.Write(1, "CallerID intern:{0} for destination:{1}", this.m_callerId, a_calleeNumber);
                            callerId = this.m_callerId;
                        }
                        else
                        {
                            Log.Write(1, "CallerID extern:{0} for destination[{1}]", this.m_callerIdIntern, a_calleeNumber);
                            callerId = this.m_callerIdIntern;
                        }
                    }
                }

                string customizedCallerId;
                // Customization applies only when EnableCustomizedDialClip is true and the script
                // returns output; the result then replaces callerId and is also stored in
                // TmpCallerId.
                if ((bool)this.Properties["EnableCustomizedDialClip"].Value && this.TryGetCustomizedCallID(callerId, out customizedCallerId))
                {
                    callerId = customizedCallerId;
                    TmpCallerId = customizedCallerId;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return callerId;
        }

        /// <summary>
        /// Maps a format code to a line address: 1 is E.164, 2 is dialable, 3 is E.164 without the
        /// plus (e.g. "+1234" becomes "1234"), 4 is the extension, and any other value is
        /// OneNumber.
        /// </summary>
        private string GetFormattedCallerId(int a_format)
        {
            switch (a_format)
            {
                case 1:
                    return this.LineAddressE164;

                case 2:
                    return this.LineAddressDialable;

                case 3:
                    return this.LineAddressE164.Replace("+", "");

                case 4:
                    return this.LineAddressExt;

                default:
                    return this.OneNumber;
            }
        }

        /// <summary>
        /// Runs the configured PowerShell script with the original caller ID and uses its trimmed
        /// standard output as the new caller ID. Returns false for an empty input, a disabled
        /// feature, a malformed setting, no output, or a script error.
        /// </summary>
        private bool TryGetCustomizedCallID(string a_origCallId, out string a_customizedCallerId)
        {
            bool res = false;
            string customizedCallerId = string.Empty;
            a_customizedCallerId = string.Empty;
            if (string.IsNullOrEmpty(a_origCallId))
            {
                return res;
            }

            // Check if customized callerID is enabled. If false return empty customized callerID
            if (!(bool)this.Properties["EnableCustomizedDialClip"].Value || string.IsNullOrEmpty((string)this.Properties["CustomizedDialClipScript"].Value))
            {
                return res;
            }

            // if script name is empty read customized callerId script config setting
            if (string.IsNullOrWhiteSpace(this.m_customizeCallerIdData.Item1))
            {
                // format scriptname|5000 (scriptname has to be in folder <XPServer-Path>\scripts, 5000[ms] timeout)

                var scriptParam = ((string)this.Properties["CustomizedDialClipScript"].Value).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                // Exactly two non-empty parts are required, e.g. "clip.ps1|3000" gives the script
                // clip.ps1 and a 3000 ms timeout.
                if (scriptParam.Length != 2)
                {
                    return res;
                }

                double timeout;
                if (!double.TryParse(scriptParam[1], out timeout))
                {
                    return res;
                }

                this.m_customizeCallerIdData.Item1 = scriptParam[0];
                // A timeout outside 100 to 5000 ms is replaced by 2000 ms, e.g. "x|50" gives 2000
                // ms while "x|3000" keeps 3000 ms.
                this.m_customizeCallerIdData.Item3 = TimeSpan.FromMilliseconds(timeout < 100 || timeout > 5000 ? 2000 : timeout);
            }

            try
            {
                // The script is looked up in the scripts subfolder next to the executing assembly.
                var scriptLoc = Assembly.GetExecutingAssembly()?.Location;

                if (scriptLoc == null)
                {
                    throw new ApplicationException("XPhone Server location not found!");
                }

                var scriptPath = Path.GetDirectoryName(scriptLoc);

                // Get executable folder

                Process process = new Process();

                if (!Task.Run(() =>
                    {
                        try
                        {
                            // startinfo parameter path/script original_callid

                            string callIdArgument = "'" + Regex.Replace(a_origCallId.Replace("\"", string.Empty), "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";

                            process.StartInfo.FileName = "powershell.exe";
                            // Builds the command line powershell.exe "&'<dir>\scripts\<name>'
                            // '<id>'", which invokes the script through the call operator.
                            process.StartInfo.Arguments = "\"&'" + scriptPath + "\\scripts\\" + this.m_customizeCallerIdData.Item1 + "' " + callIdArgument + "\"";
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.RedirectStandardError = true;
                            process.StartInfo.CreateNoWindow = true;

                            process.Start();

                            // Standard output is read to the end before standard error. Both reads
                            // run inside the task, so the Wait below bounds the whole run.
                            string output = process.StandardOutput.ReadToEnd();
                            string error = process.StandardError.ReadToEnd();

                            // output feedback from script is handled as customizedCallerId

                            if (!string.IsNullOrEmpty(output))
                            {
                                // Only non-empty standard output counts, and Trim removes the
                                // trailing newline. Standard error is only logged.
                                customizedCallerId = output.Trim();
                                Log.Write(1, "Customized call ID: " + output);
                                res = true;
                            }
                            else if (!string.IsNullOrEmpty(error))
                            {
                                Log.Write(4, "Customized call ID: " + error);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex);
                        }
                    }).Wait(this.m_customizeCallerIdData.Item3))
                {
                    // When Wait returns false after the timeout, the process is killed and
                    // disposed; failures during cleanup are only logged.
                    Log.Write(4, $"Timeout {this.m_customizeCallerIdData.Item3}ms!");

                    try
                    {
                        process?.Kill();
                        process?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }

            // Copies the value the task wrote into the captured local to the out parameter.
            a_customizedCallerId = customizedCallerId;
            return res;
        }
        #endregion

        internal SipClient SipClient
        {
            get { return this.m_client; }
            private set
            {
                // The setter stores null as well, but logs only when a client is set.
                this.m_client = value;

                if (value != null)
                {
                    Log.Write(2, "SipClient set for line " + this.LineAddressE164);
                }
            }
        }

        /// <summary>
        /// These softphone flags start out false and can only be changed inside the class.
        /// </summary>
        internal bool SoftphoneInitialized
        {
            get;
            private set;
        } = false;

        internal bool SoftphoneSelected
        {
            get;
            private set;
        } = false;
        internal bool SoftphoneSelectedAck
        {
            get;
            private set;
        } = false;

        internal bool SoftphoneInService
        {
            get;
            private set;
        } = false;
        internal SoftphoneType SoftphoneSelectedTypes
        {
            get;
            private set;
        }
        internal SoftphoneType SoftphoneRingingTypes
        {
            get;
            private set;
        }
        internal int SofthoneInterfaceVersionMin
        {
            get;
            private set;
        }
        internal SoftphoneType SoftphoneRegisteredTypes
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns Unknown when the SIP softphone is disabled. Two specific gateway types map to
        /// their own values, and every other gateway type gives Default.
        /// </summary>
        internal FsFmcLine.enumSipSoftphoneType SipSoftphoneType
        {
            get
            {
                if (!this.SipSoftphoneEnabled)
                {
                    return enumSipSoftphoneType.Unknown;
                }

                switch (this.FmcPbx.GetSipType())
                {
                    case FsGatewayPbx.SipGatewayType.InnovaPhoneV11:
                        {
                            return enumSipSoftphoneType.Innovaphone;
                        }

                    case FsGatewayPbx.SipGatewayType.UnifyOpenScapeBusiness:
                        {
                            return enumSipSoftphoneType.OpenScapeBusiness;
                        }
                }

                return enumSipSoftphoneType.Default;
            }
        }

        public bool SoftphoneEnabled
        {
            get
            {
                // Requires both the line property EnablePhone and the gateway property
                // XccB2BuaEnabled.
                return (bool)this.Properties["EnablePhone"].Value
                    && (bool)((Pbx)this.GatewayPbx).Properties["XccB2BuaEnabled"].Value;
            }
        }

        /// <summary>
        /// Guid of the currently active softphone client, Guid.Empty if no softphone is active.
        /// </summary>
        internal Guid SoftphoneActive
        {
            get
            {
                return m_softphoneActive;
            }
            private set
            {
                // Assigning the current value does nothing, so the active types and the mute state
                // are recomputed only on a change.
                if (m_softphoneActive == value)
                {
                    return;
                }

                m_softphoneActive = value;

                // The active types come from the registered client entry for the guid; an empty or
                // unknown guid resets them to 0.
                if (value != Guid.Empty && m_softphoneClients.TryGetValue(value, out SoftphoneClientData clientData))
                {//guid found->the device is running a softphone->get the active type (mobile/desktop)
                    SoftphoneActiveTypes = clientData.SoftphoneTypes;
                }
                else
                {
                    SoftphoneActiveTypes = 0;
                }

                // A newly active softphone gets the line's current Muted value applied again,
                // while clearing the softphone always unmutes.
                if (value != Guid.Empty)
                {
                    this.SetMute(this.Muted);
                }
                else
                {
                    this.SetMute(false);
                }
            }
        }

        /// <summary>
        /// set or unset a softphone as active. Actions:
        /// (1) setting SoftphoneActive
        /// (2) muting/unmuting the line to disable media (RTP) relay over this line/SIP connection
        /// </summary>
        internal void SetSoftphoneActive(Guid a_clientGuid, bool a_active = true, FsFmcCallBase a_call = null)
        {
            // Activation proceeds even when SoftphoneIsPossibleClient fails; that case is only
            // logged as a warning at level 3.
            if (a_active && a_clientGuid != Guid.Empty)
            {//a softphone takes[has taken] over (a) media(+dtmf+events)+(b) call control
                if (!this.SoftphoneIsPossibleClient(a_clientGuid, out string hostName))
                {//make sure softphone was already has sent init data
                    Log.Write(3, () =>
                        $"Setting SoftphoneActive to {a_clientGuid} ({hostName}) while SoftphoneIsPossibleClient=false");
                }

                SoftphoneActive = a_clientGuid;
            }
            else if (!a_active)
            {//if softphone is set to false active guid must be existing (or the empty-guid - this is used for call cleanup)
                // A forced reset with the empty guid clears the softphone only when all calls are
                // idle.
                if (a_clientGuid == Guid.Empty)
                {//forced set to inactive
                    //reset the only if there is no other softphone call (RINGING or CONNECTED)
                    if (base.SnapshotCalls.Count(c => c.CallState.State != enumCallStates.CS_IDLE) == 0)
                    {
                        this.SoftphoneActive = Guid.Empty;
                    }
                }
                else if (this.SoftphoneActive == a_clientGuid)
                {//called by ended call (by deactivating the "sipClient/the softphone instance is the active one before lets say
                    // reset the only if there is no other softphone call (RINGING or CONNECTED)
                    Guid callGuid = a_call?.Guid ?? Guid.Empty;
                    // The ending call a_call is left out of the count, so its own non-idle state
                    // does not keep the softphone active.
                    if (base.SnapshotCalls.Where(c => c.Guid != callGuid)
                            .Count(c => c.CallState.State != enumCallStates.CS_IDLE) == 0)
                    {
                        this.SoftphoneActive = Guid.Empty;
                    }
                }
            }
        }

        internal SoftphoneType SoftphoneActiveTypes
        {
            get;
            private set;
        }

        public int SoftphoneActiveFmcDeviceTypes
        {
            get
            {
                // Converts the active softphone types into FMC device types through the helper.
                return FsFmcSoftphoneHelper.SoftphoneTypeToFmcDeviceType(SoftphoneActiveTypes);
            }
        }

        internal bool SoftphoneIsMobileActive
        {
            get
            {
                SoftphoneType types = SoftphoneActiveTypes;
                // True only when Mobile is set and Desktop is not, e.g. Mobile|Desktop gives
                // false.
                return ((types & SoftphoneType.Mobile) == SoftphoneType.Mobile) && ((types & SoftphoneType.Desktop) == 0);
            }
        }
    }
}
