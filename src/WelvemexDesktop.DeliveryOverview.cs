/*
 * Turns a supervised run's state dictionaries into the plain-language delivery card: a title, a
 * status pill, an attention note, an optional next-step card, a verification line and an objective
 * line. The parameters are read once into local flags and strings. One ordered if/else chain then
 * picks the wording. After that, the visibility and styling of the named elements are set.
 * RenderUnderstandingSummary runs partway through, and the later visibility rules read the summary
 * panel state it leaves behind. Several rules compare nextLabel against localized step labels, so
 * those labels must stay in sync with the branch wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

internal partial class WelvemexDesktop : Window {
    #region Plain-language delivery overview

    /// <summary>
    /// The `verified` and `total` counts only feed the verification line, where `total` greater
    /// than zero selects the "verified / total" form. The `manual` array only supplies the title in
    /// the verification_pending branch.
    /// </summary>
    private void RenderDeliveryOverview(
        Dictionary<string, object> run,
        Dictionary<string, object> approval,
        Dictionary<string, object>[] manual,
        int verified,
        int total
    ) {
        string state = S(run, "state");
        string phase = S(run, "phase");
        string approvalSummary = S(approval, "summary");
        string approvalScope = S(approval, "scope");
        Dictionary<string, object> understanding =
            Obj(Get(run, "sessionUnderstanding"));
        Dictionary<string, object> approvedAction =
            Obj(Get(run, "approvedAction"));
        string approvedActionKind = S(Obj(Get(approvedAction, "action")), "kind");
        // This is true only when four conditions all hold: the state is recovery_required or
        // active, the provider is codex, the approved action has a non-empty id, and that action's
        // kind is external, destructive or scope_change. For example, state active, provider
        // codex, id present and kind "external" gives true, while the same run with kind "read"
        // gives false.
        bool awaitingCodexCheckpoint = Array.Exists(
            new[] { "recovery_required", "active" },
            item => item == state
        ) && S(run, "provider") == "codex" &&
            S(approvedAction, "id") != "" &&
            Array.Exists(
                new[] { "external", "destructive", "scope_change" },
                item => item == approvedActionKind
            );
        // An approval counts as pending when it has an id and is not explicitly denied. A missing
        // or non-bool "denied" value is treated as not denied, so only a real `true` blocks this.
        bool awaitingApproval = S(approval, "id") != "" &&
            !(Get(approval, "denied") is bool &&
              (bool)Get(approval, "denied"));
        Dictionary<string, object> decision = Obj(Get(run, "decision"));
        // This queued action summary is preferred over the run's nextStep in the queued,
        // continuing and live-hook branches when it is non-empty.
        string queuedAction = S(Obj(Get(decision, "action")), "summary");
        Dictionary<string, object> escalation = Obj(Get(run, "escalation"));
        string escalationQuestion = S(escalation, "userQuestion");

        string title;
        string statusLabel;
        string attention;
        // Only these two start empty. Branches that show no next card leave them unset, which
        // keeps the next card hidden later.
        string nextLabel = "";
        string nextInstruction = "";
        // Branch order decides the outcome when several conditions hold at once. For instance, a
        // run that is awaiting approval and also meets the Codex checkpoint test gets the approval
        // wording, because that branch comes first. A reported_done state wins over every phase.
        if (state == "reported_done") {
            title = Localize(
                "The conversation reports this work done",
                "会話では作業完了と報告されています"
            );
            statusLabel = Localize(
                "Reported complete · provider report",
                "完了報告 · 提供元の報告"
            );
            attention = Localize(
                "WELVEMEX found no remaining work to continue, but the provider’s report is not independent verification. Review the conversation and evidence before relying on the result.",
                "WELVEMEX は続ける作業を見つけませんでしたが、提供元の報告は独立した検証ではありません。結果に頼る前に元の会話と証拠を確認してください。"
            );
        } else if (phase == "needs_clarification") {
            title = Localize(
                "One question before continuing",
                "続行前に一つ質問があります"
            );
            statusLabel = Localize("Waiting for your answer", "回答待ち");
            attention = Localize(
                "WELVEMEX has not started work. Answer the focused question below so it can understand the original request.",
                "WELVEMEX はまだ作業を始めていません。下の質問に回答すると、元の依頼を理解してから進みます。"
            );
        } else if (phase == "understanding") {
            title = Localize(
                "Understanding this conversation",
                "会話の内容を理解中"
            );
            statusLabel = state == "auto_resuming"
                ? Localize("Reading context", "文脈を確認中")
                : Localize("Waiting to read context", "文脈の確認待ち");
            attention = Localize(
                "The first turn reads the original request, constraints, completed work, and remaining work. No proposed work action has started.",
                "最初のターンでは元の依頼、制約、完了済みの作業、残りの作業を確認します。提案された作業はまだ始めていません。"
            );
        } else if (awaitingApproval) {
            // The approval's own summary becomes the title when present, and the generic review
            // title is only the fallback.
            title = approvalSummary != ""
                ? approvalSummary
                : Localize("Review the requested action", "依頼された操作を確認");
            statusLabel = Localize("Waiting for your confirmation", "確認待ち");
            attention = Localize(
                "Review the exact scope before deciding. Opening the review does not approve it.",
                "判断の前に対象範囲を確認してください。確認画面を開くだけでは承認されません。"
            );
            nextLabel = Localize("Approval scope", "承認対象");
            // The approval scope goes into the next card under a label that is not a step label.
            // That means the duplicate check below never hides it; it is hidden only if the scope
            // is empty.
            nextInstruction = approvalScope;
        } else if (S(approval, "id") != "" &&
            Get(approval, "denied") is bool &&
            (bool)Get(approval, "denied")
        ) {
            title = Localize("Request rejected", "依頼を却下しました");
            statusLabel = Localize(
                "Waiting for a new plan",
                "新しい計画を待機中"
            );
            // The "Replan" wording is offered only when canReplan is boolean true. Missing or
            // non-bool values get the plain rejection text.
            attention = Get(run, "canReplan") is bool &&
                (bool)Get(run, "canReplan")
                ? Localize(
                    "The rejected action will not continue. Choose Replan to request a fresh read-only diagnosis, or stop this task.",
                    "却下した操作は続行されません。「計画を練り直す」で読み取り専用の診断をやり直すか、タスクを停止してください。"
                )
                : Localize(
                    "The rejected action will not continue. Review it in the original conversation or stop this task.",
                    "却下した操作は続行されません。元の会話で確認するか、タスクを停止してください。"
                );
        } else if (awaitingCodexCheckpoint) {
            title = Localize(
                "Continue in the original Codex conversation",
                "元の Codex 会話で続行"
            );
            // Within the checkpoint case, active means the handoff is already recorded.
            // recovery_required means it is approved but not yet handed off, so the status and
            // attention both split on this.
            statusLabel = state == "active"
                ? Localize(
                    "Awaiting an action checkpoint",
                    "操作結果の報告を待機中"
                )
                : Localize(
                    "Approved · ready for manual handoff",
                    "承認済み · 手動引き継ぎ待ち"
                );
            attention = state == "active"
                ? Localize(
                    "The handoff was recorded, but WELVEMEX has not verified execution. Finish the approved action in Codex and report its result there.",
                    "引き継ぎは記録されましたが、WELVEMEX は実行を確認していません。Codex で承認済みの操作を終え、結果を元の会話で報告してください。"
                )
                : Localize(
                    "WELVEMEX recorded this exact approval and will not execute the command here. Choose Continue in Codex to record the handoff, then report the result in the original conversation.",
                    "WELVEMEX はこの承認を記録しました。この画面ではコマンドを実行しません。「Codex で続行」で引き継ぎを記録し、結果を元の会話で報告してください。"
                );
            nextLabel = Localize("Approved scope", "承認済みの対象範囲");
            // The next card shows the approved action's scope, taken from the same nested "action"
            // object whose kind chose this branch.
            nextInstruction = S(Obj(Get(approvedAction, "action")), "scope");
        } else if (state == "verification_pending") {
            // Only the first manual criterion names the title. For example, a description "login
            // works" gives the localized "Verify: " followed by "login works". An empty array uses
            // the generic title.
            title = manual.Length > 0
                ? Localize("Verify: ", "検証: ") + S(manual[0], "description")
                : Localize("Review the remaining checks", "残りの条件を確認");
            statusLabel = Localize("Ready for verification", "検証待ち");
            attention = Localize(
                "Review the result before marking a criterion verified.",
                "条件を検証済みにする前に結果を確認してください。"
            );
        } else if (state == "paused") {
            title = S(understanding, "objective") != ""
                ? Localize("Continuation is paused", "継続を一時停止中")
                : Localize("Task paused", "タスクは一時停止中");
            statusLabel = Localize("Paused by you", "一時停止中");
            attention = Localize(
                "Resume when ready. The original deadline and budgets still apply.",
                "準備ができたら再開してください。元の期限と予算は維持されます。"
            );
            nextLabel = Localize("When resumed", "再開後の手順");
            // A paused run shows its stored nextStep under "When resumed". The queued action is
            // not consulted here.
            nextInstruction = S(run, "nextStep");
        } else if (state == "recovery_required" &&
            S(run, "capability") == "codex_app_server" &&
            Get(run, "canPause") is bool &&
            (bool)Get(run, "canPause")
        ) {
            title = Localize(
                "Waiting for the original Codex conversation",
                "元の Codex 会話を待機中"
            );
            statusLabel = Localize("Queued · no action needed", "待機中 · 操作は不要");
            attention = Localize(
                "WELVEMEX is waiting for the original conversation to become available. No continuation is running yet; you can pause or stop while waiting.",
                "WELVEMEX は元の会話が利用可能になるのを待っています。継続はまだ実行していません。待機中も一時停止や終了ができます。"
            );
            nextLabel = Localize("Queued step", "待機中の手順");
            nextInstruction = queuedAction != "" ? queuedAction : S(run, "nextStep");
        } else if (
            state == "recovery_required" &&
            S(run, "provider") == "claude" &&
            Array.Exists(
                new[] { "live_hook", "manual_recovery" },
                item => item == S(run, "capability")
            )
        ) {
            title = Localize(
                "Original Claude process ended",
                "元の Claude プロセスは終了しました"
            );
            statusLabel = Localize(
                "Continuation unavailable",
                "継続できません"
            );
            attention = Localize(
                "This supervised process cannot be reattached. Stop supervision, then choose a new supported conversation.",
                "この管理対象プロセスには再接続できません。管理を停止し、新しい対応会話を選んでください。"
            );
        } else if (
            state == "auto_resuming" ||
            (state == "recovery_required" &&
                S(run, "capability") == "codex_exec_resume")
        ) {
            title = Localize(
                "Continuing within the original limits",
                "元の上限内で継続中"
            );
            statusLabel = Localize(
                "No decision needed",
                "判断は不要です"
            );
            attention = Localize(
                "WELVEMEX is preparing or running a bounded exact-session attempt. No action is needed here right now.",
                "WELVEMEX が同じセッションで制限付きの継続を準備または実行しています。今この画面での操作は不要です。"
            );
            nextLabel = Localize("Current step", "現在の手順");
            nextInstruction = queuedAction != "" ? queuedAction : S(run, "nextStep");
        } else if (
            state == "active" &&
            S(run, "provider") == "claude" &&
            S(run, "capability") == "live_hook"
        ) {
            title = Localize(
                "Supervision enabled in Claude",
                "Claude の会話を管理中"
            );
            statusLabel = Localize(
                "Continues in the original conversation",
                "元の会話で継続"
            );
            attention = Localize(
                "Keep Claude open. If it is idle, send a message there to begin the next response.",
                "会話を開いたままにしてください。待機中なら Claude でメッセージを送り、次の応答を開始してください。"
            );
            nextLabel = Localize("Next step", "次の手順");
            nextInstruction = queuedAction != "" ? queuedAction : S(run, "nextStep");
        } else if (state == "active") {
            title = S(understanding, "objective") != ""
                ? Localize("Continuing this conversation", "この会話を継続中")
                : Localize("Task in progress", "タスクは進行中");
            statusLabel = Localize("Continuing", "継続中");
            attention = S(understanding, "objective") != ""
                ? Localize(
                    "WELVEMEX has identified the next step from this conversation. It will pause if a decision or scoped approval is needed.",
                    "WELVEMEX は会話から次の手順を見つけました。判断や範囲を限定した承認が必要なら一時停止します。"
                )
                : Localize(
                    "The original conversation handles the current turn. This screen tracks its progress.",
                    "現在のターンは元の会話で進みます。この画面には進捗が表示されます。"
                );
            nextLabel = Localize("Current step", "現在の手順");
            nextInstruction = queuedAction != "" ? queuedAction : S(run, "nextStep");
        } else if (state == "recovery_required") {
            title = Localize("Resume this task", "タスクを再開");
            statusLabel = Localize("Recovery pending", "復旧待ち");
            attention = Localize(
                "Check the original conversation, then resume this task when ready.",
                "元の会話を確認し、準備ができたらこのタスクを再開してください。"
            );
            nextLabel = Localize("Next step", "次の手順");
            nextInstruction = S(run, "nextStep");
        } else if (state == "blocked") {
            title = escalationQuestion != ""
                ? escalationQuestion
                : Localize("Input needed", "情報が必要です");
            statusLabel = Localize("Waiting for information", "情報待ち");
            attention = Localize(
                "Answer in the original conversation before resuming.",
                "再開する前に元の会話で回答してください。"
            );
        } else if (state == "completed") {
            title = Localize("Task completed", "タスク完了");
            statusLabel = Localize("Acceptance checked", "成功条件を確認済み");
            attention = Localize(
                "The frozen acceptance checks have been verified.",
                "登録済みの成功条件を検証しました。"
            );
        } else {
            title = DeliveryStateLabel(state);
            statusLabel = DeliveryStateLabel(state);
            attention = S(run, "reason");
        }

        deliveryTitle.Text = title;
        // This keeps at most the first two non-blank entries. For example, done = ["a", "", "b",
        // "c"] gives "a; b" after the join below.
        string[] earlierWork = Rows(Get(understanding, "done"))
            .Select(item => Convert.ToString(item))
            .Where(item => !String.IsNullOrWhiteSpace(item))
            .Take(2)
            .ToArray();
        string[] remainingWork = Rows(Get(understanding, "remaining"))
            .Select(item => Convert.ToString(item))
            .Where(item => !String.IsNullOrWhiteSpace(item))
            .Take(2)
            .ToArray();
        var understandingProgress = new List<string>();
        if (earlierWork.Length > 0) {
            understandingProgress.Add(
                Localize("Earlier work reported: ", "報告されたこれまでの作業: ") +
                String.Join("; ", earlierWork)
            );
        }
        if (remainingWork.Length > 0) {
            understandingProgress.Add(
                Localize("Remaining work: ", "残りの作業: ") +
                String.Join("; ", remainingWork)
            );
        }
        // Only step-style labels pass their instruction into the summary. The returned string is
        // compared with nextInstruction later to avoid showing the same step twice. Approval and
        // approved scopes pass "" instead.
        string duplicatedNext = RenderUnderstandingSummary(
            understanding,
            new[] {
                Localize("Next step", "次の手順"),
                Localize("Current step", "現在の手順"),
                Localize("Queued step", "待機中の手順")
            }.Contains(nextLabel) ? nextInstruction : ""
        );
        // This is read only after RenderUnderstandingSummary has run, so any visibility change
        // that call makes to the summary panel is seen here.
        bool progressIsSummarized = Find<StackPanel>(
            "DeliveryUnderstandingSummary"
        ).Visibility == Visibility.Visible;
        var understandingProgressElement = Find<TextBlock>(
            "DeliveryUnderstandingProgress"
        );
        understandingProgressElement.Text = String.Join(
            "\n",
            understandingProgress
        );
        // The fallback progress lines appear only when the summary panel is collapsed and at least
        // one done or remaining line exists, so the two never show together.
        understandingProgressElement.Visibility = Find<StackPanel>(
            "DeliveryUnderstandingSummary"
        ).Visibility == Visibility.Collapsed &&
            understandingProgress.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        deliveryState.Text = statusLabel;
        // These are recovery cases where work proceeds on its own: exec-resume, or app-server with
        // canPause true. All other recovery_required runs count as needing a person.
        bool recoveryCanContinue =
            state == "recovery_required" &&
            (S(run, "capability") == "codex_exec_resume" ||
             (S(run, "capability") == "codex_app_server" &&
              Get(run, "canPause") is bool && (bool)Get(run, "canPause")));
        // This flag drives the pill, the attention panel emphasis and the panel's visibility rule.
        // For example, state failed gives true, while recovery_required with codex_exec_resume
        // gives false.
        bool requiresPeopleAttention =
            awaitingApproval ||
            awaitingCodexCheckpoint ||
            phase == "needs_clarification" ||
            (Array.Exists(
                new[] {
                    "blocked", "verification_pending", "failed",
                    "budget_exhausted"
                },
                item => item == state) ||
             (state == "recovery_required" && !recoveryCanContinue));
        Border statePill = Find<Border>("DeliveryStatePill");
        // Resource references rather than fixed brushes are used, so the colors follow whatever
        // values those keys hold in the resources.
        statePill.SetResourceReference(
            Border.BackgroundProperty,
            requiresPeopleAttention ? "AttentionBackground" : "Control"
        );
        statePill.SetResourceReference(
            Border.BorderBrushProperty,
            requiresPeopleAttention ? "AttentionBorder" : "Line"
        );
        deliveryState.SetResourceReference(
            TextBlock.ForegroundProperty,
            requiresPeopleAttention ? "AttentionInk" : "Muted"
        );
        Find<TextBlock>("DeliveryStatusProvider").Text =
            ProviderLabel(S(run, "provider"));
        // Priority runs as follows: a provider-only report first, then the phases with no criteria
        // yet, then counts. For example, verified 2 and total 5 shows "2 / 5" after the localized
        // prefix, and total 0 shows the no-checks text.
        deliveryVerification.Text = state == "reported_done"
            ? Localize(
                "Provider report only · no independent verification",
                "提供元の報告のみ · 独立検証なし"
            )
            : phase == "understanding" || phase == "needs_clarification"
                ? Localize(
                    "Acceptance checks not yet established",
                    "成功条件はまだ確定していません"
                )
                : total > 0
                    ? Localize("Verified criteria: ", "検証済みの条件: ") +
                      verified + " / " + total
                    : Localize(
                        "No acceptance checks shown",
                        "成功条件は表示されていません"
                    );
        // The verification line is hidden only while the summary panel is visible and the state is
        // active or paused.
        deliveryVerification.Visibility =
            progressIsSummarized &&
                Array.Exists(
                    new[] { "active", "paused" },
                    item => item == state
                )
            ? Visibility.Collapsed
            : Visibility.Visible;
        deliveryAttention.Text = attention;
        Border attentionPanel = Find<Border>("DeliveryAttentionPanel");
        // This is hidden when attention is empty, or when the summary is visible and nothing needs
        // a person. It is assigned again further down.
        attentionPanel.Visibility =
            (progressIsSummarized && !requiresPeopleAttention) ||
            attention == ""
                ? Visibility.Collapsed
                : Visibility.Visible;
        // Emphasis is a 2-unit left border with a 16-unit left inset. The non-attention case drops
        // both border and padding to zero.
        attentionPanel.BorderThickness = requiresPeopleAttention
            ? new Thickness(2, 0, 0, 0)
            : new Thickness(0);
        attentionPanel.Padding = requiresPeopleAttention
            ? new Thickness(16, 8, 8, 8)
            : new Thickness(0);
        attentionPanel.SetResourceReference(
            Border.BackgroundProperty,
            requiresPeopleAttention ? "AttentionBackground" : "Background"
        );
        attentionPanel.SetResourceReference(
            Border.BorderBrushProperty,
            requiresPeopleAttention ? "AttentionBorder" : "Line"
        );
        deliveryAttention.SetResourceReference(
            TextBlock.ForegroundProperty,
            requiresPeopleAttention ? "AttentionInk" : "Muted"
        );
        deliveryNextLabel.Text = nextLabel;
        deliveryNext.Text = nextInstruction;
        // Approval text is cleared on every render, and this method never fills it.
        deliveryApproval.Text = "";
        // The card is shown only for a non-empty instruction. Under a step label it is also hidden
        // when the summary already returned the same text; for example, "Current step" with "run
        // tests" echoed back by the summary stays collapsed.
        deliveryNextCard.Visibility =
            nextInstruction != "" &&
            (duplicatedNext != nextInstruction ||
             !new[] {
                 Localize("Next step", "次の手順"),
                 Localize("Current step", "現在の手順"),
                 Localize("Queued step", "待機中の手順")
             }.Contains(nextLabel))
                ? Visibility.Visible
                : Visibility.Collapsed;
        // This is narrower than requiresPeopleAttention. Only a pending approval or a Codex
        // checkpoint highlights the next card.
        bool nextNeedsPersonAttention =
            awaitingApproval || awaitingCodexCheckpoint;
        deliveryNextCard.BorderThickness = nextNeedsPersonAttention
            ? new Thickness(2, 0, 0, 0)
            : new Thickness(0);
        deliveryNextCard.Padding = nextNeedsPersonAttention
            ? new Thickness(16, 8, 8, 8)
            : new Thickness(0);
        deliveryNextCard.SetResourceReference(
            Border.BorderBrushProperty,
            nextNeedsPersonAttention ? "AttentionBorder" : "Line"
        );
        // While the session's turn is running, a fixed message wins. Otherwise this uses the first
        // non-empty line of attention, so "A\r\nB" gives "A", and it falls back to nextInstruction
        // when attention is empty.
        deliveryObjective.Text = SessionTurnRunning(SelectedSession())
            ? Localize(
                "We'll check what remains when this turn finishes.",
                "このターンが終了したら残りの作業を確認します。"
            )
            : attention != ""
                ? attention.Split(new[] { '\r', '\n' },
                      StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault() ?? ""
                : nextInstruction;
        // Whatever the earlier rule chose, the panel ends collapsed. The first line of attention
        // still reaches the user through deliveryObjective above. The understanding heading and
        // inferred goal are hidden as well.
        attentionPanel.Visibility = Visibility.Collapsed;
        Find<TextBlock>("DeliveryUnderstandingHeading").Visibility =
            Visibility.Collapsed;
        Find<TextBlock>("DeliveryInferredGoal").Visibility =
            Visibility.Collapsed;
    }
    #endregion
}
