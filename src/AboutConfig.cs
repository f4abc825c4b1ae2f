using System.Reflection;
using Naf.About;

namespace SqlPerfMonitor.Core;

/// <summary>The about information of this tool: product and version from the assembly, the Help
/// menu's links (the bottleneck docs and the config file) and the installed license's state.</summary>
public static class AboutConfig
{
    static readonly Assembly Asm = typeof(AboutConfig).Assembly;

    public static AboutInfo About { get; } = new()
    {
        ProductName = Asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? Asm.GetName().Name!,
        Version = Asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                  ?? Asm.GetName().Version!.ToString(),
        Links = [.. Docs.Files.Select(f => new AboutLink(f.Key, Path.GetFileNameWithoutExtension(f.Value).Replace('_', ' '), f.Value)),
                 new AboutLink("config", "Configuration file", AppConfig.ConfigFile)],
        LicenseState = () =>
        {
            var c = License.CheckInstalled();
            return new LicenseStateInfo(c.Status.ToString(), c.Message);
        },
    };
}
