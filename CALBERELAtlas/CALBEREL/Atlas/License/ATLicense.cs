using System;

namespace CALBEREL.Atlas.License
{
    /// <summary>Licence features a module asks for.</summary>
    public enum ATFeature
    {
        LicFtrsNoCheck
    }

    public class ATSingleLicenseClient
    {
        public enum enumLicenseState
        {
            NotAvailable,
            Valid
        }
    }

    /// <summary>A licence client: its state and its change notifications.</summary>
    public interface IATLicenseStateClient
    {
        ATSingleLicenseClient.enumLicenseState LicenseState { get; }
    }

    public delegate void ATLicenseChangeHandler(IATLicenseStateClient a_sender, ATLicenseServices.LicenseChangeFlags a_flags, ATGuid a_licenseGuid);

    /// <summary>A request for one feature's licence for one user.</summary>
    public class ATLicenseFeatureRequest
    {
        public ATLicenseFeatureRequest(ATFeature a_feature, ATGuid a_user)
        {
            Feature = a_feature;
            User = a_user;
        }

        public ATFeature Feature { get; }
        public ATGuid User { get; }
    }

    /// <summary>The licence state of one feature for one user.</summary>
    public class ATLicenseFeatureClient : IATLicenseStateClient
    {
        internal ATLicenseFeatureClient(ATLicenseFeatureRequest a_request)
        {
            Request = a_request;
        }

        public ATLicenseFeatureRequest Request { get; }

        /// <summary>No licence key can be had here: the state is always <see cref="ATSingleLicenseClient.enumLicenseState.NotAvailable"/>.</summary>
        public ATSingleLicenseClient.enumLicenseState LicenseState => ATSingleLicenseClient.enumLicenseState.NotAvailable;

        /// <summary>Raised when the licence changes; with no licence server nothing ever changes.</summary>
        public event ATLicenseChangeHandler OnChange;
    }

    /// <summary>
    /// The licence service. This build has no licence server and no key: every feature client it creates answers
    /// "not licensed", so every licence check stays closed.
    /// </summary>
    public static class ATLicenseServices
    {
        [Flags]
        public enum LicenseChangeFlags
        {
            None = 0,
            LicenseAdded = 1,
            LicenseRemoved = 2
        }

        public static ATLicenseFeatureClient CreateFeatureClient(ATLicenseFeatureRequest a_request)
        {
            if (a_request == null) { throw new ArgumentNullException(nameof(a_request)); }
            return new ATLicenseFeatureClient(a_request);
        }
    }
}
