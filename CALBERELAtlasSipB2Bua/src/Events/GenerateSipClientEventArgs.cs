/*
 * Results of creating and deleting a SipClient, both raised as B2BuaEventArgs.
 * GenerateSipClientEventArgs carries a flag plus the client, and DeleteSipClientEventArgs carries
 * only a flag.
 */
using CALBEREL.Atlas.SipB2Bua.Client;


namespace CALBEREL.Atlas.SipB2Bua.Events {
	public class GenerateSipClientEventArgs : B2BuaEventArgs {

		public bool Generated { get; private set; }
		public SipClient Client { get; private set; }

		public GenerateSipClientEventArgs(object a_sender,bool a_generated,SipClient a_client,object a_tag = null,string a_message = "") : base(a_sender, EnumEventArgsType.GENERATE, a_tag, a_message) {

			Generated = a_generated;
			// Nothing ties Client to Generated; the constructor stores whatever is passed.
			Client = a_client;
		}

	}

	public class DeleteSipClientEventArgs : B2BuaEventArgs {

		public bool Deleted { get; private set; }

		public DeleteSipClientEventArgs(object a_sender, bool a_deleted, object a_tag = null, string a_message = "") : base(a_sender, EnumEventArgsType.DELETE, a_tag, a_message) {

			Deleted = a_deleted;
		}

	}


}
