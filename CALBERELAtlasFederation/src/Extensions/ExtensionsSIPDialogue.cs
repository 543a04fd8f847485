using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Extensions
{
    /// <summary>
    /// Class to add or change functionality to the <see cref="SIPDialogue"/> type.
    /// </summary>
    internal static class ExtensionsSIPDialogue
    {
        /// <returns>
        /// Returns the remote target endpoint of the dialogue, taken from the top route if a route set exists, else from the remote target.
        /// </returns>
        public static SIPEndPoint GetRemoteTargetEndpoint(this SIPDialogue a_dialogue)
        {
            // A null dialogue yields null.
            if (a_dialogue == null) return null;
            // With a route set, the top route is the next hop, not the remote target.
            var l_sipUri = a_dialogue.RouteSet is null ? a_dialogue.RemoteTarget : a_dialogue.RouteSet.TopRoute.URI;
            return l_sipUri.ToSIPEndPoint();
        }
    }
}
