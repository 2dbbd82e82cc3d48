using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace DORTEVO.App.Views;

public partial class Sidebar : UserControl
{
    private partial class RowTemplates
    {
        /// <summary>
        /// Bindings resolve against the inherited DataContext. The button is wrapped in a
        /// StackPanel, unlike the connection row, which returns its button directly.
        /// </summary>
        public static object BuildActivityRow(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Auto, Star, Auto: the middle text column takes the leftover width while the icon and
            // status stay at content size.
            panel.Children.Add(
                new Button
                {
                    Classes = { "srow" },
                    [!Button.CommandProperty] = new Binding("OpenLogsCommand"),
                    Content = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions
                        {
                            new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                            new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                        },
                        Children =
                        {
                            new TextBlock
                            {
                                // No Grid.Column is set, so the icon lands in column 0.
                                Classes = { "icon" },
                                Text = "\uE0C8",
                                FontSize = 16,
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                Margin = new Thickness(10, 0, 10, 0),
                                [!TextBlock.TextProperty] = new Binding("Activity"),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "caption" },
                                [!TextBlock.TextProperty] = new Binding("Activity.ActivityStatus"),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        }
                    }
                });
            return panel;
        }

        public static object BuildConnectionRow(IServiceProvider serviceProvider)
        {
            // Kept in a local so its classes can be bound before it is placed in column 2.
            var loadIndicator = new Ellipse
            {
                [Grid.ColumnProperty] = 2,
                Classes = { "load" },
            };
            // "mid" and "high" are bound separately to the same LoadState path and differ only in
            // the converter parameter. Each class follows its own binding result, so the ellipse
            // can carry both at once.
            loadIndicator.BindClass("mid", new Binding("LoadState")
            {
                Converter = (IValueConverter)new StaticResourceExtension("Is").ProvideValue(serviceProvider),
                ConverterParameter = "1",
            }, null);
            loadIndicator.BindClass("high", new Binding("LoadState")
            {
                Converter = (IValueConverter)new StaticResourceExtension("Is").ProvideValue(serviceProvider),
                ConverterParameter = "2",
            }, null);

            return new Button
            {
                Classes = { "srow" },
                MinHeight = 48,
                [!Button.CommandProperty] = new Binding("OpenCurrentLogCommand"),
                Content = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    },
                    Children =
                    {
                        new TextBlock
                        {
                            // No Grid.Column is set, so this icon also sits in column 0.
                            Classes = { "icon" },
                            Text = "\uE875",
                            FontSize = 16,
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Margin = new Thickness(10, 0, 10, 0),
                            Children =
                            {
                                new TextBlock
                                {
                                    // Only the title is ellipsis-trimmed. A long subtitle is not
                                    // trimmed.
                                    [!TextBlock.TextProperty] = new Binding("ConnectionTitle"),
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                },
                                new TextBlock
                                {
                                    Classes = { "caption" },
                                    FontSize = 12,
                                    [!TextBlock.TextProperty] = new Binding("ConnectionSubtitle"),
                                },
                            }
                        },
                        loadIndicator,
                    }
                }
            };
        }
    }
}
