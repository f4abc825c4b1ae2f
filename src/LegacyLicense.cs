using Naf.Activation;

namespace SqlPerfMonitor.Core;

/// <summary>The offline product key (License) as the license source of the license window.</summary>
public sealed class LegacyLicense : ILicenseSource
{
    public static LegacyLicense Instance { get; } = new();

    LegacyLicense() { }

    public LicenseResult Check() => Result(License.CheckInstalled());

    /// <summary>Validates against the product's own public key; only a valid key is saved.</summary>
    public LicenseResult Activate(string key)
    {
        var c = License.Validate(key, DateOnly.FromDateTime(DateTime.Today));
        if (c.Status == LicenseStatus.Valid) License.Save(key);
        return Result(c);
    }

    /// <summary>Deletes the user's key file; a machine-wide key, if any, stays in force.</summary>
    public LicenseResult Remove()
    {
        if (File.Exists(License.UserKeyFile)) File.Delete(License.UserKeyFile);
        return Check();
    }

    static LicenseResult Result(LicenseCheck c) => new(c.Status == LicenseStatus.Valid, c.Message ?? "");
}
