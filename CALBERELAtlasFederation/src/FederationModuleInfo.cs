/*
 * Plugs the federation feature into the module loader. Init sets up the performance counter
 * category, registers the federation client proxy for injection in both the server and client
 * object configurations, and hooks user manager events under the module id. Start and stop run the
 * federation services only when the config flag is on. Stop is bounded by a timeout, and the task
 * scheduler is shut down whether or not federation is active. Each phase logs its exceptions, but
 * only init reports failure through its result.
 */
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;
using Unity;
using Unity.Injection;
using System;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Federation
{
    public class FederationModuleInfo : ATModuleInfo
    {
        /// <summary>
        /// If stopping the services takes longer than this, a warning is logged and shutdown goes
        /// on while the stop task may still be running.
        /// </summary>
        readonly TimeSpan MaxServerStopWaitTimeout = TimeSpan.FromSeconds(180);

        public FederationModuleInfo()
        {
            FederationCltDefines.OnlyToLoadThisAssembly();
        }

        public override string ModuleId
        {
            get
            {
                return "Federation";
            }
        }

        public override string ModuleName
        {
            get
            {
                return ResX.Ids_ModuleDisplayName;
            }
        }

        protected override ATModuleInitResult InitInternal()
        {
            try
            {
                PerformanceCounterServices.SetupCategory();

                // When the container resolves the contract, InjectionProperty sets the proxy's
                // Root property to this module instance. Registering in both configurations lets
                // either side resolve the same proxy type.
                ATObjectFactory.Instance.ServerObjectConfiguration.RegisterType<IFederationClientContract, FederationClientProxy>(new InjectionProperty("Root", this));
                ATObjectFactory.Instance.ClientObjectConfiguration.RegisterType<IFederationClientContract, FederationClientProxy>(new InjectionProperty("Root", this));

                FederationManagerServices.UserManager.AddUserManagerEvents(ModuleId);

                return ATModuleInitResult.Successful;
            }
            catch (Exception exc)
            {
                // A failure at any step of init returns Failed instead of throwing, so later
                // registrations may be skipped.
                Log.Common.ERROR(() => exc);
                return ATModuleInitResult.Failed;
            }
        }

        protected override void StartInternal()
        {
            try
            {
                // With federation off, start does nothing.
                if (AtlasConfig.IsFederationActivated)
                {
                    FederationServices.Instance.Init();
                    FederationServices.Instance.StartInternal();
                }
            }
            catch (Exception exc)
            {
                Log.Common.ERROR(() => exc);
            }
        }

        protected override void StopInternal()
        {
            try
            {
                if (AtlasConfig.IsFederationActivated)
                {
                    // Stop and then Deinit run in order on a separate task so the wait below can
                    // be capped at the timeout.
                    var servicesStopTask = Task.Factory.StartNew(() =>
                    {
                        FederationServices.Instance.StopInternal();
                        FederationServices.Instance.Deinit();
                    });

                    if (!servicesStopTask.Wait(MaxServerStopWaitTimeout))
                    {
                        Log.Common.WARNING(() => ResX.Ids_ModuleStopTimeout);
                    }

                    // The scheduler is shut down in both branches, even after a timed-out stop.
                    FederationTaskScheduler.Instance.ShutdownTimeout();
                }
                else
                {
                    FederationTaskScheduler.Instance.ShutdownTimeout();
                }
            }
            catch (Exception exc)
            {
                Log.Common.ERROR(() => exc);
            }
        }

        protected override object GetObjectInternal(string a_objectname)
        {
            // A name with no matching case, including null, falls through and returns null.
            switch (a_objectname)
            {
                case "FederationEventProxy":
                {
                    // This case goes through CreateProxy, while the other two return the Instance
                    // members.
                    return FederationServices.Instance.CreateProxy();
                }
                case "FederationSettingsManager":
                {
                    return FederationSettingsManager.Instance;
                }
                case "UserManagerEvents":
                {
                    return UserManagerEvents.Instance;
                }
            }
            return null;
        }
    }
}
