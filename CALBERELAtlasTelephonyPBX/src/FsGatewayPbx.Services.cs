/*
 * Shuts down and tears down a FreeSWITCH-backed SIP gateway PBX, reports its state, tracks call
 * counts and call quality for performance counters, and applies property edits. InternalStop runs
 * the stop under m_syncRoot, optionally waits on m_stopWaitHanlde, and then CompleteStoppingPbx
 * releases the B2BUA, the session subscription and the packet-capture processes. The m_stopping
 * and m_stopped flags let only one caller run the teardown. Property edits arrive in
 * EvtOnPropertyChange: an FmcGetConfig command snapshots every property, and a later FmcSetConfig
 * compares against that snapshot to choose between a full restart, targeted rewrites, or nothing.
 */
using CALBEREL.Atlas.Telephony.PBX.Extensions;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using CALBEREL.Atlas.Telephony.FreeSwitchStatusLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using CALBEREL.Atlas.Telephony.PBX;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsGatewayPbx : XccGatewayBase
    {
        #region Service functions on base class FmcBase
        /// <summary>
        /// Stops the gateway at most once; when a_waitForBackendAnswer is true it blocks on
        /// m_stopWaitHanlde before the final cleanup.
        /// </summary>
        private void InternalStop(bool a_waitForBackendAnswer)
        {
            // A quick check without the lock; it is repeated inside the lock because another
            // thread may start stopping between the two checks.
            if (m_stopped || m_stopping)
            {
                Log.Write(TraceLevel.Verbose, "SIP Gateway is currently restarting!");
                return;
            }

            // Marks that this call owns the stop, so the catch and finally blocks only complete
            // the stop or stop the log when this caller set m_stopping.
            bool done = false;


            try
            {
                lock (m_syncRoot)
                {
                    if (m_stopped || m_stopping)
                    {
                        Log.Write(TraceLevel.Verbose, "SIP Gateway is currently restarting!");
                        return;
                    }

                    // From here on this call is the owner, and m_stopping makes any concurrent or
                    // later call return early.
                    done = true;

                    m_stopping = true;

                    Log.Write(TraceLevel.Verbose, $"Start the stop process {SipProfileName} m_stopping {m_stopping}");

                    // The network info is removed and Off states are raised before the
                    // configuration and lines are torn down, so listeners see the gateway as down
                    // first.
                    XccSession.DeleteSipGwNetworkInfo(SipProfileName);

                    FireOnLineState(enumLineStates.Off);
                    FireOnPbxState(PBX.Pbx.PbxState.Off);

                    DeleteConfiguration();

                    if (Lines != null)
                    {
                        // Each line is cleaned up in its own try, so one failing line is logged
                        // and the remaining lines are still cleaned up; the cast relies on
                        // CreateLine producing FsFmcLine objects.
                        foreach (FsFmcLine line in Lines.Snapshot)
                        {
                            try
                            {
                                if (line != null)
                                {
                                    line.Cleanup(false); // avoid a restart inside a restart
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex);
                            }
                        }
                    }

                    // Asks the backend database to delete this gateway; SipProfileName is still
                    // set here because CompleteStoppingPbx clears it only later.
                    XccSession.LegControl.SendCalberelDbMessage(FsXmlLibOneNumber.GetCommandObjectDeleteFmcGateway(SipProfileName));
                }

                // The wait happens outside the lock, so m_syncRoot stays free for other code for
                // up to 40 seconds.
                if (a_waitForBackendAnswer)
                {
                    if (!m_stopWaitHanlde.WaitOne(40000)) //Weil das Löschen des Gateways auf dem FS sehr lange dauern kann
                    {
                        Log.Write(TraceLevel.Warning, "Timeout");
                    }
                }

                // Runs whether the wait was signalled or timed out, so a slow backend only delays
                // the teardown and never skips it.
                CompleteStoppingPbx();

                Log.Write(TraceLevel.Verbose, "End of stopWaitHandle " + SipProfileName);
            }
            catch (Exception ex)
            {
                Log.Write(TraceLevel.Error, "{0}.Stop exception:{1}", ToString(), ex.Message);
                // Completes the stop after a failure only if this call started it and
                // CompleteStoppingPbx has not already cleared m_stopping in its finally block.
                if (done && m_stopping)
                {
                    try
                    {
                        CompleteStoppingPbx();
                    }
                    catch (Exception ex2)
                    {
                        Log.Write(ex2);
                    }
                }
            }
            finally
            {
                try
                {
                    // Only the owning call stops the log; a caller that returned early leaves it
                    // running.
                    if (done)
                    {
                        Log.Stop();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Final teardown under m_syncRoot; the finally block always ends in the stopped state,
        /// even when a step throws.
        /// </summary>
        private void CompleteStoppingPbx()
        {
            lock (m_syncRoot)
            {
                try
                {
                    // Releases the B2BUA, then detaches OnLegControlEvent before deleting the
                    // gateway, so no leg-control events reach a half-torn-down instance.
                    DeinitB2Bua();

                    if (XccSession != null)
                    {
                        XccSession.LegControlEvent -= OnLegControlEvent;
                        XccSession.DeleteGateway(SipProfileName);
                    }

                    if (null != m_tcpDump)
                    {
                        try
                        {
                            Log.Write(TraceLevel.Info, "Kill WinDump Process");
                            // Exited is unhooked before Kill, so this deliberate kill does not run
                            // EvtOnExitProgram; Close and the null assignment run even if Kill
                            // throws.
                            m_tcpDump.Exited -= EvtOnExitProgram;
                            m_tcpDump.Kill();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(TraceLevel.Warning, "Process Kill Exception: {0}", ex.Message);
                        }
                        m_tcpDump.Close();
                        m_tcpDump = null;
                    }

                    if (null != m_tcpDumpSp)
                    {
                        try
                        {
                            Log.Write(TraceLevel.Info, "Kill WinDumpSp Process");
                            // The second capture process is handled the same way as the first.
                            m_tcpDumpSp.Exited -= EvtOnExitProgram;
                            m_tcpDumpSp.Kill();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(TraceLevel.Warning, "Process Kill Exception: {0}", ex.Message);
                        }
                        m_tcpDumpSp.Close();
                        m_tcpDumpSp = null;
                    }

                    // Clearing the cached CNO service class makes GwCnoServiceClass resolve it
                    // again from the properties after a restart.
                    m_cnoServiceClass = null;
                    SipProfileName = null;
                    SipDomainName = null;
                    SipB2BuaDomainName = null;
                }
                finally
                {
                    // Runs whether the teardown succeeded or failed, which leaves m_stopping false
                    // and m_stopped true so InternalStop rejects further stops.
                    Log.Write(TraceLevel.Verbose, "Set m_stopping to false and m_stopped to true " + SipProfileName);
                    m_stopping = false;
                    m_stopped = true;
                }

            }
        }

        /// <summary>
        /// Lines are created as FsFmcLine, which InternalStop depends on when it casts the snapshot
        /// to call Cleanup.
        /// </summary>
        protected override Line CreateLine()
        {
            return new FsFmcLine();
        }

        /// <summary>
        /// Creates a trace object.
        /// </summary>
        protected override TelTrace CreateTrace()
        {
            return base.CreateTrace();
        }

        /// <summary >
        /// Extended in FmcBase
        /// </summary>
        protected override void RegCfgInstalledLines(InstalledLines a_installedLines, ref int a_lastRegCfgHashValue)
        {
        }

        /// <summary>
        /// The name of the list box item that is being displayed. <br/>
        /// Extended in FmcBase
        /// </summary>
        public override string[] StateDescription
        {
            get
            {
                try
                {
                    // Builds the status text shown for this gateway; any exception while building
                    // it falls back to the base description at the end.
                    List<string> states = new List<string>();
                    states.Add(@"FsGatewayPbx/FsSipPbx.dll");
                    states.Add(@"    Version: " + GetAssemblyFileVersion());
                    states.Add(@"    State: " + State.ToString());
                    var lines = Lines.Snapshot;
                    // Counts are taken from one snapshot, so total, open and in-service refer to
                    // the same set; for example 5 lines with 3 Open and 2 Inservice read "5 / 3 /
                    // 2".
                    states.Add($@"    Lines (Count/Open/Inservice): {lines.Count} / {lines.Count(x => x.SimpleState.HasFlag(Line.LineState.Open))} / {lines.Count(x => x.SimpleState.HasFlag(Line.LineState.Inservice))}");
                    return states.ToArray();
                }
                catch { };
                return base.StateDescription;
            }
        }

        #endregion
        #region Service functions on class GatewayPbx
        /// <summary>
        /// Builds the internal dial-in number, optionally prefixed; with the prefix setting on, a
        /// prefix "0" and number "4711" give "04711".
        /// </summary>
        internal string GetConferenceDialInNumberIntern(string a_number)
        {
            string addToPhoneNo = string.Empty;

            if ((bool)Properties["ConferenceUsePrefixForDialIn"].Value)
            {
                addToPhoneNo = (string)Properties["XccGatewayInPrefix"].Value;
            }

            addToPhoneNo += a_number;

            return addToPhoneNo;
        }

        /// <summary>
        /// Counts a new call and pushes the total for this profile; when no SetCallsCountAction is
        /// set, the counter is left unchanged.
        /// </summary>
        internal void IncrementCalls()
        {
            using (TimedLock.Lock(m_perfMonLock))
            {
                if (SetCallsCountAction == null) return;

                m_callsCount++;

                SetCallsCountAction((string)Properties["XccProfileName"].Value, m_callsCount);
            }
        }

        /// <summary>
        /// Counts an ended call; the counter is clamped at zero, so an extra decrement cannot drive
        /// it negative.
        /// </summary>
        internal void DecrementCalls()
        {
            using (TimedLock.Lock(m_perfMonLock))
            {
                if (SetCallsCountAction == null) return;

                --m_callsCount;
                if (m_callsCount < 0) m_callsCount = 0;

                SetCallsCountAction((string)Properties["XccProfileName"].Value, m_callsCount);

                // Once no calls remain, the jitter and loss maxima are reset to 0 and published,
                // so idle counters do not keep old peaks.
                if (m_callsCount <= 0)
                {
                    m_maxJitter = 0;
                    SetMaxJitterAction((string)Properties["XccProfileName"].Value, m_maxJitter);

                    m_maxLostAvg = 0;
                    SetMaxLostAvgAction((string)Properties["XccProfileName"].Value, m_maxLostAvg);
                }
            }
        }

        /// <summary>
        /// Keeps the largest jitter and average loss seen, and publishes them at most about once
        /// every 10 seconds.
        /// </summary>
        internal void ChangeCallQualityInfo(int a_jitter, int a_lostAvg)
        {
            using var l = TimedLock.Lock(m_perfMonLock);
            if (a_jitter > m_maxJitter)
                m_maxJitter = a_jitter;

            if (a_lostAvg > m_maxLostAvg)
                m_maxLostAvg = a_lostAvg;

            // Elapsed time since the last publish; a value from 10 seconds or less ago only
            // updates the maxima.
            var timeStampSecondsNow = DateTime.Now;
            var differenceOfTimeStampSeconds = timeStampSecondsNow.Subtract(this.m_timestampCallQualityInfo);
            differenceOfTimeStampSeconds = new TimeSpan(differenceOfTimeStampSeconds.Ticks);

            if (differenceOfTimeStampSeconds.TotalMilliseconds > 10000)
            {
                // Jitter is published divided by 1000, so a peak of 25000 is reported as 25, while
                // loss is published as is; both maxima are then reset for the next window.
                SetMaxJitterAction?.Invoke((string)Properties["XccProfileName"].Value, m_maxJitter / 1000);
                SetMaxLostAvgAction?.Invoke((string)Properties["XccProfileName"].Value, m_maxLostAvg);

                m_maxLostAvg = 0;
                m_maxJitter = 0;
                m_timestampCallQualityInfo = DateTime.Now;
            }
        }

        /// <summary>
        /// Resolves the CNO service class from the XccGwCnoGuid property once and caches it; an
        /// empty or unparsable GUID returns null and is not cached, so it is tried again on each
        /// access.
        /// </summary>
        internal CnoServiceClass GwCnoServiceClass
        {
            get
            {
                if (m_cnoServiceClass != null) return m_cnoServiceClass;

                var cnoGuidString = (string)Properties["XccGwCnoGuid"].Value;
                if (string.IsNullOrEmpty(cnoGuidString)) return m_cnoServiceClass;

                Guid newGuid;
                if (Guid.TryParse(cnoGuidString, out newGuid))
                    m_cnoServiceClass = GetCnoService(newGuid);

                return m_cnoServiceClass;
            }
        }

        internal SipGatewayType GetSipType()
        {
            // Maps the integer XccGatewayType property onto the known gateway types; any other
            // value falls to Default.
            switch ((int)Properties["XccGatewayType"].Value)
            {
                case (int)SipGatewayType.UnifyHiPath3000:
                    {
                        return SipGatewayType.UnifyHiPath3000;
                    }
                case (int)SipGatewayType.UnifyOpenScapeBusiness:
                    {
                        return SipGatewayType.UnifyOpenScapeBusiness;
                    }
                case (int)SipGatewayType.UnifyOpenScapeVoice:
                    {
                        return SipGatewayType.UnifyOpenScapeVoice;
                    }
                case (int)SipGatewayType.UnifyOpenScape4000:
                    {
                        return SipGatewayType.UnifyOpenScape4000;
                    }
                case (int)SipGatewayType.AvayaACM:
                    {
                        return SipGatewayType.AvayaACM;
                    }
                case (int)SipGatewayType.AvayaIpOffice:
                    {
                        return SipGatewayType.AvayaIpOffice;
                    }
                case (int)SipGatewayType.AlcatelOXE:
                    {
                        return SipGatewayType.AlcatelOXE;
                    }
                case (int)SipGatewayType.AlcatelOXO:
                    {
                        return SipGatewayType.AlcatelOXO;
                    }
                case (int)SipGatewayType.CiscoCallManager:
                    {
                        return SipGatewayType.CiscoCallManager;
                    }
                case (int)SipGatewayType.Aastra400:
                    {
                        return SipGatewayType.Aastra400;
                    }
                case (int)SipGatewayType.AastraMxOne:
                    {
                        return SipGatewayType.AastraMxOne;
                    }
                case (int)SipGatewayType.InnovaPhoneV11:
                    {
                        return SipGatewayType.InnovaPhoneV11;
                    }
                default:
                    {
                        return SipGatewayType.Default;
                    }
            }
        }

        /// <summary>
        /// Conference dial-in number for parties external to the 3rd party PBX
        /// </summary>
        /// <returns>dial-in number</returns>
        public string GetConferenceDialInNumberExtern()
        {
            // Returns the ConferenceDialingNumber property unchanged, with no prefix added.
            return (string)Properties["ConferenceDialingNumber"].Value;
        }

        /// <summary>
        /// <para>Indicates whether the PBX attached to the gateway permits conferences.</para>
        /// <note>The outcome of this check is significant for overall availability of CTI based system conferences.</note>
        /// </summary>
        public bool CanConference()
        {
            return (bool)Properties["ConferencePermitted"].Value;
        }

        /// <summary>
        /// Writes trace output to a file. <br/>
        /// This virtual method extends its base class with 
        /// setting the logging level also of the SIP stack of the gateway instance.
        /// </summary>
        protected override SourceLevels SetLogging(string a_file, enumLogModes2 a_mode, int a_level)
        {
            // A null file name is treated as empty, so the string operations below do not throw.
            if (a_file == null)
                a_file = string.Empty;
            // The packet-capture file name comes from the log name with "_PBX_" replaced
            // case-insensitively, e.g. "gw_pbx_1.log" becomes "gw_WPCAP_1.log".
            var pcapLog = a_file;
            if (a_file.Contains("_PBX_", StringComparison.InvariantCultureIgnoreCase))
            {
                pcapLog = a_file.Replace("_PBX_", "_WPCAP_", StringComparison.InvariantCultureIgnoreCase);
            }

            // With capture already running and logging enabled, capture is updated at once and the
            // base logging is applied afterwards.
            if (m_tcpDump != null && a_level != 0)
            {
                // On Windows the B2BUA capture is updated by a separate call; elsewhere a single
                // call carries the B2BuaEnabled flag.
                if (XccSession.IsWindowsOs)
                {
                    UpdateSipLogging(pcapLog, a_level);
                    if (B2BuaEnabled)
                    {
                        UpdateSipLogging(pcapLog, a_level, true);
                    }
                }
                else
                {
                    UpdateSipLogging(pcapLog, a_level, B2BuaEnabled);
                }
                return base.SetLogging(a_file, a_mode, a_level);
            }

            // Otherwise base logging is applied first, and capture is set up by a delayed one-shot
            // timer.
            var result = base.SetLogging(a_file, a_mode, a_level);

            // once we reset because of the logging level new files are created and we have to set WinDump again
            Timer timer = null;
            // Fires once after 5000 ms, since a period of 0 disables repeats; the timer variable
            // is assigned long before the callback can run, so it can dispose itself.
            timer = new Timer((object state) =>
            {
                try
                {
                    if (XccSession.IsWindowsOs)
                    {
                        UpdateSipLogging(pcapLog, a_level);
                        if (B2BuaEnabled)
                        {
                            UpdateSipLogging(pcapLog, a_level, true);
                        }
                    }
                    else
                    {
                        UpdateSipLogging(pcapLog, a_level, B2BuaEnabled);
                    }
                    timer.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            , null, 5000, 0);
            // Returns the base result at once, without waiting for the delayed capture update.
            return result;
        }

        /// <summary>
        /// Decides whether a property edit is accepted and reacts to the command-style properties
        /// LogCommand and ConfigCommand.
        /// </summary>
        protected void EvtOnPropertyChange(Property a_prop, object a_oldValue, ref bool a_allowed)
        {
            // An edit is allowed only if its name is in one of the five tracked sets; FmcGetConfig
            // may override this below.
            a_allowed = m_dialplanRelevantProps.Contains(a_prop.Name) ||
                        m_aclRelevantProps.Contains(a_prop.Name) ||
                        m_gatewayRelevantProps.Contains(a_prop.Name) ||
                         m_noRestartNeeded.Contains(a_prop.Name) ||
            m_loggingRelevantProps.Contains(a_prop.Name);

            switch (a_prop.Name)
            {
                case "LogLevel":
                case "LogFile":
                case "LogMode2":
                    // A null old value skips the logging update, so only a change to an existing
                    // value reapplies logging.
                    if (a_oldValue != null)
                    {
                        UpdateLogging(false);
                    }
                    return;

                // LogCommand works as a one-shot trigger: the command runs, then the property is
                // set back to 0.
                case "LogCommand":
                    if (a_oldValue != null)
                    {
                        ExecuteLogCommand((int)a_prop.Value);
                    }
                    SetProperty("LogCommand", 0, false);
                    return;
                case "ConfigCommand":
                    {
                        int value = (int)a_prop.Value;

                        // Only a value that passes IsOnlyOneBitSet and an allowed edit are
                        // dispatched; otherwise the method returns before the old value is
                        // restored.
                        if (!value.IsOnlyOneBitSet() || !a_allowed)
                        {
                            return;
                        }

                        switch (value)
                        {
                            case (int)FsPbx.ConfigCommandType.FmcGetConfig:
                                // Getting the configuration is allowed only while the gateway
                                // state includes Available, but the snapshot is taken either way.
                                a_allowed = State.HasFlag(Pbx.PbxState.Available);
                                // Snapshots every property before the edit, to compare against
                                // later. A second FmcGetConfig without an FmcSetConfig between
                                // them replaces the earlier snapshot.
                                m_propsBeforeChange.Clear();
                                for (int i = 0; i < Properties.Count; i++)
                                {
                                    m_propsBeforeChange.Add(Properties[i].Name, Properties[i].Value.ToString());
                                }
                                break;

                            // Compares every current property with the snapshot and collects, per
                            // area, whether a restart or rewrite is needed.
                            case (int)FsPbx.ConfigCommandType.FmcSetConfig:

                                bool isDialplanRelevantProp = false;
                                bool isAclRelevantProp = false;
                                bool isGatewayRelevantProp = false;
                                bool isloggingRelevantProp = false;
                                for (int i = 0; i < Properties.Count; i++)
                                {
                                    Property property = Properties[i];
                                    m_propsAfterChange.Add(property.Name, property.Value.ToString());

                                    // For a new name, isNew short-circuits hasChanged, so the
                                    // snapshot is never indexed with a missing key.
                                    bool isNew = !m_propsBeforeChange.ContainsKey(property.Name);
                                    bool hasChanged = isNew || property.Value.ToString() != m_propsBeforeChange[property.Name];

                                    isDialplanRelevantProp = m_dialplanRelevantProps.Any(x => x == property.Name);
                                    isAclRelevantProp = m_aclRelevantProps.Any(x => x == property.Name);
                                    isGatewayRelevantProp = m_gatewayRelevantProps.Any(x => x == property.Name);
                                    isloggingRelevantProp = m_loggingRelevantProps.Any(x => x == property.Name);

                                    // The flags are OR-ed across all properties, so a single
                                    // changed property in an area is enough to mark that area.
                                    m_restartNeeded.m_forDialplan |= (isDialplanRelevantProp && (hasChanged || isNew));
                                    m_restartNeeded.m_forAcl |= (isAclRelevantProp && (hasChanged || isNew));
                                    m_restartNeeded.m_forGateway |= (isGatewayRelevantProp && (hasChanged || isNew));
                                    m_restartNeeded.m_forLogging |= (isloggingRelevantProp && (hasChanged || isNew));
                                }

                                // Properties present in the snapshot but missing now count as
                                // changes to whichever areas list them.
                                KeyValuePair<string, string>[] removedProps = m_propsBeforeChange.Where(x => !m_propsAfterChange.ContainsKey(x.Key)).ToArray();
                                if (removedProps.Any())
                                {
                                    m_restartNeeded.m_forDialplan |= removedProps.Any(x => m_dialplanRelevantProps.Contains(x.Key));
                                    m_restartNeeded.m_forAcl |= removedProps.Any(x => m_aclRelevantProps.Contains(x.Key));
                                    m_restartNeeded.m_forGateway |= removedProps.Any(x => m_gatewayRelevantProps.Contains(x.Key));
                                    m_restartNeeded.m_forLogging |= removedProps.Any(x => m_loggingRelevantProps.Contains(x.Key));
                                }

                                // With nothing relevant changed, tracking is reset and no action
                                // is taken.
                                if (!(m_restartNeeded.m_forDialplan || m_restartNeeded.m_forAcl || m_restartNeeded.m_forGateway || m_restartNeeded.m_forLogging))
                                {
                                    ResetPropertyChangeTracking();
                                    break;
                                }

                                // A gateway change takes precedence: a full Stop and Start
                                // replaces the dialplan, ACL and logging updates, which are then
                                // skipped.
                                if (m_restartNeeded.m_forGateway)
                                {
                                    ResetPropertyChangeTracking();
                                    Stop();
                                    Start();
                                    break;
                                }

                                // Without a gateway restart, only the affected parts are
                                // rewritten, in the order dialplan, ACL, logging.
                                if (m_restartNeeded.m_forDialplan)
                                    WriteDialplan(false);

                                if (m_restartNeeded.m_forAcl)
                                    WriteAcl();

                                if (m_restartNeeded.m_forLogging)
                                    UpdateLogging(false);

                                ResetPropertyChangeTracking();
                                break;
                        }

                        // Clears both snapshots and all four flags so the next FmcGetConfig and
                        // FmcSetConfig pair starts fresh.
                        void ResetPropertyChangeTracking()
                        {
                            m_propsBeforeChange.Clear();
                            m_propsAfterChange.Clear();
                            m_restartNeeded.m_forGateway = false;
                            m_restartNeeded.m_forAcl = false;
                            m_restartNeeded.m_forLogging = false;
                            m_restartNeeded.m_forDialplan = false;
                        }

                        // Restores the previous ConfigCommand value, so the command property does
                        // not keep the value just processed.
                        SetProperty("ConfigCommand", a_oldValue, false);
                        return;
                    }
            }
        }

        #endregion
    }
}
