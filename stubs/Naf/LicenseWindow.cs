// Stand-in for the maker's Naf.Activation library: the license source a tool hands in and a plain license window.
using System.Windows;
using System.Windows.Controls;

namespace Naf.Activation;

/// <summary>Outcome of a license action: whether a valid license is in place, and the message to show.</summary>
public sealed record LicenseResult(bool Valid, string Message);

/// <summary>Where a tool's license comes from: check the installed one, activate a key, remove it.</summary>
public interface ILicenseSource
{
    LicenseResult Check();
    LicenseResult Activate(string key);
    LicenseResult Remove();
}

/// <summary>A plain window: key box, Activate and Remove calling the source, the source's message shown.</summary>
public sealed class LicenseWindow : Window
{
    public LicenseWindow(string? key, ILicenseSource source)
    {
        Title = "License";
        SizeToContent = SizeToContent.WidthAndHeight;
        var box = new TextBox { Text = key ?? "", Width = 420 };
        var message = new TextBlock { Text = source.Check().Message, Margin = new Thickness(0, 8, 0, 8) };
        var activate = new Button { Content = "Activate" };
        var remove = new Button { Content = "Remove", Margin = new Thickness(8, 0, 0, 0) };
        activate.Click += (_, _) => message.Text = source.Activate(box.Text).Message;
        remove.Click += (_, _) => message.Text = source.Remove().Message;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(activate);
        buttons.Children.Add(remove);
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(box);
        panel.Children.Add(message);
        panel.Children.Add(buttons);
        Content = panel;
    }
}
