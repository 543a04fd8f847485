using System;
using SIPSorcery.SIP;
using CALBEREL.Atlas.Federation.Extensions;

namespace CALBEREL.Atlas.Federation
{
    /// <summary>
    /// Verwaltung der unterstützten User-Agent-Versionen.
    /// </summary>
    internal static class UserAgentServices
    {
        private const string PRESENCE_INFO_CONNECT = "XPhone Connect";
        private const string PRESENCE_INFO_COMPANYSIMULATOR = "CompanySimulator";
        private const string PRESENCE_INFO_SKYPE_FOR_BUSINESS = "Skype for Business";
        private const string PRESENCE_INFO_SKYPE_CONSUMER = "Skype";
        private const string PRESENCE_INFO_TEAMS = "Microsoft Teams";

		public static string UserAgent { get; }

        static UserAgentServices()
        {
            const AgentType curUserAgent = AgentType.XPhoneConnectServerV100;
            const AgentVersion latestAgentVersion = AgentVersion.Version_Current;

            // The major version is the enum value plus one and the minor is the version modulo 100
            // with two digits, for example 0 and 100 give "Version 1.00".
            UserAgent = string.Format("CALBEREL XPhone Connect Server/Version {0}.{1:00}", ((int) curUserAgent)+1, ((int)latestAgentVersion) % 100);
        }

		#region Methods

		/// <summary>
		/// Ergibt sich der User-Agent aus der Antwort eines SIP- Aufrufes? Resultat ist der AgentType.
		/// 
		/// AgentType kann Unknown sein!
		/// </summary>
		public static bool TryGetAgentType(SIPResponse a_response, out AgentType a_agentType)
        {
            a_agentType = AgentType.Unknown;

            if (null == a_response)
            {
                return false;
            }

            return TryGetAgentType(a_response.Header, out a_agentType);
        }

		/// <summary>
		/// Ergibt sich der User-Agent aus der Abfrage eines SIP- Aufrufes? Resultat ist der AgentType.
		/// 
		/// AgentType kann Unknown sein!
		/// </summary>
		public static bool TryGetAgentType(SIPRequest a_request, out AgentType a_agentType)
        {
            a_agentType = AgentType.Unknown;

            if (null == a_request)
            {
                return false;
            }

            return TryGetAgentType(a_request.Header, out a_agentType);
        }

        private static bool TryGetAgentType(SIPHeader a_header, out AgentType a_agentType)
        {
            a_agentType = AgentType.Unknown;

            if (null == a_header)
            {
                return false;
            }

            // User-agent-Header prüfen
            if (TryGetAgentType(a_header.UserAgent, out a_agentType) == true)
            {
                return true;
            }

            // Ohne User-Agent nur die Herkunft des Requests prüfen

            string verificationLevel;

            // Without a verification level the sender cannot be treated as a Microsoft federation
            // partner, so the type stays Unknown.
            if (false == a_header.TryGetMicrosoftVerificationLevel(out verificationLevel))
            {
                return false;
            }

            // Die Daten stammen von einem Föderationsserver.
            // Der Zielserver des SIP-Calls ist immer im Record-Route des jeweiligen SIP-Requests enthalten

            if (null != a_header.RecordRoutes)
            {
                for (int i = 0; i < a_header.RecordRoutes.Length; i++)
                {
                    var entry = a_header.RecordRoutes.GetAt(i);

                    // The first record-route host matching either domain decides the type, in
                    // route order.
                    if (entry.Host.IndexOf("sipfed.online.lync.com", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
						a_agentType = AgentType.Teams;
						return true;
                    }

                    if (entry.Host.IndexOf("federation.messenger.msn.com", StringComparison.InvariantCultureIgnoreCase) >= 0)
					{
						a_agentType = AgentType.SkypeConsumer;
						return true;
					}
                }
            }

            // Annahme, ist es ein S4B user ist... 

            a_agentType = AgentType.SkypeForBusiness;
            return true;
        }

        /// <summary>
        /// Können die User Präsenz-Daten einem bekannten User-Agent zugeordnet werden?
        /// </summary>
        private static bool TryGetAgentType(string a_userAgentString, out AgentType a_agentType)
        {
            a_agentType = AgentType.Unknown;

            if (string.IsNullOrWhiteSpace(a_userAgentString))
            {
                return false;
            }

            // Order matters because matching is by substring, ignoring case; the first match wins.
            if (a_userAgentString.IndexOf("CALBEREL XPhone Connect Server", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                a_agentType = AgentType.XPhoneConnectServerV100;
                return true;
            }
            else if (a_userAgentString.IndexOf(PRESENCE_INFO_SKYPE_FOR_BUSINESS, StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                a_agentType = AgentType.SkypeForBusiness;
                return true;
            }
			else if (a_userAgentString.IndexOf("Microsoft.Skype.Presence.App", StringComparison.InvariantCultureIgnoreCase) >= 0)
			{
				a_agentType = AgentType.Teams;
				return true;
			}
			else if (a_userAgentString.IndexOf("AndroidLync", StringComparison.InvariantCultureIgnoreCase) >= 0)
			{
				a_agentType = AgentType.AndroidLync;
				return true;
			}
			else if (a_userAgentString.IndexOf("iPhoneLync", StringComparison.InvariantCultureIgnoreCase) >= 0)
			{
				a_agentType = AgentType.IPhoneLync;
				return true;
			}
			else if (a_userAgentString.IndexOf(PRESENCE_INFO_COMPANYSIMULATOR, StringComparison.InvariantCultureIgnoreCase) >= 0 )
			{
				a_agentType = AgentType.CompanySimulatorSipServerV100;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Liefert das PresenceInfo-Attribut für S4B als enum XPhoneConnectServerV100, CompanySimulatorSipServerV100 oder SkypeForBusiness oder SkypeConsumer.
		/// 
		/// Vermeidet bei bekannten Usern die nicht korrekte Darstellung von unbekannten Usern.
		/// </summary>
		public static bool TryGetUserAgentPresenceInfo(SIPResponse a_response, out string a_presenceInfo)
        {
            a_presenceInfo = null;

            if (null == a_response)
            {
                return false;
            }

            return TryGetUserAgentPresenceInfo(a_response.Header, out a_presenceInfo);
        }

		/// <summary>
		/// Liefert das PresenceInfo-Attribut für S4B als enum XPhoneConnectServerV100, CompanySimulatorSipServerV100 oder SkypeForBusiness oder SkypeConsumer.
		/// 
		/// Vermeidet bei bekannten Usern die nicht korrekte Darstellung von unbekannten Usern.
		/// </summary>
		public static bool TryGetUserAgentPresenceInfo(SIPRequest a_request, out string a_presenceInfo)
        {
            a_presenceInfo = null;

            if (null == a_request)
            {
                return false;
            }

            return TryGetUserAgentPresenceInfo(a_request.Header, out a_presenceInfo);
        }

        private static bool TryGetUserAgentPresenceInfo(SIPHeader a_header, out string a_presenceInfo)
        {
			a_presenceInfo = null;

            AgentType agentType;

			// Anfrage enthält nicht den User Agent. Prüfe gültigen Header

			if (false == TryGetAgentType(a_header, out agentType))
			{
				return false;
			}

			switch (agentType)
            {
                case AgentType.XPhoneConnectServerV100:
                    a_presenceInfo = PRESENCE_INFO_CONNECT;
                    return true;

                case AgentType.CompanySimulatorSipServerV100:
                    a_presenceInfo = PRESENCE_INFO_COMPANYSIMULATOR;
                    return true;

			    case AgentType.Teams:
				    a_presenceInfo = PRESENCE_INFO_TEAMS;
				    return true;

			    case AgentType.SkypeForBusiness:
			    case AgentType.AndroidLync:
			    case AgentType.IPhoneLync:
                    a_presenceInfo = PRESENCE_INFO_SKYPE_FOR_BUSINESS;
                    return true;

                case AgentType.SkypeConsumer:
                    a_presenceInfo = PRESENCE_INFO_SKYPE_CONSUMER;
                    return true;

                // Unknown falls back to the Skype for Business text, so any header for which an
                // agent type was found produces some presence info.
                default:
					// Unbekannter User Agent, versuche standard S4B
					a_presenceInfo = PRESENCE_INFO_SKYPE_FOR_BUSINESS;
					return true;
            }
        }

		#endregion Methods

		public enum AgentType
        {
            /// <summary>
            /// The numbering feeds the version string built in the static constructor, so changing
            /// the value 0 changes UserAgent.
            /// </summary>
            XPhoneConnectServerV100 = 0,
            CompanySimulatorSipServerV100,
            SkypeForBusiness, // alle bisher unterstützten S4B Server (außer SkypeConsumer) )
            SkypeConsumer,
            Teams,				// sipfed.online.lync.com
			AndroidLync,
			IPhoneLync,
			Unknown  // unbekannt
        }

        private enum AgentVersion
        {
            Version_100 = 100,
            Version_Current = Version_100
        }
    }
}
