using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DORTEVO.Core.ViewModels;
using DORTEVO.Core;

namespace DORTEVO.App.Views;

public partial class ConnectionView : UserControl
{
    public ConnectionView()
    {
        InitializeComponent();
    }

    private void OnAbout(object? s, RoutedEventArgs e)
    {
        var message =
            $"DORTEVO GUI {AppVersion.String}\n\n" +
            $"Build: {AppVersion.FullLabel}\n\n" +
            "Native Avalonia UI for DORTEVO.\n" +
            "Cross-platform: Linux / Windows / macOS.\n\n" +
            "https://downloads.example/dortevo";

        // SizeToContent.Height makes Height only a starting value. The box grows or shrinks to fit
        // the text, no lower than MinHeight. Background is null when no "View" resource is found
        // or it is not a brush.
        var willow = new Avalonia.Controls.Window
        {
            Title = "About DORTEVO",
            Width = 420, Height = 280,
            MinHeight = 200,
            MinWidth = 340,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false,
            Background = this.TryFindResource("View", out var v) ? v as Avalonia.Media.IBrush : null,
        };

        var close = new Button
        {
            Content = "Close",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            MinWidth = 80,
        };
        close.Click += (_, _) => willow.Close();

        willow.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 12,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "DORTEVO", Classes = { "title1" } },
                new TextBlock { Text = message, Classes = { "body" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                close,
            },
        };
        // Non-modal, so the main window stays usable. The owner lets CenterOwner place the box
        // over the window that hosts this view.
        willow.Show(this.VisualRoot as Window);
    }

    /// <summary>
    /// Does nothing when the view is not hosted in a Window.
    /// </summary>
    private void OnQuit(object? s, RoutedEventArgs e) => (this.VisualRoot as Window)?.Close();
}

public sealed class ConnectTextConverter : FuncValueConverter<bool, string>
{
    /// <summary>
    /// Bound to HasError, so after a failure the button offers a reconnect.
    /// </summary>
    public ConnectTextConverter()
        : base(hasError => hasError ? "Connect / Reconnect" : "Connect")
    {
    }
}
