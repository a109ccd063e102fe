/*
 * Renders the detail pane for the session selected in the picker and the linked-Action strip above
 * it. RenderSelectedDeliveryRun resets the pane when nothing valid is selected and hands runs
 * without a task id to enrollment. Otherwise it fills the title, the policy picker, the
 * manual-check picker and the question panel. It then sets each action button's enabled state from
 * the run's capability flags, the writable test and the pending map, and derives visibility from
 * those enabled states, so the enabled assignments must come first. The Detail helpers build the
 * wrapped text rows, fact grids and option cards used in detail panels. RenderActionAssociation
 * updates the linked-Action and deadline labels and closes an Action dialog that belongs to
 * another row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

internal partial class WelvemexDesktop : Window {
    private void RenderSelectedDeliveryRun() {
        if (deliveryPlan == null || deliveryPicker == null) return;
        // An open enrollment form is saved before anything is redrawn, so text typed there
        // survives switching to another session or re-rendering the same one.
        if (sessionEnrollment != null && sessionEnrollment.Visibility == Visibility.Visible) SaveEnrollmentDraft();
        int index = SelectedSessionIndex();
        Find<TextBlock>("SessionSampleBanner").Visibility = fixture != null ? Visibility.Visible : Visibility.Collapsed;
        RenderOriginalSession(SelectedSession());
        RenderSessionAutoContinue(SelectedSession());
        // SelectedSessionIndex may be -1 or past the end of deliveryRuns; in that case every
        // field, list and button is reset and the method stops before any run data is read.
        if (index < 0 || index >= deliveryRuns.Length) {
            Find<TextBlock>("DeliveryTopTitle").Text = Localize("Sessions", "会話");
            Find<TextBlock>("DeliveryTopProvider").Text = "";
            Find<StackPanel>("DeliveryQuestionPanel").Visibility = Visibility.Collapsed;
            answerIdentity = ""; deliveryAnswer.Clear();
            actionAssociationGroup.Visibility = Visibility.Collapsed; selectedDeliveryIdentity = "";
            deliveryPlan.Children.Clear(); deliveryActivity.Children.Clear(); deliveryEvidence.Children.Clear();
            deliveryPendingManualCriteria.Clear(); deliveryCriterionPicker.Items.Clear(); deliveryVerifyPanel.Visibility = Visibility.Collapsed;
            deliveryPolicyPicker.IsEnabled = false; deliveryPolicyApply.IsEnabled = false;
            foreach (Button button in new Button[] { deliveryPause, deliveryResume, deliveryReplan, deliveryApprove, deliveryReject, deliveryStop, deliveryVerify })
                if (button != null) button.Visibility = Visibility.Collapsed;
            return;
        }
        // sessionCandidates is indexed with the same value at the next line, so it must stay
        // parallel to deliveryRuns and be at least as long.
        Dictionary<string, object> run = Obj(deliveryRuns[index]); selectedDeliveryIdentity=DeliveryIdentity(run);
        Dictionary<string, object> candidate = Obj(sessionCandidates[index]);
        Find<TextBlock>("DeliveryTopTitle").Text = SessionName(candidate); Find<TextBlock>("DeliveryTopProvider").Text = ProviderLabel(S(candidate, "provider"));
        // A candidate that carries its own actionAssociation wins; otherwise the run row supplies
        // the association data.
        RenderActionAssociation(Get(candidate,"actionAssociation")!=null?candidate:run);
        // A run without a task id is not yet managed, so the enrollment form replaces the overview
        // and none of the button logic below runs.
        if (S(run, "taskId") == "") { RenderSessionEnrollment(Obj(sessionCandidates[index])); return; }
        sessionEnrollment.Visibility = Visibility.Collapsed; deliveryOverview.Visibility = Visibility.Visible;
        string remotePolicy = S(run,"autonomyPolicy"), draftedPolicy = SelectedDeliveryPolicy();
        // Refresh the list when switching sessions or when another client
        // changed the same policy; otherwise preserve an in-progress draft.
        if (!Equals(policySelectionIdentity, selectedDeliveryIdentity) || Equals(draftedPolicy, lastShownPolicy)) {
            // The picker is re-synced from the remote policy only when the session changed or the
            // user's draft still equals what was last shown. For example, if "balanced" was shown
            // and the user picked "strict" while the remote value is still "balanced", the draft
            // is kept. An unmatched Tag leaves SelectedIndex at -1. Every item is cast to
            // ComboBoxItem, and refreshingPolicy is true only while the index is set here.
            refreshingPolicy = true; int selectedPolicy=-1; for(int option=0;option<deliveryPolicyPicker.Items.Count;option++) if(Convert.ToString(((ComboBoxItem)deliveryPolicyPicker.Items[option]).Tag)==remotePolicy){selectedPolicy=option;break;} deliveryPolicyPicker.SelectedIndex=selectedPolicy; refreshingPolicy=false;
        }
        // Recorded after the comparison above so the next render can tell whether the user edited
        // the picker since this remote value was shown.
        policySelectionIdentity = selectedDeliveryIdentity; lastShownPolicy = remotePolicy;
        string state = S(run, "state");
        Dictionary<string, object>[] criteria = Rows(Get(run, "acceptanceCriteria")).Select(Obj).ToArray();
        // Missing or non-numeric counts leave verified and total at 0, since TryParse writes 0 on
        // failure.
        Dictionary<string, object> verification = Obj(Get(run, "verification"));int verified=0,total=0;int.TryParse(S(verification,"verified"),out verified);int.TryParse(S(verification,"total"),out total);
        Dictionary<string, object> approval = Obj(Get(run, "pendingApproval"));

RenderDeliveryDetails(run, criteria, verification, approval, verified, total);
        HashSet<string> pendingIds = new HashSet<string>(Rows(Get(verification, "pending")).Select(item => Convert.ToString(item)));
        // Only criteria that are still listed as pending, use a manual check type, and belong to a
        // run in verification_pending become pickable checks. Every other state yields an empty
        // array.
        Dictionary<string, object>[] checks = state == "verification_pending" ? criteria.Where(item => pendingIds.Contains(S(item, "id")) && S(Obj(Get(item, "check")), "type") == "manual").ToArray() : new Dictionary<string, object>[0];
        // The selected criterion id is captured before the list is replaced, because the picker's
        // index alone would point at a different criterion once the list changes.
        int previousCheck = deliveryCriterionPicker.SelectedIndex; string preservedCriterion = previousCheck >= 0 && previousCheck < deliveryPendingManualCriteria.Count ? deliveryPendingManualCriteria[previousCheck] : "";
        deliveryPendingManualCriteria = checks.Select(item => S(item, "id")).ToList(); deliveryCriterionPicker.Items.Clear();
        foreach (Dictionary<string, object> item in checks) deliveryCriterionPicker.Items.Add(S(item, "description"));
        // Selection is restored by id, falling back to the first check. For example, if "b" was
        // selected from ["a","b"] and the new list is ["b","c"], IndexOf gives 0 and "b" stays
        // selected.
        if (checks.Length > 0) { int restored = deliveryPendingManualCriteria.IndexOf(preservedCriterion); deliveryCriterionPicker.SelectedIndex = restored >= 0 ? restored : 0; }
        RenderDeliveryOverview(run, approval, checks, verified, total);
        Dictionary<string, object> question = Obj(Get(run,"understandingQuestion"));
        Dictionary<string, object> dependencyWait=Obj(Get(run,"dependencyWait"));bool waitingOnDependency=DependencyWaiting(run);
        // Current Codex execution state and background taskStatus are separate.
        // A substantive update must not advertise a busy conversation as resumable.
        bool sessionRunning = SessionTurnRunning(candidate);
        // A running turn takes priority over every other heading. The state pill is restyled to
        // neutral resources, and the dependency and auto-continue branches are skipped.
        if (sessionRunning) { deliveryTitle.Text=Localize("Running","実行中"); deliveryState.Text=Localize("Running","実行中"); var statePill=Find<Border>("DeliveryStatePill"); statePill.SetResourceReference(Border.BackgroundProperty,"Control"); statePill.SetResourceReference(Border.BorderBrushProperty,"Line"); deliveryState.SetResourceReference(TextBlock.ForegroundProperty,"Muted"); }
        else if (waitingOnDependency) deliveryTitle.Text=Localize("Waiting for an external dependency","外部の依存条件を待機中");
        else if (new[]{"finished","limit","needs_user","unavailable","error"}.Contains(S(candidate,"autoContinueStatus"))) { deliveryTitle.Text=CompactSessionHeading(candidate); deliveryState.Text=CompactSessionHeading(candidate); deliveryObjective.Text=CompactSessionProgress(candidate); }
        // A clarification counts only while the phase asks for one, the state is not terminal, and
        // the question has both an id and text.
        bool clarification = S(run, "phase") == "needs_clarification" && !new[] { "reported_done", "completed", "stopped", "failed", "budget_exhausted" }.Contains(state) && S(question, "id") != "" && S(question, "text") != "";
        // The key ties the answer box to one dependency or one question, with the dependency
        // taking precedence. For example, "run1|dependency|d7" or "run1|q3"; it is empty when
        // neither applies.
        string identity = waitingOnDependency ? selectedDeliveryIdentity + "|dependency|" + S(dependencyWait,"id") : clarification ? selectedDeliveryIdentity + "|" + S(question, "id") : "";
        // The typed answer is cleared only when that key changes, so text written for one question
        // is never submitted against another, while ordinary re-renders keep the draft.
        if (answerIdentity != identity) { deliveryAnswer.Clear(); answerIdentity = identity; }
        Find<StackPanel>("DeliveryQuestionPanel").Visibility = clarification || waitingOnDependency ? Visibility.Visible : Visibility.Collapsed;
        Find<TextBlock>("DeliveryQuestion").Text = waitingOnDependency ? S(dependencyWait,"condition")+"\n\n"+Localize("Describe how this condition has been satisfied.","この条件が満たされた根拠を入力してください。") : clarification ? S(question, "text") : "";
        // The verify panel follows the existence of manual checks alone; whether it can be used is
        // decided separately by deliveryVerify's enabled state.
        deliveryVerifyPanel.Visibility = checks.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        bool terminal = new[] { "reported_done", "completed", "stopped", "failed", "budget_exhausted" }.Contains(state);
        // The reconciled runner, rather than last week's stored flag, determines
        // whether a new intent may be applied. Keep the remote row readable and
        // explain the current sidecar state instead of presenting dead controls.
        bool writable = fixture == null && !terminal && host != null && !host.HasExited && DateTime.UtcNow - received < TimeSpan.FromSeconds(30) && Get(run,"managed") is bool && (bool)Get(run,"managed") && S(run,"taskId") != "";
        // Submit is enabled when the run grants the flag for the active mode (resolving the
        // dependency or answering), the run is writable or a sample fixture is loaded, and this
        // button is not among the pending operations.
        deliveryAnswerSubmit.Content=waitingOnDependency?Localize("Confirm dependency ready","依存条件の完了を確認"):fixture != null ? Localize("Review sample answer", "サンプル回答を確認") : Localize("Send answer", "回答を送る"); deliveryAnswerSubmit.IsEnabled = ((waitingOnDependency&&Get(run,"canResolveDependency") is bool && (bool)Get(run,"canResolveDependency")) || ((clarification&&Get(run,"canAnswer") is bool && (bool)Get(run,"canAnswer")))) && (writable || fixture != null) && !pending.Values.Contains(deliveryAnswerSubmit);
        bool taskPolicyAvailable = writable && Get(run,"canSetPolicy") is bool && (bool)Get(run,"canSetPolicy");
        // Task settings are hidden entirely when the run reports no autonomy policy.
        deliveryTaskSettings.Visibility = S(run,"autonomyPolicy") == "" ? Visibility.Collapsed : Visibility.Visible;
        deliveryPolicyPicker.IsEnabled = taskPolicyAvailable;
        // Apply requires one of the three known policies to be selected and that selection to
        // differ from the remote value, so re-applying the current policy is not offered.
        deliveryPolicyApply.IsEnabled = taskPolicyAvailable && new[]{"autonomous","balanced","strict"}.Contains(SelectedDeliveryPolicy()) && SelectedDeliveryPolicy()!=remotePolicy && !pending.Values.Contains(deliveryPolicyApply);
        deliveryVerify.IsEnabled = writable && checks.Length > 0 && !pending.Values.Contains(deliveryVerify); deliveryPause.IsEnabled = writable && Get(run, "canPause") is bool && (bool)Get(run, "canPause") && !pending.Values.Contains(deliveryPause);
        bool pendingTakeover = S(Obj(Get(SelectedSession(), "binding")), "mode") == "pending_takeover";
        // The takeover message replaces the heading only when no turn is running, so the running
        // state set above is not overwritten.
        if (pendingTakeover && !sessionRunning) { deliveryTitle.Text=Localize("Waiting to take over this session","会話の引き継ぎを待機中"); deliveryNext.Text=Localize("WELVEMEX waits while this conversation is in use. You can pause or stop supervision while waiting.","会話が使用中の間は待機します。待機中も管理を一時停止または終了できます。"); }
        // A Codex continuation owns the same per-thread state as a desktop turn. The run
        // may already be paused in the detailed store while the app-server turn is still
        // active, so never ask the user to Continue at the same time as Pause/Stop.
        Dictionary<string, object> approvedAction=Obj(Get(run,"approvedAction")); string approvedKind=S(Obj(Get(approvedAction,"action")),"kind");
        // A Codex run in recovery with an approved external, destructive or scope-change action
        // cannot resume natively; the Resume button becomes a Codex handoff instead.
        bool codexResumeUnavailable=state=="recovery_required"&&S(run,"provider")=="codex"&&S(approvedAction,"id")!=""&&new[]{"external","destructive","scope_change"}.Contains(approvedKind);
        // The Codex handoff case is excluded first so that its Resume button is not disabled by
        // the takeover or capability checks.
        bool recoveryResumeUnavailable=!codexResumeUnavailable&&(pendingTakeover||(state=="recovery_required"&&(S(run,"capability")=="codex_exec_resume"||(S(run,"capability")=="codex_app_server"&&Get(run,"canPause") is bool && (bool)Get(run,"canPause")))));
        // Claude runs using live_hook or manual_recovery capability recover by hand, so Resume
        // stays disabled and Stop gets the highlight below.
        bool claudeManualRecovery=state=="recovery_required"&&S(run,"provider")=="claude"&&new[]{"live_hook","manual_recovery"}.Contains(S(run,"capability"));
        // Keep the disabled native capability from leaving a dead Resume button over
        // the attention action which opens Codex with the exact handoff.
        deliveryResume.IsEnabled = (writable || (fixture != null && codexResumeUnavailable)) && !sessionRunning && !waitingOnDependency && !recoveryResumeUnavailable && !claudeManualRecovery && Get(run, "canResume") is bool && (bool)Get(run, "canResume") && !pending.Values.Contains(deliveryResume);
        // The label must match the handoff case, because the same button either previews the
        // handoff in sample mode or continues in Codex.
        deliveryResume.Content=codexResumeUnavailable?(fixture!=null?Localize("Preview handoff","引き継ぎをプレビュー"):Localize("Continue in Codex","Codex で続行")):Localize("Resume","再開");
        deliveryReplan.IsEnabled = writable && Get(run, "canReplan") is bool && (bool)Get(run, "canReplan") && !pending.Values.Contains(deliveryReplan); deliveryReplan.Visibility = deliveryReplan.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        // An approval counts only outside the understanding and clarification phases, on a
        // non-terminal run, with an id that has not been marked denied.
        bool hasApproval = !terminal && S(run, "phase") != "understanding" && S(run, "phase") != "needs_clarification" && Get(run, "canApprove") is bool && (bool)Get(run, "canApprove") && S(approval, "id") != "" && !(Get(approval, "denied") is bool && (bool)Get(approval, "denied"));
        // A sample fixture lets the request be reviewed even though the run is never writable in
        // that mode.
        deliveryApprove.IsEnabled = (writable || fixture != null) && hasApproval && !pending.Values.Contains(deliveryApprove); deliveryApprove.Content=fixture==null?Localize("Review & approve","確認して承認"):Localize("Review sample request","サンプルの依頼を確認");
        deliveryReject.IsEnabled = writable && S(run, "phase") != "understanding" && S(run, "phase") != "needs_clarification" && Get(run, "canReject") is bool && (bool)Get(run, "canReject") && S(approval, "id") != "" && !pending.Values.Contains(deliveryReject);
        deliveryStop.IsEnabled = writable && Get(run, "canStop") is bool && (bool)Get(run, "canStop") && !pending.Values.Contains(deliveryStop);
        deliveryApprove.Visibility = deliveryApprove.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        // Resume appears only when neither Approve nor Replan is enabled, so one primary action is
        // shown. This reads IsEnabled values set above, so those assignments must stay earlier.
        deliveryResume.Visibility = S(run, "phase") == "understanding" || S(run, "phase") == "needs_clarification" ? Visibility.Collapsed : (!deliveryApprove.IsEnabled && !deliveryReplan.IsEnabled && deliveryResume.IsEnabled ? Visibility.Visible : Visibility.Collapsed);
        // Verify is shown only when neither Approve nor Resume is enabled, which ranks it below
        // both.
        deliveryVerify.Visibility = !deliveryApprove.IsEnabled && !deliveryResume.IsEnabled && deliveryVerify.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        deliveryPause.Visibility = deliveryPause.IsEnabled ? Visibility.Visible : Visibility.Collapsed; deliveryReject.Visibility = deliveryReject.IsEnabled ? Visibility.Visible : Visibility.Collapsed; deliveryStop.Visibility = deliveryStop.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        // A pending native or external approval owns the decision. Do not let an old
        // recovery-state attention highlight compete with the approval action.
        AttentionAction(deliveryApprove, deliveryApprove.Visibility == Visibility.Visible); AttentionAction(deliveryAnswerSubmit, clarification || waitingOnDependency); AttentionAction(deliveryVerify, deliveryVerify.Visibility == Visibility.Visible);
        // Auto-continuing sessions hide Resume except in the Codex handoff case. This runs before
        // the Resume highlight so that a hidden button is never highlighted.
        if(SessionAutoContinue(candidate)&&!codexResumeUnavailable)deliveryResume.Visibility=Visibility.Collapsed;
        // Resume is highlighted only for a handoff or a recovery_required or blocked state. Stop
        // is highlighted only when Claude needs manual recovery.
        AttentionAction(deliveryReplan, deliveryReplan.Visibility == Visibility.Visible); AttentionAction(deliveryResume, deliveryResume.Visibility == Visibility.Visible && (codexResumeUnavailable || state == "recovery_required" || state == "blocked")); AttentionAction(deliveryStop, deliveryStop.Visibility==Visibility.Visible && claudeManualRecovery);
    }private string HumanLabel(string value) {
        // Blank input returns an empty string, which also guards the words[0] access below.
        if (String.IsNullOrWhiteSpace(value)) return "";
        string words = value.Replace('_', ' ').Replace('-', ' ');
        // Only the first character is capitalised and the rest keeps its case. For example,
        // "needs_user" becomes "Needs user" and "scope-change" becomes "Scope change".
        return Char.ToUpper(words[0], CultureInfo.CurrentCulture) + words.Substring(1);
    }

    /// <summary>
    /// Foreground is a resource reference rather than a fixed brush, so the text follows theme
    /// changes.
    /// </summary>
    private TextBlock DetailText(string value, double size = Typography.Body, bool muted = false, bool bold = false) {
        var text = new TextBlock { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        text.SetResourceReference(TextBlock.ForegroundProperty, muted ? "Muted" : "Ink"); return text;
    }

    private void DetailHeading(StackPanel panel, string title) {
        TextBlock heading = DetailText(title, Typography.Body, false, true);
        // The first child in a panel gets no top margin; every later heading is separated by 24
        // units.
        heading.Margin = new Thickness(0, panel.Children.Count == 0 ? 0 : 24, 0, 8);
        panel.Children.Add(heading);
    }

    private void DetailParagraph(StackPanel panel, string value) {
        // Blank or null values add nothing, so callers can pass optional fields unchecked.
        if (String.IsNullOrWhiteSpace(value)) return;
        TextBlock text = DetailText(value); text.Margin=new Thickness(0,0,0,8);
        panel.Children.Add(text);
    }

    /// <summary>
    /// Builds a two-column row with a fixed 112-unit label column and a star-sized value column
    /// that wraps. Blank values skip the whole row, label included.
    /// </summary>
    private void DetailPair(StackPanel panel, string label, string value) {
        if (String.IsNullOrWhiteSpace(value)) return;
        Grid row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TextBlock key = DetailText(label, Typography.Metadata, true); TextBlock detail = DetailText(value);
        Grid.SetColumn(detail, 1); row.Children.Add(key); row.Children.Add(detail); panel.Children.Add(row);
    }

    private void DetailAssessment(StackPanel panel, object raw) {
        Dictionary<string, object> assessment = Obj(raw);
        // When Obj yields no entries, the raw value is shown as a paragraph if it is a string; any
        // other value produces nothing.
        if (assessment.Count == 0) { DetailParagraph(panel, raw as string); return; }
        WrapPanel facts = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) }; panel.Children.Add(facts);
        // The array fixes both the display order and which assessment keys are shown; any other
        // keys are ignored.
        string[][] definitions = new string[][] {
            new string[] { "risk", Localize("Risk", "リスク") },
            new string[] { "reversibility", Localize("Reversibility", "可逆性") },
            new string[] { "externalEffect", Localize("External effect", "外部への影響") },
            new string[] { "blastRadius", Localize("Impact scope", "影響範囲") },
            new string[] { "uncertainty", Localize("Uncertainty", "不確実性") },
            new string[] { "inObjective", Localize("In objective", "目的内") },
            new string[] { "userChoice", Localize("User choice", "ユーザーの選択") }
        };
        foreach (string[] definition in definitions) {
            object value = Get(assessment, definition[0]);
            // Missing keys are skipped rather than shown as empty facts.
            if (value == null) continue;
            Grid fact=new Grid{Width=280,Margin=new Thickness(0,0,8,8)};
            fact.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(112)});
            fact.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
            // Booleans become localised Yes/No; every other value is converted to text and passed
            // through HumanLabel.
            TextBlock key=DetailText(definition[1],Typography.Metadata,true),detail=DetailText(value is bool ? ((bool)value ? Localize("Yes","はい") : Localize("No","いいえ")) : HumanLabel(Convert.ToString(value)));
            // Only a risk value of exactly "high" switches both the label and the value to the
            // attention colour.
            if (definition[0] == "risk" && S(assessment,"risk") == "high") { key.SetResourceReference(TextBlock.ForegroundProperty,"AttentionInk"); detail.SetResourceReference(TextBlock.ForegroundProperty,"AttentionInk"); }
            Grid.SetColumn(detail,1); fact.Children.Add(key);fact.Children.Add(detail);facts.Children.Add(fact);
        }
    }

    private void DetailOption(StackPanel panel, Dictionary<string,object> option, bool selected) {
        Border row=new Border{BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Padding=new Thickness(16),Margin=new Thickness(0,0,0,8)};
        Dictionary<string, object> assessment = Obj(Get(option, "assessment"));
        // An option is consequential when its risk is high or the assessment marks it as a user
        // choice set to true.
        bool consequential = S(assessment, "risk") == "high" || Get(assessment, "userChoice") is bool && (bool)Get(assessment, "userChoice");
        row.SetResourceReference(Border.BorderBrushProperty,consequential?"AttentionBorder":"Line");
        // Consequential options replace the full outline with a 2-unit left accent only.
        if (consequential) row.BorderThickness = new Thickness(2, 0, 0, 0);
        if (selected) row.SetResourceReference(Border.BackgroundProperty,"Selection");
        StackPanel content=new StackPanel(); row.Child=content; panel.Children.Add(row);
        Dictionary<string,object> action=Obj(Get(option,"action"));
        // Without a summary, the action text falls back to its kind, scope and summary joined, or
        // to the raw string.
        string actionText = S(action, "summary"); if (actionText == "") actionText = DeliveryActionText(Get(option,"action"));
        TextBlock actionLabel=DetailText(actionText,Typography.Body,false,true);actionLabel.Margin=new Thickness(0,0,0,8);content.Children.Add(actionLabel);
        if (selected) DetailPair(content,Localize("Selection","選択"),Localize("Selected option","選択された案"));
        DetailPair(content,Localize("Action","操作"),HumanLabel(S(action,"kind"))); DetailPair(content,Localize("Scope","対象範囲"),S(action,"scope"));
        DetailAssessment(content,Get(option,"assessment"));
        DetailPair(content,Localize("Verification","確認方法"),S(option,"expectedVerification"));DetailPair(content,Localize("Rollback","戻す方法"),S(option,"rollback"));
    }

    private void DetailOptions(StackPanel panel,object[] options,string selected,string heading){
        // An option is marked selected only when selected is non-empty, so options with an empty
        // id are never marked when nothing was chosen. No heading is added for an empty list.
        if(options.Length==0)return;DetailHeading(panel,heading);foreach(object raw in options){Dictionary<string,object> option=Obj(raw);DetailOption(panel,option,selected!=""&&S(option,"id")==selected);}
    }

    /// <summary>
    /// The title is always shown, while action, result and reason rows are each omitted when blank.
    /// </summary>
    private void DetailActivityEntry(StackPanel panel,string title,string action,string result,string reason){
        Border border=new Border{BorderThickness=new Thickness(0,0,0,1),Padding=new Thickness(0,0,0,8),Margin=new Thickness(0,0,0,8)};border.SetResourceReference(Border.BorderBrushProperty,"Line");
        StackPanel content=new StackPanel();border.Child=content;panel.Children.Add(border);
        TextBlock heading=DetailText(title,Typography.Body,false,true);heading.Margin=new Thickness(0,0,0,8);content.Children.Add(heading);
        DetailPair(content,Localize("Action","操作"),action);DetailPair(content,Localize("Result","結果"),result);DetailPair(content,Localize("Reason","理由"),reason);
    }

    private string DeliveryActionText(object raw) {
        // A plain string action is returned unchanged.
        string text = raw as string; if (text != null) return text;
        Dictionary<string, object> action = Obj(raw);
        // Empty parts are dropped before joining. For example, kind "edit", scope "" and summary
        // "Fix" give "edit · Fix".
        return String.Join(" · ",new[]{S(action,"kind"),S(action,"scope"),S(action,"summary")}.Where(item=>item!=""));
    }

    private void RenderActionAssociation(Dictionary<string,object> row){
        // The row is stored in actionSelection, and the linked Action is read from the
        // association's binding.
        actionSelection=row;var association=Obj(Get(row,"actionAssociation"));var linked=Obj(Get(Obj(Get(association,"binding")),"action"));string status=S(association,"status");string title=S(linked,"title");
        // The group stays visible for any non-empty row, even one with no association, so Link can
        // be offered.
        actionAssociationGroup.Visibility=row.Count>0?Visibility.Visible:Visibility.Collapsed;
        string detail=title!=""?Localize("Linked Action · ","関連する Action · ")+title:Localize("Action · Not linked","Action · 未関連");
        if(title!=""&&S(linked,"dueAt")!="")detail+=Localize(" · Due "," · 期限 ")+S(linked,"dueAt");
        // The status overrides the title text in this order: signed out, then offline or
        // unavailable, then the checking states. Any other status keeps the linked or not-linked
        // text.
        if(status=="signed_out")detail=Localize("Sign in to link an Action","Action の関連にはログインが必要です");
        else if(status=="offline"||status=="unavailable")detail=Localize("Action unavailable · reconnect to try again","Action を取得できません · 再接続してください");
        else if(new[]{"loading","assessing","waiting_boundary","pending_sync"}.Contains(status))detail=Localize("Checking linked Action…","関連する Action を確認中…");
        actionAssociationLabel.Text=detail;actionAssociationChange.Content=title==""?Localize("Link","関連付ける"):Localize("Change","変更");actionAssociationChange.IsEnabled=!actionDialogBusy;
        var deadline=Obj(Get(row,"actionDeadline"));
        // The deadline strip shows only when a bound Action exists and the deadline status is due,
        // overdue, conflict or decided.
        actionDeadlineGroup.Visibility=Get(Obj(Get(association,"binding")),"action")==null?Visibility.Collapsed:new[]{"due","overdue","conflict","decided"}.Contains(S(deadline,"status"))?Visibility.Visible:Visibility.Collapsed;
        bool decided=S(deadline,"status")=="decided";
        // Picks the option whose id equals the saved decision's choice; null when nothing matches
        // or no decision exists.
        var deadlineOption=Rows(Get(deadline,"options")).Select(Obj).FirstOrDefault(option=>S(option,"id")==S(Obj(Get(deadline,"decision")),"choice"));
        // A decided deadline shows the chosen option's title, or a generic saved message when no
        // option matches.
        actionDeadlineLabel.Text=decided?Localize("Decision saved · ","保存した判断 · ")+(deadlineOption==null?Localize("Your choice is saved","判断を保存済みです"):S(deadlineOption,"title")):Localize("Linked Action deadline needs review","関連する Action の期限を確認してください");
        actionDeadlineLabel.SetResourceReference(TextBlock.ForegroundProperty,decided?"Muted":"AttentionInk");
        actionDeadlineReview.Content=decided?Localize("Change decision","判断を変更"):Localize("Review deadline","期限を確認");actionDeadlineReview.IsEnabled=!actionDialogBusy;
        // An open dialog that belongs to a different row is closed, unless it is busy, so it
        // cannot act on a session that is no longer selected.
        if(actionDialog!=null&&actionDialogIdentity!=DeliveryIdentity(row)&&!actionDialogBusy)actionDialog.Close();
    }
}
