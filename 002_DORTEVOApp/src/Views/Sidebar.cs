/*
 * Builds a location-browsing side panel entirely in code and binds it to a ShellViewModel whose
 * Locations view model decides what is shown. A header row holds a search toggle, a back button,
 * the current title and a protocol filter flyout. Below it sit a search box and a scrolling list
 * whose DataContext is Locations. The list stacks an exit-picking card, search results and a
 * browser, and the browser switches between countries, cities and servers according to
 * Locations.Level. Keyboard and level-change handlers keep the toggle, SearchText and focus in
 * step: leaving the country list closes search, and closing search clears SearchText.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using DORTEVO.Core.Services;
using DORTEVO.Core.ViewModels;

namespace DORTEVO.App.Views;

public partial class Sidebar : UserControl
{
    /// <summary>
    /// The Locations view model whose PropertyChanged is currently subscribed. It is kept so the
    /// handler is removed from that same instance when DataContext changes, not from whatever
    /// Locations holds later.
    /// </summary>
    private LocationsViewModel? _watched;

    /// <summary>
    /// These three controls are assigned while the constructor builds the tree, so handlers and
    /// posted focus calls can use them without null checks.
    /// </summary>
    private ToggleButton SearchToggle = null!;
    private Button BackButton = null!;
    private TextBox SearchBox = null!;

    /// <summary>
    /// There is no XAML; every name, binding and handler is set up by InitializeComponent here.
    /// </summary>
    public Sidebar() => InitializeComponent();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribing first means a view model swapped out of DataContext no longer reaches this
        // control. Only the Locations present at the moment of the change is watched.
        if (_watched is not null)
            _watched.PropertyChanged -= OnLocationsChanged;
        // A DataContext that is not a ShellViewModel, or one whose Locations is null, leaves
        // _watched null and nothing subscribed.
        _watched = (DataContext as ShellViewModel)?.Locations;
        if (_watched is not null)
            _watched.PropertyChanged += OnLocationsChanged;
    }

    private void OnLocationsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only to Level changes, and only while search is open; every other property, and
        // any change while search is closed, is ignored.
        if (e.PropertyName != nameof(LocationsViewModel.Level) || SearchToggle.IsChecked != true)
            return;
        // Only a level change away from Countries closes search; returning to Countries keeps it open.
        if (_watched?.Level == LocationLevel.Countries)
            return;
        // Unchecking raises IsCheckedChanged, so OnSearchToggled also clears SearchText. Focus
        // then moves to BackButton, posted at Loaded priority so it runs after the pending layout
        // has applied BackButton's visibility binding for the new level.
        SearchToggle.IsChecked = false;
        Dispatcher.UIThread.Post(() => BackButton.Focus(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Shows search and focuses the box from any level.
    /// </summary>
    public void OpenSearch()
    {
        // Goes back to the country list before checking the toggle, because a level change while
        // search is open would close it again.
        if (DataContext is ShellViewModel vm && vm.Locations is not null && vm.Locations.Level != LocationLevel.Countries)
            vm.Locations.GoToCountriesCommand.Execute(null);
        // The search box is shown through its binding to this toggle's IsChecked, so checking it
        // here is what makes the box appear.
        SearchToggle.IsChecked = true;
        // Posted for the same reason as in OnSearchToggled. If the toggle was already checked,
        // that handler does not run and this is the only focus call.
        Dispatcher.UIThread.Post(() => SearchBox.Focus(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Unchecking clears the view model's SearchText, and the box's binding carries that back, so
    /// hiding the box never leaves a query behind.
    /// </summary>
    private void OnSearchToggled(object? sender, RoutedEventArgs e)
    {
        // Focus is posted at Loaded priority because the box becomes visible only once its
        // IsVisible binding follows this IsChecked change. A direct Focus call could reach a box
        // that is still hidden.
        if (SearchToggle.IsChecked == true)
            Dispatcher.UIThread.Post(() => SearchBox.Focus(), DispatcherPriority.Loaded);
        else if (DataContext is ShellViewModel vm)
            vm.SearchText = "";
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape and Alt+Left share one path. Escape first closes an open search; otherwise either
        // key steps back one level when not on the country list. Keys not handled here reach the
        // base handler, including these two on the country list with search closed.
        if (e.Key == Key.Escape ||
            (e.Key == Key.Left && e.KeyModifiers == KeyModifiers.Alt))
        {
            if (DataContext is ShellViewModel vm)
            {
                if (e.Key == Key.Escape && SearchToggle.IsChecked == true)
                {
                    SearchToggle.IsChecked = false;
                    // Focus returns to the toggle, since the focused search box has just been
                    // hidden.
                    SearchToggle.Focus();
                    e.Handled = true;
                    return;
                }
                // From Country or City this goes up one level. The keyboard path runs only
                // BackCommand, so the back button's ShowHome branch is never reached from here.
                if (vm.Locations.Level != LocationLevel.Countries)
                {
                    vm.Locations.BackCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
            }
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Builds the tree top down in a three-row grid: a 47-pixel header, the search box sized to
    /// content, and the list taking the rest. The header must be built before the search box,
    /// because the box's visibility binding takes SearchToggle as its Source when the binding is
    /// created. The search box binds SearchText on the ShellViewModel, while the ScrollViewer
    /// rebinds its DataContext to Locations for everything below it. Named controls go into a new
    /// NameScope that is attached to this control and completed after every registration.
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

    /// <summary>
    /// Three columns: the navigation buttons sized to content on the left, the stretching title in
    /// the middle and the filter button on the right. This method assigns the SearchToggle and
    /// BackButton fields as a side effect, so it must run before anything reads them.
    /// </summary>
    private Grid BuildHeader(NameScope names)
    {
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
        // A handler rather than a binding, so every check-state change runs OnSearchToggled,
        // including those made in code by OnLocationsChanged, OnKeyDown and OpenSearch.
        SearchToggle.IsCheckedChanged += OnSearchToggled;
        // Search can only be opened from the country list. Back covers the Country and City views
        // instead, and on a narrow window the country list too, where it returns to the connection.
        SearchToggle.Bind(IsVisibleProperty, ViewIs("Locations.Level", "Countries"));
        navigation.Children.Add(SearchToggle);

        BackButton = new Button
        {
            Name = "BackButton",
            Classes = { "hb" },
            Content = Icon("\uE5CB"),
        };
        names.Register("BackButton", BackButton);
        // Header paths start from the ShellViewModel, so they name Locations explicitly, unlike
        // the bindings inside the scroll area.
        BackButton.Bind(Button.CommandProperty, new Binding("Locations.BackCommand"));
        // Click is raised before the command runs, so only the country list goes home here.
        BackButton.Click += (_, _) =>
        {
            // A null Locations fails the property pattern, so nothing extra runs.
            if (DataContext is ShellViewModel { Locations.Level: LocationLevel.Countries } vm) vm.ShowHome();
        };
        ToolTip.SetTip(BackButton, "Back");
        // Shown when the level is Country or City, or when the Narrow converter reports the
        // ancestor window's width as narrow. BoolConverters.Or shows the button if either result
        // is true, so it is hidden only on the country list of a wide window.
        BackButton.Bind(IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.Or,
            Bindings =
            {
                ViewIs("Locations.Level", "Country|City"),
                new Binding("Width") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }, Converter = Narrow.Instance },
            },
        });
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
        // Follows Locations.Title and is trimmed with an ellipsis inside the middle column.
        title.Bind(TextBlock.TextProperty, new Binding("Locations.Title"));
        header.Children.Add(title);

        // The button has no command; clicking it opens the protocol flyout.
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

    /// <summary>
    /// The flyout panel binds its DataContext to Locations, so ProtocolOptions and
    /// ToggleAllProtocolsCommand resolve against the locations view model. Each option is rendered
    /// by BuildProtocolOptionRow.
    /// </summary>
    private Flyout BuildProtocolFlyout()
    {
        var panel = new StackPanel { Width = 280 };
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
        // The same ToggleAllProtocolsCommand also backs both "Show All Protocols" suggestion
        // buttons in the browser.
        selectAll.Bind(Button.CommandProperty, new Binding("ToggleAllProtocolsCommand"));
        panel.Children.Add(selectAll);

        panel.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            Margin = new Thickness(8, 6, 8, 6),
            Text = "Locations and Fastest only use servers that speak the protocols you pick. At least one stays on.",
        });

        // Opens below the button and aligns to its right edge, matching the button's place in the
        // header's right column.
        return new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            Content = panel,
        };
    }

    /// <summary>
    /// Stacks the exit-picking card, the search results and the browser. IsSearching decides which
    /// of the last two shows, and the card sits above either while IsPickingExit is true.
    /// </summary>
    private StackPanel BuildList(IDataTemplate countryRow)
    {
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
        // Shown only while IsPickingExit is true. The line beneath the caption comes from
        // PickExitEntryText.
        card.Bind(IsVisibleProperty, new Binding("IsPickingExit"));

        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            Text = "Pick where your traffic leaves the tunnel.",
        });

        var target = new TextBlock();
        target.Bind(TextBlock.TextProperty, new Binding("PickExitEntryText"));
        content.Children.Add(target);

        var cancel = new Button
        {
            Classes = { "link" },
            Content = "Cancel",
            Padding = new Thickness(0),
        };
        cancel.Bind(Button.CommandProperty, new Binding("CancelPickExitCommand"));
        content.Children.Add(cancel);

        card.Child = content;
        return card;
    }

    private StackPanel BuildSearchResults()
    {
        var results = new StackPanel();
        // Visible exactly when the browser is hidden, because the browser binds the negation of
        // the same IsSearching property.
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
        // The pending line and the empty message each have their own flag, so matches already
        // found can show together with the pending line.
        pending.Bind(IsVisibleProperty, new Binding("IsSearchingServers"));
        results.Children.Add(pending);

        var empty = new StackPanel { Margin = new Thickness(24, 60, 24, 60), Spacing = 4 };
        empty.Bind(IsVisibleProperty, new Binding("NoSearchResults"));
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
        // "!" negates IsSearching.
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
        // Shown whenever LoadError passes the Truthy converter. The same string is shown as the
        // detail text, and Try Again runs RetryCommand.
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
        // Shown whenever FilterEmptyTitle passes Truthy; both its title and its detail come from
        // the view model.
        filterEmpty.Bind(IsVisibleProperty, WhenTruthy("FilterEmptyTitle"));
        var filterEmptyTitle = new TextBlock { Classes = { "title2" }, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        filterEmptyTitle.Bind(TextBlock.TextProperty, new Binding("FilterEmptyTitle"));
        filterEmpty.Children.Add(filterEmptyTitle);
        var filterEmptyDetail = new TextBlock { Classes = { "caption" }, TextAlignment = TextAlignment.Center };
        filterEmptyDetail.Bind(TextBlock.TextProperty, new Binding("FilterEmptyMessage"));
        filterEmpty.Children.Add(filterEmptyDetail);
        filterEmpty.Children.Add(SuggestionButton("Show All Protocols", "ToggleAllProtocolsCommand"));
        browser.Children.Add(filterEmpty);

        var quickConnect = new TextBlock { Classes = { "section" }, Text = "Quick Connect" };
        // Bindings in the browser resolve against Locations, so Level needs no prefix here, unlike
        // the header's "Locations.Level".
        quickConnect.Bind(IsVisibleProperty, ViewIs("Level", "Countries"));
        browser.Children.Add(quickConnect);

        var noFree = new StackPanel { Margin = new Thickness(18, 24, 18, 24), Spacing = 8 };
        noFree.Bind(IsVisibleProperty, new Binding("NoFreeLocations"));
        var noFreeTitle = new TextBlock
        {
            Classes = { "title2" },
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        // StringFormat wraps the protocol text: a ProtocolSentence of "A or B" yields "No Free
        // Locations Use A or B".
        noFreeTitle.Bind(TextBlock.TextProperty, new Binding("ProtocolSentence") { StringFormat = "No Free Locations Use {0}" });
        noFree.Children.Add(noFreeTitle);
        noFree.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Text = "Turn on another protocol, or get DORTEVO Plus to use every location.",
        });
        noFree.Children.Add(SuggestionButton("Show All Protocols", "ToggleAllProtocolsCommand"));
        browser.Children.Add(noFree);

        // Order in the stack sets the on-screen order: status panels first, then Fastest, then the
        // level lists. At most one level list is visible at a time, because each binds a different
        // Level value.
        browser.Children.Add(BuildFastestButton());
        browser.Children.Add(BuildCountries(countryRow));
        browser.Children.Add(BuildCities());
        browser.Children.Add(BuildServers());

        return browser;
    }

    /// <summary>
    /// Command, enabled state and visibility are bound separately, so the row can be shown but
    /// disabled when CanConnectFastest is false.
    /// </summary>
    private Button BuildFastestButton()
    {
        var fastest = new Button
        {
            Classes = { "srow" },
            CornerRadius = new CornerRadius(8),
        };
        // Background follows the "Card" resource through BindResource, so it updates when that
        // resource changes.
        BindResource(fastest, TemplatedControl.BackgroundProperty, "Card");
        fastest.Bind(Button.CommandProperty, new Binding("ConnectFastestCommand"));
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
        // The subtitle appears only inside a country or a city; on the country list only the title
        // shows.
        subtitle.Bind(IsVisibleProperty, ViewIs("Level", "Country|City"));
        text.Children.Add(subtitle);

        layout.Children.Add(text);
        fastest.Content = layout;
        return fastest;
    }

    /// <summary>
    /// Country list view: recent places, then free countries under their header, then locked
    /// countries under the plus header. Both country lists reuse the shared row template.
    /// </summary>
    private StackPanel BuildCountries(IDataTemplate countryRow)
    {
        var countries = new StackPanel();
        countries.Bind(IsVisibleProperty, ViewIs("Level", "Countries"));

        var recents = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RecentLocation>((_, _) => BuildRecentLocationRow()),
        };
        // Recent is read from Locations; each row finds its connect command on this list's
        // DataContext.
        recents.Bind(ItemsControl.ItemsSourceProperty, new Binding("Recent"));
        // Recents hide while an exit is being picked, leaving only the country lists to choose
        // from.
        recents.Bind(IsVisibleProperty, new Binding("!IsPickingExit"));
        countries.Children.Add(recents);

        var freeHeader = new TextBlock { Classes = { "section" } };
        freeHeader.Bind(TextBlock.TextProperty, new Binding("FreeHeader"));
        // The header tracks the list's count, so an empty free list leaves no orphan heading. The
        // plus header instead uses its own HasLocked flag.
        freeHeader.Bind(IsVisibleProperty, WhenTruthy("FreeCountries.Count"));
        countries.Children.Add(freeHeader);

        var free = new ItemsControl { ItemTemplate = countryRow };
        free.Bind(ItemsControl.ItemsSourceProperty, new Binding("FreeCountries"));
        countries.Children.Add(free);

        var plusHeader = new TextBlock { Classes = { "section" }, Text = "With DORTEVO Plus" };
        plusHeader.Bind(IsVisibleProperty, new Binding("HasLocked"));
        countries.Children.Add(plusHeader);

        var plus = new ItemsControl { ItemTemplate = countryRow };
        plus.Bind(ItemsControl.ItemsSourceProperty, new Binding("LockedCountries"));
        countries.Children.Add(plus);

        return countries;
    }

    /// <summary>
    /// Country view: a Cities header, shown when Cities.Count passes Truthy, above one expandable
    /// row per city.
    /// </summary>
    private StackPanel BuildCities()
    {
        var country = new StackPanel();
        country.Bind(IsVisibleProperty, ViewIs("Level", "Country"));

        var header = new TextBlock { Classes = { "section" }, Text = "Cities" };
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

    /// <summary>
    /// City view: a fixed Servers heading and one row per server. Unlike the cities header, this
    /// heading shows even when Servers is empty.
    /// </summary>
    private StackPanel BuildServers()
    {
        var city = new StackPanel();
        city.Bind(IsVisibleProperty, ViewIs("Level", "City"));

        city.Children.Add(new TextBlock { Classes = { "section" }, Text = "Servers" });

        var servers = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ServerItem>((_, _) => BuildServerRow()),
        };
        servers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Servers"));
        city.Children.Add(servers);

        return city;
    }

    /// <summary>
    /// An instance method because it looks up the flag converter with this.FindResource, which
    /// searches upward from this control. The static rows use Converter instead, which looks only
    /// in application resources. The lookup runs each time a row is created.
    /// </summary>
    private IDataTemplate BuildCountryRowTemplate()
    {
        return new FuncDataTemplate<CountryItem>((item, scope) =>
        {
            var button = new Button();
            button.Classes.Add("srow");
            // OpenCommand is read from the CountryItem, so each row carries its own open action
            // rather than one on the list.
            button.Bind(Button.CommandProperty, new Binding("OpenCommand"));
            // The "!" inverts IsDisabled, so the entry country's row is disabled.
            button.Bind(InputElement.IsEnabledProperty, new Binding("!IsDisabled"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            button.Content = grid;

            // A 20-pixel box with radius 10 and clipping turns the flag into a circle.
            var flagBorder = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true
            };
            // DynamicResourceExtension bindings keep the circle's fill and edge in step with the
            // Btn and Sep resources.
            flagBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Btn"));
            flagBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Sep"));
            flagBorder.BorderThickness = new Thickness(1);
            grid.Children.Add(flagBorder);

            var flag = new Image();
            flag.Bind(Image.SourceProperty, new Binding("Code")
            {
                Converter = this.FindResource("Flag") as IValueConverter
            });
            // UniformToFill covers the whole circle, and the parent's ClipToBounds cuts off the
            // overflow.
            flag.Stretch = Stretch.UniformToFill;
            flagBorder.Child = flag;

            var name = new TextBlock
            {
                Margin = new Thickness(10, 0, 10, 0)
            };
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(name);

            var caption = new TextBlock();
            Grid.SetColumn(caption, 2);
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            caption.VerticalAlignment = VerticalAlignment.Center;
            // The caption and lock icon share column 2, and their IsLocked bindings are opposite,
            // so only one shows at a time.
            caption.Bind(Visual.IsVisibleProperty, new Binding("!IsLocked"));
            grid.Children.Add(caption);

            var icon = new TextBlock();
            Grid.SetColumn(icon, 2);
            icon.Classes.Add("icon");
            icon.Text = "\uE897";
            icon.FontSize = 14;
            icon.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2"));
            icon.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
            grid.Children.Add(icon);

            return button;
        });
    }

    /// <summary>
    /// One CheckBox per ProtocolOption, with the protocol's Name stacked over its Description. It
    /// is static because every binding resolves against the item DataContext that the ItemsControl
    /// assigns.
    /// </summary>
    private static CheckBox BuildProtocolOptionRow()
    {
        var check = new CheckBox();
        // In the read-back below, a DataContext that is not a ProtocolOption keeps the box's
        // current state through the ?? fallback.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled"));
        // The last protocol on is re-lit while the binding writes it off, which the box doesn't
        // hear; it reads the option back once the write is done.
        check.IsCheckedChanged += (_, _) => Dispatcher.UIThread.Post(() =>
            check.IsChecked = (check.DataContext as ProtocolOption)?.IsEnabled ?? check.IsChecked);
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
    }

    /// <summary>
    /// Bindings resolve against the inherited DataContext. The button is wrapped in a
    /// StackPanel, unlike the server row, which returns its button directly; the panel also
    /// holds the city's servers once it is expanded.
    /// </summary>
    private static StackPanel BuildCityRow()
    {
        // The header button runs the city's ToggleCommand. The section under it holds a loading
        // line, the loaded servers and a show-all link.
        var panel = new StackPanel();
        panel.Children.Add(
            new Button
            {
                Classes = { "srow" },
                [!Button.CommandProperty] = new Binding("ToggleCommand"),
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
                            Classes = { "icon" },
                            Text = "\uE0C8",
                            FontSize = 16,
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            Margin = new Thickness(10, 0, 10, 0),
                            [!TextBlock.TextProperty] = new Binding("Name"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 2,
                            Classes = { "caption" },
                            [!TextBlock.TextProperty] = new Binding("Subtitle"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    }
                }
            });
        // Servers load on the first expand; collapsing keeps them but hides them with the footer.
        var expanded = new StackPanel
        {
            Margin = new Thickness(16, 0, 0, 0),
            [!IsVisibleProperty] = new Binding("IsExpanded"),
            Children =
            {
                new TextBlock
                {
                    // The loading line, the server list and the link each follow their own flag,
                    // so the loading text and servers already loaded can show together.
                    Classes = { "caption" },
                    Margin = new Thickness(12, 4, 12, 4),
                    Text = "Loading servers…",
                    [!IsVisibleProperty] = new Binding("IsLoading"),
                },
                new ItemsControl
                {
                    ItemTemplate = new FuncDataTemplate<ServerItem>((_, _) => BuildServerRow()),
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Servers"),
                },
                new Button
                {
                    Classes = { "link" },
                    Margin = new Thickness(12, 4, 12, 4),
                    [!Button.ContentProperty] = new Binding("ShowAllText"),
                    [!Button.CommandProperty] = new Binding("ShowAllCommand"),
                    [!IsVisibleProperty] = new Binding("HasMore"),
                },
            }
        };
        // The expanded section is the panel's second child, placed directly under the header
        // button and indented 16 pixels.
        panel.Children.Add(expanded);
        return panel;
    }

    /// <summary>
    /// Built without a DataContext; everything binds to the ServerItem the ItemsControl assigns,
    /// whether the row sits in the city view or inside an expanded city row.
    /// </summary>
    private static Button BuildServerRow()
    {
        // The ellipse sits in the right-hand Auto column and keeps the "load" class at all times;
        // mid and high are added by the bindings below.
        var loadIndicator = new Ellipse
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "load" },
        };
        // "mid" and "high" are bound separately to the same LoadLevel path and differ only in
        // the converter parameter. Each class follows its own binding result, so the ellipse
        // can carry both at once.
        loadIndicator.BindClass("mid", new Binding("LoadLevel")
        {
            Converter = Converter("Is"),
            ConverterParameter = "1",
        }, null);
        loadIndicator.BindClass("high", new Binding("LoadLevel")
        {
            Converter = Converter("Is"),
            ConverterParameter = "2",
        }, null);

        // ConnectCommand is read from the ServerItem. MinHeight sets a 48-pixel floor for the row
        // whatever its text.
        return new Button
        {
            Classes = { "srow" },
            MinHeight = 48,
            [!Button.CommandProperty] = new Binding("ConnectCommand"),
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
                                [!TextBlock.TextProperty] = new Binding("Name"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                            new TextBlock
                            {
                                Classes = { "caption" },
                                FontSize = 12,
                                [!TextBlock.TextProperty] = new Binding("Subtitle"),
                            },
                        }
                    },
                    loadIndicator,
                }
            }
        };
    }

    /// <summary>
    /// A compact row for one search match: flag, title and subtitle.
    /// </summary>
    private static Button BuildSearchResultRow()
    {
        var button = new Button { Classes = { "srow" } };
        // Open is read from the SearchResult itself, so each match carries its own action.
        button.Bind(Button.CommandProperty, new Binding("Open"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        button.Content = grid;

        var flagBorder = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            BorderThickness = new Thickness(1),
        };
        // Unlike the country and recent rows, only the border brush is bound here, so the circle
        // has no Btn fill behind the flag.
        BindResource(flagBorder, Border.BorderBrushProperty, "Sep");
        flagBorder.Child = new Image
        {
            Stretch = Stretch.UniformToFill,
            [!Image.SourceProperty] = new Binding("Code") { Converter = Converter("Flag") },
        };
        grid.Children.Add(flagBorder);

        var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(text, 1);
        text.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("Title") });
        text.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            FontSize = 12,
            [!TextBlock.TextProperty] = new Binding("Subtitle"),
        });
        grid.Children.Add(text);

        return button;
    }

    /// <summary>
    /// One recent place. The command lives on the list's view model, so it is reached through the
    /// ItemsControl, with the row's RecentLocation as its parameter.
    /// </summary>
    private static Button BuildRecentLocationRow()
    {
        var button = new Button { Classes = { "srow" } };
        // FindAncestor climbs from the button to the nearest ItemsControl, the recents list, whose
        // DataContext is the Locations view model.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ConnectRecentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // An empty Binding passes the row's own DataContext, the RecentLocation, as the parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        button.Content = grid;

        var flagBorder = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            BorderThickness = new Thickness(1),
        };
        BindResource(flagBorder, Border.BackgroundProperty, "Btn");
        BindResource(flagBorder, Border.BorderBrushProperty, "Sep");
        flagBorder.Child = new Image
        {
            Stretch = Stretch.UniformToFill,
            [!Image.SourceProperty] = new Binding("CountryCode") { Converter = Converter("Flag") },
        };
        grid.Children.Add(flagBorder);

        var label = new TextBlock
        {
            Margin = new Thickness(10, 0, 10, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Label"),
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        // The caption is fixed text; it does not vary by entry.
        var caption = new TextBlock
        {
            Classes = { "caption" },
            Text = "Last used",
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(caption, 2);
        grid.Children.Add(caption);

        return button;
    }

    /// <summary>
    /// A centered pill button whose command is bound by path against the DataContext where it is
    /// placed; in the browser that is Locations.
    /// </summary>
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
    /// Glyph text styled by the "icon" class.
    /// </summary>
    private static TextBlock Icon(string glyph) => new() { Classes = { "icon" }, Text = glyph };

    /// <summary>
    /// Binds through GetResourceObservable, so the property tracks the resource as found from the
    /// target's position and updates when that resource changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Looks only in application resources. With no Application, or no converter under the key, it
    /// returns null, and bindings that use it then run without a converter.
    /// </summary>
    private static IValueConverter? Converter(string key) =>
        Application.Current?.FindResource(key) as IValueConverter;

    /// <summary>
    /// Wraps the "Is" converter. The parameter carries the accepted views, such as "Countries" or
    /// "Country|City", to compare with the value at the path.
    /// </summary>
    private static Binding ViewIs(string path, string views) =>
        new(path) { Converter = Converter("Is"), ConverterParameter = views };

    /// <summary>
    /// Wraps the "Truthy" converter, used here for LoadError, FilterEmptyTitle and the Count of the
    /// country and city collections.
    /// </summary>
    private static Binding WhenTruthy(string path) =>
        new(path) { Converter = Converter("Truthy") };
}
