using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Extensions
{
    /// <summary>
    /// Class to add or change functionality to the <see cref="SIPResponse"/> type.
    /// </summary>
    internal static class ExtensionsSIPResponse
    {
        /// <param name="a_logBody">whether the body of the SIP Response shall be included or not.</param>
        public static string ToString(this SIPResponse a_sipResponse, bool a_logBody)
        {
            string l_text = a_sipResponse.ToString();

            if (!a_logBody)
            {
                // The body is taken to be the last ContentLength characters of the text and is cut
                // off.
                l_text = l_text.Substring(0, l_text.Length - a_sipResponse.Header.ContentLength);
            }

            return l_text;
        }
    }
}
