/*
 * Drives the environment status text, the overview pause/resume toggles and the orders and replay
 * panel of the main window. Order history is rebuilt from each environment's saved dispatch state,
 * merged, sorted newest first and capped at 50 rows. A grid selection, a row's replay button or an
 * order fetched by ID all end in PopulateReplayOrder, which picks an appliance target, works out
 * which items may be replayed and refreshes the receipt preview. The flags _refreshingOrderHistory
 * and _selectingReplayTarget silence the selection-changed handlers while code sets selections
 * itself, so the panel is not rebuilt twice. _lookedUpOrder keeps an order loaded by ID in the
 * panel across later history refreshes.
 */
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows;
using RaldaTra.Core;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;

namespace RaldaTra.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// A null environment means it has not been saved yet, so neither routes nor poll status can
    /// exist for it. Otherwise the routes summary and the poll line are filled independently. A
    /// recorded error outranks success figures.
    /// </summary>
    private void UpdateEnvironmentServiceDetails(EnvironmentConfiguration? environment)
    {
        if (environment is null)
        {
            EnvironmentRoutesSummaryText.Text = "Save the environment before configuring label routes.";
            EnvironmentPollStatusText.Text = "This environment has not been saved or polled.";
            return;
        }

        var enabledRoutes = environment.Routes.Where(route => route.Enabled).ToList();
        // Only enabled targets are counted per enabled route, so two enabled routes give text such
        // as "A → 2 target(s) · B → 1 target(s)".
        EnvironmentRoutesSummaryText.Text = enabledRoutes.Count == 0
            ? "No enabled label routes. Orders can be observed, but no bar items will be forwarded."
            : string.Join(" · ", enabledRoutes.Select(route => $"{route.CloverLabelName} → {route.Targets.Count(target => target.Enabled)} target(s)"));

        // If no status has been read yet, _lastStatus is null and so is status. The fallback then
        // skips the Observation check, because the comparison with null is false, and goes
        // straight to the service-installed check.
        var status = _lastStatus?.EnvironmentPolls.FirstOrDefault(
            candidate => string.Equals(candidate.EnvironmentId, environment.Id, StringComparison.OrdinalIgnoreCase));
        if (status is null)
        {
            EnvironmentPollStatusText.Text = _lastStatus?.Authorization.Mode == DeliveryAuthorizationMode.InitialSetupRequired
                ? "Dormant until product activation is completed in Settings."
                : IsWindowsServiceInstalled()
                    ? "Waiting for the Windows service to complete its first Clover poll."
                    : "Not polling because the GarvavioRaldaTra Windows service is not installed.";
            return;
        }

        // The error branch wins even when an earlier successful poll is recorded, so a failing
        // environment never shows stale success figures.
        if (!string.IsNullOrWhiteSpace(status.LastError))
        {
            EnvironmentPollStatusText.Text = $"Last attempt {status.LastStartedUtc?.ToLocalTime():g} failed: {status.LastError}";
            return;
        }

        // An attempt with no success yet is reported as a pending request rather than as a
        // failure.
        EnvironmentPollStatusText.Text = status.LastSuccessfulPollUtc is null
            ? $"Poll requested {status.LastStartedUtc?.ToLocalTime():g}; waiting for Clover."
            : $"Last successful poll {status.LastSuccessfulPollUtc.Value.ToLocalTime():g} · {status.OrdersScanned} order(s), {status.ItemsObserved} item(s), {status.ItemsDelivered} delivered, {status.QueueDepth} pending.";
    }

    private void ManageEnvironmentRoutesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_editingEnvironment is null)
        {
            EnvironmentSaveStatusText.Text = "Select or save an environment first.";
            return;
        }

        // The routing combo is set before switching tabs, so BindRoutes works on the same
        // environment the combo shows.
        RouteEnvironmentCombo.SelectedItem = _editingEnvironment;
        MainNavigation.SelectedItem = RoutingTab;
        BindRoutes(_editingEnvironment);
    }

    private void OpenEnvironmentsButton_Click(object sender, RoutedEventArgs e) => NavigateToEnvironments();

    /// <summary>
    /// Applies the change optimistically: the environment is changed in memory and then saved. If
    /// the save throws, the three fields are restored and the toggles are rebound so the checkbox
    /// matches the real state again. The Tag carries the environment ID.
    /// </summary>
    private async void OverviewEnvironmentToggle_Changed(object sender, RoutedEventArgs e)
    {
        // _loadingOverviewToggles is set while the toggles are being bound, so programmatic
        // IsChecked changes do not trigger a save.
        if (_loadingOverviewToggles
            || sender is not System.Windows.Controls.CheckBox { Tag: string environmentId } toggle)
        {
            return;
        }

        var environment = _configuration.Environments.FirstOrDefault(item => string.Equals(item.Id, environmentId, StringComparison.OrdinalIgnoreCase));
        var enabled = toggle.IsChecked == true;
        // Nothing is saved when the ID is unknown or the state already matches, for example when
        // the event fires again after a rollback rebind.
        if (environment is null || environment.Enabled == enabled)
        {
            return;
        }

        environment.Enabled = enabled;
        // The auto-pause values are captured before they are cleared, so a failed save can restore
        // them exactly.
        var previousAutoPauseReason = environment.AutoPauseReason;
        var previousAutoPausedAtUtc = environment.AutoPausedAtUtc;
        // Enabling clears any auto-pause marker. Pausing by hand leaves the existing values
        // untouched.
        if (enabled)
        {
            environment.AutoPauseReason = "";
            environment.AutoPausedAtUtc = null;
        }

        try
        {
            await SaveConfigurationAsync();
            UpdateDashboard(_lastStatus);
        }
        catch (Exception exception)
        {
            environment.Enabled = !enabled;
            environment.AutoPauseReason = previousAutoPauseReason;
            environment.AutoPausedAtUtc = previousAutoPausedAtUtc;
            BindOverviewEnvironments();
            MessageBox.Show(
                $"The environment could not be {(enabled ? "enabled" : "paused")}.\n\n{exception.Message}",
                "Environment update failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Does nothing while a replay is running. A missing or unreadable state file for one
    /// environment only sets a status message, and rows from the other environments are still
    /// shown.
    /// </summary>
    private async Task RefreshOrderHistoryAsync()
    {
        if (_replayInProgress)
        {
            return;
        }

        _lastOrderHistoryRefresh = DateTimeOffset.UtcNow;
        // The selected key is remembered so the same order can be reselected after ItemsSource is
        // replaced.
        var selectedKey = _selectedRecentOrder?.Key;
        var rows = new List<RecentOrderRow>();
        string? unavailableText = null;
        foreach (var environment in _configuration.Environments.ToList())
        {
            try
            {
                var state = await JsonFiles.ReadAsync<EnvironmentDispatchState>(_paths.EnvironmentStatePath(environment.Id));
                if (state?.RecentOrders is null)
                {
                    continue;
                }

                rows.AddRange(state.RecentOrders.Select(order => new RecentOrderRow(order)));
            }
            catch (Exception exception) when (exception is IOException or JsonException)
            {
                unavailableText = ReplayStatusText.Text = $"Order history for {environment.DisplayName} is temporarily unavailable.";
            }
        }

        // Rows are ordered by modification time, then by observed time, and cut to 50. Three
        // environments with 30 orders each give 90 rows, of which the 50 newest are kept.
        rows = rows
            .OrderByDescending(row => row.Record.ModifiedAtUtc)
            .ThenByDescending(row => row.Record.ObservedAtUtc)
            .Take(50)
            .ToList();
        // When the panel shows an order loaded by ID, the grid gets the new rows with nothing
        // selected and the panel is left alone. This keeps the fresher Clover record from being
        // replaced by a history snapshot with the same key.
        if (_lookedUpOrder is not null && _lookedUpOrder.Key == selectedKey)
        {
            _refreshingOrderHistory = true;
            try
            {
                RecentOrdersGrid.ItemsSource = rows;
                RecentOrdersGrid.SelectedItem = null;
            }
            finally
            {
                _refreshingOrderHistory = false;
            }

            return;
        }

        // Falls back to the first row. With no rows at all this is null, and PopulateReplayOrder
        // then clears the panel.
        var selected = rows.FirstOrDefault(row => row.Key == selectedKey) ?? rows.FirstOrDefault();
        _refreshingOrderHistory = true;
        try
        {
            RecentOrdersGrid.ItemsSource = rows;
            RecentOrdersGrid.SelectedItem = selected;
        }
        finally
        {
            _refreshingOrderHistory = false;
        }

        // Called explicitly because the SelectionChanged handler was suppressed while the
        // selection was set. It clears the status text, so an unavailable message is shown again.
        PopulateReplayOrder(selected);
        ReplayStatusText.Text = unavailableText ?? ReplayStatusText.Text;
    }

    private async void RefreshOrdersButton_Click(object sender, RoutedEventArgs e) => await RefreshOrderHistoryAsync();

    /// <summary>
    /// Each lookup builds a fresh engine from the window's shared client, paths, token provider,
    /// appliance client and log.
    /// </summary>
    private CloverDispatchEngine CreateOrderReader() =>
        new(_httpClient, _paths, _cloverTokenProvider, _applianceClient, _activityLog);

    private async void LoadOrderByIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (OrderLookupEnvironmentCombo.SelectedItem is not EnvironmentConfiguration environment)
        {
            ReplayStatusText.Text = "Choose a Clover environment first.";
            return;
        }

        // The button stays disabled until the finally block, so overlapping fetches cannot race to
        // fill the panel.
        LoadOrderByIdButton.IsEnabled = false;
        ReplayStatusText.Text = "Loading order and item routing details from Clover…";
        try
        {
            var record = await CreateOrderReader()
                .FetchOrderAsync(environment, OrderLookupIdText.Text.Trim());
            // Clearing the grid selection can run PopulateReplayOrder(null) through the handler.
            // The looked-up row then overwrites that empty state.
            RecentOrdersGrid.SelectedItem = null;
            _lookedUpOrder = new RecentOrderRow(record);
            PopulateReplayOrder(_lookedUpOrder);
            ReplayStatusText.Text = "Order loaded. Select a routed appliance and the items to replay. Nothing has been sent.";
        }
        catch (UnauthorizedAccessException)
        {
            // Offers a restart with administrator rights that reopens on the orders view, because
            // the protected token cannot be read without them.
            OfferElevation(
                "Administrator privileges are required to read the protected Clover token. After restart, return to Orders and load this order ID.",
                "--orders",
                "",
                ReplayStatusText);
        }
        catch (Exception exception)
        {
            ReplayStatusText.Text = $"Order lookup failed: {exception.Message}";
        }
        finally
        {
            LoadOrderByIdButton.IsEnabled = true;
        }
    }

    private async void CopyOrderJsonButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRecentOrder is null)
        {
            ReplayStatusText.Text = "Select a recent order or load an order by ID first.";
            return;
        }

        var record = _selectedRecentOrder.Record;
        // Old snapshots with no stored Clover JSON are wrapped with a source label, so the copied
        // text says it came from local history.
        var payload = string.IsNullOrWhiteSpace(record.OrderJson)
            ? JsonSerializer.Serialize(
                new
                {
                    source =
                        "Legacy local history (load by ID for Clover JSON)",
                    order = record
                })
            : record.OrderJson;
        string json;
        try
        {
            // Parsing checks the payload, and re-serializing the root element pretty-prints it.
            // Damaged JSON stops here, before any window opens.
            using var document = JsonDocument.Parse(payload);
            json = JsonSerializer.Serialize(
                document.RootElement,
                new JsonSerializerOptions { WriteIndented = true });
        }
        catch (JsonException)
        {
            ReplayStatusText.Text =
                "Saved order JSON is damaged. Load the order by ID to fetch fresh data before copying or replaying.";
            return;
        }

        // Keep a guaranteed manual-copy surface open before touching the clipboard.
        var textWindow = new DiagnosticTextFallbackWindow(json,
            $"Order JSON · {record.OrderId}",
            "Customer, payment and credential fields are omitted from Clover snapshots. Item names and notes can still contain personal information; review before sharing. Copying…");
        // Owning the window keeps it tied to the main window while it stays open for manual
        // copying.
        textWindow.Owner = this;
        textWindow.Show();
        // Disabled during the copy so a second click cannot start a parallel clipboard attempt.
        CopyOrderJsonButton.IsEnabled = false;
        try
        {
            await CopyOrderTextAsync(json);
            textWindow.SetMessage("Order JSON copied. Review item names and notes for personal information before sharing.");
            ReplayStatusText.Text = "Order JSON copied and opened for review.";
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException)
        {
            // COM and external exceptions are treated as a busy clipboard. The JSON remains
            // selectable in the open window.
            textWindow.SetMessage("The clipboard is busy. Select the JSON below and copy it manually with your remote session's text-selection tools.");
            ReplayStatusText.Text = "The clipboard is busy. Order JSON is open in a manual-copy window.";
        }
        catch (Exception exception)
        {
            // Other failures are reported only inside the text window, and the status line keeps
            // its previous text.
            textWindow.SetMessage($"Could not copy automatically: {exception.Message}. The JSON is available below for manual copying.");
        }
        finally
        {
            CopyOrderJsonButton.IsEnabled = true;
        }
    }

    private static Task CopyOrderTextAsync(string text) => ClipboardTextCopier.CopyAsync(text);

    private void RecentOrdersGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignored while history refresh sets the selection itself, since RefreshOrderHistoryAsync
        // populates the panel once on its own.
        if (!_refreshingOrderHistory)
        {
            PopulateReplayOrder(RecentOrdersGrid.SelectedItem as RecentOrderRow);
        }
    }

    private void ReplayOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: RecentOrderRow row })
        {
            return;
        }

        // Selecting the row may already populate the panel through SelectionChanged. The explicit
        // call that follows has the same key, so any checked items are kept.
        RecentOrdersGrid.SelectedItem = row;
        RecentOrdersGrid.ScrollIntoView(row);
        PopulateReplayOrder(row);
    }

    private void PopulateReplayOrder(RecentOrderRow? row)
    {
        // Checked line items are carried over only when the same order is shown again, such as
        // after a refresh. A different order starts with no restored selections.
        var previousSelections = row is not null && row.Key == _selectedRecentOrder?.Key
            ? _replayItems.Where(item => item.IsSelected).Select(item => item.Item.LineItemId).ToHashSet(StringComparer.Ordinal)
            : null;
        _selectedRecentOrder = row;
        ReplayStatusText.Text = "";
        if (row is null)
        {
            ReplayOrderMetaText.Text = "No recent order snapshots are available yet.";
            ReceiptPreviewHeadingText.Text = "RALDATRA";
            _replayItems = [];
            ReplayItemsList.ItemsSource = null;
            ReceiptPreviewItems.ItemsSource = null;
            ReplaySelectedButton.IsEnabled = false;
            return;
        }

        ReplayOrderMetaText.Text = $"{row.EnvironmentName} · {row.DisplayTime} · {row.Record.OrderId}";

        var historical = _configuration.Environments.FirstOrDefault(env => env.Id == row.Record.EnvironmentId);
        // Historical routing is refreshed only when the record's environment still exists in the
        // configuration.
        if (historical is not null)
        {
            CloverDispatchEngine.RefreshHistoricalRouting(historical, row.Record);
        }

        // Preserve a valid selected target across record/filter refreshes. Only
        // auto-select an appliance when the previous selection no longer belongs
        // to this order's environment.
        if (ReplayTargetCombo.SelectedItem is not ApplianceTargetOption selectedTarget
            || !selectedTarget.Key.StartsWith(row.Record.EnvironmentId + "/", StringComparison.Ordinal))
        {
            // Stops ReplayTargetCombo_SelectionChanged from rebuilding the panel while a target is
            // chosen here.
            _selectingReplayTarget = true;
            try
            {
                var environmentTargets = ReplayTargetCombo.Items.Cast<ApplianceTargetOption>()
                    .Where(target => target.Key.StartsWith(row.Record.EnvironmentId + "/", StringComparison.Ordinal))
                    .ToList();
                // Prefers the first target of this environment that at least one item may go to.
                // If environment "e1" has targets "e1/a", matching no route, and "e1/b", matching
                // one, then "e1/b" is chosen. With no match it takes the first "e1/" target, and
                // with none it takes null.
                ReplayTargetCombo.SelectedItem = environmentTargets.FirstOrDefault(target =>
                    row.Record.Items.Any(item => IsReplayItemEligible(row.Record, item, target))) ?? environmentTargets.FirstOrDefault();
            }
            finally
            {
                _selectingReplayTarget = false;
            }
        }

        ReceiptPreviewHeadingText.Text = row.Heading;
        // Eligibility is computed against the target selected just above, so it depends on that
        // choice.
        _replayItems = row.Record.Items
            .Select(item => new ReplayItemOption(item, IsReplayItemEligible(row.Record, item)))
            .ToList();
        if (previousSelections is not null)
        {
            foreach (var item in _replayItems)
            {
                // A restored check mark is kept only if the item is still eligible for the current
                // target.
                item.IsSelected = item.IsEligible && previousSelections.Contains(item.Item.LineItemId);
            }
        }
        ReplayItemsList.ItemsSource = _replayItems;
        // Provisional only: UpdateReceiptPreview resets this from the checked items on the next
        // line.
        ReplaySelectedButton.IsEnabled = _replayItems.Count > 0;
        UpdateReceiptPreview();
        // Warns when the snapshot has no Clover JSON or any item lacks routing metadata, because
        // eligibility may then be incomplete.
        if (string.IsNullOrWhiteSpace(row.Record.OrderJson) || row.Record.Items.Any(item => !item.RoutingMetadataAvailable))
        {
            ReplayStatusText.Text = "This history snapshot has incomplete routing data. Load its order ID above to verify routing and replay safely.";
        }
    }

    private void ReplayItemSelectionChanged(object sender, RoutedEventArgs e)
    {
        UpdateReceiptPreview();
    }

    private void ReplayTargetCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // ReplayItemsList is checked because the combo can raise this event before the list
        // exists.
        if (_selectingReplayTarget || _selectedRecentOrder is null || ReplayItemsList is null)
        {
            return;
        }

        // Recompute replay eligibility against the appliance explicitly selected
        // by the operator instead of automatically changing selections.
        var row = _selectedRecentOrder;
        // Clearing the selected order makes the key comparison in PopulateReplayOrder fail. All
        // check marks are therefore dropped and re-evaluated for the operator's new target.
        _selectedRecentOrder = null;
        PopulateReplayOrder(row);
    }

    /// <summary>
    /// With no target selected, every item counts as ineligible.
    /// </summary>
    private bool IsReplayItemEligible(RecentOrderRecord record, RecentOrderItem item) =>
        ReplayTargetCombo.SelectedItem is ApplianceTargetOption target
        && IsReplayItemEligible(record, item, target);

    /// <summary>
    /// An item is eligible when its environment exists, the target key starts with
    /// "environmentId/", and an enabled route the item passed through has an enabled appliance
    /// whose host and port key equals the target's. For example, an item with route R1 is eligible
    /// for "e1/x" at host h port p only if R1 is enabled and lists an enabled appliance at h and p.
    /// </summary>
    private bool IsReplayItemEligible(RecentOrderRecord record, RecentOrderItem item, ApplianceTargetOption target)
    {
        var environment = _configuration.Environments.FirstOrDefault(env => env.Id == record.EnvironmentId);
        if (environment is null)
        {
            return false;
        }

        return environment.Routes.Any(route =>
            route.Enabled
            && item.RouteIds.Contains(route.Id)
            && route.Targets.Any(appliance => appliance.Enabled
                && ApplianceEndpoint.Key(appliance.Host, appliance.Port) == ApplianceEndpoint.Key(target.Host, target.Port))
            && target.Key.StartsWith(record.EnvironmentId + "/", StringComparison.Ordinal));
    }

    private void UpdateReceiptPreview()
    {
        // The preview lists lines from checked items only, in item order.
        ReceiptPreviewItems.ItemsSource = _replayItems
            .Where(item => item.IsSelected)
            .SelectMany(item => item.ToPreviewLines())
            .ToList();
        // Replay needs no replay in progress, an order in the panel and at least one checked item.
        ReplaySelectedButton.IsEnabled = !_replayInProgress
            && _selectedRecentOrder is not null
            && _replayItems.Any(item => item.IsSelected);
    }

    private async void ReplaySelectedButton_Click(object sender, RoutedEventArgs e) => await ReplaySelectedItemsAsync();
}
