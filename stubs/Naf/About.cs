// Stand-in for the maker's Naf.About library: the about information of a tool, called members only.
namespace Naf.About;

/// <summary>A link of the tool's Help menu: its id, the title shown and what it opens (a file or URL).</summary>
public sealed record AboutLink(string Id, string Title, string Target);

/// <summary>The license state shown in the About window (status name and message).</summary>
public sealed record LicenseStateInfo(string Status, string? Message);

/// <summary>The about information of a tool.</summary>
public sealed class AboutInfo
{
    public required string ProductName { get; init; }
    public required string Version { get; init; }
    public IReadOnlyList<AboutLink> Links { get; init; } = [];
    /// <summary>Asked each time the state is shown, so an activation shows at once.</summary>
    public Func<LicenseStateInfo>? LicenseState { get; init; }

    public Dictionary<string, object?> ToDictionary() => new()
    {
        ["productName"] = ProductName,
        ["version"] = Version,
        ["links"] = Links.Select(l => new Dictionary<string, string> { ["id"] = l.Id, ["title"] = l.Title, ["target"] = l.Target }).ToList(),
        ["licenseState"] = LicenseState?.Invoke(),
    };
}
