/*
 * Declares the value sets, storage contract and event signatures a licensing layer uses to
 * describe feature levels, validation outcomes, terms and unlock state, plus shared string
 * constants. No behavior is defined here; every type is internal except the constants class.
 */
namespace DeployLX.Licensing.Limits
{
    /// <summary>
    /// Values are not contiguous, with Professional at 4 and Site at 16, so casting a stored
    /// integer such as 3 yields an unnamed value rather than an error.
    /// </summary>
    internal enum LicenseFeatureLevel
    {
        None = 0,
        Basic = 1,
        Standard = 2,
        Professional = 4,
        Enterprise = 5,
        Site = 16,
    }

    /// <summary>
    /// Each member takes the license identifier first, and implementers must also satisfy
    /// IComponent and IDisposable.
    /// </summary>
    internal interface ILicenseStorage : System.ComponentModel.IComponent, System.IDisposable
    {
        bool ValidateKey(string LicenseID);
        void StoreValues(string LicenseID, LicenseValuesDictionary Values);
        void RemoveValues(string LicenseID, LicenseValuesDictionary Values);
    }

    internal delegate void LicenseEventHandler(object sender, ComponentChangedArgs e);

    internal delegate void LicenseStatusHandler(object sender, CollectionChangeArgs e);

    internal enum UnlockState
    {
        None = 0,
        Enabled = 1,
    }

    /// <summary>
    /// Numeric order does not track outcome, since Pending is 16 while Trial is 80, so range
    /// comparisons like code &gt; Valid do not group results.
    /// </summary>
    internal enum LicenseValidationCode
    {
        None = 0,
        Expired = 48,
        Invalid = 64,
        Valid = 65,
        Trial = 80,
        TrialExpired = 81,
        Suspended = 82,
        Revoked = 96,
        Pending = 16,
        Offline = 4096,
    }

    internal enum LicenseTerm
    {
        None = 0,
        Monthly = 1,
        Yearly = 2,
        Lifetime = 3,
    }
}

namespace Prirador.Licensing
{
    /// <summary>
    /// Unknown is zero, so a default-initialized field of this type reads as Unknown.
    /// </summary>
    internal enum LicenseTier
    {
        Unknown = 0,
        Basic = 1,
        Pro = 2,
        Team = 3,
        Enterprise = 4,
    }
}

namespace Prirador.Licensing.Helpers
{
    /// <summary>
    /// The class is public but every member is internal, so only this assembly and its friend
    /// assemblies can read these names.
    /// </summary>
    public static class Constants
    {
        internal const string LicensedProductsKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
        internal const string ProductElementName = "Product";
        internal const string TypeElementName = "Type";
        internal const string AssemblyElementName = "Assembly";
        internal const string HashSeed = "HASH_SEED_PLACEHOLDER";
        internal const string SignatureSeed = "SIGNATURE_SEED_PLACEHOLDER";
        internal const string EnterpriseLicenseName = "PriradorSoftwareEnterpriseLicense";
        internal const string UnlockTimeName = "PriradorSoftwareEnterpriseLicenseUnlockTime";
        internal const string ELicenseMarker = "ELicense";
    }
}
