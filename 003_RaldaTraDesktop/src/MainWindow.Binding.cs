/*
 * Fills the main window's dashboard, diagnostics and editor controls from the in-memory
 * configuration and the service's status snapshot. UpdateDashboard derives the header and licence
 * text from the snapshot and a live check of the Windows service. It then copies that text into
 * the overview and diagnostic panels and rebinds the environment and poll lists. BindEditor picks
 * an environment, fills the environment form and hands off to BindRoutes, which picks a route and
 * fills the route form. The _loadingEditor and _loadingOverviewToggles flags are true only while
 * controls are rebound, and finally blocks reset them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RaldaTra.Core;

namespace RaldaTra.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// A null status means no snapshot was read, so every field falls back to placeholder text. The
    /// diagnostic lines near the end copy text from controls set earlier in this method, so those
    /// assignments must stay below the header branches.
    /// </summary>
    private void UpdateDashboard(ServiceStatusSnapshot? status)
    {
        var authorization = status?.Authorization;
        // A null authorization and any mode not listed here both land on the default arm.
        AuthorizationModeText.Text = authorization?.Mode switch
        {
            DeliveryAuthorizationMode.Active => "Delivery enabled",
            DeliveryAuthorizationMode.OfflineGrace => "Offline grace period",
            DeliveryAuthorizationMode.UpdateRequired => "Update required",
            DeliveryAuthorizationMode.InitialSetupRequired => "Activation required",
            DeliveryAuthorizationMode.LicenseRejected => "License rejected",
            DeliveryAuthorizationMode.ValidationExpired => "Validation expired",
            _ => "Service status unavailable",
        };
        AuthorizationMessageText.Text = authorization?.Message ?? "Start the RaldaTra Windows service to create its status snapshot.";
        // Shows current and required version; without authorization it pairs this desktop build's
        // VersionInfo.Current with "unknown".
        VersionText.Text = authorization is null ? $"{VersionInfo.Current} / unknown" : $"{authorization.CurrentVersion} / {authorization.RequiredVersion}";
        ValidationText.Text = authorization?.LastSuccessfulValidationUtc?.ToLocalTime().ToString("g") ?? "Never";
        WorkerText.Text = status?.WorkerMessage ?? "The Windows service is not reporting.";
        // Both counts come from _configuration rather than from the snapshot.
        EnvironmentCountText.Text = _configuration.Environments.Count(environment => environment.Enabled).ToString();
        // Routes are counted only inside enabled environments. Example: environment A is enabled
        // with 3 routes, 2 of them enabled, and B is disabled with 4 enabled routes; the result is
        // 2.
        RouteCountText.Text = _configuration.Environments.Where(environment => environment.Enabled)
            .Sum(environment => environment.Routes.Count(route => route.Enabled))
            .ToString();
        OrdersScannedText.Text = (status?.OrdersScannedLastCycle ?? 0).ToString();
        QueueDepthText.Text = (status?.QueueDepth ?? 0).ToString();
        CycleMetricsText.Text = status is null
            ? "No cycle data"
            : $"{status.ItemsObservedLastCycle} items observed · {status.ItemsDeliveredLastCycle} delivered";

        var serviceInstalled = IsWindowsServiceInstalled();
        var serviceRunning = IsWindowsServiceRunning();
        // Fresh needs three things: the service is running, a snapshot exists, and it was updated
        // less than 15 seconds ago. A running service whose snapshot is 20 seconds old is not
        // fresh.
        var fresh = serviceRunning && status is not null && (DateTimeOffset.UtcNow - status.UpdatedAtUtc) < TimeSpan.FromSeconds(15);
        if (!fresh)
        {
            // Check order matters: "not installed" wins over everything else. Installed and
            // running with a stale or missing snapshot shows "Waiting for service"; installed but
            // not running shows "Starting service".
            HeaderStatusText.Text = !serviceInstalled ? "Service not installed" : serviceRunning ? "Waiting for service" : "Starting service";
            HeaderStatusText.Foreground = (Brush)new BrushConverter().ConvertFromString("#B42318")!;
            HeaderStatusDot.Fill = (Brush)new BrushConverter().ConvertFromString("#F04438")!;
            // Replaces the authorization and worker messages set above, but only when the service
            // is missing.
            if (!serviceInstalled)
            {
                AuthorizationMessageText.Text = "Activation is valid, but the background worker is not installed. Install the RaldaTra MSI to register the Windows service and begin Clover polling.";
                WorkerText.Text = "Clover polling is stopped because the GarvavioRaldaTra Windows service is not installed.";
            }
        }
        else if (authorization?.CanDeliver == true)
        {
            // Reached only with a fresh snapshot whose authorization reports CanDeliver true.
            HeaderStatusText.Text = "Service online";
            HeaderStatusText.Foreground = (Brush)new BrushConverter().ConvertFromString("#067647")!;
            HeaderStatusDot.Fill = (Brush)new BrushConverter().ConvertFromString("#12B76A")!;
        }
        else
        {
            // Reached when the snapshot is fresh but authorization is null or CanDeliver is not
            // true.
            HeaderStatusText.Text = "Delivery paused";
            HeaderStatusText.Foreground = (Brush)new BrushConverter().ConvertFromString("#B54708")!;
            HeaderStatusDot.Fill = (Brush)new BrushConverter().ConvertFromString("#F79009")!;
        }

        // Copied after the branches so the overview and diagnostic panels show the header state
        // finally chosen.
        OverviewServiceStateText.Text = HeaderStatusText.Text;
        DiagnosticServiceText.Text = HeaderStatusText.Text;
        DiagnosticLicenseText.Text = AuthorizationModeText.Text;
        DiagnosticVersionText.Text = VersionText.Text;
        DiagnosticValidationText.Text = $"Last validation: {ValidationText.Text}";
        BindOverviewEnvironments();
        BindCloverDiagnostics();
    }

    /// <summary>
    /// Selections are read by Key before ItemsSource is replaced, because the list is rebuilt with
    /// new option objects. A selection comes back only if an option with the same Key still exists;
    /// otherwise the first option is chosen when there is one.
    /// </summary>
    private void BindDiagnosticTargets()
    {
        var diagnosticSelectedKey = (DiagnosticTargetCombo.SelectedItem as ApplianceTargetOption)?.Key;
        var replaySelectedKey = (ReplayTargetCombo.SelectedItem as ApplianceTargetOption)?.Key;
        var options = GetApplianceTargetOptions();

        DiagnosticTargetCombo.ItemsSource = options;
        DiagnosticTargetCombo.SelectedItem = options.FirstOrDefault(option => option.Key == diagnosticSelectedKey);
        if (DiagnosticTargetCombo.SelectedItem is null && options.Count > 0)
            DiagnosticTargetCombo.SelectedIndex = 0;

        // An option is kept for replay when its key starts with an environment Id plus "/" and
        // that environment has an enabled route with an enabled target at the same endpoint key.
        // This can include "/default" options whose webhook endpoint matches a routed target.
        // DistinctBy keeps the first option per environment prefix and endpoint. Example: two
        // routes in environment "bar1" that both point at one host and port give a single entry.
        var replayOptions = options
            .Where(option => _configuration.Environments.Any(environment =>
                option.Key.StartsWith(environment.Id + "/", StringComparison.Ordinal) &&
                environment.Routes.Any(route => route.Enabled &&
                    route.Targets.Any(target => target.Enabled &&
                        ApplianceEndpoint.Key(target.Host, target.Port) == ApplianceEndpoint.Key(option.Host, option.Port)))))
            .DistinctBy(option => option.Key.Split('/')[0] + "/" + ApplianceEndpoint.Key(option.Host, option.Port))
            .ToList();
        ReplayTargetCombo.ItemsSource = replayOptions;
        ReplayTargetCombo.SelectedItem = replayOptions.FirstOrDefault(option => option.Key == replaySelectedKey);
        if (ReplayTargetCombo.SelectedItem is null && replayOptions.Count > 0)
            ReplayTargetCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Legacy options come from each environment's webhook settings and need a non-blank host and a
    /// port from 1 to 65535. Routed options are built for every route target whatever its Enabled
    /// flag. Keys take the form "envId/default" or "envId/routeId/targetId", and legacy options
    /// come first in the list.
    /// </summary>
    private List<ApplianceTargetOption> GetApplianceTargetOptions()
    {
        var legacyOptions = _configuration.Environments
            .Where(environment => !string.IsNullOrWhiteSpace(environment.Webhook.Host)
                && environment.Webhook.Port is >= 1 and <= 65535)
            .Select(environment => new ApplianceTargetOption(
                environment.Id + "/default",
                environment.DisplayName + " · Default appliance",
                environment.Webhook.Host,
                environment.Webhook.Port));
        var routedOptions = _configuration.Environments.SelectMany(environment =>
            environment.Routes.SelectMany(route => route.Targets.Select(target =>
                new ApplianceTargetOption(
                    $"{environment.Id}/{route.Id}/{target.Id}",
                    $"{environment.DisplayName} · {route.CloverLabelName} · {target.DisplayName}",
                    target.Host,
                    target.Port))));
        return legacyOptions.Concat(routedOptions).ToList();
    }

    /// <summary>
    /// The flag is reset in finally, so it cannot stay true if building the rows throws.
    /// </summary>
    private void BindOverviewEnvironments()
    {
        _loadingOverviewToggles = true;
        try
        {
            OverviewEnvironmentList.ItemsSource = _configuration.Environments.Select(environment =>
            {
                var enabledRoutes = environment.Routes.Count(route => route.Enabled);
                // Distinct endpoints across enabled routes and their enabled targets; the first
                // target per host and port is kept and shown in the summary.
                var targets = environment.Routes
                    .Where(route => route.Enabled)
                    .SelectMany(route => route.Targets.Where(target => target.Enabled))
                    .DistinctBy(target => ApplianceEndpoint.Key(target.Host, target.Port))
                    .ToArray();

                string targetSummary;
                // Example: three distinct endpoints give "3 appliances · host:port" using the
                // first. With none, the webhook host is used, and unlike GetApplianceTargetOptions
                // its port is not range-checked here.
                if (targets.Length == 1)
                    targetSummary = $"{targets[0].Host}:{targets[0].Port}";
                else if (targets.Length > 1)
                    targetSummary = $"{targets.Length} appliances · {targets[0].Host}:{targets[0].Port}";
                else if (!string.IsNullOrWhiteSpace(environment.Webhook.Host))
                    targetSummary = $"{environment.Webhook.Host}:{environment.Webhook.Port} · default appliance";
                else
                    targetSummary = "No appliance target configured";

                var row = BuildEnvironmentToggleRow(environment);
                return row with { StatusText = $"{row.StatusText} · {enabledRoutes} of {environment.Routes.Count} routes enabled · {targetSummary}" };
            }).ToList();
        }
        finally
        {
            _loadingOverviewToggles = false;
        }
    }

    /// <summary>
    /// One row per environment; the base URL, merchant, lookback and bootstrap setting are shown in
    /// the details window.
    /// </summary>
    private void BindCloverDiagnostics()
    {
        CloverDiagnosticsGrid.ItemsSource = _configuration.Environments.Select(BuildCloverDiagnosticRow).ToList();
    }

    /// <summary>
    /// If selectedEnvironmentId is null or matches nothing, the first environment is chosen; with
    /// no environments, null flows on to the editors.
    /// </summary>
    private void BindEditor(string? selectedEnvironmentId = null, string? selectedRouteId = null)
    {
        _loadingEditor = true;
        try
        {
            EnvironmentList.ItemsSource = _configuration.Environments;
            RouteEnvironmentCombo.ItemsSource = _configuration.Environments;
            // Read before ItemsSource is replaced so the lookup combo can keep its environment by
            // Id, falling back to the first one.
            var lookupEnvironmentId = (OrderLookupEnvironmentCombo.SelectedItem as EnvironmentConfiguration)?.Id;
            OrderLookupEnvironmentCombo.ItemsSource = _configuration.Environments;
            OrderLookupEnvironmentCombo.SelectedItem = _configuration.Environments.FirstOrDefault(item => item.Id == lookupEnvironmentId)
                ?? _configuration.Environments.FirstOrDefault();
            var environment = _configuration.Environments.FirstOrDefault(item => item.Id == selectedEnvironmentId)
                ?? _configuration.Environments.FirstOrDefault();
            EnvironmentList.SelectedItem = environment;
            RouteEnvironmentCombo.SelectedItem = environment;
            // Set before PopulateEnvironmentEditor and BindRoutes run, while _loadingEditor is
            // still true.
            _editingEnvironment = environment;
            PopulateEnvironmentEditor(environment);
            BindRoutes(environment, selectedRouteId);
        }
        finally
        {
            _loadingEditor = false;
        }
    }

    private void BindRoutes(EnvironmentConfiguration? environment, string? selectedRouteId = null)
    {
        // Cached routing labels are cleared only when the environment Id changes, including a
        // change to or from null. Rebinding the same environment keeps them.
        if (_routingLabelEnvironmentId != environment?.Id)
        {
            _routingLabels = [];
            _routingLabelEnvironmentId = environment?.Id;
            CloverLabelCombo.ItemsSource = null;
        }

        // RouteList gets a copy of Routes, so later changes to environment.Routes only show once
        // BindRoutes runs again.
        RouteList.ItemsSource = null;
        RouteList.ItemsSource = environment?.Routes.ToList();
        RouteCountSummaryText.Text = environment is null
            ? "Select an environment"
            : $"{environment.Routes.Count} saved · {environment.Routes.Count(route => route.Enabled)} enabled · {environment.DisplayName}";
        // Falls back to the first route when selectedRouteId is null or not found, and to null
        // when there are no routes.
        _editingRoute = environment?.Routes.FirstOrDefault(item => item.Id == selectedRouteId)
            ?? environment?.Routes.FirstOrDefault();
        RouteList.SelectedItem = _editingRoute;
        PopulateRouteEditor(_editingRoute);
    }

    /// <summary>
    /// The secret boxes are always blanked, because the help text treats a blank value as "keep the
    /// protected value". The Id box can be edited only when no environment is passed, that is, for
    /// a new one.
    /// </summary>
    private void PopulateEnvironmentEditor(EnvironmentConfiguration? environment)
    {
        EnvironmentSaveStatusText.Text = "";
        MerchantTokenBox.Password = "";
        CloverRefreshTokenBox.Password = "";
        WebhookAuthorizationBox.Password = "";
        WebhookVerificationBox.Password = "";
        EnvironmentIdText.IsReadOnly = environment is not null;
        // New-environment defaults: lookback "2" with unit index 1, which is hours under the
        // mapping below, gives 120 minutes, the same as the fallback for a stored value of zero or
        // less.
        if (environment is null)
        {
            EnvironmentIdText.Text = "";
            EnvironmentNameText.Text = "";
            MerchantIdText.Text = "";
            CloverEnvironmentCombo.SelectedIndex = 0;
            CloverAuthenticationModeCombo.SelectedIndex = 0;
            CloverClientIdText.Text = "";
            EnvironmentEnabledCheck.IsChecked = false;
            WebhookHostText.Text = "";
            WebhookPortText.Text = "5000";
            WebhookModeCombo.SelectedIndex = 0;
            WebhookEnabledCheck.IsChecked = true;
            PollingIntervalText.Text = "30";
            OrderLookbackText.Text = "2";
            OrderLookbackUnitCombo.SelectedIndex = 1;
            SendDelayText.Text = "5";
            BootstrapWithoutSendCheck.IsChecked = true;
            EnvironmentRoutesSummaryText.Text = "Save the environment before configuring label routes.";
            EnvironmentPollStatusText.Text = "This environment has not been saved or polled.";
            UpdateCloverAuthenticationFields();
            return;
        }

        EnvironmentIdText.Text = environment.Id;
        EnvironmentNameText.Text = environment.DisplayName;
        MerchantIdText.Text = environment.CloverMerchantId;
        // Index 1 means sandbox and index 0 means any other base URL; the auth combo uses index 1
        // for "oauth" and 0 for anything else.
        CloverEnvironmentCombo.SelectedIndex = CloverApiEnvironments.IsSandbox(environment.CloverBaseUrl) ? 1 : 0;
        CloverAuthenticationModeCombo.SelectedIndex = CloverAuthenticationModes.Resolve(environment) == CloverAuthenticationModes.OAuth ? 1 : 0;
        CloverClientIdText.Text = environment.CloverOAuthClientId;
        EnvironmentEnabledCheck.IsChecked = environment.Enabled;
        WebhookHostText.Text = environment.Webhook.Host;
        WebhookPortText.Text = environment.Webhook.Port.ToString();
        SetComboValue(WebhookModeCombo, environment.Webhook.DeliveryMode, DispatchDeliveryModes.RawTcp);
        WebhookEnabledCheck.IsChecked = environment.Webhook.Enabled;
        PollingIntervalText.Text = environment.PollingIntervalSeconds.ToString();
        // Example: 0 becomes 120, shown as 2 hours; 90 stays 90 minutes; 3 is clamped to 5
        // minutes; 20000 is clamped to 10080, shown as 168 hours. Whole hours of 60 minutes or
        // more are shown in hours, everything else in minutes.
        var lookbackMinutes = Math.Clamp(environment.OrderLookbackMinutes <= 0 ? CloverPollingPolicy.DefaultLookbackMinutes : environment.OrderLookbackMinutes, CloverPollingPolicy.MinimumLookbackMinutes, CloverPollingPolicy.MaximumLookbackMinutes);
        var preferHours = lookbackMinutes >= 60 && lookbackMinutes % 60 == 0;
        OrderLookbackText.Text = (preferHours ? lookbackMinutes / 60 : lookbackMinutes).ToString();
        OrderLookbackUnitCombo.SelectedIndex = preferHours ? 1 : 0;
        SendDelayText.Text = environment.SendDelaySeconds.ToString();
        BootstrapWithoutSendCheck.IsChecked = environment.BootstrapWithoutSend;
        UpdateCloverAuthenticationFields();
        UpdateEnvironmentServiceDetails(environment);
    }

    private void CloverAuthenticationModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateCloverAuthenticationFields();
    }

    /// <summary>
    /// Returns while the label field is still null, as it can be while InitializeComponent is still
    /// building the window and selection events fire early.
    /// </summary>
    private void UpdateCloverAuthenticationFields()
    {
        if (CloverAccessTokenLabel is null)
            return;
        // Index 1 is OAuth, the same index PopulateEnvironmentEditor sets when the environment
        // resolves to "oauth". The client ID and refresh token controls are collapsed in token
        // mode.
        var oauth = CloverAuthenticationModeCombo.SelectedIndex == 1;
        CloverAccessTokenLabel.Text = oauth ? "OAuth access token" : "Merchant API token";
        CloverAccessTokenHelpText.Text = oauth
            ? "Enter the OAuth access_token. Leave blank to retain the protected value."
            : "Merchant-specific token from the selected Clover environment. Leave blank to retain the protected value.";
        CloverClientIdLabel.Visibility = oauth ? Visibility.Visible : Visibility.Collapsed;
        CloverClientPanel.Visibility = oauth ? Visibility.Visible : Visibility.Collapsed;
        CloverRefreshTokenLabel.Visibility = oauth ? Visibility.Visible : Visibility.Collapsed;
        CloverRefreshTokenPanel.Visibility = oauth ? Visibility.Visible : Visibility.Collapsed;
    }
}
