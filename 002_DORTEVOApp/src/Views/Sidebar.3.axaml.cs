using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Controls.Templates;
using DORTEVO.Core.ViewModels;

namespace DORTEVO.App.Views;

public partial class Sidebar : UserControl
{
    public Sidebar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds one country row; every binding resolves against the row's item as DataContext.
    /// </summary>
    private IDataTemplate CreateCountryTemplate()
    {
        return new FuncDataTemplate<CountryItem>((item, scope) =>
        {
            var button = new Button();
            button.Classes.Add("srow");
            button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            // The "!" inverts IsBusy, so the row is disabled while busy.
            button.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            button.Content = grid;

            // Radius 10 is half of the 20×20 size, which makes the border a circle.
            var flagBorder = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true
            };
            flagBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Btn"));
            flagBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Sep"));
            flagBorder.BorderThickness = new Thickness(1);
            grid.Children.Add(flagBorder);

            var flag = new Image();
            // The converter is looked up when each row is built; if "Flag" is missing or is not an
            // IValueConverter, `as` gives null and Code is bound unconverted.
            flag.Bind(Image.SourceProperty, new Binding("Code")
            {
                Converter = this.FindResource("Flag") as IValueConverter
            });
            // UniformToFill fills the circle and crops whatever overflows.
            flag.Stretch = Stretch.UniformToFill;
            flagBorder.Child = flag;

            var name = new TextBlock
            {
                Margin = new Thickness(10, 0, 10, 0)
            };
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            // Trimming only takes effect because the star column limits the name's width.
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(name);

            var caption = new TextBlock();
            Grid.SetColumn(caption, 2);
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, new Binding("Ping.Display"));
            caption.VerticalAlignment = VerticalAlignment.Center;
            // The caption and icon share column 2, and their IsOffline bindings are opposite, so
            // only one shows at a time.
            caption.Bind(Visual.IsVisibleProperty, new Binding("!IsOffline"));
            grid.Children.Add(caption);

            var icon = new TextBlock();
            Grid.SetColumn(icon, 2);
            icon.Classes.Add("icon");
            icon.Text = "\uE897";
            icon.FontSize = 14;
            icon.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2"));
            icon.Bind(Visual.IsVisibleProperty, new Binding("IsOffline"));
            grid.Children.Add(icon);

            return button;
        });
    }

    private IDataTemplate CreateOptionTemplate()
    {
        // Typed as object, so it matches any item, and the bindings resolve by name at runtime.
        return new FuncDataTemplate<object>((item, scope) =>
        {
            var check = new CheckBox();
            check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            check.Margin = new Thickness(4, 0, 4, 0);

            var panel = new StackPanel();
            check.Content = panel;

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(title);

            var caption = new TextBlock();
            caption.Bind(TextBlock.TextProperty, new Binding("Description"));
            caption.Classes.Add("caption");
            panel.Children.Add(caption);

            return check;
        });
    }
}
