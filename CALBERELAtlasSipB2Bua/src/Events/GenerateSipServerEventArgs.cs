/*
 * Server-side counterparts of the client generate and delete events, plus START and STOP events.
 * Each carries one boolean flag, and the generate event also carries the SipServer. The GENERATE
 * and DELETE type values are shared with the client classes, so a listener must check the concrete
 * class to tell a client event from a server event.
 */
using CALBEREL.Atlas.SipB2Bua.Server;


namespace CALBEREL.Atlas.SipB2Bua.Events {
    public class GenerateSipServerEventArgs : B2BuaEventArgs {

        public bool Generated { get; private set; }
        public SipServer Server { get; private set; }

        public GenerateSipServerEventArgs(object a_sender,bool a_generated,SipServer a_server,object a_tag = null,string a_message = "") : base(a_sender, EnumEventArgsType.GENERATE, a_tag, a_message) {

            Generated = a_generated;
            Server = a_server;
        }

    }

    public class DeleteSipServerEventArgs : B2BuaEventArgs {


        public bool Deleted { get; private set; }

        public DeleteSipServerEventArgs(object a_sender, bool a_deleted, object a_tag = null, string a_message = "") : base(a_sender, EnumEventArgsType.DELETE, a_tag, a_message) {

            Deleted = a_deleted;

        }

    }

    /// <summary>
    /// Started here, and Stopped below, hold the flag exactly as passed; tag and message go to the
    /// base class.
    /// </summary>
    public class StartEventArgs : B2BuaEventArgs {


        public bool Started { get; private set; }

        public StartEventArgs(object a_sender, bool a_started, object a_tag = null, string a_message = "") : base(a_sender, EnumEventArgsType.START, a_tag, a_message) {

            Started = a_started;
        }


    }
    public class StopEventArgs : B2BuaEventArgs {


        public bool Stopped { get; private set; }

        public StopEventArgs(object a_sender, bool a_stopped, object a_tag = null, string a_message = "") : base(a_sender, EnumEventArgsType.STOP, a_tag, a_message) {

            Stopped = a_stopped;
        }

    }
}
