/*
 * Manages the softphone clients attached to this line, and the pending softphone operations and
 * queued events they exchange with it. OpenSoftphone, SetSoftphoneConfig and CloseSoftphone add,
 * update and remove entries in m_softphoneClients, then call HandleSoftphoneClientsChanged. When
 * the line's video capability flips as a result, they reset the FMC number. GetSoftphoneData lets
 * a client read queued events by id. CleanUpOperations expires stale entries from m_operations and
 * m_eventQueue, and reports timeouts to the callbacks of expired operations.
 */
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.SoftphoneXmlLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FsLog = CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsFmcLine : XccBaseLine
    {
        /// <summary>
        /// Does nothing until SoftphoneSelectedAck is set. An entry expires when its age is
        /// strictly greater than GatewayPbx.SoftphoneOperationTimeout. With a 30-second timeout, an
        /// entry stamped 31 seconds ago is removed, while one stamped exactly 30 seconds ago is
        /// kept until a later pass.
        /// </summary>
        internal void CleanUpOperations()
        {
            // Collects removed operations that have a callback, so the callbacks run only after
            // the scan has finished.
            Lazy<List<(long id, Tuple<string, string, string, DateTime, Action<FsFmcCallSoftphone.CallbackEventArgs>, SoftphoneXmlLib.Action> data)>> operations;

            try
            {
                if (!SoftphoneSelectedAck)
                {
                    return;
                }

                TimeSpan timeout = GatewayPbx.SoftphoneOperationTimeout;
                // The stored timestamps are subtracted from UtcNow, so they must be UTC for the
                // computed age to be correct.
                DateTime timeNow = DateTime.UtcNow;

                // Lazy leaves the list uncreated unless an expired operation has a callback, and
                // IsValueCreated below then skips starting a task.
                operations = new Lazy<List<(long id, Tuple<string, string, string, DateTime, Action<FsFmcCallSoftphone.CallbackEventArgs>, SoftphoneXmlLib.Action> data)>>();

                // ConcurrentDictionary permits TryRemove during its own enumeration, so entries
                // are removed inside this loop.
                foreach (KeyValuePair<long, Tuple<string, string, string, DateTime, Action<FsFmcCallSoftphone.CallbackEventArgs>, SoftphoneXmlLib.Action>> oitem in m_operations)
                {
                    if ((timeNow - oitem.Value.Item4) > timeout)
                    {
                        try
                        {
                            m_operations.TryRemove(oitem.Key, out Tuple<string, string, string, DateTime, Action<FsFmcCallSoftphone.CallbackEventArgs>, SoftphoneXmlLib.Action> odata);

                            // Expired operations without a callback are dropped silently.
                            if (odata.Item5 != null)
                            {
                                operations.Value.Add((oitem.Key, odata));
                            }
                        }
                        catch (Exception exception)
                        {
                            Log.Write(FsLog.FileInfo(), exception);
                        }
                    }
                }

                if (operations.IsValueCreated)
                {
                    // Runs the timeout callbacks on a thread-pool task, so callback code never
                    // runs inside the cleanup pass. The task is not awaited.
                    _ = Task.Run(() =>
                    {
                        foreach ((long id, Tuple<string, string, string, DateTime, Action<FsFmcCallSoftphone.CallbackEventArgs>, SoftphoneXmlLib.Action> data) eitem in operations.Value)
                        {
                            try
                            {
                                // Each callback receives its own operation id, an empty result,
                                // false, a timeout message and its stored Action. A callback that
                                // throws is logged, and the remaining callbacks still run.
                                eitem.data.Item5(new FsFmcCallSoftphone.CallbackEventArgs(eitem.id, "", false, "Error occurred: Timeout!", eitem.data.Item6));
                            }
                            catch (Exception exception)
                            {
                                Log.Write(FsLog.FileInfo(), exception);
                            }
                        }
                    });
                }

                // Queued events expire by their Item2 timestamp under the same timeout. Reading an
                // event through GetSoftphoneData does not remove it, so this is the only removal
                // shown.
                foreach (KeyValuePair<long, Tuple<Tuple<Guid?, string, long, string, string>, DateTime, FsFmcCallSoftphone>> item in m_eventQueue)
                {
                    if ((timeNow - item.Value.Item2) > timeout)
                    {
                        try
                        {
                            m_eventQueue.TryRemove(item.Key, out _);
                        }
                        catch (Exception exception)
                        {
                            Log.Write(FsLog.FileInfo(), exception);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Write(FsLog.FileInfo(), exception);
            }
        }

        /// <summary>
        /// Registers a client on the line, replacing any earlier entry with the same Guid. Invalid
        /// input, an unsupported interface version or a line whose device is not a softphone cause
        /// an exception before any state changes.
        /// </summary>
        public void OpenSoftphone(Guid a_clientGuid, string a_clientComputerName, Guid a_softphoneClass, string a_softphoneConfig, object a_options, string a_async)
        {
            if (a_clientGuid == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(a_clientGuid));
            }

            Log.Write(FsLog.FileInfo(), FsLog.Prio.LOG_INFORMATIONAL, "a_clientGuid:{0} a_clientComputerName:{1}", a_clientGuid, a_clientComputerName);

            var data = ConfigurationData.Deserialize(a_softphoneConfig);
            // An InterfaceVersion of -1 marks a failed deserialisation, and any other value below
            // 1 is rejected as an unsupported client.
            if (data.InterfaceVersion == -1)
            {
                throw new ArgumentOutOfRangeException("a_softphoneConfig", "Deserialisation error!");
            }

            if (data.InterfaceVersion < 1)
            {
                throw new InvalidOperationException("Wrong client version!");
            }

            if (!SoftphoneSelected)
            {
                throw new InvalidOperationException("Selected FmcDevice is not of type softphone");
            }

            if
            (
                !UpdateSoftphoneConfig
                (
                    data,
                    out bool? canVideo,
                    out int? fmcDeviceTypes,
                    out bool? configFlag,
                    out bool? isEnabled,
                    out bool? extraFlag,
                    out bool? canMute,
                    out bool? canSpeaker
                )
            )
            {
                throw new ArgumentOutOfRangeException(nameof(a_softphoneConfig), "UpdateSoftphoneConfig failed!");
            }

            // CanVideo is read before the client list changes and compared afterwards, so
            // SetFmcNumber(null) runs only when adding this client flipped the line's video
            // capability.
            bool fmcCanVideo = CanVideo;

            // A config without a video setting takes the line's current CanVideo. Missing mute and
            // speaker settings default to false, while the other nullable settings are stored as
            // they are.
            var softphoneClient = new SoftphoneClientData
            (
                a_clientGuid,
                data.InterfaceVersion,
                canVideo ?? CanVideo,
                a_clientComputerName,
                fmcDeviceTypes,
                configFlag,
                isEnabled,
                extraFlag,
                canMute ?? false,
                canSpeaker ?? false
            );

            _ = m_softphoneClients.AddOrUpdate(a_clientGuid, softphoneClient, (Guid g, SoftphoneClientData d) => softphoneClient);

            HandleSoftphoneClientsChanged();

            Log.Write(FsLog.FileInfo(), FsLog.Prio.LOG_INFORMATIONAL, "Add the client [Guid:{0} Name:{1}] to the softphone list.", a_clientGuid, a_clientComputerName);

            if (fmcCanVideo != CanVideo)
            {
                SetFmcNumber(null);
            }

            // Success is reported only after the client is stored, followed by a flashing-feature
            // notification carrying the current FMC options.
            FireOnSuccess(null, a_async);

            FireOnLineFeature(enumFeatures.FEATURE_FLASHING, enumFeatureStates.FSTATE_ON, GetFmcTelOptions().Options);
        }

        /// <summary>
        /// Removing an unknown Guid only logs a warning and does not throw, so closing the same
        /// client twice is harmless.
        /// </summary>
        public void CloseSoftphone(Guid a_clientGuid, object a_options)
        {
            if (a_clientGuid == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(a_clientGuid));
            }

            Log.Write(FsLog.FileInfo(), FsLog.Prio.LOG_INFORMATIONAL, "a_clientGuid:{0}", a_clientGuid);

            bool fmcCanVideo = CanVideo;

            if (m_softphoneClients.TryRemove(a_clientGuid, out SoftphoneClientData data))
            {
                HandleSoftphoneClientsChanged();

                if (fmcCanVideo != CanVideo)
                {
                    SetFmcNumber(null);
                }

                FireOnLineFeature(enumFeatures.FEATURE_FLASHING, enumFeatureStates.FSTATE_ON, GetFmcTelOptions().Options);

                Log.Write(FsLog.FileInfo(), FsLog.Prio.LOG_INFORMATIONAL, "Remove the client [Guid:{0} Name:{1}] from the softphone list.", a_clientGuid, data.HostName);
            }
            else
            {
                Log.Write(FsLog.FileInfo(), FsLog.Prio.LOG_WARNING, "Could not remove the client [Guid:{0}] from softphone list!", a_clientGuid);
            }
        }

        /// <summary>
        /// Updates an already registered client in place. An UpdateSoftphoneConfig failure is
        /// reported through FireOnLineError with the async token, while input errors throw before
        /// TrackAsyncRequestBegin.
        /// </summary>
        public void SetSoftphoneConfig(Guid a_clientGuid, string a_clientComputerName, Guid a_softphoneClass, string a_softphoneConfig, object a_options, string a_async)
        {
            if (a_clientGuid == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(a_clientGuid));
            }

            Log.Write(FsLog.FileInfo(), FsLog.Prio.LOG_INFORMATIONAL, "a_clientGuid:{0} a_clientComputerName:{1}", a_clientGuid, a_clientComputerName);

            if (string.IsNullOrEmpty(a_softphoneConfig))
            {
                throw new ArgumentOutOfRangeException("a_softphoneConfig may not be null or empty!");
            }

            ConfigurationData data = ConfigurationData.Deserialize(a_softphoneConfig);
            if (data.InterfaceVersion == -1)
            {
                throw new InvalidOperationException("a_softphoneConfig -> Deserialisation error!");
            }

            if (data.InterfaceVersion < 1)
            {
                throw new InvalidOperationException("Wrong client version!");
            }

            TrackAsyncRequestBegin(a_async, nameof(SetSoftphoneConfig));

            if
            (
                !UpdateSoftphoneConfig
                (
                    data,
                    out bool? canVideo,
                    out int? fmcDeviceTypes,
                    out _,
                    out bool? isEnabled,
                    out _,
                    out bool? canMute,
                    out bool? canSpeaker
                )
            )
            {
                FireOnLineError(enumTelErrors.TAPIERR_USE, "Could not update the softphone data!", a_async);
                return;
            }

            // Captured after UpdateSoftphoneConfig has run, so only the client edits below count
            // toward the comparison.
            bool fmcCanVideo = CanVideo;

            // If the Guid is not registered, no client is changed, but success is still reported.
            if (m_softphoneClients.TryGetValue(a_clientGuid, out SoftphoneClientData softphoneClient))
            {
                if (canVideo != null)
                {
                    softphoneClient.CanVideo = canVideo.Value;
                }

                if (fmcDeviceTypes != null)
                {
                    softphoneClient.FmcDeviceTypes = fmcDeviceTypes.Value;
                }

                // IsEnabled is overwritten only when the client already has a value. A client
                // opened without one keeps null.
                if (isEnabled != null && softphoneClient.IsEnabled != null)
                {
                    softphoneClient.IsEnabled = isEnabled;
                }

                if (canMute != null)
                {
                    softphoneClient.CanMute = canMute.Value;
                }

                if (canSpeaker != null)
                {
                    softphoneClient.CanSpeaker = canSpeaker.Value;
                }
            }

            if (fmcCanVideo != CanVideo)
            {
                SetFmcNumber(null);
            }

            FireOnSuccess(null, a_async);

            HandleSoftphoneClientsChanged();
        }

        /// <summary>
        /// Only the "event" data class is served, and any other class or unknown id yields null. An
        /// event whose target Guid is set may be read only by that client, and a null target lets
        /// any client read it.
        /// </summary>
        public Tuple<Guid?, string, long, string, string> GetSoftphoneData(Guid a_clientGuid, string a_dataClass, long a_dataId)
        {
            if (!SoftphoneIsPossibleClient(a_clientGuid, out string clienthostName))
            {
                throw new ArgumentOutOfRangeException(nameof(a_clientGuid));
            }

            if (string.IsNullOrEmpty(a_dataClass))
            {
                throw new ArgumentOutOfRangeException(nameof(a_dataClass));
            }

            Log.Write(FsLog.FileInfo(), FsLog.Prio.LOG_INFORMATIONAL, "a_clientGuid:{0} HostName:{1}", a_clientGuid, clienthostName);

            if (a_dataClass == "event")
            {
                if (m_eventQueue.TryGetValue(a_dataId, out var c_data))
                {
                    // A denied read still leaves a diagnostic note on the associated call, if one
                    // is attached.
                    if (c_data.Item1.Item1 != null && c_data.Item1.Item1.Value != a_clientGuid)
                    {
                        c_data.Item3?.AddDiagnosticMesssage($"GetData: id={a_dataId}, access denied");
                        return null;
                    }

                    c_data.Item3?.AddDiagnosticMesssage($"GetData: id={a_dataId}");
                    return c_data.Item1;
                }
            }

            return null;
        }
    }
}
