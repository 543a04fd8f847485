/*
 * Keeps the federation settings. It loads them once from the main database into a cache and hands
 * out deep copies. On save it writes the settings row and the remote endpoint rows in one
 * transaction, then reloads, recaches and notifies FederationServices. A reader-writer lock guards
 * the cache, and a separate monitor serializes saves with the domain-change counter, which blocks
 * turning federation on during a domain change. It also checks that a local address and TCP port
 * can be used, reports the federation state with a localized text, and stores federation templates
 * through the template manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Transactions;

using CALBEREL.Atlas;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Visualization.Config;


namespace CALBEREL.Atlas.Federation
{
  public class FederationSettingsManager : IFederationSettingsManager, IFederationTemplateManager
  {
    /// <summary>
    /// This is the single shared instance. The constructor is private, so every caller works with
    /// this one cache and one set of locks.
    /// </summary>
    public static readonly FederationSettingsManager Instance = new FederationSettingsManager();
    private readonly CertificateInspector m_certificateInspector;
    /// <summary>
    /// Guards m_settingsCache in Load and UpdateSettingsCache. The default lock isn't recursive,
    /// which is why Load releases its read lock before it takes the write lock.
    /// </summary>
    private readonly System.Threading.ReaderWriterLockSlim m_settingsCacheLock;

    /// <summary>
    /// Holds the settings last read from the database, or null until the first Load or Save. Load
    /// hands out only copies of it.
    /// </summary>
    private CFGFederationSettings m_settingsCache;

    /// <summary>
    /// Counts StartChangingDomain calls not yet matched by FinishChangingDomain. While it is
    /// non-zero, Save refuses to activate federation for a time.
    /// </summary>
    private int m_domainChanceLockCount;
    /// <summary>
    /// Serializes Save, StartChangingDomain and FinishChangingDomain, so a save can't interleave
    /// with the start of a domain change.
    /// </summary>
    private object m_domainChangeLock = new object();
    /// <summary>
    /// UTC time of the latest StartChangingDomain. Save treats a non-zero count as stale once this
    /// time is 10 minutes old.
    /// </summary>
    private System.DateTime m_domainChanceLastLockTime = System.DateTime.MinValue;

    private FederationSettingsManager()
    {
      m_certificateInspector = new CertificateInspector();
      m_settingsCacheLock = new System.Threading.ReaderWriterLockSlim();
    }

    /// <summary>
    /// Returns the numeric state, its localized description and the last errors, all read from
    /// FederationServices at the time of the call.
    /// </summary>
    public Tuple<int, string, List<ATResourceString>> State
    {
      get
      {
        return Tuple.Create(Convert.ToInt32(FederationServices.Instance.State),
          GetStateDescription(), FederationServices.Instance.LastErrors);
      }
    }

    private string GetStateDescription()
    {
      switch (FederationServices.Instance.State)
      {
        case StateMachine.States.Deactivated:
          return ResX.Ids_StateMachineDesc_Deactived;
        case StateMachine.States.WaitingForActive:
          return ResX.Ids_StateMachineDesc_WaitingForActive;
        case StateMachine.States.Error:
          return ResX.Ids_StateMachineDesc_Error;
        case StateMachine.States.Activated:
          return ResX.Ids_StateMachineDesc_Actived;
        case StateMachine.States.WaitingForDeactivated:
          return ResX.Ids_StateMachineDesc_WaitingForDeactived;
        case StateMachine.States.WaitingForGoingToError:
          return ResX.Ids_StateMachineDesc_WaitingForGoingToError;
      }

      // Any state not listed above maps to an empty string.
      return string.Empty;
    }

    public (bool, ATResourceString) ValidateCertificate(CFGFederationSettings a_entity)
    {
      return m_certificateInspector.ValidateCertificate(a_entity);
    }

    internal (bool, ATResourceString) ValidateCertificate(string a_thumbprint)
    {
      return m_certificateInspector.ValidateCertificate(a_thumbprint);
    }

    /// <summary>
    /// The address is checked first, and the port only if the address passes, so the message names
    /// the first problem found. Any exception, such as a failed DNS lookup, becomes a false result
    /// carrying the exception message.
    /// </summary>
    public (bool, ATResourceString) ValidateLocalEndpoint(string a_ipAddress, int a_port)
    {
      try
      {
        (bool, ATResourceString) result = ValidateLocalIpAddress(a_ipAddress);

        if (result.Item1 == false)
        {
          return result;
        }

        return ValidateLocalPort(a_port);
      }
      catch (Exception ex)
      {
        return (false, ResX.Ids_LocalEndpointValidation_ExceptionObj(ex.Message));
      }
    }


    private (bool, ATResourceString) ValidateLocalIpAddress(string a_ipAddress)
    {
      IPAddress[] ipAdresses = Dns.GetHostAddresses(a_ipAddress);
      IPAddress[] availableIpAddresses = Dns.GetHostAddresses(Dns.GetHostName());


      foreach (IPAddress ipAdress in ipAdresses)
      {
        if (IPAddress.IsLoopback(ipAdress))
        {
          return (true, null);
        }

        foreach (IPAddress validAdress in availableIpAddresses)
        {
          if (ipAdress.Equals(validAdress))
          {
            return (true, null);
          }
        }
      }

      return (false, ResX.Ids_LocalEndpointValidation_IpAddressIsNotAvailableObj(a_ipAddress));
    }

    private (bool, ATResourceString) ValidateLocalPort(int a_port)
    {
      IPEndPoint[] activeTcpListeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

      foreach (IPEndPoint endPoint in activeTcpListeners)
      {
        if (endPoint.Port == a_port)
        {
          return (false, ResX.Ids_LocalEndpointValidation_PortIsNotAvailableObj(a_port));
        }
      }

      return (true, null);
    }

    /// <summary>
    /// Returns a deep copy, so callers can change the result without touching the cache. A cache
    /// hit is served under the read lock. On a miss the read lock is released and the write lock
    /// taken, and the cache is checked again, since another thread may have filled it in between.
    /// If reading fails, the error is logged and null is returned.
    /// </summary>
    public CFGFederationSettings Load()
    {
      try
      {
        m_settingsCacheLock.EnterReadLock();
        if (m_settingsCache != null)
        {
          return m_settingsCache.CreateDeepCopy();
        }
      }
      catch (Exception ex)
      {
        Log.Common.ERROR(ex);
      }
      finally
      {
        m_settingsCacheLock.ExitReadLock();
      }

      try
      {
        m_settingsCacheLock.EnterWriteLock();
        if (m_settingsCache != null)
        {
          return m_settingsCache.CreateDeepCopy();
        }

        m_settingsCache = ReadFromDb();
        return m_settingsCache.CreateDeepCopy();
      }
      catch (Exception ex)
      {
        Log.Common.ERROR(ex);
      }
      finally
      {
        // ExitWriteLock throws if the lock isn't held, for example when EnterWriteLock itself
        // failed; that exception is logged here instead of escaping.
        try
        {
          m_settingsCacheLock.ExitWriteLock();
        }
        catch (Exception ex)
        {
          Log.Common.ERROR(ex);
        }
      }

      return null;
    }

    /// <summary>
    /// Uses the first settings row. If the table is empty, the defaults are used but not stored
    /// until Save.
    /// </summary>
    private CFGFederationSettings ReadFromDb()
    {
      using (EfDbContext dbContext = EfDbContext.Create(ATDataServices.GetDBConnection("Main"), true))
      {
        var settings = dbContext.FederationSettings.FirstOrDefault() ?? CreateDefaultSettings();
        return Create(settings);
      }
    }

    /// <summary>
    /// These are the defaults when no row exists: every activation is off and the local port is
    /// 5061.
    /// </summary>
    private EfFederationSettings CreateDefaultSettings()
    {
      return new EfFederationSettings
      {
        OpenFederationActivation = false,
        StaticRouteActivation = false,
        FederationActivation = false,
        LocalHostPort = 5061
      };
    }

    /// <summary>
    /// Copies the stored values and adds live data: this machine's IPv4 addresses, the certificate
    /// matching the stored thumbprint, all remote endpoints from the database, and the TLS
    /// warnings. A missing port becomes 0.
    /// </summary>
    private CFGFederationSettings Create(EfFederationSettings a_source)
    {
      var cfgSettings = new CFGFederationSettings();

      cfgSettings.CertificateThumbprint = a_source.CertificateThumbprint;
      cfgSettings.LocalhostAddress = a_source.LocalHost;
      cfgSettings.LocalFQDN = a_source.FQDN;
      cfgSettings.LocalhostPort = a_source.LocalHostPort ?? 0;
      cfgSettings.LocalhostProtocol = a_source.LocalHostProtocol;
      cfgSettings.FederationActivation = a_source.FederationActivation;
      cfgSettings.OpenFederationActivation = a_source.OpenFederationActivation;
      cfgSettings.StaticRouteActivation = a_source.StaticRouteActivation;

      cfgSettings.LocalhostAddressList = GetLocalAddresses();
      cfgSettings.SelectedCertificate = GetSelectedCertificate(cfgSettings.CertificateThumbprint);
      cfgSettings.RemoteAddressList = GetEndPoints();
      cfgSettings.ActionType = 1;

      cfgSettings.Hints = TlsActivation.GetWarnings();

      return cfgSettings;
    }

    /// <summary>
    /// Lists only this host's IPv4 addresses, as strings; IPv6 addresses are left out.
    /// </summary>
    private ArrayList GetLocalAddresses()
    {
      var ipAdresses = new ArrayList();

      var hostIpAdresses = Dns.GetHostAddresses(Dns.GetHostName());

      foreach (var ip in hostIpAdresses)
      {
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
          ipAdresses.Add(ip.ToString());
        }
      }

      return ipAdresses;
    }

    /// <summary>
    /// Searches the local machine's personal store using an exact, case-sensitive comparison with
    /// each certificate's Thumbprint text. A missing thumbprint or no match yields the empty
    /// certificate.
    /// </summary>
    private ATCertificate GetSelectedCertificate(string a_thumbPrint)
    {
      if (string.IsNullOrEmpty(a_thumbPrint))
      {
        return CreateEmptyCertificate();
      }

      using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
      {
        store.Open(OpenFlags.ReadOnly);

        X509Certificate2Enumerator certEnumerator = store.Certificates.GetEnumerator();

        while (certEnumerator.MoveNext())
        {
          if (certEnumerator.Current != null && a_thumbPrint == certEnumerator.Current.Thumbprint)
          {
            return new ATCertificate(certEnumerator.Current.GetExpirationDateString(),
              certEnumerator.Current.FriendlyName, certEnumerator.Current.Issuer, certEnumerator.Current.Subject,
              certEnumerator.Current.Thumbprint, certEnumerator.Current.Extensions);
          }
        }
      }

      return CreateEmptyCertificate();
    }

    /// <summary>
    /// An object with every field empty, so callers always get a certificate rather than null.
    /// </summary>
    private ATCertificate CreateEmptyCertificate()
    {
      return new ATCertificate(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
        new List<string>());
    }

    /// <summary>
    /// Maps every endpoint row to its settings form, turning a null port into 0.
    /// </summary>
    private List<CFGEndPoint> GetEndPoints()
    {
      var endpoints = ReadEndPointsFromDb();

      var cfgEndpoints = new List<CFGEndPoint>();

      foreach (var endpoint in endpoints)
      {
        var port = endpoint.Port ?? 0;

        cfgEndpoints.Add(new CFGEndPoint
        {
          ID = endpoint.ID,
          RemoteHostAddress = endpoint.IP,
          RemoteHostName = endpoint.HostName,
          RemoteHostPort = port,
          RemoteHostProtocol = endpoint.Protocol,
          IsActive = endpoint.IsActive,
          Remarks = endpoint.Remarks
        });
      }

      return cfgEndpoints;
    }

    private List<EfEndPoints> ReadEndPointsFromDb()
    {
      using (var dbContext = EfDbContext.Create(ATDataServices.GetDBConnection("Main"), true))
      {
        return dbContext.EndPoints.ToList();
      }
    }

    /// <summary>
    /// The steps run in this order. First comes the domain-change check. Next, one RepeatableRead
    /// transaction covers the settings row and all endpoint changes, and it commits only if both
    /// saves succeed. Finally, a fresh read from the database refreshes the cache and notifies
    /// FederationServices. Everything runs under m_domainChangeLock, so saves are serialized.
    /// </summary>
    public void Save(CFGFederationSettings a_cfgSettings)
    {
      lock (m_domainChangeLock)
      {
        // Activation during a domain change is refused for 10 minutes after the last
        // StartChangingDomain; after that the count is treated as stale and reset. Example: with a
        // start at 10:00, a save with activation at 10:05 throws, while one at 10:11 proceeds and
        // sets the count to 0.
        if (m_domainChanceLockCount != 0 && a_cfgSettings.FederationActivation)
        {
          if (System.DateTime.UtcNow - m_domainChanceLastLockTime < System.TimeSpan.FromMinutes(10))
          {
            throw new ATException(ResX.Ids_FederationStartWhileDomainChangeObj);
          }

          m_domainChanceLockCount = 0;
        }

        CFGFederationSettings result;

        using (var ts = CreateTransactionScope())
        {
          using (var dbContext = EfDbContext.Create(ATDataServices.GetDBConnection("Main"), true))
          {
            var efSettings = dbContext.FederationSettings.FirstOrDefault();

            // The first save inserts the single settings row, and later saves update it in place.
            if (efSettings == null)
            {
              dbContext.FederationSettings.Add(CreateEfSettings(a_cfgSettings));
            }
            else
            {
              Update(efSettings, a_cfgSettings);
            }

            dbContext.SaveChanges();
          }

          // This uses its own context but runs inside the same ambient transaction, so a failure
          // here rolls back the settings change too.
          UpdateRemoteHost(a_cfgSettings.RemoteAddressList);

          // Without Complete, disposing the scope rolls back both saves.
          ts.Complete();
        }

        // The settings are read back after the commit, so the cache and the notification carry
        // database values. They also carry freshly gathered addresses, certificate and endpoint
        // IDs.
        result = ReadFromDb();
        UpdateSettingsCache(result);
        FederationServices.Instance.OnConfigurationChanged(result);
      }
    }

    /// <summary>
    /// Allowed only while federation is Deactivated or in Error. Calls may nest, and each one
    /// raises the count and restarts the 10-minute window.
    /// </summary>
    public void StartChangingDomain()
    {
      lock (m_domainChangeLock)
      {
        if (FederationServices.Instance.State != StateMachine.States.Deactivated &&
            FederationServices.Instance.State != StateMachine.States.Error)
        {
          throw new ATException(ResX.Ids_DomainChangeWhileRunningObj);
        }
        m_domainChanceLockCount++;
        m_domainChanceLastLockTime = System.DateTime.UtcNow;
      }
    }

    /// <summary>
    /// The count is clamped at zero, so an extra finish can't leave it negative and cancel out a
    /// later start.
    /// </summary>
    public void FinishChangingDomain()
    {
      lock (m_domainChangeLock)
      {
        m_domainChanceLockCount--;
        if (m_domainChanceLockCount < 0)
        {
          m_domainChanceLockCount = 0;
        }
      }
    }

    /// <summary>
    /// Loads the settings if none are cached yet. Any exception, including one caused by an empty
    /// cache after a failed Load, is logged and reported as not activated.
    /// </summary>
    public bool IsActivated()
    {
      try
      {
        if (m_settingsCache == null)
        {
          Load();
        }

        return m_settingsCache.IsFederationActive();
      }
      catch (Exception ex)
      {
        Log.Common.ERROR(ex);
      }

      return false;
    }

    /// <summary>
    /// Sets the global federation flag, then raises a Contacts section change on the server
    /// manager. Failures are logged, not thrown.
    /// </summary>
    public void SendStateToClients(bool a_isActive)
    {
      try
      {
        ATGeneralSettingsManager.Instance.IsFederationActivated = a_isActive;
        FederationManagerServices.ATCCSrvManager.FireOnSectionChanged(CCServerSectionType.Contacts);
      }
      catch (Exception ex)
      {
        Log.Common.ERROR(ex);
      }
    }

    /// <summary>
    /// Required joins an existing ambient transaction if there is one; otherwise it starts a new
    /// one with RepeatableRead isolation.
    /// </summary>
    private TransactionScope CreateTransactionScope()
    {
      return new TransactionScope(TransactionScopeOption.Required,
        new TransactionOptions { IsolationLevel = IsolationLevel.RepeatableRead });
    }

    private EfFederationSettings CreateEfSettings(CFGFederationSettings a_source)
    {
      return new EfFederationSettings
      {
        CertificateThumbprint = a_source.CertificateThumbprint,
        FQDN = a_source.LocalFQDN,
        LocalHost = a_source.LocalhostAddress,
        LocalHostPort = a_source.LocalhostPort,
        LocalHostProtocol = a_source.LocalhostProtocol,
        FederationActivation = a_source.FederationActivation,
        OpenFederationActivation = a_source.OpenFederationActivation,
        StaticRouteActivation = a_source.StaticRouteActivation
      };
    }

    /// <summary>
    /// Copies the same fields as CreateEfSettings onto the tracked row, so SaveChanges writes only
    /// the values that changed.
    /// </summary>
    private void Update(EfFederationSettings a_destination, CFGFederationSettings a_source)
    {
      a_destination.CertificateThumbprint = a_source.CertificateThumbprint;
      a_destination.FQDN = a_source.LocalFQDN;
      a_destination.LocalHost = a_source.LocalhostAddress;
      a_destination.LocalHostPort = a_source.LocalhostPort;
      a_destination.LocalHostProtocol = a_source.LocalhostProtocol;
      a_destination.FederationActivation = a_source.FederationActivation;
      a_destination.OpenFederationActivation = a_source.OpenFederationActivation;
      a_destination.StaticRouteActivation = a_source.StaticRouteActivation;
    }

    /// <summary>
    /// RowStatus picks the action for each endpoint: 1 inserts, 2 updates, 3 deletes, and any other
    /// value is skipped. Updates and deletes attach a stub with the given ID instead of loading the
    /// row. All changes go out in a single SaveChanges.
    /// </summary>
    private void UpdateRemoteHost(List<CFGEndPoint> a_remoteEndpoints)
    {
      using (var dbContext = EfDbContext.Create(ATDataServices.GetDBConnection("Main"), true))
      {
        foreach (var fedEndpoint in a_remoteEndpoints)
        {
          var endpoint = CreateEfEndpoint(fedEndpoint);

          switch (fedEndpoint.RowStatus)
          {
            case 1:
              dbContext.EndPoints.Add(endpoint);
              // Inserted and deleted entries are reset to 0 in the caller's list, while updated
              // entries keep their status.
              fedEndpoint.RowStatus = 0;
              break;
            case 2:
              endpoint.ID = fedEndpoint.ID;
              dbContext.EndPoints.Attach(endpoint);

              var entry = dbContext.Entry(endpoint);

              // Only these five columns are written for an update; Protocol is not among them.
              entry.Property(e => e.IsActive).IsModified = true;
              entry.Property(e => e.IP).IsModified = true;
              entry.Property(e => e.HostName).IsModified = true;
              entry.Property(e => e.Port).IsModified = true;
              entry.Property(e => e.Remarks).IsModified = true;
              break;

            case 3:
              endpoint.ID = fedEndpoint.ID;
              // The stub must be tracked before Remove can delete it.
              dbContext.EndPoints.Attach(endpoint);
              dbContext.EndPoints.Remove(endpoint);
              fedEndpoint.RowStatus = 0;
              break;
          }
        }

        dbContext.SaveChanges();
      }
    }

    private EfEndPoints CreateEfEndpoint(CFGEndPoint a_remoteEndpoint)
    {
      return new EfEndPoints
      {
        HostName = a_remoteEndpoint.RemoteHostName,
        IP = a_remoteEndpoint.RemoteHostAddress,
        Port = a_remoteEndpoint.RemoteHostPort,
        Protocol = a_remoteEndpoint.RemoteHostProtocol,
        Remarks = a_remoteEndpoint.Remarks,
        IsActive = a_remoteEndpoint.IsActive
      };
    }

    /// <summary>
    /// Stores the given object itself, not a copy. Save passes a fresh read that nothing else
    /// holds.
    /// </summary>
    private void UpdateSettingsCache(CFGFederationSettings a_settings)
    {
      m_settingsCacheLock.EnterWriteLock();
      try
      {
        m_settingsCache = a_settings;
      }
      catch (Exception ex)
      {
        Log.Common.ERROR(ex);
      }
      finally
      {
        m_settingsCacheLock.ExitWriteLock();
      }
    }

    /// <summary>
    /// An empty container GUID creates the template without a container; any other GUID places it
    /// in that container. Errors are logged and rethrown.
    /// </summary>
    public ATGuid SaveTemplate(ATFederationTemplate a_federationTemplate)
    {
      try
      {
        var template = ConvertToTemplate(a_federationTemplate);

        if (a_federationTemplate.GuidTemplateContainer == ATGuid.EmptyGuid())
        {
          return FederationManagerServices.TemplateManager.TemplateCreate(template);
        }
        else
        {
          return FederationManagerServices.TemplateManager.TemplateCreate(template,
            a_federationTemplate.GuidTemplateContainer);
        }
      }

      catch (Exception ex)
      {
        Log.Common.ERROR(ex);
        throw;
      }
    }

    /// <summary>
    /// Builds a template with no units, the fixed category Federation, and the name and description
    /// taken from the source.
    /// </summary>
    private Template.ATTemplate ConvertToTemplate(ATFederationTemplate a_source)
    {
      var template = new Template.ATTemplate(a_source.GuidTemplateContainer, new Template.ATTemplateUnitCollection());
      template.Name = a_source.Name;
      template.Category = "Federation";
      template.Description = a_source.Description;

      return template;
    }
  }
}
