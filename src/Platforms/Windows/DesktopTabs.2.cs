/*
 * Hosts a bounded strip of browser tabs in a desktop window, where each tab owns a lazily created
 * WebView2 stacked in one shared host grid, and only the active tab's view is shown. Tab-strip
 * events, keyboard accelerators and the open-link flyout all route into Add, Close, Select and
 * Command, and selecting a tab runs Activate, which loads its view on first use. Root.Loaded calls
 * Start once, which restores saved tabs from the store, and later changes are saved through a
 * one-second debounce timer. That timer exists only after AttachWindow, which also extends content
 * into the title bar and keeps the caption-button insets in sync.
 */
namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>
/// Bounded in-app tab strip for the desktop shell.
/// </summary>
internal sealed class DesktopTabs : IDisposable
{
    /// <summary>
    /// Upper limit on open tabs, enforced through CanAdd for every user-initiated add.
    /// </summary>
    internal const int MaximumTabs = 30;
    /// <summary>
    /// Caps both how many saved tabs Start restores and how many SaveNow writes, so a session with
    /// 30 tabs is persisted as its first 20 eligible ones.
    /// </summary>
    private const int RestoredTabs = 20;
    /// <summary>
    /// Called once per tab after its CoreWebView2 exists and before its first queued navigation.
    /// </summary>
    private readonly Func<DesktopTab, Microsoft.Web.WebView2.Core.CoreWebView2, Task> prepare;
    private readonly DesktopTabStore store;
    private readonly Microsoft.UI.Xaml.Controls.TabView strip;
    /// <summary>
    /// Holds every loaded WebView2 in one cell; UpdateVisibility decides which one shows.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.Grid host = new();
    /// <summary>
    /// Registered as the window's title bar in AttachWindow, so this empty footer area drags the
    /// window; its MinWidth is later set to reserve room for the caption buttons.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.Grid dragRegion = new()
    {
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
        MinWidth = 180,
    };
    /// <summary>
    /// Spacer in front of the tabs whose width UpdateInsets grows by the title bar's left inset.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.Border header = new() { Width = 8 };
    private readonly Microsoft.UI.Xaml.Controls.Button linkButton = new();
    private Microsoft.UI.Xaml.Controls.Flyout? linkFlyout;
    private Microsoft.UI.Xaml.Controls.TextBox? linkBox;
    private Microsoft.UI.Xaml.Controls.TextBlock? linkError;
    private readonly List<DesktopTab> tabs = [];
    /// <summary>
    /// One environment task shared by every tab, created on the first load and cleared again only
    /// if it faulted.
    /// </summary>
    private Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment>? environment;
    private Microsoft.UI.Xaml.Window? window;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? saveTimer;
    private bool visible = true;
    private bool started;
    private bool disposed;
    /// <summary>
    /// Address received through OpenAddress before Start has run; Start consumes it exactly once.
    /// </summary>
    private string? pendingStartAddress;

    internal DesktopTabs(
        Func<DesktopTab, Microsoft.Web.WebView2.Core.CoreWebView2, Task> prepare,
        DesktopTabStore store)
    {
        this.prepare = prepare;
        this.store = store;
        strip = new()
        {
            IsAddTabButtonVisible = true,
            TabWidthMode = Microsoft.UI.Xaml.Controls.TabViewWidthMode.Equal,
            CloseButtonOverlayMode = Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode.Auto,
            CanReorderTabs = true,
            CanDragTabs = false,
            AllowDropTabs = false,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom,
            TabStripHeader = header,
            TabStripFooter = Footer(),
        };
        // Clears any tooltip on the strip itself so only per-tab tooltips appear.
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(strip, null);
        strip.AddTabButtonClick += (_, _) =>
        {
            // Same cap check as the "new" command, so the add button and Ctrl+T behave alike at 30
            // tabs.
            if (CanAdd) Add(StartAddress, true);
        };
        strip.TabCloseRequested += (_, args) =>
        {
            if (args.Tab?.Tag is DesktopTab closing) Close(closing);
        };
        strip.SelectionChanged += (_, _) =>
        {
            // Tabs become active only through the strip's selection, so setting strip.SelectedItem
            // anywhere in this class is what triggers Activate.
            if (strip.SelectedItem is Microsoft.UI.Xaml.Controls.TabViewItem { Tag: DesktopTab selected })
                Activate(selected);
        };
        strip.TabItemsChanged += (_, _) => ScheduleSave();
        // Row 0 sizes to the strip and row 1 gives the rest of the height to the web content host.
        Root.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
        Root.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        Microsoft.UI.Xaml.Controls.Grid.SetRow(strip, 0);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(host, 1);
        Root.Children.Add(strip);
        Root.Children.Add(host);
        // Hides accelerator hints in tooltips while keeping the shortcuts active.
        Root.KeyboardAcceleratorPlacementMode = Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
        Accelerator(global::Windows.System.VirtualKey.T, global::Windows.System.VirtualKeyModifiers.Control, "new");
        Accelerator(global::Windows.System.VirtualKey.W, global::Windows.System.VirtualKeyModifiers.Control, "close");
        Accelerator(global::Windows.System.VirtualKey.L, global::Windows.System.VirtualKeyModifiers.Control, "open-link");
        Accelerator(global::Windows.System.VirtualKey.Tab, global::Windows.System.VirtualKeyModifiers.Control, "next");
        Accelerator(global::Windows.System.VirtualKey.Tab,
            global::Windows.System.VirtualKeyModifiers.Control | global::Windows.System.VirtualKeyModifiers.Shift, "previous");
        // Number0 + 1..9 yields the keys Number1 to Number9, producing commands "select-1" to
        // "select-9".
        for (int number = 1; number <= 9; number++)
            Accelerator(global::Windows.System.VirtualKey.Number0 + number,
                global::Windows.System.VirtualKeyModifiers.Control, "select-" + number.ToString());
        // Start is guarded by the started flag, so a repeated Loaded event only refreshes the
        // insets.
        Root.Loaded += (_, _) =>
        {
            UpdateInsets();
            Start();
        };
    }

    internal Microsoft.UI.Xaml.Controls.Grid Root { get; } = new();
    internal DesktopTab? Active { get; private set; }
    internal event Action<DesktopTab>? ActiveChanged;
    internal event Action? LastTabClosed;
    internal List<DesktopTab> Ordered =>
        [.. strip.TabItems.OfType<Microsoft.UI.Xaml.Controls.TabViewItem>().Select(item => (DesktopTab)item.Tag)];
    /// <summary>
    /// Disposal also blocks adding, so late commands cannot create tabs on a torn-down strip.
    /// </summary>
    internal bool CanAdd => !disposed && tabs.Count < MaximumTabs;
    internal static string StartAddress => "https://portal.example/dashboard";

    private Microsoft.UI.Xaml.Controls.Grid Footer()
    {
        linkButton.Content = new Microsoft.UI.Xaml.Controls.FontIcon
        {
            Glyph = "\uE71B",
            FontSize = 12,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
        };
        linkButton.Width = 32;
        linkButton.Height = 32;
        linkButton.Padding = new Microsoft.UI.Xaml.Thickness(0);
        linkButton.Margin = new Microsoft.UI.Xaml.Thickness(2, 0, 2, 0);
        linkButton.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4);
        linkButton.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
        linkButton.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        linkButton.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(linkButton, "Otwórz link (Ctrl+L)");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(linkButton, "Otwórz link");
        linkButton.Click += (_, _) => ShowOpenLink();
        Microsoft.UI.Xaml.Controls.Grid footer = new();
        footer.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        footer.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(linkButton, 0);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(dragRegion, 1);
        footer.Children.Add(linkButton);
        footer.Children.Add(dragRegion);
        return footer;
    }

    private void ShowOpenLink()
    {
        if (disposed) return;
        // The flyout and its controls are built once on first use and then reused; linkBox and
        // linkError are assigned only here, which the later null-forgiving uses rely on.
        if (linkFlyout is null)
        {
            linkBox = new Microsoft.UI.Xaml.Controls.TextBox { PlaceholderText = "Wklej link do ObdeTro", Width = 380 };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(linkBox, "Link do ObdeTro");
            linkError = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "To nie jest link do ObdeTro (portal.example).",
                Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(0xFF, 0xC4, 0x2B, 0x1C)),
                MaxWidth = 380,
            };
            Microsoft.UI.Xaml.Controls.Button open = new() { Content = "Otwórz", MinWidth = 96 };
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AccentButtonStyle", out var accent)
                && accent is Microsoft.UI.Xaml.Style accentStyle)
                open.Style = accentStyle;
            Microsoft.UI.Xaml.Controls.Button cancel = new() { Content = "Anuluj", MinWidth = 96 };
            open.Click += (_, _) => OpenLink();
            cancel.Click += (_, _) => linkFlyout?.Hide();
            // Enter submits like the open button, and marking it handled stops the key from
            // reaching other handlers.
            linkBox.KeyDown += (_, args) =>
            {
                if (args.Key == global::Windows.System.VirtualKey.Enter)
                {
                    args.Handled = true;
                    OpenLink();
                }
            };
            // Any edit hides a previous validation error until the next submit.
            linkBox.TextChanged += (_, _) =>
            {
                if (linkError is not null) linkError.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            };
            Microsoft.UI.Xaml.Controls.StackPanel actions = new()
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
            };
            actions.Children.Add(open);
            actions.Children.Add(cancel);
            Microsoft.UI.Xaml.Controls.StackPanel panel = new() { Spacing = 10 };
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "Otwórz link",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            });
            panel.Children.Add(linkBox);
            panel.Children.Add(linkError);
            panel.Children.Add(actions);
            linkFlyout = new Microsoft.UI.Xaml.Controls.Flyout
            {
                Content = panel,
                Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft,
            };
            // Focus is set after opening so the user can paste or type straight away.
            linkFlyout.Opened += (_, _) => linkBox?.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        }
        // The presenter style is rebuilt on every show so the flyout follows Root's current theme,
        // which ApplyTheme may have changed since the last show.
        Microsoft.UI.Xaml.Style presenterStyle = new(typeof(Microsoft.UI.Xaml.Controls.FlyoutPresenter));
        presenterStyle.Setters.Add(new Microsoft.UI.Xaml.Setter(
            Microsoft.UI.Xaml.FrameworkElement.RequestedThemeProperty, Root.ActualTheme));
        linkFlyout.FlyoutPresenterStyle = presenterStyle;
        // Each show starts from an empty box with no error; the clipboard prefill below depends on
        // the box being empty.
        linkBox!.Text = string.Empty;
        linkError!.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        linkFlyout.ShowAt(linkButton);
        // Fire-and-forget: the flyout is already visible when the clipboard text arrives.
        _ = PrefillFromClipboardAsync();
    }

    private async Task PrefillFromClipboardAsync()
    {
        try
        {
            var content = global::Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (!content.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text)) return;
            var text = await content.GetTextAsync();
            // Prefills only if the box is still empty when the asynchronous read finishes, so text
            // the user has typed meanwhile is not overwritten, and only with text the link parser
            // accepts.
            if (linkBox is { Text.Length: 0 } && DeepLink.TryFromPastedLink(text, out _))
            {
                linkBox.Text = text.Trim();
                linkBox.SelectAll();
            }
        }
        catch (Exception)
        {
            // Clipboard access is optional and can be refused by Windows.
        }
    }

    private void OpenLink()
    {
        if (linkBox is null || linkError is null || disposed) return;
        // The parsed destination, not the raw text, is what gets opened; on failure the flyout
        // stays open with the error visible.
        if (!DeepLink.TryFromPastedLink(linkBox.Text, out var destination))
        {
            linkError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            return;
        }
        linkFlyout?.Hide();
        // With no active tab and the cap reached, the link is dropped silently after the flyout
        // closes.
        if (Active is not null) NavigateActive(destination);
        else if (CanAdd) Add(destination, select: true);
    }

    private void Accelerator(global::Windows.System.VirtualKey key,
        global::Windows.System.VirtualKeyModifiers modifiers, string command)
    {
        var accelerator = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = key, Modifiers = modifiers };
        // Marking the accelerator handled keeps the key from also reaching the focused control,
        // such as the WebView2.
        accelerator.Invoked += (_, args) => { args.Handled = true; Command(command); };
        Root.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>Integrates the strip with the frameless WinUI title bar.</summary>
    internal void AttachWindow(Microsoft.Maui.Controls.Window mauiWindow, Microsoft.UI.Xaml.Window native)
    {
        window = native;
        // Reuses the window's existing title bar when it has one, and hides it so the tab strip
        // takes its place.
        var title = mauiWindow.TitleBar as Microsoft.Maui.Controls.TitleBar
            ?? new Microsoft.Maui.Controls.TitleBar();
        mauiWindow.TitleBar = title;
        title.IsVisible = false;
        // The native title-bar changes are deferred to the window's dispatcher and skipped if
        // disposal happened in between.
        native.DispatcherQueue.TryEnqueue(() =>
        {
            if (disposed) return;
            native.ExtendsContentIntoTitleBar = true;
            native.AppWindow.TitleBar.PreferredHeightOption =
                Microsoft.UI.Windowing.TitleBarHeightOption.Tall;
            native.SetTitleBar(dragRegion);
            ApplyTheme(Active?.Dark);
            UpdateInsets();
        });
        // Size and presenter changes, such as maximizing, alter the caption-button insets; Dispose
        // removes this handler.
        native.AppWindow.Changed += WindowChanged;
        // One-shot timer that ScheduleSave restarts on each change, so a burst of changes produces
        // a single save one second after the last one.
        saveTimer = native.DispatcherQueue.CreateTimer();
        saveTimer.Interval = TimeSpan.FromSeconds(1);
        saveTimer.IsRepeating = false;
        saveTimer.Tick += (_, _) => SaveNow();
    }

    private void WindowChanged(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowChangedEventArgs args)
    {
        if (!disposed && (args.DidSizeChange || args.DidPresenterChange)) UpdateInsets();
    }

    private void UpdateInsets()
    {
        if (window is null || disposed) return;
        // Insets come in physical pixels and are divided by the rasterization scale to get layout
        // units; for example, a right inset of 210 at scale 1.5 gives 140 + 48 = 188.
        var scale = Root.XamlRoot?.RasterizationScale ?? 1;
        var titleBar = window.AppWindow.TitleBar;
        dragRegion.MinWidth = titleBar.RightInset / scale + 48;
        header.Width = titleBar.LeftInset / scale + 8;
    }

    private void Start()
    {
        if (started || disposed) return;
        started = true;
        // Only saved addresses on a trusted origin that are not authentication pages are restored,
        // using the same filter as SaveNow.
        var saved = store.Load();
        var restored = saved.Tabs
            .Where(t => DesktopPage.IsTrustedOrigin(t.Address) && !DesktopPage.IsAuthenticationBoundary(t.Address))
            .Take(RestoredTabs).ToList();
        var startAddress = pendingStartAddress;
        pendingStartAddress = null;
        if (restored.Count == 0)
        {
            // With nothing to restore, a single tab opens at the pending address or else the start
            // address.
            Add(startAddress ?? StartAddress, true);
            return;
        }
        // Restored tabs are added unselected, so none of them creates a WebView2 until it is
        // activated.
        foreach (var tab in restored) Add(tab.Address, select: false, tab.Title);
        // Clamps a stale saved index into range; for example, Selected = 7 with 3 restored tabs
        // selects index 2, and a negative value selects index 0.
        int index = Math.Clamp(saved.Selected, 0, restored.Count - 1);
        strip.SelectedItem = Ordered[index].Item;
        // The pending address replaces the restored selected tab's page instead of opening a new
        // tab.
        if (startAddress is not null) NavigateActive(startAddress);
    }

    /// <summary>Opens an address in the active tab, or keeps it for startup.</summary>
    internal void OpenAddress(string address)
    {
        if (disposed) return;
        // Before Start, only the latest address is kept; earlier ones are overwritten.
        if (!started) { pendingStartAddress = address; return; }
        if (Active is null) Add(address, true);
        else NavigateActive(address);
    }

    /// <summary>
    /// Callers that bypass CanAdd, such as Start and Close, can add past the usual cap check.
    /// </summary>
    internal DesktopTab Add(string address, bool select, string? title = null)
    {
        // This local header is the tab's label and shadows the strip's header field.
        var header = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = Clip(title),
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap,
            MaxWidth = 220,
        };
        var item = new Microsoft.UI.Xaml.Controls.TabViewItem
        {
            Header = header,
            IsClosable = true,
        };
        var tab = new DesktopTab(item, address, Clip(title));
        item.Tag = tab;
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(item, tab.Title);
        tabs.Add(tab);
        strip.TabItems.Add(item);
        if (select) strip.SelectedItem = item;
        ScheduleSave();
        return tab;
    }

    /// <summary>
    /// Caches the load task on the tab, so repeated activations or navigations share one load;
    /// LoadAsync clears it on failure so a later call retries.
    /// </summary>
    private Task EnsureLoadedAsync(DesktopTab tab) => tab.Loading ??= LoadAsync(tab);

    private async Task LoadAsync(DesktopTab tab)
    {
        // The view is added to the host before the awaits, so UpdateVisibility and Close can
        // already find it while it is still initializing.
        var view = new Microsoft.UI.Xaml.Controls.WebView2 { Visibility = Microsoft.UI.Xaml.Visibility.Visible };
        tab.View = view;
        host.Children.Add(view);
        UpdateVisibility();
        try
        {
            var env = await (environment ??= Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync().AsTask());
            await view.EnsureCoreWebView2Async(env);
            // Close or Dispose may run during the await and has then already closed this view, so
            // initialization stops here.
            if (tab.Closed || disposed) return;
            await prepare(tab, view.CoreWebView2);
            // Only an address queued by NavigateActive is navigated here.
            if (!tab.Closed && tab.PendingAddress is { } address) view.CoreWebView2.Navigate(address);
            tab.PendingAddress = null;
        }
        catch (Exception)
        {
            // A failed start forgets a failed environment and drops the view and the cached load,
            // so the next activation or navigation starts again with the pending address queued.
            if (environment is { IsFaulted: true }) environment = null;
            // If the tab was closed or disposed during the failed start, Close or Dispose already
            // released the view, so it is not closed a second time.
            if (tab.Closed || disposed) return;
            host.Children.Remove(view);
            view.Close();
            tab.View = null;
            tab.Loading = null;
        }
    }

    private void Activate(DesktopTab tab)
    {
        if (tab.Closed || disposed) return;
        Active = tab;
        UpdateVisibility();
        // A tab's WebView2 is first created when the tab is activated; the load runs in the
        // background.
        if (tab.View is null) _ = EnsureLoadedAsync(tab);
        ApplyTheme(tab.Dark);
        if (window is not null) window.Title = tab.Title;
        ActiveChanged?.Invoke(tab);
        ScheduleSave();
        // Focus runs last, after UpdateVisibility has shown this tab's view.
        Focus(tab);
    }

    /// <summary>Queues keyboard focus for the tab's WebView2 while the content is visible.</summary>
    private void Focus(DesktopTab tab)
    {
        // Focus is never moved into hidden content.
        if (!visible) return;
        if (tab.View is { } view)
            view.DispatcherQueue.TryEnqueue(() =>
            {
                // The queued focus is skipped if another tab became active before it ran, so rapid
                // switching does not pull focus back.
                if (ReferenceEquals(Active, tab))
                    view.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
            });
    }

    private void UpdateVisibility()
    {
        foreach (var other in tabs)
            if (other.View is { } view)
                view.Visibility = visible && ReferenceEquals(other, Active)
                    ? Microsoft.UI.Xaml.Visibility.Visible
                    : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// <summary>Shows or hides tab content without destroying native WebView2 state.</summary>
    internal void SetVisible(bool value)
    {
        // True only on a hidden-to-shown transition, so repeated SetVisible(true) calls do not
        // move focus.
        bool restore = value && !visible;
        visible = value;
        UpdateVisibility();
        if (restore && Active is { } active) Focus(active);
    }

    internal void Select(DesktopTab tab) { if (!tab.Closed) strip.SelectedItem = tab.Item; }

    internal void Close(DesktopTab? tab)
    {
        if (tab is null || tab.Closed || disposed) return;
        // The last remaining tab is replaced rather than leaving the strip empty.
        bool last = tabs.Count == 1;
        if (last)
        {
            // A browser keeps one usable tab; create the replacement before the
            // old WebView2 is released.
            Add(StartAddress, true);
        }
        else if (ReferenceEquals(tab, Active))
        {
            // The neighbour is selected before removal so the strip does not choose on its own:
            // the right neighbour if there is one, else the left; closing the third of three tabs
            // selects the second.
            var ordered = Ordered;
            int index = ordered.IndexOf(tab);
            Select(index + 1 < ordered.Count ? ordered[index + 1] : ordered[index - 1]);
        }
        // Marked closed first so a load still in progress and the Select and Activate guards
        // ignore this tab.
        tab.Closed = true;
        strip.TabItems.Remove(tab.Item);
        tabs.Remove(tab);
        if (tab.View is { } view)
        {
            host.Children.Remove(view);
            view.Close();
        }
        ScheduleSave();
        // Raised only after the replacement tab exists, so listeners still see one usable tab.
        if (last) LastTabClosed?.Invoke();
    }

    internal void Command(string command)
    {
        if (disposed) return;
        var ordered = Ordered;
        // With no active tab, index -1 makes "next" go to the first tab.
        int index = Active is null ? -1 : ordered.IndexOf(Active);
        switch (command)
        {
            case "new":
                if (CanAdd) Add(StartAddress, true);
                break;
            case "close":
                Close(Active);
                break;
            case "open-link":
                ShowOpenLink();
                break;
            case "next" when ordered.Count > 1:
                Select(ordered[(index + 1) % ordered.Count]);
                break;
            case "previous" when ordered.Count > 1:
                Select(ordered[(index - 1 + ordered.Count) % ordered.Count]);
                break;
            default:
                // Ctrl+9 always selects the last tab; Ctrl+1 to Ctrl+8 pick that position, capped
                // at the last tab, so Ctrl+5 with 3 tabs selects the third.
                if (command.StartsWith("select-", StringComparison.Ordinal)
                    && int.TryParse(command.AsSpan(7), out var key)
                    && key is >= 1 and <= 9 && ordered.Count > 0)
                    Select(key == 9 ? ordered[^1] : ordered[Math.Min(key, ordered.Count) - 1]);
                break;
        }
    }

    internal void NavigateActive(string address)
    {
        if (Active is not { } tab) return;
        // Without a ready core, the address is queued and loading is started; LoadAsync navigates
        // to it once the view is prepared.
        if (tab.Core is { } core) core.Navigate(address);
        else { tab.PendingAddress = address; _ = EnsureLoadedAsync(tab); }
    }

    internal void SetTitle(DesktopTab tab, string title)
    {
        // The same clipped title feeds the label, tooltip, window title and saved state.
        tab.Title = Clip(title);
        if (tab.Item.Header is Microsoft.UI.Xaml.Controls.TextBlock label) label.Text = tab.Title;
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(tab.Item, tab.Title);
        if (ReferenceEquals(tab, Active) && window is not null) window.Title = tab.Title;
        ScheduleSave();
    }

    internal void ApplyTheme(bool? dark)
    {
        // A null argument follows the system theme, and the colors below then follow Root's
        // resulting actual theme.
        Root.RequestedTheme = dark is null ? Microsoft.UI.Xaml.ElementTheme.Default
            : dark.GetValueOrDefault() ? Microsoft.UI.Xaml.ElementTheme.Dark : Microsoft.UI.Xaml.ElementTheme.Light;
        bool useDark = dark ?? Root.ActualTheme == Microsoft.UI.Xaml.ElementTheme.Dark;
        Root.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(useDark
            ? global::Windows.UI.Color.FromArgb(0xFF, 0x11, 0x13, 0x17)
            : global::Windows.UI.Color.FromArgb(0xFF, 0xE9, 0xE9, 0xE6));
        if (window is null) return;
        var titleBar = window.AppWindow.TitleBar;
        // The caption buttons are given transparent backgrounds and foregrounds that contrast with
        // the chosen background; hover keeps the normal foreground color.
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonForegroundColor = useDark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
        titleBar.ButtonInactiveForegroundColor = useDark ? Microsoft.UI.Colors.LightGray : Microsoft.UI.Colors.DimGray;
        titleBar.ButtonHoverBackgroundColor = useDark ? global::Windows.UI.Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF) : global::Windows.UI.Color.FromArgb(0x18, 0, 0, 0);
        titleBar.ButtonHoverForegroundColor = titleBar.ButtonForegroundColor;
    }

    internal void ScheduleSave()
    {
        // Changes before Start or before AttachWindow has created the timer are not saved; Start
        // itself runs before the timer exists.
        if (disposed || !started || saveTimer is null) return;
        saveTimer.Stop();
        saveTimer.Start();
    }

    internal void SaveNow()
    {
        if (!started) return;
        var trusted = Ordered.Where(t => !t.Closed)
            .Where(t => DesktopPage.IsTrustedOrigin(t.Address) && !DesktopPage.IsAuthenticationBoundary(t.Address))
            .Take(RestoredTabs).ToList();
        // The selected index is relative to the filtered list; if the active tab was filtered out,
        // IndexOf returns -1 and 0 is stored.
        int selected = Active is null ? 0 : Math.Max(0, trusted.IndexOf(Active));
        store.Save(new SavedTabs([.. trusted.Select(t => new SavedTab(t.Address, t.Title))], selected));
    }

    private static string Clip(string? title)
    {
        // Blank titles become a fixed default name; control characters are removed from any other
        // title.
        var value = string.IsNullOrWhiteSpace(title) ? "ObdeTro"
            : new string(title.Where(c => !char.IsControl(c)).ToArray());
        // Titles are capped at 200 chars, or at 199 if char 199 is a high surrogate, so a
        // surrogate pair is never split.
        return value.Length <= 200 ? value : value[..(char.IsHighSurrogate(value[199]) ? 199 : 200)];
    }

    public void Dispose()
    {
        if (disposed) return;
        // Stopping the timer first prevents a pending tick from saving during teardown; SaveNow
        // itself does not check disposed.
        saveTimer?.Stop();
        disposed = true;
        if (window is not null) window.AppWindow.Changed -= WindowChanged;
        foreach (var tab in tabs)
        {
            // Marking each tab closed stops any load still awaiting from navigating or calling
            // prepare.
            tab.Closed = true;
            tab.View?.Close();
        }
        tabs.Clear();
    }
}
