/*
 * Serializable data objects for the federation configuration pages. They cover a certificate as
 * shown to the user, a static route to a partner with its row status, and the full settings.
 * CreateDeepCopy lets a page edit a copy without touching the original: it clones the settings
 * shallowly, then replaces the address lists, routes, certificate list and hints with new lists.
 * Route entries are copied one by one through MemberwiseCloneEndPoint, while certificates and the
 * selected certificate stay shared between original and copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace CALBEREL.Atlas.Visualization.Config
{
    /// <summary>A certificate as the configuration pages show it.</summary>
    [Serializable]
    public class ATCertificate
    {
        public ATCertificate(string a_expirationDate, string a_friendlyName, string a_issuer, string a_subject, string a_thumbprint, IEnumerable a_extensions)
        {
            ExpirationDate = a_expirationDate;
            FriendlyName = a_friendlyName;
            Issuer = a_issuer;
            Subject = a_subject;
            Thumbprint = a_thumbprint;
            // An X509Extension contributes its OID friendly name; anything else, or an extension
            // without one, contributes ToString(). Null extensions give an empty list.
            Extensions = a_extensions?.Cast<object>().Select(e => (e as X509Extension)?.Oid?.FriendlyName ?? e.ToString()).ToList() ?? new List<string>();
        }

        public string ExpirationDate { get; }
        public string FriendlyName { get; }
        public string Issuer { get; }
        public string Subject { get; }
        public string Thumbprint { get; }
        public List<string> Extensions { get; }
    }

    /// <summary>A static route to a federation partner. RowStatus: 1 insert, 2 update, 3 delete, 0 unchanged.</summary>
    [Serializable]
    public class CFGEndPoint
    {
        public int ID { get; set; }
        public string RemoteHostName { get; set; }
        public string RemoteHostAddress { get; set; }
        public int RemoteHostPort { get; set; }
        public string RemoteHostProtocol { get; set; }
        public bool IsActive { get; set; }
        public string Remarks { get; set; }
        public int RowStatus { get; set; }
    }

    /// <summary>The federation settings as the configuration pages edit them.</summary>
    [Serializable]
    public class CFGFederationSettings
    {
        public string CertificateThumbprint { get; set; }
        public string LocalFQDN { get; set; }
        public string LocalhostAddress { get; set; }
        public int LocalhostPort { get; set; }
        public string LocalhostProtocol { get; set; }
        /// <summary>
        /// Untyped ArrayList; the deep copy gives it a new list holding the same elements.
        /// </summary>
        public ArrayList LocalhostAddressList { get; set; } = new ArrayList();
        public bool FederationActivation { get; set; }
        public bool OpenFederationActivation { get; set; }
        public bool StaticRouteActivation { get; set; }
        public List<CFGEndPoint> RemoteAddressList { get; set; } = new List<CFGEndPoint>();
        public ATCertificate SelectedCertificate { get; set; }
        public CFGEndPoint SelectedRemoteHost { get; set; }
        public List<ATCertificate> CertificateList { get; set; } = new List<ATCertificate>();
        public List<string> Hints { get; set; } = new List<string>();
        public int ActionType { get; set; }

        public CFGFederationSettings CreateDeepCopy()
        {
            // MemberwiseClone copies all fields, so SelectedCertificate and the scalar values are
            // shared as they are. Every list is then replaced below.
            var copy = (CFGFederationSettings)MemberwiseClone();
            // A null LocalhostAddressList becomes an empty list in the copy, whereas the other
            // null lists stay null.
            copy.LocalhostAddressList = new ArrayList(LocalhostAddressList ?? new ArrayList());
            // Each route is copied, so editing a route in the copy leaves the original unchanged;
            // a null entry would throw.
            copy.RemoteAddressList = RemoteAddressList?.Select(ep => (CFGEndPoint)ep.MemberwiseCloneEndPoint()).ToList();
            // Copied separately, so on the copy SelectedRemoteHost is never the same object as an
            // entry of RemoteAddressList, even when it was in the original. Reference comparisons
            // between the two fail on the copy.
            copy.SelectedRemoteHost = SelectedRemoteHost?.MemberwiseCloneEndPoint();
            // A new list holding the same ATCertificate objects, including their shared Extensions
            // lists.
            copy.CertificateList = CertificateList == null ? null : new List<ATCertificate>(CertificateList);
            // Strings cannot change, so a new list is a full copy.
            copy.Hints = Hints == null ? null : new List<string>(Hints);
            return copy;
        }
    }

    internal static class CFGEndPointCopy
    {
        /// <summary>
        /// Copies each property by hand: a property added to CFGEndPoint must be added here, or
        /// copies lose it.
        /// </summary>
        internal static CFGEndPoint MemberwiseCloneEndPoint(this CFGEndPoint a_endPoint) => new CFGEndPoint
        {
            ID = a_endPoint.ID,
            RemoteHostName = a_endPoint.RemoteHostName,
            RemoteHostAddress = a_endPoint.RemoteHostAddress,
            RemoteHostPort = a_endPoint.RemoteHostPort,
            RemoteHostProtocol = a_endPoint.RemoteHostProtocol,
            IsActive = a_endPoint.IsActive,
            Remarks = a_endPoint.Remarks,
            RowStatus = a_endPoint.RowStatus
        };
    }
}
