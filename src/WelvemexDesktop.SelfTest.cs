/*
 * Runs a scripted self-test of the WPF dashboard and also holds the window's settings refresh,
 * disconnect handling, conflicting-process shutdown, quit and screenshot helpers. SelfTest drives
 * the sequence: status frames, two home-page snapshots, selecting session 3, the analysis fixture,
 * then the tracking fixture, which calls the layout fixture itself. The fixtures edit the live
 * session dictionaries in place. After each edit they call Render(status) and SelectSessionIndex,
 * then read control state and throw on the first mismatch. Snapshots and any error text go to the
 * evidence folder, and Quit always ends the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

// One-click Windows desktop launcher and dashboard. It owns the CLI host;
// WPF is a client of the existing local CLI.
partial class WelvemexDesktop : Window {
  // The preview's self-test: every check, with snapshots into the evidence folder; a failed check
  // is written to desktop-ui-error.txt there. It quits either way.
  void SelfTest() {
    // All checks share one try block, so the first check that throws skips every later check and
    // snapshot; the checks report failure only by throwing.
    try {
      // Created first because every Snapshot call and the error file write into this folder;
      // CreateDirectory does nothing if the folder already exists.
      Directory.CreateDirectory(evidence);
      VerifyStatusFrames();
      ShowHomePage(false); Snapshot("tasks.png");
      ShowHomePage(true); Snapshot("sessions.png");
      // The analysis fixture reads SelectedSession(), so it depends on this selection; both
      // fixtures then keep reselecting index 3 after each render.
      SelectSessionIndex(3);
      VerifySessionAnalysisFixture();
      VerifySessionTrackingFixture();
    } catch (Exception exception) {
      // exception.ToString() records the type, message and stack trace of the first failed check.
      File.WriteAllText(Path.Combine(evidence, "desktop-ui-error.txt"), exception.ToString());
    }
    // Reached on success and after a recorded failure alike.
    Quit();
  }

  // Executes fixture analysis and history controls through the production
  // builders so consent invariants and repeated-render behaviour cannot drift.
  void VerifySessionAnalysisFixture() {
    // The session dictionary is mutated directly, so the state left at the end of this method is
    // what the tracking fixture later copies as its "original".
    Dictionary<string, object> s = SelectedSession();
    Dictionary<string, object> capabilities = Obj(Get(s, "capabilities"));
    // Both capabilities are forced on, so control visibility below depends only on the analysis
    // state being looped over.
    capabilities["canAnalyze"] = true; capabilities["canAutoContinue"] = true;
    s["autoContinue"] = false;
    // Nine analysis states are rendered in turn; each one gets the same reason, objective, next
    // action and one basis snippet.
    foreach (string state in new string[] { "unanalysed", "queued", "analyzing", "continue", "no_action", "needs_user", "waiting", "uncertain", "failed" }) {
      s["analysis"] = new Dictionary<string, object> {{ "state", state }, { "reason", "Synthetic analysis reason" },
        { "objective", "Finish the sample checklist" }, { "remaining", new object[] { "Review the sample result" } },
        { "nextAction", "Read the sample checklist" }, { "basis", new object[] { new Dictionary<string, object> {
          { "role", "user" }, { "turnRef", "sample-turn-2" }, { "snippet", "Finish this checklist after review." } } } } };
      // Every mutation in these fixtures is followed by Render and reselection, so the checks read
      // controls built from the current dictionary contents.
      Render(status); SelectSessionIndex(3);
      // Only these three states may offer a retry; for example "queued" requires sessionAnalyze to
      // be Collapsed, while "failed" requires it Visible.
      bool retry = state == "unanalysed" || state == "uncertain" || state == "failed";
      // The submit button must stay collapsed in every state, the analyze button must match the
      // retry rule, and the tracking toggle must stay enabled.
      if (sessionSubmit.Visibility != Visibility.Collapsed || (sessionAnalyze.Visibility != (retry ? Visibility.Visible : Visibility.Collapsed) || !sessionTracking.IsEnabled))
        throw new Exception("Automatic continuation hierarchy duplicated enrollment or lost retry");
      // Both expanders must be closed after each fresh render, so repeated renders cannot carry
      // disclosure state over.
      if (Find<Expander>("SessionDetails").IsExpanded || Find<Expander>("SessionSettings").IsExpanded) throw new Exception("Conversation disclosure did not start closed");
      // Ordinal substring checks require both the basis snippet and the nextAction text to appear
      // in the details text.
      string analysisText = Find<TextBlock>("SessionAnalysis").Text;
      if (analysisText.IndexOf("Finish this checklist after review.", StringComparison.Ordinal) < 0 || analysisText.IndexOf("Read the sample checklist", StringComparison.Ordinal) < 0)
        throw new Exception("Details lost settled source evidence or next action");
      // Produces one file per state, for example session-analysis-failed.png.
      Snapshot("session-analysis-" + state + ".png");
    }
    s["isRunning"] = true; s["autoContinue"] = true;
    // A running turn with awaitingTurn keeps only the earlier settled analysis in
    // previousAnalysis.
    s["analysis"] = new Dictionary<string, object> { { "state", "waiting" }, { "awaitingTurn", true },
      { "previousAnalysis", new Dictionary<string, object> { { "state", "continue" }, { "reason", "Prior turn still needs its test" }, { "objective", "Finish the regression test" } } } };
    Render(status); SelectSessionIndex(3);
    // While running, manual submit, analyze and continuation recommendation must all be off, while
    // the automatic toggle stays usable.
    if (sessionManualSubmit.IsEnabled || sessionAnalyze.IsEnabled || CanRecommendContinuation(s) || sessionTitle.Text != Localize("Running", "実行中") || !sessionTracking.IsEnabled)
      throw new Exception("Running conversation permits direct analysis/enrollment or cannot keep its automatic preference");
    // The goal objective shown must come from previousAnalysis, because the current analysis has
    // none.
    if (Find<TextBlock>("SessionProviderGoalObjective").Text != "Finish the regression test") throw new Exception("Running conversation lost prior settled goal evidence");
    // The sentinel text must survive both submit calls unchanged; any change is treated as a
    // dispatch.
    sessionMessage.Text = "running-action-sentinel"; SubmitSessionAnalysis(null); SubmitSessionEnrollment();
    if (sessionMessage.Text != "running-action-sentinel") throw new Exception("Running conversation dispatched direct analysis or enrollment");
    // Leaves the session idle with a "continue" analysis and an empty message before the tracking
    // fixture starts.
    s.Remove("isRunning"); s["autoContinue"] = false;
    s["analysis"] = new Dictionary<string, object> { { "state", "continue" }, { "reason", "The sample checklist has one remaining review." } };
    sessionMessage.Text = ""; Render(status); SelectSessionIndex(3);
  }

  void VerifySessionTrackingFixture() {
    // Index 0 serves as a sibling session, used at the end to check the managed task binding.
    Dictionary<string, object> s = Obj(sessionCandidates[3]), sibling = Obj(sessionCandidates[0]);
    // These are shallow copies, so the nested capabilities dictionary is snapshotted separately
    // below; all three are written back in place at the end.
    Dictionary<string, object> originalSession = new Dictionary<string, object>(s), originalSibling = new Dictionary<string, object>(sibling);
    Dictionary<string, object> capabilities = Obj(Get(s, "capabilities"));
    Dictionary<string, object> originalCapabilities = new Dictionary<string, object>(capabilities);
    // The identity and the sibling's taskId are captured before any change, so pinning and binding
    // can be compared against them later.
    string expectedIdentity = DeliveryIdentity(s), siblingTask = S(Obj(Get(sibling, "binding")), "taskId");
    capabilities["canAutoContinue"] = true;
    s["tracked"] = true; s["autoContinue"] = false; Render(status); SelectSessionIndex(3);
    // A tracked flag without autoContinue must leave the toggle unchecked and keep the session in
    // a list group (-1 means none).
    if (sessionTracking.IsChecked == true || SessionListGroup(3) == -1) throw new Exception("Legacy read-only tracking became execution consent");
    s["providerGoal"] = new Dictionary<string, object> { { "objective", "Review the sample checklist" }, { "status", "active" }, { "updatedAt", 1790769600L } };
    // Goal timestamps are in seconds and delivery timestamps in milliseconds; 1790769600 s and
    // 1790769600000 ms must produce the same label.
    if (ProviderGoalTimeLabel("1790769600") != DeliveryTimeLabel("1790769600000")) throw new Exception("Provider goal timestamp was incorrect");
    SubmitSessionAutoContinue();
    // Turning ON must move session 3 to the first displayed position, keep the same selected
    // identity, and add no submit control or open details.
    if (!SessionAutoContinue(s) || displayedSessionIndexes[0] != 3 || selectedDeliveryIdentity != expectedIdentity || sessionSubmit.Visibility != Visibility.Collapsed || Find<Expander>("SessionDetails").IsExpanded)
      throw new Exception("Explicit ON failed to pin or introduced a second continuation control");
    // The layout fixture runs while the ON state is displayed; the same state is saved under two
    // names.
    VerifyAutomaticLayoutFixture(); Snapshot("session-tracking.png"); Snapshot("auto-continuation-enabled.png");
    Theme(true); Snapshot("auto-continuation-light.png"); Theme(false);
    // The casts assume SolidColorBrush; any other brush type throws, and SelfTest records that as
    // the failure.
    if (((SolidColorBrush)Find<Expander>("SessionDetails").Foreground).Color != ((SolidColorBrush)ResourceBrush("Ink")).Color) throw new Exception("Conversation disclosure lost dark-theme text contrast");
    Snapshot("auto-continuation-dark.png");
    // MinWidth is used for the narrow snapshot; the width is restored afterwards.
    double originalWidth = Width; Width = MinWidth; UpdateLayout(); Snapshot("auto-continuation-narrow.png"); Width = originalWidth;
    s["isRunning"] = true; s["analysis"] = new Dictionary<string, object> { { "state", "waiting" }, { "awaitingTurn", true } };
    Render(status); SelectSessionIndex(3);
    if (sessionTitle.Text != Localize("Running", "実行中") || !sessionTracking.IsEnabled || sessionAnalyze.IsEnabled) throw new Exception("Running ON did not wait for the settled turn");
    Snapshot("auto-continuation-running.png");
    SubmitSessionAutoContinue();
    // OFF while the turn runs must clear only the preference: the turn keeps running, the session
    // stays grouped and the selection stays put.
    if (SessionAutoContinue(s) || !SessionTurnRunning(s) || SessionListGroup(3) == -1 || selectedDeliveryIdentity != expectedIdentity) throw new Exception("OFF interrupted the original turn or failed to unpin");
    s.Remove("isRunning"); s["analysis"] = new Dictionary<string, object> { { "state", "no_action" }, { "reason", "The requested review is complete." } };
    // Here the toggle turns the preference back ON after a "no_action" analysis, so completion and
    // preference can be checked together.
    SubmitSessionAutoContinue();
    // Completion of the requested work is orthogonal to preference history.
    if (!SessionAutoContinue(s) || sessionTracking.IsChecked != true || sessionTitle.Text != Localize("Nothing left to continue", "継続する作業はありません")) throw new Exception("Completion erased the automatic preference or invented work");
    Snapshot("auto-continuation-complete.png"); s["analysis"] = new Dictionary<string, object> { { "state", "failed" }, { "reason", "Could not read the latest finished turn." } };
    Render(status);
    // A read failure must keep the preference and show a secondary button labelled Retry.
    if (!SessionAutoContinue(s) || sessionAnalyze.Visibility != Visibility.Visible || Convert.ToString(sessionAnalyze.Content) != Localize("Retry", "再試行"))
      throw new Exception("Read failure lost preference or secondary retry");
    Snapshot("auto-continuation-failed.png");
    s["analysis"] = new Dictionary<string, object> { { "state", "needs_user" }, { "reason", "Review deployment permission in the original conversation." } };
    // A "needs_user" state hides submit and leaves the OriginalSession button enabled.
    Render(status); if (sessionSubmit.Visibility != Visibility.Collapsed || !Find<Button>("OriginalSession").IsEnabled) throw new Exception("Human decision did not route to the original provider");
    Snapshot("auto-continuation-approval.png");
    // A non-empty autoContinueRequestId stands for a request in flight; the toggle must be
    // disabled and the toggle call must change nothing.
    autoContinueRequestId = "fixture-pending"; RenderSessionAutoContinue(s); SubmitSessionAutoContinue();
    if (sessionTracking.IsEnabled || !SessionAutoContinue(s)) throw new Exception("Pending preference dispatched a duplicate request");
    // Clearing the request and removing the capability checks that an active preference can still
    // be turned OFF.
    autoContinueRequestId = ""; capabilities["canAutoContinue"] = false; RenderSessionAutoContinue(s);
    // A provider capability change may remove the setup path, but it must not
    // strand an active preference without an in-place OFF control.
    if (!sessionTracking.IsEnabled) throw new Exception("Lost provider capability prevents turning automatic continuation OFF");
    SubmitSessionAutoContinue();
    // Once OFF without the capability, the toggle must be disabled so it cannot be turned back ON.
    if (SessionAutoContinue(s) || sessionTracking.IsEnabled) throw new Exception("Unsupported OFF preference permits execution consent");
    Snapshot("auto-continuation-unsupported.png");

    // The stale "continue" recommendation stays in place through every status below.
    s["autoContinue"] = true; s["analysis"] = new Dictionary<string, object> { { "state", "continue" }, { "nextAction", "Stale task recommendation" } };
    // Flow diagnostics always take precedence over the last settled recommendation.
    foreach (string autoState in new string[] { "finished", "limit", "needs_user", "unavailable", "error" }) {
      s["autoContinueStatus"] = autoState; s["autoContinueReason"] = "Current automatic supervision condition";
      Render(status);
      // For each status the title must not read "Work remains", the capability line must show the
      // status reason, and submit must stay collapsed.
      if (sessionTitle.Text == Localize("Work remains", "作業が残っています") || sessionCapability.Text != "Current automatic supervision condition" || sessionSubmit.Visibility != Visibility.Collapsed)
        throw new Exception("Current automatic status was hidden by stale recommendation");
      Snapshot("auto-continuation-status-" + autoState + ".png");
    }
    // The status keys are removed so later renders fall back to the analysis state.
    s.Remove("autoContinueStatus"); s.Remove("autoContinueReason");
    Find<Expander>("SessionDetails").IsExpanded = true; Snapshot("auto-continuation-details.png"); Find<Expander>("SessionDetails").IsExpanded = false;
    // UpdateLayout runs before the IsVisible checks so they see the expanded content.
    Find<Expander>("SessionSettings").IsExpanded = true; UpdateLayout();
    // The expanded settings must hide the policy and minutes controls and show the
    // automatic-continuation bounds text.
    if (sessionPolicy.IsVisible || sessionMinutes.IsVisible || !Find<TextBlock>("SessionAutoContinueBounds").IsVisible)
      throw new Exception("Automatic settings exposed manual-only policy or budget controls");
    Snapshot("auto-continuation-settings.png"); Find<Expander>("SessionSettings").IsExpanded = false;

    sibling["autoContinue"] = true;
    // The sibling is running with an earlier "no_action" result, which must appear as finished
    // evidence.
    sibling["analysis"] = new Dictionary<string, object> { { "state", "waiting" }, { "awaitingTurn", true },
      { "previousAnalysis", new Dictionary<string, object> { { "state", "no_action" }, { "reason", "Earlier requested review was completed" } } } };
    // Route selection must never change the managed task binding.
    SelectSessionIndex(0);
    if (!sessionTracking.IsEnabled || Find<TextBlock>("SessionFinishedAnalysis").Visibility != Visibility.Visible || deliveryTitle.Text != Localize("Running", "実行中")) throw new Exception("Managed running conversation lost preference or finished evidence");
    // OFF on the sibling must clear its preference without changing binding.taskId.
    SubmitSessionAutoContinue(); if (SessionAutoContinue(sibling) || S(Obj(Get(sibling, "binding")), "taskId") != siblingTask) throw new Exception("Fixture OFF changed the managed task binding");
    // The contents are written back into the same dictionary objects, so sessionCandidates and the
    // shared capabilities reference point to the restored data again.
    s.Clear(); foreach (KeyValuePair<string, object> item in originalSession) s[item.Key] = item.Value;
    sibling.Clear(); foreach (KeyValuePair<string, object> item in originalSibling) sibling[item.Key] = item.Value;
    capabilities.Clear(); foreach (KeyValuePair<string, object> item in originalCapabilities) capabilities[item.Key] = item.Value;
    // A final render shows the restored data and leaves session 3 selected.
    Render(status); SelectSessionIndex(3);
  }

  /// <summary>
  /// Checks that the toolbar and the body share one left gutter and a fixed reading width at two
  /// window widths, whatever the text length. It restores the width and texts afterwards.
  /// </summary>
  void VerifyAutomaticLayoutFixture() {
    double originalWidth = Width; string originalTitle = sessionTitle.Text, originalSummary = sessionCapability.Text;
    DockPanel readingColumn = Find<DockPanel>("DeliveryReadingColumn"); StackPanel content = Find<StackPanel>("DeliveryContent");
    DockPanel toolbar = Find<DockPanel>("DeliveryToolbar"); Border page = Find<Border>("DeliveryPage");
    Grid viewport = Find<Grid>("DeliveryReadingViewport");
    // The check runs at 1040 and at the window's MinWidth.
    foreach (double width in new double[] { 1040, MinWidth }) {
      Width = width; sessionTitle.Text = "Short"; sessionCapability.Text = "One line.";
      UpdateLayout();
      // The point (0,0) transformed to window coordinates gives an element's left edge in the
      // window.
      double start = content.TransformToAncestor(this).Transform(new Point(0, 0)).X;
      double startWidth = content.ActualWidth;
      double titleStart = Find<TextBlock>("DeliveryTopTitle").TransformToAncestor(this).Transform(new Point(0, 0)).X;
      // The gutter is the page's left edge plus the viewport's left margin.
      double toolbarGutterStart = page.TransformToAncestor(this).Transform(new Point(0, 0)).X + viewport.Margin.Left;
      // Expected width is the page width minus both viewport margins, floored at 0 and capped at
      // MaxWidth; for example, page 900 with margins 24 and 24 and MaxWidth 760 gives min(760,
      // 852) = 760.
      double expected = Math.Min(readingColumn.MaxWidth, Math.Max(0, page.ActualWidth - viewport.Margin.Left - viewport.Margin.Right));
      // A 1-pixel tolerance is allowed throughout; the content may be narrower than expected only
      // by the vertical scrollbar width.
      if (Math.Abs(start - titleStart) > 1 || Math.Abs(start - toolbarGutterStart) > 1 || Math.Abs(readingColumn.ActualWidth - expected) > 1
          || Math.Abs(toolbar.ActualWidth - expected) > 1
          || startWidth < expected - SystemParameters.VerticalScrollBarWidth - 1) throw new Exception("Conversation toolbar and body lost their shared gutter or fixed reading width");
      sessionTitle.Text = "A longer heading which must wrap without changing the reading column";
      sessionCapability.Text = "A longer progress sentence must use the available reading width rather than resizing or centering the body around its text.";
      UpdateLayout();
      // With longer wrapping text, the content's left edge and width must stay within 1 pixel of
      // the short-text values.
      if (Math.Abs(content.TransformToAncestor(this).Transform(new Point(0, 0)).X - start) > 1 || Math.Abs(content.ActualWidth - startWidth) > 1)
        throw new Exception("Conversation reading column shrank or moved with its text");
    }
    Width = originalWidth; sessionTitle.Text = originalTitle; sessionCapability.Text = originalSummary; UpdateLayout();
  }

  /// <summary>
  /// Known state codes map to English and Japanese text pairs; any other code is shown with
  /// underscores turned to spaces, for example "update_available" becomes "update available".
  /// </summary>
  string StatusLabel(string value) {
    switch (value) {
      case "signed_in": return Localize("Signed in", "ログイン済み");
      case "signed_out": return Localize("Signed out", "未ログイン");
      case "expired": return Localize("Sign-in expired", "ログイン期限切れ");
      case "ready": return Localize("Installed and signed in", "インストール・ログイン済み");
      case "missing": return Localize("Not installed", "未インストール");
      case "online": return Localize("Connected", "接続済み");
      case "offline": return Localize("Offline", "オフライン");
      case "unknown": return Localize("Status unavailable", "状態不明");
      case "checking": return Localize("Checking…", "確認中…");
      case "connecting": return Localize("Connecting…", "接続中…");
      case "unauthorized": return Localize("Sign-in required", "ログインが必要です");
      default: return value.Replace('_', ' ');
    }
  }

  void RefreshSettings() {
    // Returns before touching any settings control when settings is null.
    if (settings == null) return;
    Dictionary<string, object> delivery = Obj(Get(status, "deliveryHooks")), providers = Obj(Get(delivery, "providers"));
    codexHookInfo.Text = HookObservation("Codex", Obj(Get(providers, "codex")));
    claudeHookInfo.Text = HookObservation("Claude Code", Obj(Get(providers, "claude")));
    string pluginState = S(Obj(Get(status, "pluginSetup")), "state");
    // Setup is possible only without a fixture, while the host process is alive, not during
    // installing, and when the button is not already among the pending values.
    pluginSetupButton.IsEnabled = fixture == null && host != null && !host.HasExited && pluginState != "installing" && !pending.Values.Contains(pluginSetupButton);
    // Chooses the text by plugin state: ready, installing, error, or the instructions for any
    // other state including empty.
    pluginSetupInfo.Text = pluginState == "ready" ? Localize("Plugin files are ready. Enable WELVEMEX in each provider and review and allow its hooks.", "ファイルの準備完了。各アプリで WELVEMEX を有効化し、hooks を確認・許可してください。")
      : pluginState == "installing" ? Localize("Preparing plugins…", "プラグインを準備中…")
      : pluginState == "error" ? Localize("Setup could not finish. Try again.", "準備を完了できませんでした。もう一度お試しください。")
      : Localize("Prepare Codex and Claude Code plugin files with the button. Hook permissions are unchanged.", "ボタンから Codex・Claude Code のプラグインファイルを準備できます。hooks の許可は変更しません。");
    // The `is bool` test guards the cast, so a missing or non-boolean refreshPending leaves the
    // plain "ready" text.
    if (pluginState == "ready" && Get(Obj(Get(status, "pluginSetup")), "refreshPending") is bool && (bool)Get(Obj(Get(status, "pluginSetup")), "refreshPending"))
      pluginSetupInfo.Text = Localize("Files are ready; provider plugin refresh is pending. Reload WELVEMEX in Codex / Claude Code and review its hooks.", "ファイルの準備完了。アプリ内のプラグイン更新は未完了です。Codex・Claude Code で WELVEMEX を再読み込みし、hooks を確認してください。");
    Dictionary<string, object> authState = Obj(Get(status, "auth")), conn = Obj(Get(status, "connection")), provs = Obj(Get(status, "providers"));
    // Provider data is read from status.providers first, falling back to a top-level key of the
    // same name.
    Dictionary<string, object> codex = Obj(Get(provs, "codex") ?? Get(status, "codex")), claude = Obj(Get(provs, "claude") ?? Get(status, "claude"));
    var updateState = Obj(Get(status, "update"));
    // Produces text such as "✓  Signed in · name"; the name part is omitted when userLabel is
    // empty.
    accountInfo.Text = StatusMark(S(authState, "state")) + "  " + StatusLabel(S(authState, "state")) + (S(authState, "userLabel") == "" ? "" : " · " + S(authState, "userLabel"));
    // When the connection has never succeeded, "Never" is shown instead of a time.
    connectionInfo.Text = StatusMark(S(conn, "state")) + "  " + StatusLabel(S(conn, "state")) + (S(conn, "error") == "" ? "" : "\n" + S(conn, "error")) + "\n" + Localize("Last connected: ", "最終接続: ") + (S(conn, "lastSuccessAt") == "" ? Localize("Never", "未接続") : S(conn, "lastSuccessAt"));
    RefreshProvider(codexInfo, codexLogin, "Codex", codex);
    RefreshProvider(claudeInfo, claudeLogin, "Claude Code", claude);
    address.Text = web; versionInfo.Text = "WELVEMEX " + S(status, "version"); updateInfo.Text = S(updateState, "message");
    // The stop button appears only while conflicting processes are known.
    stopOther.Visibility = conflicts.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    download.Visibility = S(updateState, "state") == "update_available" ? Visibility.Visible : Visibility.Collapsed;
    download.IsEnabled = fixture == null;
    login.Visibility = S(authState, "state") == "signed_in" ? Visibility.Collapsed : Visibility.Visible; login.IsEnabled = fixture == null;
    update.IsEnabled = fixture == null && S(updateState, "state") != "checking";
  }
  /// <summary>
  /// Writes a provider's mark, label and optional version, and shows its login button only when
  /// that provider is signed out.
  /// </summary>
  void RefreshProvider(TextBlock info, Button action, string label, Dictionary<string, object> provider) {
    info.Text = label + "   " + StatusMark(S(provider, "state")) + "  " + StatusLabel(S(provider, "state")) + (S(provider, "version") == "" ? "" : " · " + S(provider, "version"));
    action.Visibility = S(provider, "state") == "signed_out" ? Visibility.Visible : Visibility.Collapsed;
    action.IsEnabled = fixture == null;
  }
  /// <summary>
  /// ✓ for signed_in, ready and online; ◌ while connecting or checking; ! for offline, unauthorized
  /// and expired; ○ for anything else, including an empty state.
  /// </summary>
  string StatusMark(string value) { return value == "signed_in" || value == "ready" || value == "online" ? "✓" : value == "connecting" || value == "checking" ? "◌" : value == "offline" || value == "unauthorized" || value == "expired" ? "!" : "○"; }
  void Disconnected(string message) {
    // When a dialog action is in progress and the host is gone, the request and busy state are
    // cleared, because the outcome can no longer be known.
    if (actionDialogBusy && (host == null || host.HasExited)) { actionDialogRequest = ""; SetActionDialogBusy(false); if (actionDialogMessage != null) actionDialogMessage.Text = Localize("Connection closed. Close this dialog, reconnect, and reload to check whether it saved.", "接続が終了しました。閉じて再接続し、再読み込みして保存結果を確認してください。"); }
    // The connection entry is replaced, so the settings view shows state "unknown" with this
    // message.
    status["connection"] = new Dictionary<string, object> { { "state", "unknown" }, { "error", message } };
    RefreshSettings();
    RenderSelectedDeliveryRun();
    connection.Background = ResourceBrush("Failure"); connection.Foreground = ResourceBrush("FailureInk"); connectionText.Text = Localize("Connection needs attention", "接続を確認してください"); notice.Text = message; deliveryActionMessage.Text = message; tray.Text = "WELVEMEX · " + connectionText.Text;
  }
  void StopOtherProcesses() {
    // Runs only when conflicts exist and the user answers Yes.
    if (conflicts.Length == 0 || MessageBox.Show(settings, Localize("Stop the detected WELVEMEX CLI processes? This may interrupt their running tasks.", "検出された WELVEMEX CLI プロセスを停止しますか？実行中のタスクに影響する可能性があります。"), "WELVEMEX", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
    // The conflicts go to the script as JSON with force false; the button stays disabled until the
    // background work reports back.
    string approved = json.Serialize(new Dictionary<string, object> { { "conflicts", conflicts }, { "force", false } }); stopOther.IsEnabled = false;
    Task.Run(() => {
      var ok = false;
      try {
        var start = new ProcessStartInfo(Path.Combine(root, "runtime/node.exe"), Quote(Path.Combine(root, "cli/src/desktop-stop-conflicts.js"))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true };
        // Disposing the writer closes stdin, so the script sees the end of its input. A run over
        // 30 seconds is killed, and success needs exit code 0, ok true and an empty remaining
        // list.
        using (var process = Process.Start(start)) { using (var writer = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false))) writer.Write(approved); if (!process.WaitForExit(30000)) process.Kill(); else { var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(process.StandardOutput.ReadToEnd()); ok = process.ExitCode == 0 && Get(result, "ok") is bool && (bool)Get(result, "ok") && Rows(Get(result, "remaining")).Length == 0; } }
      } catch { }
      // Results return to the UI thread; on success the conflicts list is emptied and the host is
      // started again.
      Dispatcher.BeginInvoke((Action)(() => { if (stopOther != null) stopOther.IsEnabled = true; if (ok) { conflicts = new object[0]; StartHost(); } else notice.Text = Localize("Could not stop the processes. Reconnect to refresh their status.", "プロセスを停止できませんでした。再接続して状態を確認してください。"); }));
    });
  }
  void Quit() {
    // Closes at once without asking when a fixture is loaded or there is no live host.
    if (fixture != null || host == null || host.HasExited) { exiting = true; Close(); System.Windows.Application.Current.Shutdown(); return; }
    // A missing or non-numeric activeCount parses as 0, so no confirmation is asked.
    int running; int.TryParse(S(Obj(Get(status, "tasks")), "activeCount"), out running);
    if (running > 0 && MessageBox.Show(this, Localize("Tasks are still running. Quit WELVEMEX and stop them?", "タスクが実行中です。停止して WELVEMEX を終了しますか？"), "WELVEMEX", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
    // The returned request id is kept in quitId; the last argument to Send tells the host whether
    // tasks were running.
    quitId = Send("quit", null, running > 0, null);
  }
  void Snapshot(string name, Window target = null) {
    target = target ?? this;
    target.UpdateLayout();
    FrameworkElement visual = target;
    // At 96 DPI the bitmap's pixel size equals the window's ActualWidth and ActualHeight,
    // truncated to whole pixels.
    var bitmap = new RenderTargetBitmap((int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96, PixelFormats.Pbgra32);
    bitmap.Render(visual);
    var encoder = new PngBitmapEncoder();
    encoder.Frames.Add(BitmapFrame.Create(bitmap));
    // File.Create overwrites an existing snapshot of the same name.
    using (var stream = File.Create(Path.Combine(evidence, name))) encoder.Save(stream);
  }
}
