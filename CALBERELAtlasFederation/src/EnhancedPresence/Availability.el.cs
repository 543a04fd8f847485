/*
 * Maps availability states to uint codes in ascending order, from Undefined at 500 to Offline at
 * 18500, with gaps of 1500 or 3000 between neighbours.
 */
using System.CodeDom.Compiler;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace CALBEREL.Atlas.Federation.EnhancedPresence
{
    public enum Availability : uint
    {
        Undefined = 500,
        Available = 3500,
        AvailableIdle = 5000,
        Busy = 6500,
        BusyIdle = 8000,
        DoNotDisturb = 9500,
        BeRightBack = 12500,
        Away = 15500,
        Offline = 18500
    }
}
