/*
 * Hosts a tabbed set of WebView2 browser views inside one desktop window, with a tab strip that
 * also serves as the window's custom title bar. Tabs are created as strip items first, and each
 * one gets its web view only when it is first activated or navigated, sharing one static WebView2
 * environment. Start runs once on load and restores the saved tabs, and a later Snapshot turns the
 * strip's current order back into saved state. Changes are batched through a one-second save timer
 * that exists only after AttachWindow, and the owner is told about moves, closes, activation and
 * saves through events.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using UiButton = Microsoft.UI.Xaml.Controls.Button;

namespace ObdeTro.Mobile.Platforms.Windows;

internal sealed class DesktopTabs : IDisposable
{
    /// <summary>
    /// Upper bound on open tabs, checked by CanAdd and also used to cap how many saved tabs Start
    /// restores.
    /// </summary>
    internal const int MaximumTabs = 30;

    private readonly TabView strip;
    private readonly Grid host = new();
    /// <summary>
    /// Empty, transparent area beside the link button that AttachWindow registers as the window's
    /// drag region. Its minimum width is widened by UpdateInsets to clear the caption buttons.
    /// </summary>
    private readonly Grid dragRegion = new() { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), MinWidth = 180 };
    /// <summary>
    /// Spacer in the strip header whose width UpdateInsets grows by the title bar's left inset.
    /// </summary>
    private readonly Border header = new() { Width = 8 };
    private readonly UiButton linkButton = new();
    /// <summary>
    /// The flyout, box and error text are built once, on the first ShowOpenLink, and then reused.
    /// </summary>
    private Flyout? linkFlyout;
    private TextBox? linkBox;
    private TextBlock? linkError;
    /// <summary>
    /// Tabs in the order they were added; the visible order is read from the strip through Ordered.
    /// </summary>
    private readonly List<DesktopTab> tabs = [];
    private readonly Func<DesktopTab, CoreWebView2, Task> prepare;
    private readonly SavedDesktopWindow initial;
    private readonly bool keepLastTab;
    /// <summary>
    /// Static, so every instance shares one environment task, and the first load creates it.
    /// LoadAsync clears it again if it faulted.
    /// </summary>
    private static Task<CoreWebView2Environment>? environment;
    private Microsoft.UI.Xaml.Window? window;
    /// <summary>
    /// Created by AttachWindow, so no save is scheduled before a window is attached.
    /// </summary>
    private DispatcherQueueTimer? saveTimer;
    /// <summary>
    /// Address asked for through OpenAddress before Start ran; Start consumes and clears it.
    /// </summary>
    private string? pendingStartAddress;
    private bool visible = true;
    private bool started;
    private bool disposed;

    internal Grid Root { get; } = new();
    internal DesktopTab? Active { get; private set; }
    /// <summary>
    /// Follows the strip's items, so it reflects drag reordering, and depends on every item's Tag
    /// holding its DesktopTab.
    /// </summary>
    internal List<DesktopTab> Ordered =>
        strip.TabItems.OfType<TabViewItem>().Select(item => (DesktopTab)item.Tag).ToList();
    internal bool CanAdd => !disposed && tabs.Count < MaximumTabs;
    internal event Action<DesktopTab>? ActiveChanged;
    internal event Action<DesktopTab, bool>? MoveRequested;
    internal event Action? SaveRequested, Started;
    internal event Action<DesktopTab>? TabClosing;
    internal event Action? LastTabClosed;

    internal static string StartAddress => "https://portal.example/dashboard";

    internal DesktopTabs(
        Func<DesktopTab, CoreWebView2, Task> prepare,
        SavedDesktopWindow initial,
        bool keepLastTab)
    {
        this.prepare = prepare;
        this.initial = initial;
        this.keepLastTab = keepLastTab;
        // Dropping tabs onto this strip is turned off; a tab dragged outside it is handed to the
        // owner through MoveRequested instead.
        strip = new TabView
        {
            IsAddTabButtonVisible = true,
            TabWidthMode = TabViewWidthMode.Equal,
            CloseButtonOverlayMode = TabViewCloseButtonOverlayMode.Auto,
            CanReorderTabs = true,
            CanDragTabs = true,
            AllowDropTabs = false,
            VerticalAlignment = VerticalAlignment.Bottom,
            TabStripHeader = header,
            TabStripFooter = Footer()
        };
        // The tab close button and Open link already describe these actions.
        ToolTipService.SetToolTip(strip, null);
        strip.AddTabButtonClick += (_, _) =>
        {
            if (CanAdd) Add(StartAddress, true);
        };
        // Drags are cancelled for items without a tab and for tabs whose address
        // DesktopSessionStore.CanMove rejects, so such tabs cannot be torn out.
        strip.TabDragStarting += (_, args) =>
        {
            var drag = (args.Tab as FrameworkElement)?.Tag as DesktopTab;
            if (drag is null || !DesktopSessionStore.CanMove(drag.Address))
            {
                args.Cancel = true;
                return;
            }
            args.Data.Properties["ObdeTroTab"] = drag.Title;
            args.Data.RequestedOperation = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        };
        strip.TabDroppedOutside += (_, args) =>
        {
            // The true flag marks a move started by dropping outside the strip; the context menu
            // raises the same event with false.
            if ((args.Tab as FrameworkElement)?.Tag is DesktopTab drag)
                MoveRequested?.Invoke(drag, true);
        };
        strip.TabCloseRequested += (_, args) =>
        {
            if ((args.Tab as FrameworkElement)?.Tag is DesktopTab tab) Close(tab);
        };
        // Selection is the single path into Activate, so Select and the strip's own clicks both
        // activate through here.
        strip.SelectionChanged += (_, _) =>
        {
            if (strip.SelectedItem is TabViewItem item &&
                item.Tag is DesktopTab selected)
                Activate(selected);
        };
        // Reordering and removal change the saved order, so they restart the save timer too.
        strip.TabItemsChanged += (_, _) => ScheduleSave();

        Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(strip, 0);
        Grid.SetRow(host, 1);
        Root.Children.Add(strip);
        Root.Children.Add(host);
        // Hidden placement keeps the accelerators below from showing key tooltips on the root.
        Root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        // Each shortcut maps to a command string that Command handles, so the keyboard and other
        // callers share one dispatch path.
        Accelerator(global::Windows.System.VirtualKey.T,
            global::Windows.System.VirtualKeyModifiers.Control, "new");
        Accelerator(global::Windows.System.VirtualKey.W,
            global::Windows.System.VirtualKeyModifiers.Control, "close");
        Accelerator(global::Windows.System.VirtualKey.L,
            global::Windows.System.VirtualKeyModifiers.Control, "open-link");
        Accelerator(global::Windows.System.VirtualKey.Tab,
            global::Windows.System.VirtualKeyModifiers.Control, "next");
        Accelerator(global::Windows.System.VirtualKey.Tab,
            global::Windows.System.VirtualKeyModifiers.Control |
            global::Windows.System.VirtualKeyModifiers.Shift, "previous");
        // VirtualKey digits are consecutive, so Number0 plus 1 to 9 gives the keys for Ctrl+1
        // through Ctrl+9.
        for (var index = 1; index <= 9; index++)
            Accelerator(global::Windows.System.VirtualKey.Number0 + index,
                global::Windows.System.VirtualKeyModifiers.Control,
                "select-" + index);

        // Insets need the XamlRoot scale, which is only available once loaded; Start ignores every
        // call after its first.
        Root.Loaded += (_, _) =>
        {
            UpdateInsets();
            Start();
        };
    }

    /// <summary>
    /// Builds the strip footer, with the link button in an auto-sized column and the drag region
    /// filling the rest.
    /// </summary>
    private Grid Footer()
    {
        linkButton.Content = new FontIcon
        {
            Glyph = "\uE71B",
            FontSize = 12,
            FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets")
        };
        linkButton.Width = 32;
        linkButton.Height = 32;
        linkButton.Padding = new Thickness(0);
        linkButton.Margin = new Thickness(2, 0, 2, 0);
        linkButton.CornerRadius = new CornerRadius(4);
        linkButton.BorderThickness = new Thickness(0);
        linkButton.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        linkButton.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(linkButton, "Otwórz link (Ctrl+L)");
        AutomationProperties.SetName(linkButton, "Otwórz link");
        linkButton.Click += (_, _) => ShowOpenLink();
        var footer = new Grid();
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(linkButton, 0);
        Grid.SetColumn(dragRegion, 1);
        footer.Children.Add(linkButton);
        footer.Children.Add(dragRegion);
        return footer;
    }

    /// <summary>
    /// The flyout is created on first use only. On every open it gets a fresh presenter style
    /// matching the root's current theme, an empty box and a hidden error.
    /// </summary>
    private void ShowOpenLink()
    {
        if (disposed) return;
        if (linkFlyout == null)
        {
            linkBox = new TextBox { PlaceholderText = "Wklej link do ObdeTro", Width = 380 };
            AutomationProperties.SetName(linkBox, "Link do ObdeTro");
            linkError = new TextBlock
            {
                Text = "To nie jest link do ObdeTro (portal.example).",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380,
                Visibility = Visibility.Collapsed,
                Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 196, 43, 28))
            };
            var open = new UiButton { Content = "Otwórz", MinWidth = 96 };
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(
                    "AccentButtonStyle", out var style) &&
                style is Style accentStyle)
                open.Style = accentStyle;
            var cancel = new UiButton { Content = "Anuluj", MinWidth = 96 };
            open.Click += (_, _) => OpenLink();
            cancel.Click += (_, _) => linkFlyout?.Hide();
            linkBox.KeyDown += (_, args) =>
            {
                if (args.Key == global::Windows.System.VirtualKey.Enter)
                {
                    args.Handled = true;
                    OpenLink();
                }
            };
            linkBox.TextChanged += (_, _) =>
            {
                if (linkError != null) linkError.Visibility = Visibility.Collapsed;
            };
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            buttons.Children.Add(open);
            buttons.Children.Add(cancel);
            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(new TextBlock
            {
                Text = "Otwórz link",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });
            content.Children.Add(linkBox);
            content.Children.Add(linkError);
            content.Children.Add(buttons);
            linkFlyout = new Flyout
            {
                Content = content,
                Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft
            };
            // Focus is set once the flyout has opened, so the pasted or typed link goes straight
            // into the box.
            linkFlyout.Opened += (_, _) => linkBox.Focus(FocusState.Programmatic);
        }
        var presenterStyle = new Style(typeof(FlyoutPresenter));
        presenterStyle.Setters.Add(new Setter(FrameworkElement.RequestedThemeProperty, Root.ActualTheme));
        linkFlyout.FlyoutPresenterStyle = presenterStyle;
        linkBox!.Text = string.Empty;
        linkError!.Visibility = Visibility.Collapsed;
        linkFlyout.ShowAt(linkButton);
        // Not awaited; the prefill fills the box later if the clipboard holds a usable link.
        _ = PrefillFromClipboardAsync();
    }

    /// <summary>
    /// Reads clipboard text and puts it in the box only when DeepLink accepts it as a pasted link,
    /// then selects it so typing replaces it.
    /// </summary>
    private async Task PrefillFromClipboardAsync()
    {
        try
        {
            var content = global::Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (!content.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                return;
            var text = await content.GetTextAsync();
            // Only fill a box the user has not started typing in.
            if (linkBox is { Text.Length: 0 } &&
                DeepLink.TryFromPastedLink(text, out _))
            {
                linkBox.Text = text.Trim();
                linkBox.SelectAll();
            }
        }
        catch (Exception)
        {
            // The clipboard may be busy or hold other content; the empty field stands.
        }
    }

    /// <summary>
    /// Enter in the box and the open button both come here. Text DeepLink rejects shows the error
    /// and leaves the flyout open. Otherwise the address goes to the active tab, or to a new tab if
    /// none is active and there is room.
    /// </summary>
    private void OpenLink()
    {
        if (linkBox == null || linkError == null || disposed) return;
        if (!DeepLink.TryFromPastedLink(linkBox.Text, out var address))
        {
            linkError.Visibility = Visibility.Visible;
            return;
        }
        linkFlyout?.Hide();
        if (Active != null)
            NavigateActive(address);
        else if (CanAdd)
            Add(address, true);
    }

    private void Accelerator(
        global::Windows.System.VirtualKey key,
        global::Windows.System.VirtualKeyModifiers modifiers, string command)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, args) =>
        {
            args.Handled = true;
            Command(command);
        };
        Root.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// Hides the MAUI title bar, creating one if the window had none, so the tab strip can draw in
    /// its place.
    /// </summary>
    internal void AttachWindow(Microsoft.Maui.Controls.Window mauiWindow, Microsoft.UI.Xaml.Window native)
    {
        window = native;
        if (mauiWindow.TitleBar is not Microsoft.Maui.Controls.TitleBar title)
            title = new Microsoft.Maui.Controls.TitleBar();
        mauiWindow.TitleBar = title;
        title.IsVisible = false;
        // Queued on the window's dispatcher, so it runs after this call returns; it checks
        // disposed because disposal may happen in between.
        native.DispatcherQueue.TryEnqueue(() =>
        {
            if (disposed) return;
            native.ExtendsContentIntoTitleBar = true;
            native.AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
            // Makes the empty footer area drag the window.
            native.SetTitleBar(dragRegion);
            ApplyTheme(Active?.Dark);
            UpdateInsets();
        });
        native.AppWindow.Changed += WindowChanged;
        // One-shot timer: ScheduleSave restarts it, so a burst of changes leads to one save a
        // second after the last of them.
        saveTimer = native.DispatcherQueue.CreateTimer();
        saveTimer.Interval = TimeSpan.FromSeconds(1);
        saveTimer.IsRepeating = false;
        saveTimer.Tick += (_, _) => SaveNow();
    }

    private void WindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (!disposed && (args.DidSizeChange || args.DidPresenterChange))
            UpdateInsets();
    }

    /// <summary>
    /// Converts the title bar's insets through the rasterization scale and pads them so the strip
    /// clears the system areas. At scale 1.5 with a right inset of 210, the drag region's minimum
    /// width becomes 140 + 48 = 188.
    /// </summary>
    private void UpdateInsets()
    {
        if (window is null || disposed) return;
        var scale = Root.XamlRoot?.RasterizationScale ?? 1;
        var title = window.AppWindow.TitleBar;
        dragRegion.MinWidth = title.RightInset / scale + 48;
        header.Width = title.LeftInset / scale + 8;
    }

    /// <summary>
    /// Runs once, from the first Loaded. It restores saved tabs that pass both link rules, at most
    /// MaximumTabs of them, adding them unselected so none loads a view yet.
    /// </summary>
    private void Start()
    {
        if (started || disposed) return;
        started = true;
        var tabsToOpen = initial.Tabs
            .Where(t => DesktopLinkRules.IsTrustedOrigin(t.Address) &&
                !DesktopLinkRules.IsAuthenticationBoundary(t.Address))
            .Take(MaximumTabs)
            .ToList();
        var pendingAddress = pendingStartAddress;
        pendingStartAddress = null;
        // With nothing to restore, one tab opens at the pending address or, failing that, the
        // start address.
        if (tabsToOpen.Count == 0)
        {
            Add(pendingAddress ?? StartAddress, true);
            Started?.Invoke();
            return;
        }
        foreach (var tab in tabsToOpen)
            Add(tab.Address, false, tab.Title);
        // The saved index is clamped into range, so a saved 7 with 3 restored tabs selects the
        // third. That selection activates and loads only this tab.
        var selectedIndex = Math.Clamp(initial.Selected, 0, tabsToOpen.Count - 1);
        strip.SelectedItem = Ordered[selectedIndex].Item;
        if (pendingAddress != null)
            NavigateActive(pendingAddress);
        Started?.Invoke();
    }

    /// <summary>
    /// Before Start, only the latest requested address is kept, and Start opens it. After Start it
    /// replaces the active tab's page, or opens a new tab when none is active.
    /// </summary>
    internal void OpenAddress(string address)
    {
        if (disposed) return;
        if (!started)
        {
            pendingStartAddress = address;
            return;
        }
        if (Active is null)
            Add(address, true);
        else
            NavigateActive(address);
    }

    /// <summary>
    /// Creates the strip item, its context menu and the tab record, but no web view; the view is
    /// made on first activation. The caller must check CanAdd, since Add itself does not.
    /// </summary>
    internal DesktopTab Add(string address, bool select, string? title = null)
    {
        var header = new TextBlock
        {
            Text = Clip(title),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            MaxWidth = 220
        };
        var item = new TabViewItem { Header = header, IsClosable = true };
        var tab = new DesktopTab(item, address, Clip(title));
        item.Tag = tab;
        var menu = new MenuFlyout();
        var move = new MenuFlyoutItem
        {
            Text = "Przenieś do nowego okna",
            Icon = new FontIcon { Glyph = "\uE8A7" }
        };
        move.Click += (_, _) => MoveRequested?.Invoke(tab, false);
        menu.Items.Add(move);
        // Move is re-evaluated each time the menu opens, because the tab's address can change
        // after the menu is built.
        menu.Opening += (_, _) =>
        {
            move.IsEnabled = !tab.Closed && DesktopSessionStore.CanMove(tab.Address);
            var presenterStyle = new Style(typeof(MenuFlyoutPresenter));
            presenterStyle.Setters.Add(new Setter(FrameworkElement.RequestedThemeProperty, Root.ActualTheme));
            menu.MenuFlyoutPresenterStyle = presenterStyle;
        };
        item.ContextFlyout = menu;
        ToolTipService.SetToolTip(item, tab.Title);
        tabs.Add(tab);
        strip.TabItems.Add(item);
        if (select) strip.SelectedItem = item;
        ScheduleSave();
        return tab;
    }

    /// <summary>
    /// Caches the load task on the tab, so repeated activations and navigations share one load
    /// until LoadAsync clears it after a failure.
    /// </summary>
    private Task? EnsureLoadedAsync(DesktopTab tab) => tab.Loading ??= LoadAsync(tab);

    private static Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        var (engine, arguments) = DesktopMenuConfiguration.Renderer(
            Environment.GetEnvironmentVariable("OBDETRO_MENU_RENDERER"));
        var options = new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = arguments };
        return CoreWebView2Environment.CreateWithOptionsAsync(null, null, options).AsTask();
    }

    /// <summary>
    /// Adds the view to the host at once and lets UpdateVisibility hide it unless the tab is
    /// active. It then waits for the shared environment, runs the owner's prepare callback and
    /// navigates to any pending address.
    /// </summary>
    private async Task LoadAsync(DesktopTab tab)
    {
        var webView = new WebView2 { Visibility = Visibility.Visible };
        tab.View = webView;
        host.Children.Add(webView);
        UpdateVisibility();
        try
        {
            await webView.EnsureCoreWebView2Async(
                await (environment ??= CreateEnvironmentAsync()));
            // The tab may have closed, or the object been disposed, during the awaits; Close and
            // Dispose have then already closed the view.
            if (tab.Closed || disposed) return;
            await prepare(tab, webView.CoreWebView2);
            if (!tab.Closed && tab.PendingAddress is { } address)
                webView.CoreWebView2.Navigate(address);
        }
        catch (Exception)
        {
            // A failed start forgets a failed environment and drops the view and the cached load,
            // so the next activation or navigation starts again with the pending address queued.
            if (environment is { IsFaulted: true }) environment = null;
            if (tab.Closed || disposed) return;
            host.Children.Remove(webView);
            webView.Close();
            tab.View = null;
            tab.Loading = null;
        }
    }

    /// <summary>
    /// Ignores closed tabs, since the strip can still report one during removal. It makes the tab
    /// active, shows only its view, starts its load if needed, and applies its theme and title.
    /// </summary>
    private void Activate(DesktopTab tab)
    {
        if (tab.Closed || disposed) return;
        Active = tab;
        UpdateVisibility();
        if (tab.View == null) _ = EnsureLoadedAsync(tab);
        ApplyTheme(tab.Dark);
        if (window != null) window.Title = tab.Title;
        ActiveChanged?.Invoke(tab);
        ScheduleSave();
        Focus(tab);
    }

    /// <summary>
    /// Focus is queued and rechecked against Active, so a quick switch to another tab does not pull
    /// focus back.
    /// </summary>
    private void Focus(DesktopTab tab)
    {
        if (!visible) return;
        if (tab.View is { } view)
            view.DispatcherQueue.TryEnqueue(() =>
            {
                if (ReferenceEquals(Active, tab))
                    view.Focus(FocusState.Programmatic);
            });
    }

    private void UpdateVisibility()
    {
        foreach (var tab in tabs)
            if (tab.View is { } view)
                view.Visibility = visible && ReferenceEquals(tab, Active)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
    }

    /// <summary>
    /// Focus is restored only on a change from hidden to shown.
    /// </summary>
    internal void SetVisible(bool value)
    {
        var shown = value && !visible;
        visible = value;
        UpdateVisibility();
        if (shown && Active is { } active)
            Focus(active);
    }

    internal void Select(DesktopTab tab)
    {
        if (!tab.Closed) strip.SelectedItem = tab.Item;
    }

    /// <summary>
    /// When closing the active tab among others, the right neighbour is selected first, or the left
    /// one for the last tab, so activation moves before removal. With keepLastTab, closing the only
    /// tab first opens a fresh start tab.
    /// </summary>
    internal void Close(DesktopTab? tab)
    {
        if (tab is null || tab.Closed || disposed) return;
        var final = tabs.Count == 1;
        if (final && keepLastTab)
        {
            Add(StartAddress, true);
        }
        else if (!final && ReferenceEquals(tab, Active))
        {
            var ordered = Ordered;
            var index = ordered.IndexOf(tab);
            Select(index + 1 < ordered.Count ? ordered[index + 1] : ordered[index - 1]);
        }
        // Raised before the tab is marked closed and removed, so handlers still see it open and in
        // place.
        TabClosing?.Invoke(tab);
        tab.Closed = true;
        if (ReferenceEquals(Active, tab)) Active = null;
        strip.TabItems.Remove(tab.Item);
        tabs.Remove(tab);
        var webView = tab.View;
        if (webView != null)
        {
            host.Children.Remove(webView);
            webView.Close();
        }
        ScheduleSave();
        if (final) LastTabClosed?.Invoke();
    }

    /// <summary>
    /// Reads the order and active index once, then dispatches the string commands used by the
    /// accelerators.
    /// </summary>
    internal void Command(string command)
    {
        if (disposed) return;
        var ordered = Ordered;
        var index = Active == null ? -1 : ordered.IndexOf(Active);
        switch (command)
        {
            case "new":
                if (CanAdd) Add(StartAddress, true);
                return;
            case "close":
                Close(Active);
                return;
            case "open-link":
                ShowOpenLink();
                return;
            case "next":
                // Wraps around: with three tabs and the third active, (2 + 1) % 3 selects the
                // first.
                if (ordered.Count > 1) Select(ordered[(index + 1) % ordered.Count]);
                return;
            case "previous":
                if (ordered.Count > 1)
                    Select(ordered[(index - 1 + ordered.Count) % ordered.Count]);
                return;
        }
        // Ctrl+9 always picks the last tab; other numbers are capped at the tab count, so select-5
        // with three tabs picks the third.
        if (command.StartsWith("select-", StringComparison.Ordinal) &&
            int.TryParse(command.AsSpan(7), out var number) &&
            number >= 1 && number <= 9 && ordered.Count > 0)
            Select(number == 9 ? ordered[^1] : ordered[Math.Min(number, ordered.Count) - 1]);
    }

    /// <summary>
    /// A tab whose web view core already exists navigates at once; otherwise the address is stored
    /// as pending, and the load started here navigates to it when ready.
    /// </summary>
    internal void NavigateActive(string address)
    {
        var tab = Active;
        if (tab is null) return;
        if (tab.Core is { } core)
            core.Navigate(address);
        else
        {
            tab.PendingAddress = address;
            _ = EnsureLoadedAsync(tab);
        }
    }

    internal void SetTitle(DesktopTab tab, string? title)
    {
        tab.Title = Clip(title);
        if (tab.Item.Header is TextBlock label) label.Text = tab.Title;
        ToolTipService.SetToolTip(tab.Item, tab.Title);
        if (ReferenceEquals(tab, Active) && window != null)
            window.Title = tab.Title;
        ScheduleSave();
    }

    /// <summary>
    /// A null preference follows the system theme, and the resolved value also colours the
    /// background and caption buttons.
    /// </summary>
    internal void ApplyTheme(bool? dark)
    {
        Root.RequestedTheme = dark switch
        {
            true => ElementTheme.Dark,
            false => ElementTheme.Light,
            _ => ElementTheme.Default
        };
        var resolvedDark = dark ?? Root.ActualTheme == ElementTheme.Dark;
        Root.Background = new SolidColorBrush(resolvedDark
            ? global::Windows.UI.Color.FromArgb(255, 17, 19, 23)
            : global::Windows.UI.Color.FromArgb(255, 233, 233, 230));
        if (window is null) return;
        var titleBar = window.AppWindow.TitleBar;
        // Caption button backgrounds stay transparent so the strip shows through, with only a
        // translucent overlay on hover.
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonForegroundColor = resolvedDark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
        titleBar.ButtonInactiveForegroundColor = resolvedDark ? Microsoft.UI.Colors.LightGray : Microsoft.UI.Colors.DimGray;
        titleBar.ButtonHoverBackgroundColor = resolvedDark
            ? global::Windows.UI.Color.FromArgb(40, 255, 255, 255)
            : global::Windows.UI.Color.FromArgb(24, 0, 0, 0);
        titleBar.ButtonHoverForegroundColor = titleBar.ButtonForegroundColor;
    }

    internal void ScheduleSave()
    {
        if (disposed || !started || saveTimer is null) return;
        saveTimer.Stop();
        saveTimer.Start();
    }

    internal void SaveNow()
    {
        if (started && !disposed)
            SaveRequested?.Invoke();
    }

    /// <summary>
    /// Before Start, the saved state is returned unchanged apart from the placement. After it, open
    /// tabs are saved in strip order with the active tab's index, falling back to 0, and the result
    /// goes through DesktopSessionStore.Normalize.
    /// </summary>
    internal SavedDesktopWindow Snapshot(SavedDesktopPlacement? placement)
    {
        if (!started) return initial with { Placement = placement ?? initial.Placement };
        var ordered = Ordered.Where(tab => !tab.Closed).ToList();
        var selected = Active == null ? 0 : Math.Max(0, ordered.IndexOf(Active));
        return DesktopSessionStore.Normalize(new SavedDesktopWindow(
            ordered.Select(tab => new SavedTab(tab.Address ?? "", tab.Title)).ToList(),
            selected,
            placement));
    }

    /// <summary>
    /// Used for headers, tooltips, window titles and saved titles, so they all share one limit of
    /// 200 characters.
    /// </summary>
    private static string Clip(string? title)
    {
        // A null or blank title shows as "ObdeTro"; control characters are dropped before the
        // length is counted.
        var value = string.IsNullOrWhiteSpace(title)
            ? "ObdeTro"
            : new string(title.Where(c => !char.IsControl(c)).ToArray());
        // A 250-character title keeps its first 200 characters, or 199 when character 199 is a
        // high surrogate, so a surrogate pair is never split.
        return value.Length <= 200 ? value : value[..(char.IsHighSurrogate(value[199]) ? 199 : 200)];
    }

    /// <summary>
    /// Stops the timer before setting the flag, then unhooks the window event and closes every
    /// view. The strip items are left in place.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        saveTimer?.Stop();
        disposed = true;
        if (window != null)
            window.AppWindow.Changed -= WindowChanged;
        foreach (var tab in tabs)
        {
            tab.Closed = true;
            tab.View?.Close();
        }
        tabs.Clear();
    }
}
