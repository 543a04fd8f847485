/*
 * Runs an internal SIP gateway on a FreeSWITCH node and a B2BUA SIP server, exposed as a COM
 * telephony PBX object with a property set. Start marks the PBX started and calls InternalStart,
 * which first awaits any stop task left by an earlier Stop. It then writes the SIP profile,
 * dialplan and ACL XML through the leg control while it creates and starts the B2BUA SIP server.
 * Stop closes the session manager and registers InternalStop, which deletes the gateway and stops
 * and deletes the server in parallel. Each step records its progress as bit flags in
 * m_internalState under m_internalSync, so repeated starts and stops, node up/down events and a
 * stop requested mid-start (queued in m_nextJob) are resolved against those flags; server
 * connection events drive the reported PBX state.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Configuration.Profile;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.PBX.Internal;
using CALBEREL.Atlas.SipB2Bua;
using CALBEREL.Atlas.SipB2Bua.Client;
using CALBEREL.Atlas.SipB2Bua.Events;
using CALBEREL.Atlas.SipB2Bua.Server;

namespace CALBEREL.Atlas.Telephony.PBX
{
    #region FsInternalPbx

    /// <summary>
    /// CLASS: FsInternalPbx
    /// </summary>
    [ComVisible(true)]
    [Guid("6D74C480-911B-427A-9845-F8F0774FB608")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("FsInternalPbx.PhoneCmd")]
    public class FsInternalPbx : XccGatewayBase
    {
        #region InternalRunningState

        /// <summary>
        /// Progress flags for the start and stop sequences. Start steps use the low bits and stop
        /// steps use bits from 0x1000 up, so one value can hold both. Each async step sets its
        /// "doing" bit first and its "done" bit only on success. Composite values are tested with a
        /// nonzero AND, so (state &amp; Started) != 0 already holds once either ConfigWritten (0x4)
        /// or B2BuaStarted (0x10) is set, not only when both are.
        /// </summary>
        [Flags]
        private enum InternalRunningState
        {
            /// <summary>
            /// Value at construction and after a node-down report. InternalStop treats it as never
            /// started, and OnLegControlEvent may start the gateway again from it.
            /// </summary>
            Unknown = 0,

            /// <summary>
            /// InternalStart assigns this bit alone when it commits to a start, which drops every
            /// bit left by an earlier run.
            /// </summary>
            Starting = 0x1,
            /// <summary>
            /// Set by WriteConfigAsync before it writes; while it or ConfigWritten is set, a
            /// further call returns true without writing.
            /// </summary>
            WriteConfig = 0x2,
            ConfigWritten = 0x4,
            /// <summary>
            /// Set by StartSipServer before it creates the server; it stays set when that method
            /// returns false early.
            /// </summary>
            StartB2Bua = 0x8,
            B2BuaStarted = 0x10,

            /// <summary>
            /// Composite 0x14; the code checks it with a nonzero AND, so either done bit satisfies
            /// it.
            /// </summary>
            Started = ConfigWritten | B2BuaStarted,

            /// <summary>
            /// InternalStop assigns this bit alone, which drops all start bits, including Starting.
            /// </summary>
            Stopping = 0x1000,
            DeleteConfig = 0x2000,
            ConfigDeleted = 0x4000,
            StopB2Bua = 0x8000,
            B2BuaStopped = 0x10000,

            /// <summary>
            /// Composite 0x14000. InternalStop ORs it in once both stop tasks have finished,
            /// whatever their outcome.
            /// </summary>
            Stopped = ConfigDeleted | B2BuaStopped,
        }

        #endregion

        #region m_internalState

        /// <summary>
        /// Current start/stop progress. Every read and write happens inside a TimedLock on
        /// m_internalSync, because the async steps update it from thread pool continuations.
        /// </summary>
        private InternalRunningState m_internalState;

        #endregion

        #region NextJob

        /// <summary>
        /// Work deferred while a start is in flight; the shown code only ever sets Stopping.
        /// </summary>
        private enum NextJob
        {
            Unknown = 0,

            Starting = 1,
            Stopping = 2
        }

        #endregion

        #region m_nextJob

        /// <summary>
        /// InternalStop sets this when it is called between Starting and the first done bit.
        /// InternalStart clears it after its start tasks finish and then runs InternalStop on the
        /// thread pool.
        /// </summary>
        private NextJob m_nextJob;

        #endregion

        #region m_pbxState

        /// <summary>
        /// PBX state as reported to listeners. Start and Stop use it to ignore repeated calls, and
        /// the server connection handler uses it to drop duplicate in-service/out-of-service
        /// reports.
        /// </summary>
        private PbxState m_pbxState = PbxState.OutOfService;

        #endregion

        #region m_onLegControlEventInitialized

        /// <summary>
        /// Records whether OnLegControlEvent is attached to XccSession.LegControlEvent, so the
        /// handler is added at most once per start and removed at most once per stop.
        /// </summary>
        private bool m_onLegControlEventInitialized;

        #endregion

        #region m_sessionManager

        /// <summary>
        /// InternalStart creates and initialises a new manager for each committed start, and Stop
        /// closes it and sets it to null. EvtOnB2BuaServerConnection sets its State.
        /// </summary>
        private FsInternalSessionManager m_sessionManager;

        /// <summary>
        /// If the SIP server is in the state 'InService', only then the manager is valid! 
        /// </summary>
        /// <seealso cref="FsInternalSessionManager.State"/>
        public FsInternalSessionManager SessionManager
        {
            get { return m_sessionManager; }
        }
        #endregion

        #region m_internalSync

        /// <summary>
        /// Lock object for m_internalState, m_nextJob, m_pbxState and the event-handler flag; all
        /// accesses shown go through TimedLock.Lock on it.
        /// </summary>
        private object m_internalSync = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// CONSTRUCTOR FsInternalPbx
        /// </summary>
        public FsInternalPbx()
        {
            #region Create the properties of the Pbx.

            // Builds the full property list in this order: the base PBX properties, the read-only
            // system identifiers, the logging and gateway settings, and the B2BUA sofia
            // properties.
            var props = new List<Property>();
            props.AddRange(PropsPbx);

            props.Add(new TelProperty("Version", Property.PropertyType.Int, Property.PropertyFlag.ReadOnly, 4096));
            // Same value as the class's Guid attribute, written in lowercase with braces.
            props.Add(new TelProperty("SystemCLSID", Property.PropertyType.String, Property.PropertyFlag.ReadOnly, "{6d74c480-911b-427a-9845-f8f0774fb608}"));
            props.Add(new TelProperty("SystemName", Property.PropertyType.String, Property.PropertyFlag.ReadOnly, "FreeSwitch"));
            props.Add(new TelProperty("SystemFlags", Property.PropertyType.Int, Property.PropertyFlag.ReadOnly, enumLineFlags.PBXTYPE_SIP | enumLineFlags.PBXTYPE_XCC));

            // At runtime EvtOnPropertyChange marks changes as allowed only for LogFile, LogMode2,
            // LogLevel and LogCommand.
            props.Add(new TelProperty("LogFile", Property.PropertyType.String, Property.PropertyFlag.None, ""));
            props.Add(new TelProperty("LogMode2", Property.PropertyType.Int, Property.PropertyFlag.None, 0));
            props.Add(new TelProperty("LogLevel", Property.PropertyType.Int, Property.PropertyFlag.None, 0));
            // Acts as a trigger: when it is changed, EvtOnPropertyChange runs the command and
            // writes it back to 0.
            props.Add(new TelProperty("LogCommand", Property.PropertyType.Int, Property.PropertyFlag.None, 0));
            props.Add(new TelProperty("EnableRegCfg", Property.PropertyType.Bool, Property.PropertyFlag.None, true));
            props.Add(new TelProperty("ReplaceNumbers", Property.PropertyType.String, Property.PropertyFlag.None, ""));
            props.Add(new TelProperty("XccProfileName", Property.PropertyType.String, Property.PropertyFlag.None, "InternalGw"));
            props.AddRange(InitB2BuaSofiaProperties());
            // GetDialplan uses this value as the name of the outbound dialplan context it builds.
            props.Add(new TelProperty("GwB2BuaSetting_context", Property.PropertyType.String, Property.PropertyFlag.None, "InternalGw_SP_outbound"));

            var wdata = new List<Property>();
            var sdata = new List<Property>();

            #endregion

            Init(props, wdata, sdata); // do it after props and todo settings

            // Later property changes pass through EvtOnPropertyChange, which decides whether the
            // change is allowed and reapplies logging.
            OnPropertyChange += EvtOnPropertyChange;
        }

        #endregion

        #region Start

        /// <summary>
        /// Marks the PBX started and begins the asynchronous gateway start. It returns before the
        /// gateway runs, because InternalStart is async void and is not awaited. Exceptions are
        /// logged, not thrown.
        /// </summary>
        public override void Start()
        {
            VerifyInitialized();

            try
            {
                // The check and the update happen under one lock, so two concurrent Start calls
                // cannot both pass. The early return fires only when m_pbxState is exactly
                // Started.
                using (TimedLock.Lock(m_internalSync))
                {
                    if (m_pbxState == PbxState.Started)
                        return;
                    m_pbxState = PbxState.Started;
                }

                // Logging is configured from the current property values before anything else is
                // logged.
                SetLogging((string)Properties["LogFile"].Value, (enumLogModes2)Properties["LogMode2"].Value, (int)Properties["LogLevel"].Value);
                Log.Write(Log.FileInfo("Start"), Log.Prio.Information, "Start " + SipProfileName + " Gateway");
                // Started is reported before the gateway runs. A failed start later reports
                // Started|OutOfService, and EvtOnB2BuaServerConnection reports InService once the
                // server connects.
                FireOnPbxState(PbxState.Started);

                // Falls back to the shared SessionControl instance when no session was assigned.
                if (XccSession == null)
                    XccSession = SessionControl.Instance;

                #region Write configuration

                InternalStart();

                #endregion
            }
            catch (Exception ex)
            {
                Log.Write(Log.FileInfo("Start"), ex);
            }
        }

        /// <summary>
        /// Async void, so callers can neither await it nor see its exceptions; every failure is
        /// caught and turns into an out-of-service notification. Start calls it, and so does
        /// OnLegControlEvent when the FreeSWITCH node comes back up.
        /// </summary>
        private async void InternalStart()
        {
            // Stays true only while no start step failed and no exception occurred; when it is
            // false, Started|OutOfService is fired at the end.
            bool gwStop = true;

            try
            {
                Log.Write(Log.FileInfo("InternalStart"), Log.Prio.Information, "InternalStart check state.");

                // A previous Stop registers its InternalStop task under the same profile name.
                // Awaiting it here lets the old config deletion and server teardown finish before
                // a new gateway is written and created under that name. The task's bool only
                // selects the log message.
                var oldGwStopTask = XccSession.DeleteGatewayStopTask(SipProfileName);
                if (oldGwStopTask != null)
                {
                    if (await oldGwStopTask)
                        Log.Write(Log.FileInfo("InternalStart"), Log.Prio.Information, "Old SIP Gw instance stopped successfully!");
                    else
                        Log.Write(Log.FileInfo("InternalStart"), Log.Prio.Information, "Old SIP Gw instance stopped with errors!");
                }


                using (TimedLock.Lock(m_internalSync))
                {
                    // The handler is attached here if it is not attached yet. InternalStop
                    // detaches it and clears the flag, so the next start attaches it again.
                    if(!m_onLegControlEventInitialized)
                    {
                        XccSession.LegControlEvent += OnLegControlEvent;
                        m_onLegControlEventInitialized = true;
                    }

                    // If the session is not fully started, the start is abandoned here with the
                    // handler already attached. gwStop is still true, so no out-of-service state
                    // is fired, and a later node-up event calls InternalStart again.
                    if (!XccSession.IsStartedComplete)
                    {
                        Log.Write(Log.FileInfo("InternalStart"), Log.Prio.Information, "XccSession is not ready yet.");
                        return;
                    }

                    // Either done bit counts as started here, so a new start is refused while any
                    // step of the earlier start succeeded and no stop or node-down has reset the
                    // state.
                    if ((m_internalState & InternalRunningState.Started) != 0)
                    {
                        Log.Write(Log.FileInfo("InternalStart"), Log.Prio.Information, "Gateway is started!");
                        return;
                    }

                    // Starting without a done bit means the start tasks of another call are still
                    // running.
                    if ((m_internalState & InternalRunningState.Starting) != 0)
                    {
                        Log.Write(Log.FileInfo("InternalStart"), Log.Prio.Information, "Gateway is starting!");
                        return;
                    }

                    // A new session manager is created for each committed start. The server
                    // connection handler sets its State, so it has to exist before the server is
                    // started below.
                    m_sessionManager = new FsInternalSessionManager(this, Log.Trace);
                    m_sessionManager.Init();

                    // Assigning instead of OR-ing discards bits from any earlier run, so the
                    // guards in WriteConfigAsync and StartSipServer start from a clear state.
                    m_internalState = InternalRunningState.Starting;
                }

                // Config writing and server start run concurrently. Each catches its own
                // exceptions and reports success through a done bit, so the outcome is read from
                // m_internalState rather than from the tasks. After ConfigureAwait(false) the rest
                // runs on a thread pool thread.
                await Task.WhenAll(WriteConfigAsync(), StartSipServer()).ConfigureAwait(false);

                using (TimedLock.Lock(m_internalSync))
                {
                    // Both done bits are checked separately, so each failed step is logged.
                    if ((m_internalState & InternalRunningState.ConfigWritten) == 0)
                    {
                        Log.Write(Log.FileInfo("InternalStart"), Log.Prio.Error, "Config error!");
                        gwStop = false;
                    }

                    if ((m_internalState & InternalRunningState.B2BuaStarted) == 0)
                    {
                        Log.Write(Log.FileInfo("InternalStart"), Log.Prio.Error, "B2Bua error!");
                        gwStop = false;
                    }

                    if (gwStop)
                        Log.Write(Log.FileInfo("InternalStart"), Log.Prio.Information, "Gateway is started successfully.");
                    else
                        Log.Write(Log.FileInfo("InternalStart"), Log.Prio.Error, "Error while starting!");

                    // A Stop that arrived during the start only queued itself in m_nextJob. Now
                    // that the start tasks have finished, the stop runs on the thread pool and is
                    // not awaited.
                    if (m_nextJob == NextJob.Stopping)
                    {
                        m_nextJob = NextJob.Unknown;
                        Task.Run(() => { InternalStop(); }).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception anywhere above counts as a failed start.
                gwStop = false;
                Log.Write(Log.FileInfo("InternalStart"), e);
            }

            try
            {
                // Fired outside the lock and in its own try, so a throwing subscriber is only
                // logged.
                if (gwStop == false)
                    FireOnPbxState(PbxState.Started | PbxState.OutOfService);
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("InternalStart"), e);
            }
        }

        #endregion

        #region Stop

        /// <summary>
        /// Stop the service and delete the Gateway
        /// </summary>
        public override void Stop()
        {
            VerifyInitialized();

            try
            {
                // Repeated Stop calls are ignored; the check and the change happen together under
                // the lock.
                using (TimedLock.Lock(m_internalSync))
                {
                    if (m_pbxState == PbxState.Stopped)
                        return;
                    m_pbxState = PbxState.Stopped;
                }

                Log.Write(Log.FileInfo("Stop"), Log.Prio.Information, "Stop " + SipProfileName + " Gateway");

                try
                {
                    // Exceptions from subscribers of the Stopped notification are swallowed, so
                    // the session manager is still closed and the stop task still registered.
                    FireOnPbxState(PbxState.Stopped);
                }
                catch
                {
                }

                // After this, SessionManager returns null until the next committed start.
                m_sessionManager?.Close();
                m_sessionManager = null;
                // InternalStop runs synchronously up to its first await, and its task is handed to
                // the session under the profile name; the next InternalStart for this profile
                // retrieves and awaits it.
                XccSession.AddGatewayStopTask(SipProfileName, InternalStop());
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("Stop"), e);
            }
            finally
            {
                // In finally, so logging is stopped even when the Stop call was ignored as a
                // repeat, because a return inside try still runs finally.
                Log.Stop();
            }
        }

        /// <summary>
        /// Tears the gateway down unless there is nothing to stop. It returns true for every case
        /// it handles, including the no-op and deferred cases, and returns false only when an
        /// exception reaches its own catch.
        /// </summary>
        private async Task<bool> InternalStop()
        {
            bool result = true;

            try
            {
                using (TimedLock.Lock(m_internalSync))
                {
                    // Unknown means no start has committed yet, or a node-down report reset the
                    // state; nothing is torn down.
                    if (m_internalState == InternalRunningState.Unknown)
                    {
                        Log.Write(Log.FileInfo("InternalStop"), Log.Prio.Information, "At first, a 'start' is required!");
                        return true;
                    }

                    // Starting is set but no done bit is, so the start tasks are still running.
                    // The stop is queued in m_nextJob once, and InternalStart runs it after its
                    // tasks finish.
                    if ((m_internalState & InternalRunningState.Starting) != 0 && (m_internalState & InternalRunningState.Started) == 0)
                    {
                        Log.Write(Log.FileInfo("InternalStop"), Log.Prio.Information, "Gateway is starting.");
                        if (m_nextJob != NextJob.Stopping)
                        {
                            Log.Write(Log.FileInfo("InternalStop"), Log.Prio.Information, "Set 'stop' as next job.");
                            m_nextJob = NextJob.Stopping;
                        }
                        return true;
                    }

                    // Either stop done bit counts, so a stop in which config deletion already
                    // succeeded is reported as stopped.
                    if ((m_internalState & InternalRunningState.Stopped) != 0)
                    {
                        Log.Write(Log.FileInfo("InternalStop"), Log.Prio.Information, "Gateway is stopped!");
                        return true;
                    }

                    if ((m_internalState & InternalRunningState.Stopping) != 0)
                    {
                        Log.Write(Log.FileInfo("InternalStop"), Log.Prio.Information, "Gateway is stopping!");
                        return true;
                    }

                    // Assigning Stopping alone drops every start bit and clears the guards of
                    // DeleteConfigAsync and StopB2Bua.
                    m_internalState = InternalRunningState.Stopping;

                    // Detaching the handler keeps node-up events from restarting the gateway
                    // during or after the stop; the next InternalStart attaches it again.
                    if (m_onLegControlEventInitialized)
                    {
                        XccSession.LegControlEvent -= OnLegControlEvent;
                        m_onLegControlEventInitialized = false;
                    }
                }

                // Both tasks are started before awaiting. Each method catches its own exceptions,
                // so the tasks complete with a bool, and .Result is read only after both have
                // completed: index 0 is the config delete, index 1 the server stop.
                var taskArr = new[] { DeleteConfigAsync(), StopB2Bua() };
                await Task.WhenAll(taskArr).ConfigureAwait(false);

                if (!taskArr[0].Result)
                {
                    result = false;
                    Log.Write(Log.FileInfo("InternalStop"), Log.Prio.Error, "'Delete-Config' error!");
                }

                if (!taskArr[1].Result)
                {
                    result = false;
                    Log.Write(Log.FileInfo("InternalStop"), Log.Prio.Error, "'Stop-B2Bua' error!");
                }

                if (result)
                    Log.Write(Log.FileInfo("InternalStop"), Log.Prio.Information, "Gateway is stopped successfully.");
                else
                    Log.Write(Log.FileInfo("InternalStop"), Log.Prio.Error, "Error while stopping!");

                using (TimedLock.Lock(m_internalSync))
                {
                    // Stopped is ORed in even after a failed step, so a later InternalStop call
                    // reports the gateway as stopped.
                    m_internalState |= InternalRunningState.Stopped;
                }
                // Reaching this point gives true; failures of the individual steps appear only in
                // the log.
                return true;
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("InternalStop"), e);
            }

            return false;
        }

        /// <summary>
        /// Deletes the sofia gateway for this profile and domain through the leg control and
        /// returns that call's result. The DeleteConfig/ConfigDeleted guard makes a second call
        /// within one stop run return true without doing anything.
        /// </summary>
        private async Task<bool> DeleteConfigAsync()
        {
            try
            {
                Log.Write(Log.FileInfo("DeleteConfigAsync"), Log.Prio.Information, "Delete configuration.");

                using (TimedLock.Lock(m_internalSync))
                {
                    if ((m_internalState & (InternalRunningState.DeleteConfig | InternalRunningState.ConfigDeleted)) != 0)
                    {
                        Log.Write(Log.FileInfo("DeleteConfigAsync"), Log.Prio.Debug, "Nothing todo.");
                        return true;
                    }

                    m_internalState |= InternalRunningState.DeleteConfig;
                }

                // This result decides both the return value and whether ConfigDeleted is set.
                var test = await XccSession.LegControl.TryDeleteSofiaGatewayAsync(SipProfileName, SipDomainName).ConfigureAwait(false);
                if (!test)
                {
                    Log.Write(Log.FileInfo("DeleteConfigAsync"), Log.Prio.Error, "'Delete-Config' error!");
                }
                else
                {
                    Log.Write(Log.FileInfo("DeleteConfigAsync"), Log.Prio.Information, "Configuration written successfully.");

                    using (TimedLock.Lock(m_internalSync))
                    {
                        m_internalState |= InternalRunningState.ConfigDeleted;
                    }
                }
                return test;
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("DeleteConfigAsync"), e);
            }

            return false;
        }

        /// <summary>
        /// Writes the SIP profile, dialplan and ACL concurrently and sets ConfigWritten only when
        /// all three succeed; InternalStart reads that bit to judge the config step.
        /// </summary>
        private async Task<bool> WriteConfigAsync()
        {
            try
            {
                Log.Write(Log.FileInfo("WriteConfigAsync"), Log.Prio.Information, "Write configuration.");

                using (TimedLock.Lock(m_internalSync))
                {
                    if ((m_internalState & (InternalRunningState.WriteConfig | InternalRunningState.ConfigWritten)) != 0)
                    {
                        Log.Write(Log.FileInfo("WriteConfigAsync"), Log.Prio.Debug, "Nothing todo.");
                        return true;
                    }

                    m_internalState |= InternalRunningState.WriteConfig;
                }

                // All three writes are started before the await. Each catches its own exceptions,
                // so WhenAll completes and every .Result is a bool; indexes follow creation order:
                // 0 profile, 1 dialplan, 2 ACL.
                Task<bool>[] taskArr = null;
                taskArr = new[]
                {
                    WriteSipProfileAsync(),
                    WriteDialPlanAsync(),
                    WriteAclAsync()
                };

                await Task.WhenAll(taskArr).ConfigureAwait(false);

                bool result = true;
                // Every part is checked, so each failure is logged rather than only the first.
                if (!taskArr[0].Result)
                {
                    Log.Write(Log.FileInfo("WriteConfigAsync"), Log.Prio.Error, "'Write-SIP-Profile' error!");
                    result = false;
                }
                if (!taskArr[1].Result)
                {
                    Log.Write(Log.FileInfo("WriteConfigAsync"), Log.Prio.Error, "'Write-Dialplan' error!");
                    result = false;
                }
                if (!taskArr[2].Result)
                {
                    Log.Write(Log.FileInfo("WriteConfigAsync"), Log.Prio.Error, "'Write-ACL' error!");
                    result = false;
                }
                if (result)
                {
                    Log.Write(Log.FileInfo("WriteConfigAsync"), Log.Prio.Information, "Configuration written successfully.");

                    using (TimedLock.Lock(m_internalSync))
                    {
                        m_internalState |= InternalRunningState.ConfigWritten;
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("WriteConfigAsync"), e);
            }

            return false;
        }

        /// <summary>
        /// Builds the sofia profile XML from the configured properties and sets it as a sofia
        /// gateway named after the profile, passing along the builder's error string and null. An
        /// invalid profile throws, and the catch turns that into false.
        /// </summary>
        private async Task<bool> WriteSipProfileAsync()
        {
            try
            {
                Log.Write(Log.FileInfo("WriteSipProfileAsync"), Log.Prio.Information, "Writing SIP profile");
                string xml;
                string errStr;

                if (TryGetB2BuaSofiaProfileXmlString(out xml, out errStr) == false)
                    throw new ApplicationException("Invalid SIP profile configuration!");

                return await XccSession.LegControl.TrySetSofiaGatewayAsync(SipProfileName, xml, errStr, null).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("WriteSipProfileAsync"), e);
            }

            return false;
        }

        /// <summary>
        /// Serialises the dialplan from GetDialplan and sets it as dialplan configuration.
        /// GetDialplan returns null when building failed, which throws here and becomes false.
        /// </summary>
        private async Task<bool> WriteDialPlanAsync()
        {
            try
            {
                Log.Write(Log.FileInfo("WriteDialPlanAsync"), Log.Prio.Information, "Writing Dialplan");

                var dialPlan = GetDialplan();
                if (dialPlan == null)
                    throw new ApplicationException("The dialplan may not be null!");

                string xml;
                string errStr;
                // A serialisation error throws with the helper's message, so the log shows the
                // reason.
                if (ConfigHelper.TryGetConfigXmlString(dialPlan, out xml, out errStr) == false)
                    throw new ApplicationException(errStr);

                return await XccSession.LegControl.TrySetConfigXmlAsync(xml, enumConfigurationType.dialplan).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("WriteDialPlanAsync"), e);
            }

            return false;
        }

        /// <summary>
        /// Serialises the ACL from GetAcl and sets it as acl configuration. GetAcl has no catch of
        /// its own, so its exceptions also land in this catch and give false.
        /// </summary>
        private async Task<bool> WriteAclAsync()
        {
            try
            {
                Log.Write(Log.FileInfo("WriteAclAsync"), Log.Prio.Information, "Writing ACL");

                var acl = GetAcl();
                if (acl == null)
                    throw new ApplicationException("The acl may not be null!");

                string xml;
                string errStr;
                if (ConfigHelper.TryGetConfigXmlString(acl, out xml, out errStr) == false)
                    throw new ApplicationException(errStr);

                return await XccSession.LegControl.TrySetConfigXmlAsync(xml, enumConfigurationType.acl).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("WriteAclAsync"), e);
            }

            return false;
        }

        /// <summary>
        /// Creates the B2BUA SIP server for this profile from the configured addresses and ports,
        /// subscribes to its events and starts it. B2BuaStarted is set only when the server's start
        /// callback reports Started. Each validation failure returns false with StartB2Bua still
        /// set, which InternalStart reports as a B2Bua error.
        /// </summary>
        private async Task<bool> StartSipServer()
        {
            try
            {
                Log.Write(Log.FileInfo("StartSipServer"), Log.Prio.Information, "Starting B2Bua SIP server instance.");

                using (TimedLock.Lock(m_internalSync))
                {
                    // A server start already begun or finished in this run returns true without
                    // creating a second server.
                    if ((m_internalState & (InternalRunningState.StartB2Bua | InternalRunningState.B2BuaStarted)) != 0)
                        return true;

                    m_internalState |= InternalRunningState.StartB2Bua;
                }

                // The B2BUA is a shared instance; keeping it in m_b2bua lets StopB2Bua delete the
                // server from it later.
                m_b2bua = SipB2Bua.SipB2Bua.Instance;

                string ipStr = null;

                ipStr = (string)Properties["XccGwB2BuaLocalIP"].Value;
                IPAddress localB2BuaAddress;
                // Addresses must be non-blank IP literals; host names fail because only
                // IPAddress.TryParse is used.
                if (String.IsNullOrWhiteSpace(ipStr) || IPAddress.TryParse(ipStr, out localB2BuaAddress) == false)
                {
                    Log.Write(Log.FileInfo("StartSipServer"), Log.Prio.Error, "Invalid value 'XccGwB2BuaLocalIP'");
                    return false;
                }

                ipStr = (string)Properties["XccGwLocalIP"].Value;
                IPAddress localAddress;
                if (String.IsNullOrWhiteSpace(ipStr) || IPAddress.TryParse(ipStr, out localAddress) == false)
                {
                    Log.Write(Log.FileInfo("StartSipServer"), Log.Prio.Error, "Invalid value 'XccGwLocalIP'");
                    return false;
                }

                int port = (int)Properties["XccGwB2BuaLocalPort"].Value;
                // Ports must lie in 0..65535, the range IPEndPoint accepts; a value such as 70000
                // is rejected here instead of throwing in the IPEndPoint constructor below.
                if (port < 0 || port > 0xFFFF)
                {
                    Log.Write(Log.FileInfo("StartSipServer"), Log.Prio.Error, "Invalid value 'XccGwB2BuaLocalPort'");
                    return false;
                }

                int remotePort = (int)Properties["XccGwB2BuaRemotePort"].Value;
                if (remotePort < 0 || remotePort > 0xFFFF)
                {
                    Log.Write(Log.FileInfo("StartSipServer"), Log.Prio.Error, "Invalid value 'XccGwB2BuaRemotePort'");
                    return false;
                }

                int keepAlive = (int)Properties["XccB2BuaKeepAliveInterval"].Value;
                // Values below 60 are raised to 60, and the value is multiplied by 1000 when
                // passed to TryGenerateSipServer. For example, a configured 30 becomes 60 and is
                // passed as 60000.
                if (keepAlive < 60)
                {
                    Log.Write(Log.FileInfo("StartSipServer"), Log.Prio.Debug, $"[XccB2BuaKeepAliveInterval] a smaller value like 60 is not possible and will set!");
                    keepAlive = 60;
                }

                bool result = false;
                string msg = null;


                // Local callback that writes into the captured result and msg. If the argument is
                // not a StartEventArgs, args is null, the resulting NullReferenceException is
                // caught and its message kept, and result stays false.
                void CreateSessionArgs(B2BuaEventArgs a_args)
                {
                    try
                    {
                        var args = a_args as StartEventArgs;
                        result = args.Started;
                        if (!String.IsNullOrEmpty(args.Message))
                            msg = args.Message;
                    }
                    catch (Exception e)
                    {
                        msg = e.Message;
                    }
                }

                SipServer server;
                // The first endpoint pairs XccGwLocalIP with XccGwB2BuaLocalPort. The second pairs
                // XccGwB2BuaLocalIP with XccGwB2BuaRemotePort. On failure msg carries the reason.
                if (m_b2bua.TryGenerateSipServer(SipProfileName, new IPEndPoint(localAddress, port), new IPEndPoint(localB2BuaAddress, remotePort),
                        SipB2BuaDomainName, (int)Properties["XccB2BuaMaxThreadCount"].Value, keepAlive * 1000, GetB2BuaSipProtocol(), out server, out msg))
                {
                    // The handlers are subscribed before Start, so connection changes raised while
                    // the server starts reach EvtOnB2BuaServerConnection.
                    m_server = server;
                    m_server.OnConnectionState += EvtOnB2BuaServerConnection;
                    m_server.OnCommon += EvtOnB2BuaServerCommonEvent;
                }
                else
                {
                    Log.Write(Log.FileInfo("StartSipServer"), Log.Prio.Error, "Error while generating the Sip Server [{0}]", msg);
                    return false;
                }

                // Reset because TryGenerateSipServer wrote msg as an out argument. result must
                // start at false so that only a Started report from the callback counts as
                // success.
                result = false;
                msg = null;

                // Success is read from the variables set by CreateSessionArgs, not from the
                // awaited task.
                await m_server.Start(CreateSessionArgs).ConfigureAwait(false);
                if (result == false)
                {
                    Log.Write(Log.FileInfo("StartSipServer"), Log.Prio.Error, "Error while starting SIP server! Message -> " + msg);
                    return false;
                }

                using (TimedLock.Lock(m_internalSync))
                {
                    m_internalState |= InternalRunningState.B2BuaStarted;
                }

                return true;

            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("StartSipServer"), e);
            }

            return false;
        }

        /// <summary>
        /// Stops the server, then deletes it from the B2BUA by name, each reporting through a
        /// callback into the shared result and msg. Failures of either call are only logged; once
        /// both awaits complete, B2BuaStopped is set and true returned. With no server it returns
        /// false and leaves StopB2Bua set.
        /// </summary>
        private async Task<bool> StopB2Bua()
        {
            try
            {
                Log.Write(Log.FileInfo("StopB2Bua"), Log.Prio.Information, "Stopping B2Bua SIP server instance.");

                using (TimedLock.Lock(m_internalSync))
                {
                    if ((m_internalState & (InternalRunningState.StopB2Bua | InternalRunningState.B2BuaStopped)) != 0)
                        return true;

                    m_internalState |= InternalRunningState.StopB2Bua;
                }

                // m_server stays null if StartSipServer never got past TryGenerateSipServer.
                if (m_server == null)
                    return false;

                // Both callbacks share result and msg; the delete callback overwrites what the
                // stop callback set.
                bool result = false;
                string msg = null;

                // A non-StopEventArgs argument makes args null; the exception is caught and its
                // message kept in msg.
                void DeleteSessionArgs(B2BuaEventArgs a_args)
                {
                    try
                    {
                        var args = a_args as StopEventArgs;
                        result = args.Stopped;
                        if (!String.IsNullOrEmpty(args.Message))
                            msg = args.Message;
                    }
                    catch (Exception e)
                    {
                        msg = e.Message;
                    }
                }

                await m_server.Stop(DeleteSessionArgs).ConfigureAwait(false);
                if (result == false)
                {
                    Log.Write(Log.FileInfo("StopB2Bua"), Log.Prio.Error, "Error while stopping the SIP server! Message -> " + msg);
                }

                // Same pattern for the delete outcome, using DeleteSipServerEventArgs.
                void DeleteB2BuaSessionArgs(B2BuaEventArgs a_args)
                {
                    try
                    {
                        var args = a_args as DeleteSipServerEventArgs;
                        result = args.Deleted;
                        if (!String.IsNullOrEmpty(args.Message))
                            msg = args.Message;
                    }
                    catch (Exception e)
                    {
                        msg = e.Message;
                    }
                }

                await m_b2bua.DeleteSipServer(DeleteB2BuaSessionArgs, m_server.Name).ConfigureAwait(false);
                if (result == false)
                {
                    Log.Write(Log.FileInfo("StopB2Bua"), Log.Prio.Error, "Error while deleting the SIP server! Message -> " + msg);
                }


                using (TimedLock.Lock(m_internalSync))
                {
                    // Set even when stop or delete reported an error, so the Stopped test in
                    // InternalStop succeeds afterwards.
                    m_internalState |= InternalRunningState.B2BuaStopped;
                }

                return true;

            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("StopB2Bua"), e);
            }

            return false;
        }

        #endregion

        #region GetDialplan

        /// <summary>
        /// Builds two dialplan contexts in code: the outbound context named by
        /// GwB2BuaSetting_context with one extension, and a "&lt;profile&gt;_testcall" context for
        /// test calls. It returns null if building throws, and WriteDialPlanAsync turns that into a
        /// failure. Conditions are emitted in list order and FreeSWITCH evaluates them top to
        /// bottom, so the order decides which rule handles a number.
        /// </summary>
        private FreeSwitchXmlLib.dialplan GetDialplan()
        {
            FreeSwitchXmlLib.dialplan dialplan = null;
            try
            {
                // There is no function to fill the dialplan automatically - because we must have absolutly control over the dial plan!
                //
                // That means every change have an effekt on the safty
                //
                List<FreeSwitchXmlLib.dialplanContext> dialPlanConfigList = new List<FreeSwitchXmlLib.dialplanContext>();

                FreeSwitchXmlLib.dialplanContext newCtx = new FreeSwitchXmlLib.dialplanContext();
                newCtx.name = (string)Properties["GwB2BuaSetting_context"].Value;

                dialPlanConfigList.Add(newCtx);

                FreeSwitchXmlLib.dialplanContextExtension ctxExt = new FreeSwitchXmlLib.dialplanContextExtension();
                ctxExt.name = "outbound_softphone";

                List<FreeSwitchXmlLib.dialplanContextExtensionCondition> conditions = new List<FreeSwitchXmlLib.dialplanContextExtensionCondition>();

                // With STUN enabled, a condition without a field is placed first. It always
                // matches, so include_external_ip=true is set before the routing conditions below
                // are tested.
                if (StunEnabled)
                {
                    conditions.Add(new FreeSwitchXmlLib.dialplanContextExtensionCondition
                    {
                        action = new[]
                        {
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "set",
                                data = "include_external_ip=true"
                            }
                        }
                    });
                }

                // Test numbers such as "de_testcall" or "video_echo_testcall" get the call uuid in
                // a private P- SIP header and are transferred to the test-call context built
                // below. Break on-true stops the remaining conditions once one matches.
                conditions.Add(new FreeSwitchXmlLib.dialplanContextExtensionCondition
                {
                    field = "${destination_number}",
                    expression = "^(([a-z]{2})|video_(record|play|echo))_testcall$",
                    @break = "on-true",
                    action = new[]
                    {
                        new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                            application = "set",
                            data = "sip_rh_P-CALBEREL-Private=uuid=${uuid}"
                        },
                        new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                            application = "transfer",
                            data = "${destination_number} XML " + SipProfileName + "_testcall"
                        }
                    }
                });

                // start presentation-only audio+video
                conditions.Add(new FreeSwitchXmlLib.dialplanContextExtensionCondition
                {
                    field = "${destination_number}",
                    expression = "^(.+-screen)-p$",
                    @break = "on-true",
                    action = new[]
                    {
                        new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                            // For "room-screen-p" the capture $1 is "room-screen", so the answered
                            // caller joins conference "room-screen@screenShare" with the
                            // join-vid-floor member flag.
                            application = "answer"
                        },
                        new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                            application = "set",
                            data = "conference_member_flags=join-vid-floor"
                        },
                        new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                            application = "conference",
                            data = "$1@screenShare"
                        }
                    }
                });

                // start presentation-only video without audio
                conditions.Add(new FreeSwitchXmlLib.dialplanContextExtensionCondition
                {
                    field = "${destination_number}",
                    expression = "^.+-screen$",
                    @break = "on-true",
                    action = new[]
                    {
                        new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                            // A plain "room-screen" joins the same conference under its whole
                            // number. Because of the $ anchor, this rule does not catch
                            // "room-screen-p", which the rule above already handled.
                            application = "answer"
                        },
                        new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                            application = "conference",
                            data = "${destination_number}@screenShare"
                        }
                    }
                });

                // Fallback condition without a field, so it always matches. Any other destination
                // is answered and handed to the session's command application, with the
                // destination and caller numbers as arguments.
                conditions.Add(new FreeSwitchXmlLib.dialplanContextExtensionCondition
                {
                    action = new[]
                    {
                        new FreeSwitchXmlLib.dialplanContextExtensionConditionAction
                        {
                            application = "answer"
                        },
                        new FreeSwitchXmlLib.dialplanContextExtensionConditionAction
                        {
                            application = XccSession.XccCALBERELCommand, data = "CALBEREL_ConferenceIVR ${destination_number} ${caller_id_number} de"
                        }
                    }
                });

                ctxExt.condition = conditions.ToArray();
                // Items must be set on the first context before newCtx is reassigned below; the
                // list already holds that context by reference.
                newCtx.Items = new FreeSwitchXmlLib.dialplanContextExtension[] { ctxExt };

                newCtx = new FreeSwitchXmlLib.dialplanContext();
                // Matches the transfer target used by the outbound test-call rule; a profile named
                // "gw1" gives "gw1_testcall".
                newCtx.name = string.Format("{0}_testcall", SipProfileName);
                dialPlanConfigList.Add(newCtx);

                FreeSwitchXmlLib.dialplanContextExtension ctxTestExt = new FreeSwitchXmlLib.dialplanContextExtension();
                ctxTestExt.name = "testcall";
                // The three video tests end processing with break on-true. The language and
                // record-path conditions use break never, so they only set variables and
                // evaluation goes on to the final audio test.
                ctxTestExt.condition = new FreeSwitchXmlLib.dialplanContextExtensionCondition[]
                {
                    new FreeSwitchXmlLib.dialplanContextExtensionCondition
                    {
                        field = "${destination_number}",
                        expression = "^video_echo_testcall$",
                        @break = "on-true",
                        action = new[]
                        {
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction
                            {
                                // "video_echo_testcall" answers and echoes the caller's media
                                // back.
                                application = "answer"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction
                            {
                                application = "echo"
                            }
                        }
                    },

                    new FreeSwitchXmlLib.dialplanContextExtensionCondition
                    {
                        field = "${destination_number}",
                        expression = "^video_play_testcall$",
                        @break = "on-true",
                        action = new[]
                        {
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction
                            {
                                // Play and record use the same file name built from
                                // SipProfileB2BuaName and the caller number, so the play test
                                // replays what the record test stored.
                                application = "answer"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction
                            {
                                application = "play_fsv",
                                data = "recordings/" + SipProfileB2BuaName + "_${caller_id_number}_videotest.fsv"
                            }
                        }
                    },

                    new FreeSwitchXmlLib.dialplanContextExtensionCondition
                    {
                        field = "${destination_number}",
                        expression = "^video_record_testcall$",
                        @break = "on-true",
                        action = new[]
                        {
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction
                            {
                                application = "answer"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction
                            {
                                application = "record_fsv",
                                data = "recordings/" + SipProfileB2BuaName + "_${caller_id_number}_videotest.fsv"
                            }
                        }
                    },

                    new FreeSwitchXmlLib.dialplanContextExtensionCondition
                    {
                        field = "${destination_number}",
                        expression = "^en_testcall$",
                        @break = "never",
                        action = new[]
                        {
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction
                            {
                                // Inline set takes effect at once, so later conditions see it; for
                                // "en_testcall" lang_path becomes "en/gb/callie/testcall/".
                                inline = "true",
                                application = "set",
                                data = "lang_path=en/gb/callie/testcall/"
                            }
                        }
                    },

                    new FreeSwitchXmlLib.dialplanContextExtensionCondition
                    {
                        field = "${destination_number}",
                        expression = "^([a-z]{2})_testcall$",
                        @break = "never",
                        action = new[]
                        {
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction
                            {
                                // For "de_testcall" lang_path becomes "de/de/callie/testcall/",
                                // used below as the prefix of the prompt files.
                                inline = "true",
                                application = "set",
                                data = "lang_path=$1/$1/callie/testcall/"
                            }
                        }
                    },

                    new FreeSwitchXmlLib.dialplanContextExtensionCondition
                    {
                        field = "${sip_h_X-calberel-recordPath}",
                        expression = @"^[^'${}\r\n]+$",
                        @break = "never",
                        action = new[]
                        {
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction
                            {
                                // Runs only when the recording header is non-empty and contains no
                                // quote, $, brace or line break, because its value is substituted
                                // into a quoted uuid_record command. The call is then recorded to
                                // "<header>/<profile>_<caller>_testcall.wav".
                                application = "set",
                                data = "apiresult=${uuid_record ${uuid} start '${sip_h_X-calberel-recordPath}/" + SipProfileName + "_${caller_id_number}_testcall.wav'}"
                            }
                        }
                    },

                    new FreeSwitchXmlLib.dialplanContextExtensionCondition
                    {
                        action = new FreeSwitchXmlLib.dialplanContextExtensionConditionAction[]
                        {
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                // Final condition without a field, reached by every audio test
                                // that fell through. It waits, answers, plays a prompt and a tone,
                                // records up to 10 seconds from the caller, plays a prompt and the
                                // recording, removes the file in the background with an
                                // OS-specific path, then plays a closing prompt and tone and hangs
                                // up.
                                application = "sleep",
                                data = "1000"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "answer"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "set",
                                data = "playback_terminators=#"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "sleep",
                                data = "1000"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "playback",
                                data = "${lang_path}start_testcall.wav"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "playback",
                                data = "tone_stream://%(200,0,500,600,700)"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "record",
                                data = SipProfileName + "_${caller_id_number}_testcall.wav 10"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "playback",
                                data = "${lang_path}playback_testcall.wav"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "playback",
                                data = SipProfileName + "_${caller_id_number}_testcall.wav"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "set", // check raid case, if file deleted, don't play it twice.
                                data = XccSession.IsWindowsOs
                                    ? "apiresult=${bgapi("+XccSession.XccCALBERELCommand+" CALBEREL_RemoveFile sounds/" + SipProfileName + "_${caller_id_number}_testcall.wav)}"
                                    : "apiresult=${bgapi("+XccSession.XccCALBERELCommand+" CALBEREL_RemoveFile /usr/share/freeswitch/sounds/" + SipProfileName + "_${caller_id_number}_testcall.wav)}"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "playback",
                                data = "${lang_path}end_testcall.wav"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "playback",
                                data = "tone_stream://%(480,480,425);loops=3"
                            },
                            new FreeSwitchXmlLib.dialplanContextExtensionConditionAction {
                                application = "hangup"
                            }
                        }
                    }
                };

                // newCtx now refers to the second, test-call context.
                newCtx.Items = new FreeSwitchXmlLib.dialplanContextExtension[] { ctxTestExt };

                // Both contexts go into one dialplan document, in list order.
                dialplan = new FreeSwitchXmlLib.dialplan
                {
                    Items = dialPlanConfigList.ToArray()
                };
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("GetDialplan"), e);
            }

            return dialplan;
        }

        #endregion

        #region GetAcl

        /// <summary>
        /// Builds an ACL configuration with up to two network lists from pipe-separated CIDR
        /// properties. The local list allows only its ranges (default deny), and the WAN list
        /// denies its ranges (default allow). With both properties unset, the configuration has an
        /// empty list array.
        /// </summary>
        private FreeSwitchXmlLib.acl GetAcl()
        {
            List<FreeSwitchXmlLib.aclConfigurationNetworklistsList> acLists = new List<FreeSwitchXmlLib.aclConfigurationNetworklistsList>();
            // An empty value or the literal "localnet.auto" adds no local list.
            if (!String.IsNullOrEmpty((string)Properties["XccLocalACLs"].Value) && (string)Properties["XccLocalACLs"].Value != "localnet.auto")
            {
                List<FreeSwitchXmlLib.aclConfigurationNetworklistsListNode> nodes = new List<FreeSwitchXmlLib.aclConfigurationNetworklistsListNode>();
                foreach (var cidr in ((string)Properties["XccLocalACLs"].Value).Split('|'))
                {
                    nodes.Add(new FreeSwitchXmlLib.aclConfigurationNetworklistsListNode
                    {
                        type = "allow",
                        cidr = cidr
                    });
                }

                // Named after the profile, e.g. "gw1_localnet", so lists from different profiles
                // keep distinct names.
                acLists.Add(new FreeSwitchXmlLib.aclConfigurationNetworklistsList
                {
                    name = $"{SipProfileName}_localnet",
                    @default = "deny",
                    node = nodes.ToArray()
                });
            }

            // An empty value or the literal "wan_v4.auto" adds no WAN list; otherwise each segment
            // becomes a deny node.
            if (!String.IsNullOrEmpty((string)Properties["XccWanV4ACLs"].Value) && (string)Properties["XccWanV4ACLs"].Value != "wan_v4.auto")
            {
                List<FreeSwitchXmlLib.aclConfigurationNetworklistsListNode> nodes = new List<FreeSwitchXmlLib.aclConfigurationNetworklistsListNode>();
                foreach (var cidr in ((string)Properties["XccWanV4ACLs"].Value).Split('|'))
                {
                    nodes.Add(new FreeSwitchXmlLib.aclConfigurationNetworklistsListNode
                    {
                        type = "deny",
                        cidr = cidr
                    });
                }

                acLists.Add(new FreeSwitchXmlLib.aclConfigurationNetworklistsList
                {
                    name = $"{SipProfileName}_wan",
                    @default = "allow",
                    node = nodes.ToArray()
                });
            }

            // The configuration is named "acl_<profile>.conf", so each profile writes its own ACL
            // document.
            var acl = new FreeSwitchXmlLib.acl
            {

                configuration = new FreeSwitchXmlLib.aclConfiguration
                {
                    name = $"acl_{SipProfileName}.conf",
                    description = "Network Lists",
                    networklists = new FreeSwitchXmlLib.aclConfigurationNetworklists
                    {
                        list = acLists.ToArray()
                    }
                }
            };

            return acl;
        }

        #endregion

        #region GenerateSoftphoneClient

        /// <summary>
        /// Creates a SIP client on the running B2BUA server and blocks the caller up to 10 seconds.
        /// The arguments are passed through unchanged. It returns false with a_client null when
        /// there is no server, on timeout, when the server returns null, or when the task faults,
        /// since Wait rethrows as AggregateException and the catch logs it.
        /// </summary>
        internal bool GenerateSoftphoneClient(string a_sipUser, string a_sipPassword, string a_canonical, string a_name, int a_keepAliveInterval,
                out SipClient a_client)
        {
            a_client = null;

            if (m_server == null)
                return false;

            try
            {
                var task = m_server.GenerateSipClientAsync(a_sipUser, a_sipPassword, a_canonical, a_name, a_keepAliveInterval, 60);

                // Wait with a timeout returns false instead of throwing; turning that into an
                // exception sends it through the single catch.
                if (!task.Wait(TimeSpan.FromSeconds(10)))
                {
                    throw new ApplicationException("Timeout!");
                }

                if (task.Result == null)
                    throw new ApplicationException("Error while SIP Client creation");

                a_client = task.Result;

                return true;
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("GenerateSoftphoneClient"), e);
            }

            return false;
        }

        /// <summary>
        /// Passes the deletion of the client with the given SIP URI to the server, whose callback
        /// reports to a_action. With no server it returns at once and a_action is not called.
        /// </summary>
        internal void DeleteSoftphoneClient(Action<B2BuaEventArgs> a_action, string a_sipUri)
        {
            if (m_server == null)
                return;

            m_server.DeleteSipClient(a_action, a_sipUri);
        }

        #endregion

        #region EvtOnPropertyChange / EvtOnLegControlEvent

        /// <summary>
        /// If non-allowed vars changed -> set old Value
        /// </summary>
        private void EvtOnPropertyChange(Property a_prop, object a_oldValue, ref bool a_allowed)
        {
            // Only the logging properties set a_allowed; for any other name the flag stays as the
            // caller passed it.
            switch (a_prop.Name)
            {
                case "LogCommand":
                    a_allowed = true;
                    // The command runs only when there was an old value; the property is written
                    // back to 0 whether it ran or not.
                    if (a_oldValue != null)
                        ExecuteLogCommand((int)a_prop.Value);
                    // Reset LogCommand
                    SetProperty("LogCommand", 0, false);
                    break;

                case "LogFile":
                case "LogLevel":
                case "LogMode2":
                    a_allowed = true;
                    // Any of the three logging properties rebuilds logging with
                    // UpdateLogging(false), again only when an old value exists.
                    if (a_oldValue != null)
                        UpdateLogging(false);
                    break;
                default:
                    // Not allowed variable, override the new Value with the old value!
                    break;
            }
        }

        /// <summary>
        /// Handles only FreeSWITCH node status events. On node up with the session fully started,
        /// it restarts the gateway through InternalStart unless a start or stop is in progress or
        /// done. On node down it resets progress to Unknown without tearing anything down, so the
        /// next node-up starts the gateway again.
        /// </summary>
        protected void OnLegControlEvent(object sender, LegEventArgs a_ev)
        {
            try
            {
                switch (a_ev.LegControlMsg)
                {
                    case LegControlMsg.FreeSwitchNodeStatus:
                        FreeSwitchStatusConnectionEventArgs statusEvent = a_ev as FreeSwitchStatusConnectionEventArgs;

                        // Other event types carrying this message are ignored.
                        if (statusEvent == null)
                            return;

                        if (statusEvent.IsUp)
                        {
                            if (XccSession.IsStartedComplete)
                            {
                                using (TimedLock.Lock(m_internalSync))
                                {
                                    // Goes on only when Starting, Stopping and every done bit are
                                    // clear, e.g. after a node-down reset. InternalStart is called
                                    // after this lock is released and takes it again for its own
                                    // checks.
                                    if ((m_internalState & (InternalRunningState.Starting | InternalRunningState.ConfigWritten | InternalRunningState.B2BuaStarted)) != 0
                                        || (m_internalState & (InternalRunningState.Stopping | InternalRunningState.ConfigDeleted | InternalRunningState.B2BuaStopped)) != 0)
                                    {
                                        return;
                                    }
                                }
                                InternalStart();
                            }
                        }
                        else
                        {
                            using (TimedLock.Lock(m_internalSync))
                            {
                                // With Unknown, InternalStop treats the gateway as never started,
                                // and the node-up branch may call InternalStart again.
                                m_internalState = InternalRunningState.Unknown;
                            }
                        }

                        break;
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("OnLegControlEvent"), e);
            }
        }

        #endregion

        #region EvtOnB2BuaServerCommonEvent / EvtOnB2BuaServerConnection

        /// <summary>
        /// Subscribed in StartSipServer; common server events are received and ignored.
        /// </summary>
        private void EvtOnB2BuaServerCommonEvent(B2BuaEventArgs a_eventArgs)
        {
        }

        /// <summary>
        /// Maps server connection up/down to the PBX state, fires the matching notification and
        /// sets the session manager's State. Null events and events before initialisation are
        /// ignored, as are duplicate reports.
        /// </summary>
        private void EvtOnB2BuaServerConnection(ConnectionStateEventArgs a_eventArgs)
        {
            if (a_eventArgs == null)
                return;

            if (IsInitialized == false)
                return;

            try
            {
                using (TimedLock.Lock(m_internalSync))
                {
                    // && binds tighter than ||, so this reads (in service and up) or (out of
                    // service and down); with m_pbxState Started|InService, a second up report
                    // returns here.
                    if ((m_pbxState & PbxState.InService) == PbxState.InService && a_eventArgs.IsUp
                        || (m_pbxState & PbxState.OutOfService) != 0 && !a_eventArgs.IsUp)
                        return;

                    // The new state is written under the lock, and the notifications below are
                    // fired outside it.
                    m_pbxState = PbxState.Started | (a_eventArgs.IsUp ? PbxState.InService : PbxState.OutOfService);
                }

                if (a_eventArgs.IsUp)
                {
                    Log.Write(Log.FileInfo("EvtOnB2BuaServerConnection"), Log.Prio.Information, "Set 'Internal Gw' in service");
                    FireOnPbxState(PbxState.Started | PbxState.InService);

                    // Keeps the session manager's service state in step with the reported PBX
                    // state.
                    m_sessionManager.State = ServiceState.InService;
                }
                else
                {
                    Log.Write(Log.FileInfo("EvtOnB2BuaServerConnection"), Log.Prio.Information, "Set 'Internal Gw' out of service " + a_eventArgs.Message);
                    FireOnPbxState(PbxState.Started | PbxState.OutOfService, a_eventArgs.Message);

                    m_sessionManager.State = ServiceState.OutOfService;
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo("EvtOnB2BuaServerConnection"), e);
            }
        }

        #endregion

        #region SetLogging

        /// <summary>
        /// Derives a packet-capture log name from the PBX log name and applies SIP logging to it
        /// besides the base logging. When m_tcpDump is null or the level is 0, the base logging is
        /// set at once and SIP logging is applied by a one-shot timer 5 seconds later.
        /// </summary>
        protected override System.Diagnostics.SourceLevels SetLogging(string a_file, enumLogModes2 a_mode, int a_level)
        {
            if (a_file == null)
                a_file = String.Empty;

            // Generiere Pcap Loggfile
            string pcapLog = a_file;
            // Case-insensitive, so "gw_pbx_01.log" becomes "gw_WPCAP_01.log"; without "_PBX_" the
            // capture log uses the same name as the PBX log.
            if (a_file.Contains("_PBX_", StringComparison.InvariantCultureIgnoreCase))
                pcapLog = a_file.Replace("_PBX_", "_WPCAP_", StringComparison.InvariantCultureIgnoreCase);

            // Generiere die einzelenen PBX LoggFiles
            System.Diagnostics.SourceLevels levels;
            if (m_tcpDump != null && a_level != 0)
            {
                // SIP logging is applied only while B2BuaEnabled is true; the base logging is set
                // either way.
                if (B2BuaEnabled)
                    UpdateSipLogging(pcapLog, a_level);

                levels = base.SetLogging(a_file, a_mode, a_level);
            }
            else
            {
                // Okay, noch nicht initialisiert
                // am Anfang bekommt man es gratis, dann müssen die X Sekunden warten, bis die DLL Initialisiert wird
                levels = base.SetLogging(a_file, a_mode, a_level);

                // Due time 5000 ms with period 0 fires once. tim is declared before it is assigned
                // so the callback can dispose its own timer.
                Timer tim = null;
                tim = new Timer((state) =>
                {
                    try
                    {
                        if (B2BuaEnabled)
                            UpdateSipLogging(pcapLog, a_level);
                        tim.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log.Write(Log.FileInfo("SetLogging"), e);
                    }
                }, null, 5000, 0);
            }

            // Both branches return the levels from the base SetLogging call.
            return levels;
        }

        #endregion

        #region ExecuteLogCommand

        /// <summary>
        /// Delegates to the base implementation unchanged.
        /// </summary>
        protected override void ExecuteLogCommand(int a_command)
        {
            base.ExecuteLogCommand(a_command);
        }
        #endregion
    }

    #endregion
}
