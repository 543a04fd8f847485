/*
 * Maps session control errors to the telephony error codes and builds short caller-location
 * strings for log text. Both members are static and keep no state.
 */
using System;
using System.Runtime.CompilerServices;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    /// <summary>
    /// The CALBEREL Telephony Error.
    /// </summary>
    internal class Services
    {
        /// <summary>
        /// Convert the enum SessionControlError to enumTelErrors and returns it.
        /// </summary>
        /// <param name="a_error">The enum type SessionControlError to convert.</param>
        /// <returns>The enum type enumTelErrors.</returns>
        internal static enumTelErrors Convert(SessionControlError a_error)
        {
            // Each listed error has its own code except Unhandled, which shares CTEC_GENERAL with
            // the default branch, so any SessionControlError value without a case here also yields
            // CTEC_GENERAL.
            switch (a_error) 
            {
                case SessionControlError.noError:
                    return enumTelErrors.CTEC_NOERROR;
                case SessionControlError.Unhandled:
                    return enumTelErrors.CTEC_GENERAL;
                case SessionControlError.NotRegistered:
                    return enumTelErrors.FSTC_NOT_REGISTERED;
                case SessionControlError.InvalidLineAddress:
                    return enumTelErrors.FSTC_OUT_OF_SERVICE;
                case SessionControlError.InvalidDialingStandard:
                    return enumTelErrors.FSTC_INVALID_DIALING_STANDARD;
                case SessionControlError.InvalidCapabilityConfig:
                    return enumTelErrors.FSTC_INVALID_CAPABILITY_CONFIG;
                case SessionControlError.InvalidLineConfig:
                    return enumTelErrors.FSTC_INVALID_LINE_CONFIG;
                case SessionControlError.InvalidCapabilityList:
                    return enumTelErrors.FSTC_INVALID_CAPABILITY_LIST;
                case SessionControlError.MissingCapabilityList:
                    return enumTelErrors.FSTC_MISSING_CAPABILITY_LIST;
                case SessionControlError.CapabilityListFull:
                    return enumTelErrors.FSTC_CAPABILITY_LIST_FULL;
                case SessionControlError.DuplicateCapability:
                    return enumTelErrors.FSTC_DUPLICATE_CAPABILITY;
                case SessionControlError.CapabilityNotFound:
                    return enumTelErrors.FSTC_CAPABILITY_NOT_FOUND;
                case SessionControlError.TransferFailed:
                    return enumTelErrors.FSTC_TRANSFER_FAILED;
                case SessionControlError.DuplicateConnection:
                    return enumTelErrors.FSTC_DUPLICATE_CONNECTION;
                default:
                    return enumTelErrors.CTEC_GENERAL;
            }          
        }

        /// <summary>
        /// The caller attributes let the compiler fill in the calling member, source path and line
        /// when the arguments are omitted; passing them explicitly overrides those values.
        /// </summary>
        public static string FileInfo([CallerMemberName] string a_function = "", [CallerFilePath] string a_fileName = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            string file;
            int i;
            // Only a backslash counts as a separator, so a path written with forward slashes is
            // kept whole, as is a path with no backslash at all.
            if ((i = a_fileName.LastIndexOf('\\')) < 0)
                file = a_fileName;
            else
                file = a_fileName.Substring(i + 1);

            return string.Format("{0}({1}):{2}(...)", file, a_lineNumber, a_function);
        }
    }
}
