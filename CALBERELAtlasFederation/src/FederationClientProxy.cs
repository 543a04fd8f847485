/*
 * Per-connection server object that serves one client's federation contact-request calls and
 * pushes contact-request changes back to it. The connection layer calls OnInit first, which sets
 * the user and registers this proxy with FederationServices; OnDispose unregisters it under that
 * same user. Each contract method checks its arguments at once, then runs the FederationServices
 * call for the stored user on a task. FederationServices drives ContactRequestChanged to reach the
 * client through the callback wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Loader;

namespace CALBEREL.Atlas.Federation
{
   public class FederationClientProxy : IFederationClientContract, IATConnectionServerControlEvents
   {
      /// <summary>
      /// Stays Empty until OnInit succeeds, so every service call and the unregister in OnDispose
      /// use this value.
      /// </summary>
      private ATUri User { get; set; } = ATUri.Empty;

      private readonly IATConnectionClientControl ClientControl;

      private readonly ATCallbackContractWrapper<IFederationClientCallbackContract> Callback;

      public FederationClientProxy(IATConnectionClientControl a_clientControl, ATCallbackContractWrapper<IFederationClientCallbackContract> a_callback)
      {
         ClientControl = a_clientControl;
         Callback      = a_callback;
      }

      internal FederationModuleInfo Root { get; set; }

      #region IATConnectionServerControlEvents

      public bool OnInit(IATConnectionClientControl a_client)
      {
         // Returning false refuses the connection when the module is not running, and the proxy is
         // then never registered.
         if (Root.State != ATModuleState.RUNNING)
         {
            return false;
         }

         // The user must be set before registering, because FederationServices stores the proxy
         // under this URI.
         User = ATUri.FromUserGuid(ClientControl.User.UserGuid);

         FederationServices.Instance.RegisterClientProxy(User, this);

         return true;
      }

      public void OnDispose(IATConnectionClientControl a_client, ATClientDisconnectReason a_reason)
      {
         FederationServices.Instance.UnregisterClientProxy(User, this);
      }

      #endregion IATConnectionServerControlEvents

      #region IFederationClientContract

      public void Connect() {}

      public Task<Tuple<List<FederationContactRequest>, bool>> GetContactRequestsAsync(int a_maxCount, long a_maxId, FederationContactRequestState a_state)
      {
         // The state is a flag set; any value that includes DELETED is rejected before a task is
         // started, so the caller sees the exception directly.
         if ((a_state & FederationContactRequestState.DELETED) != 0)
         {
            throw new ArgumentException($"'{a_state}' is not valid for the state parameter.", nameof(a_state));
         }

         return Task.Factory.StartNew(() => FederationServices.Instance.GetContactRequests(User, a_maxCount, a_maxId, a_state));
      }

      public Task SetContactRequestsStateAsync(List<long> a_requestIds, FederationContactRequestState a_state)
      {
         // BitArray over the int value counts its set bits; exactly one must be set, so a combined
         // value such as 1|2 = 3, with two bits, is rejected.
         if(new BitArray(new[] { (int)a_state }).OfType<bool>().Count(x => x) != 1)
         {
            throw new ArgumentException($"'{a_state}' is not valid for the state parameter. Only one flag should be specified.", nameof(a_state));
         }

         // ALL is rejected by name as well, in addition to the one-bit check above.
         if (a_state == FederationContactRequestState.ALL)
         {
            throw new ArgumentException($"It is not allowed to set state to {a_state}", nameof(a_state));
         }

         return Task.Factory.StartNew(() => FederationServices.Instance.SetContactRequestsState(User, a_requestIds, a_state));
      }

      public Task UpdateContactRequestAsync(long a_requestId, FederationContactRequestState a_state, string a_senderName, string a_senderDN)
      {
         return Task.Factory.StartNew(() => FederationServices.Instance.UpdateContactRequest(User, a_requestId, a_state, a_senderName, a_senderDN));
      }

      public Task<int> GetNewContactRequestsCountAsync()
      {
         return Task.Factory.StartNew(() => FederationServices.Instance.GetNewContactRequestsCount(User));
      }

      #endregion IFederationClientContract

      #region IFederationClientCallbackContract

      internal void ContactRequestChanged(List<FederationContactRequest> a_requests)
      {
         try
         {
            // A disconnected client is skipped and only traced, so the callback is never called on
            // a closed channel.
            if (!ClientControl.IsConnected)
            {
               Log.Common.TRACE(() => $"ClientControl is not connected\r\nCurrent user: {User}\r\nRequests: {(a_requests != null ? String.Join(",", a_requests) : "null")}");
               return;
            }

            Callback.Interface.ContactRequestChanged(a_requests);
         }
         catch(Exception ex)
         {
            // Disposed or communication failures are logged as ERROR at HIGH level; any other
            // exception is logged as FATAL at LOW level, and none is rethrown.
            var isExpectedEx = ex is ObjectDisposedException || ex is CommunicationException;
            Log.Common.TRACE(() => $"Current user: {User}\r\nRequests: {(a_requests != null ? String.Join(",", a_requests) : "null")}\r\nException: {ex}", isExpectedEx ? ATLogEventType.ERROR : ATLogEventType.FATAL, isExpectedEx ? ATLogLevel.HIGH : ATLogLevel.LOW);
         }
      }

      #endregion IFederationClientCallbackContract
   }
}
