/*
 * Builds the main window's whole visual tree in code and runs the Refresh-driven signed update
 * check. InitializeComponent puts a header and a left-docked tab control together from one builder
 * method per tab. Each builder stores the controls that handlers and refresh logic need in fields,
 * and small static helpers keep the layout uniform. Refresh makes sure the service is running and
 * reloads status, then writes a timestamp to a request file. It then polls a progress store every
 * 250 ms until a terminal stage arrives, guarded by the _updateLifecycleInProgress flag. Row
 * builders merge environment settings with the last polled status into display rows.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Win32;
using RaldaTra.Core;

namespace RaldaTra.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Controls that handlers and refresh code reach later are held in these fields, assigned by
    /// InitializeComponent and the Build*Tab methods; as reference fields they stay null until
    /// InitializeComponent has run, so nothing may touch them earlier.
    /// </summary>
    private TextBlock HeaderSubtitleText;
    private Border HeaderStatusBadge;
    private System.Windows.Shapes.Ellipse HeaderStatusDot;
    private TextBlock HeaderStatusText;
    private Button RefreshButton;
    private Button HeaderDataFolderButton;
    private Border NavigationRail;
    private TabControl MainNavigation;
    private TextBlock AuthorizationModeText;
    private TextBlock AuthorizationMessageText;
    private TextBlock OverviewServiceStateText;
    private UniformGrid OverviewMetricsGrid;
    private TextBlock EnvironmentCountText;
    private TextBlock RouteCountText;
    private TextBlock OrdersScannedText;
    private TextBlock QueueDepthText;
    private TextBlock VersionText;
    private TextBlock ValidationText;
    private ItemsControl OverviewEnvironmentList;
    private TextBlock WorkerText;
    private TextBlock CycleMetricsText;
    private TabItem ActivityTab;
    private ComboBox OrderLookupEnvironmentCombo;
    private TextBox OrderLookupIdText;
    private Button LoadOrderByIdButton;
    private Button CopyOrderJsonButton;
    private Grid ActivityWorkspaceGrid;
    /// <summary>
    /// Only the first two Activity columns are stored; the third, two-star column is created inline
    /// in BuildActivityTab and has no field.
    /// </summary>
    private ColumnDefinition ActivityOrdersColumn;
    private ColumnDefinition ActivityGapColumn;
    private DataGrid RecentOrdersGrid;
    private Grid ReplayWorkspaceGrid;
    /// <summary>
    /// Second row of ReplayWorkspaceGrid, created with Auto height; keeping it in a field lets its
    /// height be changed without indexing into RowDefinitions.
    /// </summary>
    private RowDefinition ReceiptPreviewRow;
    private CheckBox ReceiptPreviewToggle;
    private TextBlock ReplayOrderMetaText;
    private Border ReceiptPreviewPanel;
    private ScrollViewer ReceiptPreviewScroll;
    private TextBlock ReceiptPreviewHeadingText;
    private ItemsControl ReceiptPreviewItems;
    private ScrollViewer ReplayItemsScroll;
    private ItemsControl ReplayItemsList;
    private StackPanel ReplayControlsPanel;
    private ComboBox ReplayTargetCombo;
    private Button ReplaySelectedButton;
    private ScrollViewer ReplayStatusScroll;
    private TextBlock ReplayStatusText;
    private TabItem DiagnosticsTab;
    private TextBlock DiagnosticServiceText;
    private TextBlock DiagnosticLicenseText;
    private TextBlock DiagnosticVersionText;
    private TextBlock DiagnosticValidationText;
    private DataGrid CloverDiagnosticsGrid;
    private Button TestAllCloverButton;
    private TextBlock CloverDiagnosticStatusText;
    private ComboBox DiagnosticTargetCombo;
    private TextBox DiagnosticHostText;
    private TextBox DiagnosticPortText;
    private Button TestConnectionButton;
    private Button SendDemoButton;
    private TextBlock DiagnosticStatusText;
    private TabItem EnvironmentsTab;
    private Grid EnvironmentWorkspaceGrid;
    private ColumnDefinition EnvironmentListColumn;
    private ColumnDefinition EnvironmentGapColumn;
    private ListBox EnvironmentList;
    private ColumnDefinition EnvironmentLabelColumn;
    private TextBox EnvironmentIdText;
    private TextBox EnvironmentNameText;
    private TextBox MerchantIdText;
    private ComboBox CloverEnvironmentCombo;
    private ComboBox CloverAuthenticationModeCombo;
    /// <summary>
    /// Each token row's caption is stored separately from its input, and the client ID and refresh
    /// token inputs are each wrapped in their own StackPanel, so both halves of those form rows can
    /// be addressed directly.
    /// </summary>
    private TextBlock CloverAccessTokenLabel;
    private PasswordBox MerchantTokenBox;
    private TextBlock CloverAccessTokenHelpText;
    private TextBlock CloverClientIdLabel;
    private StackPanel CloverClientPanel;
    private TextBox CloverClientIdText;
    private TextBlock CloverRefreshTokenLabel;
    private StackPanel CloverRefreshTokenPanel;
    private PasswordBox CloverRefreshTokenBox;
    private CheckBox EnvironmentEnabledCheck;
    private TextBox WebhookHostText;
    private TextBox WebhookPortText;
    private ComboBox WebhookModeCombo;
    private CheckBox WebhookEnabledCheck;
    private PasswordBox WebhookAuthorizationBox;
    private PasswordBox WebhookVerificationBox;
    private TextBox PollingIntervalText;
    private TextBox SendDelayText;
    private TextBox OrderLookbackText;
    private ComboBox OrderLookbackUnitCombo;
    private CheckBox BootstrapWithoutSendCheck;
    private TextBlock EnvironmentPollStatusText;
    private TextBlock EnvironmentRoutesSummaryText;
    private TextBlock EnvironmentSaveStatusText;
    private TabItem RoutingTab;
    private ComboBox RouteEnvironmentCombo;
    private Grid RoutingWorkspaceGrid;
    private ColumnDefinition RoutingListColumn;
    private ColumnDefinition RoutingGapColumn;
    private TextBlock RouteCountSummaryText;
    private DataGrid RouteList;
    private ComboBox RouteSourceCombo;
    private ComboBox CloverLabelCombo;
    private Button LoadCloverLabelsButton;
    private TextBox RouteLabelIdText;
    private TextBox RouteLabelNameText;
    private CheckBox RouteEnabledCheck;
    private ComboBox RouteModeCombo;
    private DataGrid TargetList;
    private TextBox TargetNameText;
    private TextBox TargetHostText;
    private TextBox TargetPortText;
    private TextBlock RouteSaveStatusText;
    private TabItem SettingsTab;
    private Border ElevationCard;
    private TextBlock ElevationStatusText;
    private Button RestartElevatedButton;
    private PasswordBox ActivationCodeBox;
    private Button ActivateButton;
    private TextBlock ActivationStatusText;
    private TextBox LegacyPathText;
    private Button ImportLegacyButton;
    private TextBlock LegacyImportStatusText;
    private TextBlock DataLocationText;
    private TextBlock AboutVersionText;

    /// <summary>
    /// A null, empty or whitespace-only value skips the store call entirely, so a blank password
    /// box leaves whatever is stored under reference untouched instead of clearing it. Non-blank
    /// input is trimmed first, so "  abc " is stored as "abc".
    /// </summary>
    private async Task SetSecretIfProvidedAsync(string reference, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            await _secretStore.SetAsync(reference, value.Trim());
        }
    }

    /// <summary>
    /// Selects the ComboBoxItem whose Content text equals value ignoring case, so "sandbox" matches
    /// an item "Sandbox". Only ComboBoxItem entries are considered.
    /// </summary>
    private static void SetComboValue(ComboBox comboBox, string value, string fallback)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
        // Reached when value matched nothing. If fallback is also absent, FindIndex returns -1,
        // and SelectedIndex = -1 clears the selection rather than keeping the old one.
        comboBox.SelectedIndex = comboBox.Items.OfType<ComboBoxItem>().ToList()
            .FindIndex(item => string.Equals(item.Content?.ToString(), fallback, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Yields fallback when nothing is selected, when the selection is not a ComboBoxItem, or when
    /// its Content is null.
    /// </summary>
    private static string GetComboValue(ComboBox comboBox, string fallback) =>
        (comboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? fallback;
    /// <summary>
    /// An async void handler, so the catch is the only thing between a failed step and an unhandled
    /// dispatcher exception. The order is fixed: make sure the service is running, reload the
    /// displayed state, then request the update check. Any failure, including both timeouts from
    /// MonitorRequestedUpdateAsync, resets the button and shows the message in the header subtitle.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while an earlier update check is still being monitored. The button is
        // disabled at once, so a second click during the service start or status reload is not
        // taken either.
        if (_updateLifecycleInProgress)
        {
            return;
        }

        RefreshButton.IsEnabled = false;

        try
        {
            await EnsureServiceRunningAsync(allowElevation: true);
            await RefreshAsync();
            await RequestAndMonitorUpdateAsync("manual refresh");
        }
        catch (Exception ex)
        {
            ResetUpdateRequestState();
            HeaderSubtitleText.Text = "Refresh could not be completed: " + ex.Message;
        }
    }

    /// <summary>
    /// Stamps the request time, locks the Refresh button, writes the request file and then waits on
    /// MonitorRequestedUpdateAsync. Only the exact reason "desktop startup" gets the startup
    /// subtitle; any other reason gets the generic one. Exceptions propagate with the flag still
    /// set, so a caller must call ResetUpdateRequestState on failure, as RefreshButton_Click does.
    /// </summary>
    private async Task RequestAndMonitorUpdateAsync(string reason)
    {
        // The time is stored before the file write so that the same instant is both written and
        // later used to filter progress records.
        _updateRequestStartedUtc = DateTimeOffset.UtcNow;
        _updateLifecycleInProgress = true;
        RefreshButton.IsEnabled = false;
        RefreshButton.Content = "Checking…";
        HeaderSubtitleText.Text = reason == "desktop startup"
            ? "Checking for a signed update at desktop startup…"
            : "Refreshing status and checking for a signed update…";

        // Writing this file is the request itself. The "O" round-trip format keeps the full
        // precision and the offset of the timestamp.
        await File.WriteAllTextAsync(_paths.UpdateCheckRequestPath, _updateRequestStartedUtc.Value.ToString("O"));
        await _activityLog.WriteAsync("An immediate signed release update check was requested by " + reason + ".");
        await MonitorRequestedUpdateAsync(_updateRequestStartedUtc.Value);
    }

    /// <summary>
    /// Undoes everything RequestAndMonitorUpdateAsync set on the window. It leaves the subtitle
    /// alone, so an error text written by the caller stays visible.
    /// </summary>
    private void ResetUpdateRequestState()
    {
        _updateLifecycleInProgress = false;
        _updateRequestStartedUtc = null;
        RefreshButton.IsEnabled = true;
        RefreshButton.Content = "Refresh";
    }

    /// <summary>
    /// Polls the progress store until a record newer than the request reaches a terminal stage,
    /// showing every qualifying record on the way. Continuations resume on the dispatcher, so the
    /// control updates here run on the UI thread.
    /// </summary>
    private async Task MonitorRequestedUpdateAsync(DateTimeOffset requestedAtUtc)
    {
        // Both limits count from entry into this method: ten minutes overall, and 45 seconds for
        // the service to produce its first qualifying record.
        var deadline = DateTimeOffset.UtcNow.AddMinutes(10);
        var responseDeadline = DateTimeOffset.UtcNow.AddSeconds(45);
        var observedResponse = false;
        while (DateTimeOffset.UtcNow < deadline)
        {
            var progress = await _updateProgressStore.ReadAsync();
            // Records older than the request belong to earlier checks and are ignored. One second
            // of slack applies: for a request at 10:00:10.000, a record stamped 10:00:09.400
            // counts, but one stamped 10:00:08.900 does not.
            if (progress is not null && progress.UpdatedAtUtc >= requestedAtUtc.AddSeconds(-1))
            {
                observedResponse = true;
                ApplyUpdateProgress(progress);
                if (UpdateStages.IsTerminal(progress.Stage))
                {
                    // Keep the transient success/failure notice visible long enough for
                    // the operator to read it before Refresh returns to its normal state.
                    await Task.Delay(TimeSpan.FromSeconds(4));
                    // Resets the request state and restores the default subtitle; status is then
                    // reloaded so the header reflects the outcome.
                    ResetUpdateRequestState();
                    HeaderSubtitleText.Text = DefaultHeaderSubtitle;
                    await RefreshStatusAsync();
                    return;
                }
            }

            // Once any fresh record has been seen, only the ten-minute limit applies. The thrown
            // TimeoutException propagates to the caller, which must reset the button state.
            if (!observedResponse && DateTimeOffset.UtcNow >= responseDeadline)
            {
                throw new TimeoutException("The Windows service did not acknowledge the update check within 45 seconds.");
            }

            // At 250 ms per cycle, the ten-minute limit allows about 2,400 reads of the progress
            // store.
            await Task.Delay(TimeSpan.FromMilliseconds(250));
        }

        // Reached only when ten minutes pass without a terminal stage.
        throw new TimeoutException("The update did not finish within ten minutes. RaldaTra will continue checking in the background.");
    }

    /// <summary>
    /// UseShellExecute must be true because it defaults to false on .NET, and a folder path can
    /// only be opened through the shell, which shows it in the file manager. Both the header and
    /// the Settings tab buttons route here.
    /// </summary>
    private void OpenDataFolderButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo(_paths.Root) { UseShellExecute = true });
    }

    /// <summary>
    /// Builds the window by hand. The right-docked action row is added to the header DockPanel
    /// before the title stack, so the title becomes the last child and fills the remaining width.
    /// Tabs appear in the order of the Items.Add calls. The root grid gives the header an Auto row
    /// and the navigation a star row that takes all remaining height.
    /// </summary>
    private void InitializeComponent()
    {
        SizeChanged += MainWindow_SizeChanged;

        HeaderSubtitleText = new TextBlock { Text = DefaultHeaderSubtitle, TextWrapping = TextWrapping.Wrap };
        HeaderStatusDot = new System.Windows.Shapes.Ellipse
        {
            Width = 10,
            Height = 10,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        HeaderStatusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        HeaderStatusBadge = new Border
        {
            Padding = new Thickness(10, 4, 10, 4),
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center,
            Child = CreateRow(HeaderStatusDot, HeaderStatusText)
        };
        RefreshButton = CreateButton("Refresh", RefreshButton_Click);
        HeaderDataFolderButton = CreateButton("Open data folder", OpenDataFolderButton_Click);

        var headerActions = CreateRow(HeaderStatusBadge, RefreshButton, HeaderDataFolderButton);
        DockPanel.SetDock(headerActions, Dock.Right);
        var header = new DockPanel { Margin = new Thickness(16) };
        header.Children.Add(headerActions);
        header.Children.Add(CreateStack(
            new TextBlock { Text = "RaldaTra", FontSize = 22, FontWeight = FontWeights.SemiBold },
            HeaderSubtitleText));

        MainNavigation = new TabControl { TabStripPlacement = Dock.Left };
        MainNavigation.Items.Add(BuildOverviewTab());
        MainNavigation.Items.Add(BuildActivityTab());
        MainNavigation.Items.Add(BuildDiagnosticsTab());
        MainNavigation.Items.Add(BuildEnvironmentsTab());
        MainNavigation.Items.Add(BuildRoutingTab());
        MainNavigation.Items.Add(BuildSettingsTab());
        NavigationRail = new Border { Child = MainNavigation };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        PlaceInGrid(root, header, 0, 0);
        PlaceInGrid(root, NavigationRail, 1, 0);
        Content = root;
    }

    /// <summary>
    /// Six metric fields in a three-column UniformGrid lay out as two rows of three. The
    /// environment list renders each row with the checkbox-plus-status template, and the whole tab
    /// scrolls vertically.
    /// </summary>
    private TabItem BuildOverviewTab()
    {
        AuthorizationModeText = new TextBlock { FontWeight = FontWeights.SemiBold };
        AuthorizationMessageText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        OverviewServiceStateText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        EnvironmentCountText = CreateMetricValue();
        RouteCountText = CreateMetricValue();
        OrdersScannedText = CreateMetricValue();
        QueueDepthText = CreateMetricValue();
        VersionText = CreateMetricValue();
        ValidationText = CreateMetricValue();
        OverviewMetricsGrid = new UniformGrid { Columns = 3 };
        OverviewMetricsGrid.Children.Add(CreateField("Environments", EnvironmentCountText));
        OverviewMetricsGrid.Children.Add(CreateField("Routes", RouteCountText));
        OverviewMetricsGrid.Children.Add(CreateField("Orders scanned", OrdersScannedText));
        OverviewMetricsGrid.Children.Add(CreateField("Queue depth", QueueDepthText));
        OverviewMetricsGrid.Children.Add(CreateField("Version", VersionText));
        OverviewMetricsGrid.Children.Add(CreateField("Validation", ValidationText));

        OverviewEnvironmentList = new ItemsControl { ItemTemplate = CreateEnvironmentToggleTemplate() };
        WorkerText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        CycleMetricsText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        var content = CreateStack(
            AuthorizationModeText,
            AuthorizationMessageText,
            OverviewServiceStateText,
            OverviewMetricsGrid,
            CreateRow(CreateCaption("Environments"), CreateButton("Manage environments", OpenEnvironmentsButton_Click)),
            OverviewEnvironmentList,
            CreateCaption("Worker"),
            WorkerText,
            CycleMetricsText);
        // The margin is set afterwards because CreateStack applies none.
        content.Margin = new Thickness(16);

        return new TabItem { Header = "Overview", Content = new ScrollViewer { Content = content } };
    }

    /// <summary>
    /// The toolbar is docked top and added first so the workspace grid fills the rest. The
    /// workspace puts the orders grid on the left and the replay panel on the right. The replay
    /// panel stacks order details, an optional receipt preview, the item checklist, target controls
    /// and a capped status area.
    /// </summary>
    private TabItem BuildActivityTab()
    {
        OrderLookupEnvironmentCombo = new ComboBox { MinWidth = 160, DisplayMemberPath = "DisplayName" };
        OrderLookupIdText = new TextBox { MinWidth = 160 };
        LoadOrderByIdButton = CreateButton("Load order", LoadOrderByIdButton_Click);
        CopyOrderJsonButton = CreateButton("Copy JSON", CopyOrderJsonButton_Click);
        var toolbar = CreateRow(
            CreateButton("Refresh orders", RefreshOrdersButton_Click),
            OrderLookupEnvironmentCombo,
            OrderLookupIdText,
            LoadOrderByIdButton,
            CopyOrderJsonButton);
        DockPanel.SetDock(toolbar, Dock.Top);

        RecentOrdersGrid = new DataGrid { IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };
        // The template attaches ReplayOrderButton_Click to the button generated in every row.
        // Within a DataGrid row, that button's DataContext is the row's item.
        RecentOrdersGrid.Columns.Add(new DataGridTemplateColumn { CellTemplate = CreateButtonTemplate("Replay", ReplayOrderButton_Click, new Binding()) });
        RecentOrdersGrid.SelectionChanged += RecentOrdersGrid_SelectionChanged;

        ReceiptPreviewToggle = new CheckBox { Content = "Show receipt preview" };
        // The preview is optional: it shows only while the toggle is ticked.
        ReceiptPreviewToggle.Click += (_, _) => ReceiptPreviewPanel.Visibility = ReceiptPreviewToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ReplayOrderMetaText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ReceiptPreviewHeadingText = new TextBlock { FontWeight = FontWeights.SemiBold };
        ReceiptPreviewItems = new ItemsControl { ItemTemplate = CreateReceiptPreviewLineTemplate() };
        ReceiptPreviewScroll = new ScrollViewer { Content = CreateStack(ReceiptPreviewHeadingText, ReceiptPreviewItems) };
        ReceiptPreviewPanel = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Visibility = Visibility.Collapsed,
            Child = ReceiptPreviewScroll
        };

        ReplayItemsList = new ItemsControl { ItemTemplate = CreateReplayItemTemplate() };
        ReplayItemsScroll = new ScrollViewer { Content = ReplayItemsList };

        ReplayTargetCombo = new ComboBox { DisplayMemberPath = "DisplayText" };
        ReplayTargetCombo.SelectionChanged += ReplayTargetCombo_SelectionChanged;
        ReplaySelectedButton = CreateButton("Replay selected", ReplaySelectedButton_Click);
        ReplayControlsPanel = CreateStack(CreateCaption("Target"), ReplayTargetCombo, ReplaySelectedButton);

        ReplayStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Caps the status area at 120 px so long messages scroll instead of pushing the replay
        // controls off screen.
        ReplayStatusScroll = new ScrollViewer { Content = ReplayStatusText, MaxHeight = 120 };

        ReceiptPreviewRow = new RowDefinition { Height = GridLength.Auto };
        ReplayWorkspaceGrid = new Grid();
        // There are five rows: order meta and toggle (Auto), receipt preview (Auto, held in
        // ReceiptPreviewRow), item checklist (star, takes leftover height), target controls (Auto)
        // and status (Auto). Placement below relies on this order.
        ReplayWorkspaceGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ReplayWorkspaceGrid.RowDefinitions.Add(ReceiptPreviewRow);
        ReplayWorkspaceGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        ReplayWorkspaceGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ReplayWorkspaceGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PlaceInGrid(ReplayWorkspaceGrid, CreateStack(ReplayOrderMetaText, ReceiptPreviewToggle), 0, 0);
        PlaceInGrid(ReplayWorkspaceGrid, ReceiptPreviewPanel, 1, 0);
        PlaceInGrid(ReplayWorkspaceGrid, ReplayItemsScroll, 2, 0);
        PlaceInGrid(ReplayWorkspaceGrid, ReplayControlsPanel, 3, 0);
        PlaceInGrid(ReplayWorkspaceGrid, ReplayStatusScroll, 4, 0);

        // The split is 3* : 16 px : 2*. At 1016 px wide, the 16 px gap leaves 1000 px, so orders
        // get 600 px and the replay panel 400 px.
        ActivityOrdersColumn = new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) };
        ActivityGapColumn = new ColumnDefinition { Width = new GridLength(16) };
        ActivityWorkspaceGrid = new Grid();
        ActivityWorkspaceGrid.ColumnDefinitions.Add(ActivityOrdersColumn);
        ActivityWorkspaceGrid.ColumnDefinitions.Add(ActivityGapColumn);
        ActivityWorkspaceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        PlaceInGrid(ActivityWorkspaceGrid, RecentOrdersGrid, 0, 0);
        PlaceInGrid(ActivityWorkspaceGrid, ReplayWorkspaceGrid, 0, 2);

        var content = new DockPanel { Margin = new Thickness(16) };
        content.Children.Add(toolbar);
        content.Children.Add(ActivityWorkspaceGrid);

        ActivityTab = new TabItem { Header = "Activity", Content = content };
        return ActivityTab;
    }

    /// <summary>
    /// Service, license, version and validation fields sit above a merchant-connection grid whose
    /// rows each get a Test button, plus a printer-connection section. Picking a target and editing
    /// the host and port feed the connection test and demo send handlers. Everything stacks in one
    /// vertically scrolling panel.
    /// </summary>
    private TabItem BuildDiagnosticsTab()
    {
        DiagnosticServiceText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        DiagnosticLicenseText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        DiagnosticVersionText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        DiagnosticValidationText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        CloverDiagnosticsGrid = new DataGrid { IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };
        // Each generated row button calls TestCloverEnvironmentButton_Click; double-clicking the
        // grid raises a separate handler.
        CloverDiagnosticsGrid.Columns.Add(new DataGridTemplateColumn { CellTemplate = CreateButtonTemplate("Test", TestCloverEnvironmentButton_Click, new Binding("Id")) });
        CloverDiagnosticsGrid.MouseDoubleClick += CloverDiagnosticsGrid_PreviewMouseLeftButtonUp;
        TestAllCloverButton = CreateButton("Test all", TestAllCloverButton_Click);
        CloverDiagnosticStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        DiagnosticTargetCombo = new ComboBox { MinWidth = 160, DisplayMemberPath = "DisplayText" };
        DiagnosticTargetCombo.SelectionChanged += DiagnosticTargetCombo_SelectionChanged;
        DiagnosticHostText = new TextBox { MinWidth = 160 };
        DiagnosticPortText = new TextBox { MinWidth = 60 };
        TestConnectionButton = CreateButton("Test connection", TestConnectionButton_Click);
        SendDemoButton = CreateButton("Send demo", SendDemoButton_Click);
        DiagnosticStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        var content = CreateStack(
            CreateField("Service", DiagnosticServiceText),
            CreateField("License", DiagnosticLicenseText),
            CreateField("Version", DiagnosticVersionText),
            CreateField("Validation", DiagnosticValidationText),
            CreateCaption("Merchant connections"),
            CloverDiagnosticsGrid,
            TestAllCloverButton,
            CloverDiagnosticStatusText,
            CreateCaption("Printer connection"),
            CreateRow(
                CreateField("Target", DiagnosticTargetCombo),
                CreateField("Host", DiagnosticHostText),
                CreateField("Port", DiagnosticPortText)),
            CreateRow(TestConnectionButton, SendDemoButton),
            DiagnosticStatusText);
        content.Margin = new Thickness(16);

        DiagnosticsTab = new TabItem { Header = "Diagnostics", Content = new ScrollViewer { Content = content } };
        return DiagnosticsTab;
    }

    /// <summary>
    /// The environment list with New and Delete sits left, and a two-column form sits right. Every
    /// AddFormRow call appends an Auto row, so the on-screen field order is exactly the call order
    /// below.
    /// </summary>
    private TabItem BuildEnvironmentsTab()
    {
        EnvironmentList = new ListBox { DisplayMemberPath = "DisplayName" };
        EnvironmentList.SelectionChanged += EnvironmentList_SelectionChanged;
        var listToolbar = CreateRow(
            CreateButton("New", NewEnvironmentButton_Click),
            CreateButton("Delete", DeleteEnvironmentButton_Click));
        DockPanel.SetDock(listToolbar, Dock.Top);
        var listPanel = new DockPanel();
        listPanel.Children.Add(listToolbar);
        listPanel.Children.Add(EnvironmentList);

        EnvironmentIdText = new TextBox();
        EnvironmentNameText = new TextBox();
        MerchantIdText = new TextBox();
        // Index 0 and 1 are what the editor and save handler read: production or sandbox, merchant
        // API token or OAuth, minutes or hours.
        CloverEnvironmentCombo = new ComboBox { ItemsSource = new[] { "Production", "Sandbox" } };
        CloverAuthenticationModeCombo = new ComboBox { ItemsSource = new[] { "Merchant API token", "OAuth" } };
        CloverAuthenticationModeCombo.SelectionChanged += CloverAuthenticationModeCombo_SelectionChanged;
        // These captions are created as fields, not through the string overload of AddFormRow, so
        // they remain reachable after the form is built.
        CloverAccessTokenLabel = CreateCaption("Access token");
        MerchantTokenBox = new PasswordBox();
        CloverAccessTokenHelpText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        CloverClientIdLabel = CreateCaption("Client ID");
        CloverClientIdText = new TextBox();
        CloverClientPanel = CreateStack(CloverClientIdText);
        CloverRefreshTokenLabel = CreateCaption("Refresh token");
        CloverRefreshTokenBox = new PasswordBox();
        CloverRefreshTokenPanel = CreateStack(CloverRefreshTokenBox);
        EnvironmentEnabledCheck = new CheckBox();
        WebhookHostText = new TextBox();
        WebhookPortText = new TextBox();
        WebhookModeCombo = new ComboBox { Items = { new ComboBoxItem { Content = DispatchDeliveryModes.RawTcp } } };
        WebhookEnabledCheck = new CheckBox();
        WebhookAuthorizationBox = new PasswordBox();
        WebhookVerificationBox = new PasswordBox();
        PollingIntervalText = new TextBox();
        SendDelayText = new TextBox();
        OrderLookbackText = new TextBox { MinWidth = 80 };
        OrderLookbackUnitCombo = new ComboBox { MinWidth = 100, ItemsSource = new[] { "Minutes", "Hours" } };
        BootstrapWithoutSendCheck = new CheckBox();
        EnvironmentPollStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        EnvironmentRoutesSummaryText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        EnvironmentSaveStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        // An Auto-width label column is as wide as the longest caption, here "Bootstrap without
        // sending".
        EnvironmentLabelColumn = new ColumnDefinition { Width = GridLength.Auto };
        var form = new Grid();
        form.ColumnDefinitions.Add(EnvironmentLabelColumn);
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddFormRow(form, "Environment ID", EnvironmentIdText);
        AddFormRow(form, "Name", EnvironmentNameText);
        AddFormRow(form, "Merchant ID", MerchantIdText);
        AddFormRow(form, "Merchant environment", CloverEnvironmentCombo);
        AddFormRow(form, "Authentication", CloverAuthenticationModeCombo);
        // For each token row the UIElement overload is used because the caption is already a
        // field. AddFormRow overwrites the margin of the wrapping panel, not the inner input.
        AddFormRow(form, CloverAccessTokenLabel, CreateStack(MerchantTokenBox, CloverAccessTokenHelpText));
        AddFormRow(form, CloverClientIdLabel, CloverClientPanel);
        AddFormRow(form, CloverRefreshTokenLabel, CloverRefreshTokenPanel);
        AddFormRow(form, "Enabled", EnvironmentEnabledCheck);
        AddFormRow(form, "Webhook host", WebhookHostText);
        AddFormRow(form, "Webhook port", WebhookPortText);
        AddFormRow(form, "Webhook mode", WebhookModeCombo);
        AddFormRow(form, "Webhook enabled", WebhookEnabledCheck);
        AddFormRow(form, "Webhook authorization", WebhookAuthorizationBox);
        AddFormRow(form, "Webhook verification", WebhookVerificationBox);
        AddFormRow(form, "Polling interval", PollingIntervalText);
        AddFormRow(form, "Send delay", SendDelayText);
        AddFormRow(form, "Order lookback", CreateRow(OrderLookbackText, OrderLookbackUnitCombo));
        AddFormRow(form, "Bootstrap without sending", BootstrapWithoutSendCheck);
        AddFormRow(form, "Poll status", EnvironmentPollStatusText);
        AddFormRow(form, "Routes", CreateStack(EnvironmentRoutesSummaryText, CreateButton("Manage routes", ManageEnvironmentRoutesButton_Click)));
        // An empty label still creates a caption in column 0, keeping the button aligned with the
        // value column.
        AddFormRow(form, string.Empty, CreateStack(CreateButton("Save environment", SaveEnvironmentButton_Click), EnvironmentSaveStatusText));

        // 1* : 16 px : 2* gives the environment list one third of the width after the gap.
        EnvironmentListColumn = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        EnvironmentGapColumn = new ColumnDefinition { Width = new GridLength(16) };
        EnvironmentWorkspaceGrid = new Grid { Margin = new Thickness(16) };
        EnvironmentWorkspaceGrid.ColumnDefinitions.Add(EnvironmentListColumn);
        EnvironmentWorkspaceGrid.ColumnDefinitions.Add(EnvironmentGapColumn);
        EnvironmentWorkspaceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        PlaceInGrid(EnvironmentWorkspaceGrid, listPanel, 0, 0);
        PlaceInGrid(EnvironmentWorkspaceGrid, new ScrollViewer { Content = form }, 0, 2);

        EnvironmentsTab = new TabItem { Header = "Environments", Content = EnvironmentWorkspaceGrid };
        return EnvironmentsTab;
    }

    /// <summary>
    /// Choosing an environment at the top drives the route list on the left. The right-hand form
    /// edits the selected route and its printer targets, which have their own grid and add/delete
    /// buttons. The form's label column is Auto width but, unlike the Environments tab, is not kept
    /// in a field.
    /// </summary>
    private TabItem BuildRoutingTab()
    {
        RouteEnvironmentCombo = new ComboBox { MinWidth = 200, DisplayMemberPath = "DisplayName" };
        RouteEnvironmentCombo.SelectionChanged += RouteEnvironmentCombo_SelectionChanged;
        var environmentRow = CreateRow(CreateCaption("Environment"), RouteEnvironmentCombo);
        DockPanel.SetDock(environmentRow, Dock.Top);

        RouteCountSummaryText = new TextBlock();
        RouteList = new DataGrid { IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };
        RouteList.SelectionChanged += RouteList_SelectionChanged;
        var routeListHeader = CreateStack(
            RouteCountSummaryText,
            CreateRow(
                CreateButton("New route", NewRouteButton_Click),
                CreateButton("Delete route", DeleteRouteButton_Click)));
        DockPanel.SetDock(routeListHeader, Dock.Top);
        var routeListPanel = new DockPanel();
        routeListPanel.Children.Add(routeListHeader);
        routeListPanel.Children.Add(RouteList);

        // The selected value is the routing source the dispatch engine matches on.
        RouteSourceCombo = new ComboBox
        {
            ItemsSource = new Dictionary<string, string> { [RoutingSources.Automatic] = "Any", ["tag"] = "Label", ["category"] = "Category", ["all"] = "All items", ["legacy_bar"] = "Bar labels" },
            SelectedValuePath = "Key",
            DisplayMemberPath = "Value"
        };
        RouteSourceCombo.SelectionChanged += RouteSourceCombo_SelectionChanged;
        CloverLabelCombo = new ComboBox { MinWidth = 160, DisplayMemberPath = "DisplayText" };
        CloverLabelCombo.SelectionChanged += CloverLabelCombo_SelectionChanged;
        LoadCloverLabelsButton = CreateButton("Load labels", LoadCloverLabelsButton_Click);
        RouteLabelIdText = new TextBox();
        RouteLabelNameText = new TextBox();
        RouteEnabledCheck = new CheckBox();
        RouteModeCombo = new ComboBox { Items = { new ComboBoxItem { Content = "primary_with_failover" }, new ComboBoxItem { Content = "broadcast" } } };
        // MinHeight keeps the target grid visible even when it has no rows.
        TargetList = new DataGrid { IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, MinHeight = 120 };
        TargetNameText = new TextBox { MinWidth = 120 };
        TargetHostText = new TextBox { MinWidth = 140 };
        TargetPortText = new TextBox { MinWidth = 60 };
        RouteSaveStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        var form = new Grid();
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddFormRow(form, "Source", RouteSourceCombo);
        AddFormRow(form, "Label", CreateRow(CloverLabelCombo, LoadCloverLabelsButton));
        AddFormRow(form, "Label ID", RouteLabelIdText);
        AddFormRow(form, "Label name", RouteLabelNameText);
        AddFormRow(form, "Enabled", RouteEnabledCheck);
        AddFormRow(form, "Mode", RouteModeCombo);
        // Passing a button as value replaces CreateButton's uniform 4 px margin with AddFormRow's
        // 0,4,0,4 margin.
        AddFormRow(form, string.Empty, CreateButton("Save route", SaveRouteButton_Click));
        AddFormRow(form, "Targets", TargetList);
        AddFormRow(form, string.Empty, CreateRow(
            CreateField("Name", TargetNameText),
            CreateField("Host", TargetHostText),
            CreateField("Port", TargetPortText)));
        AddFormRow(form, string.Empty, CreateRow(
            CreateButton("Add target", AddTargetButton_Click),
            CreateButton("Delete target", DeleteTargetButton_Click)));
        AddFormRow(form, string.Empty, RouteSaveStatusText);

        RoutingListColumn = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        RoutingGapColumn = new ColumnDefinition { Width = new GridLength(16) };
        RoutingWorkspaceGrid = new Grid();
        RoutingWorkspaceGrid.ColumnDefinitions.Add(RoutingListColumn);
        RoutingWorkspaceGrid.ColumnDefinitions.Add(RoutingGapColumn);
        RoutingWorkspaceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        PlaceInGrid(RoutingWorkspaceGrid, routeListPanel, 0, 0);
        PlaceInGrid(RoutingWorkspaceGrid, new ScrollViewer { Content = form }, 0, 2);

        var content = new DockPanel { Margin = new Thickness(16) };
        content.Children.Add(environmentRow);
        content.Children.Add(RoutingWorkspaceGrid);

        RoutingTab = new TabItem { Header = "Routing", Content = content };
        return RoutingTab;
    }

    /// <summary>
    /// Stacks elevation status, activation, legacy import, data location and version details. The
    /// data-folder button reuses the header's OpenDataFolderButton_Click, so both open the same
    /// folder.
    /// </summary>
    private TabItem BuildSettingsTab()
    {
        ElevationStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        RestartElevatedButton = CreateButton("Restart as administrator", RestartElevatedButton_Click);
        ElevationCard = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
            Child = CreateStack(ElevationStatusText, RestartElevatedButton)
        };

        ActivationCodeBox = new PasswordBox { MinWidth = 240 };
        ActivateButton = CreateButton("Activate", ActivateButton_Click);
        ActivationStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        LegacyPathText = new TextBox { MinWidth = 320 };
        ImportLegacyButton = CreateButton("Import", ImportLegacyButton_Click);
        LegacyImportStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        DataLocationText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AboutVersionText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        var content = CreateStack(
            ElevationCard,
            CreateCaption("Activation"),
            CreateRow(ActivationCodeBox, ActivateButton),
            ActivationStatusText,
            CreateCaption("Legacy import"),
            CreateRow(LegacyPathText, CreateButton("Browse…", BrowseLegacyButton_Click), ImportLegacyButton),
            LegacyImportStatusText,
            CreateCaption("Data location"),
            DataLocationText,
            CreateButton("Open data folder", OpenDataFolderButton_Click),
            CreateCaption("About"),
            AboutVersionText);
        content.Margin = new Thickness(16);

        SettingsTab = new TabItem { Header = "Settings", Content = new ScrollViewer { Content = content } };
        return SettingsTab;
    }

    /// <summary>
    /// Builds the per-environment row for the overview. IsChecked is bound OneWay, so clicking
    /// never writes Enabled back into the row object; the Checked and Unchecked handlers are the
    /// only path for a click to take effect. The status line is indented 24 px to sit under the
    /// checkbox text.
    /// </summary>
    private DataTemplate CreateEnvironmentToggleTemplate()
    {
        var toggle = new FrameworkElementFactory(typeof(CheckBox));
        toggle.SetBinding(ContentControl.ContentProperty, new Binding("DisplayName"));
        toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Enabled") { Mode = BindingMode.OneWay });
        toggle.SetBinding(FrameworkElement.TagProperty, new Binding("Id"));
        toggle.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(OverviewEnvironmentToggle_Changed));
        toggle.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(OverviewEnvironmentToggle_Changed));

        var status = new FrameworkElementFactory(typeof(TextBlock));
        status.SetBinding(TextBlock.TextProperty, new Binding("StatusText"));
        status.SetValue(FrameworkElement.MarginProperty, new Thickness(24, 0, 0, 6));

        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.AppendChild(toggle);
        panel.AppendChild(status);
        return new DataTemplate { VisualTree = panel };
    }

    /// <summary>
    /// The checkbox shows the item's DisplayName and writes its ticked state back to IsSelected,
    /// which the preview and replay read; ReplayItemSelectionChanged runs on each tick and untick.
    /// </summary>
    private DataTemplate CreateReplayItemTemplate()
    {
        var selection = new FrameworkElementFactory(typeof(CheckBox));
        selection.SetBinding(ContentControl.ContentProperty, new Binding("DisplayName"));
        selection.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        selection.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(ReplayItemSelectionChanged));
        selection.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(ReplayItemSelectionChanged));
        return new DataTemplate { VisualTree = selection };
    }

    /// <summary>
    /// One receipt line: the quantity in a fixed-width column (empty on a modifier line), then the name.
    /// </summary>
    private static DataTemplate CreateReceiptPreviewLineTemplate()
    {
        var quantity = new FrameworkElementFactory(typeof(TextBlock));
        quantity.SetBinding(TextBlock.TextProperty, new Binding("QuantityText"));
        quantity.SetValue(FrameworkElement.WidthProperty, 32.0);

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding("Name"));

        var line = new FrameworkElementFactory(typeof(StackPanel));
        line.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        line.AppendChild(quantity);
        line.AppendChild(name);
        return new DataTemplate { VisualTree = line };
    }

    /// <summary>
    /// Adding the handler on the factory attaches it to every button the template generates; within
    /// each handler call, sender is that row's button, whose Tag carries what tag binds from the row.
    /// </summary>
    private static DataTemplate CreateButtonTemplate(string content, RoutedEventHandler handler, Binding tag)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(ContentControl.ContentProperty, content);
        button.SetBinding(FrameworkElement.TagProperty, tag);
        button.AddHandler(ButtonBase.ClickEvent, handler);
        return new DataTemplate { VisualTree = button };
    }

    /// <summary>
    /// Gives every button the same 4 px margin and 10×4 padding and wires its Click handler.
    /// </summary>
    private static Button CreateButton(string content, RoutedEventHandler handler)
    {
        var button = new Button { Content = content, Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4) };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// The 8 px top margin separates a caption from the control above it.
    /// </summary>
    private static TextBlock CreateCaption(string text) =>
        new TextBlock { Text = text, Margin = new Thickness(0, 8, 8, 2), VerticalAlignment = VerticalAlignment.Center };

    private static TextBlock CreateMetricValue() =>
        new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };

    private static StackPanel CreateField(string label, UIElement control) =>
        CreateStack(CreateCaption(label), control);

    /// <summary>
    /// Children are added in argument order. Because a WPF element can have only one logical
    /// parent, passing an element that already sits in another panel throws
    /// InvalidOperationException.
    /// </summary>
    private static StackPanel CreateStack(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>
    /// Same as CreateStack but lays children out left to right.
    /// </summary>
    private static StackPanel CreateRow(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    private static void AddFormRow(Grid form, string label, UIElement value) =>
        AddFormRow(form, CreateCaption(label), value);

    /// <summary>
    /// The new row's index is the current row count, so each call appends one Auto row. Any margin
    /// the value already had is replaced; the label keeps its caption margin.
    /// </summary>
    private static void AddFormRow(Grid form, UIElement label, UIElement value)
    {
        var row = form.RowDefinitions.Count;
        form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (value is FrameworkElement element)
        {
            element.Margin = new Thickness(0, 4, 0, 4);
        }
        PlaceInGrid(form, label, row, 0);
        PlaceInGrid(form, value, row, 1);
    }

    /// <summary>
    /// The attached row and column are set before the element is added. A row or column beyond the
    /// grid's definitions is clamped by Grid to the last one rather than raising an error.
    /// </summary>
    private static void PlaceInGrid(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Finds this environment's poll entry by id, ignoring case; with no status loaded yet, poll is
    /// null. Cases are checked in order: disabled, no poll yet, error, last success, otherwise
    /// "Polling". An enabled environment with both a LastError and a success time therefore shows
    /// "Attention required". The "t" format prints the local short time.
    /// </summary>
    private EnvironmentToggleRow BuildEnvironmentToggleRow(EnvironmentConfiguration environment)
    {
        var poll = _lastStatus?.EnvironmentPolls.FirstOrDefault(item =>
            string.Equals(item.EnvironmentId, environment.Id, StringComparison.OrdinalIgnoreCase));

        string status;
        if (!environment.Enabled)
        {
            // A non-blank AutoPauseReason only switches to fixed text; the reason's own content is
            // not displayed.
            status = string.IsNullOrWhiteSpace(environment.AutoPauseReason)
                ? "Paused"
                : "Paused automatically · authentication rejected";
        }
        else if (poll is null)
        {
            status = "Waiting for first poll";
        }
        else if (!string.IsNullOrWhiteSpace(poll.LastError))
        {
            status = "Attention required";
        }
        else if (poll.LastSuccessfulPollUtc is { } lastPoll)
        {
            status = $"Last poll {lastPoll.ToLocalTime():t}";
        }
        else
        {
            status = "Polling";
        }

        return new EnvironmentToggleRow(environment.Id, environment.DisplayName, environment.Enabled, status);
    }

    /// <summary>
    /// Uses the same case order as BuildEnvironmentToggleRow, but shows the raw LastError text and
    /// the "g" short date-and-time format, and uses "HTTP 401" wording for an automatic pause. It
    /// also attaches the latest stored connection test result for this id.
    /// </summary>
    private CloverDiagnosticRow BuildCloverDiagnosticRow(EnvironmentConfiguration environment)
    {
        var poll = _lastStatus?.EnvironmentPolls.FirstOrDefault(item =>
            string.Equals(item.EnvironmentId, environment.Id, StringComparison.OrdinalIgnoreCase));

        string status;
        if (!environment.Enabled)
        {
            status = string.IsNullOrWhiteSpace(environment.AutoPauseReason)
                ? "Paused"
                : "Paused automatically · HTTP 401";
        }
        else if (poll is null)
        {
            status = "Waiting for first poll";
        }
        else if (!string.IsNullOrWhiteSpace(poll.LastError))
        {
            status = poll.LastError;
        }
        else if (poll.LastSuccessfulPollUtc is { } lastPoll)
        {
            status = $"Healthy · {lastPoll.ToLocalTime():g}";
        }
        else
        {
            status = "Polling";
        }

        // GetValueOrDefault returns null when no test has been stored for this id.
        return new CloverDiagnosticRow(
            environment.Id,
            environment.DisplayName,
            status,
            _cloverTokenTestResults.GetValueOrDefault(environment.Id));
    }
}
