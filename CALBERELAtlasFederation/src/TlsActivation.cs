/*
 * Reads the Windows SCHANNEL registry settings for TLS 1.1 and TLS 1.2 and turns them into warning
 * texts for the user. GetWarnings builds one instance per protocol. Each constructor reads the
 * Client and then the Server subkey through GetRegistryValue, whose rules depend on the Windows
 * version that GetWindowsVersion reports. The static predicates compare the two instances'
 * IsClientOrServerDisabled flags to pick which instances contribute a text, and GetWarning chooses
 * that text from the stored client and server flags. An exception during the checks is logged and
 * yields an empty list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace CALBEREL.Atlas.Federation
{
    /// <summary>
    /// Diese Klasse prueft, ob die Protokolle TLS 1.1 und TLS 1.2 auf dem System verfuegbar sind.
    /// </summary>
    public class TlsActivation
    {
        #region Members, Properties

        /// <summary>
        /// Protocol name such as "TLS 1.2". It is used as the subkey name under SCHANNEL\Protocols
        /// and is also passed into the warning texts, so it must match the registry subkey exactly.
        /// </summary>
        private readonly string m_id;

        /// <summary>
        /// Set only in the constructor and never reset, so it is true as soon as either the client
        /// read or the server read came back false.
        /// </summary>
        private bool IsClientOrServerDisabled { get; }	// Ist mindestens eine - client oder server - Seite auf disabled gesetzt

        private readonly bool m_isClientEnabled;		// Ist die clientseitige SSL/TLS-Sicherheit auf enabled gesetzt
        private readonly bool m_isServerEnabled;		// Ist die serverseitige SSL/TLS-Sicherheit auf enabled gesetzt

		/// <summary>
		/// GetWindowsVersion returns only Unknown, XP, Server2003, Vista, Server2008R2, Win8,
		/// Win8_1 and Win10. Of these, only Server2008R2 changes how GetRegistryValue reads the
		/// registry.
		/// </summary>
		private enum OperatingSystemInfo
		{
			Unknown,
			XP,
			Server2003,
			Vista,
			Win7,
			Server2008,
			Server2008SP2,
			Server2008R2,
			Win8,
			Win8_1,
			Server2012,
			Win10,
			Server2016
		}

		#endregion Members, Properties

		#region Static Methods

		/// <summary>
		/// Warning- bzw. Message Texte
		/// </summary>
		public static List<string> GetWarnings()
        {
            // The three predicates are mutually exclusive, so at most one branch returns. For
            // example, if the TLS 1.1 server side is disabled and TLS 1.2 is fully enabled, only
            // IsOnlyTls11Disabled holds and the list has one TLS 1.1 text.
            try
			{
				var tls11 = CreateTls11();
				var tls12 = CreateTls12();

                if (IsOnlyTls11Disabled(tls11, tls12) == true)
                {
                    return new List<string> { tls11.GetWarning() };
                }

                if (IsOnlyTls12Disabled(tls11, tls12) == true)
                {
                    return new List<string> { tls12.GetWarning() };
                }

                if (AreBothTlsProtocollsDisabled(tls11, tls12) == true)
                {
                    return new List<string> { tls11.GetWarning(), tls12.GetWarning() };
                }
            }
            catch (Exception exc)
            {
                Log.Common.ERROR(exc);
            }

            // Reached both when no side of either protocol is disabled and after a logged
            // exception, so an empty list does not tell the two cases apart.
            return new List<string>();
        }

        private static bool IsOnlyTls11Disabled(TlsActivation a_tls11, TlsActivation a_tls12)
        {
            return (a_tls11.IsClientOrServerDisabled == true) && (a_tls12.IsClientOrServerDisabled == false);
        }

        private static bool IsOnlyTls12Disabled(TlsActivation a_tls11, TlsActivation a_tls12)
        {
            return (a_tls11.IsClientOrServerDisabled == false) && (a_tls12.IsClientOrServerDisabled == true);
        }

        private static bool AreBothTlsProtocollsDisabled(TlsActivation a_tls11, TlsActivation a_tls12)
        {
            return (a_tls11.IsClientOrServerDisabled == true) && (a_tls12.IsClientOrServerDisabled == true);
        }

		private static TlsActivation CreateTls11()
		{
			return new TlsActivation("TLS 1.1");
		}

		private static TlsActivation CreateTls12()
		{
			return new TlsActivation("TLS 1.2");
		}

		#endregion Static Methods

		#region Constructors

		/// <summary>
		/// The registry is read here, at construction, client side first and then server side.
		/// Either false result alone marks the protocol as disabled.
		/// </summary>
		private TlsActivation(string a_id)
		{
			m_id = a_id;

			m_isClientEnabled = IsClientEnabled();

            if (m_isClientEnabled == false) 
			{
				IsClientOrServerDisabled = true;
			}

			m_isServerEnabled = IsServerEnabled();

			if (m_isServerEnabled == false)
			{
				IsClientOrServerDisabled = true;
			}
		}

		#endregion Constructors

		#region Methods

		/// <summary>
		/// Liest den Registry-Eintrag des SCHANNEL.
		/// </summary>
		private bool IsClientEnabled()
		{
			// Convert.ToBoolean maps any nonzero int to true, so only a result of 0 counts as
			// disabled.
			return Convert.ToBoolean(GetRegistryValue("Client"));
		}

		/// <summary>
		/// Liest den Registry-Eintrag des SCHANNEL.
		/// </summary>
		private bool IsServerEnabled()
		{
			return Convert.ToBoolean(GetRegistryValue("Server"));
		}

		/// <summary>
		/// Liefert den Registry Inhalt.
		/// </summary>
		/// <param name="a_key">Client|Server</param>
		private int GetRegistryValue(string a_key)
		{
			// With these defaults of 1, a side counts as enabled when nothing readable is found: a
			// missing "Enabled" entry outside the Server2008R2 case, or an exception, leaves 1.
			var registryValue = 1;			// true
			var disabledByDefaultValue = 1;	// true

			try
			{
				var osInfo = GetWindowsVersion();

                var lookupPath = string.Format("SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols\\{0}\\{1}", m_id, a_key);

                using (var rk = Registry.LocalMachine.OpenSubKey(lookupPath))
                {
                    if (rk != null)
                    {
                        // Only in this case are both "DisabledByDefault" and "Enabled" read, and
                        // the side is enabled only when Enabled is 1 and DisabledByDefault is 0.
                        // For example, Enabled=1 with DisabledByDefault=1 gives 0, i.e. disabled.
                        // The (int) unboxing throws for a value that is not a DWORD; that is
                        // logged and the default 1 is returned.
                        if (osInfo == OperatingSystemInfo.Server2008R2)
                        {
                            var disabledByDefaultValueObj = rk.GetValue("DisabledByDefault");
                            var registryValueObj = rk.GetValue("Enabled");

                            if (disabledByDefaultValueObj != null)
                            {
                                disabledByDefaultValue = (int)disabledByDefaultValueObj;
                            }

                            if (registryValueObj != null)
                            {
                                registryValue = (int)registryValueObj;

                                return ((registryValue == 1) && (disabledByDefaultValue == 0)) ? 1 : 0;
                            }
                            
                            // registry entries not created.
                            return (disabledByDefaultValue != 1) ? 1 : 0;
                        }
                        else
                        {
                            var registryValueObj = rk.GetValue("Enabled");

                            if (registryValueObj != null)
                            {
                                // Convert.ToInt32 accepts any convertible value here. A string
                                // that does not parse throws, is logged, and leaves the default 1.
                                registryValue = Convert.ToInt32(registryValueObj);
                            }
                        }
                    }
                    else // Registry key does not exist
                    {
                        // With the key absent, disabledByDefaultValue is still 1, so this returns
                        // 0: on this version a missing key counts as disabled, while every other
                        // version falls through and returns 1.
                        if (osInfo == OperatingSystemInfo.Server2008R2)
                        {
                            // registry entries not created.
                            return (disabledByDefaultValue != 1) ? 1 : 0;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Common.ERROR(exc);
            }

            return registryValue;
        }

		private OperatingSystemInfo GetWindowsVersion()
		{
			// Matching needs platform Win32NT plus major and minor, and for some entries an exact
			// build. Any other combination, for example 10.0 with a build other than 10240,
			// returns Unknown.
			var major = Environment.OSVersion.Version.Major;
			var minor = Environment.OSVersion.Version.Minor;
			var build = Environment.OSVersion.Version.Build;
			var platform = Environment.OSVersion.Platform;

			if (platform == PlatformID.Win32NT && major == 5 && minor == 1 && build == 2600)
			{
				return OperatingSystemInfo.XP;
			}

			if (platform == PlatformID.Win32NT && major == 5 && minor == 2)
			{
				return OperatingSystemInfo.Server2003;
			}
			
			// Tested with Win7 x64 --> Major=6, Minor=1

			if (platform == PlatformID.Win32NT && major == 6 && minor == 0)
			{
				return OperatingSystemInfo.Vista;
			}

			if (platform == PlatformID.Win32NT && major == 6 && minor == 1)
			{
				// Matches major 6, minor 1 for any build. This result switches GetRegistryValue to
				// the DisabledByDefault rule.
				return OperatingSystemInfo.Server2008R2;
			}

			// Tested with Win8 x64 --> Major=6, Minor=2, Build=9200

			if (platform == PlatformID.Win32NT && major == 6 && minor == 2 && build == 9200)
			{
				return OperatingSystemInfo.Win8;
			}

			if (platform == PlatformID.Win32NT && major == 6 && minor == 2 && build == 9600)
			{
				return OperatingSystemInfo.Win8_1;
			}

			if (platform == PlatformID.Win32NT && major == 10 && minor == 0 && build == 10240)
			{
				return OperatingSystemInfo.Win10;
			}

			return OperatingSystemInfo.Unknown;
		}

        private string GetWarning()
        {
            // The checks run in order and later ones overwrite earlier ones. Client-only disabled
            // gives the client-side text, server-only the server-side text, and both disabled the
            // combined text. GetWarnings calls this only on an instance with at least one disabled
            // side, so the empty default is not returned there.
            string warning = string.Empty;

            if (m_isClientEnabled == false)
            {
                warning = ResX.Ids_TLSActivation_IsDisable(m_id, ResX.Ids_TLSActivation_ClientSide);
            }

            if (m_isServerEnabled == false)
            {
                warning = ResX.Ids_TLSActivation_IsDisable(m_id, ResX.Ids_TLSActivation_ServerSide);
            }

            if ((m_isClientEnabled == false)
               && (m_isServerEnabled == false))
            {
                warning = ResX.Ids_TLSActivation_ServerClientDisable(m_id);
            }

            return warning;
        }

		#endregion Methods
    }
}
