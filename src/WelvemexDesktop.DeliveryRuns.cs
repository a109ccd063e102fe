/*
 * Sends analysis and enrollment requests for the selected local conversation and draws the
 * conversation list with each conversation's delivery-run state. RenderDeliveryRuns pairs every
 * session from status with the run that has the same provider|session identity, or a placeholder
 * if none does. It then rebuilds the grouped and searchable list only when a signature of the
 * visible data changes, and restores the previous selection by identity. SessionGroup and
 * ApprovedHandoffStatus decide each row's group, colour and status text, and the label helpers
 * turn state codes into English or Japanese text. In sample mode (fixture set), both submit paths
 * check their input but send nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

internal partial class WelvemexDesktop : Window {
    private void SubmitSessionAnalysis(Button button = null) {
        // Returns silently when nothing is selected, a turn is already running, the session lacks
        // the canAnalyze capability, or an analysis is already busy.
        var session = SelectedSession(); if (session.Count == 0 || SessionTurnRunning(session) || !SessionCapability(session, "canAnalyze") || AnalysisBusy(SessionAnalysisState(session))) return;
        if (fixture != null) {
            sessionMessage.Text = Localize("Sample analysis reviewed. No conversation was read, continued, or changed.", "サンプル分析を確認しました。実際の会話の読み取り・継続・変更は行いません。");
            return;
        }
        sessionMessage.Text = Localize("Analyzing the selected conversation…", "選択した会話を分析中…");
        // The caller's button is passed to Send when given; otherwise the default analyze button
        // is used.
        Send("session_analyze", button ?? sessionAnalyze, false, SessionFields(session));
        RefreshEnrollmentControls();
    }
    private void SubmitSessionEnrollment() {
        var session = SelectedSession(); if (session.Count == 0) return;
        if (SessionTurnRunning(session) || !SessionCapability(session, "canEnroll")) return;
        // SessionBudgetFields returns null for limits it does not accept, and enrollment stops
        // there with a message.
        var budget = SessionBudgetFields(session);
        var managed = Choice(sessionMode) == "managed";
        if (budget == null) { sessionMessage.Text = Localize("Enter valid supervision limits before starting.", "開始前に有効な管理上限を入力してください。"); return; }
        if (managed) {
            // Each non-blank line is one criterion: "Tests pass\r\n\r\n  Docs updated " splits on
            // CR and LF, drops the empty entries and trims, giving ["Tests pass", "Docs updated"].
            var criteria = sessionCriteria.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim()).Where(value => value != "").ToArray();
            // Managed mode needs a non-blank goal and 1–20 criteria. The message lists the limit
            // ranges too, because it covers every enrollment input.
            if (String.IsNullOrWhiteSpace(sessionGoal.Text) || criteria.Length == 0 || criteria.Length > 20) {
                sessionMessage.Text = Localize("Enter a goal, 1–20 criteria, 1–1440 minutes, 1–50 continuations, and 1–10 failures.", "目標、1～20 件の条件、1～1440 分、1～50 回の継続上限、1～10 回の失敗上限を入力してください。");
                return;
            }
            budget["objective"] = sessionGoal.Text.Trim();
            // Criteria get ids by position (criterion-1, criterion-2, …), and each one has a
            // manual check.
            budget["acceptanceCriteria"] = criteria.Select((description, i) => new Dictionary<string, object> { { "id", "criterion-" + (i + 1) }, { "description", description }, { "check", new Dictionary<string, object> { { "type", "manual" } } } }).ToArray();
        }
        // This check comes after validation, so sample mode still reports invalid input.
        if (fixture != null) {
            sessionMessage.Text = Localize("Sample request validated. No session was enrolled or resumed.", "サンプル入力を確認しました。会話の登録・再開は行いません。");
            return;
        }
        sessionMessage.Text = Localize("Validating the selected conversation…", "選択した会話を検証中…");
        // The objective and acceptanceCriteria keys are in the payload only in managed mode; in
        // other modes only the budget fields are sent.
        Send("session_enroll", sessionManualSubmit, false, budget);
    }
    /// <summary>
    /// The identity is provider and session joined by "|". It matches runs to sessions and restores
    /// the selection after a rebuild.
    /// </summary>
    private string DeliveryIdentity(Dictionary<string, object> run) { return S(run, "provider") + "|" + S(run, "session"); }
    private void RenderDeliveryRuns(object[] runs) {
        SaveEnrollmentDraft();
        // Kept before the list is rebuilt so the same conversation can be selected again
        // afterwards.
        var previousIdentity = selectedDeliveryIdentity;
        sessionCandidates = Rows(Get(Obj(Get(status, "sessionSupervision")), "sessions"));
        // deliveryRuns lines up index for index with sessionCandidates. A session with no run gets
        // a placeholder with no state, which SessionGroup puts in group 2.
        deliveryRuns = sessionCandidates.Select(item => {
            var session = Obj(item);
            // If several runs share one identity, the first one wins.
            var matchingRun = runs.Select(Obj).FirstOrDefault(run => DeliveryIdentity(run) == DeliveryIdentity(session));
            return matchingRun ?? new Dictionary<string, object> { { "provider", S(session, "provider") }, { "session", S(session, "session") }, { "objective", SessionName(session) } };
        }).ToArray();
        var query = (Find<TextBox>("SessionSearch").Text ?? "").Trim();
        // The signature joins the search text and every per-session field that changes a row. When
        // it is unchanged, the list items are left as they are.
        var signature = query + "|" + json.Serialize(sessionCandidates.Select((item, i) => {
            var session = Obj(item); var run = Obj(deliveryRuns[i]);
            return new[] { DeliveryIdentity(session), SessionName(session), SessionModeLabel(session), S(session, "availability"), S(session, "autoContinue"), S(session, "isRunning"), json.Serialize(Get(session, "providerGoal")), json.Serialize(Get(session, "analysis")), S(run, "state"), S(run, "phase"), S(Obj(Get(run, "pendingApproval")), "id"), S(Obj(Get(run, "approvedAction")), "id") };
        }).ToArray());
        if (signature != deliveryListSignature) {
            deliveryListSignature = signature;
            // Set for the whole rebuild and cleared again once the selection has been restored.
            refreshingDelivery = true;
            deliveryPicker.Items.Clear();
            // The filter is a case-insensitive substring match (current culture) over name,
            // provider label, session id and cwd; an empty query keeps everything. Rows sort by
            // list group (-1 auto-continue, 0 needs you, 1 supervising, 2 available, 3 results),
            // then by original order.
            displayedSessionIndexes = Enumerable.Range(0, sessionCandidates.Length)
                .Where(i => { var session = Obj(sessionCandidates[i]); return query == "" || (SessionName(session) + " " + ProviderLabel(S(session, "provider")) + " " + S(session, "session") + " " + S(session, "cwd")).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0; })
                .OrderBy(i => SessionListGroup(i)).ThenBy(i => i).ToList();
            // Groups are never below -1, so this sentinel makes the first displayed row always
            // start with a header.
            int shownGroup = Int32.MinValue;
            foreach (var i in displayedSessionIndexes) {
                // The row's colour and status come from the run's own group. An auto-continue
                // session listed under -1 can therefore still show attention styling.
                var group = SessionGroup(Obj(deliveryRuns[i]));
                var listGroup = SessionListGroup(i);
                if (listGroup != shownGroup) {
                    // Only the auto-continue and "needs you" headers show a count, for example
                    // "Needs you · 3".
                    var header = new TextBlock { Text = SessionGroupLabel(listGroup) + (listGroup <= 0 ? " · " + displayedSessionIndexes.Count(index => SessionListGroup(index) == listGroup) : ""), FontSize = Typography.Metadata, Margin = new Thickness(8, 8, 0, 0) };
                    header.SetResourceReference(TextBlock.ForegroundProperty, listGroup == 0 ? "AttentionInk" : "Muted");
                    // The header is disabled, unfocusable and not hit-testable, so it can never be
                    // selected.
                    deliveryPicker.Items.Add(new ListBoxItem {
                        Content = header,
                        IsEnabled = false,
                        Focusable = false,
                        IsHitTestVisible = false,
                        MinHeight = 32,
                        Padding = new Thickness(0)
                    });
                    shownGroup = listGroup;
                }
                var session = Obj(sessionCandidates[i]); var title = SessionName(session);
                var run = Obj(deliveryRuns[i]);
                var runState = S(run, "state");
                var content = new StackPanel();
                content.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Medium, FontSize = Typography.Control, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = title });
                var approval = Obj(Get(run, "pendingApproval"));
                // An approval counts only if it has an id and denied is not a true bool. A missing
                // or non-bool denied value counts as not denied.
                var hasApproval = S(approval, "id") != "" && !(Get(approval, "denied") is bool && (bool)Get(approval, "denied"));
                var approvedHandoff = ApprovedHandoffStatus(run);
                // Status text is chosen in this order: running, waiting for a dependency, handoff
                // text, then for group 0 clarification, approval, verification or a general note.
                // Otherwise it is active or paused, and finally the mode label.
                var statusText = SessionTurnRunning(session) ? Localize("Running", "実行中") : DependencyWaiting(run) ? Localize("Waiting for dependency", "依存条件待ち")
                    : approvedHandoff != "" ? approvedHandoff : group == 0 ? S(run, "phase") == "needs_clarification" ? Localize("Answer needed", "回答待ち")
                    : hasApproval ? Localize("Approval needed", "承認待ち") : runState == "verification_pending" ? Localize("Verification needed", "検証待ち")
                    : Localize("Needs attention", "確認が必要") : runState == "active" ? Localize("In progress", "進行中") : runState == "paused" ? Localize("Paused", "一時停止中")
                    : SessionModeLabel(session);
                var metadataRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                var marker = new TextBlock { Text = "●", FontSize = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                // The dot is attention-coloured for group 0, success-coloured for group 1 and
                // muted for all others.
                marker.SetResourceReference(TextBlock.ForegroundProperty, group == 0 ? "AttentionInk" : group == 1 ? "SuccessInk" : "Muted");
                metadataRow.Children.Add(marker);
                var metadata = new TextBlock { Text = ProviderLabel(S(session, "provider")) + " · " + statusText, FontSize = Typography.Metadata, TextTrimming = TextTrimming.CharacterEllipsis };
                metadata.SetResourceReference(TextBlock.ForegroundProperty, group == 0 ? "AttentionInk" : "Muted");
                metadataRow.Children.Add(metadata);
                content.Children.Add(metadataRow);
                // Tag holds the index into sessionCandidates and deliveryRuns, not the list
                // position, because headers and filtering shift positions.
                var item = new ListBoxItem { Content = content, Tag = i };
                if (group == 0) {
                    item.SetResourceReference(Control.BackgroundProperty, "AttentionBackground");
                    // Replaces the item-level "Selection" brush, so a selected attention row keeps
                    // the attention background.
                    item.Resources["Selection"] = ResourceBrush("AttentionBackground");
                }
                // Screen readers get the title and status together as the item's name.
                System.Windows.Automation.AutomationProperties.SetName(item, title + ", " + statusText);
                deliveryPicker.Items.Add(item);
            }
            // If the previous conversation was filtered out or has gone, the first displayed row
            // is selected. If nothing is displayed, no selection is made.
            var selectedPosition = displayedSessionIndexes.FindIndex(i => DeliveryIdentity(Obj(deliveryRuns[i])) == previousIdentity);
            if (displayedSessionIndexes.Count > 0) SelectSessionIndex(selectedPosition >= 0 ? displayedSessionIndexes[selectedPosition] : displayedSessionIndexes[0]);
            refreshingDelivery = false;
        }
        // The count covers all candidates, not just the filtered rows.
        deliveryCount.Text = Localize("Local conversations · ", "ローカル会話 · ") + sessionCandidates.Length;
        // Shown only when the search hides every existing conversation.
        if (sessionCandidates.Length > 0 && displayedSessionIndexes.Count == 0) deliveryInfo.Text = Localize("No matching conversations. Clear the search to see all local sessions.", "一致する会話はありません。検索を消すとすべてのローカル会話を表示します。");
        deliveryHomeEmpty.Visibility = displayedSessionIndexes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Both panels are collapsed on every render, and RenderSelectedDeliveryRun then decides
        // what the selection shows.
        sessionEnrollment.Visibility = Visibility.Collapsed;
        deliveryOverview.Visibility = Visibility.Collapsed;
        RenderSelectedDeliveryRun();
    }
    /// <summary>
    /// Auto-continue sessions go into group -1, ahead of all others, whatever their run state.
    /// </summary>
    private int SessionListGroup(int index) { return SessionAutoContinue(Obj(sessionCandidates[index])) ? -1 : SessionGroup(Obj(deliveryRuns[index])); }
    private int SessionGroup(Dictionary<string, object> run) {
        var runState = S(run, "state");
        // Finished states are checked first, so a completed run with a pending approval still
        // counts as a result.
        if (new[] { "reported_done", "completed", "stopped" }.Contains(runState)) return 3;
        // An approved Codex handoff goes to group 0 before the recovery exception on the next line
        // is tried.
        if (ApprovedHandoffStatus(run) != "") return 0;
        // A recovery_required run of the codex_app_server capability that can pause counts as
        // supervised. Any other recovery_required run falls to group 0 on the next line.
        if (runState == "recovery_required" && S(run, "capability") == "codex_app_server" && Get(run, "canPause") is bool && (bool)Get(run, "canPause")) return 1;
        if (new[] { "blocked", "verification_pending", "recovery_required", "failed", "budget_exhausted" }.Contains(runState) || S(run, "phase") == "needs_clarification" || S(Obj(Get(run, "pendingApproval")), "id") != "") return 0;
        // A run in monitor binding with no other deciding state is also supervised.
        if (new[] { "active", "auto_resuming", "paused" }.Contains(runState) || S(Obj(Get(run, "binding")), "mode") == "monitor") return 1;
        return 2;
    }
    private string ApprovedHandoffStatus(Dictionary<string, object> run) {
        var approval = Obj(Get(run, "approvedAction"));
        // Applies only to Codex runs whose approved action has an id and is of kind external,
        // destructive or scope_change.
        if (S(run, "provider") != "codex" || S(approval, "id") == "" || !new[] { "external", "destructive", "scope_change" }.Contains(S(Obj(Get(approval, "action")), "kind"))) return "";
        if (S(run, "state") == "recovery_required") return Localize("Handoff needed", "引き継ぎが必要");
        if (S(run, "state") == "active") return Localize("Awaiting result", "結果待ち");
        // Any state other than recovery_required or active gives no handoff text.
        return "";
    }
    /// <summary>
    /// The default branch covers group 3 and any other value.
    /// </summary>
    private string SessionGroupLabel(int group) { switch (group) { case -1: return Localize("Auto-continue", "自動継続"); case 0: return Localize("Needs you", "要確認"); case 1: return Localize("Supervising", "管理中"); case 2: return Localize("Available", "利用可能"); default: return Localize("Results", "結果"); } }
    /// <summary>
    /// Providers other than codex and claude get the generic localized word.
    /// </summary>
    private string ProviderLabel(string provider) { return provider == "codex" ? "Codex" : provider == "claude" ? "Claude Code" : Localize("Provider", "プロバイダー"); }
    private string DeliveryStateLabel(string value) {
        switch (value) {
            case "active": return Localize("In progress", "進行中");
            case "auto_resuming": return Localize("Continuing", "継続中");
            case "blocked": return Localize("Needs a decision", "判断が必要");
            case "verification_pending": return Localize("Ready for verification", "検証待ち");
            case "recovery_required": return Localize("Recovery pending", "復旧待ち");
            case "paused": return Localize("Paused", "一時停止中");
            case "completed": return Localize("Completed", "完了");
            case "failed": return Localize("Needs attention", "確認が必要");
            case "reported_done": return Localize("Reported complete · provider report", "完了報告 · 提供元の報告");
            case "budget_exhausted": return Localize("Budget reached", "上限に到達");
            case "stopped": return Localize("Stopped", "停止");
            default: return Localize("Status unavailable", "状態不明");
        }
    }
    private string DeliveryTimeLabel(string raw) {
        double milliseconds;
        // A numeric value is read as milliseconds since the Unix epoch. The upper bound is the
        // first millisecond of year 10000, which keeps AddMilliseconds inside DateTime's range.
        // "g" gives short date and time in the current culture.
        if (Double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out milliseconds) && milliseconds > 0 && milliseconds < 253402300800000)
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds).ToLocalTime().ToString("g");
        DateTime value;
        // Text that is not numeric is parsed as a date, adjusted to UTC and then shown in local
        // time. Anything unparseable yields "".
        return DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out value) ? value.ToLocalTime().ToString("g") : "";
    }
    private string ProviderGoalTimeLabel(string raw) {
        double seconds;
        // Seconds are turned into a milliseconds string for DeliveryTimeLabel; for example, "1.5"
        // becomes "1500". The bound is one second below year 10000.
        return Double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out seconds) && seconds > 0 && seconds < 253402300799
            ? DeliveryTimeLabel((seconds * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture)) : "";
    }
    private string ProviderGoalStatusLabel(string value) {
        switch (value) { case "active": return Localize("Active", "進行中"); case "paused": return Localize("Paused", "一時停止"); case "blocked": return Localize("Blocked", "ブロック中"); case "usageLimited": return Localize("Usage limit reached", "使用量の上限に到達"); case "budgetLimited": return Localize("Budget limit reached", "予算の上限に到達"); case "complete": return Localize("Complete", "完了"); default: return Localize("Status unavailable", "状態不明"); }
    }
    private string DeliveryEvidenceLabel(string value) {
        switch (value) {
            case "file_exists": return Localize("File found", "ファイルを確認");
            case "file_contains": return Localize("File content checked", "ファイル内容を確認");
            // "user" and "user_attestation" share one label. Unknown kinds return "".
            case "user":
            case "user_attestation": return Localize("Verified by user", "ユーザーが検証");
            default: return "";
        }
    }
    private string RenderUnderstandingSummary(Dictionary<string, object> understanding, string currentStep) {
        // Each list is capped at four entries. Done and remaining items drop blanks before the
        // cap, but sources with empty snippets are skipped after it, so fewer than four sources
        // may appear.
        var sources = Rows(Get(understanding, "basis")).Select(Obj).Take(4).ToArray();
        var completed = Rows(Get(understanding, "done")).Select(value => Convert.ToString(value)).Where(value => !String.IsNullOrWhiteSpace(value)).Take(4).ToArray();
        var remaining = Rows(Get(understanding, "remaining")).Select(value => Convert.ToString(value)).Where(value => !String.IsNullOrWhiteSpace(value)).Take(4).ToArray();
        // A non-empty current step takes precedence over the understanding's own next-action
        // summary.
        var next = currentStep != "" ? currentStep : S(Obj(Get(understanding, "nextAction")), "summary");
        // Visibility ignores the next step: the summary shows only when there is an objective or
        // at least one listed item.
        var isVisible = S(understanding, "objective") != "" || sources.Length > 0 || completed.Length > 0 || remaining.Length > 0;

        Find<StackPanel>("DeliveryUnderstandingSummary").Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        Find<TextBlock>("DeliveryInferredGoal").Text = S(understanding, "objective");
        var sourcePanel = Find<StackPanel>("DeliveryUnderstandingSources");
        sourcePanel.Children.Clear();
        foreach (var source in sources) {
            var text = S(source, "snippet");
            if (text == "") continue;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var kind = S(source, "source");
            // Unknown source kinds are shown as their raw code.
            var label = new TextBlock { Text = kind == "user" ? Localize("Your request", "あなたの依頼") : kind == "tool" ? Localize("Observed result", "観測結果") : kind, FontSize = Typography.Metadata };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            row.Children.Add(label);
            var value = new TextBlock { Text = text, FontSize = Typography.Control, TextWrapping = TextWrapping.Wrap };
            value.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            sourcePanel.Children.Add(row);
        }

        // The done/remaining grid is hidden when both lists are empty.
        Find<Grid>("DeliveryUnderstandingWorkGrid").Visibility = completed.Length + remaining.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var section in new[] { new { Name = "DeliveryDoneItems", Values = completed }, new { Name = "DeliveryRemainingItems", Values = remaining } }) {
            var panel = Find<StackPanel>(section.Name);
            panel.Children.Clear();
            foreach (var value in section.Values) {
                var item = new TextBlock { Text = "• " + value, FontSize = Typography.Control, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
                item.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                panel.Children.Add(item);
            }
        }
        Find<TextBlock>("DeliveryUnderstandingNext").Text = next;
        Find<Grid>("DeliveryUnderstandingNextRow").Visibility = next == "" ? Visibility.Collapsed : Visibility.Visible;
        // The next-step row is filled in either way, but the next step is returned only when the
        // summary itself is visible; otherwise the method returns "".
        return isVisible ? next : "";
    }
}
