/*
 * Drives the enrolment panel for the selected conversation. InitializeSessionEnrollment binds the
 * controls and handlers once, RenderSessionEnrollment fills them from the session dictionary
 * picked in deliveryPicker, and RefreshEnrollmentControls decides which buttons show and are
 * enabled. Every handler reads the selection again through SelectedSession, which maps the picker
 * item's integer Tag into sessionCandidates and yields an empty dictionary when nothing valid is
 * selected. Unsent form values are kept per conversation identity in enrollmentDrafts, so
 * switching conversations brings back what was typed. Requests carry the session's provider and
 * session fields, and a button found among pending's values is kept disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

// The Sessions page's panel for a conversation with no supervised task: what was read,
// Auto-continue, and enrolment with a goal, criteria and limits.
internal partial class WelvemexDesktop : Window {
    /// <summary>
    /// Must run before any render or submit method, since they all use the fields assigned here. It
    /// also adds the mode and policy items whose order the draft indices rely on: mode 0 is managed
    /// and 1 is monitor; policy 0 is autonomous, 1 balanced and 2 strict.
    /// </summary>
    private void InitializeSessionEnrollment() {
        sessionEnrollment = Find<StackPanel>("SessionEnrollment"); sessionManagedFields = Find<StackPanel>("SessionManagedFields");
        sessionTitle = Find<TextBlock>("SessionTitle"); sessionLocation = Find<TextBlock>("SessionLocation"); sessionCapability = Find<TextBlock>("SessionCapability"); sessionMessage = Find<TextBlock>("SessionMessage");
        sessionGoal = Find<TextBox>("SessionGoal"); sessionCriteria = Find<TextBox>("SessionCriteria"); sessionMinutes = Find<TextBox>("SessionMinutes"); sessionAttempts = Find<TextBox>("SessionAttempts"); sessionFailures = Find<TextBox>("SessionFailures");
        sessionMode = Find<ComboBox>("SessionMode"); sessionPolicy = Find<ComboBox>("SessionPolicy"); sessionTracking = Find<CheckBox>("SessionTracking");
        sessionSubmit = Find<Button>("SessionSubmit"); sessionAnalyze = Find<Button>("SessionAnalyze"); sessionManualSubmit = Find<Button>("SessionManualSubmit"); sessionUnmonitor = Find<Button>("SessionUnmonitor");
        Find<TextBlock>("SessionSampleBanner").Text = L("Interactive preview · no actions are sent", "プレビュー · 操作は送信されません");
        Find<Expander>("SessionDetails").Header = L("What was read", "読み取った内容"); Find<Expander>("SessionSettings").Header = L("Supervision settings", "管理の設定");
        Find<TextBlock>("SessionAutoContinueBounds").Text = L("Auto-continue sends a continuation only after a turn has finished and work remains. It stops when the work is done, when the conversation needs you, or at the provider's limits.", "自動継続は、ターンが終了して作業が残っている場合にだけ続きを送ります。作業が終わったとき、確認が必要なとき、またはプロバイダーの上限で停止します。");
        // Each pair is an element name and its text, so another label is set by appending a pair
        // to this array.
        foreach (string[] label in new[] { new[] { "SessionModeCaption", L("Mode", "モード") }, new[] { "SessionGoalLabel", L("Goal", "目標") }, new[] { "SessionCriteriaLabel", L("Acceptance criteria, one a line", "成功条件（1 行に 1 件）") }, new[] { "SessionMinutesLabel", L("Minutes (1–1440)", "分（1～1440）") }, new[] { "SessionAttemptsLabel", L("Continuations (1–50)", "継続回数（1～50）") }, new[] { "SessionFailuresLabel", L("Failures (1–10)", "失敗回数（1～10）") }, new[] { "SessionPolicyLabel", L("Autonomy policy", "自律性の方針") } })
            Find<TextBlock>(label[0]).Text = label[1];
        sessionMode.Items.Add(new ComboBoxItem { Content = L("Supervise toward a goal", "目標に向けて管理"), Tag = "managed" });
        sessionMode.Items.Add(new ComboBoxItem { Content = L("Monitor only", "監視のみ"), Tag = "monitor" });
        // Tag carries the value Choice sends as policy; Content is only the display text, which
        // changes with the language.
        foreach (string[] o in new[] { new[] { "autonomous", L("Autonomous", "自律") }, new[] { "balanced", L("Balanced", "バランス") }, new[] { "strict", L("Strict", "厳格") } }) sessionPolicy.Items.Add(new ComboBoxItem { Content = o[1], Tag = o[0] });
        sessionTracking.Content = L("Auto-continue", "自動継続"); sessionSubmit.Content = L("Supervise with this goal", "この目標で管理"); sessionManualSubmit.Content = L("Start supervising", "管理を開始"); sessionUnmonitor.Content = L("Stop monitoring", "監視を終了");
        Find<Button>("OriginalSession").Content = L("Open original conversation ↗", "元の会話を開く ↗");
        // A click flips IsChecked on its own, but SubmitSessionAutoContinue renders it again from
        // the session's current autoContinue value, so the box shows the new state only once the
        // session data changes.
        sessionTracking.Click += delegate { SubmitSessionAutoContinue(); };
        sessionAnalyze.Click += delegate { SubmitSessionAnalysis(null); };
        sessionManualSubmit.Click += delegate { SubmitSessionEnrollment(); };
        sessionSubmit.Click += delegate {
            var analysis = Obj(Get(SelectedSession(), "analysis"));
            // Only empty fields are filled from the analysis, so a goal or criteria the user typed
            // are kept. Criteria become one remaining item per line, matching the one-a-line
            // label.
            if (String.IsNullOrWhiteSpace(sessionGoal.Text)) sessionGoal.Text = S(analysis, "objective");
            if (String.IsNullOrWhiteSpace(sessionCriteria.Text)) sessionCriteria.Text = String.Join("\n", Rows(Get(analysis, "remaining")).Select(item => Convert.ToString(item)));
            SubmitSessionEnrollment();
        };
        // Does nothing when no conversation is selected; RefreshEnrollmentControls shows this
        // button only for a monitor-mode binding.
        sessionUnmonitor.Click += delegate { if (SelectedSession().Count > 0) Send("session_unmonitor", sessionUnmonitor, false, SessionFields(SelectedSession())); };
        Find<Button>("OriginalSession").Click += delegate { OpenOriginalSession(); };
    }

    /// <summary>
    /// Returns the selected item's integer Tag, or -1 when nothing is selected or the Tag is not an
    /// int. The Tag is an index into sessionCandidates, not the item's position in the list.
    /// </summary>
    private int SelectedSessionIndex() {
        var item = deliveryPicker.SelectedItem as ListBoxItem;
        return item != null && item.Tag is int ? (int)item.Tag : -1;
    }
    /// <summary>
    /// Selects the first item whose Tag equals index and scrolls it into view; when no item
    /// matches, the current selection is left as it is.
    /// </summary>
    private void SelectSessionIndex(int index) {
        foreach (ListBoxItem item in deliveryPicker.Items.OfType<ListBoxItem>()) {
            if (item.Tag is int && (int)item.Tag == index) { deliveryPicker.SelectedItem = item; deliveryPicker.ScrollIntoView(item); return; }
        }
    }
    /// <summary>
    /// The bounds check turns a negative index or one past the end of sessionCandidates into an
    /// empty dictionary instead of an exception, and callers test Count to mean no session.
    /// </summary>
    private Dictionary<string, object> SelectedSession() {
        int index = SelectedSessionIndex();
        return index >= 0 && index < sessionCandidates.Length ? Obj(sessionCandidates[index]) : new Dictionary<string, object>();
    }
    private string SessionName(Dictionary<string, object> session) { return S(session, "title") != "" ? S(session, "title") : Localize("Untitled conversation", "無題の会話"); }
    /// <summary>
    /// A recognised binding mode takes precedence. Without one, Auto-continue wins over
    /// unavailability, so a session with autoContinue true and availability unavailable is labelled
    /// Auto-continue.
    /// </summary>
    private string SessionModeLabel(Dictionary<string, object> session) {
        switch (S(Obj(Get(session, "binding")), "mode")) {
            case "managed": return Localize("Supervised", "管理中");
            case "monitor": return Localize("Monitoring", "監視中");
            case "pending_takeover": return Localize("Waiting to take over", "引き継ぎ待ち");
            default: return SessionAutoContinue(session) ? Localize("Auto-continue", "自動継続") : S(session, "availability") == "unavailable" ? Localize("Unavailable", "利用不可") : Localize("Not supervised", "未管理");
        }
    }
    /// <summary>
    /// Only provider and session identify the conversation; the requests built in this file start
    /// from this pair and add their own keys.
    /// </summary>
    private Dictionary<string, object> SessionFields(Dictionary<string, object> session) { return new Dictionary<string, object> { { "provider", S(session, "provider") }, { "session", S(session, "session") } }; }
    /// <summary>
    /// Returns null unless all three limits parse as integers in range: minutes 1–1440,
    /// continuations 1–50, failures 1–10. For example "60", "5" and "3" pass, while "0", " 51" or
    /// "1.5" give null; surrounding spaces are trimmed before parsing, so callers must handle null.
    /// </summary>
    private Dictionary<string, object> SessionBudgetFields(Dictionary<string, object> session) {
        int minutes, attempts, failures;
        if (!int.TryParse(sessionMinutes.Text.Trim(), out minutes) || minutes < 1 || minutes > 1440 || !int.TryParse(sessionAttempts.Text.Trim(), out attempts) || attempts < 1 || attempts > 50 || !int.TryParse(sessionFailures.Text.Trim(), out failures) || failures < 1 || failures > 10) return null;
        // mode and policy come from the selected items' Tags, so an empty string is sent when a
        // combo box has no selection.
        var fields = SessionFields(session); fields["mode"] = Choice(sessionMode); fields["policy"] = Choice(sessionPolicy);
        fields["limits"] = new Dictionary<string, object> { { "maxMinutes", minutes }, { "maxContinuations", attempts }, { "maxFailures", failures } };
        return fields;
    }
    /// <summary>
    /// True only for a boxed bool that is true; any other value, such as the string "true" or the
    /// number 1, counts as false.
    /// </summary>
    private bool SessionFlag(Dictionary<string, object> values, string name) { return Get(values, name) is bool && (bool)Get(values, name); }
    private bool SessionCapability(Dictionary<string, object> session, string name) { return SessionFlag(Obj(Get(session, "capabilities")), name); }
    private bool SessionTurnRunning(Dictionary<string, object> session) { return SessionFlag(session, "isRunning"); }
    private bool SessionAutoContinue(Dictionary<string, object> session) { return SessionFlag(session, "autoContinue"); }
    /// <summary>
    /// An empty state is reported as unanalysed, the value RefreshEnrollmentControls uses to label
    /// the button Analyze rather than Retry.
    /// </summary>
    private string SessionAnalysisState(Dictionary<string, object> session) { string state = S(Obj(Get(session, "analysis")), "state"); return state == "" ? "unanalysed" : state; }
    private bool AnalysisBusy(string state) { return state == "queued" || state == "analyzing"; }
    private string Choice(ComboBox picker) { var item = picker.SelectedItem as ComboBoxItem; return item == null ? "" : Convert.ToString(item.Tag); }
    /// <summary>
    /// Recommends supervising only for a session with no running turn, auto-continue off and no
    /// binding mode, whose analysis says continue and which has the canEnroll capability.
    /// </summary>
    private bool CanRecommendContinuation(Dictionary<string, object> session) {
        return !SessionTurnRunning(session) && !SessionAutoContinue(session) && SessionAnalysisState(session) == "continue" && SessionCapability(session, "canEnroll") && S(Obj(Get(session, "binding")), "mode") == "";
    }
    // The analysis whose turn has finished: while a turn runs, the one before it.
    private Dictionary<string, object> SettledAnalysis(Dictionary<string, object> session) {
        // awaitingTurn must be exactly true; otherwise the current analysis is returned even when
        // a previousAnalysis is present.
        var analysis = Obj(Get(session, "analysis"));
        return SessionFlag(analysis, "awaitingTurn") ? Obj(Get(analysis, "previousAnalysis")) : analysis;
    }
    /// <summary>
    /// The order of checks sets the priority: a running turn first, then a known auto-continue
    /// status, then the analysis state. An unrecognised autoContinueStatus falls through to the
    /// analysis switch.
    /// </summary>
    private string CompactSessionHeading(Dictionary<string, object> session) {
        if (SessionTurnRunning(session)) return Localize("Running", "実行中");
        switch (S(session, "autoContinueStatus")) {
            case "finished": return Localize("Auto-continue finished", "自動継続が終了しました");
            case "limit": return Localize("Auto-continue reached its limit", "自動継続が上限に達しました");
            case "needs_user": return Localize("Needs you", "確認が必要です");
            case "unavailable": return Localize("Auto-continue unavailable", "自動継続を利用できません");
            case "error": return Localize("Auto-continue stopped", "自動継続が停止しました");
        }
        switch (SessionAnalysisState(session)) {
            case "queued": case "analyzing": return Localize("Reading the conversation…", "会話を読み取り中…");
            case "continue": return Localize("Work remains", "作業が残っています");
            case "no_action": return Localize("Nothing left to continue", "継続する作業はありません");
            case "needs_user": return Localize("Needs your decision", "判断が必要です");
            case "waiting": return Localize("Waiting for the turn to finish", "ターンの終了を待機中");
            case "uncertain": return Localize("Unclear what remains", "残りの作業が不明です");
            case "failed": return Localize("Could not read the conversation", "会話を読み取れませんでした");
            default: return Localize("Not analysed yet", "未分析");
        }
    }
    private string CompactSessionProgress(Dictionary<string, object> session) {
        // The auto-continue reason is used only when both the status and the reason are non-empty;
        // otherwise a running turn comes next, then the analysis reason, then a prompt to analyse.
        if (S(session, "autoContinueStatus") != "" && S(session, "autoContinueReason") != "") return S(session, "autoContinueReason");
        if (SessionTurnRunning(session)) return Localize("We'll check what remains when this turn finishes.", "このターンが終了したら残りの作業を確認します。");
        string reason = S(Obj(Get(session, "analysis")), "reason");
        return reason != "" ? reason : Localize("Analyze this conversation to see what remains.", "会話を分析すると残りの作業を確認できます。");
    }

    /// <summary>
    /// Shows the enrolment panel in place of the delivery overview. The form and the details
    /// expander are reset only when the conversation identity changes, so rendering the same
    /// conversation again leaves typed text and expander state alone.
    /// </summary>
    private void RenderSessionEnrollment(Dictionary<string, object> session) {
        sessionEnrollment.Visibility = Visibility.Visible; deliveryOverview.Visibility = Visibility.Collapsed;
        string identity = DeliveryIdentity(session);
        if (enrollmentIdentity != identity) {
            EnrollmentDraft draft;
            // A conversation with no saved draft gets 60 minutes, 5 continuations, 3 failures,
            // mode index 0 (supervise toward a goal) and policy index 1 (balanced); Advanced stays
            // false, so the settings expander is collapsed.
            if (!enrollmentDrafts.TryGetValue(identity, out draft)) draft = new EnrollmentDraft { Goal = "", Criteria = "", Minutes = "60", Attempts = "5", Failures = "3", Mode = 0, Policy = 1 };
            sessionGoal.Text = draft.Goal; sessionCriteria.Text = draft.Criteria; sessionMinutes.Text = draft.Minutes; sessionAttempts.Text = draft.Attempts; sessionFailures.Text = draft.Failures;
            sessionMode.SelectedIndex = draft.Mode; sessionPolicy.SelectedIndex = draft.Policy; Find<Expander>("SessionSettings").IsExpanded = draft.Advanced;
            // The identity is recorded only after the fields are filled, and SaveEnrollmentDraft
            // stores under it, so a draft is always saved under the conversation whose values the
            // fields show.
            enrollmentIdentity = identity; sessionMessage.Text = "";
        }
        // Tracked apart from enrollmentIdentity, so the details expander collapses once each time
        // a different conversation is shown.
        if (sessionDetailsIdentity != identity) { Find<Expander>("SessionDetails").IsExpanded = false; sessionDetailsIdentity = identity; }
        sessionTitle.Text = CompactSessionHeading(session); sessionCapability.Text = CompactSessionProgress(session);
        sessionLocation.Text = S(session, "cwd"); sessionLocation.Visibility = S(session, "cwd") == "" ? Visibility.Collapsed : Visibility.Visible;
        var analysis = Obj(Get(session, "analysis")); var goal = Obj(Get(session, "providerGoal"));
        var goalText = Find<TextBlock>("SessionProviderGoalObjective");
        // The provider's own goal is preferred. Otherwise the settled analysis supplies the
        // objective, so while a turn runs the goal comes from the analysis of the finished turn.
        goalText.Text = S(goal, "objective") != "" ? S(goal, "objective") : S(SettledAnalysis(session), "objective");
        goalText.Visibility = goalText.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        // The "What was read" lines follow a fixed order: reason, goal, remaining work, next
        // action, quoted sources and provider goal status, each added only when its value is
        // non-empty.
        var read = new List<string>();
        if (S(analysis, "reason") != "") read.Add(S(analysis, "reason"));
        if (S(analysis, "objective") != "") read.Add(Localize("Goal: ", "目標: ") + S(analysis, "objective"));
        // Blank items are dropped and the rest joined with "; ", so ["tests", " ", "docs"] gives
        // "Remaining work: tests; docs".
        string[] remaining = Rows(Get(analysis, "remaining")).Select(item => Convert.ToString(item)).Where(item => !String.IsNullOrWhiteSpace(item)).ToArray();
        if (remaining.Length > 0) read.Add(Localize("Remaining work: ", "残りの作業: ") + String.Join("; ", remaining));
        // nextAction may be a plain string or an object with a summary; the string form is tried
        // first.
        string next = Get(analysis, "nextAction") as string ?? S(Obj(Get(analysis, "nextAction")), "summary");
        if (next != "") read.Add(Localize("Next action: ", "次の手順: ") + next);
        // Only sources with a snippet are quoted; a user role reads as "Your request" and any
        // other role goes through HumanLabel.
        foreach (var source in Rows(Get(analysis, "basis")).Select(Obj).Where(item => S(item, "snippet") != ""))
            read.Add((S(source, "role") == "user" ? Localize("Your request", "あなたの依頼") : HumanLabel(S(source, "role"))) + ": “" + S(source, "snippet") + "”");
        string goalTime = ProviderGoalTimeLabel(S(goal, "updatedAt"));
        if (S(goal, "objective") != "") read.Add(Localize("Provider goal: ", "プロバイダーの目標: ") + ProviderGoalStatusLabel(S(goal, "status")) + (goalTime == "" ? "" : " · " + goalTime));
        Find<TextBlock>("SessionAnalysis").Text = read.Count > 0 ? String.Join("\n", read) : Localize("Nothing has been read from this conversation yet.", "この会話はまだ読み取っていません。");
        // RefreshEnrollmentControls reads SelectedSession rather than the session passed here, so
        // buttons and text describe the same conversation only when this is called with the
        // selected one.
        RefreshEnrollmentControls();
    }

    /// <summary>
    /// Derives every visibility and enabled state from the selected session and pending, so it
    /// takes no argument and can run on its own.
    /// </summary>
    private void RefreshEnrollmentControls() {
        var session = SelectedSession(); string state = SessionAnalysisState(session);
        // retry covers the states where reading can be started or started again: unanalysed,
        // uncertain and failed. In every other state the analyse button is hidden.
        bool running = SessionTurnRunning(session), automatic = SessionAutoContinue(session), retry = state == "unanalysed" || state == "uncertain" || state == "failed";
        sessionAnalyze.Content = state == "unanalysed" ? Localize("Analyze", "分析") : Localize("Retry", "再試行");
        sessionAnalyze.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        // Disabled while a turn runs, while an analysis is queued or in progress, without the
        // canAnalyze capability, or while the button's own request is pending.
        sessionAnalyze.IsEnabled = !running && SessionCapability(session, "canAnalyze") && !AnalysisBusy(state) && !pending.Values.Contains(sessionAnalyze);
        // Supervise with this goal appears only when continuation is recommended but the session
        // lacks the canAutoContinue capability.
        sessionSubmit.Visibility = CanRecommendContinuation(session) && !SessionCapability(session, "canAutoContinue") ? Visibility.Visible : Visibility.Collapsed;
        // Both submit buttons end in SubmitSessionEnrollment, and this one is disabled while
        // sessionManualSubmit is pending.
        sessionSubmit.IsEnabled = !pending.Values.Contains(sessionManualSubmit);
        sessionManualSubmit.IsEnabled = !running && SessionCapability(session, "canEnroll") && !pending.Values.Contains(sessionManualSubmit);
        sessionUnmonitor.Visibility = S(Obj(Get(session, "binding")), "mode") == "monitor" ? Visibility.Visible : Visibility.Collapsed;
        sessionUnmonitor.IsEnabled = !pending.Values.Contains(sessionUnmonitor);
        // With auto-continue on, the goal and limit fields are hidden and the bounds text shown
        // instead, so exactly one of the two is visible.
        sessionManagedFields.Visibility = automatic ? Visibility.Collapsed : Visibility.Visible;
        Find<TextBlock>("SessionAutoContinueBounds").Visibility = automatic ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Does nothing while enrollmentIdentity is empty; otherwise it replaces that conversation's
    /// draft with the current field texts, combo indices and expander state.
    /// </summary>
    private void SaveEnrollmentDraft() {
        if (enrollmentIdentity == "") return;
        enrollmentDrafts[enrollmentIdentity] = new EnrollmentDraft { Goal = sessionGoal.Text, Criteria = sessionCriteria.Text, Minutes = sessionMinutes.Text, Attempts = sessionAttempts.Text, Failures = sessionFailures.Text,
            Mode = sessionMode.SelectedIndex, Policy = sessionPolicy.SelectedIndex, Advanced = Find<Expander>("SessionSettings").IsExpanded };
    }

    /// <summary>
    /// The toggle is shown only when a session is selected, and its check mark mirrors that
    /// session's autoContinue value.
    /// </summary>
    private void RenderSessionAutoContinue(Dictionary<string, object> session) {
        bool on = SessionAutoContinue(session);
        sessionTracking.Visibility = session.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        sessionTracking.IsChecked = on;
        // Turning it off is always allowed; turning it on needs the provider's capability.
        sessionTracking.IsEnabled = autoContinueRequestId == "" && (on || SessionCapability(session, "canAutoContinue"));
        // The last finished turn's reason is shown only while a turn runs and the previous
        // analysis has a reason.
        var finished = Find<TextBlock>("SessionFinishedAnalysis"); var previous = Obj(Get(Obj(Get(session, "analysis")), "previousAnalysis"));
        finished.Text = Localize("Last finished turn: ", "前回終了したターン: ") + S(previous, "reason");
        finished.Visibility = SessionTurnRunning(session) && S(previous, "reason") != "" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Toggles auto-continue for the selected session with one request at a time: while
    /// autoContinueRequestId is non-empty, the call returns at once and the check box stays
    /// disabled.
    /// </summary>
    private void SubmitSessionAutoContinue() {
        var session = SelectedSession();
        if (session.Count == 0 || autoContinueRequestId != "") return;
        bool next = !SessionAutoContinue(session);
        // Turning it on without canAutoContinue sends nothing; rendering again puts the check box
        // back to unchecked.
        if (next && !SessionCapability(session, "canAutoContinue")) { RenderSessionAutoContinue(session); return; }
        // With fixture set, the preview changes the session dictionary directly and renders the
        // status again instead of sending a request.
        if (fixture != null) { session["autoContinue"] = next; Render(status); return; }
        var fields = SessionFields(session); fields["autoContinue"] = next;
        // The returned id is stored before rendering, so the render sees it, disables the check
        // box and resets it to the unchanged value until the session reports the new one.
        autoContinueRequestId = Send("session_auto_continue", null, false, fields);
        RenderSessionAutoContinue(session);
    }

    /// <summary>
    /// Shown whenever a session is selected and disabled while this button's open request is
    /// pending.
    /// </summary>
    private void RenderOriginalSession(Dictionary<string, object> session) {
        var button = Find<Button>("OriginalSession");
        button.Visibility = session.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        button.IsEnabled = session.Count > 0 && !pending.Values.Contains(button);
    }

    private void OpenOriginalSession() {
        var session = SelectedSession();
        if (session.Count > 0) Send("session_open", Find<Button>("OriginalSession"), false, SessionFields(session));
    }
}
