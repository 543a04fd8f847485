/*
 * Connects federation code to the user service module. Register creates a module subscription
 * under the system token and keeps one subscription object per returned id. The single DataChanged
 * handler, hooked in by AttachUserServiceProxy, routes each change to the callback of every
 * subscription id it names. UnRegister removes both the module subscription and the local entry.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using CALBEREL.AtPhone.SDK.CltCommon.Bl;
using CALBEREL.Atlas.UserService;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.ATData.AtlasJson;

using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Log;
using System.Collections.Generic;

namespace CALBEREL.Atlas.Federation
{
  internal class UserServiceSubscription
  {
    
    /// <summary>
    /// The id must be non-zero, the value Register treats as failure, and the callback must be
    /// present; otherwise an ArgumentException is thrown.
    /// </summary>
    internal UserServiceSubscription(ulong a_id, Action<DataChangedEventArgs>  a_onDataChangedFunc)
    {
      if (a_id == 0)
        throw new ArgumentException("a_id Kann nicht NULL sein");
      this.Id = a_id;
      m_onDataChangedFunc = a_onDataChangedFunc ?? throw new ArgumentException("a_onDataChangedFunc Kann nicht NULL sein");
    }
    public ulong Id { get; }

    internal void OnDataChanged(DataChangedEventArgs a_args)
    {
      m_onDataChangedFunc(a_args);
    }
    /// <summary>
    /// Asks the module for the current data of this subscription id instead of keeping a copy.
    /// </summary>
    internal object GetActualState()
    {
      return FederationManagerServices.USMEventProxy.GetData(this.Id);
    }
    private readonly Action<DataChangedEventArgs> m_onDataChangedFunc;

  }

  internal class UserServiceRegistrar
  {
    private readonly object m_async = new object();
    private bool m_isAttached;
    private readonly ConcurrentDictionary<ulong, UserServiceSubscription> m_idsToUserServiceSubscription = new ConcurrentDictionary <ulong, UserServiceSubscription>();
    public void AttachUserServiceProxy()
    {
      lock (m_async)
      {
        // A second attach returns early, so the handler is never added twice.
        if (m_isAttached)
          return;

        m_isAttached = true;
        FederationManagerServices.USMEventProxy.DataChanged += OnDataChanged;
      }
      Log.Common.TRACE("UserServiceRegistrar attached to UserServiceModule.DataChanged event");
    }

    public void DetachUserServiceProxy()
    {
      lock (m_async)
      {
        m_isAttached = false;
        // Removal also works when not attached, because removing an absent delegate from an event
        // does nothing.
        FederationManagerServices.USMEventProxy.DataChanged -= OnDataChanged;
      }
      Log.Common.TRACE("UserServiceRegistrar detached from UserServiceModule.DataChanged event");
    }

    private void OnDataChanged(object a_sender, DataChangedEventArgs a_args)
    {
      try
      {
        Log.Common.TRACE(() => $"New OnDataChanged for {a_args.ObservedUser}.");

        foreach (ulong subscriptionId in a_args.SubscriptionIDs)
        {
          if (m_idsToUserServiceSubscription.TryGetValue(subscriptionId, out UserServiceSubscription l_subscription))
          {
            // Locking the subscription object serializes callbacks for one subscription when
            // events arrive on several threads.
            lock (l_subscription)
            {
              l_subscription.OnDataChanged(a_args);
              
            }
          }
          else
          {
            Log.Common.INFO(() => $"No subscription could be found for {subscriptionId} when attempting to send a changed state notification.");
          }
        }
      }
      catch (Exception exc)
      {
        // Exceptions are logged and not passed to the event source; ids after the one that failed
        // get no callback for this event.
        Log.Common.ERROR(() => $"Exception in OnDataChanged{Environment.NewLine}Exception: {exc}");
      }
    }

    internal UserServiceSubscription Register(USMSubscription a_usmSubscription, Action<DataChangedEventArgs>  a_onDataChangedAction)
    {
      // The system token covers the module calls and is popped in finally, also on the early
      // return.
      ATAuthenticationServices.PushSystemToken();
      try
      {
        var subscriptionId = FederationManagerServices.USMEventProxy.Register(a_usmSubscription);
        // A zero id means the module did not register, so no local entry is made and null is
        // returned.
        if (subscriptionId == 0)
        {
          return null;
        }

        Log.Presence.LOG_DEBUGHIGH($"{nameof(UserServiceRegistrar)}.{nameof(Register)}", $"Registered {a_usmSubscription.Data} for {a_usmSubscription.ObservingUser} of {a_usmSubscription.ObservedUser}");

        var userServiceSubscription = new UserServiceSubscription(subscriptionId,a_onDataChangedAction);
        // On a duplicate id the earlier entry stays in the map and keeps receiving notifications;
        // the new object is still returned.
        if (!m_idsToUserServiceSubscription.TryAdd(subscriptionId, userServiceSubscription))
        {
          Log.Common.TRACE(() => $"{a_usmSubscription.ObservingUser}: Already registered to {a_usmSubscription.ObservedUser?.FirstOrDefault()}.");
        }

        return userServiceSubscription;
      }
      finally
      {
        ATAuthenticationServices.PopAuthenticationToken();
      }
    }

    internal void UnRegister(ulong a_subscriptionId)
    {
      // Zero is never a registered id, so nothing is sent to the module.
      if (a_subscriptionId == 0)
      {
        return;
      }


      ATAuthenticationServices.PushSystemToken();
      try
      {
        FederationManagerServices.USMEventProxy?.Unregister(a_subscriptionId);
        if (m_idsToUserServiceSubscription.TryRemove(a_subscriptionId, out UserServiceSubscription _))
        {
          Log.Common.TRACE(() => $"Unregistered in user service module for {a_subscriptionId}.");
        }
      }
      catch(Exception exc)
      {
        // Failures are logged, not thrown; if the module call throws, the local entry stays in the
        // map.
        Log.Common.ERROR(() => $"Exception in UnRegister {Environment.NewLine}Exception: {exc}");
      }
      finally
      {
        ATAuthenticationServices.PopAuthenticationToken();
      }
    }

    public static readonly UserServiceRegistrar Instance = new UserServiceRegistrar();
  }
}
