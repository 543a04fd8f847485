/*
 * Runs the federation module as one primary state machine: entry points and outside events become
 * calls on the current IState object, and the value it returns picks the next state. State changes
 * go through one write-locked path, which then tells the presence and chat sub-state machines.
 * Events that leave the state as it is run under a read lock instead. A second lock guards shared
 * context such as configuration, errors and the SIP transport, which state objects open, close and
 * read through the IStateContext members. StartInternal subscribes to user, branch and license
 * events, and StopInternal waits for the machine to settle before it unsubscribes.
 */
using CALBEREL.Atlas.ExtensionMethods;
using CALBEREL.Atlas.Federation.Chat;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Federation.FederationEvent;
using CALBEREL.Atlas.Federation.Presence;
using CALBEREL.Atlas.Federation.StateMachine;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.Visualization.Config;
using SIPSorcery.SIP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CALBEREL.Atlas.Federation
{
	/// <summary>
	/// Acts as both the primary state machine and the context that state objects act on, so every
	/// state method receives this same instance twice.
	/// </summary>
	internal sealed class FederationServices : IPrimaryStateMachine, IStateContext
	{
		/// <summary>
		/// The constructor is private, so this is the single instance; its constructor builds the
		/// six state objects and both sub-state machines up front.
		/// </summary>
		public static readonly FederationServices Instance = new FederationServices();

		private SipTransportProxy m_sipTransportProxy;
		private CFGFederationSettings m_configuration;

		private readonly PresenceManager m_presenceManager;
		private readonly HealthManager m_healthManager;
		private readonly List<ISubStateMachine> m_subStateMachines;

		/// <summary>
		/// Guards m_actualState: transitions take it for writing, while State reads and event
		/// dispatch take it for reading.
		/// </summary>
		private readonly ReaderWriterLockSlim m_stateLock = new ReaderWriterLockSlim();
		/// <summary>
		/// Guards context data handed to state objects (IsModuleStop, LastErrors, sending SIP
		/// responses) and is entered by states through StartReading/StartReadingOrWriting and their
		/// Finish counterparts.
		/// </summary>
		private readonly ReaderWriterLockSlim m_contextLock = new ReaderWriterLockSlim();
		private IState m_actualState;
		private bool m_isStarted;
		/// <summary>
		/// Maps each user URI to its registered client proxies; guarded by locking the dictionary
		/// itself, and a user's entry is removed once its last proxy unregisters.
		/// </summary>
		private readonly Dictionary<ATUri, HashSet<FederationClientProxy>> m_clientProxies = new Dictionary<ATUri, HashSet<FederationClientProxy>>();

		/// <summary>
		/// A user needs every entry in this list to count as having federation presence;
		/// IsFunctionAvailable checks them all.
		/// </summary>
		private readonly IReadOnlyCollection<String> m_federationPresenceFunctions = new List<string>
		{
			"Federation",
			"Presence"
		}.AsReadOnly();

		private readonly IReadOnlyCollection<String> m_federationChatFunctions = new List<string>
		{
			"Federation",
			"InstantMessaging"
		}.AsReadOnly();

		private FederationServices()
		{
			StateActivated = new StateActivated();
			StateDeactivated = new StateDeactivated();
			StateError = new StateError();
			StateWaitingForActive = new StateWaitingForActive();
			StateWaitingForDeactivated = new StateWaitingForDeactivated();
			StateWaitingGoingToError = new StateWaitingGoingToError();

			RestartPending = false;
			IsModuleStop = false;

			// The machine starts in the deactivated state, and SetToCurrent is called here because
			// CallStateAndChangeState, which normally calls it, is not used for the initial state.
			m_actualState = StateDeactivated;
			m_actualState.SetToCurrent(this);

			m_presenceManager = new PresenceManager();
			m_subStateMachines = new List<ISubStateMachine>
			{
				m_presenceManager,
				new ChatManager()
			};
			// Any sub-state machine change makes the current primary state re-evaluate through
			// OnStateMachinesStateChanged, which may move the primary machine too.
			m_subStateMachines.ForEach(a_subStateMachine =>
			{
				a_subStateMachine.OnStateChanged += SubStateMachine_OnStateChanged;
			});

			m_healthManager = new HealthManager();
			m_healthManager.OnChangeToErrorState += HealthManager_OnChangeToErrorState;
		}

		private void SubStateMachine_OnStateChanged(States a_s, ISubStateMachine a_m)
		{
			CallStateAndChangeState((a_state, a_stateMachine) => a_state.OnStateMachinesStateChanged(this));
		}

		private void HealthManager_OnChangeToErrorState(ATResourceString a_errorMessage)
		{
			// Health errors are forwarded only while activated; in any other state the current
			// state is returned unchanged, which CallStateAndChangeState treats as no transition.
			CallStateAndChangeState((a_state, a_stateMachine) => ((a_state == StateActivated)
				 ? a_state.ErrorOccured(this, a_errorMessage)
				 : a_state));
		}

		/// <summary>
		/// When already activated, this calls Stop with true instead of Activate;
		/// OnConfigurationChanged logs this path as a restart.
		/// </summary>
		public void Activate() => CallStateAndChangeState(
			(a_state, a_stateMachine) => ((a_state == StateActivated)
				? a_state.Stop(a_stateMachine, true)
				: a_state.Activate(a_stateMachine)));

		private void Stop() => CallStateAndChangeState((a_state, a_stateMachine) => a_state.Stop(a_stateMachine, false));

		/// <summary>
		/// The single path for transitions: the callback gets the current state and returns the
		/// next one. A null result or one with the same States value causes no change and no
		/// notification. Otherwise the new state's SetToCurrent runs before it replaces
		/// m_actualState, and the sub-state machines are told afterwards, all inside the write
		/// lock. Exceptions are logged, not thrown.
		/// </summary>
		private void CallStateAndChangeState(Func<IState, IPrimaryStateMachine, IState> a_call)
		{
			try
			{
				m_stateLock.EnterWriteLock();
				IState newState = a_call(m_actualState, this);
				if (newState == null)
				{
					return;
				}
				if (m_actualState.State == newState.State)
				{
					return;
				}
				newState.SetToCurrent(this);
				Log.Common.TRACEHIGH(()=> string.Format("Change State from '{0}' to '{1}'", m_actualState.State, newState.State));
				m_actualState = newState;
				NotifyNewState(m_actualState.State);
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(exc, ATLogLevel.Error);
			}
			finally
			{
				try
				{
					m_stateLock.ExitWriteLock();
				}
				catch (Exception exc)
				{
					Log.Common.ERROR(exc);
				}
			}
		}

		/// <summary>
		/// Runs a state callback that can't change the state, under the read lock, so such events
		/// can run alongside each other but not during a transition; exceptions are logged and
		/// swallowed.
		/// </summary>
		private void CallStateWithoutChangeState(Action<IState, IPrimaryStateMachine> a_call)
		{
			try
			{
				m_stateLock.EnterReadLock();
				a_call(m_actualState, this);
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(exc, ATLogLevel.Error);
			}
			finally
			{
				m_stateLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Sub-state machines are told in list order (presence, then chat); an exception from one
		/// is logged and ends the loop, so later machines are not told.
		/// </summary>
		private void NotifyNewState(States a_state)
		{
			try
			{
				foreach (ISubStateMachine machine in m_subStateMachines)
				{
					machine.PrimaryStateChanged(a_state);
				}
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(exc);
			}
		}

		public States State
		{
			get
			{
				return m_stateLock.ProcessInReadLock(() => m_actualState.State);
			}
		}

		/// <summary>
		/// Builds a new list on each call from this context's Error plus each sub-state machine's
		/// LastError, skipping nulls; with no errors anywhere it returns an empty list.
		/// </summary>
		public List<ATResourceString> LastErrors
		{
			get
			{
				return m_contextLock.ProcessInReadLock(() =>
				{
					List<ATResourceString> errors = new List<ATResourceString>();
					if (this.Error != null)
					{
						errors.Add(this.Error);
					}
					m_subStateMachines.ForEach(m =>
					{
						if (m.LastError != null)
						{
							errors.Add(m.LastError);
						}
					});
					return errors;
				});
			}
		}

		public IState StateActivated { get; }
		public IState StateDeactivated { get; }
		public IState StateError { get; }
		public IState StateWaitingForActive { get; }
		public IState StateWaitingForDeactivated { get; }
		public IState StateWaitingGoingToError { get; }

		public IStateContext Context => this;

		public void NotifyErrorOccured(ATResourceString a_error) => CallStateAndChangeState((a_state, a_machine) => a_state.ErrorOccured(this, a_error));

		public void NotifyErrorDone() => CallStateAndChangeState((a_state, a_machine) => a_state.ErrorDone(this));

		public void NotifyDeactivatedDone() => CallStateAndChangeState((a_state, a_machine) => a_state.DeactivatedDone(this));

		/// <summary>
		/// The four lock methods below let state objects bracket context access; lock failures are
		/// logged and swallowed, so callers get no signal that the lock was not taken.
		/// </summary>
		public void StartReading()
		{
			try
			{
				m_contextLock.EnterReadLock();
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(exc);
			}
		}

		public void FinishReading()
		{
			try
			{
				m_contextLock.ExitReadLock();
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(exc);
			}
		}

		public void StartReadingOrWriting()
		{
			try
			{
				m_contextLock.EnterWriteLock();
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(exc);
			}
		}

		public void FinishReadingOrWriting()
		{
			try
			{
				m_contextLock.ExitWriteLock();
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(exc);
			}
		}

		public ATResourceString Error { get; set; }

		/// <summary>
		/// The health manager gets a deep copy of the configuration, so a later ReadConfiguration
		/// that replaces m_configuration doesn't change what it is watching.
		/// </summary>
		public void StartHealthObservation() => m_healthManager.Start(m_configuration.CreateDeepCopy());

		public void StopHealthObservation() => m_healthManager.Stop();

		public void WriteToChangeLog(ATResourceString a_message)
		{
			ChangeLog.Write(a_message?.ToString());
		}

		public IReadOnlyList<ISubStateMachine> SubStateMachines => m_subStateMachines;

		public SIPTransport SipTransport => m_sipTransportProxy.Transport;

		public CFGFederationSettings Configuration => m_configuration;
		public bool RestartPending { get; set; }
		public bool IsModuleStop { get; private set; }

		/// <summary>
		/// True when every sub-state machine's current state is in the given list; the Any variant
		/// below needs just one match.
		/// </summary>
		public bool IsStateFromAllStateMachinesLike(List<States> a_states)
		{
			return m_subStateMachines.TrueForAll(a_machine => a_states.Contains(a_machine.ActualState));
		}

		public bool IsStateFromAnyStateMachinesLike(List<States> a_state)
		{
			return m_subStateMachines.Any(a_machine => a_state.Contains(a_machine.ActualState));
		}

		/// <summary>
		/// Does nothing when no transport is open; otherwise it unhooks both handlers before
		/// closing, so no request arrives here while closing, and clears the field.
		/// </summary>
		public void CloseSipTransport()
		{
			if (m_sipTransportProxy == null)
			{
				return;
			}
			Log.Sip.TRACE(() => "Shutting down SIP Transport.");
			m_sipTransportProxy.RequestReceived -= RequestReceived;
			m_sipTransportProxy.ResponseReceived -= ResponseReceived;
			m_sipTransportProxy.Close();
			m_sipTransportProxy = null;
		}

		/// <summary>
		/// Replaces the stored configuration with a fresh load; returns false when the load gives
		/// null.
		/// </summary>
		public bool ReadConfiguration()
		{
			m_configuration = FederationSettingsManager.Instance.Load();
			return m_configuration != null;
		}

		/// <summary>
		/// On a failed Open the handlers are unhooked and the proxy closed and cleared, so the
		/// field stays null and a later CloseSipTransport does nothing.
		/// </summary>
		public bool OpenSipTransport()
		{
			try
			{
				m_sipTransportProxy = new SipTransportProxy(m_configuration);
				m_sipTransportProxy.RequestReceived += RequestReceived;
				m_sipTransportProxy.ResponseReceived += ResponseReceived;
				bool bRetVal = m_sipTransportProxy.Open();
				if (!bRetVal)
				{
					m_sipTransportProxy.RequestReceived -= RequestReceived;
					m_sipTransportProxy.ResponseReceived -= ResponseReceived;
					m_sipTransportProxy.Close();
					m_sipTransportProxy = null;
				}
				return bRetVal;
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(exc);
				return false;
			}
		}

		/// <summary>
		/// Checks the certificate first and the local endpoint second, returning the first
		/// failure's error; an exception is logged and turned into a validation error that carries
		/// its message.
		/// </summary>
		public (bool IsValid, ATResourceString Error) ValidateConfig()
		{
			try
			{
				(bool Success, ATResourceString Error) validationResult = FederationSettingsManager.Instance.ValidateCertificate(Configuration.CertificateThumbprint);
				
				if (!validationResult.Success)
				{
					return (false, validationResult.Error);
				}
				
				validationResult = FederationSettingsManager.Instance.ValidateLocalEndpoint(Configuration.LocalhostAddress, Configuration.LocalhostPort);
				
				if (!validationResult.Success)
				{
					return (false, validationResult.Error);
				}

				return (true, null);
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(exc);
				return (false, ResX.Ids_ConfigurationValidation_ExceptionObj(exc.Message));
			}
		}

		internal void Init()
		{
			m_subStateMachines.ForEach(a_subStateMachine => a_subStateMachine.Initialize());
		}

		internal void Deinit()
		{
			m_subStateMachines.ForEach(a_subStateMachine => a_subStateMachine.Deinitialize());
		}

		/// <summary>
		/// Order matters here: counters and persistent data are reset and initialized, external
		/// event handlers and the user service proxy are attached, and only then is the stored
		/// setting read to decide between Stop and Activate.
		/// </summary>
		internal void StartInternal()
		{
			try
			{
				// Guards against a second start. The flag is set as soon as the event handlers
				// below are added, so a later call never adds them a second time, even when
				// federation is deactivated and the function returns early.
				if (m_isStarted)
				{
					return;
				}
				Log.Common.TRACE(() => "FederationModule starting...");
				PerformanceCounterServices.Instance.Reset();
				PersistentData.Initialize();

				FederationManagerServices.BranchManager.OnTemplateChanged += BranchManager_OnTemplateChanged;
				FederationManagerServices.UserManager.OnUserTemplateChanged += UserManager_OnUserTemplateChanged;
				FederationLicenseManager.OnUserLicenseChanged += FederationLicenseManager_OnUserLicenseChanged;
				UserManagerEvents.Instance.OnUserXmppAddressChanged += UserManagerEvents_OnUserXmppAddressChanged;
				UserServiceRegistrar.Instance.AttachUserServiceProxy();
				m_isStarted = true;

				// This reads settings straight from the settings manager into a local and does not
				// set m_configuration; that field is filled through ReadConfiguration.
				CFGFederationSettings settings = FederationSettingsManager.Instance.Load();
				Log.Common.TRACE(() => "FederationSettings from database:" + settings.GetLogMessage());
				if (!settings.IsFederationActive())
				{
					// Stop is still sent when federation is off, so the state machine ends up in a
					// defined stopped state.
					Stop();
					Log.Common.TRACE(() => "Exit init because Federation is deactivated");
					return;
				}
				Activate();

				Log.Common.TRACE(() => "FederationModule successfully started.");
				m_isStarted = true;
				// The branch license reload runs only on the activated path; the deactivated path
				// has already returned above.
				LicenseReload();
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(() => exc);
			}
		}

		/// <summary>
		/// The four handlers below pass outside events to the current state under the read lock, so
		/// they never change the state directly.
		/// </summary>
		private void BranchManager_OnTemplateChanged(object a_sender, ATOnTemplateChangedEventArgs a_args)
		{
			CallStateWithoutChangeState((a_state, a_stateMachine) => a_state.BranchTemplateChanged(a_sender, a_args, this));
		}

		private void UserManager_OnUserTemplateChanged(object a_sender, ATOnUserTemplateChangedEventArgs a_args)
		{
			Log.Common.TRACEHIGH(()=> string.Format("User: '{0}' was '{1}'", a_args.User, a_args.Action));
			CallStateWithoutChangeState((a_state, a_stateMachine) => a_state.UserTemplateChanged(a_sender, a_args, this));
		}

		private void FederationLicenseManager_OnUserLicenseChanged(ATLicenseServices.LicenseChangeFlags a_flags, ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid)
		{
			CallStateWithoutChangeState((a_state, a_stateMachine) => a_state.UserLicenseChanged(this, a_flags, a_licenseState, a_userGuid));
		}

		private void UserManagerEvents_OnUserXmppAddressChanged(ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress)
		{
			CallStateWithoutChangeState((a_state, a_stateMachine) => a_state.UserXmppAddressChanged(this, a_userGuid, a_newXmppAddress, a_oldXmppAddress));
		}

		/// <summary>
		/// First marks the module as stopping under the context write lock, then polls every 200 ms
		/// until the state is Deactivated, Error or Activated, so Stop is not sent during a
		/// transition. After Stop it polls again until Deactivated or Error before detaching
		/// handlers and resetting counters. m_isStarted is cleared even if an exception is logged.
		/// </summary>
		internal void StopInternal()
		{
			try
			{
				Log.Common.TRACE(() => "FederationModule stopping...");
				m_contextLock.ProcessInWriteLock(() =>
				{
					IsModuleStop = true;
				});
				while (State != States.Deactivated && State != States.Error && State != States.Activated)
				{
					Thread.Sleep(TimeSpan.FromMilliseconds(200));
				}
				Stop();
				while (State != States.Deactivated && State != States.Error)
				{
					Thread.Sleep(TimeSpan.FromMilliseconds(200));
				}
				FederationManagerServices.BranchManager.OnTemplateChanged -= BranchManager_OnTemplateChanged;
				FederationManagerServices.UserManager.OnUserTemplateChanged -= UserManager_OnUserTemplateChanged;
				FederationLicenseManager.OnUserLicenseChanged -= FederationLicenseManager_OnUserLicenseChanged;
				UserManagerEvents.Instance.OnUserXmppAddressChanged -= UserManagerEvents_OnUserXmppAddressChanged;
				UserServiceRegistrar.Instance.DetachUserServiceProxy();
				PerformanceCounterServices.Instance.Reset();
				Log.Common.TRACE(() => "FederationModule successfully stopped.");
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(() => exc);
			}
			m_isStarted = false;
		}

		internal bool IsFederationPresenceFunctionAvailable(ATGuid a_userId)
		{
			return IsFunctionAvailable(a_userId, m_federationPresenceFunctions);
		}

		internal bool IsFederationChatFunctionAvailable(ATGuid a_userId)
		{
			return IsFunctionAvailable(a_userId, m_federationChatFunctions);
		}

		/// <summary>
		/// Every required function must be in the user's function list. For example, a user with
		/// Federation and Presence but no InstantMessaging passes the presence check and fails the
		/// chat check.
		/// </summary>
		private bool IsFunctionAvailable(ATGuid a_userId, IReadOnlyCollection<string> a_requiredFunctions)
		{
			var availableFunctions = FederationManagerServices.WorkstationManager.GetFunctionsForUser(a_userId);

			return a_requiredFunctions.All(a_required => availableFunctions.Contains(a_required));
		}

		/// <summary>
		/// Returns false for an empty user GUID, an invalid or empty contact URI, a user that is
		/// not a normal created user, or any exception. If the relationship type is anything but
		/// IsBeingIgnored, the contact is blocked exactly when that type is Blacklisted. For
		/// IsBeingIgnored, the V6 list decides: a list holding Blacklisted gives true.
		/// </summary>
		internal bool IsContactBlocked(ATGuid a_blockingUser, ATUri a_blockedContact)
		{
			try
			{
				if (a_blockingUser.IsEmptyGuid || !ATUri.IsUriValidAndNotEmpty(a_blockedContact))
				{
					return false;
				}

				if (!FederationManagerServices.UserManager.IsNormalUserCreated(a_blockingUser))
				{
					return false;
				}

				var (relationshipUserType, relationshipUserV6List, _) = FederationManagerServices.UserManager.RelationshipUserGetContactV6(a_blockingUser, a_blockedContact);
				if (relationshipUserType != ATUserRelationshipType.IsBeingIgnored)
				{
					return relationshipUserType == ATUserRelationshipType.Blacklisted;
				}

				return relationshipUserV6List.Contains(ATUserRelationshipType.Blacklisted);
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(() => exc);
				return false;
			}
		}

		internal IFederationEventProxy CreateProxy()
		{
			return m_presenceManager.CreateProxy();
		}

		/// <summary>
		/// The current state decides whether it handled the request; if not, the sender gets
		/// NotImplemented for MESSAGE and MethodNotAllowed for any other method. The reply is sent
		/// under the context read lock so it can't overlap a state that holds the write lock.
		/// </summary>
		private void RequestReceived(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest)
		{
			try
			{
				bool isProcessed = false;
				// The flag is set inside the closure and read after CallStateWithoutChangeState
				// returns; it stays false if the state callback throws.
				CallStateWithoutChangeState((a_state, a_stateMachine) => isProcessed = a_state.SipTransportRequestReceived(this, a_localSipEndPoint, a_remoteSipEndPoint, a_sipRequest));
				if (isProcessed)
				{
					// doing already
					return;
				}
				SIPResponse response = SIPTransport.GetResponse(a_sipRequest, a_sipRequest.Method == SIPMethodsEnum.MESSAGE ? SIPResponseStatusCodesEnum.NotImplemented : SIPResponseStatusCodesEnum.MethodNotAllowed);
				if (response == null)
				{
					return;
				}
				m_contextLock.ProcessInReadLock(() =>
				{
					SipTransport.SendResponse(response);
				});
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(() => exc);
			}
		}

		private void ResponseReceived(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPResponse a_sipResponse)
		{
			try
			{
				CallStateWithoutChangeState((a_state, a_stateMachine) => a_state.SipTransportResponseReceived(this, a_localSipEndPoint, a_remoteSipEndPoint, a_sipResponse));
			}
			catch (Exception exc)
			{
				Log.Common.ERROR(() => exc);
			}
		}

		/// <summary>
		/// Failures are logged and not rethrown, so a failed reload doesn't abort the start or
		/// configuration change that called it.
		/// </summary>
		private static void LicenseReload()
		{
			try
			{
				FederationManagerServices.BranchManager.LicenseReload();
			}
			catch (Exception e)
			{
				Log.Common.ERROR(() => e);
			}
		}

		/// <summary>
		/// Ignored entirely while federation is globally off. Otherwise the new activation flag
		/// picks Activate, which restarts an already active machine, or Stop, and licenses are
		/// reloaded in both cases.
		/// </summary>
		internal void OnConfigurationChanged(CFGFederationSettings a_settings)
		{
			if (!AtlasConfig.IsFederationActivated)
			{
				return;
			}
			if (a_settings.FederationActivation)
			{
				Log.Common.TRACE(() => "Configuration changed. Federation activated => Restart");
				Activate();
			}
			else
			{
				Log.Common.TRACE(() => "Configuration changed. Federation deactivated => Stop");
				Stop();
			}
			LicenseReload();
		}

		public Tuple<List<FederationContactRequest>, bool> GetContactRequests(ATUri a_user, int a_maxCount, long a_maxId, FederationContactRequestState a_state)
		{
			PresenceManager.Trace(a_user, null, () => $"Getting contact requests" +
				$"\r\nMaxCount: {a_maxCount}" +
				$"\r\nMaxId: {a_maxId}" +
				$"\r\nState: {a_state}");
			return DBServices.GetContactRequests(a_user, a_maxCount, a_maxId, a_state);
		}

		/// <summary>
		/// The requests are read before their state is written, then each is given the new state
		/// with FederationContactRequest.Update, so proxies get the updated objects without a
		/// second read.
		/// </summary>
		public void SetContactRequestsState(ATUri a_user, List<long> a_requestIds, FederationContactRequestState a_state)
		{
			PresenceManager.Trace(a_user, null, () => $"Setting contact request state for" +
				$"\r\nRequestIds: {(a_requestIds != null ? string.Join(",", a_requestIds) : "null")}" +
				$"\r\nState: {a_state}");
			var requests = DBServices.GetContactRequestsByIds(a_user, a_requestIds);
			DBServices.SetContactRequestsState(a_user, a_requestIds, a_state);
			var updatedRequests = requests.Select(request => FederationContactRequest.Update(request, a_state)).ToList();
			FireProxyOnContactRequestChanged(a_user, updatedRequests);
		}

		/// <summary>
		/// Unlike SetContactRequestsState, this writes first and reads back afterwards, so proxies
		/// get the stored sender name and DN along with the state.
		/// </summary>
		public void UpdateContactRequest(ATUri a_user, long a_requestId, FederationContactRequestState a_state, string a_senderName, string a_senderDN)
		{
			PresenceManager.Trace(a_user, null, () => $"Updating contact request for" +
				$"\r\nRequestId: {a_requestId}" +
				$"\r\nState: {a_state}" +
				$"\r\nSenderDisplayName: {a_senderName ?? "null"}" +
				$"\r\nSenderDN: {a_senderDN ?? "null"}");
			DBServices.UpdateContactRequest(a_user, a_requestId, a_state, a_senderName, a_senderDN);
			var updatedRequest = DBServices.GetContactRequestsByIds(a_user, new List<long> { a_requestId });
			FireProxyOnContactRequestChanged(a_user, updatedRequest);
		}

		public int GetNewContactRequestsCount(ATUri a_user)
		{
			PresenceManager.Trace(a_user, null, () => "Searching new contact requests");
			return DBServices.GetNewContactRequestsCount(a_user);
		}

		/// <summary>
		/// A user's proxy set is created on first registration; registering the same proxy again
		/// leaves the HashSet unchanged.
		/// </summary>
		public void RegisterClientProxy(ATUri a_user, FederationClientProxy a_proxy)
		{
			try
			{
				PresenceManager.Trace(a_user, null, () => "Registering new proxy");
				lock (m_clientProxies)
				{
					if (!m_clientProxies.TryGetValue(a_user, out var proxies))
					{
						proxies = new HashSet<FederationClientProxy>();
						m_clientProxies.Add(a_user, proxies);
					}
					proxies.Add(a_proxy);
				}
			}
			catch (Exception exc)
			{
				Log.Presence.ERROR(() => $"RegisterClientProxy failed: {a_user}\r\nException: {exc}");
			}
		}

		/// <summary>
		/// Removing the last proxy also removes the user's entry, so the map holds only users with
		/// at least one proxy.
		/// </summary>
		public void UnregisterClientProxy(ATUri a_user, FederationClientProxy a_proxy)
		{
			try
			{
				PresenceManager.Trace(a_user, null, () => "Unregistering proxy");
				lock (m_clientProxies)
				{
					if (m_clientProxies.TryGetValue(a_user, out var proxies))
					{
						proxies.Remove(a_proxy);
						if (proxies.Count == 0)
						{
							m_clientProxies.Remove(a_user);
						}
					}
				}
			}
			catch (Exception exc)
			{
				Log.Presence.ERROR(() => $"UnregisterClientProxy failed: {a_user}\r\nException: {exc}");
			}
		}

		/// <summary>
		/// Nothing is sent for a null or empty request list or a user with no proxies. The set is
		/// copied under the lock and proxies are called outside it, so a callback can register or
		/// unregister proxies without deadlocking or changing the set being looped over.
		/// </summary>
		internal void FireProxyOnContactRequestChanged(ATUri a_user, List<FederationContactRequest> a_requests)
		{
			try
			{
				PresenceManager.Trace(a_user, null, () => "Firing ContactRequestChanged event" +
				                                          "\r\nRequests: " + (a_requests != null ? string.Join(",", a_requests) : "null"));
				if (a_requests == null || a_requests.Count == 0)
				{
					return;
				}
				HashSet<FederationClientProxy> clientProxies;

				lock (m_clientProxies)
				{
					if (!m_clientProxies.TryGetValue(a_user, out clientProxies))
					{
						return;
					}
					clientProxies = new HashSet<FederationClientProxy>(clientProxies);
				}

				foreach (FederationClientProxy proxy in clientProxies)
				{
					proxy.ContactRequestChanged(a_requests);
				}
			}
			catch (Exception exc)
			{
				Log.Presence.ERROR(() => $"FireProxyOnContactRequestChanged failed\r\nUser: {a_user}\r\nRequests: {(a_requests != null ? string.Join(",", a_requests) : "null")}\r\nException: {exc}");
			}
		}
	}
}
