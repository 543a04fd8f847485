/*
 * An ERROR event that records in Funktion which EnumFunction the error concerns, alongside the
 * base tag and message.
 */
namespace CALBEREL.Atlas.SipB2Bua.Events {
    public class ErrorEventArgs : B2BuaEventArgs {

        public EnumFunction Funktion { get; private set; }

        public ErrorEventArgs(object a_sender, EnumFunction a_function, object a_tag = null, string a_message = "") : base(a_sender, EnumEventArgsType.ERROR, a_tag, a_message) {

            Funktion = a_function;
        }
    }

}
