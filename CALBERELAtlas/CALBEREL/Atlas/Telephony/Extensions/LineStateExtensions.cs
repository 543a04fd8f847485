/*
 * Tests a line state's bits: IsOpen and IsClosed need any bit of Open, and IsInservice needs every
 * bit of Inservice.
 */
using CALBEREL.Atlas.Telephony.PBX;

namespace CALBEREL.Atlas.Telephony.Extensions
{
    public static class LineStateExtensions
    {
        public static bool IsClosed(this Line.LineState a_state) => (a_state & Line.LineState.Open) == 0;
        public static bool IsOpen(this Line.LineState a_state) => (a_state & Line.LineState.Open) != 0;
        public static bool IsInservice(this Line.LineState a_state) => (a_state & Line.LineState.Inservice) == Line.LineState.Inservice;
    }
}
