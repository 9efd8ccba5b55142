/*
 * Handles the window's hands-on actions: resending chosen items of a recent order to a receipt
 * device, testing each merchant connection's stored Clover token, and editing connections and
 * their label routes. Edits change the in-memory `_configuration` first and are then saved; the
 * delete handlers undo the in-memory change if saving fails. `_editingEnvironment` and
 * `_editingRoute` hold the objects the editors write into, and `_loadingEditor` stops the
 * environment list and the route environment combo from re-triggering each other. Actions that
 * read or store protected tokens first check `IsAdministrator` and otherwise call `OfferElevation`
 * with a start-up argument naming the view to reopen.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RaldaTra.Core;

namespace RaldaTra.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks run in a fixed order (replay already running, order chosen, delivery allowed, target
    /// chosen, eligible items), and each failed check returns after writing its own status message.
    /// </summary>
    private async Task ReplaySelectedItemsAsync()
    {
        // Returns with no message, so a second click while a send is awaited is simply ignored.
        if (_replayInProgress)
        {
            return;
        }

        if (_selectedRecentOrder is null)
        {
            ReplayStatusText.Text = "Select an order first.";
            return;
        }

        // A null `_lastStatus` also fails this check, so replay stays blocked until a status with
        // `CanDeliver` set to true has been received.
        if (_lastStatus?.Authorization.CanDeliver != true)
        {
            ReplayStatusText.Text = "Replay is unavailable while delivery authorization is paused.";
            return;
        }

        // The pattern match rejects both an empty selection and an item of another type.
        if (ReplayTargetCombo.SelectedItem is not ApplianceTargetOption target)
        {
            ReplayStatusText.Text = "Choose an appliance target first.";
            return;
        }

        // Eligibility is checked again at send time against the chosen order's record, so a ticked
        // item that is not eligible is dropped instead of sent.
        var selectedItems = _replayItems
            .Where(item => item.IsSelected && IsReplayItemEligible(_selectedRecentOrder.Record, item.Item))
            .ToList();
        if (selectedItems.Count == 0)
        {
            ReplayStatusText.Text = "Select at least one item to replay.";
            return;
        }

        // Keeps a local reference so the heading and the logged order ID stay those of the order
        // being sent, even if the selection changes during the await.
        var order = _selectedRecentOrder;
        _replayInProgress = true;
        ReplaySelectedButton.IsEnabled = false;
        ReplayStatusText.Text = $"Sending {selectedItems.Count} selected item(s) to {target.DisplayText}…";

        try
        {
            // One selected row can expand into several receipt items, while the status text and
            // log count rows: two rows that expand to three receipt items are sent as three but
            // logged as items=2.
            var itemsToSend = selectedItems.SelectMany(item => item.ToReceiptItems()).ToList();
            var result = await _applianceClient.SendReceiptAsync(
                target.Host,
                target.Port,
                order.Heading,
                itemsToSend,
                TimeSpan.FromSeconds(10));

            // The send result picks one of two colours and one of two texts; on failure the
            // client's own message is shown unchanged.
            ReplayStatusText.Foreground = new SolidColorBrush(result.Success
                ? System.Windows.Media.Color.FromRgb(6, 118, 71)
                : System.Windows.Media.Color.FromRgb(180, 35, 24));
            ReplayStatusText.Text = result.Success
                ? $"Replay sent successfully to {target.Host}:{target.Port} in {result.LatencyMilliseconds} ms."
                : result.Message;

            // Written only after a completed send, whether it succeeded or failed; an exception
            // from the send or from this write goes to the catch block instead.
            await _activityLog.WriteAsync(
                $"Manual replay {order.Record.OrderId}: {(result.Success ? "success" : "failure")}; " +
                $"items={selectedItems.Count}; target={target.Host}:{target.Port}.");
        }
        catch (Exception exception)
        {
            // Any exception is reduced to its message in the status text and is not written to the
            // activity log.
            ReplayStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 35, 24));
            ReplayStatusText.Text = "Replay failed: " + exception.Message;
        }
        finally
        {
            // Runs on every path, so a failed or thrown send never leaves the flag set and
            // blocking later replays.
            _replayInProgress = false;
            UpdateReceiptPreview();
        }
    }

    private async void TestCloverEnvironmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag holds a string environment ID is acted on; other senders are
        // ignored. A single test may offer elevation.
        if (sender is Button { Tag: string environmentId })
        {
            await TestCloverEnvironmentAsync(environmentId, requestElevation: true);
        }
    }

    /// <summary>
    /// Walks up the visual tree from `source` through `VisualTreeHelper.GetParent` and returns true
    /// if the element or any ancestor is a Button; reaching the root, where the parent is null,
    /// returns false.
    /// </summary>
    private static bool IsWithinButton(DependencyObject source)
    {
        while (source is not null)
        {
            if (source is Button)
            {
                return true;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    /// <summary>
    /// Checks administrator rights once before the loop, which is why each per-environment test is
    /// called with `requestElevation: false`.
    /// </summary>
    private async void TestAllCloverButton_Click(object sender, RoutedEventArgs e)
    {
        if (!IsAdministrator())
        {
            CloverDiagnosticStatusText.Text = "Administrator access is required to read protected Clover tokens.";
            OfferElevation("The app must restart with administrator privileges to test protected Clover tokens.",
                "--diagnostics",
                "",
                CloverDiagnosticStatusText);
            return;
        }

        TestAllCloverButton.IsEnabled = false;

        try
        {
            // Tests run one after another with a one-second pause between them, over a copy of the
            // list, so an environment saved or deleted meanwhile does not break the loop; a
            // non-access exception thrown by a test ends the loop without the completion message.
            foreach (var environment in _configuration.Environments.ToList())
            {
                await TestCloverEnvironmentAsync(environment.Id, requestElevation: false);
                await Task.Delay(TimeSpan.FromSeconds(1));
            }

            CloverDiagnosticStatusText.Text = "All configured Clover environments were tested.";
        }
        finally
        {
            TestAllCloverButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Looks up the environment case-insensitively, so "Bar-1" and "bar-1" find the same entry; an
    /// unknown ID returns silently and changes nothing.
    /// </summary>
    private async Task TestCloverEnvironmentAsync(string environmentId, bool requestElevation)
    {
        var environment = _configuration.Environments.FirstOrDefault(item =>
            string.Equals(item.Id, environmentId, StringComparison.OrdinalIgnoreCase));
        if (environment is null)
        {
            return;
        }

        // Without administrator rights only the status text changes; the elevation prompt is shown
        // only when the caller asked for it.
        if (!IsAdministrator())
        {
            CloverDiagnosticStatusText.Text =
                "Administrator access is required to read the protected token.";

            if (requestElevation)
            {
                OfferElevation("The app must restart with administrator privileges to test protected Clover tokens.",
                    "--diagnostics",
                    "",
                    CloverDiagnosticStatusText);
            }

            return;
        }

        // Clears the previous result and rebinds before the request, so the diagnostics list does
        // not show an old result while the new test is in progress.
        _cloverTokenTestResults.Remove(environment.Id);
        BindCloverDiagnostics();

        try
        {
            var result = await _cloverMetadataClient.TestConnectionAsync(environment);
            _cloverTokenTestResults[environment.Id] = result;
            var pausePersistenceMessage = string.Empty;

            // A 401 pauses the environment in memory first (disabled, timestamp, reason) and then
            // asks the store to record the pause; the in-memory pause stays even if that save
            // fails.
            if (result.HttpStatusCode == 401)
            {
                environment.Enabled = false;
                environment.AutoPausedAtUtc = DateTimeOffset.UtcNow;
                environment.AutoPauseReason =
                    "Clover rejected the configured credential with HTTP 401. " +
                    "The environment was paused automatically; replace or correct the token before re-enabling it.";

                try
                {
                    await _configurationStore.AutoPauseEnvironmentAsync(
                        environment.Id,
                        environment.AutoPauseReason);
                }
                catch (Exception exception)
                {
                    // The save failure is appended to the status line below and written to the
                    // activity log, instead of being raised.
                    pausePersistenceMessage = " The automatic pause could not be saved: " + exception.Message;
                    await _activityLog.WriteAsync(
                        environment.DisplayName +
                        ": manual token test received HTTP 401, but the automatic pause could not be saved. " +
                        exception.Message);
                }

                // Both views are rebound because the environment's enabled state shown in them has
                // just changed.
                BindOverviewEnvironments();
                BindCloverDiagnostics();
            }

            // `Success` has three states: true picks the success colour, false the failure colour,
            // and null a third colour for an inconclusive result.
            CloverDiagnosticStatusText.Foreground = new SolidColorBrush(result.Success == true
                ? System.Windows.Media.Color.FromRgb(6, 118, 71)
                : result.Success == false
                    ? System.Windows.Media.Color.FromRgb(180, 35, 24)
                    : System.Windows.Media.Color.FromRgb(181, 71, 8));
            CloverDiagnosticStatusText.Text = result.HttpStatusCode == 401
                ? $"{environment.DisplayName}: {result.Message} The environment was paused automatically.{pausePersistenceMessage}"
                : environment.DisplayName + ": " + result.Message;
        }
        catch (UnauthorizedAccessException)
        {
            // Records a failed result for the diagnostics list, but the status text is not updated
            // here and keeps its earlier message.
            _cloverTokenTestResults[environment.Id] = new CloverConnectionTestResult(
                false,
                "Protected token access was denied.",
                0);
        }
        finally
        {
            // Rebinding in `finally` shows whatever result was stored, including after the
            // access-denied case.
            BindCloverDiagnostics();
        }
    }

    /// <summary>
    /// Clears the save status, then fills the route editor from the given route, or resets it to
    /// defaults when the route is null.
    /// </summary>
    private void PopulateRouteEditor(RouteConfiguration? route)
    {
        RouteSaveStatusText.Text = "";

        // New-route defaults: first delivery mode, "tag" as the routing source, enabled, and no
        // target list.
        if (route is null)
        {
            RouteLabelIdText.Text = "";
            RouteLabelNameText.Text = "";
            RouteModeCombo.SelectedIndex = 0;
            RouteSourceCombo.SelectedValue = "tag";
            RouteEnabledCheck.IsChecked = true;
            TargetList.ItemsSource = null;
            return;
        }

        RouteLabelIdText.Text = route.CloverLabelId;
        RouteLabelNameText.Text = route.CloverLabelName;
        RouteSourceCombo.SelectedValue = route.EffectiveRoutingSource;
        RouteEnabledCheck.IsChecked = route.Enabled;
        // "primary_with_failover" is passed as the fallback value for the delivery-mode combo.
        SetComboValue(RouteModeCombo, route.DeliveryMode, "primary_with_failover");
        TargetList.ItemsSource = route.Targets;
    }

    // ===== Environment selection =====
    private void EnvironmentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early while another handler is loading the editor, so setting
        // `RouteEnvironmentCombo.SelectedItem` below does not loop back through the route combo's
        // own handler.
        if (_loadingEditor)
        {
            return;
        }

        // The selected environment becomes the save target, and the route list and environment
        // editor are rebound to it with no route pre-selected.
        _editingEnvironment = EnvironmentList.SelectedItem as EnvironmentConfiguration;
        _loadingEditor = true;
        RouteEnvironmentCombo.SelectedItem = _editingEnvironment;
        BindRoutes(_editingEnvironment, null);
        PopulateEnvironmentEditor(_editingEnvironment);
        _loadingEditor = false;
    }

    /// <summary>
    /// Setting `_editingEnvironment` to null marks the next save as creating a new environment.
    /// </summary>
    private void NewEnvironmentButton_Click(object sender, RoutedEventArgs e)
    {
        _editingEnvironment = null;
        // The flag makes the selection handler return early when the list is cleared, so routes
        // are not rebound for a null environment.
        _loadingEditor = true;
        EnvironmentList.SelectedItem = null;
        _loadingEditor = false;
        PopulateEnvironmentEditor(null);
    }

    /// <summary>
    /// Removes the environment from memory, then saves; if saving fails it is added back and shown
    /// again in the editor.
    /// </summary>
    private async void DeleteEnvironmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_editingEnvironment is null)
        {
            return;
        }

        // Asks for confirmation before anything changes; any answer other than Yes leaves the
        // configuration as it was.
        var choice = MessageBox.Show(
            $"Delete environment '{_editingEnvironment.DisplayName}' and its routes? Protected credentials are retained but no longer referenced.",
            "Delete environment",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (choice != MessageBoxResult.Yes)
        {
            return;
        }

        var deletedEnvironment = _editingEnvironment;
        _configuration.Environments.Remove(deletedEnvironment);

        if (!await TrySaveConfigurationAsync(EnvironmentSaveStatusText))
        {
            // The restored environment is appended, so its position in the list can differ from
            // before the delete.
            _configuration.Environments.Add(deletedEnvironment);
            BindEditor(deletedEnvironment.Id, null);
            return;
        }

        // After a successful save the whole window is refreshed, not only the editor.
        await RefreshAsync();
    }

    /// <summary>
    /// Validates the form, copies its values onto the edited or new environment, stores any entered
    /// credentials, then saves the configuration and rebinds the views.
    /// </summary>
    private async void SaveEnvironmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Elevation is needed only when a credential box is filled; a non-administrator can still
        // save the other fields with all four boxes empty.
        if (!IsAdministrator() && (!string.IsNullOrWhiteSpace(MerchantTokenBox.Password)
            || !string.IsNullOrWhiteSpace(CloverRefreshTokenBox.Password)
            || !string.IsNullOrWhiteSpace(WebhookAuthorizationBox.Password)
            || !string.IsNullOrWhiteSpace(WebhookVerificationBox.Password)))
        {
            EnvironmentSaveStatusText.Text =
                "Windows administrator approval is required to store protected credentials.";
            // The environment ID is passed along so the restarted app reopens on the same
            // environment; the typed credentials are not carried over.
            OfferElevation(
                "RaldaTra will reopen on this environment with administrator privileges. For security, enter the credential values again after it restarts.",
                "--environments",
                "",
                EnvironmentSaveStatusText,
                true,
                environmentId: EnvironmentIdText.Text.Trim());
            return;
        }

        var id = EnvironmentIdText.Text.Trim();
        // Only letters, digits, hyphens and underscores are accepted, so "bar-1" and "bar_1" pass
        // while "bar 1" or "bar.1" is rejected.
        if (string.IsNullOrWhiteSpace(id) || id.Any(character => !char.IsLetterOrDigit(character) && character != '-' && character != '_'))
        {
            EnvironmentSaveStatusText.Text = "Use a non-empty ID with letters, digits, hyphens, or underscores.";
            return;
        }
        // Each numeric field must parse as an integer and fall in its range: port 1–65535, polling
        // 5–300 seconds, send spacing 0–60 seconds.
        if (!int.TryParse(WebhookPortText.Text.Trim(), out var port) || port is < 1 or > 65535)
        {
            EnvironmentSaveStatusText.Text = "Webhook port must be between 1 and 65535.";
            return;
        }
        if (!int.TryParse(PollingIntervalText.Text.Trim(), out var pollingSeconds) || pollingSeconds is < 5 or > 300)
        {
            EnvironmentSaveStatusText.Text = "Polling interval must be between 5 and 300 seconds.";
            return;
        }
        if (!int.TryParse(SendDelayText.Text.Trim(), out var sendDelaySeconds) || sendDelaySeconds is < 0 or > 60)
        {
            EnvironmentSaveStatusText.Text = "Send spacing must be between 0 and 60 seconds.";
            return;
        }

        if (!int.TryParse(OrderLookbackText.Text.Trim(), out var lookbackValue) || lookbackValue <= 0)
        {
            EnvironmentSaveStatusText.Text = "Order lookback must be a positive whole number.";
            return;
        }

        // Unit index 1 means hours, so 3 hours becomes 180 minutes; the multiply is done as long
        // so a very large hour count cannot wrap before the range check.
        var lookbackMinutes = OrderLookbackUnitCombo.SelectedIndex == 1
            ? lookbackValue * 60L
            : lookbackValue;
        // The range is 5 to 10,080 minutes (168 hours): 2 minutes and 200 hours (12,000 minutes)
        // are both rejected, which also keeps the later cast to int exact.
        if (lookbackMinutes is < CloverPollingPolicy.MinimumLookbackMinutes or > CloverPollingPolicy.MaximumLookbackMinutes)
        {
            EnvironmentSaveStatusText.Text = "Order lookback must be between 5 minutes and 168 hours.";
            return;
        }

        // Combo index 1 selects the sandbox base URL and OAuth mode; any other index selects the
        // production URL and merchant API token mode.
        var cloverBaseUrl = CloverEnvironmentCombo.SelectedIndex == 1 ? CloverApiEnvironments.SandboxUrl : CloverApiEnvironments.ProductionUrl;
        var authenticationMode = CloverAuthenticationModeCombo.SelectedIndex == 1 ? CloverAuthenticationModes.OAuth : CloverAuthenticationModes.MerchantApiToken;
        if (EnvironmentEnabledCheck.IsChecked == true && string.IsNullOrWhiteSpace(MerchantIdText.Text))
        {
            EnvironmentSaveStatusText.Text = "An enabled environment requires a Clover merchant ID.";
            return;
        }

        if (WebhookEnabledCheck.IsChecked == true && string.IsNullOrWhiteSpace(WebhookHostText.Text))
        {
            EnvironmentSaveStatusText.Text = "An enabled default appliance requires a host or IP address.";
            return;
        }

        // The duplicate-ID check, which ignores case, applies only to new environments; an
        // existing environment keeps its own ID, and the ID box is not written back to it.
        var isNew = _editingEnvironment is null;
        var environment = _editingEnvironment ?? new EnvironmentConfiguration { Id = id };
        if (isNew && _configuration.Environments.Any(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            EnvironmentSaveStatusText.Text = "An environment with that ID already exists.";
            return;
        }

        // A blank display name falls back to the ID.
        environment.DisplayName = string.IsNullOrWhiteSpace(EnvironmentNameText.Text) ? id : EnvironmentNameText.Text.Trim();
        environment.Enabled = EnvironmentEnabledCheck.IsChecked == true;
        // Re-enabling clears an automatic pause; saving while disabled keeps any earlier pause
        // time and reason.
        if (environment.Enabled)
        {
            environment.AutoPausedAtUtc = null;
            environment.AutoPauseReason = "";
        }
        // Form values are written onto the live environment object before the credential checks
        // below, so a later failure leaves an existing environment changed in memory but not
        // saved.
        environment.CloverMerchantId = MerchantIdText.Text.Trim();
        environment.CloverBaseUrl = cloverBaseUrl;
        environment.CloverAuthenticationMode = authenticationMode;
        environment.PollingIntervalSeconds = pollingSeconds;
        environment.OrderLookbackMinutes = (int)lookbackMinutes;
        environment.SendDelaySeconds = sendDelaySeconds;
        // Set to true on every save, whatever its earlier value.
        environment.BootstrapWithoutSend = true;
        // Secret reference names are generated only when empty and then kept; for ID "bar-1" the
        // token reference becomes "clover.bar-1.merchant-token".
        environment.CloverTokenSecretRef = string.IsNullOrWhiteSpace(environment.CloverTokenSecretRef)
            ? "clover." + id + ".merchant-token"
            : environment.CloverTokenSecretRef;
        environment.CloverOAuthClientId = CloverClientIdText.Text.Trim();
        environment.CloverOAuthTokenSecretRef = string.IsNullOrWhiteSpace(environment.CloverOAuthTokenSecretRef)
            ? "clover." + id + ".oauth-token-pair"
            : environment.CloverOAuthTokenSecretRef;
        environment.Webhook.Enabled = WebhookEnabledCheck.IsChecked == true;
        environment.Webhook.Host = WebhookHostText.Text.Trim();
        environment.Webhook.Port = port;
        environment.Webhook.DeliveryMode = GetComboValue(WebhookModeCombo, DispatchDeliveryModes.RawTcp);
        environment.Webhook.AuthorizationSecretRef = string.IsNullOrWhiteSpace(environment.Webhook.AuthorizationSecretRef)
            ? "clover." + id + ".webhook-auth"
            : environment.Webhook.AuthorizationSecretRef;
        environment.Webhook.VerificationSecretRef = string.IsNullOrWhiteSpace(environment.Webhook.VerificationSecretRef)
            ? "clover." + id + ".verification-secret"
            : environment.Webhook.VerificationSecretRef;

        try
        {
            // In OAuth mode, entering either token requires a Client ID.
            if (authenticationMode == CloverAuthenticationModes.OAuth &&
                (!string.IsNullOrWhiteSpace(MerchantTokenBox.Password) ||
                !string.IsNullOrWhiteSpace(CloverRefreshTokenBox.Password)) &&
                string.IsNullOrWhiteSpace(environment.CloverOAuthClientId))
            {
                throw new InvalidOperationException(
                    "Clover Client ID is required when OAuth authentication is selected.");
            }

            // An access token entered without a refresh token is accepted only when the token
            // provider reports that a refreshable OAuth pair is already stored for the
            // environment.
            if (authenticationMode == CloverAuthenticationModes.OAuth &&
                !string.IsNullOrWhiteSpace(MerchantTokenBox.Password) &&
                string.IsNullOrWhiteSpace(CloverRefreshTokenBox.Password) &&
                !await _cloverTokenProvider.HasRefreshableOAuthAsync(environment))
            {
                throw new InvalidOperationException(
                    "Enter the OAuth refresh_token together with the first access_token.");
            }

            // Both token box values are handed to the token provider as typed, together with the
            // environment they belong to.
            await _cloverTokenProvider.SaveEnteredTokensAsync(
                environment,
                MerchantTokenBox.Password,
                CloverRefreshTokenBox.Password);
            await SetSecretIfProvidedAsync(environment.Webhook.AuthorizationSecretRef, WebhookAuthorizationBox.Password);
            await SetSecretIfProvidedAsync(environment.Webhook.VerificationSecretRef, WebhookVerificationBox.Password);

            // A new environment joins the configuration only after its credentials were stored
            // without an exception, and the catches below take it out again if the save fails.
            if (isNew)
            {
                _configuration.Environments.Add(environment);
            }

            await SaveConfigurationAsync();
            _editingEnvironment = environment;
            BindEditor(environment.Id, null);
            BindDiagnosticTargets();
            UpdateDashboard(_lastStatus);
            EnvironmentSaveStatusText.Text = "Environment saved.";
        }
        catch (UnauthorizedAccessException)
        {
            // This specific catch comes before the general one so that access denial gets the
            // administrator message instead of the raw exception text.
            EnvironmentSaveStatusText.Text = "Credential changes require running the desktop app as an administrator.";
            if (isNew) _configuration.Environments.Remove(environment);
        }
        catch (Exception exception)
        {
            EnvironmentSaveStatusText.Text = "Could not save: " + exception.Message;
            if (isNew) _configuration.Environments.Remove(environment);
        }
    }

    // ===== Route selection =====
    private void RouteEnvironmentCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Mirrors the environment list handler: the flag blocks re-entry while
        // `EnvironmentList.SelectedItem` is set, so the two selectors stay in sync without
        // looping.
        if (_loadingEditor)
        {
            return;
        }

        var environment = RouteEnvironmentCombo.SelectedItem as EnvironmentConfiguration;
        _loadingEditor = true;
        EnvironmentList.SelectedItem = environment;
        _editingEnvironment = environment;
        BindRoutes(environment, null);
        PopulateEnvironmentEditor(environment);
        _loadingEditor = false;
    }

    /// <summary>
    /// Clears the edited route so the next save creates one, and resets the editor with a hint on
    /// how to fill it.
    /// </summary>
    private void NewRouteButton_Click(object sender, RoutedEventArgs e)
    {
        _editingRoute = null;
        RouteList.SelectedItem = null;
        PopulateRouteEditor(null);
        RouteSaveStatusText.Text = "Choose Label or Category, enter the Clover ID and name, then save before adding appliance targets.";
    }

    /// <summary>
    /// Needs administrator rights because the Clover token is read to fetch the merchant's tags and
    /// categories.
    /// </summary>
    private async void LoadCloverLabelsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!IsAdministrator())
        {
            RouteSaveStatusText.Text = "Loading Clover metadata requires access to the protected merchant token.";
            OfferElevation(
                "The app must restart with administrator privileges to read the protected Clover token.",
                "--environments",
                "",
                RouteSaveStatusText);
            return;
        }

        var environment = RouteEnvironmentCombo.SelectedItem as EnvironmentConfiguration;
        if (environment is null)
        {
            RouteSaveStatusText.Text = "Select an environment first.";
            return;
        }
        // Uses the merchant ID saved on the environment object, not the text box, so an unsaved ID
        // is not used here.
        if (string.IsNullOrWhiteSpace(environment.CloverMerchantId))
        {
            RouteSaveStatusText.Text = "Save a Clover merchant ID on the environment first.";
            return;
        }

        LoadCloverLabelsButton.IsEnabled = false;
        RouteSaveStatusText.Text = "Loading Clover tags and categories…";

        try
        {
            var labels = await _cloverMetadataClient.GetRoutingLabelsAsync(environment);
            // If the user switched environments during the request, the results are dropped
            // silently so labels of one merchant are not offered for another.
            var currentEnvironment = RouteEnvironmentCombo.SelectedItem as EnvironmentConfiguration;
            if (currentEnvironment is null || currentEnvironment.Id != environment.Id)
            {
                return;
            }

            // Stores the labels with the ID of the environment they came from, then rebuilds the
            // filtered choices.
            _routingLabels = labels;
            _routingLabelEnvironmentId = environment.Id;
            FilterRoutingOptions();
            RouteSaveStatusText.Text = labels.Count == 0
                ? "Clover returned no tags or categories for this merchant. You can still enter a label manually."
                : $"Loaded {labels.Count} Clover tag(s) and category entries.";
        }
        catch (UnauthorizedAccessException)
        {
            RouteSaveStatusText.Text = "Reading the protected Clover token requires running RaldaTra as administrator.";
        }
        catch (Exception exception)
        {
            RouteSaveStatusText.Text = "Could not load Clover labels: " + exception.Message;
        }
        finally
        {
            LoadCloverLabelsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Copies the chosen label's ID and name into the editor fields; a cleared selection leaves the
    /// fields as they are.
    /// </summary>
    private void CloverLabelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CloverLabelCombo.SelectedItem is CloverRoutingLabel label)
        {
            RouteLabelIdText.Text = label.Id;
            RouteLabelNameText.Text = label.Name;
        }
    }

    private void RouteSourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        FilterRoutingOptions();
    }

    private void FilterRoutingOptions()
    {
        // Guards against the handler running before these named controls exist.
        if (CloverLabelCombo is null || RouteSourceCombo is null)
        {
            return;
        }

        // No selected value is treated as "auto", which lists every loaded label.
        var source = RouteSourceCombo.SelectedValue as string ?? RoutingSources.Automatic;
        if (RouteLabelIdText is not null && RouteLabelNameText is not null)
        {
            // "all" and "legacy_bar" are built-in sources: the ID field is locked to "*" and the
            // name set to a fixed text.
            var isBuiltIn = source is "all" or "legacy_bar";
            RouteLabelIdText.IsEnabled = RouteLabelNameText.IsEnabled = !isBuiltIn;
            if (isBuiltIn)
            {
                RouteLabelIdText.Text = "*";
                RouteLabelNameText.Text = source == "all" ? "All items" : "Legacy bar labels";
            }
            else if (RouteLabelIdText.Text == "*")
            {
                // Leaving a built-in source clears the placeholder "*" so it cannot be saved as a
                // real label ID.
                RouteLabelIdText.Text = RouteLabelNameText.Text = "";
            }
        }

        // "auto" keeps every label, "category" keeps labels whose `Source` is exactly "Category",
        // and any other source, such as "tag", keeps the rest.
        CloverLabelCombo.ItemsSource = _routingLabels
            .Where(label => source == RoutingSources.Automatic || ((source == "category") == string.Equals(label.Source, "Category", StringComparison.Ordinal)))
            .ToList();
    }

    /// <summary>
    /// Unlike deleting an environment, deleting a route asks for no confirmation; on a failed save
    /// the route is added back and reselected.
    /// </summary>
    private async void DeleteRouteButton_Click(object sender, RoutedEventArgs e)
    {
        var environment = RouteEnvironmentCombo.SelectedItem as EnvironmentConfiguration;
        if (environment is null || _editingRoute is null)
        {
            return;
        }

        var deletedRoute = _editingRoute;
        environment.Routes.Remove(deletedRoute);
        // The route is removed before saving so the saved configuration no longer contains it; the
        // in-memory list is restored only if the save reports failure.
        if (!await TrySaveConfigurationAsync(RouteSaveStatusText))
        {
            environment.Routes.Add(deletedRoute);
            BindRoutes(environment, deletedRoute.Id);
            return;
        }

        // On success the route list is rebound with nothing selected and the dashboard is
        // refreshed from the last status.
        BindRoutes(environment, null);
        UpdateDashboard(_lastStatus);
    }

    /// <summary>
    /// The list selection drives the route editor; a cleared selection resets it to new-route
    /// defaults.
    /// </summary>
    private void RouteList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _editingRoute = RouteList.SelectedItem as RouteConfiguration;
        PopulateRouteEditor(_editingRoute);
    }
}
