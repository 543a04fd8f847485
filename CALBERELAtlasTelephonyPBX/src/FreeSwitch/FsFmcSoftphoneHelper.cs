using System;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    /// <summary>
    /// Helper class that converts between FMC device types and softphone types.
    /// </summary>
    public static class FsFmcSoftphoneHelper
    {
        /// <summary>
        /// The defaults are the single bits 4 and 64. Both fields are static, so a change made
        /// through the setters affects every later conversion in both directions.
        /// </summary>
        private static int m_ExternalFmcDeviceType_SOFTPHONE = 0x00000004; // 4
        private static int m_ExternalFmcDeviceType_SOFTPHONE_MOBILE = 0x00000040; // 64

        /// <summary>
        /// Performs a conversion and sets native Device Type value SOFTPHONE_DESKTOP to be used instead of (sent in reqistration as) value SOFTPHONE.
        /// </summary>
        /// <param name="a_type">0x00000004; External device type to which the Device Type SOFTPHONE should be set internally.</param>
        public static void SetExternalFmcDeviceType_SOFTPHONE(int a_type)
        {
            // Any int is accepted. A value with several bits matches input that shares any one of
            // them. A value of 0 makes this type never match and never be emitted.
            m_ExternalFmcDeviceType_SOFTPHONE = a_type;
        }

        /// <summary>
        /// Performs a conversion and sets native Device Type value SOFTPHONE_MOBILE to be used instead of (sent in reqistration as) value SOFTPHONE_MOBILE.
        /// </summary>
        /// <param name="a_type">0x00000040; External device type to which the Device Type SOFTPHONE_MOBILE should be set internally.</param>
        public static void SetExternalFmcDeviceType_SOFTPHONE_MOBILE(int a_type)
        {
            m_ExternalFmcDeviceType_SOFTPHONE_MOBILE = a_type;
        }

        /// <summary>
        /// Converts external FMC Device Type to internal Softphone Type value.
        /// </summary>
        /// <param name="a_type">FMC Device Type to convert. ValueToConvert Examples (0x00000004 and 0x00000040).</param>
        /// <returns>Internal Softphone Type value.</returns>
        internal static SoftphoneType FmcDeviceTypeToSoftphoneType(int a_type)
        {
            // The result starts from UNKNOWN, so input matching neither mask returns UNKNOWN. Each
            // mask is tested on its own, so with the defaults 0x44 sets both SOFTPHONE_DESKTOP and
            // SOFTPHONE_MOBILE.
            SoftphoneType type = SoftphoneType.UNKNOWN;
            if ((a_type & m_ExternalFmcDeviceType_SOFTPHONE) != 0)
                type |= SoftphoneType.SOFTPHONE_DESKTOP;
            if ((a_type & m_ExternalFmcDeviceType_SOFTPHONE_MOBILE) != 0)
                type |= SoftphoneType.SOFTPHONE_MOBILE;
            return type;
        }

        /// <summary>
        /// Converts internal Softphone Type value to external FMC Device Type value.
        /// </summary>
        /// <param name="a_type">Softphone Type to convert.</param>
        /// <returns>FMC Device Type value. Example: (0x00000004 or 0x00000040)</returns>
        internal static int SoftphoneTypeToFmcDeviceType(SoftphoneType a_type)
        {
            // With the default masks, desktop gives 4, mobile gives 64, both give 68, and neither
            // gives 0.
            int type = 0;
            if ((a_type & SoftphoneType.SOFTPHONE_DESKTOP) > 0)
                type |= m_ExternalFmcDeviceType_SOFTPHONE;
            if ((a_type & SoftphoneType.SOFTPHONE_MOBILE) > 0)
                type |= m_ExternalFmcDeviceType_SOFTPHONE_MOBILE;
            return type;
        }
    }
}
