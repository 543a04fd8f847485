/*
 * Gives the federation code static, lazily fetched references to server-side managers and
 * services. Most properties ask the loader for a named object in a module and keep the result in a
 * static field. The user search service is instead held in a contract wrapper that is rebuilt
 * whenever it reports being disconnected. Each getter goes through one of the two GetAndSetService
 * overloads, which write the fetched instance back into the field passed by reference.
 */
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Template;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.User.Language;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.MessageStore;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.UserService;
using CALBEREL.Atlas.UserService.Search;

namespace CALBEREL.Atlas.Federation
{
  internal static class FederationManagerServices
  {
    internal static IATCCSrvManager ATCCSrvManager
    {
      get { return GetAndSetService("ClientConfig", "ClientConfig.Manager", ref s_atCCSrvManager); }
    }

    internal static IATUserLanguageManager UserLanguageManager
    {
      get { return GetAndSetService(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserLanguageManager, ref s_userLanguageManager); }
    }

    internal static IMessageStoreMailSender MessageStoreMailSender
    {
      get { return GetAndSetService("MessageStore", "MessageStoreMailSender", ref s_messageStoreMailSender); }
    }

    internal static IATUserManager UserManager
    {
      get { return GetAndSetService(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager, ref s_userManager); }
    }

    internal static IATFederationExtUserManager FederationExtUserManager
    {
      get { return GetAndSetService(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager, ref s_federationExtUserManager); }
    }

    internal static IATWorkstationManager WorkstationManager
    {
      get { return GetAndSetService(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameWorkstationManager, ref s_workstationManager); }
    }

    internal static IATBranchManager BranchManager
    {
      get { return GetAndSetService(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager, ref s_branchManager); }
    }

    internal static IATTemplateManager TemplateManager
    {
      get { return GetAndSetService(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameTemplateManager, ref s_templateManager); }
    }

    internal static IUSMUserSearchService UserSearchService
    {
      get { return GetAndSetService(ref s_userSearchService); }
    }

    internal static IUSMEventProxy USMEventProxy
    {
      get { return GetAndSetService("UserService", "CreateUSMEventProxy", ref s_userServiceProxy); }
    }

    /// <summary>
    /// Starts each cache empty so that the first property access performs the lookup.
    /// </summary>
    static FederationManagerServices()
    {
      s_atCCSrvManager = null;
      s_userLanguageManager = null;
      s_userManager = null;
      s_federationExtUserManager = null;
      s_workstationManager = null;
      s_branchManager = null;
      s_templateManager = null;
      s_userSearchService = null;
      s_messageStoreMailSender = null;
    }

    /// <summary>
    /// Reuses the cached wrapper while it is connected. A missing or disconnected wrapper is
    /// replaced by a new one created from the server object factory, and the static field is
    /// updated through the reference. The caller receives the wrapper's interface, not the wrapper
    /// itself.
    /// </summary>
    private static T GetAndSetService<T>(ref ATContractWrapper<T> a_serviceField) where T : class
    {
      var service = a_serviceField;
      if ((service == null) || (!service.IsConnected))
      {
        service = ATContractWrapper<T>.Create(ATObjectFactory.Instance.ServerObjects);
        a_serviceField = service;
      }
      return service.Interface;
    }

    /// <summary>
    /// Looks the object up once and caches it. The 'as' cast yields null when the object is missing
    /// or of another type. Because a null field is treated as "not fetched", each later access
    /// repeats the lookup until one succeeds.
    /// </summary>
    private static T GetAndSetService<T>(string a_moduleId, string a_objectName, ref T a_serviceField) where T : class
    {
      var service = a_serviceField;
      if (service == null)
      {
        service = ATLoaderServices.GetObject(a_moduleId, a_objectName) as T;
        a_serviceField = service;
      }
      return service;
    }

    private static IATCCSrvManager s_atCCSrvManager;
    private static IATUserLanguageManager s_userLanguageManager;
    private static IATUserManager s_userManager;
    private static IATFederationExtUserManager s_federationExtUserManager;
    private static IATWorkstationManager s_workstationManager;
    private static IATBranchManager s_branchManager;
    private static IATTemplateManager s_templateManager;
    private static IMessageStoreMailSender s_messageStoreMailSender;
    /// <summary>
    /// Stored as a wrapper rather than the bare interface so its connection state can be checked on
    /// every access.
    /// </summary>
    private static ATContractWrapper<IUSMUserSearchService> s_userSearchService;
    private static IUSMEventProxy s_userServiceProxy;
  }
}
