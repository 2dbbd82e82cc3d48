using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DORTEVO.Core.Services;
using DORTEVO.Core.ViewModels;

namespace DORTEVO.App.Views;

public partial class Sidebar : UserControl
{
    /// <summary>
    /// These are assigned while InitializeComponent builds the tree, so they are null only until
    /// the constructor returns.
    /// </summary>
    private ToggleButton SearchToggle = null!;
    private Button BackButton = null!;
    private TextBox SearchBox = null!;

    public Sidebar() => InitializeComponent();

    /// <summary>
    /// Unchecking clears the text, and the SearchText binding carries that to the view model, so
    /// hiding the box never leaves a query behind.
    /// </summary>
    private void OnSearchToggled(object? sender, RoutedEventArgs e)
    {
        if (SearchToggle.IsChecked == true)
        {
            SearchBox.Focus();
        }
        else
        {
            SearchBox.Text = "";
        }
    }

    /// <summary>
    /// Builds the whole tree in code. The header must be built before SearchBox, because SearchBox
    /// binds to SearchToggle as its Source and that field is only assigned inside BuildHeader. The
    /// scope is attached and completed only after every name is registered.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        var countryRow = BuildCountryRowTemplate();
        Resources.Add("CountryRow", countryRow);

        var root = new Grid { RowDefinitions = new RowDefinitions("47,Auto,*") };
        BindResource(root, Panel.BackgroundProperty, "Sidebar");
        Content = root;

        root.Children.Add(BuildHeader(names));

        SearchBox = new TextBox
        {
            Name = "SearchBox",
            Margin = new Thickness(12, 0, 12, 8),
            Watermark = "Search countries, cities and servers",
        };
        names.Register("SearchBox", SearchBox);
        Grid.SetRow(SearchBox, 1);
        SearchBox.Bind(TextBox.TextProperty, new Binding("SearchText"));
        SearchBox.Bind(IsVisibleProperty, new Binding("IsChecked") { Source = SearchToggle });
        root.Children.Add(SearchBox);

        var scroll = new ScrollViewer();
        Grid.SetRow(scroll, 2);
        scroll.Bind(DataContextProperty, new Binding("Locations"));
        scroll.Content = BuildList(countryRow);
        root.Children.Add(scroll);

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    private Grid BuildHeader(NameScope names)
    {
        // Header paths start with "Locations." because the header sits on the sidebar's own
        // DataContext. Inside the scroll viewer, the DataContext is already Locations.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(6, 0, 6, 0),
        };

        var navigation = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };

        SearchToggle = new ToggleButton
        {
            Name = "SearchToggle",
            Classes = { "hb" },
            Background = Brushes.Transparent,
            Width = 34,
            Height = 34,
            Padding = new Thickness(0),
            Content = Icon("\uE8B6"),
        };
        names.Register("SearchToggle", SearchToggle);
        ToolTip.SetTip(SearchToggle, "Search (Ctrl+F)");
        SearchToggle.IsCheckedChanged += OnSearchToggled;
        // Search can only be opened from the country list. Back covers the Country and City views
        // instead, so only one of the two shows at a time.
        SearchToggle.Bind(IsVisibleProperty, ViewIs("Locations.CurrentView", "Countries"));
        navigation.Children.Add(SearchToggle);

        BackButton = new Button
        {
            Name = "BackButton",
            Classes = { "hb" },
            Content = Icon("\uE5CB"),
        };
        names.Register("BackButton", BackButton);
        BackButton.Bind(Button.CommandProperty, new Binding("Locations.BackCommand"));
        ToolTip.SetTip(BackButton, "Back");
        // Both view names go to the converter as one pipe-separated parameter string.
        BackButton.Bind(IsVisibleProperty, ViewIs("Locations.CurrentView", "Country|City"));
        navigation.Children.Add(BackButton);

        header.Children.Add(navigation);

        var title = new TextBlock
        {
            Classes = { "heading" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Locations.Title"));
        header.Children.Add(title);

        var filterButton = new Button
        {
            Classes = { "hb" },
            Flyout = BuildProtocolFlyout(),
            Content = Icon("\uE429"),
        };
        Grid.SetColumn(filterButton, 2);
        ToolTip.SetTip(filterButton, "Filter by protocol");
        header.Children.Add(filterButton);

        return header;
    }

    private Flyout BuildProtocolFlyout()
    {
        var panel = new StackPanel { Width = 280 };
        // Rebinds the flyout content to Locations so the option and command paths below are
        // relative to it.
        panel.Bind(DataContextProperty, new Binding("Locations"));

        panel.Children.Add(new TextBlock
        {
            Text = "Show Servers Using",
            Classes = { "caption" },
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(8, 4, 8, 6),
        });

        var options = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ProtocolOption>((_, _) => BuildProtocolOptionRow()),
        };
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("ProtocolOptions"));
        panel.Children.Add(options);

        panel.Children.Add(new Border { Classes = { "sep" }, Margin = new Thickness(0, 6, 0, 0) });

        var selectAll = new Button
        {
            Classes = { "flat" },
            Content = "Select All",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            FontWeight = FontWeight.Normal,
        };
        // The same SelectAllProtocolsCommand also backs both "Show All Protocols" suggestion
        // buttons in the browser.
        selectAll.Bind(Button.CommandProperty, new Binding("SelectAllProtocolsCommand"));
        panel.Children.Add(selectAll);

        panel.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            Margin = new Thickness(8, 6, 8, 6),
            Text = "Locations and Fastest only use servers that speak the protocols you pick. At least one stays on.",
        });

        return new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            Content = panel,
        };
    }

    private StackPanel BuildList(IDataTemplate countryRow)
    {
        // Top-to-bottom order: pick card, then search results, then the browser. Search results
        // and the browser are never visible together.
        var list = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        list.Children.Add(BuildPickCard());
        list.Children.Add(BuildSearchResults());
        list.Children.Add(BuildBrowser(countryRow));
        return list;
    }

    private Border BuildPickCard()
    {
        var card = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(12, 0, 12, 8),
            Padding = new Thickness(12, 10, 12, 10),
        };
        card.Bind(IsVisibleProperty, new Binding("IsPicking"));

        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            Text = "Pick where your traffic leaves the tunnel.",
        });

        var target = new TextBlock();
        target.Bind(TextBlock.TextProperty, new Binding("PickTarget"));
        content.Children.Add(target);

        var cancel = new Button
        {
            Classes = { "link" },
            Content = "Cancel",
            Padding = new Thickness(0),
        };
        cancel.Bind(Button.CommandProperty, new Binding("CancelPickCommand"));
        content.Children.Add(cancel);

        card.Child = content;
        return card;
    }

    private StackPanel BuildSearchResults()
    {
        var results = new StackPanel();
        results.Bind(IsVisibleProperty, new Binding("IsSearching"));

        var items = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<SearchResult>((_, _) => BuildSearchResultRow()),
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("SearchResults"));
        results.Children.Add(items);

        var pending = new TextBlock
        {
            Classes = { "caption" },
            Margin = new Thickness(24, 16, 24, 16),
            TextAlignment = TextAlignment.Center,
            Text = "Searching servers…",
        };
        pending.Bind(IsVisibleProperty, new Binding("IsSearchPending"));
        results.Children.Add(pending);

        var empty = new StackPanel { Margin = new Thickness(24, 60, 24, 60), Spacing = 4 };
        empty.Bind(IsVisibleProperty, new Binding("HasNoSearchResults"));
        empty.Children.Add(new TextBlock
        {
            Classes = { "title2" },
            Text = "No Results Found",
            TextAlignment = TextAlignment.Center,
        });
        empty.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Text = "Search finds countries, servers, and cities you’ve opened.",
        });
        results.Children.Add(empty);

        return results;
    }

    private StackPanel BuildBrowser(IDataTemplate countryRow)
    {
        var browser = new StackPanel();
        // The leading "!" negates the bool, making this the exact complement of the search
        // results' visibility.
        browser.Bind(IsVisibleProperty, new Binding("!IsSearching"));

        var loading = new StackPanel { Margin = new Thickness(24, 40, 24, 40), Spacing = 8 };
        loading.Bind(IsVisibleProperty, new Binding("IsLoading"));
        loading.Children.Add(new TextBlock
        {
            Classes = { "dim" },
            Text = "Loading Locations…",
            TextAlignment = TextAlignment.Center,
        });
        browser.Children.Add(loading);

        var error = new StackPanel { Margin = new Thickness(18, 40, 18, 40), Spacing = 8 };
        // LoadError drives both visibility and the message, so one value shows the error block and
        // fills its text.
        error.Bind(IsVisibleProperty, WhenTruthy("LoadError"));
        error.Children.Add(new TextBlock
        {
            Classes = { "title2" },
            Text = "Couldn’t Load Locations",
            TextAlignment = TextAlignment.Center,
        });
        var errorText = new TextBlock { Classes = { "caption" }, TextAlignment = TextAlignment.Center };
        errorText.Bind(TextBlock.TextProperty, new Binding("LoadError"));
        error.Children.Add(errorText);
        error.Children.Add(SuggestionButton("Try Again", "RetryCommand"));
        browser.Children.Add(error);

        var filterEmpty = new StackPanel { Margin = new Thickness(18, 40, 18, 40), Spacing = 8 };
        filterEmpty.Bind(IsVisibleProperty, WhenTruthy("FilterEmptyTitle"));
        var filterEmptyTitle = new TextBlock { Classes = { "title2" }, TextAlignment = TextAlignment.Center };
        filterEmptyTitle.Bind(TextBlock.TextProperty, new Binding("FilterEmptyTitle"));
        filterEmpty.Children.Add(filterEmptyTitle);
        var filterEmptyDetail = new TextBlock { Classes = { "caption" }, TextAlignment = TextAlignment.Center };
        filterEmptyDetail.Bind(TextBlock.TextProperty, new Binding("FilterEmptyDetail"));
        filterEmpty.Children.Add(filterEmptyDetail);
        filterEmpty.Children.Add(SuggestionButton("Show All Protocols", "SelectAllProtocolsCommand"));
        browser.Children.Add(filterEmpty);

        var quickConnect = new TextBlock { Classes = { "section" }, Text = "Quick Connect" };
        quickConnect.Bind(IsVisibleProperty, ViewIs("CurrentView", "Countries"));
        browser.Children.Add(quickConnect);

        var noFree = new StackPanel { Margin = new Thickness(18, 24, 18, 24), Spacing = 8 };
        noFree.Bind(IsVisibleProperty, new Binding("NoFreeLocations"));
        var noFreeTitle = new TextBlock
        {
            Classes = { "title2" },
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        // For example, a summary of "A and B" reads "No Free Locations Use A and B".
        noFreeTitle.Bind(TextBlock.TextProperty, new Binding("ProtocolSummary") { StringFormat = "No Free Locations Use {0}" });
        noFree.Children.Add(noFreeTitle);
        noFree.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Text = "Turn on another protocol, or get DORTEVO Plus to use every location.",
        });
        noFree.Children.Add(SuggestionButton("Show All Protocols", "SelectAllProtocolsCommand"));
        browser.Children.Add(noFree);

        browser.Children.Add(BuildFastestButton());
        browser.Children.Add(BuildCountries(countryRow));
        browser.Children.Add(BuildCities());
        browser.Children.Add(BuildServers());

        return browser;
    }

    private Button BuildFastestButton()
    {
        var fastest = new Button
        {
            Classes = { "srow" },
            CornerRadius = new CornerRadius(8),
        };
        BindResource(fastest, TemplatedControl.BackgroundProperty, "Card");
        fastest.Bind(Button.CommandProperty, new Binding("ConnectFastestCommand"));
        // Enabled only when this flag and the command's CanExecute both allow it.
        fastest.Bind(IsEnabledProperty, new Binding("CanConnectFastest"));
        fastest.Bind(IsVisibleProperty, new Binding("ShowFastest"));

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        var icon = Icon("\uEA0B");
        BindResource(icon, TextBlock.ForegroundProperty, "Accent");
        layout.Children.Add(icon);

        var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(text, 1);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("FastestTitle"));
        text.Children.Add(title);

        var subtitle = new TextBlock { Classes = { "caption" }, FontSize = 12 };
        subtitle.Bind(TextBlock.TextProperty, new Binding("FastestSubtitle"));
        // The subtitle shows only inside a country or city, never on the country list.
        subtitle.Bind(IsVisibleProperty, ViewIs("CurrentView", "Country|City"));
        text.Children.Add(subtitle);

        layout.Children.Add(text);
        fastest.Content = layout;
        return fastest;
    }

    private StackPanel BuildCountries(IDataTemplate countryRow)
    {
        var countries = new StackPanel();
        countries.Bind(IsVisibleProperty, ViewIs("CurrentView", "Countries"));

        var recents = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RecentLocation>((_, _) => BuildRecentLocationRow()),
        };
        recents.Bind(ItemsControl.ItemsSourceProperty, new Binding("Recents"));
        // Recents are hidden while picking an exit location, so only the free and plus lists are
        // offered.
        recents.Bind(IsVisibleProperty, new Binding("!IsPicking"));
        countries.Children.Add(recents);

        var freeHeader = new TextBlock { Classes = { "section" } };
        freeHeader.Bind(TextBlock.TextProperty, new Binding("FreeHeader"));
        // The header tracks the list's count, so an empty free list leaves no orphan heading. The
        // plus header instead uses its own ShowPlusCountries flag.
        freeHeader.Bind(IsVisibleProperty, WhenTruthy("FreeCountries.Count"));
        countries.Children.Add(freeHeader);

        var free = new ItemsControl { ItemTemplate = countryRow };
        free.Bind(ItemsControl.ItemsSourceProperty, new Binding("FreeCountries"));
        countries.Children.Add(free);

        var plusHeader = new TextBlock { Classes = { "section" }, Text = "With DORTEVO Plus" };
        plusHeader.Bind(IsVisibleProperty, new Binding("ShowPlusCountries"));
        countries.Children.Add(plusHeader);

        var plus = new ItemsControl { ItemTemplate = countryRow };
        plus.Bind(ItemsControl.ItemsSourceProperty, new Binding("PlusCountries"));
        countries.Children.Add(plus);

        return countries;
    }

    private StackPanel BuildCities()
    {
        var country = new StackPanel();
        country.Bind(IsVisibleProperty, ViewIs("CurrentView", "Country"));

        var header = new TextBlock { Classes = { "section" }, Text = "Cities" };
        // Unlike "Servers" in the city view, this heading hides when the country has no cities.
        header.Bind(IsVisibleProperty, WhenTruthy("Cities.Count"));
        country.Children.Add(header);

        var cities = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<CityItem>((_, _) => BuildCityRow()),
        };
        cities.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cities"));
        country.Children.Add(cities);

        return country;
    }

    private StackPanel BuildServers()
    {
        var city = new StackPanel();
        city.Bind(IsVisibleProperty, ViewIs("CurrentView", "City"));

        city.Children.Add(new TextBlock { Classes = { "section" }, Text = "Servers" });

        var servers = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ServerItem>((_, _) => BuildServerRow()),
        };
        servers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Servers"));
        city.Children.Add(servers);

        return city;
    }

    private static Button SuggestionButton(string text, string command)
    {
        var button = new Button
        {
            Classes = { "pill", "sugg" },
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        button.Bind(Button.CommandProperty, new Binding(command));
        return button;
    }

    /// <summary>
    /// Glyphs render through the "icon" style class.
    /// </summary>
    private static TextBlock Icon(string glyph) => new() { Classes = { "icon" }, Text = glyph };

    /// <summary>
    /// A resource observable rather than a one-time lookup, so the value follows later changes to
    /// the resource, such as a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// The converter is looked up once, when each binding is created, so the application resources
    /// must be loaded before a Sidebar is constructed. It returns null when there is no current
    /// application or the key is not an IValueConverter, and the binding then has no converter.
    /// </summary>
    private static IValueConverter? Converter(string key) =>
        Application.Current?.FindResource(key) as IValueConverter;

    private static Binding ViewIs(string path, string views) =>
        new(path) { Converter = Converter("Is"), ConverterParameter = views };

    /// <summary>
    /// Used where the source is a string or a count rather than a bool, so the value cannot feed
    /// IsVisible directly.
    /// </summary>
    private static Binding WhenTruthy(string path) =>
        new(path) { Converter = Converter("Truthy") };
}
