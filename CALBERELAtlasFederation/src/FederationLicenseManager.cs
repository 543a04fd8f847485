/*
 * Caches one license feature client per user so that license checks and license change
 * notifications can be served across the federation. HasValidLicense creates a client the first
 * time a user is queried and records it in two dictionaries, one from user to client and one from
 * client back to user. When a client reports a change, the reverse map finds its user and the
 * change is forwarded to OnUserLicenseChanged subscribers. When the user manager reports a
 * template deletion, that user's client is unsubscribed and removed from both maps.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.ExtensionMethods;
using CALBEREL.Atlas.Federation.FederationSrv.Contract;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.Federation
{
    /// <summary>
    /// Handles the features (Presence + IM) license state of all users in the federation
    /// </summary>
    internal static class FederationLicenseManager
    {
        /// <summary>
        /// Guards both dictionaries: lookups take the read lock, and adds and removals take the
        /// write lock, so the two maps stay in step.
        /// </summary>
        private static readonly ReaderWriterLockSlim m_lock;
        private static readonly Dictionary<ATGuid, ATLicenseFeatureClient> m_userGuid2licenseFeatureClients;
        /// <summary>
        /// Reverse map is needed because the client change event carries only the sender, not the
        /// user it belongs to.
        /// </summary>
        private static readonly Dictionary<IATLicenseStateClient, ATGuid> m_licenseFeatureClients2userGuid;

        static FederationLicenseManager()
        {
            m_lock = new ReaderWriterLockSlim();
            // Capacities only pre-size the dictionaries; they are not limits.
            m_userGuid2licenseFeatureClients = new Dictionary<ATGuid, ATLicenseFeatureClient>(1000);
            m_licenseFeatureClients2userGuid = new Dictionary<IATLicenseStateClient, ATGuid>(5000);

            // Subscribed in the static constructor, so deletions are tracked from the first time
            // the class is touched.
            FederationManagerServices.UserManager.OnUserTemplateChanged += UserManager_OnUserTemplateChanged;
        }

        /// <summary>
        /// Will be triggered on user license changed
        /// </summary>
        public static event DelegateOnUserLicenseChanged OnUserLicenseChanged;

        /// <summary>
        /// Get whether the user has a valid license or not
        /// </summary>
        internal static bool HasValidLicense(ATGuid a_userGuid)
        {
            // An empty guid is rejected before any lock or client creation.
            if (a_userGuid.IsEmptyGuid)
            {
                return false;
            }

            try
            {
                m_lock.EnterReadLock();
                try
                {
                    // Fast path: a cached client answers under the shared read lock.
                    if (m_userGuid2licenseFeatureClients.TryGetValue(a_userGuid, out ATLicenseFeatureClient clientFromCache))
                    {
                        return clientFromCache.LicenseState == ATSingleLicenseClient.enumLicenseState.Valid;
                    }
                }
                finally
                {
                    m_lock.ExitReadLock();
                }

                // The read lock is released before the write lock is taken, so another thread may
                // have created the client in between. The second lookup prevents a duplicate Add,
                // which would throw.
                m_lock.EnterWriteLock();
                try
                {
                    if (m_userGuid2licenseFeatureClients.TryGetValue(a_userGuid, out ATLicenseFeatureClient newClient))
                    {
                        return newClient.LicenseState == ATSingleLicenseClient.enumLicenseState.Valid;
                    }

                    var request = new ATLicenseFeatureRequest(ATFeature.LicFtrsNoCheck, a_userGuid);
                    var featureLicenseClient = ATLicenseServices.CreateFeatureClient(request);
                    // Subscribing before the client is stored means a change raised now is ignored
                    // by the handler until the reverse-map entry below exists.
                    featureLicenseClient.OnChange += FeatureLicenseClient_OnChange;

                    m_userGuid2licenseFeatureClients.Add(a_userGuid, featureLicenseClient);
                    m_licenseFeatureClients2userGuid.Add(featureLicenseClient, a_userGuid);

                    return featureLicenseClient.LicenseState == ATSingleLicenseClient.enumLicenseState.Valid;
                }
                finally
                {
                    m_lock.ExitWriteLock();
                }
            }
            catch (Exception exc)
            {
                // Any failure, including lock or client creation errors, is logged and falls
                // through to false.
                Log.Common.TRACE(() => string.Format("HasValidLicense failed for user: {0}\r\nException: {1}", a_userGuid, exc));
            }
            
            return false;
        }

        private static void FeatureLicenseClient_OnChange(IATLicenseStateClient a_sender, ATLicenseServices.LicenseChangeFlags a_flags, ATGuid a_licenseguid)
        {
            m_lock.ProcessInReadLock(() =>
            {
                // Senders missing from the reverse map, such as clients already removed by
                // DeleteUser, are ignored.
                if (m_licenseFeatureClients2userGuid.TryGetValue(a_sender, out var userGuid))
                {
                    try
                    {
                        OnUserLicenseChanged?.Invoke(a_flags, a_sender.LicenseState, userGuid);
                    }
                    catch (Exception exc)
                    {
                        // Subscriber exceptions are logged here so they do not propagate back into
                        // the license client.
                        Log.Common.TRACE(() => string.Format("FeatureLicenseClient_OnChange failed for user: {0}\r\nException: {1}", userGuid, exc));
                    }
                }
            });
        }

        /// <summary>
        /// Removes the user out of the licensing system
        /// </summary>
        private static void DeleteUser(ATGuid a_userGuid)
        {
            m_lock.ProcessInWriteLock(() =>
            {
                if (m_userGuid2licenseFeatureClients.TryGetValue(a_userGuid, out var featureLicenseClient))
                {
                    // Unsubscribing first stops the removed client from raising further changes
                    // into this class.
                    featureLicenseClient.OnChange -= FeatureLicenseClient_OnChange;
                    m_userGuid2licenseFeatureClients.Remove(a_userGuid);
                    m_licenseFeatureClients2userGuid.Remove(featureLicenseClient);
                }
            });
        }

        private static void UserManager_OnUserTemplateChanged(object a_sender, ATOnUserTemplateChangedEventArgs a_args)
        {
            if (a_args != null)
            {
                // Only Delete actions are handled; other template changes leave the cache as it
                // is.
                if (a_args.Action == ATOnUserTemplateChangedEventArgs.EnAction.Delete)
                {
                    DeleteUser(a_args.User);
                }
            }
        }
    }
}
