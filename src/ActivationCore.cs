namespace SqlPerfMonitor.Core;

/// <summary>Decoded contents of a verified license.</summary>
public sealed record LicenseInfo(uint Serial, DateOnly? Expires);

/// <summary>Result of verifying a license + computing the grace state.</summary>
public sealed record LicenseCheck(LicenseStatus Status, LicenseInfo? Info, string? Message);
