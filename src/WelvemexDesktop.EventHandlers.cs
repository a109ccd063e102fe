/*
 * Routes the main window's WPF and tray events to its rendering, delivery, settings and
 * host-connection methods, mostly as one-line forwards. Several handlers first check a flag
 * (refreshingDelivery, refreshingPolicy, rendering), so selection changes raised while the code
 * repopulates a list do no extra work. Closing the window hides it to the tray unless exiting is
 * set, and shutdown disposes the tray and stops the watchdog. Small helper types follow: a form
 * draft, a line-collecting probe, a command-line argument quoter, a holder for lookup tables and
 * font sizes.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
internal partial class WelvemexDesktop : Window {
    void OnThemeChanged(object sender, System.EventArgs e) { Theme(null); }
    void OnActionDialogClicked(object sender, RoutedEventArgs e) { ShowActionDialog(false); }
    void OnConfirmActionDialogClicked(object sender, RoutedEventArgs e) { ShowActionDialog(true); }
    /// <summary>
    /// Rebuilds the run list from the last received status object, so typing in the filter sends
    /// nothing to the host.
    /// </summary>
    void OnDeliveryRunsFilterChanged(object sender, TextChangedEventArgs e) { RenderDeliveryRuns(Rows(Get(Obj(Get(status, "deliveryHooks")), "runs"))); }
    void OnSessionsPageClicked(object sender, RoutedEventArgs e) { ShowHomePage(true); }
    void OnTasksPageClicked(object sender, RoutedEventArgs e) { ShowHomePage(false); }
    void OnOpenSettingsClicked(object sender, RoutedEventArgs e) { ShowSettings(false); }
    void OnRefreshClicked(object sender, RoutedEventArgs e) { Send("refresh", deliveryStart, false, null); }
    /// <summary>
    /// The old action message is cleared before the newly selected run is shown; during a
    /// programmatic refresh both steps are skipped.
    /// </summary>
    void OnDeliveryRunSelectionChanged(object sender, SelectionChangedEventArgs e) { if (!refreshingDelivery) { deliveryActionMessage.Text = ""; RenderSelectedDeliveryRun(); } }
    void OnDeliveryPolicySelectionChanged(object sender, SelectionChangedEventArgs e) { if (!refreshingPolicy) RenderSelectedDeliveryRun(); }
    void OnApplyPolicyClicked(object sender, RoutedEventArgs e) { ApplyDeliveryPolicy(); }
    void OnVerifyDeliveryClicked(object sender, RoutedEventArgs e) { VerifyDelivery(); }
    void OnSubmitAnswerClicked(object sender, RoutedEventArgs e) { SubmitSessionAnswer(); }
    void OnPauseDeliveryClicked(object sender, RoutedEventArgs e) { DeliveryAction("delivery_pause", deliveryPause, false); }
    void OnResumeDeliveryClicked(object sender, RoutedEventArgs e) { DeliveryAction("delivery_resume", deliveryResume, false); }
    void OnReplanDeliveryClicked(object sender, RoutedEventArgs e) { DeliveryAction("delivery_replan", deliveryReplan, false); }
    /// <summary>
    /// Approve and reject are the only delivery actions here that pass true as the last argument.
    /// </summary>
    void OnApproveDeliveryClicked(object sender, RoutedEventArgs e) { DeliveryAction("delivery_approve", deliveryApprove, true); }
    void OnRejectDeliveryClicked(object sender, RoutedEventArgs e) { DeliveryAction("delivery_reject", deliveryReject, true); }
    void OnStopDeliveryClicked(object sender, RoutedEventArgs e) { DeliveryAction("delivery_stop", deliveryStop, false); }
    void OnOpenWebClicked(object sender, RoutedEventArgs e) { Open(web); }
    void OnConnectionClicked(object sender, RoutedEventArgs e) { ShowSettings(false); }
    void OnTaskSelectionChanged(object sender, SelectionChangedEventArgs e) { if (!rendering) SelectTask(); }
    void OnRevealFromTray(object sender, EventArgs e) { Reveal(); }
    void OnSettingsFromMenu(object sender, EventArgs e) { ShowSettings(false); }
    void OnQuitRequested(object sender, EventArgs e) { Quit(); }
    void OnRevealFromMenu(object sender, EventArgs e) { Reveal(); }
    /// <summary>
    /// Unless exiting is set, the close is cancelled and the window is only hidden, so the app
    /// keeps running in the tray.
    /// </summary>
    void OnClosingToTray(object sender, System.ComponentModel.CancelEventArgs e) { if (!exiting) { e.Cancel = true; Hide(); } }
    void OnShutdownCleanup(object sender, EventArgs e) { tray.Dispose(); watchdog.Stop(); }
    /// <summary>
    /// Fires when the last status is over 30 seconds old, for example received 31 seconds ago;
    /// never when a fixture is loaded.
    /// </summary>
    void OnStatusStaleCheck(object sender, EventArgs e) { if (fixture == null && DateTime.UtcNow - received > TimeSpan.FromSeconds(30)) Disconnected(Localize("Status is out of date. Reconnect to try again.", "状態を取得できません。再接続してください。")); }
    void OnLoadedRefresh(object sender, RoutedEventArgs e) {
        // With a fixture, its stored status is rendered instead of starting the host, and the
        // self-test is queued at ApplicationIdle so it runs after pending layout and rendering.
        if (fixture != null) { Render(Obj(Get(fixture, "status"))); if (evidence != null) Dispatcher.BeginInvoke(new Action(SelfTest), DispatcherPriority.ApplicationIdle); return; }
        StartHost();
    }

    /// <summary>
    /// Keeps form entries as raw strings plus selection indexes and flags.
    /// </summary>
    class EnrollmentDraft {
        public string Goal, Criteria, Minutes, Attempts, Failures;
        public int Mode, Policy;
        public bool Advanced, Manual;
    }

    /// <summary>
    /// Every Add method appends to the same receivedLines list, and both increment methods bump
    /// oversize; receivedLines has no initializer, so it must be assigned before any line is added.
    /// </summary>
    sealed class FrameProbe {
        public List<string> receivedLines;
        public string valid;
        public int oversize;
        public void AddReceivedLine(string line) { receivedLines.Add(line); }
        public void AddPendingLine(string line) { receivedLines.Add(line); }
        public void AddBufferedLine(string line) { receivedLines.Add(line); }
        public void AddQueuedLine(string line) { receivedLines.Add(line); }
        public bool IsDifferentFromValid(string line) { return line != valid; }
        public void AddSpilledLine(string line) { receivedLines.Add(line); }
        public void IncrementOversizeCount() { oversize++; }
        public void AddTrailingLine(string line) { receivedLines.Add(line); }
        public void IncrementOversizeTotal() { oversize++; }
    }
}

static class ProcessArguments {
    /// <summary>
    /// Quotes one argument so the usual Windows command-line parsing returns it unchanged:
    /// backslashes before a quote are doubled and the quote escaped, for example a\"b becomes
    /// "a\\\"b", while other backslashes stay as they are.
    /// </summary>
    public static string Quote(string value) {
        var result=new StringBuilder("\"");
        int pending=0;
        foreach(char character in value) {
            if(character=='\\') pending++;
            else {
                result.Append('\\',character=='"' ? pending*2+1 : pending);
                result.Append(character);
                pending=0;
            }
        }
        // Trailing backslashes are doubled so the closing quote isn't escaped, for example C:\dir\
        // becomes "C:\dir\\".
        return result.Append('\\',pending*2).Append('"').ToString();
    }
}
internal class LookupTables {
    /// <summary>
    /// Declared without initializers, so each table is null until assigned.
    /// </summary>
    internal static Dictionary<string, int> FirstTable, SecondTable, ThirdTable, FourthTable, FifthTable;
}
static class Typography
{
    /// <summary>
    /// Font sizes, rising from metadata text to headlines.
    /// </summary>
    public const double Metadata=12, Control=13, Body=14, Heading=18, Headline=24;
}
