/*
 * Declares delegate types for user license changes and user XMPP address changes; the address
 * delegate carries both the new and the old address.
 */
using CALBEREL.Atlas.License;

namespace CALBEREL.Atlas.Federation
{
    #region delegates

    delegate void DelegateOnUserLicenseChanged(License.ATLicenseServices.LicenseChangeFlags a_flags, ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid);

    delegate void DelegateOnUserXmppAddressChanged(ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress);

    #endregion // delegates
}
