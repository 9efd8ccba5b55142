/*
 * Defines the row types that the main window's grids bind to, plus a click handler for the Clover
 * diagnostics grid. Recent orders are wrapped as rows keyed by environment and order ID. Replay
 * options wrap each order item with an eligibility flag that also sets its initial selection, and
 * expand the item and its modifiers into receipt items or preview lines. Clicking a diagnostics
 * row looks up the matching configured environment and its last poll status, describes how it
 * authenticates, and opens a modal details window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsClipboardTextDataFormat = System.Windows.Forms.TextDataFormat;
using RaldaTra.Core;
namespace RaldaTra.Desktop;

public partial class MainWindow : Window
    {
        private sealed record ApplianceTargetOption(string Key, string DisplayText, string Host, int Port);

        private sealed record EnvironmentToggleRow(string Id, string DisplayName, bool Enabled, string StatusText);

        private sealed record CloverDiagnosticRow(string Id, string DisplayName, string PollingText, CloverConnectionTestResult? TokenTest)
        {
            /// <summary>
            /// A null TokenTest means no token test result is held for this row.
            /// </summary>
            public string TokenTestText => TokenTest?.DisplayText ?? "Not tested";
        }
        private sealed class RecentOrderRow(RecentOrderRecord record)
        {
            public RecentOrderRecord Record { get; } = record;
            /// <summary>
            /// Including the environment ID keeps the same order ID from two environments apart,
            /// e.g. "A/42" versus "B/42".
            /// </summary>
            public string Key => Record.EnvironmentId + "/" + Record.OrderId;
            /// <summary>
            /// The stored UTC time is shown in local time using the current culture's short date
            /// and time pattern.
            /// </summary>
            public string DisplayTime => Record.ModifiedAtUtc.ToLocalTime().ToString("g");
            public string EnvironmentName => Record.EnvironmentName;
            public string Heading => Record.Heading;
            public int ItemCount => Record.Items.Count;
            public string Outcome => Record.Outcome;
        }

        private sealed class ReplayItemOption
        {
            public ReplayItemOption(RecentOrderItem item, bool eligible)
            {
                Item = item;
                // Items routed to the selected appliance start selected, and the rest start
                // unselected.
                IsEligible = IsSelected = eligible;
            }

            public RecentOrderItem Item { get; }
            public bool IsEligible { get; }
            public bool IsSelected { get; set; }
            /// <summary>
            /// The "0.##" format drops trailing zeros: 2 shows as "2", 1.5 as "1.5" and 0.333 as
            /// "0.33".
            /// </summary>
            public string DisplayName => $"{Item.Quantity:0.##} × {Item.Name}";
            /// <summary>
            /// Five segments are joined with " · ". The routing segment checks whether routing
            /// metadata is available before it looks at the route count.
            /// </summary>
            public string Detail => string.Join(" · ",
                Item.RoutingValues.Count == 0 ? "No Clover labels returned" : "Clover labels: " + string.Join(", ", Item.RoutingValues),
                Item.Modifiers.Count == 0 ? "No modifiers" : string.Join(", ", Item.Modifiers),
                !Item.RoutingMetadataAvailable ? "Current routing unavailable: load order by ID" :
                    Item.RouteNames.Count == 0 ? "Current routing: No matched route" : "Current routing: " + string.Join(", ", Item.RouteNames),
                "Earlier processing: " + Item.Outcome,
                IsEligible ? "Eligible for selected appliance" : "Not routed to selected appliance");

            public IEnumerable<ReceiptItem> ToReceiptItems()
            {
                yield return new ReceiptItem(Item.Quantity, Item.Name);
                // Each modifier becomes its own indented line with quantity 1, so it is not
                // multiplied by the item quantity.
                foreach (var modifier in Item.Modifiers)
                    yield return new ReceiptItem(1m, "  + " + modifier);
            }

            public IEnumerable<ReceiptPreviewLine> ToPreviewLines()
            {
                yield return new ReceiptPreviewLine(Item.Quantity.ToString("0.##"), Item.Name);
                foreach (var modifier in Item.Modifiers)
                    yield return new ReceiptPreviewLine("", "  + " + modifier);
            }
        }

        /// <summary>Quantity and item on the same line for receipt simulation.</summary>
        private sealed record ReceiptPreviewLine(string QuantityText, string Name);

        private async void CloverDiagnosticsGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
// Clicks that IsWithinButton reports as inside a button are ignored, as are clicks when no
// diagnostic row is selected.
if (IsWithinButton(e.OriginalSource as DependencyObject) || CloverDiagnosticsGrid.SelectedItem is not CloverDiagnosticRow row)
            {
                return;
            }

            // IDs match case-insensitively. If the environment is no longer configured, nothing
            // opens.
            EnvironmentConfiguration? environment = _configuration.Environments.FirstOrDefault(item => string.Equals(item.Id, row.Id, StringComparison.OrdinalIgnoreCase));
            if (environment is null)
            {
                return;
            }

            // This stays null when no status has been received or no poll entry matches, and the
            // details window is still shown.
            EnvironmentPollStatus? status = _lastStatus?.EnvironmentPolls.FirstOrDefault(item => string.Equals(item.EnvironmentId, environment.Id, StringComparison.OrdinalIgnoreCase));
            // Only the OAuth branch awaits the token provider. Other modes choose their text from
            // the base URL alone.
            string authentication = CloverAuthenticationModes.Resolve(environment) == CloverAuthenticationModes.OAuth
                ? (await _cloverTokenProvider.HasRefreshableOAuthAsync(environment) ? "OAuth access/refresh token pair · automatic rotation enabled" : "OAuth selected · a usable protected token pair was not found")
                : (CloverApiEnvironments.IsSandbox(environment.CloverBaseUrl) ? "Sandbox merchant API token" : "Production merchant API token · merchant-specific, non-expiring until revoked");
            new CloverDiagnosticDetailsWindow(environment, status, row.PollingText, row.TokenTest, authentication) { Owner = this }.ShowDialog();
        }
    }

/// <summary>
/// Copies through the WinForms clipboard on the calling UI thread, which retries a busy clipboard
/// before throwing ExternalException to the caller.
/// </summary>
internal static class ClipboardTextCopier
{
    public static Task CopyAsync(string text)
    {
        WinFormsClipboard.SetText(text, WinFormsClipboardTextDataFormat.UnicodeText);
        return Task.CompletedTask;
    }
}
