/*
 * Runs the service's single polling loop. On each pass it checks whether the startup authorization
 * task has finished, refreshes restaurant and per-location licence state, polls each enabled
 * location through the dispatch engine, runs a full validation, and then considers fetching,
 * staging and launching a verified update. All state that spans passes lives in locals and
 * case-insensitive dictionaries inside ExecuteAsync, keyed by environment id. Everything visible
 * outside the loop goes through the status snapshot store and the activity log. The configuration
 * is only loaded after authorization has succeeded, so no location is polled and no update is
 * staged before then.
 */
using RaldaTra.Core;

namespace RaldaTra.Service;

/// <summary>
/// The collaborators are captured for the worker's lifetime. ExecuteAsync is the only member that
/// uses them, and it does so one pass at a time.
/// </summary>
public sealed class RaldaTraWorker(
    ValidationCoordinator validationCoordinator,
    ConfigurationStore configurationStore,
    StatusSnapshotStore statusSnapshotStore,
    UpdateProgressStore updateProgressStore,
    ActivityLog activityLog,
    ReleaseManifestClient releaseManifestClient,
    UpdatePackageStager updatePackageStager,
    UpdateApplicationLauncher updateApplicationLauncher,
    CloverDispatchEngine dispatchEngine,
    LocalPaths localPaths,
    DeploymentOptions deploymentOptions) : BackgroundService
{
    /// <summary>
    /// Each pass ends with a wait of dispatchPollInterval, or with an equal wait inside a switch
    /// case that then continues. Once stoppingToken is cancelled, the awaited Task.Delay throws,
    /// and that ends the method.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // After a full validation, locations use the cached branch below for this long before a
        // pass takes the startup branch again, unless a successful nightly check already counts
        // for today.
        var cachedRefreshInterval = TimeSpan.FromHours(24);
        var manifestCheckInterval = TimeSpan.FromHours(1);
        var dispatchPollInterval = TimeSpan.FromSeconds(10);
        // MinValue works as "never happened": now minus MinValue is far larger than any of the
        // intervals, so the first pass treats validation, the manifest check and dispatch as
        // overdue.
        var lastValidationAttempt = DateTimeOffset.MinValue;
        var lastManifestCheck = DateTimeOffset.MinValue;
        var lastDispatchScan = DateTimeOffset.MinValue;
        // The authorization request starts once here and is not awaited. The loop polls its state
        // on each pass, so a slow request only delays polling and does not block the loop.
        var deliveryAuthorizationTask = validationCoordinator.ValidateNowAsync(DateTimeOffset.UtcNow, stoppingToken);
        DeliveryAuthorization? deliveryAuthorization = null;
        var checkedAtByEnvironment = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        // Holds the latest cycle result for each environment. A new cycle replaces its
        // environment's entry, and the published totals are sums across all entries.
        var cycleResultsByEnvironment = new Dictionary<string, DispatchCycleResult>(StringComparer.OrdinalIgnoreCase);
        var pollStatusesByEnvironment = statusSnapshotStore.PollStatuses;
        var backoffUntilByEnvironment = new Dictionary<string, (int Failures, long Until)>(StringComparer.OrdinalIgnoreCase);
        // Set when the desktop asks for an update check; cleared once the desktop has an answer.
        var updateCheckRequested = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The desktop writes these request files: a new activation key asks for a fresh
                // online validation, and Refresh asks for an immediate signed update check.
                if (File.Exists(localPaths.ActivationRequestPath))
                {
                    File.Delete(localPaths.ActivationRequestPath);
                    validationCoordinator.RequestRevalidation();
                }
                if (File.Exists(localPaths.UpdateCheckRequestPath))
                {
                    File.Delete(localPaths.UpdateCheckRequestPath);
                    updateCheckRequested = true;
                    lastManifestCheck = DateTimeOffset.MinValue;
                    await updateProgressStore.WriteAsync(UpdateStages.Checking, "Checking for a signed RaldaTra update…", stoppingToken);
                }

                // A successfully completed task stays completed, so this branch runs on every
                // later pass. Each time it restamps the last successful check and clears local
                // readiness.
                if (deliveryAuthorizationTask.IsCompletedSuccessfully)
                {
                    deliveryAuthorization = deliveryAuthorizationTask.Result;
                    statusSnapshotStore.UpdateLastSuccessfulCheck();
                    statusSnapshotStore.ClearLocalReadiness();
                }
                else if (deliveryAuthorizationTask.IsFaulted || deliveryAuthorizationTask.IsCanceled)
                {
                    // GetBaseException unwraps the AggregateException of a faulted task. A
                    // cancelled task can have no exception, which is why both messages fall back
                    // to fixed text.
                    var authException = deliveryAuthorizationTask.Exception?.GetBaseException();
                    // Example: a CloverOAuthException with code "CLOVER_READ_SCOPE_MISSING" still
                    // matches because the comparison ignores case, giving
                    // "CloverReadScopeRequired". Any other exception, or none at all, gives
                    // "AppInitializationFailed".
                    var reasonCode = authException is CloverOAuthException oauthException &&
                        string.Equals(oauthException.Code, "clover_read_scope_missing", StringComparison.OrdinalIgnoreCase)
                            ? "CloverReadScopeRequired"
                            : "AppInitializationFailed";
                    statusSnapshotStore.SetLocalReadiness(reasonCode, authException?.Message ?? "Clover App Settings authorization failed.");
                    activityLog.WriteError($"Clover App Settings authorization failed: {authException?.Message ?? "unknown startup failure"}");
                    // A failed or cancelled attempt is retried on the next pass. While the new
                    // task is still running, neither branch above fires, and deliveryAuthorization
                    // keeps its previous value, which is null before the first success.
                    deliveryAuthorizationTask = validationCoordinator.ValidateNowAsync(DateTimeOffset.UtcNow, stoppingToken);
                }

                // Leaving config null until authorization exists means the environment list below
                // is empty. The null-forgiving uses of deliveryAuthorization further down are only
                // reached with a non-null config, which only exists once authorization has
                // succeeded.
                var config = deliveryAuthorization is null ? null : await configurationStore.LoadAsync(stoppingToken);
                var now = DateTimeOffset.UtcNow;
                var hasSuccessfulNightlyCheck = statusSnapshotStore.HasSuccessfulCheckInKarachiToday(now);

                // The fresh result is used only for logging here and in the Valid case below.
                // Which case runs at all depends on the cached state read next, not on this
                // result.
                var cloverValidation = await validationCoordinator.EnsureRestaurantCloverEntitlementAsync(now, stoppingToken);
                statusSnapshotStore.SetAuthorization(cloverValidation.Authorization);
                if (!cloverValidation.Valid)
                {
                    if (cloverValidation.TransientFailure)
                    {
                        activityLog.WriteWarning($"Restaurant Clover entitlement could not be refreshed; service remains paused until update retry succeeds: {cloverValidation.Message}");
                    }
                    else
                    {
                        activityLog.WriteWarning($"Restaurant Clover entitlement rejected by account: {cloverValidation.Message}. Restart requires restaurant-side Clover reconfirmation after the user is re-entered in Zoho.");
                    }
                }

                // Only the Valid case goes on to poll locations and run full validation. Every
                // other case waits one poll interval and continues, which skips the wait at the
                // bottom of the loop, so these passes wait once rather than twice.
                switch (validationCoordinator.GetCachedEntitlementState(now))
                {
                    case EntitlementResult.Valid:
                        statusSnapshotStore.ClearLocalReadiness();
                        if (cycleResultsByEnvironment.Count > 0)
                        {
                            // Republishing the previous pass's totals before polling keeps the
                            // dispatch summary current even when no location ends up polling on
                            // this pass.
                            statusSnapshotStore.UpdateDispatchSummary(new DispatchCyclePublication(
                                0,
                                null,
                                cycleResultsByEnvironment.Values.Sum(result => result.OrdersScanned),
                                cycleResultsByEnvironment.Values.Sum(result => result.ItemsObserved),
                                cycleResultsByEnvironment.Values.Sum(result => result.ItemsDelivered),
                                cycleResultsByEnvironment.Values.Sum(result => result.QueueDepth)));
                        }

                        var enabledEnvironments = config?.Environments
                            .Where(environment => environment.Enabled)
                            .ToList() ?? [];
                        // A transient refresh failure only flags readiness, and polling continues
                        // on the cached entitlement. A definite rejection pauses every restaurant
                        // and empties the list, so no location polls; the pass still goes on to
                        // full validation.
                        if (!cloverValidation.Valid)
                        {
                            if (cloverValidation.TransientFailure)
                            {
                                statusSnapshotStore.SetLocalReadiness("CloverEntitlementCheckQueued", $"Clover entitlement update is queued for retry: {cloverValidation.Message}");
                            }
                            else
                            {
                                statusSnapshotStore.PauseAllRestaurants("CloverEntitlementRequired", $"Clover entitlement rejected by account: {cloverValidation.Message}. Restart Clover sync after restaurant-side reconfirmation in the user's Zoho record.");
                                enabledEnvironments.Clear();
                            }
                        }
                        foreach (var environment in enabledEnvironments)
                        {
                            if (stoppingToken.IsCancellationRequested)
                            {
                                break;
                            }

                            // Poll status is looked up so that failure records can keep the
                            // previous start, completion and success times and replace only the
                            // error text.
                            pollStatusesByEnvironment.TryGetValue(environment.Id, out var pollStatus);
                            // Licence state is also checked per location, so one location can be
                            // paused or skipped while the others keep polling on the same pass.
                            var environmentLicenseValidation = await validationCoordinator.EnsureEnvironmentCloverLicenseAsync(environment, now, stoppingToken);
                            if (!environmentLicenseValidation.Valid)
                            {
                                if (environmentLicenseValidation.TransientFailure)
                                {
                                    activityLog.WriteWarning($"[{environment.Id}] monthly RaldaTra license could not be refreshed; environment remains paused until Garvavio accounts recover: {environmentLicenseValidation.Message}");
                                    statusSnapshotStore.UpdateEnvironmentPollStatus(environment.Id, environment.DisplayName, EnvironmentStarted: pollStatus?.LastStartedUtc, EnvironmentCompleted: pollStatus?.LastCompletedUtc, EnvironmentSuccess: pollStatus?.LastSuccessfulPollUtc, LastHttpStatus: pollStatus?.LastHttpStatusCode, LastError: environmentLicenseValidation.Message);
                                }
                                else
                                {
                                    activityLog.WriteWarning($"[{environment.Id}] monthly RaldaTra license rejected by account: {environmentLicenseValidation.Message}. Restart requires reconnecting Clover and Skip after the user is re-entered in Zoho.");
                                    statusSnapshotStore.PauseRestaurant(environment.Id, "RaldaTraMonthlyLicenseRequired", $"Monthly RaldaTra license rejected by account: {environmentLicenseValidation.Message}. Restart Clover sync after restaurant-side reactivation in the user's Zoho record.");
                                }

                                // In both failure cases the location is skipped for this pass and
                                // checked again on the next one.
                                continue;
                            }

                            // The cached state can block polling even after the call above
                            // reported the licence as valid. Both blocking states pause the
                            // restaurant under the same reason code; only the Rejected message
                            // adds the mandatory-action prefix.
                            var cachedEnvironmentState = validationCoordinator.GetCachedEnvironmentCloverLicenseState(now, environment.Id);
                            if (cachedEnvironmentState is EnvironmentCloverLicenseState.CloverRequired or EnvironmentCloverLicenseState.Rejected)
                            {
                                var safeReason = cachedEnvironmentState == EnvironmentCloverLicenseState.CloverRequired
                                    ? cachedEnvironmentState.GetMessage()
                                    : $"Monthly RaldaTra license rejected by account; mandatory restaurant action is required before polling: {cachedEnvironmentState.GetMessage()}";
                                activityLog.WriteWarning($"[{environment.Id}] {safeReason}");
                                statusSnapshotStore.PauseRestaurant(environment.Id, "RaldaTraMonthlyLicenseRequired", safeReason);
                                continue;
                            }

                            // lastDispatchScan is stamped at the end of every pass, so this
                            // compares now with the end of the previous pass rather than with the
                            // start of any single location's poll.
                            var dispatchDue = lastDispatchScan == DateTimeOffset.MinValue ||
                                now - lastDispatchScan >= dispatchPollInterval;
                            // Example: with a full validation at 10:00 and no nightly check today,
                            // a pass at 09:59 the next day still counts as cached, but a pass at
                            // 10:00 takes the startup branch. Before the first full validation,
                            // lastValidationAttempt is MinValue, so only a nightly check can make
                            // this true.
                            var hasCachedLicense = hasSuccessfulNightlyCheck || (now - lastValidationAttempt) < cachedRefreshInterval;

                            // The cached branch is throttled by the due check and the backoff map.
                            // The startup branch further down polls unconditionally whenever it is
                            // reached.
                            if (hasCachedLicense)
                            {
                                if (!dispatchDue)
                                {
                                    continue;
                                }

                                if (backoffUntilByEnvironment.TryGetValue(environment.Id, out var backoff) && backoff.Until > now.ToUnixTimeSeconds())
                                {
                                    continue;
                                }

                                activityLog.WriteInformation($"[{environment.Id}] dispatch poll starting (cached license still valid).");
                                var checkedAt = DateTimeOffset.UtcNow;
                                pollStatusesByEnvironment.TryGetValue(environment.Id, out pollStatus);
                                // Only the start time is new here. The previous completion,
                                // success, HTTP status and error are carried over, so a poll in
                                // progress still shows the last outcome.
                                statusSnapshotStore.UpdateEnvironmentPollStatus(environment.Id, environment.DisplayName, EnvironmentStarted: checkedAt, EnvironmentCompleted: pollStatus?.LastCompletedUtc, EnvironmentSuccess: pollStatus?.LastSuccessfulPollUtc, LastHttpStatus: pollStatus?.LastHttpStatusCode, LastError: pollStatus?.LastError);
                                try
                                {
                                    var cycleResult = await dispatchEngine.RunAsync(environment, cloverValidation.Authorization.CanDeliver, stoppingToken);
                                    // For direct access-token authorization, a cycle counts as
                                    // successful unless it requires a pause; otherwise the cycle's
                                    // own flag decides. This value only feeds the log line, and
                                    // the branches below use cycleResult.Succeeded.
                                    var pollSucceeded = deliveryAuthorization!.Source == DeliveryAuthorization.DirectAccessTokenSource
                                        ? cycleResult.SafetyDecision != DeliverySafetyDecisionKind.PauseRequired
                                        : cycleResult.Succeeded;
                                    activityLog.WriteInformation($"[{environment.Id}] cycle complete, succeeded={pollSucceeded}, scan={cycleResult.OrdersScanned}, observed={cycleResult.ItemsObserved}, delivered={cycleResult.ItemsDelivered}, queue={cycleResult.QueueDepth}.");
                                    // Example: if environment A last scanned 3 orders and B
                                    // scanned 5, the published total is 8. When A's next cycle
                                    // scans 2, its entry is replaced and the total becomes 7.
                                    cycleResultsByEnvironment[environment.Id] = cycleResult;
                                    statusSnapshotStore.UpdateEnvironmentPollCounts(environment.Id, cycleResult);
                                    statusSnapshotStore.UpdateDispatchSummary(new DispatchCyclePublication(
                                        0,
                                        null,
                                        cycleResultsByEnvironment.Values.Sum(result => result.OrdersScanned),
                                        cycleResultsByEnvironment.Values.Sum(result => result.ItemsObserved),
                                        cycleResultsByEnvironment.Values.Sum(result => result.ItemsDelivered),
                                        cycleResultsByEnvironment.Values.Sum(result => result.QueueDepth)));
                                    // Success removes the environment's backoff entry. On failure
                                    // the environment is always marked retry-pending, and the
                                    // safety decision then picks at most one further step.
                                    if (cycleResult.Succeeded)
                                    {
                                        backoffUntilByEnvironment.Remove(environment.Id);
                                        statusSnapshotStore.MarkCloverDispatchRunning(environment.Id);
                                    }
                                    else
                                    {
                                        activityLog.WriteWarning($"[{environment.Id}] cycle had failures: {cycleResult.FailureCount}, readReadiness={cycleResult.ReadReadiness.Code}, deliverReadiness={cycleResult.DeliverReadiness.Code}, safety={cycleResult.SafetyDecision}, first={cycleResult.FirstFailure}.");
                                        statusSnapshotStore.MarkCloverRetryPending(environment.Id, cycleResult.SafetyResult.Summary);
                                        // PauseRequired pauses only this restaurant, at a
                                        // checkpoint keyed by the delivery readiness code.
                                        // VerificationPending instead sets the service-wide local
                                        // readiness, and any other decision leaves only the
                                        // retry-pending mark.
                                        if (cycleResult.SafetyDecision == DeliverySafetyDecisionKind.PauseRequired)
                                        {
                                            statusSnapshotStore.PauseRestaurantAtCheckpoint(environment.Id, cycleResult.DeliverReadiness.Code, cycleResult.SafetyResult.Summary);
                                        }
                                        else if (cycleResult.SafetyDecision == DeliverySafetyDecisionKind.RetryOperation)
                                        {
                                            // The entry counts consecutive RetryOperation outcomes
                                            // for the environment: no entry becomes 1, and 1
                                            // becomes 2. The cached branch then skips the
                                            // environment for that many poll intervals, counted in
                                            // Unix seconds. A successful cycle removes the entry.
                                            var safetyFailureCount = backoffUntilByEnvironment.TryGetValue(environment.Id, out var currentFailures)
                                                ? currentFailures.Failures + 1
                                                : 1;
                                            backoffUntilByEnvironment[environment.Id] = (safetyFailureCount, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + safetyFailureCount * (long)dispatchPollInterval.TotalSeconds);
                                        }
                                        else if (cycleResult.SafetyDecision == DeliverySafetyDecisionKind.VerificationPending)
                                        {
                                            statusSnapshotStore.SetLocalReadiness(cycleResult.DeliverReadiness.Code, cycleResult.SafetyResult.Summary);
                                        }
                                    }

                                    // Each element pairs related counters, so the check below
                                    // treats, for example, one validation failure plus one
                                    // retryable failure as a total of 2.
                                    var periodicResultCounts = new[]
                                    {
                                        cycleResult.BootstrapMember, cycleResult.BootstrapMaterialized,
                                        cycleResult.BootstrapSkippedAlreadyPresent, cycleResult.BootstrapSkippedSupersededAfterRecovery,
                                        cycleResult.ValidationFailures + cycleResult.ValidationRetryableFailures,
                                        cycleResult.ValidationSucceeded + cycleResult.ValidationSkippedByPause,
                                        cycleResult.DiscoveryFailures + cycleResult.DiscoveryRetryableFailures,
                                        cycleResult.DiscoverySucceeded + cycleResult.DiscoverySkippedByPause
                                    };
                                    // A diagnostic is upserted when the cycle reports a first
                                    // failure, or when any grouped count exceeds 1. Example:
                                    // FirstFailure "none" with BootstrapMaterialized 2 still
                                    // records one, while all counts at 0 or 1 with no failure
                                    // record none. The last argument flags the diagnostic as a
                                    // failure.
                                    if (!string.Equals(cycleResult.FirstFailure, "none", StringComparison.OrdinalIgnoreCase) ||
                                        periodicResultCounts.Any(count => count > 1))
                                    {
                                        // Locations without a display name are labelled by id
                                        // alone. Otherwise the label is "name (id)".
                                        activityLog.UpsertStartupDiagnostic(environment.DisplayName.Length == 0 ? environment.Id : $"{environment.DisplayName} ({environment.Id})", cycleResult, !cycleResult.Succeeded);
                                    }
                                }
                                catch (CloverOAuthException exception)
                                {
                                    // OAuth failures also set the service-wide local readiness to
                                    // the exception's code. The general catch below only records
                                    // the environment's retry and poll status.
                                    var safeMessage = exception.Message;
                                    var statusCode = GetHttpStatusCode(exception);
                                    activityLog.WriteWarning($"[{environment.Id}] failed after cached cycle: {safeMessage}");
                                    statusSnapshotStore.MarkCloverRetryPending(environment.Id, safeMessage);
                                    statusSnapshotStore.SetLocalReadiness(exception.Code, safeMessage);
                                    statusSnapshotStore.UpdateEnvironmentPollStatus(environment.Id, environment.DisplayName, EnvironmentStarted: checkedAt, EnvironmentCompleted: DateTimeOffset.UtcNow, EnvironmentSuccess: pollStatus?.LastSuccessfulPollUtc, LastHttpStatus: statusCode, LastError: safeMessage);
                                    continue;
                                }
                                catch (Exception exception)
                                {
                                    // Any other exception is recorded for this environment only,
                                    // and the loop moves on to the next location. The HTTP status
                                    // is kept when the exception carries one.
                                    var safeMessage = exception.Message;
                                    var statusCode = GetHttpStatusCode(exception);
                                    activityLog.WriteWarning($"[{environment.Id}] cached cycle failed: {safeMessage}");
                                    statusSnapshotStore.MarkCloverRetryPending(environment.Id, safeMessage);
                                    statusSnapshotStore.UpdateEnvironmentPollStatus(environment.Id, environment.DisplayName, EnvironmentStarted: checkedAt, EnvironmentCompleted: DateTimeOffset.UtcNow, EnvironmentSuccess: pollStatus?.LastSuccessfulPollUtc, LastHttpStatus: statusCode, LastError: safeMessage);
                                    continue;
                                }

                                continue;
                            }

                            // This branch mirrors the cached branch's bookkeeping. It skips the
                            // due-interval and backoff checks, so every enabled location polls on
                            // a pass where no licence is cached.
                            activityLog.WriteInformation($"[{environment.Id}] startup dispatch poll starting (license validation required).");
                            var startupCheckedAt = DateTimeOffset.UtcNow;
                            pollStatusesByEnvironment.TryGetValue(environment.Id, out pollStatus);
                            statusSnapshotStore.UpdateEnvironmentPollStatus(environment.Id, environment.DisplayName, EnvironmentStarted: startupCheckedAt, EnvironmentCompleted: pollStatus?.LastCompletedUtc, EnvironmentSuccess: pollStatus?.LastSuccessfulPollUtc, LastHttpStatus: pollStatus?.LastHttpStatusCode, LastError: pollStatus?.LastError);
                            try
                            {
                                var cycleResult = await dispatchEngine.RunAsync(environment, cloverValidation.Authorization.CanDeliver, stoppingToken);
                                var pollSucceeded = deliveryAuthorization!.Source == DeliveryAuthorization.DirectAccessTokenSource
                                    ? cycleResult.SafetyDecision != DeliverySafetyDecisionKind.PauseRequired
                                    : cycleResult.Succeeded;
                                activityLog.WriteInformation($"[{environment.Id}] cycle complete, succeeded={pollSucceeded}, scan={cycleResult.OrdersScanned}, observed={cycleResult.ItemsObserved}, delivered={cycleResult.ItemsDelivered}, queue={cycleResult.QueueDepth}.");
                                cycleResultsByEnvironment[environment.Id] = cycleResult;
                                statusSnapshotStore.UpdateEnvironmentPollCounts(environment.Id, cycleResult);
                                statusSnapshotStore.UpdateDispatchSummary(new DispatchCyclePublication(
                                    0,
                                    null,
                                    cycleResultsByEnvironment.Values.Sum(result => result.OrdersScanned),
                                    cycleResultsByEnvironment.Values.Sum(result => result.ItemsObserved),
                                    cycleResultsByEnvironment.Values.Sum(result => result.ItemsDelivered),
                                    cycleResultsByEnvironment.Values.Sum(result => result.QueueDepth)));
                                if (cycleResult.Succeeded)
                                {
                                    backoffUntilByEnvironment.Remove(environment.Id);
                                    statusSnapshotStore.MarkCloverDispatchRunning(environment.Id);
                                }
                                else
                                {
                                    activityLog.WriteWarning($"[{environment.Id}] cycle had failures: {cycleResult.FailureCount}, readReadiness={cycleResult.ReadReadiness.Code}, deliverReadiness={cycleResult.DeliverReadiness.Code}, safety={cycleResult.SafetyDecision}, first={cycleResult.FirstFailure}.");
                                    statusSnapshotStore.MarkCloverRetryPending(environment.Id, cycleResult.SafetyResult.Summary);
                                    if (cycleResult.SafetyDecision == DeliverySafetyDecisionKind.PauseRequired)
                                    {
                                        statusSnapshotStore.PauseRestaurantAtCheckpoint(environment.Id, cycleResult.DeliverReadiness.Code, cycleResult.SafetyResult.Summary);
                                    }
                                    else if (cycleResult.SafetyDecision == DeliverySafetyDecisionKind.RetryOperation)
                                    {
                                        var safetyFailureCount = backoffUntilByEnvironment.TryGetValue(environment.Id, out var currentFailures)
                                            ? currentFailures.Failures + 1
                                            : 1;
                                        backoffUntilByEnvironment[environment.Id] = (safetyFailureCount, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + safetyFailureCount * (long)dispatchPollInterval.TotalSeconds);
                                    }
                                    else if (cycleResult.SafetyDecision == DeliverySafetyDecisionKind.VerificationPending)
                                    {
                                         statusSnapshotStore.SetLocalReadiness(cycleResult.DeliverReadiness.Code, cycleResult.SafetyResult.Summary);
                                    }
                                }

                                var startupResultCounts = new[]
                                {
                                    cycleResult.BootstrapMember, cycleResult.BootstrapMaterialized,
                                    cycleResult.BootstrapSkippedAlreadyPresent, cycleResult.BootstrapSkippedSupersededAfterRecovery,
                                    cycleResult.ValidationFailures + cycleResult.ValidationRetryableFailures,
                                    cycleResult.ValidationSucceeded + cycleResult.ValidationSkippedByPause,
                                    cycleResult.DiscoveryFailures + cycleResult.DiscoveryRetryableFailures,
                                    cycleResult.DiscoverySucceeded + cycleResult.DiscoverySkippedByPause
                                };
                                if (!string.Equals(cycleResult.FirstFailure, "none", StringComparison.OrdinalIgnoreCase) ||
                                    startupResultCounts.Any(count => count > 1))
                                {
                                    activityLog.UpsertStartupDiagnostic(environment.DisplayName.Length == 0 ? environment.Id : $"{environment.DisplayName} ({environment.Id})", cycleResult, !cycleResult.Succeeded);
                                }
                            }
                            catch (CloverOAuthException exception)
                            {
                                var safeMessage = exception.Message;
                                var statusCode = GetHttpStatusCode(exception);
                                activityLog.WriteWarning($"[{environment.Id}] failed startup cycle: {safeMessage}");
                                statusSnapshotStore.MarkCloverRetryPending(environment.Id, safeMessage);
                                statusSnapshotStore.SetLocalReadiness(exception.Code, safeMessage);
                                statusSnapshotStore.UpdateEnvironmentPollStatus(environment.Id, environment.DisplayName, EnvironmentStarted: startupCheckedAt, EnvironmentCompleted: DateTimeOffset.UtcNow, EnvironmentSuccess: pollStatus?.LastSuccessfulPollUtc, LastHttpStatus: statusCode, LastError: safeMessage);
                                continue;
                            }
                            catch (Exception exception)
                            {
                                var safeMessage = exception.Message;
                                var statusCode = GetHttpStatusCode(exception);
                                activityLog.WriteWarning($"[{environment.Id}] startup cycle failed: {safeMessage}");
                                statusSnapshotStore.MarkCloverRetryPending(environment.Id, safeMessage);
                                statusSnapshotStore.UpdateEnvironmentPollStatus(environment.Id, environment.DisplayName, EnvironmentStarted: startupCheckedAt, EnvironmentCompleted: DateTimeOffset.UtcNow, EnvironmentSuccess: pollStatus?.LastSuccessfulPollUtc, LastHttpStatus: statusCode, LastError: safeMessage);
                                continue;
                            }
                        }
                        // Stamped after all locations are done, then control leaves the switch for
                        // a full validation. That is the only path that reaches it.
                        lastDispatchScan = DateTimeOffset.UtcNow;
                        break;
                    // A cached rejection or fingerprint change puts the whole service into
                    // re-initialization and skips polling, full validation and the update check
                    // for this pass.
                    case EntitlementResult.Rejected:
                        statusSnapshotStore.ClearLocalReadiness();
                        statusSnapshotStore.PauseReinitializationRequired();
                        activityLog.WriteWarning("License was rejected by the account; entering passive re-initialization mode.");
                        await Task.Delay(dispatchPollInterval, stoppingToken);
                        continue;
                    case EntitlementResult.FingerprintChanged:
                        statusSnapshotStore.ClearLocalReadiness();
                        statusSnapshotStore.PauseReinitializationRequired();
                        activityLog.WriteWarning("Appliance fingerprint changed; entering passive re-initialization mode.");
                        await Task.Delay(dispatchPollInterval, stoppingToken);
                        continue;
                    default:
                        // Any other cached state publishes the coordinator's cached readiness code
                        // and detail, and the pass ends without validating or polling.
                        var cachedFailureReadiness = validationCoordinator.GetCachedLocalReadiness(now);
                        statusSnapshotStore.SetLocalReadiness(cachedFailureReadiness.Code, cachedFailureReadiness.Detail);
                        activityLog.WriteWarning($"Validation failed without rejecting the license; cached state remains authoritative. {cachedFailureReadiness.Code}: {cachedFailureReadiness.Detail}");
                        await Task.Delay(dispatchPollInterval, stoppingToken);
                        continue;
                }

                // Set only after a Valid pass. This is what lets environments use the cached
                // branch for the next cachedRefreshInterval.
                lastValidationAttempt = DateTimeOffset.UtcNow;

                // Full validation runs on every pass that reaches this point. Its receipt also
                // decides below whether a staged update is still within its grace period.
                var receipt = await validationCoordinator.ValidateNowAsync(DateTimeOffset.UtcNow, stoppingToken);
                switch (validationCoordinator.GetState(receipt))
                {
                    // On acceptance, every enabled location is marked running, including ones
                    // skipped earlier in this pass.
                    case EntitlementResult.Accepted:
                        statusSnapshotStore.ClearLocalReadiness();
                        statusSnapshotStore.UpdateLastSuccessfulCheck();
                        if (cycleResultsByEnvironment.Count > 0)
                        {
                            statusSnapshotStore.UpdateDispatchSummary(new DispatchCyclePublication(
                                0,
                                null,
                                cycleResultsByEnvironment.Values.Sum(result => result.OrdersScanned),
                                cycleResultsByEnvironment.Values.Sum(result => result.ItemsObserved),
                                cycleResultsByEnvironment.Values.Sum(result => result.ItemsDelivered),
                                cycleResultsByEnvironment.Values.Sum(result => result.QueueDepth)));
                        }

                        lastDispatchScan = DateTimeOffset.UtcNow;
                        activityLog.WriteInformation($"Validation accepted. Grace expires {receipt.OfflineGraceExpiresUtc:O}.");
                        foreach (var environment in config?.Environments
                                     .Where(environment => environment.Enabled) ?? [])
                        {
                                statusSnapshotStore.MarkCloverDispatchRunning(environment.Id);
                        }
                        break;
                    // Unlike the cached-state cases above, these cases fall through to the update
                    // section instead of continuing. That section then sees the re-initialization
                    // pause in the snapshot.
                    case EntitlementResult.Rejected:
                        statusSnapshotStore.ClearLocalReadiness();
                        statusSnapshotStore.PauseReinitializationRequired();
                        activityLog.WriteWarning("License was rejected by the account; entering passive re-initialization mode.");
                        break;
                    case EntitlementResult.FingerprintChanged:
                        statusSnapshotStore.ClearLocalReadiness();
                        statusSnapshotStore.PauseReinitializationRequired();
                        activityLog.WriteWarning("Appliance fingerprint changed; entering passive re-initialization mode.");
                        break;
                    default:
                        // Here the receipt's own code and message are logged, and the cached
                        // entitlement state is left as it is.
                        activityLog.WriteWarning($"Validation failed without rejecting the license; cached state remains authoritative. {receipt.Mode}: {receipt.Message}");
                        break;
                }

                // The snapshot is read for effective update readiness, and its timestamp is
                // replaced with the current time through a record copy.
                var effectiveUpdateReadiness = statusSnapshotStore.GetSnapshot().EffectiveUpdateReadiness() with { UpdatedAt = DateTimeOffset.UtcNow };
                var pausedForReinitialization = statusSnapshotStore.GetSnapshot().PausedForReinitialization;
                // Updates are considered only when configuration enables them and readiness is
                // Ready. Inside, the checks run in order: a re-initialization pause blocks first,
                // then a receipt outside the grace period, then the hourly interval limits
                // manifest fetches.
                if (config is { AutoUpdateEnabled: true } && effectiveUpdateReadiness.Code == UpdateReadinessCodes.Ready)
                {
                    if (pausedForReinitialization)
                    {
                        activityLog.WriteWarning("Application update is blocked while the local service is paused for re-initialization.");
                    }
                    else if (!validationCoordinator.IsStagedUpdateWithinGracePeriod(receipt, now))
                    {
                        activityLog.WriteWarning("Licence verification is older than seven days. Required maintenance updates have been paused until connectivity or account validation is restored.");
                    }
                    else if (now - lastManifestCheck >= manifestCheckInterval)
                    {
                        // The check is stamped before fetching. If the fetch throws, the outer
                        // catch logs it, and the next attempt waits a full hour.
                        lastManifestCheck = DateTimeOffset.UtcNow;
                        if (string.IsNullOrWhiteSpace(deploymentOptions.Release.ManifestUrl))
                        {
                            statusSnapshotStore.SetUpdateReadiness(UpdateReadinessCodes.ManifestNotInstalled, "Set DeploymentOptions:ManifestUrl before enabling updates.");
                        }
                        else
                        {
                            // The manifest comes from the verifying client. The readiness flags
                            // are only cleared and the poll only recorded after that call returns
                            // without throwing.
                            var manifest = await releaseManifestClient.GetAsync(deploymentOptions.Release, stoppingToken);
                            statusSnapshotStore.ClearUpdateReadiness();
                            statusSnapshotStore.UpdateManifestPoll();
                            // The path is derived from the app MSI path by replacing ".msi" with
                            // ".ifm". Example: C:\App\app.msi becomes C:\App\app.ifm. Every
                            // occurrence in the path is replaced.
                            var installedVersionPath = localPaths.GetAppMsiPath().Replace(".msi", ".ifm");
                            // When the manifest sets MinimumSafeFrom and that file is missing, the
                            // pass takes no update action and logs nothing.
                            if (manifest.MinimumSafeFrom is null || File.Exists(installedVersionPath))
                            {
                                var updateDecision = manifest.GetUpdateDecision(installedVersionPath);
                                if (updateDecision == ReleaseUpdateDecision.NoUpdateAvailable)
                                {
                                    activityLog.WriteInformation($"No package update needed. Current app version matches manifest `{manifest.Version}` ({manifest.BuildStamp}).");
                                    if (updateCheckRequested)
                                    {
                                        updateCheckRequested = false;
                                        await updateProgressStore.WriteAsync(UpdateStages.UpToDate, $"RaldaTra is up to date ({manifest.Version}).", stoppingToken);
                                    }
                                }
                                else
                                {
                                    // The label is passed to the stager along with the package.
                                    // Decisions outside the three listed fall back to "No update
                                    // required" while still being staged.
                                    string operationLabel = updateDecision switch
                                    {
                                        ReleaseUpdateDecision.MustInstall => "Installation-critical update staged; waiting for restart.",
                                        ReleaseUpdateDecision.SecurityCritical => "Security update staged; waiting for restart.",
                                        ReleaseUpdateDecision.SoftwareUpdate => "Software update staged; waiting for restart.",
                                        _ => "No update required",
                                    };
                                    activityLog.WriteInformation($"Update available at `{manifest.Version}` ({manifest.BuildStamp}).");

                                    // Only the SecurityCritical decision passes true. The access
                                    // token comes from the authorization, which is non-null
                                    // whenever config is.
                                    var staged = await updatePackageStager.StageUpdateToPendingAsync(manifest, deliveryAuthorization!.AccessToken, operationLabel, updateDecision == ReleaseUpdateDecision.SecurityCritical, stoppingToken);
                                    updateCheckRequested = false;
                                    if (staged.Staged)
                                    {
                                        // The launcher only runs when the stager reports that a
                                        // package is staged.
                                        await updateApplicationLauncher.LaunchAsync(stoppingToken);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (config is { AutoUpdateEnabled: true } && effectiveUpdateReadiness.Code == UpdateReadinessCodes.AccountTlsRequired)
                {
                    // This branch and the next turn two specific readiness codes into fixed
                    // troubleshooting guidance. They run on every pass while those codes persist.
                    activityLog.WriteWarning("Update manifest is waiting for accounts.zoho.com TLS trust handshake. Install accounts.zoho.com CA plus manifest.garvavio.online chain, or run with DOTNET_SYSTEM_NET_DISABLE_IPV6=1 to remove IPv6-path reachability issue. Diagnostic: Test-NetConnection manifest.garvavio.online -Port 443; Test-NetConnection accounts.zoho.com -Port 443; openssl s_client -connect manifest.garvavio.online:443 -sni manifest.garvavio.online; openssl s_client -connect accounts.zoho.com:443 -sni accounts.zoho.com; Get-Item Cert:\\LocalMachine\\Root\\601-4F*.");
                }
                else if (config is { AutoUpdateEnabled: true } && effectiveUpdateReadiness.Code == UpdateReadinessCodes.PpKeyCheckRequired)
                {
                    activityLog.WriteWarning("Update manifest is blocked for accessbackend.garvavio.online TLS trust handshake; CA certificate is present. Verify chain against intermediate/root in LocalMachine Root and rerun with DOTNET_SYSTEM_NET_DISABLE_IPV6=1 to bypass IPv6 path if needed. Diagnostic: openssl s_client -connect accessbackend.garvavio.online:443 -sni accessbackend.garvavio.online; Test-NetConnection accessbackend.garvavio.online -Port 443; Test-NetConnection accounts.zoho.com -Port 443.");
                }
                else if (config is { AutoUpdateEnabled: true } && effectiveUpdateReadiness.Code is not (UpdateReadinessCodes.Ready or UpdateReadinessCodes.PolicyDisabled))
                {
                    // Any other readiness code is logged with its code and detail. PolicyDisabled,
                    // and configurations with updates turned off, produce no message.
                    activityLog.WriteWarning($"Update manifest is not ready to check yet. {effectiveUpdateReadiness.Code}: {effectiveUpdateReadiness.Detail}");
                }
            }
            catch (Exception exception)
            {
                // A failure anywhere in the pass is logged by message only, and the loop carries
                // on with the next pass after the usual wait.
                activityLog.WriteError(exception.Message);
            }
            finally
            {
                // Runs on every pass, including after a continue or an exception, so the dispatch
                // interval always counts from the end of the latest pass.
                lastDispatchScan = DateTimeOffset.UtcNow;
                // A requested check that this pass could not run still gets an answer, so the
                // desktop does not wait for its timeout.
                if (updateCheckRequested && !stoppingToken.IsCancellationRequested)
                {
                    updateCheckRequested = false;
                    await updateProgressStore.WriteAsync(UpdateStages.Failed, "No signed update check ran: automatic updates are off or not ready. " + statusSnapshotStore.GetSnapshot().EffectiveUpdateReadiness().Detail, CancellationToken.None);
                }
            }

            // A continue inside the try skips this delay. That is why each early-exit case above
            // waits on its own.
            await Task.Delay(dispatchPollInterval, stoppingToken);
        }
    }

    /// <summary>
    /// Converts the status code carried by either exception type to its number, for example
    /// Unauthorized to 401. It returns null when the exception is of another type or carries no
    /// status.
    /// </summary>
    private static int? GetHttpStatusCode(Exception exception)
    {
        return exception switch
        {
            CloverOAuthException { StatusCode: { } statusCode } => (int)statusCode,
            HttpRequestException { StatusCode: { } statusCode } => (int)statusCode,
            _ => null,
        };
    }

}
