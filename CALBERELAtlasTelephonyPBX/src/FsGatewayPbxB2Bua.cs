/*
 * Builds, starts, stops and tears down the SIP back-to-back user agent server for the gateway, and
 * forwards softphone client creation and deletion to it. InitB2Bua reads the listen address, the
 * remote realm and the keep-alive setting from the Sofia profile, gateway and properties, then
 * creates the server, subscribes to its events and starts it. DeinitB2Bua deletes the server and
 * detaches the handlers; both hold m_syncRoot. The connection-state handler drives B2BuaOnline and
 * B2BuaStatusMessage, and the softphone methods return false whenever m_server is null or the call
 * throws.
 */
using System;
using System.Linq;

using CALBEREL.Atlas.Telephony.DomainModel.Implementations;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Event;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Pbx;

using System.Net;
using CALBEREL.Atlas.SipB2Bua;
using CALBEREL.Atlas.SipB2Bua.Events;
using CALBEREL.Atlas.SipB2Bua.Server;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CALBEREL.Atlas.Telephony.PBX
{
    partial class FsGatewayPbx
    {
        /// <summary>
        /// Reads and validates all settings before creating anything; the whole body runs under
        /// m_syncRoot, so it cannot interleave with DeinitB2Bua.
        /// </summary>
        private void InitB2Bua()
        {
            lock (m_syncRoot)
            {
                SipServer generatedServer = null;
                string buffer = "";
                string buffer2 = "";
                string buffer3 = "";
                int keepAliveInterval = 0;
                int int2 = 0;
                int int3 = 0;
                IPAddress ip = null;
                IPAddress ip2 = null;
                // Set by any failed check but does not stop the later checks, so one call logs
                // every bad setting; the server is created only if no check set it.
                bool found = false;

                profileParam param = m_sofiaB2BuaProfile.settings.First(x => x.name == "sip-port");
                if (param != null)
                {
                    if (string.IsNullOrEmpty(buffer = param.value))
                    {
                        Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, "[GwB2BuaSetting_sip-port] my not be empty!");
                        found = true;
                    }
                }
                // The port text must parse as an int; an empty or missing value leaves buffer as
                // "" and also fails here.
                if (!int.TryParse(buffer, out int3))
                {
                    Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, "The value of [GwB2BuaSetting_sip-port] is not valid => {0}!", buffer);
                    found = true;
                }

                param = m_sofiaB2BuaProfile.settings.First(x => x.name == "sip-ip");
                if (param != null)
                {
                    if (string.IsNullOrEmpty(buffer2 = param.value))
                    {
                        Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, "[GwB2BuaSetting_sip-port] my not be empty!");
                        found = true;
                    }
                }
                // ip2 and int3 become the local endpoint handed to TryGenerateSipServer.
                if (!IPAddress.TryParse(buffer2, out ip2))
                {
                    Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, "The value of [GwB2BuaSetting_sip-ip] is not valid => {0}!", buffer2);
                    found = true;
                }

                gatewayParam param2 = m_sofiaB2buaGateway.param.First(x => x.name == "realm");
                if (param2 != null)
                {
                    if (string.IsNullOrEmpty(buffer3 = param2.value))
                    {
                        Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, "[GwB2BuaGateway_realm] my not be empty!");
                        found = true;
                    }
                }
                string[] sp = buffer3.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (sp.Count() != 2)
                {
                    Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, "[GwB2BuaGateway_realm] have a wrong format => {0}; expected => IP:PORT!");
                    found = true;
                }
                else
                {
                    if (!IPAddress.TryParse(sp[0], out ip))
                    {
                        Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, "[GwB2BuaGateway_realm] IP part is wrong => {0}!", sp[0]);
                        found = true;
                    }
                    if (!int.TryParse(sp[1], out int2))
                    {
                        Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, "[GwB2BuaGateway_realm] PORT part is wrong => {0}!", sp[1]);
                        found = true;
                    }
                }

                // The property is read in seconds and raised to at least 60; a configured 30
                // becomes 60 and is passed below as 60000 milliseconds.
                if ((keepAliveInterval = (int)Properties["XccB2BuaKeepAliveInterval"].Value) < 60)
                {
                    Log.Write(Log.FileInfo(), Log.Prio.MIDDLE_PRIO, "[XccB2BuaKeepAliveInterval] a smaller value like 60 is not possible and will set!");
                    keepAliveInterval = 60;
                }

                if (!found)
                {
                    // Uses the process-wide B2BUA instance, which keeps every generated server
                    // under the profile name.
                    m_b2bua = SipB2Bua.SipB2Bua.Instance;
                    // On failure, buffer is reused as the out error text and logged; m_server
                    // stays unchanged.
                    if (m_b2bua.TryGenerateSipServer(base.SipProfileName, new IPEndPoint(ip, int2), new IPEndPoint(ip2, int3),
                                                     base.SipB2BuaDomainName,
                                                     (int)Properties["XccB2BuaMaxThreadCount"].Value,
                                                     keepAliveInterval * 1000,
                                                     GetB2BuaSipProtocol(), out generatedServer, out buffer))
                    {
                        m_server = generatedServer;
                        // Handlers are attached before StartSipServer so the first
                        // connection-state change is not missed.
                        m_server.OnConnectionState += new SipCommons.B2BuaConnectionStateDelegate(EvtOnB2BuaServerConnection);
                        m_server.OnCommon += new B2BuaCommons.DelegateB2BuaEvent(EvtOnB2BuaServerCommonEvent);
                        this.IsB2BuaInitialized = true;
                        // Set optimistically; StartSipServer resets it to false if TryStart fails.
                        this.B2BuaStarted = true;
                        StartSipServer();
                    }
                    else
                    {
                        Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, "Error while generating the Sip Server [{0}]", buffer);
                    }
                }
            }
        }

        /// <summary>
        /// Safe to call when nothing was started: it returns early if the B2BUA instance or the
        /// server was never created, and logs any exception instead of throwing.
        /// </summary>
        private void DeinitB2Bua()
        {
            lock (m_syncRoot)
            {
                try
                {
                    if (m_b2bua == null)
                    {
                        // XCC never started
                        return;
                    }

                    // The server is copied to a local so the later comparison can tell whether
                    // m_server was replaced while the delete was pending.
                    var localServer = m_server;

                    if (localServer == null)
                    {
                        // B2Bua never started
                        return;
                    }

                    // The callback runs when deletion finishes; it clears the started and online
                    // flags only when Deleted is true and logs args.Message otherwise.
                    m_b2bua.DeleteSipServer(args =>
                        {
                            try
                            {
                                var deleteArgs = args as DeleteSipServerEventArgs;

                                if (deleteArgs == null)
                                {
                                    Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, "Error args == null!");
                                }
                                else
                                {
                                    if (deleteArgs.Deleted)
                                    {
                                        Log.Write(Log.FileInfo(), Log.Prio.INFO, "m_server is stopped and deleted successfully!");
                                        this.B2BuaStarted = false;
                                        this.B2BuaOnline = false;
                                        if (!string.IsNullOrEmpty(args.Message))
                                        {
                                            Log.Write(Log.FileInfo(), Log.Prio.INFO, "Warning {0}", args.Message);
                                        }
                                    }
                                    else
                                    {
                                        Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, args.Message);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Write(Log.FileInfo(), e);
                            }
                        }, localServer.Name).Wait(60000);

                    // Removing a newly created delegate still detaches the handler, because
                    // delegate equality compares target and method.
                    localServer.OnConnectionState -= new SipCommons.B2BuaConnectionStateDelegate(EvtOnB2BuaServerConnection);
                    localServer.OnCommon -= new B2BuaCommons.DelegateB2BuaEvent(EvtOnB2BuaServerCommonEvent);

                    // Clears m_server only if it still refers to the deleted server, so a newer
                    // server is never discarded.
                    if (localServer == m_server)
                    {
                        m_server = null;
                        this.B2BuaStarted = false;
                        this.B2BuaOnline = false;
                    }

                    localServer.Dispose();
                }
                catch (Exception e)
                {
                    Log.Write(Log.FileInfo(), e);
                }
            }
        }

        private void EvtOnB2BuaServerCommonEvent(B2BuaEventArgs a_eventArgs)
        {
        }

        /// <summary>
        /// Ignores events whose Sender is not a non-empty string equal to the SIP profile name, so
        /// only this gateway's server changes its state.
        /// </summary>
        private void EvtOnB2BuaServerConnection(ConnectionStateEventArgs a_eventArgs)
        {
            if (a_eventArgs == null || string.IsNullOrEmpty(a_eventArgs.Sender as string))
            {
                Log.Write(Log.FileInfo(), Log.Prio.MIDDLE_PRIO, "a_eventArgs is null or a_eventArgs.Sender is not a string!");
                return;
            }
        
            if ((string)a_eventArgs.Sender != base.SipProfileName)
            {
                Log.Write(Log.FileInfo(), Log.Prio.MIDDLE_PRIO, "Wrong sender [{0}] expected [{1}]", a_eventArgs.Sender, base.SipProfileName);
                return;
            }
        
            if (a_eventArgs.IsUp)
            {
                // Only the transition from offline to online logs and starts the softphone cleanup
                // timer; repeated up events just clear the status message.
                if (!this.B2BuaOnline)
                {
                    Log.Write(Log.FileInfo(), Log.Prio.INFO, "B2Bua is online");
                    InitSoftphoneCleanupTimer();
                }
                this.B2BuaStatusMessage = "";
                this.B2BuaOnline = true;
            }
            else
            {
                this.B2BuaOnline = false;
                // The down message includes the server's remote endpoint, the realm address from
                // InitB2Bua.
                string msg = string.Format("XCC is on [{0}] not available!", m_server.RemoteEndPoint.ToString());
                this.B2BuaStatusMessage = msg;
                Log.Write(Log.FileInfo(), Log.Prio.INFO, "{0} => B2Bua is offline: {1}", msg, a_eventArgs.Message);
            }
        }

        /// <summary>
        /// Does nothing if there is no server or it is already running; on failure, the error text
        /// from TryStart becomes the visible status message.
        /// </summary>
        private void StartSipServer()
        {
            if (m_server == null)
            {
                Log.Write(Log.FileInfo(), Log.Prio.MIDDLE_PRIO, "m_server is null!");
                return;
            }

            if (m_server.Started)
            {
                Log.Write(Log.FileInfo(), Log.Prio.MIDDLE_PRIO, "m_server is started!");
                return;
            }

            try
            {
                string buffer;
                if (!m_server.TryStart(out buffer))
                {
                    this.B2BuaStarted = false;
                    this.B2BuaStatusMessage = buffer;
                    Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, "Could not start SIP Server message:" + buffer);
                }
                else
                {
                    this.B2BuaStarted = true;
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
            }
        }

        private void StopSipServer()
        {
            if (m_server == null)
            {
                Log.Write(Log.FileInfo(), Log.Prio.MIDDLE_PRIO, "m_server is null!");
                return;
            }

            try
            {
                // The callback clears B2BuaStarted for any non-null arguments, whether or not the
                // stop succeeded, and keeps the message as the status only on failure.
                m_server.Stop(args =>
                {
                    var stopArgs = args as StopEventArgs;

                    if (stopArgs == null)
                    {
                        Log.Write(Log.FileInfo(), Log.Prio.HIGH_PRIO, "Error args == null!");
                    }
                    else
                    {
                        this.B2BuaStarted = false;
                        if (stopArgs.Stopped)
                        {
                            Log.Write(Log.FileInfo(), Log.Prio.INFO, "m_server is stopped successfully!");
                            if (!string.IsNullOrEmpty(stopArgs.Message))
                            {
                                Log.Write(Log.FileInfo(), Log.Prio.INFO, "Warning: {0}!", stopArgs.Message);
                            }
                        }
                        else
                        {
                            this.B2BuaStatusMessage = stopArgs.Message;
                            Log.Write(Log.FileInfo(), Log.Prio.INFO, "Error: {0}!", stopArgs.Message);
                        }
                    }
                }).Wait();
            }
            catch (Exception e)
            {
                Log.Write(Log.FileInfo(), e);
            }
        }

        /// <summary>
        /// Returns true once the server has accepted the client request, false when there is no
        /// server or the request threw.
        /// </summary>
        internal async Task<bool> GenerateSoftphoneClient(Action<B2BuaEventArgs> a_action,
                                                          string a_sipUser,
                                                          string a_sipPassword,
                                                          string a_canonical,
                                                          string a_name,
                                                          int a_keepAliveInterval,
                                                          int a_failInterfal)
        {
            if (m_server != null)
            {
                try
                {
                    // Locks base.SyncRoot rather than m_syncRoot and releases it before the await,
                    // because C# forbids awaiting inside a lock.
                    lock (base.SyncRoot)
                    {
                        // Resets the running interval to the caller's value when it is unset or
                        // has reached an hour (3600).
                        if (m_currentKeepAliveInterval == 0 || m_currentKeepAliveInterval >= 3600)
                        {
                            m_currentKeepAliveInterval = a_keepAliveInterval;
                        }
                        // Every 500 clients the interval grows by 180; for example, with 60 as the
                        // start value, the next call after the counter reaches 500 gives 240 and
                        // restarts the counter, which the increment below then takes to 1.
                        if (m_clientCounter == 500)
                        {
                            m_currentKeepAliveInterval +=  + 180;
                            m_clientCounter = 0;
                        }
                        m_clientCounter++;
                    }

                    // ConfigureAwait(false) lets the continuation run on any thread instead of the
                    // captured context.
                    await m_server.GenerateSipClient(a_action, a_sipUser, a_sipPassword, a_canonical, a_name, 
                                                     a_keepAliveInterval, a_failInterfal)
                                                     .ConfigureAwait(false);
                    return true;
                }
                catch (Exception e)
                {
                    Log.Write(Log.FileInfo(), e);
                }
            }
            return false;
        }

        /// <summary>
        /// Same contract as GenerateSoftphoneClient: false if there is no server or the delete
        /// throws, and true after the server completes the request.
        /// </summary>
        internal async Task<bool> DeleteSoftphoneClient(Action<B2BuaEventArgs> a_action, string a_sipUri)
        {
            if (m_server != null)
            {
                try
                {
                    await m_server.DeleteSipClient(a_action, a_sipUri)
                                  .ConfigureAwait(false);
                    return true;
                }
                catch (Exception e)
                {
                    Log.Write(Log.FileInfo(), e);
                }
            }
            return false;
        }

        private bool IsRestrictiveNatMode
        {
            get
            {
                try
                {
                    // A value of 2 forces restrictive NAT, 0 defers to the XccSession setting, and
                    // any other value means off.
                    return (int)Properties["XccRestrictiveNat"].Value == 2 ||
                           ((int)Properties["XccRestrictiveNat"].Value == 0 && XccSession.XccRestrictiveNat);
                }
#pragma warning disable
                catch
                {
                    return false;
                }
            }
        }
    }
}
