/*
 * Renders the selected task into a FlowDocument: summary, result cut at 600 characters, up to
 * three acceptance criteria, optional technical key/value lines, and a button per http or https
 * link. Three expansion flags control the cut-offs; each toggle flips one flag and calls Detail
 * again with selectedDetail. Detail skips the work when the serialized task plus the flags equal
 * the last signature, so a toggle redraws while a repeated unchanged task does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

// The Tasks page's detail: summary, result, acceptance criteria, technical details and links.
internal partial class WelvemexDesktop : Window {
    private const int ShortResultLength = 600, ShortCriteriaCount = 3;

    private void Detail(Dictionary<string, object> task) {
        // The flags are appended as booleans, such as "|TrueFalseFalse", so flipping one changes
        // the signature even when the task is unchanged.
        string signature = json.Serialize(task) + "|" + fullResultExpanded + allCriteriaExpanded + technicalExpanded;
        if (signature == detailSignature) return;
        detailSignature = signature; selectedDetail = task;
        // Links are cleared before the empty-task check, so an unavailable task shows no buttons
        // left over from the previous one.
        var document = Document(); links.Children.Clear();
        if (task.Count == 0) {
            document.Blocks.Add(new Paragraph(new Run(Localize("This task is not available.", "このタスクは利用できません。"))));
            body.Document = document; return;
        }
        DetailBlock(document, "", S(task, "summary"));
        string result = S(task, "result");
        if (result != "") {
            // A 601-character result, collapsed, shows its first 600 characters plus an ellipsis;
            // at exactly 600 nothing is cut and no toggle is added.
            bool shortened = result.Length > ShortResultLength && !fullResultExpanded;
            DetailBlock(document, Localize("Result", "結果"), shortened ? result.Substring(0, ShortResultLength) + "…" : result);
            if (result.Length > ShortResultLength) DetailToggle(document, fullResultExpanded ? Localize("Show less", "一部を表示") : Localize("Show the full result", "結果をすべて表示"), () => fullResultExpanded = !fullResultExpanded);
        }
        // A criterion may be a plain string or an object with a description; empty entries are
        // dropped before counting.
        string[] criteria = Rows(Get(task, "acceptanceCriteria")).Select(item => item as string ?? S(Obj(item), "description")).Where(item => item != "").ToArray();
        if (criteria.Length > 0) {
            DetailBlock(document, Localize("Acceptance criteria", "成功条件"), "");
            var list = new List();
            foreach (string criterion in allCriteriaExpanded ? criteria : criteria.Take(ShortCriteriaCount)) list.ListItems.Add(new ListItem(new Paragraph(new Run(criterion))));
            document.Blocks.Add(list);
            // With five criteria collapsed, three are listed and the button reads "Show all
            // criteria (5)".
            if (criteria.Length > ShortCriteriaCount) DetailToggle(document, allCriteriaExpanded ? Localize("Show fewer criteria", "条件を減らして表示") : Localize("Show all criteria", "すべての条件を表示") + " (" + criteria.Length + ")", () => allCriteriaExpanded = !allCriteriaExpanded);
        }
        var technical = Obj(Get(task, "technical"));
        if (technical.Count > 0) {
            DetailToggle(document, technicalExpanded ? Localize("Hide technical details", "技術的な詳細を隠す") : Localize("Show technical details", "技術的な詳細を表示"), () => technicalExpanded = !technicalExpanded);
            if (technicalExpanded) DetailBlock(document, Localize("Technical details", "技術的な詳細"), String.Join("\n", technical.Select(pair => pair.Key + ": " + Convert.ToString(pair.Value))));
        }
        // Links that fail ValidLink get no button; url is declared inside the loop, so each
        // delegate opens its own link.
        foreach (var link in Rows(Get(task, "links")).Select(Obj).Where(item => ValidLink(S(item, "url")))) {
            string url = S(link, "url");
            links.Children.Add(ActionButton(S(link, "label") != "" ? S(link, "label") + " ↗" : url, delegate { Open(url); }));
        }
        body.Document = document;
    }

    private void DetailBlock(FlowDocument document, string heading, string text) {
        if (heading != "") document.Blocks.Add(new Paragraph(new Run(heading)) { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) });
        if (text != "") document.Blocks.Add(new Paragraph(new Run(text)));
    }

    // A toggle flips its flag and renders the same task again.
    private void DetailToggle(FlowDocument document, string text, Action flip) {
        document.Blocks.Add(new BlockUIContainer(ActionButton(text, delegate { flip(); Detail(selectedDetail); })));
    }

    /// <summary>
    /// Accepts only absolute http and https URLs; relative paths and any other scheme are refused.
    /// </summary>
    private bool ValidLink(string url) {
        Uri uri;
        return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private void Open(string url) {
        // Checked again when opening, so only an http or https URL is handed to the shell.
        if (ValidLink(url)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
