/*
 * Formats a static federation route as one line for the settings log. Also defines the fixed
 * xsi:type value used for an aggregate enhanced-presence state.
 */
using CALBEREL.Atlas.Visualization.Config;

namespace CALBEREL.Atlas.Federation
{
    internal static class ExtensionsCFGEndPoint
    {
        /// <summary>One static route for the settings log.</summary>
        public static string GetLogMessage(CFGEndPoint a_endPoint)
        {
            // Null strings appear as empty text between the quotes; a null endpoint throws.
            return string.Format("ID: '{0}' - Host: '{1}' - Address: '{2}' - Port: '{3}' - Protocol: '{4}' - Active: '{5}' - Remarks: '{6}'",
                a_endPoint.ID, a_endPoint.RemoteHostName, a_endPoint.RemoteHostAddress, a_endPoint.RemoteHostPort, a_endPoint.RemoteHostProtocol, a_endPoint.IsActive, a_endPoint.Remarks);
        }
    }

    /// <summary>The xsi:type values of an enhanced-presence state.</summary>
    internal sealed class StateType
    {
        public static readonly StateType AggregateState = new StateType("aggregateState");

        /// <summary>
        /// The private constructor means only the static instances exist, so they can be compared
        /// by reference.
        /// </summary>
        private StateType(string a_value)
        {
            Value = a_value;
        }

        public string Value { get; }
    }
}
