/*
 * Represents one monitored user line on the BS server: it resolves the user id, asks the server
 * which services the user has, turns them into line capabilities, and opens event subscriptions
 * through one BSSubscriptionRoot. Open first runs UpdateCapsAsync, then subscribes to call events
 * and, depending on features and services, to always-forward, DND and voice mail packages; Close
 * unsubscribes and disposes them. Incoming events are routed to call, hook, conference and
 * redirect handlers, which find or create call objects under m_lockCreateCall so that one new call
 * id yields one call. Line state and feature events come from UpdateLineState and
 * EvaluateForwarding, and most steps run inside BeginStateChange/EndStateChange pairs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Telephony.Extensions;
using CALBEREL.Atlas.Telephony.PBX.Broadsoft;
using CALBEREL.Atlas.Telephony.PBX.Extensions;
using CALBEREL.Atlas.Telephony.PBX.Tasks;
using CALBEREL.Atlas.Text;

namespace CALBEREL.Atlas.Telephony.PBX
{
	/// <summary>
	/// Builds on the base TelLine, whose properties, call snapshot, state events and
	/// FindOrCreateNewCall helper are used throughout.
	/// </summary>
	public sealed class BroadsoftLine : TelLine
	{
		/// <summary>
		/// Parent of every subscription of this line; created in OnInit, and its StateChanged event
		/// drives UpdateLineState.
		/// </summary>
		private     BSSubscriptionRoot      m_monitorRoot;
		/// <summary>
		/// Call event subscription, recreated on every Open with the package named by the
		/// BSCallEventPackage property; its package is exposed through CallEventPackage.
		/// </summary>
		private     BSSubscription          m_monitorCalls;
		/// <summary>
		/// Created in Open only when AlwaysForward is available, or masked while the authentication
		/// manager is enabled; otherwise null, so every use goes through ?.
		/// </summary>
		private     BSSubscription          m_monitorFwdAlways;
		/// <summary>
		/// Created in Open under the same rule as m_monitorFwdAlways, but for the DND feature.
		/// </summary>
		private     BSSubscription          m_monitorDnd;
		/// <summary>
		/// Created in OpenOptionalSubscriptions only while a voice mail number is set and the user
		/// has the voice messaging service.
		/// </summary>
		private     BSSubscription          m_monitorVoiceMessaging;
		private     BSSubscription          m_monitorThirdPartyVoiceMailSupport;
		private     BSSubscription          m_monitorVoiceMailMessageSummary;
		/// <summary>
		/// Set by UpdateCapsAsync when the service list could not be read; UpdateLineState then
		/// clears the InAllCases bits and reports CallControlOutOfService.
		/// </summary>
		private     bool                    m_callControlOutOfService;
		/// <summary>
		/// Service names from the last caps update, an empty set when the read failed; null before
		/// the first update, hence the ?. checks in OpenOptionalSubscriptions.
		/// </summary>
		private     HashSet<string>         m_services;
		/// <summary>
		/// Last active flag seen in a voice messaging event, reset to false by Open; together with
		/// the voice mail number it decides IsVoiceMailForwardingEnabled.
		/// </summary>
		private     bool                    m_lastVoiceMessagingActive;
		/// <summary>
		/// Last always-forward event, kept so that voice messaging changes and call collecting can
		/// re-run EvaluateForwarding without a new forwarding event; cleared by Open.
		/// </summary>
		private     BS.CallForwardingAlwaysEvent m_lastCallForwardingEvent;
		/// <summary>
		/// Backing field of Authentication; the DefinePassword dial command reads it directly and
		/// skips the call while it is null.
		/// </summary>
		private     BSAuthentication        m_authentication;


		/// <summary>
		/// Call ids that must not produce a new call object, guarded by locking the set itself. An
		/// id leaves the set when a released event for it arrives or when Open clears the set.
		/// </summary>
		private     readonly    HashSet<string>	m_hiddenCalls   = new HashSet<string>();
        /// <summary>
        /// Serialises call creation across MakeCall, LinePickupCall and the event handlers, so a
        /// call id seen both in a server reply and in an event yields a single call.
        /// </summary>
        private readonly    TelAsyncLock    m_lockCreateCall;
		/// <summary>
		/// MakeCall returns early when Parse gives a non-null result, so such dial strings never
		/// reach the server.
		/// </summary>
		internal    readonly  TelDialCommands   DialCommands;

		internal BroadsoftLine()
		{
			base.OnPropertyChange += EvtOnPropertyChange;

            m_lockCreateCall    = new TelAsyncLock();

			// The callback returns true when a command ran, false when it threw, and null for any
			// command other than the two handled here.
			DialCommands	= new TelDialCommands(
				( dc, arg1 ) => 
				{
                    try
                    {
                        switch (dc)
                        {
                        case TelDialCommands.DialCommand.UpdateText:
                            {
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                return    true;
                            }

                        case TelDialCommands.DialCommand.DefinePassword:
                            {
                                // Sets the given text as password on the current authentication;
                                // with no authentication yet nothing is stored but true is still
                                // returned.
                                m_authentication?.SetPassword( arg1, true );
                                return    true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.TRACE_Error( e );
                        return    false;
                    }

                    return    (bool?)null;
				},
				true );
		}

		/// <summary>
		/// Decides whether a property may be changed: the external line name and all filter
		/// properties are allowed, LineClass is refused, and any other property leaves a_allowed as
		/// the caller passed it.
		/// </summary>
		private     void    EvtOnPropertyChange( Property a_prop, object a_oldValue, ref bool a_allowed )
		{
			switch( a_prop.Name )
			{
				case Prop.LineNameExternal:
					a_allowed = true;
					break;

				case Prop.LineChangeFilter:
				case Prop.CallChangeFilter:
				case Prop.CallNumberFilter:
				case Prop.EventFilter:
				case Prop.PhoneChangeFilter:
				case Prop.AgentChangeFilter:
				case Prop.FeatureFilter:
				case Prop.CallInfoFilter:
					a_allowed = true;
					break;

				case Prop.LineClass:
					a_allowed = false;
					break;
			}
		}

		/// <summary>
		/// Typed view of the base PBX; null when the base PBX is of another type, and most members
		/// dereference it without a check.
		/// </summary>
		internal    BroadsoftPbx    Pbx
		{
			get
			{
				return    base.Pbx as BroadsoftPbx;
			}
		}

		internal    BSAuthentication        Authentication
		{
			get
			{
				return    m_authentication;
			}

			private set
			{
				// Swaps the field atomically and moves the Changed handler from the old object to
				// the new one, so the line reacts only to the authentication it uses now.
				// Assigning the same object again changes nothing.
				var old = Interlocked.Exchange( ref m_authentication, value );
				if( old == value )
					return;

				if( old != null )
					old.Changed -= OnAuthenticationChanged;
				value.Changed += OnAuthenticationChanged;
			}
		}



		/// <summary>
		/// Linear search over a snapshot of the current calls by BS call id; null or empty ids
		/// return null at once. Cast requires every call in the snapshot to be of this line's call
		/// type.
		/// </summary>
		internal    BroadsoftCall   FindCall( string a_callId )
		{
			if( string.IsNullOrEmpty(a_callId) )
				return	null;

			return	base.SnapshotCalls.Cast<BroadsoftCall>().FirstOrDefault( c => c.IsEqualBSCallId(a_callId) );
		}

		/// <summary>
		/// Conference calls are found by the IsBSConference flag, not by id; HandleConferenceEvent
		/// sends every conference event to the first such call.
		/// </summary>
		internal    BroadsoftCall   FindConferenceCall()
		{
            return base.SnapshotCalls
                .Cast<BroadsoftCall>()
                .FirstOrDefault( c => c.IsBSConference );
		}


		/// <summary>
		/// Waits for m_lockCreateCall and wraps the releaser with SafeDisposeOnce, because callers
		/// such as MakeCall dispose the returned handle both explicitly and at the end of a using
		/// block. ExecuteSynchronously runs the wrapping on the thread that completed the lock.
		/// </summary>
		internal    Task<IDisposable>   GetOrAddCreateCallExernalLockAsync()
		{
            return    m_lockCreateCall
                .LockAsync()
                .ContinueWith(
                    x => x.Result.SafeDisposeOnce(),
                    TaskContinuationOptions.ExecuteSynchronously );
		}

		/// <summary>
		/// Timed variant: ok is false when the lock was not obtained within a_timeout, and the
		/// locker is returned either way so callers can dispose it through using.
		/// </summary>
		internal    Task<(IDisposable locker, bool ok)> GetOrAddCreateCallExernalLockAsync( TimeSpan a_timeout )
		{
            return    m_lockCreateCall
                .LockAsync( a_timeout )
                .ContinueWith(
                    x => ( x.Result.Item1.SafeDisposeOnce(), x.Result.Item2 ),
                    TaskContinuationOptions.ExecuteSynchronously );
		}

		/// <summary>
		/// Returns the call with this BS id, creating it through the base FindOrCreateNewCall if
		/// none exists; a_initNewCall runs only for a new call and before the lock is released.
		/// Pass a_externalLock true when the caller already holds the lock from
		/// GetOrAddCreateCallExernalLockAsync; then no second lock is taken. An empty id returns
		/// null without locking.
		/// </summary>
		internal    async  Task<BroadsoftCall>  GetOrCreateCallAsync( string a_callId, Guid? a_newCallGuid = null, Action<BroadsoftCall> a_initNewCall = null, bool a_externalLock = false )
		{
			if( string.IsNullOrEmpty(a_callId) )
				return	null;

            IDisposable     locker  = null;
            if( !a_externalLock )
                locker  = await GetOrAddCreateCallExernalLockAsync().ConfigureAwait( false );
            try
            {
                var     tuple   = base.FindOrCreateNewCall<BroadsoftCall>( c => c.IsEqualBSCallId(a_callId), a_newCallGuid, a_callId );
                var     call    = tuple.call;
                if( tuple.isNew )
                {
                    a_initNewCall?.Invoke( call );
                    Trace.TRACE_Information( ()=> string.Format( "New call #{0} created: {1}", CountCalls, call) );
                }

                return    call;
            }
            finally
            {
                // locker stays null when the caller holds the lock, so only a lock taken here is
                // released here.
                locker.SafeDispose();
            }
		}

		internal    BS.EventPackage CallEventPackage
		{
			get
			{
				// Falls back to AdvancedCall before Open has created the call subscription.
				return	m_monitorCalls?.EventPackage ?? BS.EventPackage.AdvancedCall;
			}
		}

		internal    TimeSpan    EventCollectorTimeout
		{
			get
			{
                return  TimeSpan.FromMilliseconds( 300 );
			}
		}

		/// <summary>
		/// Longest time an event handler blocks for m_lockCreateCall, 800 ms, before it hands the
		/// event to a retry collector.
		/// </summary>
		internal    TimeSpan    CreateCallTimeout
		{
			get
			{
                return  TimeSpan.FromMilliseconds( 800 );
			}
		}

		/// <summary>
		/// Window of 300 ms in which a retried event waits for another event of the same call.
		/// </summary>
		internal    TimeSpan    RetryCreateCallTimeout
		{
			get
			{
                return  TimeSpan.FromMilliseconds( 300 );
			}
		}

		internal    TimeSpan    DetectFailedCallsTimeout
		{
			get
			{
                return  TimeSpan.FromMilliseconds( 3500 );
			}
		}

		/// <summary>
		/// EvaluateForwarding blocks at most 3.5 s for the voice messaging query, then continues as
		/// if no voice mail redirect were known.
		/// </summary>
		internal    TimeSpan    GetVoiceMailForwardingTimeout
		{
			get
			{
                return  TimeSpan.FromMilliseconds( 3500 );
			}
		}

		internal    TimeSpan    AutoStartConferenceDelay
		{
			get
			{
                return  TimeSpan.FromMilliseconds( 3600 );
			}
		}

		internal    TimeSpan    DetectMuteTransferCallsTimeout
		{
			get
			{
                return  TimeSpan.FromMilliseconds( 2500 );
			}
		}

		/// <summary>
		/// Delay before the caps refresh that OnAuthenticationChanged starts.
		/// </summary>
		internal    TimeSpan    UpdateCapsDelay
		{
			get
			{
                return  TimeSpan.FromMilliseconds( 1000 );
			}
		}



		/// <summary>
		/// Resolved in UpdateCapsAsync while the line is closed; an empty id makes UpdateCapsAsync
		/// report failure, which aborts Open.
		/// </summary>
		public  string          BSUserId           { get; private set; }
		/// <summary>
		/// User number from the directory lookup, or else the line address.
		/// </summary>
		public  string          BSUserAddress      { get; private set; }

		/// <summary>
		/// Copied from the BSFlags property on each caps update while closed; AutoDndFwdSync and
		/// UpdateVoiceMailForwardingAfterCallCollecting are tested below.
		/// </summary>
		public  BSLineFlags     BSFlags            { get; private set; }


		public  override string ToString()
		{
			// The trace prefix is rewritten in UpdateCapsAsync to hold id, name or user and
			// address, so log lines and ToString name the line alike.
			return	Trace.MessagePrefixPart ?? base.ToString();
		}



		protected   override    void    OnInit()
		{
			base.Trace.MessagePrefix = string.Format( "BSLine({0}).", ID );
            // The root must exist before Open, which creates every subscription against it.
            m_monitorRoot           = new BSSubscriptionRoot( Pbx.Connection, base.Trace );
            m_monitorRoot.StateChanged  += HandleMonitorStateChanged;

			OnInitDefaultProperties();
		}

		protected   override    void    OnInitDefaultProperties()
		{
			// Maps the PBX system class to a LineClass value; a missing or unknown class leaves
			// LineClass unchanged.
			var	sysClass	= Pbx.Properties["BSSystemClass"].Value as string;
			if( sysClass != null )
			{
				switch( sysClass )
				{
					case "DLAN":
						SetProperty( Prop.LineClass, "bs;dlan" );
						break;

					case "BroadWorks":
						SetProperty( Prop.LineClass, "bs;works" );
						break;

					case "BroadCloud":
						SetProperty( Prop.LineClass, "bs;cloud" );
						break;
				}
			}
		}

        /// <summary>
        /// Creates the voice mail subscriptions that are still missing and starts subscribing them,
        /// returning the subscribe tasks or an empty list. Called by Open and, after each caps
        /// update on an open line, by UpdateCapsAsync, so the subscriptions appear once the
        /// services are known. A still valid voice messaging subscription is not recreated.
        /// </summary>
        private     List<Task>  OpenOptionalSubscriptions()
        {
            List<BSSubscription> list = new List<BSSubscription>();

            string vmNumber = Properties["BSVoiceMailNumber"].GetValue<string>();
            // m_services is null before the first caps update, which counts as the service being
            // absent.
            bool vmEnabled = (m_services?.Contains("Voice Messaging User") ?? false) && !String.IsNullOrWhiteSpace(vmNumber);
            Trace.TRACE_Information(() => $"BSVoiceMailNumber={vmNumber}, VoiceMailEnabled={vmEnabled}");

            if (!String.IsNullOrWhiteSpace(vmNumber))
            {
                if (vmEnabled && !BSSubscription.IsValid(m_monitorVoiceMessaging))
                {
                    m_monitorVoiceMessaging = new BSSubscription(this.m_monitorRoot, BS.EventPackage.VoiceMessaging, BS.EntityType.User);
                    list.Add(m_monitorVoiceMessaging);
                    m_monitorVoiceMessaging.EventReceived += HandleMonitorVoiceMessagingEvent;

                    m_monitorVoiceMailMessageSummary = new BSSubscription(this.m_monitorRoot, BS.EventPackage.VoiceMailMessageSummary, BS.EntityType.User);
                    list.Add(m_monitorVoiceMailMessageSummary);
                    m_monitorVoiceMailMessageSummary.EventReceived += HandleMonitorVoiceMailMessageSummaryEvent;
                }

                if ((m_services?.Contains("unused:XXXXXXXXXXXXXXXX") ?? false) && m_monitorThirdPartyVoiceMailSupport == null)
                {
                    m_monitorThirdPartyVoiceMailSupport = new BSSubscription(this.m_monitorRoot, BS.EventPackage.ThirdPartyVoiceMailSupport, BS.EntityType.User);
                    list.Add(m_monitorThirdPartyVoiceMailSupport);
                }
            }

            // Subscribing uses BSUserId, which UpdateCapsAsync sets.
            return list.Select(x => x.SubscribeAsync(BSUserId)).ToList<Task>();
        }
        /// <summary>
        /// Requires a closed line on an in-service PBX. Order: recreate the call subscription and
        /// drop old optional ones, update capabilities within OpenTimeout, announce access with the
        /// line out of service, create feature subscriptions, then subscribe all. With a_async the
        /// results are awaited in the background; otherwise this blocks for the remaining time. A
        /// timed-out subscribe or a false result is only traced, not thrown.
        /// </summary>
        public  override    void    Open( bool a_async )
		{
			VerifyInitialized();
			if( ! SimpleState.IsClosed() )
				throw	new TelException( enumTelErrors.Line_Open_Invalid_State, Pbx );
			if( ! Pbx.State.IsInservice() )
				throw	new TelException( enumTelErrors.Line_OutOfService, Pbx );



			var	sw	= Stopwatch.StartNew();
			BeginStateChange();
			try
			{
				BS.EventPackage	callEventPackage;
				// The property must name a BS.EventPackage member; an unparsable value aborts Open
				// before anything is subscribed.
				if( ! Enum.TryParse( Properties[Prop.BSCallEventPackage].GetValue<string>(), out callEventPackage ) )
					throw	new TelException( enumTelErrors.Line_Open_Failed, Pbx, Properties[Prop.LineName].Value, "Property 'BSCallEventPackage' has invalid value '" + Properties[Prop.BSCallEventPackage].GetValue<string>() + "'" );

				Trace.TRACE_Information( ()=> string.Format("Enter: CallEventPackage='{0}'", callEventPackage) );

				m_monitorCalls?.SafeDispose();
				m_monitorCalls  = new BSSubscription( this.m_monitorRoot, callEventPackage, BS.EntityType.User );
				m_monitorCalls.EventReceived    += HandleMonitorCallEvent;
				m_monitorFwdAlways?.SafeDispose();
				// Forwarding and DND subscriptions are nulled because below they are only
				// recreated when their feature applies.
				m_monitorFwdAlways  = null;
				m_monitorDnd?.SafeDispose();
				m_monitorDnd  = null;
				m_monitorVoiceMessaging?.SafeDispose();
				m_monitorThirdPartyVoiceMailSupport?.SafeDispose();
				m_monitorVoiceMailMessageSummary?.SafeDispose();
				// Forget the forwarding state of the previous session so EvaluateForwarding starts
				// fresh.
				m_lastVoiceMessagingActive  = false;
				m_lastCallForwardingEvent  = null;
				lock( m_hiddenCalls )
					m_hiddenCalls.Clear();



				// Caps update and subscriptions share one OpenTimeout budget; the time spent so
				// far is subtracted below.
				var	openTimeout = TimeSpan.FromSeconds( Properties[Prop.OpenTimeout].GetValue<int>() );
				var	taskCaps	= UpdateCapsAsync( openTimeout, a_throw: true );
				// Wait returns false on timeout, which fails Open although the caps task keeps
				// running.
				if( ! taskCaps.Wait(openTimeout) )
					throw	new TelException( enumTelErrors.Line_Open_Failed, Pbx, Properties[Prop.LineName].Value, "Timeout while updating capabilities." );
				if( ! taskCaps.Result.success )
					throw	new TelException( enumTelErrors.Line_Open_Failed, Pbx, Properties[Prop.LineName].Value, "Update of capabilities failed: " + taskCaps.Result.error );

				// Example: a 10 s budget with 2.5 s spent leaves 7.5 s for the subscriptions; if
				// more than the budget was spent, 100 ms is still granted.
				openTimeout	-= sw.Elapsed;
				if( openTimeout < TimeSpan.Zero )
					openTimeout = TimeSpan.FromMilliseconds( 100 );



				// Later line states come from UpdateLineState, which runs when the monitor root
				// reports connected or failed and after each caps update.
				FireOnLineState( enumLineStates.AccessEnabled | enumLineStates.LineOutOfService );


				if( Properties[Prop.Features].GetValue<enumFeatures>().HasFlag(enumFeatures.AlwaysForward) ||
					Pbx.BSAuthenticationManager.Enabled && Properties[Prop.MaskFeatures].GetValue<enumFeatures>().HasFlag(enumFeatures.AlwaysForward) )
				{
					m_monitorFwdAlways    = new BSSubscription( this.m_monitorRoot, BS.EventPackage.CallForwardingAlways, BS.EntityType.User );
					m_monitorFwdAlways.EventReceived    += HandleMonitorFwdAlwaysEvent;
				}

				if( Properties[Prop.Features].GetValue<enumFeatures>().HasFlag(enumFeatures.DND) ||
					Pbx.BSAuthenticationManager.Enabled && Properties[Prop.MaskFeatures].GetValue<enumFeatures>().HasFlag(enumFeatures.DND) )
				{
					m_monitorDnd    = new BSSubscription( this.m_monitorRoot, BS.EventPackage.DoNotDisturb, BS.EntityType.User );
					m_monitorDnd.EventReceived      += HandleMonitorDndEvent;
				}



				// Optional tasks come first; nulls from absent forwarding or DND subscriptions are
				// removed before waiting.
				var	tasks	= OpenOptionalSubscriptions();
				tasks.Add( m_monitorCalls.SubscribeAsync(BSUserId)	);
				tasks.Add( m_monitorFwdAlways?.SubscribeAsync(BSUserId)	);
				tasks.Add( m_monitorDnd?.SubscribeAsync(BSUserId)	);
				tasks.RemoveAll( x => x == null );

				// Background continuation for a_async: it has its own
				// BeginStateChange/EndStateChange pair, and any exception becomes a
				// Line_Open_Failed line error because Open has already returned by then.
				Action      cont    = async () =>
				{
					try
					{
						BeginStateChange();
						try
						{
							var     timeout	    = Task.Delay( openTimeout );
							var     completed   = await Task.WhenAny( 
								Task.WhenAll( tasks ),
								timeout ).ConfigureAwait( false );

							bool    timedOut    = timeout == completed;
							bool    success     = false;
							if( !timedOut )
								success = tasks.OfType<Task<bool>>().All( t => t.Result );

							Trace.TRACE_Information( ()=> $"Exit: timeout={timedOut}, success={success}" );
						}
						finally
						{
							EndStateChange();
						}
					}
					catch( Exception exc )
					{
						Trace.TRACE_Error( exc );
						FireOnLineError( enumTelErrors.Line_Open_Failed, exc.Message );
					}
				};

				// cont is an async lambda, so calling it returns at its first await and Open's own
				// EndStateChange runs without waiting for the subscriptions.
				if( a_async )
					cont();
				else
				{
					// Blocks for the remaining budget; a faulted subscribe task surfaces here as
					// an exception that the outer catch traces and rethrows.
					var     timedOut = !Task.WhenAll( tasks ).Wait( openTimeout );
					bool    success  = false;
					if( !timedOut )
						success = tasks.OfType<Task<bool>>().All( t => t.Result );

					Trace.TRACE_Information( ()=> $"Exit: timeout={timedOut}, success={success}" );
				}
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
				throw;
			}
			finally
			{
				sw.Stop();
				EndStateChange();
			}
		}

        /// <summary>
        /// Unsubscribes every existing subscription in parallel within CloseTimeout, then always
        /// reports Idle and disposes them, even when unsubscribing timed out or threw. An
        /// uninitialized line is left untouched.
        /// </summary>
        public  override    void    Close( )
		{
			if( ! IsInitialized )
				return;

			try
			{
				var     timeout	= TimeSpan.FromSeconds( Properties[Prop.CloseTimeout].GetValue<int>() );
				var     tasks	= new List<Task>();

				tasks.Add( m_monitorCalls?.UnsubscribeAsync() );
				tasks.Add( m_monitorFwdAlways?.UnsubscribeAsync() );
				tasks.Add( m_monitorDnd?.UnsubscribeAsync() );
				tasks.Add( m_monitorVoiceMessaging?.UnsubscribeAsync() );
			    tasks.Add( m_monitorThirdPartyVoiceMailSupport?.UnsubscribeAsync() );
                tasks.Add( m_monitorVoiceMailMessageSummary?.UnsubscribeAsync() );
				tasks.RemoveAll( x => x == null );
				if( tasks.Count > 0 )
					Task.WhenAll( tasks ).Wait( timeout );
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
			}
			finally
			{
				FireOnLineState( enumLineStates.Idle );

				m_monitorCalls?.SafeDispose();
				m_monitorFwdAlways?.SafeDispose();
				m_monitorDnd?.SafeDispose();
				m_monitorVoiceMessaging?.SafeDispose();
				m_monitorThirdPartyVoiceMailSupport?.SafeDispose();
                m_monitorVoiceMailMessageSummary?.SafeDispose();
			}
		}



		/// <summary>
		/// a_state is expected to be the BS call id string; any other object yields a call created
		/// with null.
		/// </summary>
		protected   override    ICall   CreateCall( object a_state )
		{
			return	new BroadsoftCall( a_state as string );
		}

		protected   override    void    OnDeinit()
		{
            // Subscriptions and the creation lock are disposed under SyncRoot so no other code
            // holding SyncRoot sees them half torn down.
            using( TimedLock.Lock(SyncRoot) )
            {
                m_monitorCalls?.SafeDispose();
                m_monitorFwdAlways?.SafeDispose();
                m_monitorDnd?.SafeDispose();
                m_monitorVoiceMessaging?.SafeDispose();
                m_monitorThirdPartyVoiceMailSupport?.SafeDispose();
                m_monitorVoiceMailMessageSummary?.SafeDispose();
                m_lockCreateCall.SafeDispose();
            }
		}

		public  override    void	UpdateCaps()
		{
			// The result tuple is discarded; a failure shows only as an exception from the task or
			// in the line properties.
			var	timeout	= TimeSpan.FromSeconds( Properties[Prop.UpdateCapsTimeout].GetValue<int>() );
			UpdateCapsAsync( timeout, a_throw: true ).Wait( timeout );
		}

		/// <summary>
		/// Reads the user's services from the server and derives all capability properties from
		/// them. Returns success only when an authentication object exists; error carries a lookup
		/// message. With a_throw false exceptions become (false, message) and an uninitialized line
		/// returns (false, null) at once. a_verifyOpen makes a delayed run give up if the line is
		/// not open by then.
		/// </summary>
		private     async   Task<(bool success, string error)>  UpdateCapsAsync( TimeSpan? a_timeout = null,
			TimeSpan? a_delay = null, bool a_verifyOpen = false, bool a_throw = false )
		{
			if( ! a_throw && ! IsInitialized )
				return	(false, null);
			VerifyInitialized();

            if( a_delay != null )
                await Task.Delay( a_delay.Value ).ConfigureAwait( false );

            if( a_verifyOpen && ! SimpleState.IsOpen() )
                return	(false, null);


			var	sw	= Stopwatch.StartNew();
			// A missing or zero timeout falls back to UpdateCapsTimeout seconds.
			if( a_timeout.GetValueOrDefault() == TimeSpan.Zero )
				a_timeout   = TimeSpan.FromSeconds( Properties[Prop.UpdateCapsTimeout].GetValue<int>() );
			string	error	= null;
			try
			{
				// Identity is resolved only while closed, so an open line keeps the user id its
				// subscriptions were made with.
				if( SimpleState.IsClosed() )
				{
					BSUserId		= string.Empty;
					BSUserAddress	= string.Empty;

					BSFlags	= Properties[Prop.BSFlags].GetValue<BSLineFlags>();



					var     name		= Properties[Prop.LineName].GetValue<string>();
					var     address     = UpdateLineAddress();

					Trace.MessagePrefix = string.Format( "BSLine({0},{1},{2}).", ID, name, address );
					// Id sources in order: the installed line entry, the BSUserId property, the
					// line name when it is an e-mail address, and finally an enterprise directory
					// lookup by address.
					var     own = Pbx.InstalledLines[name];
					if( own != null && ! string.IsNullOrWhiteSpace(own["BSUserId"].GetValue<string>()) )
						BSUserId   = own["BSUserId"].GetValue<string>() ?? string.Empty;
					if( string.IsNullOrEmpty(BSUserId) && ! string.IsNullOrWhiteSpace(Properties[Prop.BSUserId].GetValue<string>()) )
						BSUserId   = Properties[Prop.BSUserId].GetValue<string>() ?? string.Empty;
					if( string.IsNullOrEmpty(BSUserId) && TelUri.IsValidEMail(name) )
						BSUserId	= name;

					if( string.IsNullOrEmpty(BSUserId) )
					{
						var     entName = Pbx.Properties["BSEnterpriseUserName"].GetValue<string>();
						if( ! string.IsNullOrWhiteSpace(entName) && ! string.IsNullOrWhiteSpace(address) )
						{
							var     res = await Pbx.Connection.GetEnterprisUsersAsync( entName, address ).ConfigureAwait( false );
							// Item1 null means the query failed; exactly one record is required,
							// so zero or several matches leave the id empty.
							if( res.Item1 == null )
							{
								error   = res.Item2.FormatError();
								Trace.TRACE_Error( ()=> $"Find user by address '{address}' failed: {res.Item2}" );
							}
							else if( res.Item1.numberOfRecords != 1 )
							{
								error   = "Lookup of address is ambiguous";
								Trace.TRACE_Error( ()=> $"Find user by address '{address}' is ambiguous (count={res.Item1.numberOfRecords}: {res.Item2}" );
							}
							else
							{
								BSUserId       = res.Item1.enterpriseDirectory[0].userId ?? string.Empty;
								BSUserAddress  = res.Item1.enterpriseDirectory[0].number ?? string.Empty;
								Trace.TRACE_Information( ()=> $"Find user by address '{address}' succeeded: {BSUserId} / {BSUserAddress}, {res.Item2}" );
							}
						}
					}

					if( string.IsNullOrWhiteSpace(BSUserAddress) )
						BSUserAddress   = address;
					SetProperty( Prop.BSUserId0, BSUserId );
					if( !string.IsNullOrEmpty(BSUserId) )
						Trace.MessagePrefix   = string.Format( "BSLine({0},{1},{2}).", ID, BSUserId, address );

					// Gives up when resolving took longer than the timeout or found no id; Open
					// turns this result into Line_Open_Failed.
					if( sw.Elapsed > a_timeout || string.IsNullOrEmpty(BSUserId) )
						return	(false, error);
				}



				// Gets or creates the authentication for this line; assigning it attaches
				// OnAuthenticationChanged, and raiseFailed, when present, is invoked only after
				// that.
				var     authData        = Pbx.BSAuthenticationManager.GetOrAddAuthentication( this );
				Authentication          = authData.userId;
				authData.raiseFailed?.Invoke();



				// A null set means services could not be read; the line then reports
				// CallControlOutOfService, and an empty set is used so every service-based
				// capability below comes out off.
				var     set     = await GetUserServicesAsync().ConfigureAwait( false );
				m_callControlOutOfService   = set == null;
				if( set == null )
					set         = new HashSet<string>();
				// Starts from the property's default, so flags from an earlier update are not
				// carried over.
				var     lineFlags   = Properties[Prop.LineFlags].GetDefaultValue<enumLineFlags>();
				if( Authentication.IsPasswordUsed )
				{
					lineFlags  |= enumLineFlags.BS_AuthenticationUsed | enumLineFlags.BS_AuthenticationAvailable;
					if( Authentication.IsUnauthorized )
						lineFlags  |= enumLineFlags.BS_AuthenticationUnauthorized;
					if( Authentication.IsLocked )
						lineFlags  |= enumLineFlags.BS_AuthenticationLocked;
				}
				if( ! string.IsNullOrWhiteSpace(Properties[Prop.BSVoiceMailNumber].GetValue<string>()) && set.Contains("Voice Messaging User") )
					lineFlags  |= enumLineFlags.VoiceMail;
				SetProperty( Prop.LineFlags, lineFlags );


				// XOR clears InitialAddr and DisplayedName when the full set includes them and
				// would add them otherwise; externally supplied infos are then added.
				var     infoCaps    = enumCallInfo.All_BroadSoft ^ enumCallInfo.InitialAddr ^ enumCallInfo.DisplayedName;
				infoCaps |= Properties[Prop.CallInfosExternal].GetValue<enumCallInfo>();
				AdaptCallInfos( ref infoCaps );
				// Priority and Service are left out of the event set, and TransferList and
				// ConfList out of the read-only set.
				var infoCapsWithEvents = infoCaps & ~( enumCallInfo.Priority | enumCallInfo.Service );
				var infoCapsReadonly = infoCaps & ~( enumCallInfo.TransferList|enumCallInfo.ConfList);
				SetProperty( Prop.CallInfos, infoCaps );
				SetProperty( Prop.CallInfosWithEvents, infoCapsWithEvents );
				SetProperty( Prop.CallInfosReadonly, infoCapsReadonly );



				// CallControl is offered only when the authentication uses a password.
				var     featCaps            = Authentication.IsPasswordUsed ? enumFeatures.CallControl : enumFeatures.None;
				var     featFwdFlags        = enumFeatureForwardFlags.None;
				if( set.Contains("Do Not Disturb") )
					featCaps |= enumFeatures.DND;
				if( set.Contains( "Call Forwarding Always" ) )
				{
					featCaps |= enumFeatures.AlwaysForward;
					featFwdFlags |= enumFeatureForwardFlags.SendDestination;
					if( ! string.IsNullOrWhiteSpace(Properties[Prop.BSVoiceMailNumber].GetValue<string>()) && set.Contains("Voice Messaging User") )
						featFwdFlags |= enumFeatureForwardFlags.VoiceMail;
				}
				AdaptFeatures( ref featCaps );
				var     featCapsWithEvents  = featCaps;
				SetProperty( Prop.Features, featCaps );
				SetProperty( Prop.FeaturesWithEvents, featCapsWithEvents );
				SetProperty( Prop.FeatureForwardFlags, featFwdFlags );


				// Example: with both Three-Way Call and N-Way Call the later check wins and
				// maxConfCalls is 8; with neither it stays 0 and Conference is not offered.
				var     xferCaps    = enumTransferModes.Blind | enumTransferModes.QueryReconnect | enumTransferModes.AlwaysOnHold;
				int     maxConfCalls= 0;
				if( set.Contains("Three-Way Call") )
				{
					xferCaps   |= enumTransferModes.Conference;
					maxConfCalls = 3;
				}
				if( set.Contains("N-Way Call") )
				{
					xferCaps   |= enumTransferModes.Conference;
					maxConfCalls = 8;
				}
				if( set.Contains("Call Transfer") )
					xferCaps   |= enumTransferModes.Consultative | enumTransferModes.ReconnectTransfer;
				// Deflect depends on a configured handover key, not on a service.
				if( ! string.IsNullOrEmpty(Properties[Prop.BSHandoverKey].GetValue<string>()) )
					xferCaps   |= enumTransferModes.Deflect;
				if( set.Contains("Voice Messaging User") )
					xferCaps   |= enumTransferModes.VoiceMail;
				AdaptTransferModes( ref xferCaps );
				SetProperty( Prop.TransferModes, xferCaps );
				SetProperty( Prop.MaxConferenceCalls, maxConfCalls );



				var     pickup      = enumLinePickupFlags.None;
				if( set.Contains("Directed Call Pickup") )
					pickup     |= enumLinePickupFlags.Directed;
				AdaptLinePickupFlags( ref pickup );
				SetProperty( Prop.LinePickupFlags, pickup );

				var     sysClass    = Pbx.Properties["BSSystemClass"].Value as string;
				if( sysClass != null )
				{
					switch( sysClass )
					{
						case "DLAN":
							// For this system class held calls become pickable unless
							// MaskPickupStates was configured.
							if( Properties["MaskPickupStates"].IsDefault )
								SetProperty( Prop.MaskPickupStates, enumCallStates.Held );
							break;
					}
				}


				// Must be set before OpenOptionalSubscriptions, which reads it.
				m_services	= set;
				// On an already open line, newly granted voice services get their subscriptions
				// here; the wait is bounded by a_timeout and errors are only traced.
				if( SimpleState.IsOpen() )
				{
					try
					{
						var     tasks = new List<Task>( OpenOptionalSubscriptions() );
						if( tasks.Count > 0 )
							await Task.WhenAny( Task.Delay( a_timeout.Value ), Task.WhenAll(tasks) ).ConfigureAwait( false );
					}
					catch( Exception exc )
					{
						Trace.TRACE_Error( exc );
					}
				}

				// Adds LineAvailable and re-announces the call control feature while the line is
				// in service.
				if( SimpleState.IsInservice() )
					UpdateLineState( a_addFlags: enumLineStates.LineAvailable, a_updateCallControlState:  true );
			}
			catch( Exception exc )
			{
				if( a_throw )
					throw;
				return (false, exc.Message);
			}
			finally
			{
				sw.Stop();
			}

			return	(! BSAuthentication.IsNullOrEmpty(Authentication), error);
		}

		/// <summary>
		/// Takes the installed line's address, lets a non-blank LineAddress property override it
		/// after removing one leading '!', then passes it through the PBX address adaptation. The
		/// result is stored as LineAddress0 and returned; null when neither source has one.
		/// Example: a property value of '!100' becomes '100' and replaces the installed address.
		/// </summary>
		private     string  UpdateLineAddress()
		{
			var     own			= Pbx.InstalledLines[Properties[Prop.LineName].GetValue<string>()];
			string  address0	= null;
			if( own != null )
				address0	= own[Prop.LineAddress].GetValue<string>();



			var     address     = Properties[Prop.LineAddress].GetValue<string>();
			if( address != null &&
				address.IndexOf('!') == 0 )
				address     = address.Remove( 0, 1 );
			if( ! string.IsNullOrWhiteSpace(address) )
				address0    = address;



			if( address0 != null )
			{
				string  replaced    = null;
				// TryReplace writes the adapted number into address, which is reused as output
				// here.
				if( Pbx.AdaptAddressNumbers.TryReplace( address0, ref address, ref replaced, true ) )
				{
					Trace.TRACE_Information( ()=> "Adapt address " + address0 + " => " + address );
					address0    = address;
				}

				base.SetProperty( Prop.LineAddress0, address0 );
			}

			return	address0;
		}

		/// <summary>
		/// Returns the names of the services granted to the user, or null when no authentication
		/// exists or the request failed or threw; callers treat null as call control out of
		/// service.
		/// </summary>
		private     async   Task<HashSet<string>> GetUserServicesAsync()
		{
			try
			{
				if( BSAuthentication.IsNullOrEmpty(Authentication) )
				{
					Trace.TRACE_Error( "failed: UserIdAuth missing" );
					return	null;
				}

				var	r	= await Pbx.Connection.GetUserServicesAsync( Authentication ).ConfigureAwait( false );
				if( r.ret == null )
				{
					Trace.TRACE_Error( ()=> string.Format("failed: {0}", r.soap) );
					return null;
				}

				var     ret = new HashSet<string>( r.ret.service.Select( x => x.name ) );
				Trace.TRACE_Information( ()=> string.Format("success, found {0} services: {1}", ret.Count, r.soap) );

				return ret;
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
				return null;
			}
		}

	    private     void    OnAuthenticationChanged( object sender, BSAuthenticationChangedEventArgs e )
	    {
            // Starts a caps refresh after UpdateCapsDelay without awaiting it; a known
            // authorization result is then passed to the manager with this line's guid, while a
            // null IsAuthorized is not passed on.
            UpdateCapsAsync( a_delay: UpdateCapsDelay )
                .Forget();
		    if( e.IsAuthorized != null )
		    {
			    Pbx.BSAuthenticationManager.RaiseUserAuthenticationChanged( e.Authentication, e.IsAuthorized.Value, e.Error,
				    LineGuid );
		    }
	    }

	    /// <summary>
	    /// Validates synchronously and returns; the server request and call creation run in a
	    /// fire-and-forget async action that reports through FireOnSuccess or FireOnCallNewFailed
	    /// with a_guidCall. Dial commands are handled even on an out-of-service line.
	    /// </summary>
	    public  override    void    MakeCall( string a_destination, Guid a_guidCall, string a_async )
		{
			VerifyInitialized();

			if( a_destination == null )
				throw	new TelException( enumTelErrors.InvalidParameter, Pbx );

			if( DialCommands.Parse(a_destination) != null )
				return;

			if( ! SimpleState.IsInservice() )
				throw	new TelException( enumTelErrors.Line_OutOfService, Pbx );



			Trace.TRACE_Information( () => "Calling " + a_destination );
			new Action( async () =>
			{
				try
				{
                    // The lock is held across the server request and call creation, so an event
                    // for the new id arriving meanwhile cannot create a second call: the handler
                    // waits up to CreateCallTimeout or collects the event for a retry.
                    using( var lck = await GetOrAddCreateCallExernalLockAsync().ConfigureAwait( false ) )
                    {
                        var	r	= await Pbx.Connection.MakeCallAsync( Authentication, a_destination ).ConfigureAwait( false );
                        if( r.call == null )
                        {
                            lck.SafeDispose();
                            FireOnCallNewFailed( a_guidCall, enumTelErrors.Line_MakeCall_Failed, r.op.FormatError(), a_async );
                            return;
                        }
    
                        // The lock is already held, hence a_externalLock; BSInit runs only if the
                        // call does not exist yet.
                        await GetOrCreateCallAsync( r.call.callId, a_guidCall, c => c.BSInit(r.call, a_destination), a_externalLock:true )
                            .ConfigureAwait( false );
                        FireOnSuccess( a_async, a_guidCall );
                        lck.SafeDispose();
                    }
				}
				catch( Exception exc )
				{
					Trace.TRACE_Error( exc );
					FireOnCallNewFailed( a_guidCall, enumTelErrors.Line_MakeCall_Failed, exc.Message, a_async );
				}
			} ).Invoke();
		}

		/// <summary>
		/// Dials the configured voice mail number through MakeCall; throws NotSupportedException
		/// when none is set.
		/// </summary>
		public  override    void    MakeVoiceMailCall( Guid a_guidCall, string a_async )
		{
			VerifyInitialized();

			Trace.TRACE_Information( () => "Calling voiceMail" );
			try
			{
				var	destination	= Properties[Prop.BSVoiceMailNumber].GetValue<string>();
				if( string.IsNullOrEmpty(destination) )
					throw	new NotSupportedException();

				MakeCall( destination, a_guidCall, a_async );
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
				throw;
			}
		}

		public  override    void    LinePickupCall( string a_targetAddressOrGroupID, bool a_isAddress, Guid a_guidCall, string a_async )
		{
			if( a_targetAddressOrGroupID == null )
				throw	new TelException( enumTelErrors.InvalidParameter, Pbx );

			if( ! SimpleState.IsInservice() )
				throw	new TelException( enumTelErrors.Line_OutOfService, Pbx );



			Trace.TRACE_Information( ()=> string.Format("Pickup from {0}, isAddress={1}", a_targetAddressOrGroupID, a_isAddress) );
			// Same lock pattern as MakeCall, with a directed pickup request instead of a dial
			// request.
			new Action( async () =>
			{
				try
				{
                    using( var lck = await GetOrAddCreateCallExernalLockAsync().ConfigureAwait( false ) )
                    {
                        var     r   = await Pbx.Connection.DirectedPickupCallAsync( Authentication, a_targetAddressOrGroupID )
                            .ConfigureAwait( false );
                        if( r.call == null )
                        {
                            lck.SafeDispose();
                            FireOnCallNewFailed( a_guidCall, enumTelErrors.Line_Directed_Pickup_Failed, r.op.FormatError(),
                                a_async );
                            return;
                        }
    
                        await GetOrCreateCallAsync( r.call.callId, a_guidCall, c => c.BSInit(r.call), a_externalLock:true )
                            .ConfigureAwait( false );
                        FireOnSuccess( a_async, a_guidCall );
                        lck.SafeDispose();
                    }
				}
				catch( Exception exc )
				{
					Trace.TRACE_Error( exc );
					FireOnCallNewFailed( a_guidCall, enumTelErrors.Line_Directed_Pickup_Failed, exc.Message, a_async );
				}
			} ).Invoke();
		}

		/// <summary>
		/// Accepts only features advertised in Features. The request runs in an async void helper,
		/// so this returns before the server answers and the result arrives as a success or a line
		/// error.
		/// </summary>
		public  override    void    SetFeature( enumFeatures a_type, enumFeatureStates a_state, object a_data, string a_async )
		{
			VerifyInitialized();

			if( ! SimpleState.IsInservice() )
				throw	new TelException( enumTelErrors.Line_OutOfService, Pbx );

			if( (a_type & Properties[Prop.Features].GetValue<enumFeatures>()) == 0 )
				throw	new TelException( enumTelErrors.InvalidParameter, Pbx );

			switch( a_type )
			{
				case enumFeatures.DND:
					SetFeatureDndAsync( a_state, a_async );
					break;

				case enumFeatures.AlwaysForward:
					SetFeatureFwdAsync( a_state, new TelOptions( a_data ), a_async );
					break;

				default:
					throw	new TelException( enumTelErrors.Line_Not_Supported, Pbx );
			}
		}

		/// <summary>
		/// For a toggle, the current DND state comes from GetFwd; an unknown state counts as not
		/// disabled, so a toggle then switches DND off.
		/// </summary>
		private     async   void    SetFeatureDndAsync( enumFeatureStates a_state, string a_async )
		{
			try
			{
				var	enable	= a_state == enumFeatureStates.Enabled;
				if( a_state == enumFeatureStates.Toogle )
				{
					var	dnd	= GetFwd( enumFeatures.DND )?.FirstOrDefault();
					enable	= dnd?.State == enumFeatureStates.Disabled;
				}
				var	r	= await Pbx.Connection.SetDoNotDisturbAsync( Authentication, enable ).ConfigureAwait( false );
				if( r.success )
					FireOnSuccess( a_async );
				else
					FireOnLineError( enumTelErrors.Line_Feature_Failed, r.op.FormatError(), a_async );
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
				FireOnLineError( enumTelErrors.Error, exc.Message, a_async );
			}
		}

		/// <summary>
		/// Toggle is not supported. A target equal to the voice mail number or flagged VoiceMail
		/// goes through voice messaging and plain always-forward is switched off; otherwise an
		/// active voice mail redirect is switched off first, then always-forward is set. The
		/// reported result is that of the main request. With null data fwdItem is null and
		/// forwarding ends up disabled in either branch.
		/// </summary>
		private async void   SetFeatureFwdAsync( enumFeatureStates a_state, TelOptions a_data, string a_async )
		{
			try
			{
				if( a_state == enumFeatureStates.Toogle )
					throw	new TelException( enumTelErrors.Line_Not_Supported, Pbx );

				

				var     items   = new FwdItems();
				items.Parse( enumFeatures.AlwaysForward, a_state, a_data );
				var     fwdItem = items.FirstOrDefault( x => x.Flags.HasFlag(enumFeatureForwardFlags.SendDestination) );
				var     vm      = Properties[Prop.BSVoiceMailNumber].GetValue<string>();
				(bool success, BSOperation op)  r;
				if( ! string.IsNullOrWhiteSpace(vm) &&
					( fwdItem?.FwdNumber == vm || (fwdItem?.Flags & enumFeatureForwardFlags.VoiceMail) != 0 ) )
				{
					r   = await Pbx.Connection.SetVoiceMailForwardingAsync( Authentication,
						fwdItem?.State == enumFeatureStates.Enabled, null ).ConfigureAwait( false );
					await Pbx.Connection.SetCallForwardingAlwaysAsync( Authentication, false );
				}
				else
				{
					var     r1 = await GetVoiceMailForwardingAsync().ConfigureAwait( false );
					if( r1.HasValue && r1.Value.vmFwd )
					{
						await Pbx.Connection.SetVoiceMailForwardingAsync( Authentication, false, r1.Value.vm ).ConfigureAwait( false );
					}

					r   = await Pbx.Connection.SetCallForwardingAlwaysAsync( Authentication,
						fwdItem?.State == enumFeatureStates.Enabled, fwdItem?.FwdNumber ).ConfigureAwait( false );
				}

				if( r.success )
					FireOnSuccess( a_async );
				else
					FireOnLineError( enumTelErrors.Line_Feature_Failed, r.op.FormatError(), a_async );
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
				FireOnLineError( enumTelErrors.Error, exc.Message, a_async );
			}
		}

		/// <summary>
		/// Dispatches by event type, the first match winning. Events are dropped only when the line
		/// is out of service and the monitor is neither connected nor connecting; an event left
		/// unhandled without a pending collector is traced.
		/// </summary>
		void    HandleMonitorCallEvent( object sender, EventArgs<BSEvent> e )
		{
			if( ! IsInitialized )
				return;

			var     evt = e.Value;
			if( ! SimpleState.IsInservice() && ! m_monitorRoot.State.IsConnectedOrConnecting() )
			{
				Trace.TRACE_Warning( () => string.Format( "Event {0} not handled: OutOfService", evt ) );
				return;
			}

			if( evt.Event is BS.CallEvent )
				HandleCallEvent( evt );
			else if( evt is BSEvent<BS.HookStatusEvent> hookEvent )
				HandleHookStatusEvent( hookEvent );
			else if( evt.Event is BS.ConferenceEvent )
				HandleConferenceEvent( evt );
			else if( evt.Event is BS.CallSubscriptionEvent )
				HandleCallSubscriptionEvent( (BSEvent<BS.CallSubscriptionEvent>)evt );
			else if( evt is BSEvent<BS.CallRedirectedEvent> redirectedEvent )
				HandleCallRedirectedEvent( redirectedEvent );
			else
			{
				Trace.TRACE_Warning( () => string.Format( "Event {0} not handled: Type unknown", evt ) );
				return;
			}

			if( ! evt.IsHandled && ! evt.IsEventCollectorEnabled )
				Trace.TRACE_Warning( () => string.Format( "Event {0} not handled", evt ) );
		}

		/// <summary>
		/// Existing calls get the event directly. For an unknown id only a new-call event on a
		/// non-hidden id creates a call, and only while holding the creation lock; the hidden check
		/// is repeated under the lock because the id may have been hidden meanwhile. If the lock
		/// stays busy past CreateCallTimeout, the event goes to a collector waiting
		/// RetryCreateCallTimeout for another event of that call.
		/// </summary>
		private     void    HandleCallEvent( BSEvent a_event )
		{
			try
			{
				BeginStateChange();
				try
				{
					BroadsoftCall   call;
					var     evt = a_event.Event as BS.CallEvent;
					// Released ids leave the hidden set first, so it does not keep ids of ended
					// calls.
					if( evt is BS.CallReleasedEvent )
						RemoveHiddenCall( evt.call.callId );

					call    = FindCall( evt.call.callId );
					if( call != null )
					{
						// call already exists
						call.HandleCallEvent( a_event );
					}
					else
					{
						var     isHidden    = IsHiddenCall( evt.call.callId );
						var     isNewEvent  = evt.IsNewCallEvent();
						if( isHidden || ! isNewEvent )
						{
							Trace.TRACE_Warning( ()=> string.Format("Event {0} not handled: IsHiddenCall={1}, IsNewCallEvent={2}", a_event, isHidden, isNewEvent) );
							return;
						}

						if( evt is BS.CallReceivedEvent &&
							string.Equals(evt.call?.remoteParty?.userId, BSUserId) )
						{
                            // As long as no external call is targeted this makes no sense.
                            Trace.TRACE_Warning( ()=> string.Format("Event {0} not handled: CallReceivedEvent with own BSUserId", a_event) );
                            return;
						}


						// Result blocks this event thread for up to CreateCallTimeout.
						var	locker  = GetOrAddCreateCallExernalLockAsync( CreateCallTimeout ).Result;
                        using( locker.locker )
                        {
                            if( locker.ok )
                            {
                                // we own the lock
                                isHidden    = IsHiddenCall( evt.call.callId );
                                if( isHidden )
                                {
                                    Trace.TRACE_Warning( ()=> string.Format("Event {0} not handled: IsHiddenCall={1}", a_event, isHidden) );
                                    return;
                                }
    
                                call    = GetOrCreateCallAsync( evt.call.callId,
                                    a_initNewCall: bsCall =>
                                    {
                                        bsCall.BSInit( evt.call );
                                    },
                                    a_externalLock: true )
                                    .Result;
                                // Released before the call processes the event, so other creators
                                // are not held up; the using disposes it a second time.
                                locker.locker.SafeDispose();
    
                                call.HandleCallEvent( a_event );
                            }
                            else
                            {
                                // no luck. another thread has the lock. wait. maybe it got (but not yet handled) the call we are waiting
                                a_event.EnableEventCollector( "RetryGetOrCreateCall", RetryCreateCallTimeout, e=>
                                {
                                    // Finishes on the next event for the same call id and ignores
                                    // all others.
                                    var     ce  = e.Event as BS.CallEvent;
                                    if( ! string.Equals(evt.call.callId, ce?.call?.callId) )
                                        return BSEvent.CollectorResult.Ignore;

                                    return BSEvent.CollectorResult.Finish;
                                } );
                            }
                        }
					}

					// Line state is refreshed only when some call consumed the event;
					// EndStateChange gets the same flag.
					if( a_event.IsHandled )
						UpdateLineState();
				}
				finally
				{
					EndStateChange( a_event.IsHandled );
				}
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
			}
		}

		/// <summary>
		/// Passes the whole redirect event to every existing call listed in it; unknown ids are
		/// only traced, since a redirect never creates a call.
		/// </summary>
		private     void    HandleCallRedirectedEvent( BSEvent<BS.CallRedirectedEvent> a_event )
		{
			BeginStateChange();
			try
			{
				if( a_event.Event.calls == null )
					return;

				foreach( var evt in a_event.Event.calls )
				{
					var	call	= FindCall( evt.callId );
					if( call != null )
						call.HandleCallEvent( a_event );
					else
						Trace.TRACE_Warning( ()=> string.Format("Event {0} not handled for callId={1}: IsNewCallEvent=false", a_event, evt.callId) );
				}

				if( a_event.IsHandled )
					UpdateLineState();
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
			}
			finally
			{
				EndStateChange( a_event.IsHandled );
			}
		}

		private     void    HandleHookStatusEvent( BSEvent<BS.HookStatusEvent> a_event )
		{
			BeginStateChange();
			try
			{
				// Only on-hook is acted on, by handing the event to each current call; other hook
				// states change nothing.
				if( a_event.Event.hookStatus == BS.HookStatus.OnHook )
				{
					foreach( var call in SnapshotCalls )
						((BroadsoftCall)call).HandleOnHookEvent( a_event );
				}

				if( a_event.IsHandled )
					UpdateLineState();
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
			}
			finally
			{
				EndStateChange( a_event.IsHandled );
			}
		}

		/// <summary>
		/// Uses one conference call object: an existing one gets every conference event; otherwise
		/// a new-conference event creates a call under a fresh id from Pbx.NextConferenceCallId,
		/// with the same lock and retry scheme as HandleCallEvent. The retry collector finishes on
		/// any conference event.
		/// </summary>
		private     void    HandleConferenceEvent( BSEvent a_event )
		{
			try
			{
				BeginStateChange();
				try
				{
					var	evt		= a_event.Event as BS.ConferenceEvent;
					var	call	= FindConferenceCall();
					if( call != null )
					{
						// call already exists
						call.HandleConferenceEvent( a_event );
					}
					else
					{
						if( ! evt.IsNewConferenceEvent() )
						{
							Trace.TRACE_Warning( ()=> string.Format( "Event {0} not handled: IsNewConferenceEvent=false", a_event) );
							return;
						}



						var	locker  = GetOrAddCreateCallExernalLockAsync( CreateCallTimeout ).Result;
						using( locker.locker )
						{
							if( locker.ok )
							{
								// we own the lock
								call    = GetOrCreateCallAsync( Pbx.NextConferenceCallId, a_externalLock:true ).Result;
								locker.locker.SafeDispose();

								call.HandleConferenceEvent( a_event );
							}
							else
							{
								// no luck. another thread has the lock. wait. maybe it got (but not yet handled) the call we are waiting
								a_event.EnableEventCollector( "RetryGetOrCreateCall", RetryCreateCallTimeout, e=>
								{
									return	e.Event is BS.ConferenceEvent ?
										BSEvent.CollectorResult.Finish :
										BSEvent.CollectorResult.Ignore;
								} );
							}
						}
					}

					if( a_event.IsHandled )
						UpdateLineState();
				}
				finally
				{
					EndStateChange( a_event.IsHandled );
				}
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
			}
		}

		/// <summary>
		/// Expands a subscription snapshot into synthetic events, each a clone of the original: a
		/// held or started conference event when the conference state is new, one CallUpdatedEvent
		/// per listed call, then a conference update. An empty call list leaves the event
		/// unhandled.
		/// </summary>
		private     void    HandleCallSubscriptionEvent( BSEvent<BS.CallSubscriptionEvent> a_event )
		{
			try
			{
				BeginStateChange();
				try
				{
					if( (a_event.Event.calls?.Length ?? 0) == 0 )
						return;
					a_event.IsHandled   = true;

					if( a_event.Event.conference.IsNewConferenceState() )
					{
						// Any conference state other than Active is reported as held.
						BS.ConferenceEvent  evt =
							a_event.Event.conference.state != BS.ConferenceState.Active ?
							(BS.ConferenceEvent)
							new BS.ConferenceHeldEvent()
							{
								conference = a_event.Event.conference
							} :
							new BS.ConferenceStartedEvent()
							{
								conference = a_event.Event.conference
							};
						HandleConferenceEvent( a_event.Clone(evt) );
					}



					foreach( var call in a_event.Event.calls )
						HandleCallEvent( a_event.Clone(new BS.CallUpdatedEvent() {call=call}) );

					if( a_event.Event.conference.IsNewConferenceState() )
						HandleConferenceEvent( a_event.Clone(new BS.ConferenceUpdatedEvent() {conference=a_event.Event.conference}) );



					if( a_event.IsHandled )
						UpdateLineState();
				}
				finally
				{
					EndStateChange( a_event.IsHandled );
				}
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
			}
		}



		private     void    HandleMonitorStateChanged( object sender, EventArgs<(BSConnectionState New, BSConnectionState Old)> e )
		{
			// Only the new state is tested: a failed or a connected monitor updates the line state,
			// other transitions are ignored.
			if( e.Value.New.IsFailed() )
				Trace.TRACE_Error( ()=> string.Format("Monitor failed: {0}", sender) );
			else if( e.Value.New.IsConnected() )
				Trace.TRACE_Information( ()=> "Monitor connected" );
			else
				return;

			UpdateLineState();
		}



		/// <summary>
		/// Keeps the event for later re-evaluation, then evaluates it; other event types are
		/// ignored.
		/// </summary>
		private     void    HandleMonitorFwdAlwaysEvent( object sender, EventArgs<BSEvent> e )
		{
			try
			{
				var     evt = e.Value.Event as BS.CallForwardingAlwaysEvent;
				if( evt == null )
					return;

				m_lastCallForwardingEvent   = evt;

				EvaluateForwarding( evt );
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
			}
		}

		/// <summary>
		/// Merges the always-forward event with the voice mail redirect into one AlwaysForward item
		/// and fires it. Blocks up to GetVoiceMailForwardingTimeout for the voice messaging query;
		/// on timeout vm stays null and counts as no redirect. Without an active flag and without
		/// redirect the feature is reported unknown. An enabled result with AutoDndFwdSync switches
		/// DND off unless a_enableAutoDndFwdSync is false.
		/// </summary>
		private     void    EvaluateForwarding( BS.CallForwardingAlwaysEvent a_fwd, bool a_enableAutoDndFwdSync = true )
		{
		    if( a_fwd == null )
		        return;

            var     vmTask  = GetVoiceMailForwardingAsync();
            (bool vmFwd, BS.VoiceMessaging vmInfo)?
                    vm      = null;
            if( vmTask.Wait( GetVoiceMailForwardingTimeout ) )
                vm          = vmTask.Result;

            if( a_fwd.info.activeSpecified  ||
                vm.GetValueOrDefault().vmFwd == true )
            {
                // Writes into the shared event object, which may be m_lastCallForwardingEvent:
                // with a redirect but no active flag, active is taken as false.
                if( ! a_fwd.info.activeSpecified )
                    a_fwd.info.active   = false;

                // The first SendDestination item is updated in place or added, and its flags reset
                // to SendDestination before the source-specific flags are added.
                var     items   = GetFwd( enumFeatures.AlwaysForward );
                var     item    = items.FirstOrDefault( x => x.Flags.HasFlag(enumFeatureForwardFlags.SendDestination) );
                if( item == null )
                {
                    item    = new FwdItem()
                    {
                        Type    = enumFeatures.AlwaysForward,
                        Flags   = enumFeatureForwardFlags.SendDestination
                    };
                    items.Add( item );
                }
                else
                    item.Flags = enumFeatureForwardFlags.SendDestination;



                // Example: active false with voice mail redirect gives Enabled with the voice mail
                // number and VoiceMail|Uri|Contact; active true with a number gives Enabled with
                // that number, taking precedence over voice mail.
                item.State      = a_fwd.info.active || vm.GetValueOrDefault().vmFwd == true ? enumFeatureStates.Enabled : enumFeatureStates.Disabled;
                var     fwdTo   = a_fwd.info.forwardToPhoneNumber.ToUri();
                if( a_fwd.info.active && a_fwd.info.forwardToPhoneNumber != null )
                {
                    item.FwdNumber  = fwdTo?.Number;
                    item.Flags     |= enumFeatureForwardFlags.Uri|enumFeatureForwardFlags.Contact;
                }
                else if( vm.GetValueOrDefault().vmFwd == true )
                {
                    item.FwdNumber  = Properties[Prop.BSVoiceMailNumber].GetValue<string>();
                    item.Flags     |= enumFeatureForwardFlags.VoiceMail|enumFeatureForwardFlags.Uri|enumFeatureForwardFlags.Contact;
                }



                var         state   = enumFeatureStates.UnknownOrInvalid;
                TelOptions  data    = default(TelOptions);
                // Serialize turns the items into the state and option string that is fired; if it
                // fails, the feature is reported unknown.
                if( items.Serialize(enumFeatures.AlwaysForward, ref state, ref data) )
                {
                    FireOnLineFeature( enumFeatures.AlwaysForward, state, data.Options );

                    if( a_enableAutoDndFwdSync  &&
                        item.State == enumFeatureStates.Enabled &&
                        BSFlags.HasFlag(BSLineFlags.AutoDndFwdSync) )
                        SetFeatureDndAsync( enumFeatureStates.Disabled, a_async: null );
                }
                else
                    FireOnLineFeature( enumFeatures.AlwaysForward, enumFeatureStates.UnknownOrInvalid, null );
            }
            else
                FireOnLineFeature( enumFeatures.AlwaysForward, enumFeatureStates.UnknownOrInvalid, null );
		}

		/// <summary>
		/// Reports DND from the event's active flag, or unknown when the flag is absent. Enabling
		/// DND with AutoDndFwdSync set disables always-forward, mirroring EvaluateForwarding, which
		/// disables DND when forwarding becomes enabled.
		/// </summary>
		private     void    HandleMonitorDndEvent( object sender, EventArgs<BSEvent> e )
		{
			try
			{
				var     evt = e.Value.Event as BS.DoNotDisturbEvent;
				if( evt == null )
					return;

				if( evt.info.activeSpecified )
				{
                    FireOnLineFeature( enumFeatures.DND, evt.info.active ?
                        enumFeatureStates.Enabled :
                        enumFeatureStates.Disabled );

				    if( evt.info.active &&
						BSFlags.HasFlag(BSLineFlags.AutoDndFwdSync) )
                        SetFeatureFwdAsync( enumFeatureStates.Disabled, a_data: null, a_async: null );
                }
                else
                {
                    FireOnLineFeature( enumFeatures.DND, enumFeatureStates.UnknownOrInvalid );
                }
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
			}
		}

		private void    HandleMonitorVoiceMessagingEvent( object sender, EventArgs<BSEvent> e )
		{
            try
            {
                var     evt = e.Value.Event as BS.VoiceMessagingEvent;
                if( evt == null )
                    return;

                var     wasVoiceMailForwardingEnabled = IsVoiceMailForwardingEnabled;
                // Events without a specified active flag keep the previous value.
                if( evt.info?.activeSpecified   == true )
                    m_lastVoiceMessagingActive  = evt.info.active;

                // A voicemail change also affects the always-forward state, so it is evaluated
                // again from the last always-forward event, also when voicemail has just become
                // inactive. Before any such event arrived, EvaluateForwarding does nothing.
                if( wasVoiceMailForwardingEnabled || IsVoiceMailForwardingEnabled )
                    EvaluateForwarding( m_lastCallForwardingEvent );
            }
            catch( Exception exc )
            {
                Trace.TRACE_Error( exc );
            }
		}

		private void    HandleMonitorVoiceMailMessageSummaryEvent( object sender, EventArgs<BSEvent> e )
		{
		}

		/// <summary>
		/// True only when the last voice messaging event said active and a voice mail number is
		/// configured; it gates the server query in GetVoiceMailForwardingAsync.
		/// </summary>
		private     bool    IsVoiceMailForwardingEnabled
		{
			get
			{
				if( m_lastVoiceMessagingActive == false )
					return false;

				return ! string.IsNullOrWhiteSpace( Properties[Prop.BSVoiceMailNumber].GetValue<string>() );
			}
		}

		/// <summary>
		/// Returns null when voice mail forwarding is not enabled locally or the request failed or
		/// threw; otherwise the redirect flag, false when the server did not specify it, together
		/// with the raw settings.
		/// </summary>
		private     async Task<(bool vmFwd, BS.VoiceMessaging vm)?> GetVoiceMailForwardingAsync()
		{
			try
			{
                if( !IsVoiceMailForwardingEnabled )
                    return	null;


				var	r	= await Pbx.Connection.GetVoiceMessagingAsync( Authentication ).ConfigureAwait( false );
				if( r.op.Success )
				{
					if( r.vm?.alwaysRedirectToVoiceMailSpecified != true )
						return	(false, r.vm);

					return	(r.vm.alwaysRedirectToVoiceMail, r.vm);
				}
			}
			catch( Exception exc )
			{
				Trace.TRACE_Error( exc );
			}

			return	null;
		}

	    /// <summary>
	    /// After the base handling, re-evaluates forwarding once a collecting call reaches
	    /// Connected, provided voice mail forwarding is enabled and the line flag asks for it.
	    /// </summary>
	    protected   override    void    HandleOnCallState( BaseCall a_call, bool a_changed )
	    {
			base.HandleOnCallState( a_call, a_changed );

            var     call    = (BroadsoftCall)a_call;
            if( call.IsCollecting               &&
                call.State == enumCallStates.Connected &&
                IsVoiceMailForwardingEnabled     &&
                BSFlags.HasFlag( BSLineFlags.UpdateVoiceMailForwardingAfterCallCollecting ) )
            {
                EvaluateForwarding( m_lastCallForwardingEvent );
            }
	    }

		/// <summary>
		/// Builds the state from SimpleState plus monitor status, lets the base evaluate it and
		/// adds a_addFlags. Pickup capability is removed without pickup flags; with call control
		/// out of service all InAllCases bits are cleared, a_addFlags restored and
		/// CallControlOutOfService set. The call control feature is re-announced whenever a
		/// CriticalError bit changes, and otherwise only on request with a password authentication.
		/// </summary>
		internal    void    UpdateLineState( enumLineStates a_addFlags = enumLineStates.None, bool a_updateCallControlState = false )
		{
			var     lineState   = SimpleState;
			if( m_monitorRoot.State.IsConnected() )
				lineState  |= Line.LineState.MonitorActive;
			else
		        lineState  |= Line.LineState.MonitorFailed;

		    var     oldLS = StateObject.State;

			var     newLS   = base.EvaluateStateDefault( lineState ) | a_addFlags;
			if( Properties[Prop.LinePickupFlags].GetValue<enumLinePickupFlags>() == enumLinePickupFlags.None )
				newLS      &= ~enumLineStates.Capability_Pickup;

			if( m_callControlOutOfService )
			{
				newLS	   &= ~enumLineStates.InAllCases;
				newLS      |= a_addFlags;
				newLS	   |= enumLineStates.CallControlOutOfService;
			}

		    // Example: if the old state had no CriticalError bit and the new one gains one, the
		    // feature is fired even when the caller passed false.
		    if( ((oldLS ^ newLS) & enumLineStates.CriticalError) != 0 )
				a_updateCallControlState	= true;
			else if( Authentication?.IsPasswordUsed != true )
				a_updateCallControlState	= false;


            if( a_updateCallControlState )
                BeginStateChange();
            try
            {
                FireOnLineState( newLS );

                if( a_updateCallControlState )
                {
				    // Any CriticalError bit reports call control Enabled, with BSUserId and, when
				    // the manager is enabled, the authorization flags as option data.
				    if( (newLS & enumLineStates.CriticalError) != 0 )
				    {
					    IOptionData	data	= new OptionDataClass();
					    data.SetRootString( "BSUserId", BSUserId );
					    if( Pbx.BSAuthenticationManager.Enabled )
					    {
						    data.SetRootString( "BSUserUnauthorized", (Authentication?.IsUnauthorized==true).ToString() );
						    data.SetRootString( "BSUserLocked", (Authentication?.IsLocked==true).ToString() );
					    }

					    FireOnLineFeature( enumFeatures.CallControl, enumFeatureStates.Enabled, data.String );
				    }
				    else
					    FireOnLineFeature( enumFeatures.CallControl, enumFeatureStates.Disabled );
                }
            }
            finally
            {
                if( a_updateCallControlState )
                    EndStateChange( true );
            }
		}

		/// <summary>
		/// Marks an id so call events for it never create a call object; blank ids are ignored.
		/// </summary>
		internal    void    AddHiddenCall( string a_callId )
		{
			if( string.IsNullOrWhiteSpace(a_callId) )
				return;

			lock( m_hiddenCalls )
				m_hiddenCalls.Add( a_callId );
		}

		internal    void    RemoveHiddenCall( string a_callId )
		{
			if( string.IsNullOrWhiteSpace(a_callId) )
				return;

			lock( m_hiddenCalls )
				m_hiddenCalls.Remove( a_callId );
		}

		/// <summary>
		/// Blank ids are never treated as hidden.
		/// </summary>
		internal    bool    IsHiddenCall( string a_callId )
		{
			if( string.IsNullOrWhiteSpace(a_callId) )
				return	false;

			lock( m_hiddenCalls )
				return	m_hiddenCalls.Contains( a_callId );
		}
	}
}
