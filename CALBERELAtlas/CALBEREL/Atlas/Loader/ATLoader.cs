using System;
using System.Collections.Concurrent;
using Unity;

namespace CALBEREL.Atlas.Loader
{
    public enum ATModuleInitResult
    {
        Successful,
        Failed
    }

    public enum ATModuleState
    {
        CREATED,
        INITIALIZED,
        RUNNING,
        STOPPED,
        FAILED
    }

    public delegate void ATServerStateChangedHandler(ATServerState a_serverState);

    /// <summary>
    /// The loader's registry: modules and the objects the server and modules hand out by (module id, object name).
    /// The host registers its own objects (user manager, ...) under <see cref="ModuleIdAtlas"/>.
    /// </summary>
    public static class ATLoaderServices
    {
        public const string ModuleIdAtlas = "Atlas";
        public const string ObjectNameUserManager = "UserManager";
        public const string ObjectNameWorkstationManager = "WorkstationManager";
        public const string ObjectNameTemplateManager = "TemplateManager";
        public const string ObjectNameUserLanguageManager = "UserLanguageManager";

        private static readonly ConcurrentDictionary<string, object> s_objects = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, ATModuleInfo> s_modules = new ConcurrentDictionary<string, ATModuleInfo>(StringComparer.OrdinalIgnoreCase);

        public static event ATServerStateChangedHandler ServerStateChanged;

        public static void RegisterObject(string a_moduleId, string a_objectName, object a_object)
        {
            s_objects[a_moduleId + "/" + a_objectName] = a_object;
        }

        public static void RegisterModule(ATModuleInfo a_module)
        {
            s_modules[a_module.ModuleId] = a_module;
        }

        /// <summary>A registered object, else the object the module of that id hands out; null when none.</summary>
        public static object GetObject(string a_moduleId, string a_objectName)
        {
            if (s_objects.TryGetValue(a_moduleId + "/" + a_objectName, out object registered)) { return registered; }
            return s_modules.TryGetValue(a_moduleId, out ATModuleInfo module) ? module.GetObject(a_objectName) : null;
        }

        public static void RaiseServerStateChanged(ATServerState a_state) => ServerStateChanged?.Invoke(a_state);
    }

    /// <summary>Base of a loadable server module: the loader calls Init, Start and Stop and asks it for objects.</summary>
    public abstract class ATModuleInfo
    {
        public abstract string ModuleId { get; }
        public abstract string ModuleName { get; }

        public ATModuleState State { get; private set; } = ATModuleState.CREATED;

        protected abstract ATModuleInitResult InitInternal();
        protected abstract void StartInternal();
        protected abstract void StopInternal();
        protected abstract object GetObjectInternal(string a_objectname);

        public ATModuleInitResult Init()
        {
            ATLoaderServices.RegisterModule(this);
            ATModuleInitResult result = InitInternal();
            State = result == ATModuleInitResult.Successful ? ATModuleState.INITIALIZED : ATModuleState.FAILED;
            return result;
        }

        public void Start()
        {
            StartInternal();
            State = ATModuleState.RUNNING;
        }

        public void Stop()
        {
            State = ATModuleState.STOPPED;
            StopInternal();
        }

        public object GetObject(string a_objectName) => GetObjectInternal(a_objectName);
    }

    /// <summary>
    /// The server's object factory: Unity containers where the modules register the contract implementations
    /// handed to server-side and client-side callers. <see cref="ServerObjects"/> resolves server contracts.
    /// </summary>
    public class ATObjectFactory
    {
        public static ATObjectFactory Instance { get; } = new ATObjectFactory();

        public IUnityContainer ServerObjectConfiguration { get; } = new UnityContainer();
        public IUnityContainer ClientObjectConfiguration { get; } = new UnityContainer();

        public IUnityContainer ServerObjects => ServerObjectConfiguration;
    }
}
