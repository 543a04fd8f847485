/*
 * Flags enum of presence models with one bit per model, so models combine; PIDF | RPID gives 0x14.
 */
using System;

namespace CALBEREL.Atlas.Federation
{
    [Flags]
    public enum PresenceModel
    {
        NONE = 0x0,
        EnhancedPresence = 0x1,
        MSRTC = 0x2,
        PIDF = 0x4,
        XPIDF = 0x8,
        RPID = 0x10,
    }


}
