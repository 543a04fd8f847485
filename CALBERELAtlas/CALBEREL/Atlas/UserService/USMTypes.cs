using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.UserService
{
    public enum USMDataType
    {
        PresenceState,
        TelephoneState
    }

    [Flags]
    public enum USMPresenceState
    {
        None = 0,
        ClientFlag = 1
    }

    [Flags]
    public enum USMDataTelephoneState
    {
        None = 0,
        LineInUseFlag = 1
    }

    [Flags]
    public enum USMUserStatusFlags
    {
        None = 0,
        FederationPartner = 1
    }

    public enum USMOneUserSearchType
    {
        XmppAccount
    }

    /// <summary>A user's presence as the user service holds it.</summary>
    public class USMDataPresenceState
    {
        public ATGuid StateGuid { get; set; }
        public USMPresenceState StateFlag { get; set; }
    }

    /// <summary>A subscription of one user (observing) to data of others (observed).</summary>
    public class USMSubscription
    {
        public USMSubscription(ATGuid a_observed, USMDataType[] a_data, ATGuid a_observing, bool a_sendInitialState)
        {
            ObservedUser = new List<ATGuid> { a_observed };
            Data = a_data;
            ObservingUser = a_observing;
            SendInitialState = a_sendInitialState;
        }

        public List<ATGuid> ObservedUser { get; }
        public USMDataType[] Data { get; }
        public ATGuid ObservingUser { get; }
        public bool SendInitialState { get; }
    }

    public class DataChangedEventArgs : EventArgs
    {
        public DataChangedEventArgs(ATGuid a_observedUser, IEnumerable<ulong> a_subscriptionIds)
        {
            ObservedUser = a_observedUser;
            SubscriptionIDs = new List<ulong>(a_subscriptionIds);
        }

        public ATGuid ObservedUser { get; }
        public List<ulong> SubscriptionIDs { get; }
    }

    /// <summary>The user service's event proxy: register subscriptions, read their data, hear of changes.</summary>
    public interface IUSMEventProxy
    {
        event EventHandler<DataChangedEventArgs> DataChanged;
        /// <summary>The new subscription's id; 0 when it could not be registered.</summary>
        ulong Register(USMSubscription a_subscription);
        void Unregister(ulong a_subscriptionId);
        /// <summary>The subscription's current data: an ArrayList of USMDataPresenceState / USMDataTelephoneState.</summary>
        object GetData(ulong a_subscriptionId);
    }

    public class USMUserInfo
    {
        public USMUserStatusFlags UserStatus { get; set; }
        public ATUri XmppAccount { get; set; }
    }
}

namespace CALBEREL.Atlas.UserService.Search
{
    public interface IUSMUserSearchService
    {
        USMUserInfo FindOneUserInfo(ATUri[] a_uris, USMOneUserSearchType a_type);
    }
}
