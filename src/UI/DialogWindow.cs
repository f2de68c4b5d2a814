using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Diskat.UI;

/// <summary>
/// What the program's modal dialogs share: owned by the main window, a column of texts above a
/// row of buttons.
/// </summary>
public abstract class DialogWindow : Window
{
    protected readonly StackPanel Body = new() { Margin = new Thickness(20, 16, 20, 4) };
    protected readonly StackPanel Buttons = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(20, 8, 20, 16),
    };

    protected DialogWindow(Window owner, string title)
    {
        Owner = owner;
        Title = title;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        MaxWidth = 560;
        Content = new StackPanel { Children = { Body, Buttons } };
    }

    protected TextBlock AddText(string text, bool heading = false, Brush? color = null)
    {
        var block = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            FontSize = heading ? 15 : 12,
            FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = color ?? Brushes.Black,
        };
        Body.Children.Add(block);
        return block;
    }

    // A cancel button needs no action: WPF closes the dialog with no result on its click or Esc.
    protected void AddButton(string text, Action? onClick, bool isDefault = false, bool isCancel = false)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 90,
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(8, 0, 0, 0),
            IsDefault = isDefault,
            IsCancel = isCancel,
        };
        if (onClick is not null) button.Click += (_, _) => onClick();
        Buttons.Children.Add(button);
    }
}
