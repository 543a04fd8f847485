using System;
using System.Collections.Generic;

using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;

namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
// The session enums are built from SoftPhoneXmlLibEnums.cs (the session manager needs its Unknown and end causes);
// this older copy of them stays out of the build.
#if INTERNAL_API_OLD_ENUMS
    /// <summary>
    /// Defines the state of a InternalSessionManager service.
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// The service is up and working.
        /// </summary>
        InService,

        /// <summary>
        /// The service is not working.
        /// </summary>
        OutOfService,
    }

    /// <summary>
    /// Defines the state of a InternalSessionManager's session.
    /// </summary>
    public enum SessionEventType
    {
        /// <summary>
        /// The session was successfully connecting to the internal channel.
        /// </summary>
        Connecting,

        /// <summary>
        /// The session was successfully connected to the internal channel.
        /// </summary>
        Connected,

        /// <summary>
        /// The session was successfully updated.
        /// </summary>
        Update,

        /// <summary>
        /// The sessioo was connected down. May be a error or not.
        /// </summary>
        Disconnected,

        /// <summary>
        /// Failed to create the session (connection).
        /// </summary>
        Failed,
    }

    /// <summary>
    /// Describes the reason why the connection/session is terminated (not active) or a request was terminated;
    /// For session updates, this means that the specified attribute was unknown or had an invalid values, and were therefore ignored or not updated.
    /// </summary>
    public enum SessionEndCause
    {
        /// <summary>
        /// User invoked remote functionality to place call on hold. Our services do not support this feature.
        /// </summary>
        Hold,
        /// <summary>
        /// Communications Center controller has requested partition membership be released.
        /// </summary>
        Released,
        /// <summary>
        /// Network error.
        /// </summary>
        NetworkError,
        /// <summary>
        /// Communications Center session terminated by user action, that is CC_EndSession was invoked.
        /// </summary>
        EndSession,
        /// <summary>
        /// Unknown reason.
        /// </summary>
        Unknown,
    };
#endif
}


namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    /// <summary>
    /// The base class for event ServiceStateChanged.
    /// </summary>
    public class ServiceEventArgs : EventArgs
    {
        /// <summary>
        /// The state of a Session (<see cref="ServiceState"/>).
        /// </summary>
        public ServiceState State { get; private set; }

        /// <summary>
        /// The default constructor. Is marked as protected to prevent uncontrolled instance creation.
        /// </summary>
        protected ServiceEventArgs() { }

        /// <summary>
        /// Queue a service event by setting service state.
        /// </summary>
        /// <param name="a_state">The state of a internal session service.</param>
        public ServiceEventArgs(ServiceState a_state) 
        { 
            // State is assigned only here and has a private setter, so it is fixed for the event's
            // lifetime. InServiceEventArgs always passes InService and OutOfServiceEventArgs
            // always passes OutOfService. An instance built through the protected parameterless
            // constructor keeps the default of ServiceState, which is InService as its first
            // member.
            State = a_state; 
        }
    }
}



namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    /// <summary>
    /// The class used by event OnStateChanged to indicate that a session is good and active.
    /// </summary>
    public class InServiceEventArgs : ServiceEventArgs
    {
        /// <summary>
        /// Initilaize the structure to indicate that the service is in service.
        /// </summary>
        public InServiceEventArgs() : base(ServiceState.InService) { }
    }
}


namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    /// <summary>
    /// The class used by event OnStateChanged to indicate that a session is no longer active.
    /// </summary>
    public class OutOfServiceEventArgs : ServiceEventArgs
    {
        /// <summary>
        /// Message of why the service is no longer active.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// The default constructor. Is marked as private to prevent uncontrolled instance creation.
        /// </summary>
        private OutOfServiceEventArgs() { }

        /// <summary>
        /// Queue a service event by setting its state to OutOfService and add a message of why it is out of service.
        /// </summary>
        /// <param name="a_message">The message that describes why the service is no longer active.</param>
        public OutOfServiceEventArgs(string a_message) : base(ServiceState.OutOfService) { Message = a_message; }
    }
}





namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    /// <summary>
    /// The base class for event OnStateChanged.
    /// </summary>
    public class SessionEventArgs : EventArgs
    {
        /// <summary>
        /// The state of a Session (<see cref="SessionEventType"/>).
        /// </summary>
        public SessionEventType EventType { get; private set; }

        /// <summary>
        /// A GUID that identifies a connection? 00000000-0000-0000-0000-000000000000 states that no connection is created.
        /// </summary>
        public Guid ConnectionID { get; private set; }

        /// <summary>
        /// The internal channel to which the connection is linked.
        /// </summary>
        public string XMPP { get; private set; }
        
        /// <summary>
        /// The type of session traffic, as in incoming, outgoing or none.
        /// </summary>
        public SessionType Type { get; private set; }

         /// <summary>
        /// The UTC time stamp for when this event occurred/was generated. 
        /// Described as UTC since there is no field to describe the time zone.
        /// </summary>
        public DateTime UtcTimeStamp { get; private set; }

        /// <summary>
        /// The default constructor. Is marked as protected to prevent uncontrolled instance creation.
        /// </summary>
        protected SessionEventArgs() { }
       
        /// <summary>
        /// Constructor to create a session object.
        /// </summary>
        /// <param name="a_eventType">The event that we are going to elevate.</param>
        /// <param name="a_connectionID">The connection GUID. Is set to 00000000-0000-0000-0000-000000000000 in case no connection is established.</param>
        /// <param name="a_xmpp">The internal channel of this session.</param>
        /// <param name="a_type">The type of the session.</param>
        public SessionEventArgs(SessionEventType a_eventType, Guid a_connectionID, string a_xmpp, SessionType a_type)
        {
            // Every setter is private, so all values are set once here and never change
            // afterwards. A handler may keep or pass on the event without copying it. EventType is
            // taken as given, so the concrete subclass decides which type it carries.
            EventType = a_eventType;
            // Guid.Empty marks that no connection was established. The value is stored without a
            // check, so a caller must pass Guid.Empty explicitly in that case.
            ConnectionID = a_connectionID;
            // The channel is stored as given, so a null channel stays null.
            XMPP = a_xmpp;
            Type = a_type;
            // The timestamp is taken when the event object is built, not when a handler runs. A
            // handler invoked later or on another thread still sees the creation time. UTC is used
            // because no time zone is stored with it.
            UtcTimeStamp = DateTime.UtcNow;
        }
    }
}





namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    /// <summary>
    /// The event class used by event OnStateChanged to indicate that a session is connecting.
    /// </summary>
    public class ConnectingEventArgs : SessionEventArgs
    {
        /// <summary>
        /// The default constructor. Is marked as protected to prevent uncontrolled instance creation.
        /// </summary>
        protected ConnectingEventArgs() { }

        /// <summary>
        /// The session description (SDP) of the connection.
        /// </summary>
        public string SDP { get; private set; }

        /// <summary>
        /// Constructor where teh state is set as parameter.
        /// </summary>
        protected ConnectingEventArgs(SessionEventType a_state, Guid a_connectionID, string a_xmpp, string a_sdp, SessionType a_type)
            : base(a_state, a_connectionID, a_xmpp, a_type)
        {
            // The protected constructor lets ConnectedEventArgs and UpdateEventArgs share the SDP
            // field while setting their own event type. The public constructor always sets
            // Connecting. A null SDP is stored as null. Both subclasses derive from this class, so
            // a type test for ConnectingEventArgs also matches Connected and Update events. Check
            // EventType to tell them apart.
            SDP = a_sdp;
        }

        /// <summary>
        /// Constructor where the state is set as connecting.
        /// </summary>
        public ConnectingEventArgs(Guid a_connectionID, string a_xmpp, string a_sdp, SessionType a_type)
            : this(SessionEventType.Connecting, a_connectionID, a_xmpp, a_sdp, a_type)
        {
        }
    }

}




namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    /// <summary>
    /// The event class used by event OnStateChanged to indicate that a session is good and active.
    /// </summary>
    public class ConnectedEventArgs : ConnectingEventArgs
    {
        /// <summary>
        /// The default constructor. Is marked as private to prevent uncontrolled instance creation.
        /// </summary>
        private ConnectedEventArgs() { }

        /// <summary>
        /// Constructor where the event type is set to connected.
        /// </summary>
        public ConnectedEventArgs(Guid a_connectionID, String a_xmpp, String a_sdp, SessionType a_type) 
            : base(SessionEventType.Connected, a_connectionID, a_xmpp, a_sdp, a_type) 
            { }
    }
}





namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    /// <summary>
    /// The event used by event OnStateChanged to indicate that a session has been updated.
    /// </summary>
    public class UpdateEventArgs : ConnectingEventArgs
    {
        /// <summary>
        /// The transaction ID of the update.
        /// </summary>
        public Int64 TransactionID { get; private set; }

        /// <summary>
        /// The default constructor. Is marked as private to prevent uncontrolled instance creation.
        /// </summary>
        private UpdateEventArgs() { }

        /// <summary>
        /// Constructor that sets the transaction ID.
        /// </summary>
        public UpdateEventArgs(Guid a_connectionID, String a_xmpp, String a_sdp, Int64 a_transactionID, SessionType a_type) 
            : base(SessionEventType.Update, a_connectionID, a_xmpp, a_sdp, a_type) 
        {
            // EventType is always Update for this class. The transaction ID is stored without a
            // range check, so zero or negative values pass through.
            TransactionID = a_transactionID; 
        }
    }
}




namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    /// <summary>
    /// The event class used by event OnStateChanged to indicate that a session has been disconnected.
    /// </summary>
    public class DisconnectedEventArgs : SessionEventArgs
    {
        /// <summary>
        /// Get information about why the connection was destroyed.
        /// </summary>
        public SessionEndCause Cause { get; private set; }

        /// <summary>
        /// The default constructor. Is marked as protected to prevent uncontrolled instance creation.
        /// </summary>
        protected DisconnectedEventArgs() { }

        /// <summary>
        /// Constructor to set a cause as to why the connection was destroyed. The event type is set to disconnected. 
        /// </summary>
        public DisconnectedEventArgs(Guid a_connectionID, String a_xmpp, SessionType a_type, SessionEndCause a_cause) : 
            this(SessionEventType.Disconnected, a_connectionID, a_xmpp, a_type, a_cause) { }

        /// <summary>
        /// Constructor to set a cause as to why the connection was destroyed.
        /// </summary>
        protected DisconnectedEventArgs(SessionEventType a_state, Guid a_connectionID, String a_xmpp, SessionType a_type, SessionEndCause a_cause)
            : base(a_state, a_connectionID, a_xmpp, a_type)
        {
            // The public constructor always sets Disconnected. The protected one exists so
            // FailedEventArgs can carry a Cause with EventType Failed. A type test for
            // DisconnectedEventArgs therefore also matches failed sessions.
            Cause = a_cause;
        }
    }
}





namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    /// <summary>
    /// The event class used by event OnStateChanged to indicate that a session has failed.
    /// </summary>
    public class FailedEventArgs : DisconnectedEventArgs
    {
        /// <summary>
        /// The message to log.
        /// </summary>
        public String Message { get; private set; }

        /// <summary>
        /// The default constructor. Is marked as private to prevent uncontrolled instance creation.
        /// </summary>
        private FailedEventArgs() { }

        /// <summary>
        /// Constructor to set the why the connection failed and set the EventType to failed.
        /// </summary>
        public FailedEventArgs(Guid a_connectionID, String a_xmpp, SessionType a_type, SessionEndCause a_cause, String a_message) 
            : base(SessionEventType.Failed, a_connectionID, a_xmpp, a_type, a_cause) 
        { 
            // A null message becomes String.Empty, so Message is never null here and can be logged
            // without a check. OutOfServiceEventArgs.Message has no such substitution and may be
            // null.
            Message = a_message ?? String.Empty; 
        }
    }
}
