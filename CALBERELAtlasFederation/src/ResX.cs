/*
 * Exposes each localized text of the federation module as a pair of static accessors. The first
 * returns the text itself: it calls ATResourceServices.GetString, or Format when the text has
 * placeholders. Its Obj twin returns a new ATResourceString built from the same table name, key
 * and arguments. Nothing is cached or shared between members, so every read does a fresh lookup or
 * allocates a fresh object. The earlier entries read from the "FederationSrvExport" table. The
 * entries from the one-to-one chat message onward read from "FederationCltExport". Each pair must
 * keep identical table and key strings so that both forms point at the same entry.
 */
namespace CALBEREL.Atlas.Federation
{
  // ReSharper disable once InconsistentNaming
	// ReSharper disable once InheritdocConsiderUsage
	internal sealed class ResX
	{
    /// <summary><para>
    ///   de: channel & user deaktiviert
    /// </para><para>
    ///   en: channel & user deactivated
    /// </para></summary>
    public static string Ids_StateMachineDesc_Deactived
		{
			// The getter has no backing field, so every read calls GetString again and the class
			// keeps no state between reads.
			get
			{
				// The table name and key together select the entry. This key must match the one in
				// the Obj twin below character for character, or the two forms would resolve
				// different texts.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_StateMachineDesc_Deactived");
			}
		}

		/// <summary>
		/// This Obj twin passes the same table and key to the ATResourceString constructor instead
		/// of looking the text up here. No lookup happens in this getter.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_StateMachineDesc_DeactivedObj
		{
			// Each read creates a new instance, so two reads never return the same object
			// reference.
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_StateMachineDesc_Deactived");
			}
		}
		/// <summary><para>
		///   de: Das Stoppen der Anwendung hat zu lange gedauert.
		/// </para><para>
		///   en: The stop of the application took too long.
		/// </para></summary>
		public static string Ids_ModuleStopTimeout
		{
			// Like every accessor here, this one has no setter. The text can only be read through
			// the lookup below.
			get
			{
				// The lookup uses the key string exactly as written, including its lowercase
				// "ids_" prefix, and not the capitalized property name.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_ModuleStopTimeout");
			}
		}

		/// <summary>
		/// Returns a reference object for the same "ids_ModuleStopTimeout" entry instead of the
		/// looked-up text.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_ModuleStopTimeoutObj
		{
			get
			{
				// Table and key repeat the literals from the getter above. Renaming the entry
				// means changing both places.
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_ModuleStopTimeout");
			}
		}
		/// <summary><para>
		///   de: channel & user aktiviert
		/// </para><para>
		///   en: channel & user activated
		/// </para></summary>
		public static string Ids_StateMachineDesc_Actived
		{
			// The name and key spell "Actived" without a second "e". The entry is found only with
			// this exact spelling, so call sites and the table must use it as is.
			get
			{
				// This uses the same key spelling as the Obj twin. Correcting the spelling in only
				// one of them would split the pair.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_StateMachineDesc_Actived");
			}
		}

		/// <summary>
		/// Returns a new ATResourceString for the activated-state entry on every read.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_StateMachineDesc_ActivedObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_StateMachineDesc_Actived");
			}
		}
		/// <summary><para>
		///   de: Das Zertifikat ist ni<47>t mehr g<>ltig. Es ist erst ab {0} g<>ltig.
		/// </para><para>
		///   en: The certificate is not valid. It is only valid at {0}.
		/// </para></summary>
		public static string Ids_CertificateValidation_NotBefore(object arg0)
		{
			// Format receives the table, the key and a one-element array, so arg0 fills
			// placeholder {0}. Example: with arg0 = T, the summary's English text reads "It is
			// only valid at T."
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_CertificateValidation_NotBefore", new object[]{arg0});
		}

		/// <summary>
		/// Keeps the same table, key and argument, but stores the argument in the ATResourceString
		/// instead of formatting it here.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CertificateValidation_NotBeforeObj(object arg0)
		{
			// A fresh argument array is built on each call, so two calls never share one.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_CertificateValidation_NotBefore", new object[]{arg0});
		}
		/// <summary><para>
		///   de: Das Zertifikat hat nicht das notwendige Extended Key Usage Attribut f<>r die Client-Authentifizierung.
		/// </para><para>
		///   en: The certificate does not have the necessary Extended Key usage attribute for Client authentication.
		/// </para></summary>
		public static string Ids_CertificateValidation_ClientAuthentication
		{
			// This getter runs a no-argument lookup; the entry has no placeholders to fill.
			get
			{
				// The text concerns the client-authentication key usage. The server-authentication
				// counterpart further down uses a different key, so the two must not be swapped.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_CertificateValidation_ClientAuthentication");
			}
		}

		/// <summary>
		/// The Obj twin of the client-authentication message returns a reference object for the
		/// same entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CertificateValidation_ClientAuthenticationObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_CertificateValidation_ClientAuthentication");
			}
		}
		/// <summary><para>
		///   de: Fehler
		/// </para><para>
		///   en: error
		/// </para></summary>
		public static string Ids_StateMachineDesc_Error
		{
			// Each read calls GetString anew.
			get
			{
				// This key names the error state of the state machine, one of the state
				// descriptions in the same "ids_StateMachineDesc_" family.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_StateMachineDesc_Error");
			}
		}

		/// <summary>
		/// Builds a new ATResourceString for the error-state entry on every read.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_StateMachineDesc_ErrorObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_StateMachineDesc_Error");
			}
		}
		/// <summary><para>
		///   de: warten auf deaktivieren...
		/// </para><para>
		///   en: waiting for deactive...
		/// </para></summary>
		public static string Ids_StateMachineDesc_WaitingForDeactived
		{
			// The value is never stored, so each read looks the text up again.
			get
			{
				// This key differs from "ids_StateMachineDesc_Deactived" only by its "WaitingFor"
				// part. Mixing up the two would show the finished state instead of the pending
				// one.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_StateMachineDesc_WaitingForDeactived");
			}
		}

		/// <summary>
		/// Returns a reference object for the pending-deactivation entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_StateMachineDesc_WaitingForDeactivedObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_StateMachineDesc_WaitingForDeactived");
			}
		}
		/// <summary><para>
		///   de: Benutzerpr<70>senz
		/// </para><para>
		///   en: User presence
		/// </para></summary>
		public static string Ids_DescrLogCategoryPresence
		{
			// The property name starts "Ids_Descr", but the lookup uses the key below.
			get
			{
				// The key starts "ids_descr" with a lowercase "d". The lookup uses this exact
				// string, not the capitalization of the property name.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_descrLogCategoryPresence");
			}
		}

		/// <summary>
		/// This Obj twin repeats the lowercase "ids_descr" key spelling. Both literals have to stay
		/// the same.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_DescrLogCategoryPresenceObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_descrLogCategoryPresence");
			}
		}
		/// <summary><para>
		///   de: warten auf aktivieren...
		/// </para><para>
		///   en: waiting for active...
		/// </para></summary>
		public static string Ids_StateMachineDesc_WaitingForActive
		{
			// This getter performs a fresh lookup per read.
			get
			{
				// The key here ends in "WaitingForActive", while the finished state uses
				// "Actived". The two suffixes differ beyond the "WaitingFor" part.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_StateMachineDesc_WaitingForActive");
			}
		}

		/// <summary>
		/// Returns a reference object for the pending-activation entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_StateMachineDesc_WaitingForActiveObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_StateMachineDesc_WaitingForActive");
			}
		}
		/// <summary><para>
		///   de: Die s2s-Adresse ist ung<75>ltig.
		/// </para><para>
		///   en: The s2s address is invalid.
		/// </para></summary>
		public static string Ids_InvalidAddress
		{
			// This is a plain lookup with no arguments. The text does not include the address
			// itself.
			get
			{
				// Looks up the entry "ids_InvalidAddress" in the "FederationSrvExport" table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_InvalidAddress");
			}
		}

		/// <summary>
		/// Returns a new ATResourceString for the invalid-address entry on every read.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_InvalidAddressObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_InvalidAddress");
			}
		}
		/// <summary><para>
		///   de: Serverseitige Domain&#228;nnderungen erfordern einen Neustart von Atlas.
		/// </para><para>
		///   en: Server side domain changes need to restart Atlas.
		/// </para></summary>
		public static string Ids_DomainChangeWhileRunning
		{
			// No value is cached; each read goes through GetString.
			get
			{
				// Looks up the entry "ids_DomainChangeWhileRunning" in the server table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_DomainChangeWhileRunning");
			}
		}

		/// <summary>
		/// Returns a reference object for the domain-change entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_DomainChangeWhileRunningObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_DomainChangeWhileRunning");
			}
		}
		/// <summary><para>
		///   de: Föderation
		/// </para><para>
		///   en: federation
		/// </para></summary>
		public static string Ids_ModuleDisplayName
		{
			// The display name is looked up on each read, just like the other entries.
			get
			{
				// Looks up the entry "ids_ModuleDisplayName" in the server table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_ModuleDisplayName");
			}
		}

		/// <summary>
		/// Returns a new reference object for the module display name on each read.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_ModuleDisplayNameObj
		{
			// This getter has no setter or backing field, so the reference cannot be replaced from
			// outside.
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_ModuleDisplayName");
			}
		}
		/// <summary><para>
		///   de: Die TLS-Aktivierung auf der Client-Seite muss 0 sein damit die serverseitige TLS-Aktivierung aktiv ist.
		/// </para><para>
		///   en: TLS activation on client side have to be 0 for active TLS activation on server side.
		/// </para></summary>
		public static string Ids_TLSActivation_ClientSide
		{
			// A plain lookup with no arguments.
			get
			{
				// This is the client-side TLS entry. Its server-side counterpart further down uses
				// the key "ids_TLSActivation_ServerSide".
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_TLSActivation_ClientSide");
			}
		}

		/// <summary>
		/// Returns a reference object for the client-side TLS entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_TLSActivation_ClientSideObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_TLSActivation_ClientSide");
			}
		}
		/// <summary><para>
		///   de: Die TLS-Aktivierung auf der Server-Seite ist 0. Somit ist die TLS-Aktivierung auf der Client-Seite nicht aktiv.
		/// </para><para>
		///   en: TLS activation on server side is 0. TLS activation on client side is not active.
		/// </para></summary>
		public static string Ids_TLSActivation_IsDisable(object arg0, object arg1)
		{
			// arg0 and arg1 go into the array in that order, so they fill {0} and {1}. Swapping
			// them at a call site swaps their positions in the text.
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_TLSActivation_IsDisable", new object[]{arg0, arg1});
		}

		/// <summary>
		/// Stores both arguments in the same order as the method above, so both forms fill the same
		/// placeholders.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_TLSActivation_IsDisableObj(object arg0, object arg1)
		{
			// A new two-element array is created on every call.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_TLSActivation_IsDisable", new object[]{arg0, arg1});
		}
		/// <summary><para>
		///   de: Die Konfigurationswerte konnten nicht gelesen werden. ({0}).
		/// </para><para>
		///   en: The configuration values cannot be read. ({0}).
		/// </para></summary>
		public static string Ids_ConfigurationValidation_Exception(object arg0)
		{
			// Only arg0 is passed, so arg0 fills {0}. Example: with arg0 = "E", the summary's
			// English text reads "The configuration values cannot be read. (E)."
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_ConfigurationValidation_Exception", new object[]{arg0});
		}

		/// <summary>
		/// The Obj form stores the same single argument instead of formatting it.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_ConfigurationValidation_ExceptionObj(object arg0)
		{
			// Table, key and the argument array repeat those of the method above.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_ConfigurationValidation_Exception", new object[]{arg0});
		}
		/// <summary><para>
		///   de: Das Zertifikat hat nicht das notwendige Extended Key Usage Attribut f<>r die Server-Authentifizierung.
		/// </para><para>
		///   en: The certificate does not have the necessary Extended Key usage attribute for Server authentication.
		/// </para></summary>
		public static string Ids_CertificateValidation_ServerAuthentication
		{
			// A plain lookup with no arguments.
			get
			{
				// This is the server-authentication entry; the client-authentication entry above
				// uses a different key.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_CertificateValidation_ServerAuthentication");
			}
		}

		/// <summary>
		/// Returns a reference object for the server-authentication entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CertificateValidation_ServerAuthenticationObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_CertificateValidation_ServerAuthentication");
			}
		}
		/// <summary><para>
		///   de: warten auf übergang zum Fehler...
		/// </para><para>
		///   en: wait for going to error...
		/// </para></summary>
		public static string Ids_StateMachineDesc_WaitingForGoingToError
		{
			// The value is looked up again on every read.
			get
			{
				// Looks up the entry "ids_StateMachineDesc_WaitingForGoingToError" in the server
				// table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_StateMachineDesc_WaitingForGoingToError");
			}
		}

		/// <summary>
		/// Builds a new ATResourceString for the pending-error entry on every read.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_StateMachineDesc_WaitingForGoingToErrorObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_StateMachineDesc_WaitingForGoingToError");
			}
		}
		/// <summary><para>
		///   de: Dem access role stehen nicht die notwendigen Berechtigungen zum Lesen des privaten Schlsssels zur Verfgung.
		/// </para><para>
		///   en: The access role has insufficient rights in order to read the private key.
		/// </para></summary>
		public static string Ids_CertificateValidation_CantAccessPrivateKey
		{
			// A plain lookup; the text has no placeholders.
			get
			{
				// Looks up the entry "ids_CertificateValidation_CantAccessPrivateKey" in the
				// server table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_CertificateValidation_CantAccessPrivateKey");
			}
		}

		/// <summary>
		/// Returns a reference object for the private-key access entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CertificateValidation_CantAccessPrivateKeyObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_CertificateValidation_CantAccessPrivateKey");
			}
		}
		/// <summary><para>
		///   de: Die Daten der lokalen Adresse konnten nicht ermittelt werden. ({0}).
		/// </para><para>
		///   en: The data of the local endpoint cannot be read. ({0}).
		/// </para></summary>
		public static string Ids_LocalEndpointValidation_Exception(object arg0)
		{
			// The key is spelled "ids_localEndpointValidation_Exception", with a lowercase "l"
			// after the prefix, unlike the method name. arg0 fills {0}.
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_localEndpointValidation_Exception", new object[]{arg0});
		}

		/// <summary>
		/// Repeats the lowercase "l" key spelling from the method above. Both literals must change
		/// together.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_LocalEndpointValidation_ExceptionObj(object arg0)
		{
			// Creates a new one-element argument array on every call.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_localEndpointValidation_Exception", new object[]{arg0});
		}
		/// <summary><para>
		///   de: Das Zertifikat konnte nicht gelesen werden. Bitte die ben<65>tigten Berechtigungen pr<70>fen.
		/// </para><para>
		///   en: The certificate is not available. Please check the required authorization.
		/// </para></summary>
		public static string Ids_CertifcateNotAccessible
		{
			// The name and key both spell "Certifcate" without an "i". The entry is found only
			// with that spelling.
			get
			{
				// Looks up the entry "ids_CertifcateNotAccessible" in the server table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_CertifcateNotAccessible");
			}
		}

		/// <summary>
		/// Returns a reference object for the certificate-access entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CertifcateNotAccessibleObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_CertifcateNotAccessible");
			}
		}
		/// <summary><para>
		///   de: Das Zertifikat enth<74>lt keinen privaten Schl<68>ssel.
		/// </para><para>
		///   en: The certificate does not contain a private key.
		/// </para></summary>
		public static string Ids_CertificateValidation_DoesNotContainPrivateKey
		{
			// A plain lookup with no arguments.
			get
			{
				// Looks up the entry "ids_CertificateValidation_DoesNotContainPrivateKey" in the
				// server table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_CertificateValidation_DoesNotContainPrivateKey");
			}
		}

		/// <summary>
		/// Returns a new ATResourceString for the missing-private-key entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CertificateValidation_DoesNotContainPrivateKeyObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_CertificateValidation_DoesNotContainPrivateKey");
			}
		}
		/// <summary><para>
		///   de: Das starten der s2s Kommunikation ist nicht m&#246;glich. Es muss auf den Abschluss der Aenderungen gewartet werden.
		/// </para><para>
		///   en: The s2s communication cannot be started because there is a config update is in progress.
		/// </para></summary>
		public static string Ids_FederationStartWhileDomainChange
		{
			// The value is looked up again on every read.
			get
			{
				// Looks up the entry "ids_FederationStartWhileDomainChange" in the server table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_FederationStartWhileDomainChange");
			}
		}

		/// <summary>
		/// Returns a reference object for the start-during-domain-change entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_FederationStartWhileDomainChangeObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_FederationStartWhileDomainChange");
			}
		}
		/// <summary><para>
		///   de: Das Zertifikat ist nicht mehr g<>ltig. Es ist nur bis {0} g<>ltig.
		/// </para><para>
		///   en: The certificate is not valid anymore. It is only valid until {0}.
		/// </para></summary>
		public static string Ids_CertificateValidation_NotAfter(object arg0)
		{
			// arg0 fills {0}, the end of the validity period. Example: with arg0 = T, the
			// summary's English text ends "It is only valid until T."
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_CertificateValidation_NotAfter", new object[]{arg0});
		}

		/// <summary>
		/// Stores the argument in the ATResourceString instead of formatting it here.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CertificateValidation_NotAfterObj(object arg0)
		{
			// Builds a new argument array on every call.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_CertificateValidation_NotAfter", new object[]{arg0});
		}
		/// <summary><para>
		///   de: Server zu Server
		/// </para><para>
		///   en: Server to Server
		/// </para></summary>
		public static string Ids_DescrLogCategoryCommon
		{
			// A plain lookup with no arguments.
			get
			{
				// The key begins with the lowercase "ids_descr" spelling, like the other
				// log-category entries.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_descrLogCategoryCommon");
			}
		}

		/// <summary>
		/// Returns a reference object for the common log-category entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_DescrLogCategoryCommonObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_descrLogCategoryCommon");
			}
		}
		/// <summary><para>
		///   de: Chat
		/// </para><para>
		///   en: chat
		/// </para></summary>
		public static string Ids_DescrLogCategoryChat
		{
			// The value is looked up on every read.
			get
			{
				// The key uses the lowercase "ids_descr" spelling, unlike the property name.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_descrLogCategoryChat");
			}
		}

		/// <summary>
		/// Returns a new ATResourceString for the chat log-category entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_DescrLogCategoryChatObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_descrLogCategoryChat");
			}
		}
		/// <summary><para>
		///   de: Da die TLS-Aktivierung auf der Server-Seite 0 ist, ist die TLS-Aktivierung auf der Client-Seite ebenfalls nicht aktiv, auch wenn der Wert {0} ist.
		/// </para><para>
		///   en: TLS activation on server side is 0. TLS activation on client side is also not active, even if the value is {0}.
		/// </para></summary>
		public static string Ids_TLSActivation_ServerClientDisable(object arg0)
		{
			// arg0 fills the single placeholder {0}, which is the client-side value that has no
			// effect. Example: with arg0 = 2, the English text ends "even if the value is 2."
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_TLSActivation_ServerClientDisable", new object[]{arg0});
		}

		/// <summary>
		/// Stores the same single argument for the Obj form.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_TLSActivation_ServerClientDisableObj(object arg0)
		{
			// The table and key repeat the literals of the method above.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_TLSActivation_ServerClientDisable", new object[]{arg0});
		}
		/// <summary><para>
		///   de: Der Port '{0}' kann auf dieser Netzwerkschnittstelle nicht verwendet werden.
		/// </para><para>
		///   en: The port '{0}' cannot be used on this network interface.
		/// </para></summary>
		public static string Ids_LocalEndpointValidation_PortIsNotAvailable(object arg0)
		{
			// arg0 fills {0} inside the quotes. Example: with arg0 = 5061, the English text reads
			// "The port '5061' cannot be used on this network interface."
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_LocalEndpointValidation_PortIsNotAvailable", new object[]{arg0});
		}

		/// <summary>
		/// Stores the port argument in the ATResourceString.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_LocalEndpointValidation_PortIsNotAvailableObj(object arg0)
		{
			// A new array is built on every call.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_LocalEndpointValidation_PortIsNotAvailable", new object[]{arg0});
		}
		/// <summary><para>
		///   de: Das  Zertifikat mit dem Thumbprint {0} konnte nicht im Certificatestore gefunden werden.
		/// </para><para>
		///   en: The certificate with the thumbprint {0} is not found in the certificate store.
		/// </para></summary>
		public static string Ids_CertificateValidation_NotFound(object arg0)
		{
			// arg0 fills {0}, the thumbprint that was not found in the certificate store.
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_CertificateValidation_NotFound", new object[]{arg0});
		}

		/// <summary>
		/// Stores the thumbprint argument instead of formatting it here.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CertificateValidation_NotFoundObj(object arg0)
		{
			// Table and key repeat those of the method above.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_CertificateValidation_NotFound", new object[]{arg0});
		}
		/// <summary><para>
		///   de: SIP Transport
		/// </para><para>
		///   en: sip transport
		/// </para></summary>
		public static string Ids_DescrLogCategoryTransportSip
		{
			// A plain lookup with no arguments.
			get
			{
				// The key uses the lowercase "ids_descr" spelling of the log-category family.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_descrLogCategoryTransportSip");
			}
		}

		/// <summary>
		/// Returns a reference object for the SIP transport log category.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_DescrLogCategoryTransportSipObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_descrLogCategoryTransportSip");
			}
		}
		/// <summary><para>
		///   de: Die Konfiguration kann nicht gelesen werden.
		/// </para><para>
		///   en: Cannot read configuration.
		/// </para></summary>
		public static string Ids_CantReadConfiguration
		{
			// The value is looked up on every read.
			get
			{
				// Looks up the entry "ids_CantReadConfiguration" in the server table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_CantReadConfiguration");
			}
		}

		/// <summary>
		/// Returns a new ATResourceString for the configuration-read entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CantReadConfigurationObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_CantReadConfiguration");
			}
		}
		/// <summary><para>
		///   de: Der SIP Transport kann nicht gestartet werden.
		/// </para><para>
		///   en: The sip transport cannot be started.
		/// </para></summary>
		public static string Ids_CantInitializeSipTransport
		{
			// A plain lookup with no arguments.
			get
			{
				// Looks up the entry "ids_CantInitializeSipTransport" in the server table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_CantInitializeSipTransport");
			}
		}

		/// <summary>
		/// Returns a reference object for the SIP transport start-up entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CantInitializeSipTransportObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_CantInitializeSipTransport");
			}
		}
		/// <summary><para>
		///   de: Die TLS-Aktivierung auf der Server-Seite ist ungleich 0 somit ist die Federation mit diesen Einstellungen nicht moeglich.
		/// </para><para>
		///   en: TLS activation on server side is not 0 so federation with the settings are not possible.
		/// </para></summary>
		public static string Ids_TLSActivation_ServerSide
		{
			// The value is looked up on every read.
			get
			{
				// Server-side TLS entry, paired in meaning with the client-side entry
				// "ids_TLSActivation_ClientSide" above.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_TLSActivation_ServerSide");
			}
		}

		/// <summary>
		/// Returns a reference object for the server-side TLS entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_TLSActivation_ServerSideObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_TLSActivation_ServerSide");
			}
		}
		/// <summary><para>
		///   de: Das Zertifikat kann nicht geprüft werden. Bitte den Administrator des Servers informieren. Zertifikat-Exception: {0}
		/// </para><para>
		///   en: Cannot validate certificate. Please inform the administrator of the powerchatServer. Certificate-Exception: {0}
		/// </para></summary>
		public static string Ids_CertificateValidation_Exception(object arg0)
		{
			// arg0 fills {0} at the end of the text. Example: with arg0 = M, the English text ends
			// "Certificate-Exception: M".
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_CertificateValidation_Exception", new object[]{arg0});
		}

		/// <summary>
		/// Stores the single argument for the Obj form.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_CertificateValidation_ExceptionObj(object arg0)
		{
			// A new argument array is created on every call.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_CertificateValidation_Exception", new object[]{arg0});
		}
		/// <summary><para>
		///   de: Die IP-Adresse '{0}' ist auf diesem Computer nicht verf<72>gbar.
		/// </para><para>
		///   en: The IP address '{0}' is not available on this computer.
		/// </para></summary>
		public static string Ids_LocalEndpointValidation_IpAddressIsNotAvailable(object arg0)
		{
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_LocalEndpointValidation_IpAddressIsNotAvailable", new object[]{arg0});
		}

		/// <summary>
		/// Stores the address argument instead of formatting it here.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_LocalEndpointValidation_IpAddressIsNotAvailableObj(object arg0)
		{
			// Table and key repeat the literals of the method above.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_LocalEndpointValidation_IpAddressIsNotAvailable", new object[]{arg0});
		}
		/// <summary><para>
		///   de: Modul Föderation zur Kommunikation mit anderen Domains
		/// </para><para>
		///   en: Module Federation for communication with other domains
		/// </para></summary>
		public static string Ids_ModuleDescription
		{
			// A plain lookup with no arguments.
			get
			{
				// Looks up the entry "ids_ModuleDescription" in the server table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_ModuleDescription");
			}
		}

		/// <summary>
		/// Returns a reference object for the module description.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_ModuleDescriptionObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_ModuleDescription");
			}
		}
		/// <summary><para>
		///   de: Das s2s-Zertifikat l<>uft in mehreren Tagen ({1}) ab. ({0}).
		/// </para><para>
		///   en: The s2s certificate expires in several days ({1}). ({0}).
		/// </para></summary>
		public static string Ids_WatchDog_Certfificate_WillExpireInSomeDays(object arg0, object arg1)
		{
			// The text places {1} before {0}. Example: with arg0 = C and arg1 = 3, the English
			// text reads "expires in several days (3). (C)." The later argument is printed first.
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_WatchDog_Certfificate_WillExpireInSomeDays", new object[]{arg0, arg1});
		}

		/// <summary>
		/// Keeps the same argument order, so the Obj form fills {0} and {1} the same way.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_WatchDog_Certfificate_WillExpireInSomeDaysObj(object arg0, object arg1)
		{
			// The identifier and key spell "Certfificate". The entry is found only under that
			// spelling.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_WatchDog_Certfificate_WillExpireInSomeDays", new object[]{arg0, arg1});
		}
		/// <summary><para>
		///   de: Das Zertifikat ist abgelaufen. ({0}).
		/// </para><para>
		///   en: The certificate is expired. ({0}).
		/// </para></summary>
		public static string Ids_WatchDog_Certificate_IsExpired(object arg0)
		{
			// arg0 fills {0}, the only placeholder. Example: with arg0 = C, the English text reads
			// "The certificate is expired. (C)."
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_WatchDog_Certificate_IsExpired", new object[]{arg0});
		}

		/// <summary>
		/// Stores the single argument for the Obj form.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_WatchDog_Certificate_IsExpiredObj(object arg0)
		{
			// The key spells "Certificate" normally, unlike the neighbouring "Certfificate"
			// entries.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_WatchDog_Certificate_IsExpired", new object[]{arg0});
		}
		/// <summary><para>
		///   de: Die SIP Netzwerk Schnittstelle ist nicht verf<72>gbar.
		/// </para><para>
		///   en: The SIP Network Interface is not available.
		/// </para></summary>
		public static string Ids_WatchDog_NetworkInterface_IsDefect
		{
			// A plain lookup with no arguments.
			get
			{
				// Looks up the entry "ids_WatchDog_NetworkInterface_IsDefect" in the server table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationSrvExport", "ids_WatchDog_NetworkInterface_IsDefect");
			}
		}

		/// <summary>
		/// Returns a new ATResourceString for the network-interface entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_WatchDog_NetworkInterface_IsDefectObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_WatchDog_NetworkInterface_IsDefect");
			}
		}
		/// <summary><para>
		///   de: Das s2s-Zertifikat l<>uft in mehreren Stunden ({1}) ab. ({0}).
		/// </para><para>
		///   en: The s2s certificate expires in several hours ({1}). ({0}).
		/// </para></summary>
		public static string Ids_WatchDog_Certfificate_WillExpireInSomeHours(object arg0, object arg1)
		{
			// As with the days variant, {1} comes first. Example: with arg0 = C and arg1 = 4, the
			// English text reads "expires in several hours (4). (C)."
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationSrvExport", "ids_WatchDog_Certfificate_WillExpireInSomeHours", new object[]{arg0, arg1});
		}

		/// <summary>
		/// Keeps the argument order of the method above.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_WatchDog_Certfificate_WillExpireInSomeHoursObj(object arg0, object arg1)
		{
			// Uses the same "Certfificate" key spelling as the days entry.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationSrvExport", "ids_WatchDog_Certfificate_WillExpireInSomeHours", new object[]{arg0, arg1});
		}
		/// <summary><para>
		///   de: Es ist nur eine 1:1 Konversation möglich!
		/// </para><para>
		///   en: Only 1:1 conversation is allowed!
		/// </para></summary>
		public static string Ids_MsgOnly1To1ChatAllowed
		{
			// From this entry on, every accessor reads from a different resource table.
			get
			{
				// The table name changes here to "FederationCltExport". A key from this group will
				// not resolve against "FederationSrvExport", so moving an entry means changing its
				// table literal in both accessors.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationCltExport", "ids_MsgOnly1To1ChatAllowed");
			}
		}

		/// <summary>
		/// The Obj twin also names "FederationCltExport", keeping the pair on the same table.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MsgOnly1To1ChatAllowedObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_MsgOnly1To1ChatAllowed");
			}
		}
		/// <summary><para>
		///   de: {0} möchte alleine sein und keine Chat-Nachrichten empfangen.
		/// </para><para>
		///   en: {0} does not want to be disturbed and doesn't receive messages.
		/// </para></summary>
		public static string Ids_MsgUserHasDndOrOffline(object arg0)
		{
			// arg0 fills {0} at the start of the text. Example: with arg0 = "N", the English text
			// reads "N does not want to be disturbed…".
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationCltExport", "ids_MsgUserHasDndOrOffline", new object[]{arg0});
		}

		/// <summary>
		/// Stores the argument and the client table name in the ATResourceString.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MsgUserHasDndOrOfflineObj(object arg0)
		{
			// Builds a new array on every call.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_MsgUserHasDndOrOffline", new object[]{arg0});
		}
		/// <summary><para>
		///   de: Diesen Funktionen sind in Ihrer Niederlassung deaktiviert.
		/// </para><para>
		///   en: Federation and instant messaging are deactivated in your branch.
		/// </para></summary>
		public static string Ids_MsgBranchFunctionsFederationOrInstantMessagingDeactivated
		{
			// A plain lookup with no arguments.
			get
			{
				// Looks up the entry
				// "ids_MsgBranchFunctionsFederationOrInstantMessagingDeactivated" in the client
				// table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationCltExport", "ids_MsgBranchFunctionsFederationOrInstantMessagingDeactivated");
			}
		}

		/// <summary>
		/// Returns a reference object for the branch-deactivation entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MsgBranchFunctionsFederationOrInstantMessagingDeactivatedObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_MsgBranchFunctionsFederationOrInstantMessagingDeactivated");
			}
		}
		/// <summary><para>
		///   de: Sie haben keine Lizenz für Odin.
		/// </para><para>
		///   en: You don't have a license for Odin.
		/// </para></summary>
		public static string Ids_MsgUserHasNoLicense
		{
			// A plain lookup with no arguments.
			get
			{
				// Looks up the entry "ids_MsgUserHasNoLicense" in the client table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationCltExport", "ids_MsgUserHasNoLicense");
			}
		}

		/// <summary>
		/// Returns a new ATResourceString for the licence entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MsgUserHasNoLicenseObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_MsgUserHasNoLicense");
			}
		}
		/// <summary><para>
		///   de: Nicht verfügbar ({0})
		/// </para><para>
		///   en: Not available ({0})
		/// </para></summary>
		public static string Ids_PresenceState_ExternalNetwork(object arg0)
		{
			// arg0 fills the only placeholder. Example: with arg0 = "X", the English text reads
			// "Not available (X)".
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationCltExport", "ids_PresenceState_ExternalNetwork", new object[]{arg0});
		}

		/// <summary>
		/// Stores the single argument for the Obj form.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_PresenceState_ExternalNetworkObj(object arg0)
		{
			// Table and key repeat the literals of the method above.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_PresenceState_ExternalNetwork", new object[]{arg0});
		}
		/// <summary><para>
		///   de: Nicht verfügbar ({1}, {0})
		/// </para><para>
		///   en: Not available ({1}, {0})
		/// </para></summary>
		public static string Ids_PresenceState_ExternalNetworkWithClientInfo(object arg0, object arg1)
		{
			// The text places {1} before {0}. Example: with arg0 = "A" and arg1 = "B", the English
			// text reads "Not available (B, A)". Callers pass the parts in placeholder order, not
			// display order.
			return CALBEREL.Atlas.Resource.ATResourceServices.Format("FederationCltExport", "ids_PresenceState_ExternalNetworkWithClientInfo", new object[]{arg0, arg1});
		}

		/// <summary>
		/// Keeps the same argument order as the method above.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_PresenceState_ExternalNetworkWithClientInfoObj(object arg0, object arg1)
		{
			// Builds a new two-element array on every call.
			return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_PresenceState_ExternalNetworkWithClientInfo", new object[]{arg0, arg1});
		}
		/// <summary><para>
		///   de: Chat-Verbindung zu {0} getrennt.
		/// </para><para>
		///   en: Chat connection to {0} disconnected.
		/// </para></summary>
		public static string Ids_MsgChatClosedByServer
		{
			// A no-argument lookup; this getter passes no arguments.
			get
			{
				// Looks up the entry "ids_MsgChatClosedByServer" in the client table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationCltExport", "ids_MsgChatClosedByServer");
			}
		}

		/// <summary>
		/// Returns a reference object for the chat-closed entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MsgChatClosedByServerObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_MsgChatClosedByServer");
			}
		}
		/// <summary><para>
		///   de: Diese Nachricht konnte nicht zugestellt werden
		/// </para><para>
		///   en: This Message can't be delivered
		/// </para></summary>
		public static string Ids_MsgCantSendMessageToThisUser
		{
			// A plain lookup with no arguments.
			get
			{
				// Looks up the entry "ids_MsgCantSendMessageToThisUser" in the client table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationCltExport", "ids_MsgCantSendMessageToThisUser");
			}
		}

		/// <summary>
		/// Returns a new ATResourceString for the delivery-failure entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MsgCantSendMessageToThisUserObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_MsgCantSendMessageToThisUser");
			}
		}
		/// <summary><para>
		///   de: Nicht verfügbar
		/// </para><para>
		///   en: Not available
		/// </para></summary>
		public static string Ids_Offline_NotAvailable
		{
			// The value is looked up on every read.
			get
			{
				// This key lacks the "External" part of the presence-state entries above. It is a
				// separate entry, not a version of those texts without arguments.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationCltExport", "ids_Offline_NotAvailable");
			}
		}

		/// <summary>
		/// Returns a reference object for the not-available entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_Offline_NotAvailableObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_Offline_NotAvailable");
			}
		}
		/// <summary><para>
		///   de: Die Ausführung der Aktion benöt mehr als 15s, da {0} im externen PowerChat Netzwerk nicht verfügbar ist. Der dort verwendete Client sendet {0} keine Statusinformationen.
		/// </para><para>
		///   en: [GERMAN] Die Ausführung der Aktion benöt mehr als 15s, da {0} im externen PowerChat Netzwerk nicht verfügbar ist. Der dort verwendete Client sendet {0} keine Statusinformationen.
		/// </para></summary>
		public static string Ids_MsgSendingTimeout
		{
			// A no-argument lookup; this getter passes no arguments.
			get
			{
				// Looks up the entry "ids_MsgSendingTimeout" in the client table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationCltExport", "ids_MsgSendingTimeout");
			}
		}

		/// <summary>
		/// Returns a reference object for the sending-timeout entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MsgSendingTimeoutObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_MsgSendingTimeout");
			}
		}
		/// <summary><para>
		///   de: Verfügbarkeitsstatus wird ermittelt...
		/// </para><para>
		///   en: Determine availability state...
		/// </para></summary>
		public static string Ids_Offline_Determine
		{
			// The value is looked up on every read.
			get
			{
				// Looks up the entry "ids_Offline_Determine" in the client table, a sibling of
				// "ids_Offline_NotAvailable".
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationCltExport", "ids_Offline_Determine");
			}
		}

		/// <summary>
		/// Returns a new ATResourceString for the state-determination entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_Offline_DetermineObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_Offline_Determine");
			}
		}
		/// <summary><para>
		///   de: Keine Chat-Nachrichten
		/// </para><para>
		///   en: no chat message
		/// </para></summary>
		public static string Ids_BlockedText
		{
			// A plain lookup with no arguments.
			get
			{
				// Looks up the entry "ids_BlockedText" in the client table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationCltExport", "ids_BlockedText");
			}
		}

		/// <summary>
		/// Returns a reference object for the blocked-text entry.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_BlockedTextObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_BlockedText");
			}
		}
		/// <summary><para>
		///   de: Die Aktion konnte aufgrund einer internen Fehlers auf dem Server nicht abgeschlossen werden.
		/// </para><para>
		///   en: Please inform the administrator of the powerchatServer. The Action could not be completed because of an internal error on Server.
		/// </para></summary>
		public static string Ids_MsgActionCannotBeCompleted
		{
			// The last entry is read like the others, with a fresh lookup on each access.
			get
			{
				// Looks up the entry "ids_MsgActionCannotBeCompleted" in the client table.
				return CALBEREL.Atlas.Resource.ATResourceServices.GetString("FederationCltExport", "ids_MsgActionCannotBeCompleted");
			}
		}

		/// <summary>
		/// Returns a new ATResourceString for the internal-error entry, on the same client table as
		/// its string form.
		/// </summary>
		public static CALBEREL.Atlas.Resource.ATResourceString Ids_MsgActionCannotBeCompletedObj
		{
			get
			{
				return new CALBEREL.Atlas.Resource.ATResourceString("FederationCltExport", "ids_MsgActionCannotBeCompleted");
			}
		}
	}
}
