// Stand-in for the maker's Naf.About.Wpf library: opens the About's links and shows a plain About window.
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Naf.About.Wpf;

public static class Help
{
    /// <summary>Opens a link the About names (by id or target) with the system's default handler;
    /// false for an unknown link or one that could not be started.</summary>
    public static bool OpenLink(AboutInfo about, string link)
    {
        var l = about.Links.FirstOrDefault(x => x.Id == link || x.Target == link);
        if (l == null) return false;
        try { Process.Start(new ProcessStartInfo(l.Target) { UseShellExecute = true })?.Dispose(); return true; }
        catch { return false; }
    }

    /// <summary>A plain modal About window: product, version, license state and links.</summary>
    public static void ShowAbout(AboutInfo about, Window? owner)
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = about.ProductName, FontSize = 18 });
        panel.Children.Add(new TextBlock { Text = "Version " + about.Version });
        if (about.LicenseState?.Invoke() is { } st)
            panel.Children.Add(new TextBlock { Text = $"License: {st.Status} {st.Message}" });
        foreach (var l in about.Links)
        {
            var b = new Button { Content = l.Title, Margin = new Thickness(0, 4, 0, 0) };
            b.Click += (_, _) => OpenLink(about, l.Id);
            panel.Children.Add(b);
        }
        new Window { Title = "About " + about.ProductName, Owner = owner, Content = panel, SizeToContent = SizeToContent.WidthAndHeight }.ShowDialog();
    }
}
