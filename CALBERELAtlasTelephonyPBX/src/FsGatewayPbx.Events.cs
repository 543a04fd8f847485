/*
 * Turns gateway and XCC leg-control events into PBX-state and line-state notifications, and also
 * holds the helpers these handlers rely on. When the XCC connection comes up, OnLegControlEvent
 * writes the configuration and registers the gateway with XccSession.AddGateway, passing
 * OnGatewayControl as the callback. Later status, publish and configuration events reach
 * OnGatewayControl, which moves the PBX toward InService through SetInService. The handlers share
 * the counters m_sipErrorCounter and m_inServiceCounter and the flags m_configWritten,
 * ConfigWrittenCompleted and m_possibleRestart. Other members find FMC lines by dialled number,
 * run a periodic softphone cleanup timer over all lines, and read a loopback adapter index from
 * windump.exe output.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text.RegularExpressions;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.SipUtils;
using CALBEREL.Atlas.Telephony.PBX.Tasks.Extensions;
using CALBEREL.Atlas.Telephony.SoftphoneXml;
using System.Net.NetworkInformation;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsGatewayPbx : XccGatewayBase
    {
        /// <summary>
        /// Handles the event if the gateway is up or down
        /// </summary>
        /// <param name="a_ev">The gateway control event data</param>
        protected void OnGatewayControl(Object sender, GatewayEventArgs a_ev)
        {
            // Every message is logged before dispatch, including kinds that fall through to the
            // default case.
            Log.Write(Log.FileInfo(), Log.iPrio.LOG_INFORMATIONAL, "event:{0} Sequence:{1}!", a_ev.Message, a_ev.SequenceId);

            // Each case casts the event argument to the subtype that belongs to its message kind.
            switch( a_ev.Message )
            {

                #region case GatewayControlMsg.Status:
                /******************************************/
                /* case GatewayControlMsg.Status:         */
                /******************************************/
                case GatewayControlMsg.Status:
                    {
                        GatewayStatusEventArgs l_ev = a_ev as GatewayStatusEventArgs;
                        Log.Write(Log.FileInfo(), Log.iPrio.LOG_INFORMATIONAL, "Connection {0}, State:{1}", l_ev.IsUp ? "UP" : "DOWN", this.State);
                        if (l_ev.IsUp)
                        {
                            // A successful up event clears the SIP error counter, so the error
                            // threshold checked on a later down event starts again from zero.
                            m_sipErrorCounter = 0;
                            // 1st iteration: Set InService to false
                            // 2nd iteration: Set InService to true
                            // 3rd iteration: Set InService to true again (necessary for the UI update)
                            // 4th iteration: Not set InService again
                            if (m_inServiceCounter <= 4)
                            {
                                // The counter stops growing at 5: it goes 1, 2, 3, 4, 5 on
                                // successive up events and then stays at 5, which ends the window
                                // tested below.
                                m_inServiceCounter++;
                            }

                            // Without an argument this fires InService only while the PBX is not
                            // yet Started; line states are fired only if ConfigWrittenCompleted is
                            // set and B2Bua is enabled.
                            this.SetInService();

                            // B2Bua initialisation runs on the thread pool and is not awaited, so
                            // this handler returns at once. It is not started again once
                            // B2BuaStarted or B2BuaOnline is true.
                            if (this.B2BuaEnabled && this.B2BuaStarted == false && this.B2BuaOnline == false)
                            {
                                Task.Run(() => InitB2Bua()).Forget();
                            }

                            // Without B2Bua, the 2nd, 3rd and 4th up events force the line states.
                            // For example, on the third up the counter is 3, so SetInService(true)
                            // runs; from the fifth up on, the counter is 5 and this is skipped.
                            if (this.B2BuaEnabled == false && m_inServiceCounter >= 2 && m_inServiceCounter <= 4)
                            {
                                SetInService(true);
                            }
                            // Returns early so the up path never reaches the shared break.
                            return;
                        }
                        else
                        {
                            // Resetting here makes the next up event start the InService sequence
                            // again from the first iteration.
                            m_inServiceCounter = 0;
                            // A down event is reported as an error only when the PBX is already
                            // Started or more than three SIP errors have been counted; otherwise
                            // it is only logged above.
                            if (this.State.HasFlag(PbxState.Started) || m_sipErrorCounter > 3)
                            {
                                Log.Write(Log.FileInfo(), Log.iPrio.LOG_ERR, "SIP Gateway is down!");
                                this.FireOnLineState(enumLineStates.PBX_UNKNOWN);
                                this.FireOnPbxState(PbxState.Err, ErrorSipConnection);
                            }
                        }
                        break;
                    }
                #endregion

                #region case GatewayControlMsg.GatewayPublish:
                /******************************************/
                /* case GatewayControlMsg.GatewayPublish: */
                /******************************************/
                case GatewayControlMsg.GatewayPublish:
                    {
                        GatewayPublishEventArgs l_ev = a_ev as GatewayPublishEventArgs;
                        // Unpublish events, and arguments of another type, are ignored.
                        if (l_ev != null && l_ev.IsUnpublish == false)
                        {
                            m_sipErrorCounter = 0;

                            // Once the PBX is Started, a publish only resets the SIP error
                            // counter.
                            if (this.State.HasFlag(PbxState.Started) == false)
                            {
                                Log.Write(Log.FileInfo(), Log.iPrio.LOG_NOTICE, $"Change State:{this.State} to {PbxState.InService}");
                                this.FireOnPbxState(PbxState.InService);

                                // emit online state again (otherwise the UI won't update)
                                this.FireOnLineState(enumLineStates.PBX_REG_SIP | enumLineStates.PBX_INSERVICE | enumLineStates.PBX_REG_PBXUSER);
                                Log.Write(Log.FileInfo(), Log.iPrio.LOG_NOTICE, "Gateway configuration written to XCC");

                                // Setting this also stops OnLegControlEvent from running its
                                // configuration block on a later connection-up event.
                                m_configWritten = true;
                            }
                        }

                        break;
                    }
                #endregion

                #region case GatewayControlMsg.ConfigurationWritten:
                /****************************************/
                /* case GatewayControlMsg.ConfigurationWritten: */
                /*****************************************/
                case GatewayControlMsg.ConfigurationWritten:
                {
                    GatewayConfigEventArgs l_ev = a_ev as GatewayConfigEventArgs;

                    // Initial transition to InService after we received a GatewayConfigEventArgs for the gateway
                    if (ConfigWrittenCompleted == false && l_ev.Type == enumConfigurationType.Gateway && l_ev.Success)
                    {
                        Log.Write(Log.FileInfo(), Log.iPrio.LOG_NOTICE, "setting gateway " + l_ev.Name + " in service");                            
                        // ConfigWrittenCompleted is still false during this call, so a PBX that is
                        // not yet Started gets only the InService state here. Setting the flag
                        // afterwards makes this block run once.
                        this.SetInService(true);
                        this.B2BuaOnline = true;
                        ConfigWrittenCompleted = true;

                    }
                    // Among successful writes, only profile add and profile delete have an effect.
                    // A profile add marks the configuration as written; a delete is only logged.
                    if (l_ev.Success)
                    {
                        if (l_ev.Type == enumConfigurationType.Profile && l_ev.Action == ConfigurationAction.Add)
                        {
                            Log.Write(Log.FileInfo(), Log.iPrio.LOG_NOTICE, "Gateway configuration written to XCC");
                            m_configWritten = true;
                        }
                        else if (l_ev.Type == enumConfigurationType.Profile && l_ev.Action == ConfigurationAction.Delete)
                        {
                            Log.Write(Log.FileInfo(), Log.iPrio.LOG_INFORMATIONAL, "Sofia profile is deleted!");
                        }
                    }
                    else if (l_ev.Type == enumConfigurationType.Profile)
                    {
                        Log.Write(Log.FileInfo(), Log.iPrio.LOG_ERR, "Could not write the gateway configuration: {0}", String.IsNullOrEmpty(l_ev.ErrorMsg) ? "" : l_ev.ErrorMsg);
                        this.FireOnLineState(enumLineStates.PBX_UNKNOWN);
                        // The event's own error text is used when it is present; otherwise
                        // ErrorSipConfiguration is used.
                        this.FireOnPbxState(PbxState.Err, String.IsNullOrEmpty(l_ev.ErrorMsg) == false ? l_ev.ErrorMsg : ErrorSipConfiguration);
                    }
                    break;
                }
                #endregion case GatewayControlMsg.ConfigurationWritten
                default:
                    break;
            }
        }
        /// <summary>
        /// Before Started, this fires InService, and fires line states only when
        /// ConfigWrittenCompleted is set and B2Bua is enabled. After Started, it fires line states
        /// only when a_includeSettingLines is true.
        /// </summary>
        private void SetInService(bool a_includeSettingLines = false)
        {
            Log.Write(Log.FileInfo(), Log.iPrio.LOG_INFORMATIONAL, $"Change State:{this.State} to {PbxState.InService} - a_includeSettingLines:{a_includeSettingLines} - ConfigWrittenCompleted:{ConfigWrittenCompleted}");
            if (this.State.HasFlag(PbxState.Started) == false)
            {
                this.FireOnPbxState(PbxState.InService);
                if (ConfigWrittenCompleted && this.B2BuaEnabled == true)
                {
                   this.FireOnLineState(enumLineStates.PBX_REG_SIP | enumLineStates.PBX_INSERVICE | enumLineStates.PBX_REG_PBXUSER);
                }
            }
            else
            {
                if (a_includeSettingLines)
                {
                    this.FireOnLineState(enumLineStates.PBX_REG_SIP | enumLineStates.PBX_INSERVICE | enumLineStates.PBX_REG_PBXUSER);
                }
            }
        }

        /// <summary>
        /// Handles the event if a XCC connection is up or down
        /// </summary>
        /// <param name="sender">an object from the event sender</param>
        /// <param name="a_ev">The leg control event data</param>
        protected void OnLegControlEvent(Object sender, LegEventArgs a_ev)
        {
            // The outer catch keeps exceptions from leaving the event handler; they are only
            // logged.
            try
            {
                // Only GatewayStatus messages are handled; all other leg-control messages are
                // ignored.
                if (a_ev.LegControlMsg == LegControlMsg.GatewayStatus)
                {
                    var la_ev = a_ev as FreeSwitchGatewayStatusEventArgs;
                    // Shutdown path: while m_stopping is set, a gateway-down event that requests
                    // B2Bua deinitialisation finishes the stop.
                    if (la_ev != null && la_ev.GatewayDownAndRequestDeinitB2Bua && m_stopping)
                    {
                        // With B2Bua enabled, the main gateway's event is skipped, and stopping
                        // completes only on the event for the gateway whose name ends in "_B2Bua".
                        if (this.B2BuaEnabled && !la_ev.GatewayName.EndsWith("_B2Bua"))
                        {
                            Log.Write(Log.FileInfo(), Log.iPrio.LOG_INFORMATIONAL, "Wait for the B2Bua publish event " + this.SipProfileName);
                            return;
                        }
                        Log.Write(Log.FileInfo(), Log.iPrio.LOG_INFORMATIONAL, "Do complete stopping " + this.SipProfileName);
                        CompleteStoppingPbx();
                        // Signalled after CompleteStoppingPbx, so code waiting on m_stopWaitHanlde
                        // resumes only once the stop has been carried out.
                        m_stopWaitHanlde.Set();
                        return;
                    }

                    FreeSwitchStatusConnectionEventArgs l_ev = a_ev as FreeSwitchStatusConnectionEventArgs;
                    if (l_ev == null)
                    {
                        return;
                    }
                    // A lost connection sets m_possibleRestart, so the next up event with a fully
                    // started session does a stop and start instead of writing the configuration.
                    if (l_ev.IsUp == false)
                    {
                        this.FireOnLineState(enumLineStates.PBX_UNKNOWN);
                        this.FireOnPbxState(PbxState.Err);
                        m_possibleRestart = true;
                    }
                    if (l_ev.IsUp)
                    {
                        // reset TryAttachProxy retries 
                        m_xccErrorCounter = 0;

                        // Nothing is done on an up event until the XCC session reports that it has
                        // fully started.
                        if (XccSession.IsStartedComplete == true)
                        {
                            try
                            {

                                if (m_possibleRestart == true)
                                {
                                    // Stops with true and then starts the PBX again.
                                    // m_possibleRestart is not cleared here.
                                    this.InternalStop(true);
                                    this.Start();
                                }
                                else if (m_configWritten == false)
                                {
                                    //Allgemeine Netzwerk Info aktualisieren
                                    m_configWritten = true;
                                    // The order is network settings, gateway configuration, test
                                    // call numbers, then writing the configuration, all before the
                                    // gateway is registered. m_configWritten is set first so this
                                    // block runs only once.
                                    this.UpdateNetworkSettings();
                                    this.InitGatewayConfig();
                                    this.InitTestCallNumbers();
                                    this.WriteConfiguration();
                                    var l_gatewayInPrefix = (string)this.Properties["XccGatewayInPrefix"].Value;
                                    var l_diversionHeaderPattern = "";
                                    if ((bool)this.Properties["XccUseRedirectionIdOnFmc"].Value)
                                    {
                                        l_diversionHeaderPattern = (string)this.Properties["XccDiversionPattern"].Value;
                                    }
                                    RegExpArray l_ra = null;
                                    // A pattern of the form "A]||[B" splits into the diversion
                                    // pattern "A" and the regex-array source "B". With no
                                    // separator, the whole string stays the pattern and l_ra stays
                                    // null. Because empty entries are removed, "]||[B" leaves the
                                    // single element "B", which is then used as the pattern.
                                    string[] lsDiversion = l_diversionHeaderPattern.Split(new string[] { "]||[" }, StringSplitOptions.RemoveEmptyEntries);
                                    if (lsDiversion.Length > 1)
                                    {
                                        l_diversionHeaderPattern = lsDiversion[0];
                                        l_ra = new RegExpArray(RegExpArray.enumMode.eExtern, null);
                                        // If the regex array fails to parse, its report is logged
                                        // and the array is dropped, while the diversion pattern is
                                        // still kept.
                                        if (l_ra.Initialize(lsDiversion[1]) != RegExpArray.enumInternalState.eSuccessful)
                                        {
                                            Log.Write(Log.FileInfo(), Log.iPrio.LOG_ERR, l_ra.ParseReport);
                                            l_ra = null;
                                        }
                                    }
                                    // This registration is how OnGatewayControl comes to receive
                                    // the gateway's status, publish and configuration events.
                                    XccSession.AddGateway(this.SipProfileName, new GatewayData(OnGatewayControl, l_diversionHeaderPattern, l_ra, l_gatewayInPrefix));
                                    // Unknown and Err are fired here; the later gateway events
                                    // from OnGatewayControl move the PBX to InService.
                                    this.FireOnLineState(enumLineStates.PBX_UNKNOWN);
                                    this.FireOnPbxState(PbxState.Err);
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // Exceptions from the restart or configuration steps are logged
                                // here, so the outer catch and the caller never see them.
                                Log.Write(Log.FileInfo(), ex);
                            }
                        }
                            
                            
                             
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(Log.FileInfo(), ex);
            }
        }
        /// <summary>
        /// Returns the first line in list order whose address matches a_number, or null if a_number
        /// is empty or no line matches.
        /// </summary>
        private FsFmcLine FindLineByNumber(string a_number, string a_diversionHeader = null)
        {
            if (string.IsNullOrEmpty(a_number))
            {
                return null;
            }
            // The lock on Lines.SyncRoot is held for the whole scan, including the property reads
            // and the logging.
            using (TimedLock.Lock(this.Lines.SyncRoot))
            {
                // validate diversion header
                if (!String.IsNullOrEmpty(a_diversionHeader) && (bool)Properties["XccUseRedirectionIdOnFmc"].Value == true)
                {
                    String l_test;
                    if (!String.IsNullOrEmpty(l_test = (string)Properties["XccDiversionPattern"].Value))
                    {
                        // The diversion header is only checked against XccDiversionPattern, and
                        // group 1 must be non-empty. A failed match is logged and has no effect on
                        // which line is returned.
                        System.Text.RegularExpressions.Match l_match = System.Text.RegularExpressions.Regex.Match(a_diversionHeader, l_test);
                        if (!l_match.Success || l_match.Groups.Count == 0 || String.IsNullOrEmpty(l_match.Groups[1].Value))
                        {
                            Log.Write(Log.FileInfo(), Log.iPrio.LOG_ERR, "Could not parse diversion header:[{0}]", a_diversionHeader);
                        }
                    }
                }

                for (int i = 0; i < this.Lines.Count; i++)
                {
                    String l_line = ((FsFmcLine)this.Lines[i]).LineAddress;
                    Boolean l_compareResult = false;

                    if (String.IsNullOrEmpty(l_line) == false)
                    {
                        // Exact matches are tried first: the line address, its dialable form, or
                        // XccGatewayInPrefix followed by LineAddressExt. For example, prefix "0"
                        // with extension "123" matches the number "0123".
                        if (a_number == ((FsFmcLine)this.Lines[i]).LineAddress || a_number == ((FsFmcLine)this.Lines[i]).LineAddressDialable || a_number == (string)this.Properties["XccGatewayInPrefix"].Value + ((FsFmcLine)this.Lines[i]).LineAddressExt)
                        {
                            return ((FsFmcLine)this.Lines[i]);
                        }
                        else
                        {
                            Log.Write(Log.FileInfo(), Log.iPrio.LOG_NOTICE, "Comper line == number [" + l_line + " == " + a_number + "]");
                            //Super-Shorty berücksichtigen
                            int l_findShorty = l_line.LastIndexOf('-');
                            if (l_findShorty > -1)
                            {
                                if (l_findShorty < l_line.Length - 1)
                                {
                                    string l_endOfLine = l_line.Substring(l_findShorty + 1);
                                    if (a_number.EndsWith(l_endOfLine))
                                    {
                                        l_compareResult = true;
                                    }
                                }
                            }
                            else
                            {
                                if (a_number.EndsWith(l_line))
                                {
                                    l_compareResult = true;
                                }
                            }

                        }

                    }
                    // This is logged for every line scanned, including lines with an empty
                    // address, whose result is always FALSE.
                    Log.Write(Log.FileInfo(), Log.iPrio.LOG_NOTICE, "CompareResult is line[" + l_line + "] == number[" + a_number + "] => " + (l_compareResult ? "TRUE" : "FALSE"));
                    if (l_compareResult)
                    {
                        return ((FsFmcLine)this.Lines[i]);
                    }
                }
            }
            return (null);
        }
        /// <summary>
        /// Each of these flags casts its Properties value to bool on every access, with no caching,
        /// so a value of another type throws here.
        /// </summary>
        private bool OverwriteProfile
        {
            get
            {
                return (bool)Properties["XccOverwriteProfile"].Value;
            }
        }
        private bool OverwriteDialplan
        {
            get
            {
                return (bool)Properties["XccOverwriteDialplan"].Value;
            }
        }
        private bool OverwriteDirectory
        {
            get
            {
                return (bool)Properties["XccOverwriteDirectory"].Value;
            }
        }
        private bool OverwriteACL
        {
            get
            {
                return (bool)Properties["XccOverwriteACL"].Value;
            }
        }

        /// <summary>
        /// Read under the same lock that InitSoftphoneCleanupTimer uses to set the value, so it
        /// sees that value once the timer exists.
        /// </summary>
        internal TimeSpan SoftphoneOperationTimeout
        {
            get
            {
                lock (m_softphoneCleanupTimerLock)
                {
                    return m_softphoneOperationTimeout;
                }
            }
        }
        /// <summary>
        /// The timer is created only once; later calls do nothing while it exists. If creation
        /// throws, it stays null and a later call tries again.
        /// </summary>
        private void InitSoftphoneCleanupTimer()
        {
            lock (m_softphoneCleanupTimerLock)
            {
                if (m_softphoneCleanupTimer == null)
                {
                    try
                    {
                        int l_timeoutValue = (int)this.Properties["XccSoftphoneTimeOutValue"].Value;
                        // Both the timeout and the timer interval have a floor of 3000 ms; for
                        // example, a configured 1500 becomes 3000, while 5000 stays 5000.
                        if (l_timeoutValue < 3000) l_timeoutValue = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;
                        m_softphoneOperationTimeout = TimeSpan.FromMilliseconds((Double)l_timeoutValue);

                        int l_timerInterval = (int)this.Properties["XccSoftphoneTimeOutInterval"].Value;
                        if (l_timerInterval < 3000) l_timerInterval = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;

                        // The timer first fires after one interval and then repeats at the same
                        // interval.
                        m_softphoneCleanupTimer = new Timer(SoftphoneTimeOut_Elapsed, null, l_timerInterval, l_timerInterval);
                    }
                    catch (System.Exception ex)
                    {
                        Log.Write(Log.FileInfo(), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Der Timer macht: 
        /// - Timeout für CallTansfer ausloesen 
        ///  
        /// </summary>
        /// <param name="a_stateInfo"></param>
        private void SoftphoneTimeOut_Elapsed(object a_stateInfo)
        {
            try
            {
                foreach (var l_line in this.Lines.Snapshot)
                {
                    FsFmcLine l_fmcLine = l_line as FsFmcLine;
                    if (l_fmcLine is null) 
                        continue;

                    // An exception from one line ends this pass, leaving the remaining lines for
                    // the next tick; the timer keeps running.
                    l_fmcLine.CleanUpOperations();
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(Log.FileInfo(), ex);
            }
        }

        /// <summary>
        /// Runs "windump.exe -D" on a worker task and returns true with group 1 of the first output
        /// line that matches XccLoopbackDevicePattern. The time limits are 10 s for reading, 5 s
        /// for the process exit and 15 s for the whole task.
        /// </summary>
        private bool TryGetLoopBackAdapterIndex(out string a_index, out string a_error)
        {
            a_index = null;
            a_error = null;

            Task<Tuple<bool, string, string>> l_task = Task.Run(() =>
            {
                bool l_result = false;
                string l_index = null;
                string l_error = null;

                Process l_process = null;
                try
                {
                    // An empty or whitespace pattern means the lookup is disabled: no process is
                    // started and the result is false.
                    if (String.IsNullOrWhiteSpace((string)this.Properties["XccLoopbackDevicePattern"].Value))
                    {
                        return Tuple.Create(l_result, l_index, $"Disabled: XccLoopbackDevicePattern=null");
                    }

                    Log.Write(Log.FileInfo(), Log.iPrio.LOG_DEBUG, $"TryGetLoopBackAdapterIndex.Begin");
                    l_process = new Process();
                    l_process.StartInfo.FileName = "windump.exe";
                    l_process.StartInfo.Arguments = "-D";
                    l_process.StartInfo.UseShellExecute = false;
                    l_process.StartInfo.CreateNoWindow = true;
                    l_process.StartInfo.RedirectStandardOutput = true;
                    l_process.StartInfo.RedirectStandardError = true;
                    l_process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    l_process.Start();

                    var l_stopWatch = Stopwatch.StartNew();
                    System.Text.RegularExpressions.Regex l_r = null;
                    // The 10-second limit is checked only between lines, because ReadLine blocks
                    // until a line or the end of the stream arrives.
                    while (!l_process.StandardOutput.EndOfStream && l_stopWatch.ElapsedMilliseconds < 10 * 1000)
                    {
                        string l_line = l_process.StandardOutput.ReadLine();
                        if (!String.IsNullOrEmpty(l_line))
                        {
                            if (l_r == null)
                            {
                                // The regex is built once, from the first non-empty output line
                                // on.
                                l_r = new Regex((string)this.Properties["XccLoopbackDevicePattern"].Value, RegexOptions.Compiled);
                            }
                            var l_m = l_r.Match(l_line);
                            // Groups.Count == 2 means the pattern has exactly one capture group
                            // besides the whole match; that group is the index.
                            if (l_m.Success && l_m.Groups.Count == 2)
                            {
                                l_index = l_m.Groups[1].ToString();
                                l_result = true;
                                break;
                            }
                            Log.Write(Log.FileInfo(), Log.iPrio.LOG_INFORMATIONAL, "TryGetLoopBackAdapterIndex: line: " + l_line + " - expression " + (string)this.Properties["XccLoopbackDevicePattern"].Value);
                        }
                    }

                    l_stopWatch.Stop();
                    // Standard error is read only after standard output has been consumed or the
                    // loop has stopped.
                    l_error = l_process.StandardError.ReadToEnd();
                    l_process.WaitForExit(5 * 1000);
                    l_process.Close();

                    Log.Write(Log.FileInfo(), Log.iPrio.LOG_DEBUG, $"TryGetLoopBackAdapterIndex.End: res={l_result}, index={l_index}, error={l_error}");
                }
                catch (System.Exception ex)
                {
                    Log.Write(Log.FileInfo(), ex);
                    l_result = false;
                    if (String.IsNullOrEmpty(l_error))
                        l_error = ex.Message;
                    else
                        l_error = $"{l_error}\r\n{ex.Message}";

                    if (l_process != null)
                        l_process.Close();
                }

                return Tuple.Create(l_result, l_index, l_error);
            });

            // On timeout the method returns false with a_index and a_error left null; the task
            // itself keeps running.
            if (!l_task.Wait(15 * 1000))
            {
                Log.Write(Log.FileInfo(), Log.iPrio.LOG_ERR, $"TryGetLoopBackAdapterIndex: Timeout waiting for task");
                return false;
            }

            var l_arr = l_task.Result;
            a_index = l_arr.Item2;
            a_error = l_arr.Item3;
            return l_arr.Item1;
        }

        public bool B2BuaStarted { get; private set; } = false;
        public bool B2BuaOnline { get; private set; } = false;
        public string B2BuaStatusMessage { get; private set; } = null;
        /// <summary>
        /// Reports true only when B2BuaEnabled and the backing field are both true; the private
        /// setter writes only the field.
        /// </summary>
        public bool IsB2BuaInitialized 
        {
            get 
            { 
                return B2BuaEnabled && m_isB2BuaInitialized;
            }
            private set { m_isB2BuaInitialized = value; }
        }
       
    } //FsGatewayPbx
} //namespace CALBEREL.Atlas.Telephony.PBX
