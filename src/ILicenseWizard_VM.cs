/*
 * Licence activation contract: the outcomes an activation or validation can report, and a wizard
 * that exposes the keys, the response, remaining validity and registration URL, and validates
 * keys.
 */
using System.ComponentModel;

namespace VM
{
    public enum LicenseResponse_VM
    {
        INVALID_LICENSE,
        LICENSE_EXPIRED,
        LICENSE_REVOKED,
        LICENSE_ALREADY_ACTIVATED,
        LICENSE_IS_VALID,
        LICENSE_NOT_CORRESPONDING_VERSION,
        SERVER_AND_CLIENT_TIME_NOT_SYNCHRONIZED,
        SERVER_CONNECTION_PROBLEM,
        PERMANENT_LICENSE,
        UNEXPECTED_ACTIVATION_ERROR,
        /// <summary>
        /// This is the value for when no response has been produced.
        /// </summary>
        NOTHING
    }

    public interface ILicenseWizard_VM: INotifyPropertyChanged
    {
        string ActivationKey { get; }
        string ComputerID { get; }
        LicenseResponse_VM LicenseRespond { get; }
        int LicenseExpiresIn { get; }
        /// <summary>
        /// This is the only settable member, so callers can mark key generation as running or
        /// finished.
        /// </summary>
        bool ActivationKeyGenerationInProgress { get; set; }
        string RegistrationFormURL { get; }

        /// <summary>
        /// Validation of a single key returns a bool; the two-key method reports its result through
        /// LicenseRespond.
        /// </summary>
        bool ValidateLicense(string _license_key);
        void SetAndValidateLicense(string _activation_key, string _computer_key);
    }
}
