using System.Collections.Generic;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.UserService;
using CALBEREL.Atlas.UserService.Search;
using CALBEREL.Atlas.Visualization.Config;
using Unity;

namespace Tests.Federation
{
    /// <summary>The server's part the presence checks ask for: the XMPP domain and the user search that tells partners from local users.</summary>
    internal static class FederationHost
    {
        public const string LocalDomain = "local.example";
        public const string PartnerDomain = "partner.example";

        private sealed class UserSearch : IUSMUserSearchService
        {
            public USMUserInfo FindOneUserInfo(ATUri[] a_uris, USMOneUserSearchType a_type)
            {
                ATUri uri = a_uris[0];
                return new USMUserInfo
                {
                    XmppAccount = uri,
                    UserStatus = uri.Host == PartnerDomain ? USMUserStatusFlags.FederationPartner : USMUserStatusFlags.None
                };
            }
        }

        private static readonly object s_lock = new object();
        private static bool s_done;

        public static void Set()
        {
            lock (s_lock)
            {
                if (s_done) { return; }
                ATGeneralSettingsManager.Instance.XmppDomain = LocalDomain;
                ATObjectFactory.Instance.ServerObjectConfiguration.RegisterInstance<IUSMUserSearchService>(new UserSearch());
                s_done = true;
            }
        }

        /// <summary>Settings with one active static route to the partner domain (open federation off).</summary>
        public static CFGFederationSettings Settings() => new CFGFederationSettings
        {
            OpenFederationActivation = false,
            RemoteAddressList = new List<CFGEndPoint> { new CFGEndPoint { RemoteHostName = PartnerDomain, RemoteHostAddress = "127.0.0.1", RemoteHostPort = 5061, IsActive = true } }
        };
    }
}
