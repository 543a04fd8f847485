/*
 * A STATUS event carrying two separate flags, whether the connection is up and whether it is
 * started, with an optional message and no tag.
 */
namespace CALBEREL.Atlas.SipB2Bua.Events {
    public class ConnectionStateEventArgs : B2BuaEventArgs {

        public bool IsUp { get; private set; }
        public bool IsStarted { get; private set; }

        public ConnectionStateEventArgs(object a_sender, bool a_isUp, bool a_isStartded, string a_message = "") : base(a_sender, EnumEventArgsType.STATUS, null, a_message) {

            IsUp = a_isUp;
            IsStarted = a_isStartded;
        }
    }

}
