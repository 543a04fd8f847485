using System;
using Unity;
using Unity.Resolution;

namespace CALBEREL.Atlas.Connection
{
    public enum ATClientDisconnectReason
    {
        ClientClosed,
        ConnectionLost,
        ServerShutdown
    }

    /// <summary>The connected client as the server sees it.</summary>
    public interface IATConnectionClientControl
    {
        IATConnectedUser User { get; }
        bool IsConnected { get; }
    }

    public interface IATConnectedUser
    {
        ATGuid UserGuid { get; }
    }

    /// <summary>Implemented by a server-side contract object that wants to know when its client comes and goes.</summary>
    public interface IATConnectionServerControlEvents
    {
        bool OnInit(IATConnectionClientControl a_client);
        void OnDispose(IATConnectionClientControl a_client, ATClientDisconnectReason a_reason);
    }

    /// <summary>A client's callback contract, held by the server object that calls it.</summary>
    public class ATCallbackContractWrapper<T> where T : class
    {
        public ATCallbackContractWrapper(T a_interface) { Interface = a_interface; }

        public T Interface { get; }
    }

    /// <summary>A server contract resolved from the object factory's container.</summary>
    public class ATContractWrapper<T> where T : class
    {
        protected ATContractWrapper(T a_interface) { Interface = a_interface; }

        public T Interface { get; }

        public bool IsConnected => Interface != null;

        public bool AutoThrowInterfaceError { get; set; }

        public static ATContractWrapper<T> Create(IUnityContainer a_objects)
        {
            return new ATContractWrapper<T>(a_objects.IsRegistered<T>() ? a_objects.Resolve<T>() : null);
        }
    }

    /// <summary>A server contract with a callback contract: the callback is handed to the resolved object.</summary>
    public class ATContractWrapper<T, TCallback> : ATContractWrapper<T> where T : class where TCallback : class
    {
        private ATContractWrapper(T a_interface) : base(a_interface) { }

        public event EventHandler<ATEventArg<bool>> OnConnected;
        public event EventHandler<ATEventArg<string>> OnDisconnected;

        public static ATContractWrapper<T, TCallback> Create(IUnityContainer a_objects, TCallback a_callback)
        {
            T service = a_objects.IsRegistered<T>()
                ? a_objects.Resolve<T>(new DependencyOverride<TCallback>(a_callback),
                    new DependencyOverride<ATCallbackContractWrapper<TCallback>>(new ATCallbackContractWrapper<TCallback>(a_callback)))
                : null;
            return new ATContractWrapper<T, TCallback>(service);
        }
    }
}
