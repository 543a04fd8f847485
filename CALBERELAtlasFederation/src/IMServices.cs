/*
 * Wraps one shared connection to the IM client service behind a guarded call entry point.
 * Initialize creates the contract wrapper with the given callback, hooks connect and disconnect
 * logging, and registers for the chat channel; Deinitialize unregisters and drops the wrapper.
 * Both Execute overloads do nothing, or return the default, while the wrapper is absent or
 * shutdown is flagged. That flag is set by a ShuttingDown server state or by Deinitialize, and
 * only Initialize clears it. Call exceptions are logged at trace level and rethrown unless the
 * caller passes false.
 */
using System;
using System.Threading.Tasks;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.IM;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Federation
{
    /// <summary>
    /// Simplifies calls to IM service
    /// </summary>
    internal sealed class IMServices
    {
        /// <summary>
        /// Built by the static initializer, so the server-state subscription happens once for the
        /// process.
        /// </summary>
        public static readonly IMServices Instance = new IMServices();
        private ATContractWrapper<IIMClientSrvContract, IIMClientSrvCallbackContract> m_service;
        /// <summary>
        /// Upper bound for waiting on a returned Task in synchronous mode.
        /// </summary>
        private static readonly TimeSpan AsyncIMTimeout = TimeSpan.FromSeconds(30);

        private IMServices()
        {
            ATLoaderServices.ServerStateChanged += ATLoaderServices_ServerStateChanged;
        }

        private void ATLoaderServices_ServerStateChanged(ATServerState a_serverState)
        {
            // Only ShuttingDown sets the flag; no other state clears it.
            if (a_serverState == ATServerState.ShuttingDown)
            {
                IsShuttingDown = true;
            }
        }

        private bool IsShuttingDown { get; set; }


        /// <summary>
        /// Register callback interface
        /// </summary>
        public void Initialize(IIMClientSrvCallbackContract a_client)
        {
            // Cleared first so that calls work again after a Deinitialize followed by a new
            // Initialize.
            IsShuttingDown = false;

            // create service contractwrapper
            m_service = ATContractWrapper<IIMClientSrvContract, IIMClientSrvCallbackContract>.Create(ATObjectFactory.Instance.ServerObjects, a_client);
            m_service.AutoThrowInterfaceError = true;

            m_service.OnConnected += IMServiceOnConnected;
            m_service.OnDisconnected += IMServiceOnDisconnected;

            // An exception from registration propagates to the caller, with the wrapper already
            // assigned.
            m_service.Interface.SrvRegister(IMChannels.Chat);
        }

        public void Deinitialize()
        {
            IsShuttingDown = true;

            if (m_service != null)
            {
                try
                {
                    m_service.Interface.SrvUnregister();
                    m_service.OnConnected -= IMServiceOnConnected;
                    m_service.OnDisconnected -= IMServiceOnDisconnected;
                    // The wrapper is dropped in both paths, so later Execute calls return early
                    // even if unregistering failed.
                    m_service = null;
                }
                catch (Exception ex)
                {
                    Log.Chat.ERROR(ex);
                    m_service = null;
                }
            }
        }

        private void IMServiceOnConnected(object a_sender, ATEventArg<bool> a_e)
        {
            Log.Chat.TRACE(() => "IIMClientSrvContract service connected.");
        }

        private void IMServiceOnDisconnected(object a_sender, ATEventArg<string> a_e)
        {
            Log.Chat.TRACE(() => "IIMClientSrvContract service disconnected.");
        }

        /// <summary>
        /// Invoke call on the IM service
        /// </summary>
        public void Execute(Action<IIMClientSrvContract> a_execute, bool a_throw = true)
        {
            // Silently a no-op when there is nothing to call or the server is shutting down.
            if (a_execute == null || IsShuttingDown || m_service == null)
            {
                return;
            }

            try
            {
                a_execute(m_service.Interface);
            }
            catch (Exception ex)
            {
                Log.Chat.ERROR(ex, null, ATLogLevel.Trace);
                // A bare throw keeps the original stack trace.
                if (a_throw) throw;
            }
        }

        /// <summary>
        /// Invoke call on the IM service; unless async, a returned task is awaited up to <see cref="AsyncIMTimeout"/>.
        /// </summary>
        public TReturn Execute<TReturn>(Func<IIMClientSrvContract, TReturn> a_execute, TReturn a_default = default(TReturn), bool a_async = false, bool a_throw = true)
        {
            if (a_execute == null || IsShuttingDown || m_service == null)
            {
                return a_default;
            }

            try
            {
                var returnValue = a_execute(m_service.Interface);
                if (!a_async)
                {
                    var task = returnValue as Task;
                    // In synchronous mode a returned Task is waited on for up to 30 seconds. On
                    // timeout the default is returned while the task keeps running. A faulted task
                    // makes Wait throw an AggregateException, which the catch handles.
                    if(task != null && !task.Wait(AsyncIMTimeout))
                    {
                        return a_default;
                    }
                }
                // When a Task is returned, it is handed back as is, already completed in
                // synchronous mode.
                return returnValue;
            }
            catch (Exception ex)
            {
                Log.Chat.ERROR(ex, null, ATLogLevel.Trace);
                if (a_throw) throw;
            }

            // Reached only when an exception was swallowed because a_throw was false.
            return a_default;
        }

    }
}
