/*
 * Handles the settings window's actions: editing routes and their appliance targets, running
 * appliance diagnostics, importing an older configuration, and activating the product key, plus
 * helpers for layout, elevation and the background Windows service. Each edit handler changes the
 * in-memory configuration first, calls TrySaveConfigurationAsync, and undoes its change if the
 * save fails; only after a good save does it rebind lists and refresh the dashboard. Actions that
 * write protected credentials check IsAdministrator and, when not elevated, go through
 * OfferElevation, which relaunches the executable with the runas verb and exits this instance.
 * EnsureServiceRunningAsync shares the _serviceStartInProgress and _serviceElevationRequested
 * flags, so start attempts never overlap and the elevated sc.exe fallback is tried only while that
 * flag is unset.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RaldaTra.Core;

namespace RaldaTra.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Saves the route form either as a new route or over _editingRoute, checking the environment,
    /// the wildcard rule, required fields and duplicates before touching any data.
    /// </summary>
    private async void SaveRouteButton_Click(object sender, RoutedEventArgs e)
    {
        if (RouteEnvironmentCombo.SelectedItem is not EnvironmentConfiguration environment)
        {
            RouteSaveStatusText.Text = "Create and select an environment first.";
            return;
        }

        string labelId = RouteLabelIdText.Text.Trim();
        string labelName = RouteLabelNameText.Text.Trim();
        // When nothing is selected in the source combo, the route falls back to the "auto" routing
        // source.
        string routingSource = RouteSourceCombo.SelectedValue as string ?? RoutingSources.Automatic;
        // A "*" label ID is accepted only with the "all" or "legacy_bar" source. For example, "*"
        // with source "auto" is rejected here, while "*" with "all" passes through to the next
        // checks.
        if (labelId == "*" && routingSource is not "all" and not "legacy_bar")
        {
            RouteSaveStatusText.Text = "Choose a specific Clover label/category, or explicitly choose the All items route type.";
            return;
        }

        if (string.IsNullOrWhiteSpace(labelId) || string.IsNullOrWhiteSpace(labelName))
        {
            RouteSaveStatusText.Text = "A Clover label or category ID and name are required.";
            return;
        }

        // Duplicate rule: the routing source must match exactly, the label ID is compared ignoring
        // case, and the route being edited is skipped. So "ABC" and "abc" under the same source
        // clash, while the same ID under a different source is allowed.
        if (environment.Routes.Any(route => route != _editingRoute && string.Equals(route.RoutingSource, routingSource, StringComparison.Ordinal) && string.Equals(route.CloverLabelId, labelId, StringComparison.OrdinalIgnoreCase)))
        {
            RouteSaveStatusText.Text = "That label or category already has a route of this type in this environment.";
            return;
        }

        // The old field values are copied before the form values overwrite the route, so that a
        // failed save can put the route back exactly as it was.
        bool isNew = _editingRoute is null;
        RouteConfiguration route = _editingRoute ?? new RouteConfiguration();
        string oldLabelId = route.CloverLabelId;
        string oldLabelName = route.CloverLabelName;
        string oldMode = route.DeliveryMode;
        bool oldEnabled = route.Enabled;
        string oldSource = route.RoutingSource;
        route.CloverLabelId = labelId;
        route.CloverLabelName = labelName;
        route.Enabled = RouteEnabledCheck.IsChecked == true;
        route.RoutingSource = routingSource;
        route.DeliveryMode = GetComboValue(RouteModeCombo, "primary_with_failover");
        // A new route is added before the save so that the save includes it; on failure it is
        // removed again, and an edited route gets its five fields restored instead.
        if (isNew) environment.Routes.Add(route);
        if (!await TrySaveConfigurationAsync(RouteSaveStatusText))
        {
            if (isNew) environment.Routes.Remove(route);
            else
            {
                route.CloverLabelId = oldLabelId; route.CloverLabelName = oldLabelName; route.DeliveryMode = oldMode; route.Enabled = oldEnabled; route.RoutingSource = oldSource;
            }
            return;
        }
        // Rebinding with route.Id keeps the saved route selected, which the target controls below
        // depend on through _editingRoute.
        BindRoutes(environment, route.Id);
        RouteSaveStatusText.Text = "Route saved. Add one or more appliance targets below.";
        UpdateDashboard(_lastStatus);
    }

    /// <summary>
    /// Appends one appliance target to the route being edited. The route must already be saved,
    /// because _editingRoute is only present for a route that was selected or saved.
    /// </summary>
    private async void AddTargetButton_Click(object sender, RoutedEventArgs e)
    {
        if (_editingRoute is null) { RouteSaveStatusText.Text = "Save the route before adding targets."; return; }
        // The port must parse as an integer from 1 to 65535; "0", "70000" or "abc" all fail here,
        // as does a blank host.
        if (!int.TryParse(TargetPortText.Text.Trim(), out int port) || port is < 1 or > 65535 || string.IsNullOrWhiteSpace(TargetHostText.Text))
        {
            RouteSaveStatusText.Text = "Enter an appliance host and valid port.";
            return;
        }

        string targetHost = TargetHostText.Text.Trim();
        // The same host and port cannot be assigned twice to one route; the host comparison
        // ignores case and the port must match exactly.
        if (_editingRoute.Targets.Any(target => string.Equals(target.Host, targetHost, StringComparison.OrdinalIgnoreCase) && target.Port == port))
        {
            RouteSaveStatusText.Text = "That appliance host and port are already assigned to this route.";
            return;
        }

        // A blank display name falls back to the trimmed host, so every target has a readable name
        // in the list.
        ApplianceTarget target = new() { DisplayName = string.IsNullOrWhiteSpace(TargetNameText.Text) ? targetHost : TargetNameText.Text.Trim(), Host = targetHost, Port = port, Enabled = true };
        _editingRoute.Targets.Add(target);
        // If the save fails, the target is taken out again so the in-memory route matches what is
        // on disk.
        if (!await TrySaveConfigurationAsync(RouteSaveStatusText)) { _editingRoute.Targets.Remove(target); return; }
        // Clearing ItemsSource first forces the list to rebind, because setting it to the same
        // collection instance again would not count as a change.
        TargetList.ItemsSource = null;
        TargetList.ItemsSource = _editingRoute.Targets;
        BindDiagnosticTargets();
        // The form resets with port 5000 as the default for the next target.
        TargetNameText.Text = ""; TargetHostText.Text = ""; TargetPortText.Text = "5000";
        BindRoutes(_editingEnvironment, _editingRoute.Id);
        RouteSaveStatusText.Text = "Target added.";
        UpdateDashboard(_lastStatus);
    }

    /// <summary>
    /// Removes the selected target, saves, and re-adds the target if the save fails. With no route
    /// or no target selected it does nothing.
    /// </summary>
    private async void DeleteTargetButton_Click(object sender, RoutedEventArgs e)
    {
        if (_editingRoute is null || TargetList.SelectedItem is not ApplianceTarget target) return;
        _editingRoute.Targets.Remove(target);
        if (!await TrySaveConfigurationAsync(RouteSaveStatusText)) { _editingRoute.Targets.Add(target); return; }
        TargetList.ItemsSource = null;
        TargetList.ItemsSource = _editingRoute.Targets;
        BindDiagnosticTargets();
        BindRoutes(_editingEnvironment, _editingRoute.Id);
        UpdateDashboard(_lastStatus);
    }

    /// <summary>
    /// Copies the chosen target's host and port into the diagnostic fields, so the test buttons act
    /// on whatever those text boxes hold, which can still be edited by hand.
    /// </summary>
    private void DiagnosticTargetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DiagnosticTargetCombo.SelectedItem is not ApplianceTargetOption option) return;
        DiagnosticHostText.Text = option.Host;
        DiagnosticPortText.Text = option.Port.ToString();
        DiagnosticStatusText.Text = $"Ready to test {option.Host}:{option.Port}.";
    }

    private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        // Validation failures are reported by TryGetDiagnosticEndpoint itself, so the handler
        // simply stops.
        if (!TryGetDiagnosticEndpoint(out string host, out int port)) return;
        await RunDiagnosticAsync(async () =>
        {
            // A plain connection test gets a 3-second timeout; the demo receipt below gets 5
            // seconds.
            ApplianceOperationResult result = await _applianceClient.TestConnectionAsync(host, port, TimeSpan.FromSeconds(3));
            await ReportDiagnosticResultAsync(result);
        });
    }

    private async void SendDemoButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetDiagnosticEndpoint(out string host, out int port)) return;
        await RunDiagnosticAsync(async () =>
        {
            ApplianceOperationResult result = await _applianceClient.SendDemoReceiptAsync(host, port, TimeSpan.FromSeconds(5));
            await ReportDiagnosticResultAsync(result);
        });
    }

    /// <summary>
    /// Reads and checks the diagnostic host and port, writing an error message to the status text
    /// on failure. Because port is an out parameter it must be set on every path, so it is set to 0
    /// when the host is missing.
    /// </summary>
    private bool TryGetDiagnosticEndpoint(out string host, out int port)
    {
        host = DiagnosticHostText.Text.Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            port = 0;
            DiagnosticStatusText.Text = "Enter the demo appliance host or IP address.";
            DiagnosticStatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24));
            return false;
        }

        // TryParse already sets port on failure, so this branch needs no explicit assignment; the
        // range check still rejects values such as 0 or 65536.
        if (!int.TryParse(DiagnosticPortText.Text.Trim(), out port) || port is < 1 or > 65535)
        {
            DiagnosticStatusText.Text = "Enter a TCP port between 1 and 65535.";
            DiagnosticStatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs one diagnostic with both test buttons disabled so two tests cannot overlap, and
    /// re-enables them in finally even if the action throws.
    /// </summary>
    private async Task RunDiagnosticAsync(Func<Task> action)
    {
        TestConnectionButton.IsEnabled = false;
        SendDemoButton.IsEnabled = false;
        DiagnosticStatusText.Foreground = new SolidColorBrush(Color.FromRgb(102, 112, 133));
        DiagnosticStatusText.Text = "Contacting the appliance…";
        try
        {
            // Results are written by the action itself through ReportDiagnosticResultAsync; this
            // method only handles unexpected exceptions.
            await action();
        }
        catch (Exception exception)
        {
            DiagnosticStatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24));
            DiagnosticStatusText.Text = "Diagnostic failed: " + exception.Message;
            // The log entry leaves out the exception message, which is shown only in the window.
            await _activityLog.WriteAsync("Appliance diagnostic failed unexpectedly.");
        }
        finally
        {
            TestConnectionButton.IsEnabled = true;
            SendDemoButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows the appliance result with a success or failure colour and the measured latency, and
    /// records only success or failure and the message in the activity log.
    /// </summary>
    private async Task ReportDiagnosticResultAsync(ApplianceOperationResult result)
    {
        DiagnosticStatusText.Foreground = new SolidColorBrush(result.Success ? Color.FromRgb(6, 118, 71) : Color.FromRgb(180, 35, 24));
        DiagnosticStatusText.Text = $"{result.Message} ({result.LatencyMilliseconds} ms)";
        await _activityLog.WriteAsync($"Appliance diagnostic: {(result.Success ? "success" : "failure")}; {result.Message}");
    }

    /// <summary>
    /// Lets the user pick the old installation folder. The config.json check here only sets the
    /// message; ImportLegacyButton_Click checks again before importing.
    /// </summary>
    private void BrowseLegacyButton_Click(object sender, RoutedEventArgs e)
    {
        using System.Windows.Forms.FolderBrowserDialog dialog = new()
        {
            Description = "Select the folder containing the old RaldaTra config.json",
            ShowNewFolderButton = false,
            UseDescriptionForTitle = true
        };
        // Cancelling or closing the dialog leaves the current path and status unchanged.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        LegacyPathText.Text = dialog.SelectedPath;
        LegacyImportStatusText.Text = File.Exists(Path.Combine(dialog.SelectedPath, "config.json"))
            ? "Legacy configuration found and ready to import."
            : "This folder does not contain config.json.";
    }

    /// <summary>
    /// Stores the activation key, requests online validation, and on acceptance starts the service.
    /// Elevation is required first because the key goes into the machine-protected store.
    /// </summary>
    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (!IsAdministrator())
        {
            ActivationStatusText.Text = "Administrator access is required to protect the activation key.";
            // The legacy path is passed along so that it survives the restart; the key itself is
            // not, which is why the message asks the user to enter it again.
            OfferElevation("RaldaTra must restart with administrator privileges. After it reopens, enter the activation key again.", "--settings", LegacyPathText.Text, ActivationStatusText);
            return;
        }

        string activationCode = ActivationCodeBox.Password.Trim();
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            ActivationStatusText.Text = "Enter the activation key supplied for this installation.";
            return;
        }

        ActivateButton.IsEnabled = false;
        ActivationStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 112, 133));
        ActivationStatusText.Text = "Protecting the activation key and requesting online validation…";
        try
        {
            // The key is stored before validation, and the request file gets the current UTC time
            // in round-trip "O" format, so these steps happen even if the online check then fails.
            await _secretStore.SetAsync("license.activation-code", activationCode);
            await File.WriteAllTextAsync(_paths.ActivationRequestPath, DateTimeOffset.UtcNow.ToString("O"));
            await _activityLog.WriteAsync("A product activation revalidation was requested from the desktop app.");
            ActivationStatusText.Text = "Contacting the RaldaTra activation service…";
            DeliveryAuthorization authorization = await _validationCoordinator.ValidateOnlineAsync(CancellationToken.None);
            // Only an Active mode that also allows delivery counts as success; any other mode
            // falls through to the "not accepted" message.
            if (authorization.Mode == DeliveryAuthorizationMode.Active && authorization.CanDeliver)
            {
                // The key field is cleared only on success, so a rejected key stays in the box for
                // correction.
                ActivationCodeBox.Password = "";
                ActivationStatusText.Foreground = new SolidColorBrush(Color.FromRgb(6, 118, 71));
                // Elevation is allowed here, so an access-denied start can fall back to the
                // elevated sc.exe launch.
                await EnsureServiceRunningAsync(true);
                await RefreshStatusAsync();
                // The service is treated as already publishing if the latest status is under 3
                // minutes old. For example, a status from 1 minute ago gives the "authorized"
                // message, while one from 10 minutes ago or none gives the "starting" message.
                bool serviceAlreadyPublishing = _lastStatus is not null && DateTimeOffset.UtcNow - _lastStatus.UpdatedAtUtc < TimeSpan.FromMinutes(3);
                ActivationStatusText.Text = serviceAlreadyPublishing
                    ? "Activation succeeded. The Windows service is authorized for bar delivery."
                    : "Activation succeeded. The Windows service is starting; status will update automatically.";
                await _activityLog.WriteAsync("Online product activation succeeded from the desktop app.");
                return;
            }
            ActivationStatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24));
            ActivationStatusText.Text = "Activation was not accepted: " + authorization.Message;
            await _activityLog.WriteAsync($"Online product activation was not accepted: {authorization.Mode}.");
        }
        catch (UnauthorizedAccessException)
        {
            ActivationStatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24));
            ActivationStatusText.Text = "Activation requires running RaldaTra as administrator so it can update the machine-protected credential store.";
        }
        catch (HttpRequestException exception)
        {
            ActivationStatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24));
            // When the response carried a status code, it is shown as a number, e.g. "HTTP 403";
            // without one the failure is reported as the service being unreachable.
            ActivationStatusText.Text = exception.StatusCode.HasValue ? $"Activation service returned HTTP {(int)exception.StatusCode.Value}: {exception.Message}" : "Activation could not reach the online service: " + exception.Message;
            await _activityLog.WriteAsync("Online product activation failed: " + exception.Message);
        }
        catch (Exception exception)
        {
            ActivationStatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24));
            ActivationStatusText.Text = "Activation request could not be saved: " + exception.Message;
            await _activityLog.WriteAsync("Online product activation failed: " + exception.Message);
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Imports the older configuration after checking the folder, config.json, elevation and, if
    /// settings already exist, the user's consent; on success it reloads the window through
    /// RefreshAsync.
    /// </summary>
    private async void ImportLegacyButton_Click(object sender, RoutedEventArgs e)
    {
        string legacyPath = LegacyPathText.Text.Trim();
        if (string.IsNullOrWhiteSpace(legacyPath) || !Directory.Exists(legacyPath))
        {
            LegacyImportStatusText.Text = "Select a valid legacy RaldaTra folder first.";
            return;
        }

        if (!File.Exists(Path.Combine(legacyPath, "config.json")))
        {
            LegacyImportStatusText.Text = "The selected folder does not contain config.json.";
            return;
        }

        if (!IsAdministrator())
        {
            LegacyImportStatusText.Text = "Administrator access is required to protect imported credentials.";
            // The chosen folder goes into the restart arguments so the relaunched window can offer
            // it again.
            OfferElevation("RaldaTra must restart with administrator privileges before importing protected credentials. The selected folder will be preserved.", "--settings", legacyPath, LegacyImportStatusText);
            return;
        }

        // The replace warning appears only when at least one environment exists; with zero
        // environments the import goes ahead without asking.
        if (_configuration.Environments.Count > 0 &&
            MessageBox.Show("Importing will replace the native environment and routing configuration. The existing native settings file and old installation are not deleted. Continue?", "Import legacy configuration", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        ImportLegacyButton.IsEnabled = false;
        LegacyImportStatusText.Text = "Importing configuration and archiving operational data…";
        try
        {
            LegacyImportResult result = await _legacyImporter.ImportAsync(legacyPath);
            LegacyImportStatusText.Text = $"Imported {result.EnvironmentsImported} environment(s) and {result.SecretsImported} protected credential(s). Archive: {result.ArchivePath}";
            await _activityLog.WriteAsync($"Legacy configuration imported from {legacyPath}. Environments={result.EnvironmentsImported}; Secrets={result.SecretsImported}.");
            await RefreshAsync();
        }
        catch (UnauthorizedAccessException)
        {
            LegacyImportStatusText.Text = "Import requires the RaldaTra desktop app to be run as administrator so it can write the protected credential store.";
        }
        catch (JsonException)
        {
            LegacyImportStatusText.Text = "The selected config.json is not valid JSON or is damaged.";
        }
        catch (Exception exception)
        {
            LegacyImportStatusText.Text = "Import failed: " + exception.Message;
        }
        finally
        {
            ImportLegacyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Writes the whole configuration and updates the two header counters. The environment count
    /// includes only enabled environments, while the route count totals routes across all of them.
    /// For example, one disabled environment with 3 routes and one enabled with 2 gives counts of 1
    /// and 5.
    /// </summary>
    private async Task SaveConfigurationAsync()
    {
        await _configurationStore.SaveAsync(_configuration);
        EnvironmentCountText.Text = _configuration.Environments.Count(environment => environment.Enabled).ToString();
        RouteCountText.Text = _configuration.Environments.Sum(environment => environment.Routes.Count).ToString();
    }

    private void RestartElevatedButton_Click(object sender, RoutedEventArgs e)
    {
        // confirm is false because the button itself is the request, so no dialog is shown before
        // the UAC prompt.
        OfferElevation("RaldaTra will restart with administrator privileges.", "--settings", LegacyPathText.Text, ElevationStatusText, confirm: false);
    }

    /// <summary>
    /// Shows whether the process is elevated and hides the restart button once it is.
    /// </summary>
    private void UpdateElevationStatus()
    {
        bool elevated = IsAdministrator();
        ElevationStatusText.Text = elevated
            ? "RaldaTra is running with administrator privileges. Protected credentials and legacy imports are available."
            : "RaldaTra is running normally. Windows will display a UAC prompt when an action needs access to protected credentials.";
        ElevationStatusText.Foreground = new System.Windows.Media.SolidColorBrush(elevated
            ? System.Windows.Media.Color.FromRgb(6, 118, 71)
            : System.Windows.Media.Color.FromRgb(181, 71, 8));
        RestartElevatedButton.Visibility = elevated ? Visibility.Collapsed : Visibility.Visible;
    }

    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyResponsiveLayout();
    }

    /// <summary>
    /// Switches between a compact and a wide layout at 1100 pixels of window width. For example, at
    /// 1000 pixels the rail is 176 wide and the routing list gets a 1-star column; at 1200 it is
    /// 212 and 2-star.
    /// </summary>
    private void ApplyResponsiveLayout()
    {
        // The early return happens only when the window is both unloaded and has no width yet; in
        // every other case the layout is applied.
        if (!IsLoaded && ActualWidth <= 0) return;

        bool compact = ActualWidth < 1100;
        NavigationRail.Width = compact ? 176 : 212;
        foreach (TabItem tab in MainNavigation.Items.OfType<TabItem>())
        {
            tab.MinWidth = compact ? 144 : 180;
            tab.Padding = compact ? new Thickness(14, 12, 14, 12) : new Thickness(18, 13, 18, 13);
            tab.Margin = compact ? new Thickness(6, 3, 6, 3) : new Thickness(8, 3, 8, 3);
        }

        HeaderSubtitleText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        HeaderDataFolderButton.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        EnvironmentListColumn.Width = new GridLength(compact ? 190 : 260);
        EnvironmentGapColumn.Width = new GridLength(compact ? 12 : 18);
        EnvironmentLabelColumn.Width = new GridLength(compact ? 120 : 150);
        RoutingListColumn.Width = new GridLength(compact ? 1 : 2, GridUnitType.Star);
        RoutingGapColumn.Width = new GridLength(compact ? 12 : 18);
        ActivityOrdersColumn.Width = new GridLength(compact ? 2 : 3, GridUnitType.Star);
        ActivityGapColumn.Width = new GridLength(compact ? 10 : 16);
    }

    /// <summary>
    /// Treats the service as installed when its key exists under the machine's Services registry
    /// branch; OpenSubKey returns null for a missing key.
    /// </summary>
    private static bool IsWindowsServiceInstalled()
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\GarvavioRaldaTra");
            return key is not null;
        }
        catch (System.Security.SecurityException)
        {
            // Being unable to read the key is reported the same way as the service not being
            // installed.
            return false;
        }
    }

    /// <summary>
    /// Reports false both when the service is missing and when its status cannot be read, so
    /// callers cannot tell those cases apart from "stopped".
    /// </summary>
    private static bool IsWindowsServiceRunning()
    {
        try
        {
            using var controller = new System.ServiceProcess.ServiceController("GarvavioRaldaTra");
            return controller.Status == System.ServiceProcess.ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Tries to bring the installed service into the Running state and returns whether it got
    /// there. Overlapping calls return false at once because of the in-progress flag, which finally
    /// clears.
    /// </summary>
    private async Task<bool> EnsureServiceRunningAsync(bool allowElevation)
    {
        if (_serviceStartInProgress || !IsWindowsServiceInstalled()) return false;
        _lastServiceStartCheck = DateTimeOffset.UtcNow;
        _serviceStartInProgress = true;
        try
        {
            using var controller = new System.ServiceProcess.ServiceController("GarvavioRaldaTra");
            // Refresh makes sure the status read below is current rather than whatever the
            // controller held before.
            controller.Refresh();
            if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Running) return true;
            HeaderStatusText.Text = controller.Status == System.ServiceProcess.ServiceControllerStatus.StartPending ? "Service starting" : "Starting service";
            try
            {
                // A paused service is continued; a service that is stopping is first allowed up to
                // 12 seconds to stop and is then started; a stopped one is started. StartPending
                // and ContinuePending match none of these and simply go to the wait below.
                if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Paused)
                    controller.Continue();
                else if (controller.Status == System.ServiceProcess.ServiceControllerStatus.StopPending)
                {
                    await Task.Run(() => controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(12)));
                    controller.Start();
                }
                else if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                    controller.Start();
                // The blocking wait runs on a worker thread so the window stays responsive; if
                // Running is not reached within 12 seconds, WaitForStatus throws a
                // TimeoutException, which is caught below.
                await Task.Run(() => controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(12)));
                controller.Refresh();
                return controller.Status == System.ServiceProcess.ServiceControllerStatus.Running;
            }
            catch (Exception exception) when (IsAccessDenied(exception) && allowElevation && !_serviceElevationRequested)
            {
                _serviceElevationRequested = true;
                HeaderStatusText.Text = "Administrator approval required";
                try
                {
                    // sc.exe is launched elevated from the system folder and not awaited, so this
                    // method returns false even when that start later succeeds.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"),
                        Arguments = "start GarvavioRaldaTra",
                        UseShellExecute = true,
                        Verb = "runas"
                    });
                }
                catch (System.ComponentModel.Win32Exception startException) when (startException.NativeErrorCode == 1223)
                {
                    HeaderStatusText.Text = "Service start cancelled";
                }
                catch (Exception startException)
                {
                    HeaderStatusText.Text = "Service could not start";
                    await _activityLog.WriteAsync("Elevated Windows service start failed: " + startException.Message);
                }
                return false;
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                HeaderStatusText.Text = "Service start cancelled";
                return false;
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ServiceProcess.TimeoutException or System.ComponentModel.Win32Exception)
            {
                HeaderStatusText.Text = "Service could not start";
                await _activityLog.WriteAsync("Windows service start failed: " + exception.Message);
                return false;
            }
        }
        finally { _serviceStartInProgress = false; }
    }

    /// <summary>
    /// Returns true when the exception or any inner exception is a Win32Exception with code 5,
    /// access denied. The inner exceptions are walked because the service controller can report a
    /// failure as an InvalidOperationException that wraps the Win32 error.
    /// </summary>
    private static bool IsAccessDenied(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
            if (current is System.ComponentModel.Win32Exception { NativeErrorCode: 5 }) return true;
        return false;
    }

    /// <summary>
    /// Relaunches the current executable elevated with the given arguments and then exits this
    /// instance. If the launch throws, including a cancelled UAC prompt, the current window stays
    /// open and shows the reason.
    /// </summary>
    private void OfferElevation(string message, string destinationArgument, string legacyPath, System.Windows.Controls.TextBlock statusText, bool confirm = true, string? environmentId = null)
    {
        if (confirm &&
            MessageBox.Show(message + "\n\nContinue to the Windows UAC prompt?", "Administrator access required", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
        {
            statusText.Text = "Administrator restart was not requested.";
            return;
        }

        try
        {
            string executablePath = Environment.ProcessPath
                ?? throw new InvalidOperationException("The RaldaTra executable path could not be determined.");
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = true,
                Verb = "runas"
            };

            // When the process is the dotnet host, the entry assembly path must come first, or the
            // elevated process would start the host without this application.
            if (Path.GetFileNameWithoutExtension(executablePath).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            {
                startInfo.ArgumentList.Add(Assembly.GetEntryAssembly()?.Location ?? throw new InvalidOperationException("The RaldaTra application assembly could not be determined."));
            }

            // ArgumentList quotes each item separately, so a legacy path such as "C:\Old Bar"
            // reaches the new process as one argument after "--legacy-path".
            startInfo.ArgumentList.Add(destinationArgument);
            if (!string.IsNullOrWhiteSpace(legacyPath))
            {
                startInfo.ArgumentList.Add("--legacy-path");
                startInfo.ArgumentList.Add(legacyPath);
            }
            if (!string.IsNullOrWhiteSpace(environmentId))
            {
                startInfo.ArgumentList.Add("--environment-id");
                startInfo.ArgumentList.Add(environmentId);
            }

            System.Diagnostics.Process.Start(startInfo);
            // The exit happens only after Process.Start returns, so a failed launch never closes
            // the running window.
            if (Application.Current is App app) app.ExitForRestart();
            else Application.Current.Shutdown();
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            statusText.Text = "The Windows UAC prompt was cancelled.";
        }
        catch (Exception exception)
        {
            statusText.Text = "RaldaTra could not restart as administrator: " + exception.Message;
        }
    }

    /// <summary>
    /// Returns true only when the process token holds the Administrators role; under UAC a
    /// non-elevated process run by an administrator gets false.
    /// </summary>
    private static bool IsAdministrator()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Reads appsettings.json from the application folder. A missing file, invalid JSON or a JSON
    /// null each yield default options; other read errors are not caught here.
    /// </summary>
    private static DeploymentOptions LoadDeploymentOptions()
    {
        string optionsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(optionsPath)) return new DeploymentOptions();
        try
        {
            return JsonSerializer.Deserialize<DeploymentOptions>(File.ReadAllText(optionsPath), JsonFiles.Options) ?? new DeploymentOptions();
        }
        catch (JsonException)
        {
            return new DeploymentOptions();
        }
    }

    /// <summary>
    /// Wraps SaveConfigurationAsync and turns failures into a message on the given status text.
    /// Callers use the false result to undo their in-memory change, so it must be returned for
    /// every caught failure.
    /// </summary>
    private async Task<bool> TrySaveConfigurationAsync(TextBlock statusText)
    {
        try
        {
            await SaveConfigurationAsync();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            statusText.Text = "RaldaTra could not write its ProgramData settings. Run the app as administrator or repair the installation permissions.";
        }
        catch (IOException exception)
        {
            statusText.Text = "Settings could not be written: " + exception.Message;
        }
        catch (Exception exception)
        {
            statusText.Text = "Could not save: " + exception.Message;
        }
        // Reached only after one of the catches has set a message.
        return false;
    }
}
