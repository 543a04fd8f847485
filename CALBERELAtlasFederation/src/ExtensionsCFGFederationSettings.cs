/*
 * Extension methods over CFGFederationSettings that build a TLS SIP route for the local host,
 * decide whether a remote SIP URI's host may federate, and render the settings as a sectioned log
 * text. GetLogMessage starts the text with CreateBuilder and then appends the certificate, local
 * host, static route and open federation sections in that order. The three list sections share the
 * generic Append helper, which numbers the items and adds a line for the selected entry. An
 * exception while building the text is logged, and an empty string is returned instead.
 */
using CALBEREL.Atlas.Visualization.Config;
using SIPSorcery.SIP;
using System;
using System.Linq;
using System.Text;

namespace CALBEREL.Atlas.Federation
{
    internal static class ExtensionsCFGFederationSettings
    {
        /// <summary>
        /// Generiert aus den Einstellungen eine SIPRoute.
        /// </summary>
        /// <param name="a_settings"></param>
        /// <returns></returns>
        public static SIPRoute GetSIPRoute(this CFGFederationSettings a_settings)
        {
            // Without an FQDN no route is built and null is returned, so callers must handle null.
            // With LocalhostPort 5061 the route text becomes <sip:FQDN:5061;transport=tls>, using
            // the configured FQDN.
            if (!string.IsNullOrEmpty(a_settings.LocalFQDN))
            {
                var route = $"<sip:{a_settings.LocalFQDN}:{a_settings.LocalhostPort}" + ";transport=tls>";
                return new SIPRoute(route, true);
            }
            return null;
        }

        /// <summary>
        /// Docht es an das die Federation Aktiviert wurde.
        /// </summary>
        /// <param name="a_settings"></param>
        /// <returns></returns>
        public static bool IsFederationActive(this CFGFederationSettings a_settings)
        {
            return a_settings.FederationActivation;
        }

        /// <summary>
        /// Prüft ob der Host in der gegebenden SIPURI in der Settings liste.
        /// Sollte es in der Liste eine Host geben, wie *.local.net wird es ein reguläre Ausdruck genutzt
        /// um den Domain zu prüfen.
        /// </summary>
        /// <param name="a_uri"></param>
        /// <returns></returns>
        public static bool IsRemoteDomainValid(this CFGFederationSettings a_configuration, SIPURI a_uri)
        {
            // A null URI is rejected before open federation is checked, so even open federation
            // never accepts it.
            if (a_uri == null)
            {
                return false;
            }
            // Open federation accepts any remote host without consulting RemoteAddressList.
            if (a_configuration.OpenFederationActivation)
            {
                return true;
            }

            foreach (CFGEndPoint ep in a_configuration.RemoteAddressList)
            {
                // Matching is an exact comparison of the trimmed host names that ignores case. An
                // entry only counts while its IsActive flag is set, and the first active match
                // ends the search.
                if ((ep.IsActive) && (string.Compare(ep.RemoteHostName.Trim(), a_uri.Host.Trim(), StringComparison.InvariantCultureIgnoreCase) == 0))
                {
                    return true; // we've got the remote server
                }
            }
            return false;
        }

        public static string GetLogMessage(this CFGFederationSettings a_settings)
        {
            try
            {
                // Each section begins with a line break of its own, so the order of these calls is
                // the order of the sections in the text.
                var builder = CreateBuilder(a_settings);
                AppendCertificate(a_settings, builder);
                AppendLocalHost(a_settings, builder);
                AppendStaticRoutes(a_settings, builder);
                AppendOpendFederation(a_settings, builder);
                return builder.ToString();
            }
            catch (Exception a_Exp)
            {
                // After logging, control falls through to the empty-string return.
                Log.Common.ERROR(a_Exp);
            }
            return string.Empty;
        }

        private static StringBuilder CreateBuilder(this CFGFederationSettings a_settings)
        {
            var builder = new StringBuilder(@"### Federationssettings ###");
            builder.AppendLine();
            // This line has no trailing line break; the next section's leading AppendLine ends it.
            builder.AppendFormat("|-> Federation Activated: '{0}'", a_settings.FederationActivation);
            return builder;
        }

        private static void AppendCertificate(CFGFederationSettings a_settings, StringBuilder a_msg)
        {
            // The selected-certificate line is only built when a thumbprint is present, which
            // keeps the deferred lambda from touching a null SelectedCertificate.
            bool existsSelected = (a_settings.SelectedCertificate != null) && (!string.IsNullOrWhiteSpace(a_settings.SelectedCertificate.Thumbprint));
            Append(a_settings, a_msg, a_settings.CertificateList,
                () => { return @"## Certificates:"; },
                (c) => {
                    return c.FriendlyName;
                },
                existsSelected,
                () => { return string.Format("SelectedCertificate: '{0}'", a_settings.SelectedCertificate.FriendlyName); });
        }

        private static void AppendLocalHost(CFGFederationSettings a_settings, StringBuilder a_msg)
        {
            bool existsSelected = !string.IsNullOrWhiteSpace(a_settings.LocalhostAddress);
            // Each address entry is cast to string, so every entry in the list must be a string or
            // the cast throws and GetLogMessage returns an empty string.
            Append(a_settings, a_msg, a_settings.LocalhostAddressList.Cast<string>(),
                () => { return @"## LocalHost:"; },
                (s) => {
                    return s;
                },
                existsSelected,
                () => { return string.Format("LocalHost: '{0}' - Port: '{1}' - FQDN: '{2}' - Protocol: '{3}'", a_settings.LocalhostAddress, a_settings.LocalhostPort, a_settings.LocalFQDN, a_settings.LocalhostProtocol); });
        }

        private static void AppendStaticRoutes(CFGFederationSettings a_settings, StringBuilder a_msg)
        {
            // The header spans two lines, so the activation flag is printed whether or not any
            // routes exist.
            string header = "## Static routes:";
            header += Environment.NewLine;
            header += string.Format("|-> Activated: '{0}'", a_settings.StaticRouteActivation);
            
            bool existsSelected = a_settings.SelectedRemoteHost != null;
            Append(a_settings, a_msg, a_settings.RemoteAddressList,
                () => { return header; },
                (ep) => {
                    // Each remote endpoint is rendered by the endpoint's own log formatter.
                    return ExtensionsCFGEndPoint.GetLogMessage(ep);
                },
                existsSelected,
                () => { return string.Format("SelectedRemoteHost.ID: '{0}'", a_settings.SelectedRemoteHost.ID); });
        }

        private static void Append<T>(CFGFederationSettings a_settings, StringBuilder a_msg, System.Collections.Generic.IEnumerable<T> a_container, Func<string> a_header, Func<T, string> a_itemMsg, bool a_existsSelected, Func<string> a_selectedMsg)
        {
            a_msg.AppendLine();
            a_msg.AppendLine(a_header());
            // Numbering starts at 1: two routes produce "|-> (#1) …" and "|-> (#2) …", each on its
            // own line.
            if ((a_container != null) && (a_container.Count() > 0))
            {
                var total = 1;
                a_container.ForEach(r =>
                {
                    a_msg.AppendFormat("|-> (#{0}) {1}", total++, a_itemMsg(r));
                    a_msg.AppendLine();
                });
            }
            else
            {
                a_msg.AppendLine("|-> No one configured");
            }

            // The selected-item text is only evaluated when the flag is true, so the lambdas may
            // dereference the selected object without a null check. This line also has no trailing
            // break.
            if (a_existsSelected)
            {
                a_msg.Append(a_selectedMsg());
            }
            else
            {
                a_msg.Append("|-> No item selected to use");
            }
        }

        private static void AppendOpendFederation(CFGFederationSettings a_settings, StringBuilder a_msg)
        {
            // The last section ends without a line break, so the returned text has none at its
            // end.
            a_msg.AppendLine();
            a_msg.AppendLine("## OpenFederation:");
            a_msg.AppendFormat("|-> Activated: '{0}'", a_settings.OpenFederationActivation);
        }
    }
}
