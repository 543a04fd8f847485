/*
 * Base payload for the B2BUA's own events: an event type, a sender, an optional tag object and a
 * message, all read-only after construction.
 */
using System;



namespace CALBEREL.Atlas.SipB2Bua.Events {

    public class B2BuaEventArgs : EventArgs {


        public EnumEventArgsType Type { get; private set; }
        public string Message { get; private set; }
        public object Sender { get; private set; }
        public object Tag { get; private set; }


        public B2BuaEventArgs(object a_sender, EnumEventArgsType a_type, object a_tag = null, string a_message = "") {

            Type = a_type;
            Sender = a_sender;
            // A null message becomes empty, so Message and ToString never yield null here.
            Message = a_message != null ? a_message : "";
            Tag = a_tag;

        }


        public override string ToString() {
            return string.Format("Type:{0} Message:{1}", Type, Message);
        }

    }

}
