/*
 * Declares the federation module's shared types: contact requests from partner users and their
 * states, and the FederationContactRequest table layout. It also covers local users' subscriptions
 * to partner users' presence, the event args that deliver new data, and the contracts between
 * client, configuration pages and server. FederationSrvDefines feeds FederationContactRequest's
 * field names and SQL types into the column and index descriptions that
 * ATMSSQLDataServices.CreateDatabaseTable takes. Request objects never change; a state change
 * produces a new object through Update.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CALBEREL.Atlas.Data.MSSQL;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.UserPresence;
using CALBEREL.Atlas.Visualization.Config;

namespace CALBEREL.Atlas.Federation
{
    /// <summary>
    /// State of a contact request. A new request arrives as NewIncoming (the same value as NotificationReceived:
    /// the user has been told of it); Deleted (DELETED) removes it.
    /// </summary>
    [Flags]
    public enum FederationContactRequestState
    {
        /// <summary>
        /// The values are bits, so a filter can combine states. ALL is 7 (NewIncoming 1, Accepted
        /// 2, Declined 4) and leaves out Deleted, which is 8.
        /// </summary>
        None = 0,
        NewIncoming = 1,
        /// <summary>
        /// An alias with the same value 1 as NewIncoming, so the two cannot be told apart at run
        /// time.
        /// </summary>
        NotificationReceived = NewIncoming,
        Accepted = 2,
        Declined = 4,
        ALL = NewIncoming | Accepted | Declined,
        Deleted = 8,
        DELETED = Deleted
    }

    /// <summary>A partner user's request to see a local user's presence (a row of table FederationContactRequest).</summary>
    [Serializable]
    public class FederationContactRequest
    {
        /// <summary>
        /// These names serve both as the column names in FederationSrvDefines and as the request's
        /// field names, so renaming one changes the table schema.
        /// </summary>
        public const string TableName = "FederationContactRequest";
        public const string FieldName_Id = "Id";
        public const string FieldName_SenderId = "SenderId";
        public const string FieldName_SenderName = "SenderName";
        public const string FieldName_SenderDN = "SenderDN";
        public const string FieldName_ReceiverId = "ReceiverId";
        public const string FieldName_State = "State";
        public const string FieldName_FirstAttempt = "FirstAttempt";
        public const string FieldName_LastAttempt = "LastAttempt";

        /// <summary>
        /// All properties are get-only. A state change goes through Update, which keeps every other
        /// value, including Id and both attempt times.
        /// </summary>
        public FederationContactRequest(long a_id, ATUri a_senderId, string a_senderName, string a_senderDN, ATUri a_receiverId,
            FederationContactRequestState a_state, DateTime a_firstAttempt, DateTime a_lastAttempt)
        {
            Id = a_id;
            SenderId = a_senderId;
            SenderName = a_senderName;
            SenderDN = a_senderDN;
            ReceiverId = a_receiverId;
            State = a_state;
            FirstAttempt = a_firstAttempt;
            LastAttempt = a_lastAttempt;
        }

        public long Id { get; }
        public ATUri SenderId { get; }
        public string SenderName { get; }
        public string SenderDN { get; }
        public ATUri ReceiverId { get; }
        public FederationContactRequestState State { get; }
        public DateTime FirstAttempt { get; }
        public DateTime LastAttempt { get; }

        /// <summary>A copy of a_request in a_state.</summary>
        public static FederationContactRequest Update(FederationContactRequest a_request, FederationContactRequestState a_state) =>
            new FederationContactRequest(a_request.Id, a_request.SenderId, a_request.SenderName, a_request.SenderDN, a_request.ReceiverId,
                a_state, a_request.FirstAttempt, a_request.LastAttempt);

        /// <summary>
        /// Prints id, sender, receiver and state, in that order, for traces.
        /// </summary>
        public override string ToString() => $"{Id}: {SenderId} -> {ReceiverId} {State}";
    }

    /// <summary>Columns and indexes of a table the module keeps.</summary>
    public class FederationTableInfo
    {
        public List<ATMSSQLColumnInfo> ColumnInfos { get; } = new List<ATMSSQLColumnInfo>();
        public List<ATMSSQLIndexInfo> IndexInfos { get; } = new List<ATMSSQLIndexInfo>();
    }

    public static class FederationSrvDefines
    {
        /// <summary>
        /// Built once when the class is first used. The lists it holds are shared and mutable, so
        /// adding to them changes the layout for every caller.
        /// </summary>
        public static FederationTableInfo FederationContactRequestTableInfo { get; } = CreateContactRequestTableInfo();

        private static FederationTableInfo CreateContactRequestTableInfo()
        {
            var info = new FederationTableInfo();
            // Id is an identity primary key, so the database assigns it, starting at 1 and rising
            // by 1.
            info.ColumnInfos.Add(new ATMSSQLColumnInfo(FederationContactRequest.FieldName_Id, "bigint IDENTITY(1,1) NOT NULL PRIMARY KEY"));
            info.ColumnInfos.Add(new ATMSSQLColumnInfo(FederationContactRequest.FieldName_SenderId, "nvarchar(512) NOT NULL"));
            info.ColumnInfos.Add(new ATMSSQLColumnInfo(FederationContactRequest.FieldName_SenderName, "nvarchar(512) NULL"));
            info.ColumnInfos.Add(new ATMSSQLColumnInfo(FederationContactRequest.FieldName_SenderDN, "nvarchar(512) NULL"));
            info.ColumnInfos.Add(new ATMSSQLColumnInfo(FederationContactRequest.FieldName_ReceiverId, "nvarchar(512) NOT NULL"));
            // State stores the FederationContactRequestState as its int value.
            info.ColumnInfos.Add(new ATMSSQLColumnInfo(FederationContactRequest.FieldName_State, "int NOT NULL"));
            info.ColumnInfos.Add(new ATMSSQLColumnInfo(FederationContactRequest.FieldName_FirstAttempt, "datetime NOT NULL"));
            info.ColumnInfos.Add(new ATMSSQLColumnInfo(FederationContactRequest.FieldName_LastAttempt, "datetime NOT NULL"));
            // Unique over ReceiverId and SenderId, so the table holds at most one request per
            // sender for each receiver; a second insert of the same pair fails.
            info.IndexInfos.Add(new ATMSSQLIndexInfo("IX_FederationContactRequest_Receiver_Sender", true,
                FederationContactRequest.FieldName_ReceiverId, FederationContactRequest.FieldName_SenderId));
            return info;
        }
    }

    /// <summary>The client export's defines.</summary>
    public static class FederationCltDefines
    {
        /// <summary>Called to make sure the client export is loaded with the module.</summary>
        public static void OnlyToLoadThisAssembly() { }
    }

    /// <summary>
    /// Presence is the only kind of data a subscription can ask for.
    /// </summary>
    public enum FederationSubscriptionDataType
    {
        Presence
    }

    /// <summary>A local user's (observing) subscription to data of a partner user (observed).</summary>
    [Serializable]
    public class FederationSubscription
    {
        /// <summary>
        /// The DataType array is kept as given, not copied.
        /// </summary>
        public FederationSubscription(ATUri a_observedUser, FederationSubscriptionDataType[] a_dataType, ATGuid a_observingUser)
        {
            ObservedUser = a_observedUser;
            DataType = a_dataType;
            ObservingUser = a_observingUser;
        }

        public ATUri ObservedUser { get; }
        public FederationSubscriptionDataType[] DataType { get; }
        public ATGuid ObservingUser { get; }
    }

    /// <summary>A partner user's presence: the appointment the server shows, and the name the partner sent.</summary>
    [Serializable]
    public class FederationDataPresenceState
    {
        public FederationDataPresenceState(AUPAppointmentInfo a_appointment, string a_displayName)
        {
            Appointment = a_appointment;
            DisplayName = a_displayName;
        }

        public AUPAppointmentInfo Appointment { get; }
        public string DisplayName { get; }
    }

    /// <summary>New data for the subscriptions of SubscriptionIds.</summary>
    public class OnDataChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The subscription ids are copied into a new list, so later changes to the caller's
        /// sequence do not reach handlers; a null sequence throws.
        /// </summary>
        public OnDataChangedEventArgs(ATUri a_observedUser, IEnumerable<ulong> a_subscriptionIds, object a_data)
        {
            ObservedUser = a_observedUser;
            SubscriptionIds = new List<ulong>(a_subscriptionIds);
            Data = a_data;
        }

        public ATUri ObservedUser { get; }
        public List<ulong> SubscriptionIds { get; }
        public object Data { get; }
    }

    /// <summary>A federation template (functions granted to the users it is assigned to).</summary>
    [Serializable]
    public class ATFederationTemplate
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public ATGuid GuidTemplateContainer { get; set; }
    }

    /// <summary>The client's contract of contact requests.</summary>
    public interface IFederationClientContract
    {
        void Connect();
        Task<Tuple<List<FederationContactRequest>, bool>> GetContactRequestsAsync(int a_maxCount, long a_maxId, FederationContactRequestState a_state);
        Task SetContactRequestsStateAsync(List<long> a_requestIds, FederationContactRequestState a_state);
        /// <summary>
        /// Unlike SetContactRequestsStateAsync, this call also sets the sender's name and DN, for a
        /// single request.
        /// </summary>
        Task UpdateContactRequestAsync(long a_requestId, FederationContactRequestState a_state, string a_senderName, string a_senderDN);
        Task<int> GetNewContactRequestsCountAsync();
    }

    public interface IFederationClientCallbackContract
    {
        void ContactRequestChanged(List<FederationContactRequest> a_requests);
    }

    /// <summary>The federation settings as the configuration pages use them.</summary>
    public interface IFederationSettingsManager
    {
        Tuple<int, string, List<ATResourceString>> State { get; }
        CFGFederationSettings Load();
        void Save(CFGFederationSettings a_settings);
        (bool, ATResourceString) ValidateCertificate(CFGFederationSettings a_settings);
        (bool, ATResourceString) ValidateLocalEndpoint(string a_ipAddress, int a_port);
        void StartChangingDomain();
        void FinishChangingDomain();
        bool IsActivated();
    }

    public interface IFederationTemplateManager
    {
        ATGuid SaveTemplate(ATFederationTemplate a_template);
    }
}

namespace CALBEREL.Atlas.Federation.FederationEvent
{
    /// <summary>The module's event proxy for the user service: subscriptions of local users to partner users' data.</summary>
    public interface IFederationEventProxy
    {
        /// <summary>
        /// Raised with the observed user, the ids of the subscriptions the new data is for, and the
        /// data itself.
        /// </summary>
        event EventHandler<OnDataChangedEventArgs> OnDataChanged;
        /// <summary>
        /// Register returns a ulong id; Unregister and GetSubscription take that id, and
        /// OnDataChanged reports it in SubscriptionIds.
        /// </summary>
        ulong Register(FederationSubscription a_data);
        void Unregister(ulong a_subscriptionId);
        FederationSubscription GetSubscription(ulong a_subscriptionId);
    }
}

namespace CALBEREL.Atlas.Federation.FederationSrv.Contract
{
    /// <summary>
    /// An empty class whose only job is to make this namespace exist for code that imports it.
    /// </summary>
    internal static class NamespaceMarker { }
}
