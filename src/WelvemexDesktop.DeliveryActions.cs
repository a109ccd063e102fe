/*
 * Builds the modal dialog, the detail panels and the button handlers for the selected delivery run
 * or session. The dialog either links, unlinks or reloads an Action, or records a deadline
 * decision; the detail panels show plan, activity and evidence; the handlers answer questions,
 * change autonomy policy, approve, stop, resume and verify. Each handler reads the selected row as
 * nested string-keyed dictionaries, builds a field dictionary from DeliveryFields or
 * SessionFields, and passes it to Send with a command name. While fixture is non-null, submissions
 * stop before Send and show a preview message instead. The dialog's state lives in actionDialog,
 * actionDialogBusy, actionDialogControls and actionDialogEnabled, which SetActionDialogBusy and
 * the dialog's Closed handler keep consistent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using DrawingColor = System.Drawing.Color;
using DrawingIcon = System.Drawing.Icon;
using DrawingImage = System.Drawing.Image;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSystemIcons = System.Drawing.SystemIcons;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfImage = System.Windows.Controls.Image;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.Panel;
using WpfScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using WpfSeparator = System.Windows.Controls.Separator;
using WpfSlider = System.Windows.Controls.Slider;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfPoint = System.Windows.Point;

internal partial class WelvemexDesktop : Window {
    /// <summary>
    /// Request fields for every action-dialog command: the session fields, plus taskId and three
    /// expected revisions taken from the row's actionAssociation and its binding. The revisions are
    /// copied as the stored objects, so they are null when absent, while taskId goes through S and
    /// stays a string.
    /// </summary>
    Dictionary<string, object> ActionFields(Dictionary<string, object> row) {
        Dictionary<string, object> association = Obj(Get(row, "actionAssociation"));
        Dictionary<string, object> binding = Obj(Get(association, "binding"));
        var f = SessionFields(row); f["taskId"] = S(row, "taskId");
        f["expectedBindingRevision"] = Get(binding, "revision");
        f["expectedContextRevision"] = Get(association, "contextRevision");
        f["expectedCandidateRevision"] = Get(association, "candidateRevision");
        return f;
    }
    /// <summary>
    /// IsEnabled is snapshotted only on the change into busy, so a second busy=true call can't
    /// overwrite the snapshot with all-false values. Controls disabled for their own reasons, such
    /// as Unlink with no linked action, come back disabled when busy ends.
    /// </summary>
    void SetActionDialogBusy(bool busy) {
        if (busy && !actionDialogBusy) {
            actionDialogEnabled.Clear();
            foreach (var c in actionDialogControls) actionDialogEnabled[c] = c.IsEnabled;
        }
        actionDialogBusy = busy;
        // A control missing from the snapshot counts as enabled once busy clears.
        foreach (var c in actionDialogControls) c.IsEnabled = !busy && (!actionDialogEnabled.ContainsKey(c) || actionDialogEnabled[c]);
        // These two main-window controls aren't in the snapshot, so busy=false always re-enables
        // them.
        actionAssociationChange.IsEnabled = actionDeadlineReview.IsEnabled = !busy;
    }
    /// <summary>
    /// Guards run in order: already busy or no dialog, then a changed selection, then the
    /// canCorrect permission, then fixture preview. Only after all four pass does it mark busy and
    /// send.
    /// </summary>
    void SubmitActionDialog(string command, Dictionary<string, object> fields) {
        if (actionDialogBusy || actionDialog == null) return;
        // The identity captured when the dialog opened must still match the current selection.
        // Otherwise the fields built from the old row would be sent while another conversation is
        // selected.
        if (actionDialogIdentity != DeliveryIdentity(actionSelection)) {
            actionDialogMessage.Text = Localize("The selected conversation changed. Close and try again.", "選択した会話が変わりました。閉じて再試行してください。"); return;
        }
        // Reload and deadline decisions skip the permission check. Every other command needs
        // canCorrect to be a bool equal to true, so a missing or non-bool value blocks the save.
        if (command != "session_action_refresh" && command != "session_deadline_decide" && fixture == null) {
            var association = Obj(Get(actionSelection, "actionAssociation"));
            if (!(Get(association, "canCorrect") is bool) || !(bool)Get(association, "canCorrect")) {
                actionDialogMessage.Text = Localize("Sign in or reconnect, then reload before saving.", "ログインまたは再接続し、再読み込みしてください。"); return;
            }
        }
        if (fixture != null) { actionDialogMessage.Text = Localize("Preview only. Nothing was sent.", "プレビューです。操作は送信されません。"); return; }
        // Busy is set before Send, so further clicks return at the first guard until busy is
        // released.
        SetActionDialogBusy(true); actionDialogMessage.Text = Localize("Saving…", "保存中…");
        actionDialogRequest = Send(command, null, false, fields);
        // After 25 seconds the tick only replaces the message, and only if the dialog is still
        // busy. It stops itself and never clears busy.
        var timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
        timeout.Tick += delegate { timeout.Stop(); if (actionDialogBusy) actionDialogMessage.Text = Localize("Still waiting for confirmation. Reconnect if the service is unavailable.", "応答を待機中です。接続できない場合は再接続してください。"); };
        timeout.Start();
        // An empty request id, or a missing or exited host, is treated as nothing sent, so busy is
        // released at once. The timer above is already running, but its tick changes nothing while
        // busy stays false.
        if (actionDialogRequest == "" || host == null || host.HasExited) { actionDialogRequest = ""; SetActionDialogBusy(false); actionDialogMessage.Text = Localize("Reconnect and try again.", "再接続して再試行してください。"); }
    }
    /// <summary>
    /// Builds and shows the dialog for the current selection. deadlineReview decides the title, the
    /// source of the picker options, the extra review text and the Save command.
    /// </summary>
    void ShowActionDialog(bool deadlineReview) {
        // Only one dialog at a time. The Closed handler resets actionDialog to null so a later
        // call can open another.
        if (actionDialog != null || actionSelection.Count == 0) return;
        var row = actionSelection; var association = Obj(Get(row, "actionAssociation")); var binding = Obj(Get(association, "binding"));
        // The identity captured here is what SubmitActionDialog compares against the selection at
        // save time.
        actionDialogIdentity = DeliveryIdentity(row); actionDialogControls.Clear(); actionDialogEnabled.Clear();
        actionDialog = new Window { Owner = this, Title = deadlineReview ? Localize("Review deadline", "期限を確認") : Localize("Linked Action", "関連する Action"), Width = 520, Height = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = ResourceBrush("Background"), Foreground = ResourceBrush("Ink"), FontFamily = FontFamily, FontSize = Typography.Control };
        var root = new StackPanel { Margin = new Thickness(24) };
        actionDialog.Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        actionDialogMessage = SettingText(root); actionDialogMessage.Text = actionAssociationLabel.Text;
        var picker = new ComboBox { Margin = new Thickness(0, 16, 0, 16), MinHeight = 48 }; AutomationProperties.SetName(picker, deadlineReview ? Localize("Deadline decision", "期限の判断") : Localize("Action to link", "関連する Action")); root.Children.Add(picker); actionDialogControls.Add(picker);
        // Deadline mode reads actionDeadline.options; link mode reads
        // actionAssociation.candidates. Each entry's title becomes the item text and its id goes
        // into Tag.
        var options = Rows(Get(deadlineReview ? Obj(Get(row, "actionDeadline")) : association, deadlineReview ? "options" : "candidates"));
        foreach (var raw in options) {
            var item = Obj(raw); picker.Items.Add(new ComboBoxItem { Content = S(item, "title"), Tag = S(item, "id") });
            // In deadline mode each option is also listed below the picker as "title —
            // description".
            if (deadlineReview) SettingText(root).Text = S(item, "title") + " — " + S(item, "description");
        }
        // Preselects the item whose Tag equals the saved decision's choice. With no match the
        // picker stays empty and Save asks for a choice.
        if (deadlineReview) { string selected = S(Obj(Get(Obj(Get(row, "actionDeadline")), "decision")), "choice"); foreach (ComboBoxItem candidate in picker.Items.OfType<ComboBoxItem>()) if (Convert.ToString(candidate.Tag) == selected) picker.SelectedItem = candidate; }
        if (options.Length == 0) SettingText(root).Text = Localize("No Actions available. Sign in or reload to try again.", "Action がありません。ログインまたは再読み込みしてください。");
        if (deadlineReview) {
            var review = Obj(Get(row, "actionDeadline"));
            foreach (var key in new[] { "remainingWork", "blocker" }) {
                // remainingWork and blocker may be either one string or a list. A list is joined
                // one entry per line, and an empty result adds no text.
                string text = Get(review, key) is string ? S(review, key) : string.Join("\n", Rows(Get(review, key)).Select(x => Convert.ToString(x)));
                if (text != "") SettingText(root).Text = text;
            }
            var recommendation = Obj(Get(review, "recommendation")); if (S(recommendation, "rationale") != "") SettingText(root).Text = Localize("Recommended: ", "おすすめ: ") + S(recommendation, "rationale");
            SettingText(root).Text = Localize("This saves your decision locally. The Action deadline stays unchanged.", "判断をローカルに保存します。Action の期限は変更されません。");
        }
        // The request id changes whenever the picker selection changes. Saving the same choice
        // again reuses the id, while a different choice sends a fresh one; only deadline mode
        // sends it.
        string deadlineRequestIdentity = Guid.NewGuid().ToString("N"); picker.SelectionChanged += delegate { deadlineRequestIdentity = Guid.NewGuid().ToString("N"); };
        var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) }; root.Children.Add(actions);
        var save = ActionButton(deadlineReview ? Localize("Save decision", "判断を保存") : Localize("Save", "保存"), delegate {
            // Choice reads the selected item; an empty result stops the save with a prompt.
            string choice = Choice(picker); if (choice == "") { actionDialogMessage.Text = Localize("Choose an option first.", "候補を選択してください。"); return; }
            Dictionary<string, object> fields = ActionFields(row);
            if (deadlineReview) {
                // A deadline decision sends the review's actionId, the reminder key and revision,
                // and the expected action, binding and decision revisions. Its binding revision
                // overrides the one ActionFields took from the association.
                var review = Obj(Get(row, "actionDeadline")); var reminder = Obj(Get(review, "reminder"));
                fields["actionId"] = S(review, "actionId"); fields["reminderKey"] = S(reminder, "key");
                fields["reminderRevision"] = Get(reminder, "revision"); fields["expectedActionRevision"] = Get(review, "actionRevision");
                fields["expectedBindingRevision"] = Get(review, "bindingRevision"); fields["requestId"] = deadlineRequestIdentity; fields["choice"] = choice;
                fields["expectedDecisionRevision"] = Get(Obj(Get(review, "decision")), "revision");
            } else { fields["actionId"] = choice; fields["expectedActionRevision"] = Get(options.Select(Obj).First(x => S(x, "id") == choice), "revision"); }
            SubmitActionDialog(deadlineReview ? "session_deadline_decide" : "session_action_select", fields);
        }); actions.Children.Add(save); actionDialogControls.Add(save);
        if (!deadlineReview) {
            // Unlink starts enabled only when the binding holds a non-null action. Because of the
            // busy snapshot, it stays disabled after any request finishes.
            var unlink = ActionButton(Localize("Unlink", "関連を解除"), delegate { SubmitActionDialog("session_action_unlink", ActionFields(row)); }); unlink.IsEnabled = Get(binding, "action") != null; actions.Children.Add(unlink); actionDialogControls.Add(unlink);
            var refresh = ActionButton(Localize("Reload", "再読み込み"), delegate { SubmitActionDialog("session_action_refresh", ActionFields(row)); }); actions.Children.Add(refresh); actionDialogControls.Add(refresh);
        }
        // Cancel does nothing while a request is in flight. IsCancel also triggers it with the
        // Escape key.
        var cancel = ActionButton(Localize("Cancel", "キャンセル"), delegate { if (!actionDialogBusy) actionDialog.Close(); }); cancel.IsCancel = true; actions.Children.Add(cancel); actionDialogControls.Add(cancel);
        // In link mode, without canCorrect, every button except Cancel and Reload is disabled,
        // with Reload found by its caption. The next busy snapshot records these disabled states,
        // so they persist after a Reload request completes.
        if (!deadlineReview && (!(Get(association, "canCorrect") is bool) || !(bool)Get(association, "canCorrect"))) { save.IsEnabled = false; foreach (var button in actionDialogControls.OfType<Button>()) if (button != cancel && button.Content.ToString() != Localize("Reload", "再読み込み")) button.IsEnabled = false; actionDialogMessage.Text = actionAssociationLabel.Text + Localize(" · Sign in or reconnect to make changes.", " · 変更するにはログインまたは再接続してください。"); }
        // Cancelling Closing while busy also blocks the window's own close button, not just
        // Cancel.
        actionDialog.Closing += delegate (object sender, System.ComponentModel.CancelEventArgs e) { if (actionDialogBusy) e.Cancel = true; };
        // Clears the shared dialog state so the next ShowActionDialog starts with empty control
        // lists and no stored identity.
        actionDialog.Closed += delegate { actionDialog = null; actionDialogControls.Clear(); actionDialogIdentity = ""; };
        actionDialog.ShowDialog();
    }

    /// <summary>
    /// Clears and refills the plan, activity and evidence panels on every call. The caller supplies
    /// criteria, verification, approval and the verified and total counts; nothing here changes the
    /// run.
    /// </summary>
    void RenderDeliveryDetails(Dictionary<string, object> run, Dictionary<string, object>[] criteria, Dictionary<string, object> verification, Dictionary<string, object> approval, int verified, int total) {
        deliveryPlan.Children.Clear(); deliveryActivity.Children.Clear(); deliveryEvidence.Children.Clear();
        var plan = Obj(Get(run, "plan")); var decision = Obj(Get(run, "decision")); var escalation = Obj(Get(run, "escalation"));
        // Shows the autonomy policy when present. A managed run without one gets an explanation
        // instead, and any other run shows nothing.
        if (S(run, "autonomyPolicy") != "") DetailPair(deliveryPlan, Localize("Autonomy", "自律性"), HumanLabel(S(run, "autonomyPolicy")));
        else if (Get(run, "managed") is bool && (bool)Get(run, "managed")) DetailParagraph(deliveryPlan, Localize("This task has no assessed plan, so its autonomy policy cannot be changed.", "このタスクには評価済みプランがないため、自律性を変更できません。"));
        if (S(plan, "diagnosis") != "") { DetailHeading(deliveryPlan, Localize("Diagnosis", "診断")); DetailParagraph(deliveryPlan, S(plan, "diagnosis")); }
        DetailOptions(deliveryPlan, Rows(Get(plan, "alternatives")), S(plan, "selectedOptionId"), Localize("Considered options", "検討した選択肢"));
        var recommendation = Obj(Get(plan, "recommendation")); if (S(recommendation, "reason") != "") { DetailHeading(deliveryPlan, Localize("Recommendation", "推奨")); DetailPair(deliveryPlan, Localize("Option", "案"), S(recommendation, "optionId")); DetailParagraph(deliveryPlan, S(recommendation, "reason")); }
        if (S(decision, "outcome") != "") { DetailHeading(deliveryPlan, Localize("Current decision", "現在の判断")); DetailPair(deliveryPlan, Localize("Outcome", "結果"), HumanLabel(S(decision, "outcome"))); DetailPair(deliveryPlan, Localize("Option", "案"), S(decision, "selectedOptionId")); DetailPair(deliveryPlan, Localize("Action", "操作"), DeliveryActionText(Get(decision, "action"))); DetailPair(deliveryPlan, Localize("Reason", "理由"), S(decision, "reason")); DetailAssessment(deliveryPlan, Get(decision, "assessment")); DetailPair(deliveryPlan, Localize("Verification", "確認方法"), S(decision, "expectedVerification")); DetailPair(deliveryPlan, Localize("Rollback", "戻す方法"), S(decision, "rollback")); }
        if (S(approval, "scope") != "") { DetailHeading(deliveryPlan, Localize("Approval request", "承認依頼")); DetailPair(deliveryPlan, Localize("Summary", "概要"), S(approval, "summary")); DetailPair(deliveryPlan, Localize("Exact scope", "対象範囲"), S(approval, "scope")); }
        // Any key in escalation shows its cause, question, options and recommendation. The plan's
        // own userQuestion is shown only when there is no escalation.
        if (escalation.Count > 0) { DetailHeading(deliveryPlan, Localize("Escalation", "エスカレーション")); DetailPair(deliveryPlan, Localize("Cause", "原因"), S(escalation, "cause")); DetailPair(deliveryPlan, Localize("Remaining", "残りの作業"), S(escalation, "remainingWork")); DetailPair(deliveryPlan, Localize("Question", "確認事項"), S(escalation, "userQuestion")); DetailOptions(deliveryPlan, Rows(Get(escalation, "options")), "", Localize("Available options", "選べる対応")); var escalationRecommendation = Obj(Get(escalation, "recommendation")); if (S(escalationRecommendation, "reason") != "") { DetailHeading(deliveryPlan, Localize("Escalation recommendation", "推奨する対応")); DetailPair(deliveryPlan, Localize("Option", "案"), S(escalationRecommendation, "optionId")); DetailParagraph(deliveryPlan, S(escalationRecommendation, "reason")); } }
        else DetailPair(deliveryPlan, Localize("Question", "確認事項"), S(plan, "userQuestion"));
        // Continuations appear only when maxContinuations is set, as "continuations / max", for
        // example "2 / 5".
        DetailHeading(deliveryActivity, Localize("Current status", "現在の状態")); DetailPair(deliveryActivity, Localize("State", "状態"), DeliveryStateLabel(S(run, "state"))); DetailPair(deliveryActivity, Localize("Reason", "理由"), S(run, "reason")); DetailPair(deliveryActivity, Localize("Next step", "次の手順"), S(run, "nextStep")); DetailPair(deliveryActivity, Localize("Remaining", "残りの作業"), S(run, "remainingWork")); if (S(run, "maxContinuations") != "") DetailPair(deliveryActivity, Localize("Continuations", "継続回数"), S(run, "continuations") + " / " + S(run, "maxContinuations")); DetailPair(deliveryActivity, Localize("Deadline", "期限"), DeliveryTimeLabel(S(run, "deadline")));
        // A recovery_required run for this one provider, with live_hook or manual_recovery
        // capability, gets the cannot-reattach text. Other manual_recovery runs are told to resume
        // in the original conversation.
        if (S(run, "state") == "recovery_required" && S(run, "provider") == "claude" && new[] { "live_hook", "manual_recovery" }.Contains(S(run, "capability"))) DetailParagraph(deliveryActivity, Localize("The original Claude process ended and cannot be reattached. Stop supervision, then choose a new supported conversation.", "元の Claude プロセスは終了し、再接続できません。管理を停止し、新しい対応会話を選んでください。"));
        else if (S(run, "capability") == "manual_recovery") DetailParagraph(deliveryActivity, Localize("This session supports manual recovery only. Resume in the original conversation.", "このセッションは手動復旧のみ対応しています。元の会話で再開してください。"));
        var history = Rows(Get(run, "decisionHistory"));
        // Shows only the last three decisions. With 5 entries, Skip(2) shows entries 3 to 5; with
        // 2 entries, Math.Max keeps the skip at 0.
        if (history.Length > 0) { DetailHeading(deliveryActivity, Localize("Recent decisions", "最近の判断")); foreach (var raw in history.Skip(Math.Max(0, history.Length - 3))) { var entry = Obj(raw); DetailActivityEntry(deliveryActivity, HumanLabel(S(entry, "outcome")), DeliveryActionText(Get(entry, "action")), "", S(entry, "reason")); } }
        // The escalation's tried and results lists each get a heading when non-empty, and the
        // section label doubles as each entry's title.
        foreach (var source in new[] { new[] { "tried", Localize("Tried", "試したこと") }, new[] { "results", Localize("Results", "結果") } }) { var rows = Rows(Get(escalation, source[0])); if (rows.Length != 0) { DetailHeading(deliveryActivity, source[1]); foreach (var raw in rows) { var row = Obj(raw); DetailActivityEntry(deliveryActivity, source[1], DeliveryActionText(Get(row, "action")), S(row, "result"), S(row, "reason")); } } }
        DetailHeading(deliveryEvidence, Localize("Acceptance checks", "成功条件")); if (S(run, "state") == "reported_done") DetailParagraph(deliveryEvidence, Localize("Provider reported completion. This is not independent verification.", "プロバイダーが完了を報告しました。独立した検証はまだありません。"));
        if (criteria.Length == 0) DetailParagraph(deliveryEvidence, Localize("No acceptance checks shown.", "成功条件は表示されていません。"));
        var results = Obj(Get(verification, "results"));
        // A criterion counts as verified when verification.results holds a non-empty object under
        // its id; its contents are not checked. The source label falls back to HumanLabel when
        // DeliveryEvidenceLabel returns empty, and exactPath wins over path.
        foreach (var criterion in criteria) { var item = Obj(Get(results, S(criterion, "id"))); bool satisfied = item.Count > 0; var block = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 8), Margin = new Thickness(0, 0, 0, 8) }; block.SetResourceReference(Border.BorderBrushProperty, "Line"); var checkStack = new StackPanel(); block.Child = checkStack; deliveryEvidence.Children.Add(block); DetailParagraph(checkStack, (satisfied ? "✓ " : "○ ") + S(criterion, "description")); DetailPair(checkStack, Localize("Status", "状態"), satisfied ? Localize("Verified", "検証済み") : Localize("Pending", "未検証")); string evidenceSource = DeliveryEvidenceLabel(S(item, "source")); if (evidenceSource == "" && S(item, "source") != "") evidenceSource = HumanLabel(S(item, "source")); DetailPair(checkStack, Localize("Source", "根拠"), evidenceSource); DetailPair(checkStack, Localize("Checked", "確認日時"), DeliveryTimeLabel(S(item, "checkedAt"))); DetailPair(checkStack, Localize("File", "ファイル"), S(item, "exactPath") != "" ? S(item, "exactPath") : S(item, "path")); DetailPair(checkStack, "SHA-256", S(item, "sha256")); }
        // Progress reads "verified / total". For example, 3/3 with state "succeeded" says
        // completion verified, 3/3 while running says criteria verified, and 2/3 says criteria
        // remain unverified.
        if (total > 0) DetailPair(deliveryEvidence, Localize("Progress", "進捗"), verified + " / " + total + (verified == total ? (new[] { "completed", "complete", "succeeded" }.Contains(S(run, "state")) ? Localize(" · completion verified", " · 完了を検証済み") : Localize(" · criteria verified", " · 成功条件を検証済み")) : Localize(" · criteria remain unverified", " · 未検証の条件あり")));
        else if (new[] { "completed", "complete", "succeeded" }.Contains(S(run, "state"))) DetailParagraph(deliveryEvidence, Localize("Completion verification: unverified", "完了の検証: 未確認"));
        var understanding = Obj(Get(run, "sessionUnderstanding")); var basis = Rows(Get(understanding, "basis"));
        // Lists at most the first six context sources.
        if (basis.Length > 0) { DetailHeading(deliveryEvidence, Localize("Context sources", "文脈の根拠")); foreach (var raw in basis.Take(6)) { var item = Obj(raw); DetailPair(deliveryEvidence, HumanLabel(S(item, "source")), S(item, "snippet")); } }
        // Runs last, so the placeholder appears only when nothing above added plan content.
        if (deliveryPlan.Children.Count == 0) DetailParagraph(deliveryPlan, Localize("No plan details are available yet.", "計画の詳細はまだありません。"));
    }
    /// <summary>
    /// Base fields shared by every delivery command, all read as strings.
    /// </summary>
    Dictionary<string, object> DeliveryFields(Dictionary<string, object> run) { return new Dictionary<string, object>{{"provider",S(run,"provider")},{"session",S(run,"session")},{"taskId",S(run,"taskId")}}; }
    /// <summary>
    /// A run waits on a dependency only when its state is blocked and dependencyWait has a
    /// non-empty id.
    /// </summary>
    bool DependencyWaiting(Dictionary<string, object> run){ return S(run,"state")=="blocked" && S(Obj(Get(run,"dependencyWait")),"id") != "";}
    /// <summary>
    /// Returns null whenever any precondition fails, and the caller then shows one generic prompt.
    /// A dependency wait takes priority over a clarification question.
    /// </summary>
    Dictionary<string, object> AnswerFields(Dictionary<string, object> run, string answer) {
        if (DependencyWaiting(run)) {
            // A dependency answer needs a taskId, canResolveDependency true, and a non-blank
            // answer of at most 1000 characters after trimming. The trimmed text is what gets
            // sent.
            if (S(run,"taskId")=="" || !(Get(run,"canResolveDependency") is bool) || !(bool)Get(run,"canResolveDependency") || String.IsNullOrWhiteSpace(answer) || answer.Trim().Length > 1000) return null;
            var dependency = DeliveryFields(run); dependency["waitId"] = S(Obj(Get(run,"dependencyWait")),"id"); dependency["answer"] = answer.Trim(); return dependency;
        }
        var question = Obj(Get(run, "understandingQuestion"));
        // A clarification answer needs phase needs_clarification, a taskId, a question id,
        // canAnswer true, and at most 2000 trimmed characters.
        if (S(run,"phase")!="needs_clarification" || S(run,"taskId")=="" || S(question,"id")=="" || !(Get(run,"canAnswer") is bool) || !(bool)Get(run,"canAnswer") || String.IsNullOrWhiteSpace(answer) || answer.Trim().Length > 2000) return null;
        var fields = DeliveryFields(run); fields["questionId"] = S(question,"id"); fields["answer"] = answer.Trim(); return fields;
    }
    void SubmitSessionAnswer() {
        // Returns without a message when the list selection is out of range.
        int index=SelectedSessionIndex(); if(index<0||index>=deliveryRuns.Length) return;
        var fields=AnswerFields(Obj(deliveryRuns[index]),deliveryAnswer.Text);
        if(fields==null){deliveryActionMessage.Text=Localize("Enter an answer to the current question, then refresh if the question changed.","現在の質問に回答してください。質問が変わっていたら更新してください。");return;}
        if(fixture!=null){deliveryActionMessage.Text=Localize("Sample answer reviewed. Nothing was sent to the conversation.","サンプル回答を確認しました。会話には送信していません。");return;}
        deliveryActionMessage.Text=Localize("Sending answer to the original conversation…","元の会話に回答を送信中…");
        // The presence of waitId, set only on the dependency path, picks the command.
        Send(fields.ContainsKey("waitId")?"delivery_dependency_ready":"session_answer",deliveryAnswerSubmit,false,fields);
    }
    /// <summary>
    /// Returns an empty string when the picker doesn't exist or nothing is selected.
    /// </summary>
    string SelectedDeliveryPolicy(){var item=deliveryPolicyPicker==null?null:deliveryPolicyPicker.SelectedItem as WpfComboBoxItem;return item==null?"":Convert.ToString(item.Tag);}
    void ApplyDeliveryPolicy() {
        int index=SelectedSessionIndex(); if(index<0||index>=deliveryRuns.Length) return;
        var run=Obj(deliveryRuns[index]); string policy=SelectedDeliveryPolicy();
        // Returns silently for runs without a taskId, for values outside the three known policies,
        // and when the policy already matches.
        if(S(run,"taskId")=="" || !new[]{"autonomous","balanced","strict"}.Contains(policy) || policy==S(run,"autonomyPolicy")) return;
        var fields=DeliveryFields(run); fields["autonomyPolicy"]=policy; deliveryActionMessage.Text=Localize("Changing policy…","方針を変更中…");
        Send("delivery_set_policy",deliveryPolicyApply,false,fields);
    }
    /// <summary>
    /// approvalAction adds the pending approval's id to the fields. Approve and stop need a Yes
    /// confirmation; other actions send directly.
    /// </summary>
    void DeliveryAction(string action, WpfButton button, bool approvalAction = false) {
        int index=SelectedSessionIndex(); if(index<0||index>=deliveryRuns.Length) return;
        // Resume is refused without a message while the run waits on a dependency, which is
        // answered through SubmitSessionAnswer instead.
        var run=Obj(deliveryRuns[index]); if(S(run,"taskId")==""||action=="delivery_resume"&&DependencyWaiting(run)) return;
        // Resume is also refused while the selected session has a turn running.
        if(action=="delivery_resume"&&SessionTurnRunning(SelectedSession())) return;
        var fields=DeliveryFields(run); var approval=Obj(Get(run,"pendingApproval"));
        if(approvalAction){
            // A missing approval id, or an approval marked denied, ends the handler silently.
            if(S(approval,"id")==""||Get(approval,"denied") is bool&&(bool)Get(approval,"denied"))return;
            fields["approvalId"]=S(approval,"id");
        }
        // In preview mode, approve and handoff-style resume explain that nothing runs. Every other
        // action returns with no feedback.
        if(fixture!=null){
            if(action=="delivery_approve")
                WpfMessageBox.Show(this,Localize("Sample data — this review cannot approve or dispatch an action.\n\n","サンプルデータ — この確認画面から操作の承認・実行はできません。\n\n")+ApprovalReviewText(approval),"WELVEMEX",WpfMessageBoxButton.OK,WpfMessageBoxImage.Information);
            else if(action=="delivery_resume"&&S(Obj(Get(run,"approvedAction")),"id")!="")
                WpfMessageBox.Show(this,Localize("Sample handoff only. No external action will run and no handoff will be recorded.","引き継ぎのプレビューです。外部操作は実行されず、引き継ぎも記録されません。"),"WELVEMEX",WpfMessageBoxButton.OK,WpfMessageBoxImage.Information);
            return;
        }
        if(action=="delivery_approve"||action=="delivery_stop"){
            // Approval confirmation shows the summary and scope; stop confirmation shows the run's
            // objective.
            string body=action=="delivery_approve"?ApprovalReviewText(approval):S(run,"objective");
            string question=action=="delivery_approve"?Localize("Approve this exact action?","この操作を承認しますか？"):Localize("End supervision for this session?","この会話の管理を終了しますか？");
            if(WpfMessageBox.Show(this,question+"\n\n"+body,"WELVEMEX",WpfMessageBoxButton.YesNo,WpfMessageBoxImage.Question)!=WpfMessageBoxResult.Yes)return;
        }
        var approved = Obj(Get(run, "approvedAction")); var approvedAction = Obj(Get(approved, "action"));
        // A handoff is a resume of a recovery_required run for this provider, with an approved
        // action whose kind is external, destructive or scope_change.
        bool handoff = action == "delivery_resume" && S(run, "state") == "recovery_required" && S(run, "provider") == "codex" && S(approved, "id") != "" && new[] { "external", "destructive", "scope_change" }.Contains(S(approvedAction, "kind"));
        deliveryActionMessage.Text=Localize("Sending action…","操作を送信中…");
        string requestId = Send(action, button, false, fields);
        // For a handoff, the returned request id and the current selection identity go into shared
        // fields, even when the id is empty.
        if (handoff) { handoffRequestId = requestId; handoffIdentity = selectedDeliveryIdentity; }
    }
    string ApprovalReviewText(Dictionary<string, object> approval) { return S(approval,"summary")+"\n\n"+Localize("Scope: ","対象範囲: ")+S(approval,"scope"); }
    void VerifyDelivery() {
        // The picker index also indexes deliveryPendingManualCriteria, so both must list the same
        // criteria in the same order.
        int index=SelectedSessionIndex(); int criterion=deliveryCriterionPicker.SelectedIndex; if(index<0||index>=deliveryRuns.Length||criterion<0||criterion>=deliveryPendingManualCriteria.Count)return;
        var run=Obj(deliveryRuns[index]); if(S(run,"taskId")=="")return;
        // The confirmation shows the picker's selected item as text, and anything but Yes cancels.
        if(WpfMessageBox.Show(this,Localize("Mark this criterion verified?","この成功条件を検証済みにしますか？")+"\n\n"+Convert.ToString(deliveryCriterionPicker.SelectedItem),"WELVEMEX",WpfMessageBoxButton.YesNo,WpfMessageBoxImage.Question)!=WpfMessageBoxResult.Yes)return;
        var fields=DeliveryFields(run);fields["criterionId"]=deliveryPendingManualCriteria[criterion];deliveryActionMessage.Text=Localize("Sending verification…","検証結果を送信中…");
        Send("delivery_verify",deliveryVerify,false,fields);
    }
}
