/*
 * Sets up the local stores and HTTP clients, then keeps the window current with two dispatcher
 * timers: a 3-second status poll and a 250 ms update-progress poll. InitializeAsync runs its
 * startup sequence only once, and it starts both timers even if that sequence fails. The progress
 * poll sets _updateLifecycleInProgress while an update is recent and active, and clears it once a
 * terminal stage arrives or the active stage goes stale. The status poll stays idle while that flag
 * is set. Each async tick handler has its own in-progress flag, so a slow tick is not overlapped by
 * the next one.
 */
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using RaldaTra.Core;

namespace RaldaTra.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Restored only when a stale terminal update message is still the visible subtitle.
    /// </summary>
    private const string DefaultHeaderSubtitle = "Clover routing and appliance control";

    /// <summary>
    /// Every store, importer, log and token provider built in the constructor shares this one paths
    /// instance.
    /// </summary>
    private readonly LocalPaths _paths = new(null);
    private readonly StatusSnapshotStore _statusStore;
    private readonly UpdateProgressStore _updateProgressStore;
    private readonly ConfigurationStore _configurationStore;
    private readonly ISecretStore _secretStore;
    private readonly LegacyImporter _legacyImporter;
    private readonly ApplianceClient _applianceClient;
    private readonly ActivityLog _activityLog;
    private readonly HttpClient _httpClient;
    private readonly CloverAccessTokenProvider _cloverTokenProvider;
    private readonly CloverMetadataClient _cloverMetadataClient;
    private readonly ValidationCoordinator _validationCoordinator;
    /// <summary>
    /// Replaced wholesale by RefreshAsync; the status poll only merges auto-pause fields into the
    /// objects already held here.
    /// </summary>
    private RaldaTraConfiguration _configuration = new();
    private ServiceStatusSnapshot? _lastStatus;
    private EnvironmentConfiguration? _editingEnvironment;
    private RouteConfiguration? _editingRoute;
    private IReadOnlyList<CloverRoutingLabel> _routingLabels = Array.Empty<CloverRoutingLabel>();
    private string? _routingLabelEnvironmentId;
    private bool _loadingEditor;
    private readonly DispatcherTimer _statusRefreshTimer;
    private readonly DispatcherTimer _updateProgressTimer;
    private bool _statusRefreshInProgress;
    private bool _updateProgressReadInProgress;
    private bool _updateLifecycleInProgress;
    /// <summary>
    /// When set, progress snapshots written more than a second before this moment are ignored as
    /// leftovers from an earlier update.
    /// </summary>
    private DateTimeOffset? _updateRequestStartedUtc;
    /// <summary>
    /// MinValue makes the first 15-second service check pass at once.
    /// </summary>
    private DateTimeOffset _lastServiceStartCheck = DateTimeOffset.MinValue;
    private bool _serviceStartInProgress;
    private bool _serviceElevationRequested;
    /// <summary>
    /// Cached so every InitializeAsync caller awaits the same run, including a failed one.
    /// </summary>
    private Task? _initializationTask;
    private bool _loadingOverviewToggles;
    private RecentOrderRow? _selectedRecentOrder;
    private RecentOrderRow? _lookedUpOrder;
    /// <summary>
    /// MinValue lets the first eligible tick refresh order history immediately.
    /// </summary>
    private DateTimeOffset _lastOrderHistoryRefresh = DateTimeOffset.MinValue;
    private bool _refreshingOrderHistory;
    private bool _replayInProgress;
    private bool _selectingReplayTarget;
    private List<ReplayItemOption> _replayItems = new();
    /// <summary>
    /// One-shot selection hint that the next RefreshAsync consumes and clears.
    /// </summary>
    private string? _requestedEnvironmentId;

    /// <summary>
    /// Keyed case-insensitively, matching how environment ids are compared elsewhere in the window.
    /// </summary>
    private readonly Dictionary<string, CloverConnectionTestResult> _cloverTokenTestResults = new(StringComparer.OrdinalIgnoreCase);

    public MainWindow()
    {
        InitializeComponent();

        _statusStore = new StatusSnapshotStore(_paths);
        _updateProgressStore = new UpdateProgressStore(_paths);
        _configurationStore = new ConfigurationStore(_paths);
        _secretStore = new DpapiSecretStore(_paths);
        _legacyImporter = new LegacyImporter(_paths, _configurationStore, _secretStore);
        _applianceClient = new ApplianceClient(new PrinterReceiptBuilder());
        _activityLog = new ActivityLog(_paths);
        // One client with a 20-second timeout serves the token provider, the metadata client and
        // both validation clients; it is disposed when the window closes.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _cloverTokenProvider = new CloverAccessTokenProvider(_httpClient, _secretStore, _paths);
        _cloverMetadataClient = new CloverMetadataClient(_httpClient, _cloverTokenProvider);
        var deploymentOptions = LoadDeploymentOptions();
        var signatureVerifier = new RsaSignatureVerifier();
        _validationCoordinator = new ValidationCoordinator(
            _paths,
            new DeviceIdentityStore(_paths),
            new ReleaseManifestClient(_httpClient, signatureVerifier),
            new LicenseValidationClient(_httpClient, signatureVerifier),
            _secretStore,
            deploymentOptions);

        // Background priority lets status polling yield to input and rendering. The progress timer
        // below uses Send priority, so its ticks are dispatched ahead of other queued work.
        _statusRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(3),
        };
        _statusRefreshTimer.Tick += StatusRefreshTimer_Tick;
        _updateProgressTimer = new DispatcherTimer(DispatcherPriority.Send)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _updateProgressTimer.Tick += UpdateProgressTimer_Tick;

        DataLocationText.Text = _paths.Root;
        AboutVersionText.Text = $"Version {VersionInfo.Current} · .NET 9 · Windows x64";
        UpdateElevationStatus();
        Loaded += (_, _) => ApplyResponsiveLayout();
        // Stops both timers so no new tick starts, then disposes the shared HTTP client.
        Closed += (_, _) =>
        {
            _statusRefreshTimer.Stop();
            _updateProgressTimer.Stop();
            _httpClient.Dispose();
        };
    }

    /// <summary>
    /// Only checks whether config.json exists in the given folder; nothing is imported here.
    /// </summary>
    public void NavigateToSettings(string? legacyPath = null)
    {
        MainNavigation.SelectedItem = SettingsTab;
        if (!string.IsNullOrWhiteSpace(legacyPath))
        {
            LegacyPathText.Text = legacyPath;
            LegacyImportStatusText.Text = File.Exists(Path.Combine(legacyPath, "config.json"))
                ? "Legacy configuration found and ready to import."
                : "The carried-over folder does not contain config.json.";
        }
    }

    /// <summary>
    /// Only records the id; the environment is selected when RefreshAsync next runs.
    /// </summary>
    public void NavigateToEnvironments(string? environmentId = null)
    {
        _requestedEnvironmentId = environmentId;
        MainNavigation.SelectedItem = EnvironmentsTab;
    }

    public void NavigateToDiagnostics()
    {
        MainNavigation.SelectedItem = DiagnosticsTab;
    }

    public void NavigateToOrders()
    {
        MainNavigation.SelectedItem = ActivityTab;
    }

    public Task InitializeAsync()
    {
        _initializationTask ??= InitializeCoreAsync();
        return _initializationTask;
    }

    /// <summary>
    /// Update-check failures are caught separately so they do not mark initialization incomplete;
    /// any other failure does. The finally block starts polling either way, so the window recovers
    /// on later ticks.
    /// </summary>
    private async Task InitializeCoreAsync()
    {
        try
        {
            await EnsureServiceRunningAsync(allowElevation: true);
            await RefreshAsync();
            try
            {
                await RequestAndMonitorUpdateAsync("desktop startup");
            }
            catch (Exception updateException)
            {
                ResetUpdateRequestState();
                HeaderSubtitleText.Text = $"Startup update check will be retried later: {updateException.Message}";
                await _activityLog.WriteAsync($"The desktop startup update check could not be completed. {updateException.Message}");
            }
        }
        catch (Exception ex)
        {
            HeaderStatusText.Text = "Initialization incomplete";
            WorkerText.Text = $"The desktop app could not initialize local status: {ex.Message}";
        }
        finally
        {
            _statusRefreshTimer.Start();
            _updateProgressTimer.Start();
        }
    }

    /// <summary>
    /// The selection is captured before the configuration is reloaded so BindEditor can reselect by
    /// id on the new objects. Precedence is the requested id, then the environment being edited,
    /// then the list selection.
    /// </summary>
    public async Task RefreshAsync()
    {
        var selectedEnvironmentId = _requestedEnvironmentId ?? _editingEnvironment?.Id ?? (EnvironmentList.SelectedItem as EnvironmentConfiguration)?.Id;
        _requestedEnvironmentId = null;
        var selectedRouteId = _editingRoute?.Id ?? (RouteList.SelectedItem as RouteConfiguration)?.Id;
        _lastStatus = await _statusStore.ReadAsync();
        _configuration = await _configurationStore.LoadAsync();

        UpdateDashboard(_lastStatus);
        BindEditor(selectedEnvironmentId, selectedRouteId);
        BindDiagnosticTargets();
        BindOverviewEnvironments();
        BindCloverDiagnostics();
        await RefreshOrderHistoryAsync();
    }

    /// <summary>
    /// Lighter than RefreshAsync: it keeps the in-memory configuration and editor state, merges
    /// service-managed pause state, and re-resolves the edited environment by id before updating
    /// its service details.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        _lastStatus = await _statusStore.ReadAsync();
        var latestConfiguration = await _configurationStore.LoadAsync();
        MergeServiceManagedEnvironmentState(latestConfiguration);
        UpdateDashboard(_lastStatus);

        var statusEditingEnvironment = _editingEnvironment is null
            ? null
            : _configuration.Environments.FirstOrDefault(environment =>
                string.Equals(environment.Id, _editingEnvironment.Id, StringComparison.OrdinalIgnoreCase));
        UpdateEnvironmentServiceDetails(statusEditingEnvironment);
    }

    /// <summary>
    /// Both early returns pass through finally, which clears the guard flag. Only IO and access
    /// errors are caught here, and any other exception escapes this async void handler.
    /// </summary>
    private async void StatusRefreshTimer_Tick(object? sender, EventArgs e)
    {
        if (_statusRefreshInProgress)
        {
            return;
        }

        _statusRefreshInProgress = true;
        try
        {
            if (_updateLifecycleInProgress)
            {
                return;
            }

            // Example: if the last check was 16 seconds ago, the service is checked again; if it
            // was 5 seconds ago, the check is skipped.
            if (DateTimeOffset.UtcNow - _lastServiceStartCheck >= TimeSpan.FromSeconds(15))
            {
                await EnsureServiceRunningAsync(allowElevation: true);
            }

            await RefreshStatusAsync();
            // Order history is polled only while the Activity tab is shown, at most once every 6
            // seconds.
            if (MainNavigation.SelectedItem == ActivityTab &&
                DateTimeOffset.UtcNow - _lastOrderHistoryRefresh >= TimeSpan.FromSeconds(6))
            {
                await RefreshOrderHistoryAsync();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            HeaderStatusText.Text = "Status temporarily unavailable";
        }
        finally
        {
            _statusRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Only environments present in both configurations are touched, matched case-insensitively by
    /// id. Example: locally Enabled=true, but the service reports Enabled=false with a pause
    /// reason. This counts as a fresh auto-pause, so the enabled flag and both pause fields are
    /// copied in. If the environment is open in the editor, its checkbox is also cleared.
    /// </summary>
    private void MergeServiceManagedEnvironmentState(RaldaTraConfiguration latestConfiguration)
    {
        foreach (var latest in latestConfiguration.Environments)
        {
            var local = _configuration.Environments.FirstOrDefault(environment =>
                string.Equals(environment.Id, latest.Id, StringComparison.OrdinalIgnoreCase));
            if (local is null)
            {
                continue;
            }

            var autoPaused = local.Enabled &&
                             !latest.Enabled &&
                             !string.IsNullOrWhiteSpace(latest.AutoPauseReason);
            // Also catches the service clearing or changing the pause reason or time, for example
            // after a re-enable, without it counting as a fresh pause.
            var autoPauseChanged = !string.Equals(local.AutoPauseReason, latest.AutoPauseReason, StringComparison.Ordinal) ||
                                   local.AutoPausedAtUtc != latest.AutoPausedAtUtc;
            if (!autoPaused && !autoPauseChanged)
            {
                continue;
            }

            // The enabled flag is copied in both cases, so a service-side change to it is never
            // overwritten by the stale local value.
            local.Enabled = latest.Enabled;
            local.AutoPausedAtUtc = latest.AutoPausedAtUtc;
            local.AutoPauseReason = latest.AutoPauseReason;

            if (!autoPaused)
            {
                continue;
            }

            if (string.Equals(_editingEnvironment?.Id, local.Id, StringComparison.OrdinalIgnoreCase))
            {
                EnvironmentEnabledCheck.IsChecked = false;
                EnvironmentSaveStatusText.Text = "Clover returned HTTP 401. This environment was paused automatically; replace or correct the token before re-enabling it.";
            }
        }
    }

    /// <summary>
    /// Uses the same overlap guard as the status poll. A null snapshot, meaning no progress to
    /// show, leaves the header untouched.
    /// </summary>
    private async void UpdateProgressTimer_Tick(object? sender, EventArgs e)
    {
        if (_updateProgressReadInProgress)
        {
            return;
        }

        _updateProgressReadInProgress = true;
        try
        {
            var progress = await _updateProgressStore.ReadAsync();
            if (progress is not null)
            {
                ApplyUpdateProgress(progress);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Another process may be writing or replacing the progress file. The next tick will recover.
        }
        finally
        {
            _updateProgressReadInProgress = false;
        }
    }

    /// <summary>
    /// Example with a request started at 12:00:10: a snapshot stamped 12:00:09.5 is accepted, while
    /// one stamped 12:00:08 is dropped.
    /// </summary>
    private void ApplyUpdateProgress(UpdateProgressSnapshot progress)
    {
        if (_updateRequestStartedUtc is { } requestStartedUtc &&
            progress.UpdatedAtUtc < requestStartedUtc.AddSeconds(-1))
        {
            // Ignore completion breadcrumbs from a previous update while the new request is still being acknowledged.
            return;
        }

        var age = DateTimeOffset.UtcNow - progress.UpdatedAtUtc;
        // An active stage older than 15 minutes is treated as stale: outside a requested check it
        // only ends a lifecycle still shown, as a terminal stage read late does.
        if (UpdateStages.IsActive(progress.Stage) && age <= TimeSpan.FromMinutes(15))
        {
            _updateLifecycleInProgress = true;
            HeaderSubtitleText.Text = progress.Message;
            HeaderStatusText.Text = "Updating";
            HeaderStatusText.Foreground = new SolidColorBrush(Color.FromRgb(80, 70, 229));
            HeaderStatusDot.Fill = new SolidColorBrush(Color.FromRgb(99, 91, 255));
            RefreshButton.IsEnabled = false;
            RefreshButton.Content = progress.Stage switch
            {
                UpdateStages.Checking => "Checking…",
                UpdateStages.Downloading => "Downloading…",
                UpdateStages.Preparing => "Preparing…",
                UpdateStages.RestartCountdown => $"Restarting ({progress.RestartCountdown ?? 0})",
                UpdateStages.Installing => "Installing…",
                UpdateStages.RestartingDesktop => "Restarting…",
                _ => "Updating…",
            };
        }
        else if (UpdateStages.IsTerminal(progress.Stage) && age <= TimeSpan.FromSeconds(10))
        {
            HeaderSubtitleText.Text = progress.Message;
            RefreshButton.Content = "Refresh";
            RefreshButton.IsEnabled = true;
            _updateLifecycleInProgress = false;
        }
        else if (_updateLifecycleInProgress && _updateRequestStartedUtc is null)
        {
            HeaderSubtitleText.Text = DefaultHeaderSubtitle;
            ResetUpdateRequestState();
        }
        else if (UpdateStages.IsTerminal(progress.Stage) &&
                 string.Equals(HeaderSubtitleText.Text, progress.Message, StringComparison.Ordinal))
        {
            HeaderSubtitleText.Text = DefaultHeaderSubtitle;
        }
    }
}
