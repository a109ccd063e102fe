/*
 * A WPF window part that runs a Node child process as its back end and shows what that process
 * reports. StartHost launches the child, and StartStatusReader reads its stdout on a background
 * thread. The bytes go to DesktopStatusFrames, whose line callback marshals each line onto the UI
 * thread into Frame. Frame sends "status" payloads to Render, "task_detail" payloads to Detail,
 * and settles "result" frames against ids handed out by Send. Send writes one JSON command per
 * line to the child's stdin. Most shared fields (host, input, pending, selected, requested,
 * status) are read and written only on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

internal partial class WelvemexDesktop : Window {
  /// <summary>
  /// The "as" cast yields null both when no element has the name and when the element is not a T,
  /// so callers must null-check.
  /// </summary>
  private T Find<T>(string name) where T : class {
    return view.FindName(name) as T;
  }

  private Brush ResourceBrush(string key) {
    return (Brush)Resources[key];
  }

  /// <summary>
  /// Resource references, unlike direct brush assignment, follow later Theme calls that replace the
  /// brushes in Resources.
  /// </summary>
  private void AttentionAction(Button button, bool attention) {
    button.SetResourceReference(Control.BackgroundProperty, attention ? "AttentionCta" : "Accent");
    button.SetResourceReference(Control.ForegroundProperty, attention ? "AttentionCtaInk" : "PrimaryInk");
  }

  /// <summary>
  /// The theme is light when lightOverride says so or, with no override, when the registry value
  /// AppsUseLightTheme is nonzero; the default of 1 makes a missing value light.
  /// </summary>
  private void Theme(bool? lightOverride = null) {
    bool light = lightOverride.HasValue
      ? lightOverride.Value
      : Convert.ToInt32(Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "AppsUseLightTheme", 1)) != 0;
    // keys, dark and bright are parallel arrays read by the same index, so they must keep equal
    // length and order; for example, index 6 is "Accent", which becomes #3B9EFF in dark and
    // #0075DE in light.
    string[] keys = { "Background", "Surface", "Ink", "Muted", "Control", "Line", "Accent", "PrimaryInk", "Selection", "Warning", "WarningInk", "Success", "SuccessInk", "Failure", "FailureInk", "AttentionInk", "AttentionBackground", "AttentionBorder", "AttentionCta", "AttentionCtaInk" };
    string[] dark = { "#141312", "#1A1918", "#F5F3F0", "#B8B3AD", "#252320", "#31302F", "#3B9EFF", "#1A1918", "#202D36", "#422819", "#F08A3A", "#193E30", "#9EBBA3", "#4B2929", "#FFB9B4", "#F08A3A", "#422819", "#694128", "#F08A3A", "#211A12" };
    string[] bright = { "#F6F5F4", "#FFFFFF", "#0D0D0D", "#615D59", "#F6F5F4", "#E6E6E6", "#0075DE", "#FFFFFF", "#E6F1FD", "#FDF0E6", "#A94700", "#E3F5E9", "#3D7650", "#FDE9E6", "#922F28", "#A94700", "#FDF0E6", "#E8BB9B", "#A94700", "#FFFFFF" };
    for (int index = 0; index < keys.Length; index++) {
      // Each call stores new brush objects, so only elements bound by resource reference pick up
      // the change; brushes assigned directly keep the old instance.
      Resources[keys[index]] = new SolidColorBrush((Color)ColorConverter.ConvertFromString((light ? bright : dark)[index]));
    }
    themeLight = light;
    // Set after the loop so SelectionBorder is the same brush instance as the freshly created
    // Accent.
    Resources["SelectionBorder"] = ResourceBrush("Accent");
    // In high contrast the palette is replaced with system brushes, and the three status tones
    // collapse to plain window colours.
    if (SystemParameters.HighContrast) {
      Resources["Background"] = Resources["Surface"] = Resources["Control"] = SystemColors.WindowBrush;
      Resources["Ink"] = Resources["Muted"] = SystemColors.WindowTextBrush;
      Resources["Selection"] = SystemColors.WindowBrush;
      Resources["SelectionBorder"] = Resources["Accent"] = Resources["Line"] = SystemColors.HighlightBrush;
      Resources["PrimaryInk"] = SystemColors.HighlightTextBrush;
      foreach (string tone in new[] { "Warning", "Success", "Failure" }) {
        Resources[tone] = SystemColors.WindowBrush;
        Resources[tone + "Ink"] = SystemColors.WindowTextBrush;
      }
      Resources["AttentionInk"] = SystemColors.WindowTextBrush;
      Resources["AttentionBackground"] = SystemColors.WindowBrush;
      Resources["AttentionBorder"] = Resources["AttentionCta"] = SystemColors.HighlightBrush;
      Resources["AttentionCtaInk"] = SystemColors.HighlightTextBrush;
    }
    // Item-level "Selection" resources shadow the window's, so they are refreshed by hand to track
    // the new AttentionBackground brush.
    if (deliveryPicker != null) {
      foreach (ListBoxItem item in deliveryPicker.Items.OfType<ListBoxItem>()) {
        if (item.Resources.Contains("Selection")) {
          item.Resources["Selection"] = ResourceBrush("AttentionBackground");
        }
      }
    }
    // Before the window has a native handle, Handle is zero and the title-bar call is skipped, so
    // a Theme call made before the window is shown only sets brushes.
    IntPtr handle = new WindowInteropHelper(this).Handle;
    if (handle != IntPtr.Zero) {
      const int immersiveDarkMode = 20;
      // Dark title bar only when the theme is dark and high contrast is off.
      int useDark = light || SystemParameters.HighContrast ? 0 : 1;
      DwmSetWindowAttribute(handle, immersiveDarkMode, ref useDark, sizeof(int));
    }
    // navDelivery is null until the view exists. Re-running ShowHomePage reassigns the nav
    // backgrounds, which are set directly and would otherwise keep the previous Selection brush.
    if (navDelivery != null) {
      ShowHomePage(deliveryPageSelected);
    }
  }

  /// <summary>
  /// Restoring to Normal after Show brings a minimized window back before Activate gives it focus.
  /// </summary>
  private void Reveal() {
    Show();
    WindowState = WindowState.Normal;
    Activate();
  }

  /// <summary>
  /// Exactly one sidebar/page pair is visible, and the matching nav button gets the Selection
  /// background.
  /// </summary>
  private void ShowHomePage(bool delivery) {
    deliveryPageSelected = delivery;
    deliverySidebar.Visibility = delivery ? Visibility.Visible : Visibility.Collapsed;
    deliveryPage.Visibility = delivery ? Visibility.Visible : Visibility.Collapsed;
    taskSidebar.Visibility = delivery ? Visibility.Collapsed : Visibility.Visible;
    taskPage.Visibility = delivery ? Visibility.Collapsed : Visibility.Visible;
    navDelivery.Background = delivery ? ResourceBrush("Selection") : Brushes.Transparent;
    navTasks.Background = delivery ? Brushes.Transparent : ResourceBrush("Selection");
    AutomationProperties.SetName(navDelivery, Localize("Sessions", "会話"));
    AutomationProperties.SetName(navTasks, Localize("Tasks", "タスク"));
  }

  /// <summary>
  /// A still-running host is asked to reconnect rather than restarted. A dead one is disposed
  /// before a new process replaces it.
  /// </summary>
  private void StartHost() {
    if (host != null && !host.HasExited) {
      Send("reconnect", null);
      return;
    }
    if (host != null) {
      host.Dispose();
    }
    // received is reset so the idle measure starts from this launch.
    received = DateTime.UtcNow;
    connectionText.Text = Localize("Connecting…", "接続中…");
    try {
      var info = new ProcessStartInfo(Path.Combine(root, "runtime/node.exe"), Quote(Path.Combine(root, "cli/src/desktop-host.js"))) {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8,
        StandardErrorEncoding = Encoding.UTF8
      };
      host = new Process { StartInfo = info, EnableRaisingEvents = true };
      // The local copy lets each callback compare against the current host field and ignore events
      // from a process that has since been replaced.
      Process process = host;
      process.Exited += (sender, args) => {
        Dispatcher.BeginInvoke(new Action(() => {
          if (host != process) {
            return;
          }
          // exiting is set by the quit result in Frame, so a deliberate quit ends the application
          // instead of showing a disconnect.
          if (exiting) {
            Application.Current.Shutdown();
            return;
          }
          Disconnected(Localize("Service stopped. Open settings to reconnect.", "サービスが停止しました。設定から再接続してください。"));
        }));
      };
      process.Start();
      // No BOM and AutoFlush, so the child's first line parses cleanly and each WriteLine in Send
      // reaches it at once.
      input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
      StartStatusReader(process);
    } catch {
      host = null;
      Disconnected(Localize("Could not start WELVEMEX. Reinstall or reconnect.", "WELVEMEX を開始できません。再インストールまたは再接続してください。"));
    }
  }

  private void StartStatusReader(Process process) {
    var reader = new Thread(() => {
      var frames = new DesktopStatusFrames(DesktopStatusFrames.MaximumBytes);
      var buffer = new byte[16384];
      // These callbacks run on the reader thread. BeginInvoke moves the work to the UI thread, and
      // the host check drops lines from a superseded process.
      Action<string> onLine = line => Dispatcher.BeginInvoke(new Action(() => {
        if (host == process) {
          Frame(line);
        }
      }));
      Action onOverflow = () => Dispatcher.BeginInvoke(new Action(() => {
        if (host == process) {
          Disconnected(Localize("Service response was too large.", "サービスから大きすぎる応答を受信しました。"));
        }
      }));
      try {
        int read;
        // Read returns 0 at end of stream, which ends the thread. Closing or disposing the stream
        // surfaces as the swallowed exceptions.
        while ((read = process.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0) {
          frames.Push(buffer, read, onLine, onOverflow);
        }
      } catch (IOException) {
      } catch (ObjectDisposedException) {
      }
    }) { IsBackground = true };
    reader.Start();
    // Stderr is drained and discarded so the child does not stall once the redirected pipe buffer
    // fills.
    ThreadPool.QueueUserWorkItem(state => {
      var buffer = new byte[4096];
      try {
        while (process.StandardError.BaseStream.Read(buffer, 0, buffer.Length) > 0) {
        }
      } catch (IOException) {
      } catch (ObjectDisposedException) {
      }
    });
  }

  private void Frame(string line) {
    try {
      var frame = json.Deserialize<Dictionary<string, object>>(line);
      string type = S(frame, "type");
      if (type == "status") {
        received = DateTime.UtcNow;
        Render(Obj(Get(frame, "status")));
      } else if (type == "task_detail" && S(frame, "id") == requested && S(frame, "taskKey") == selected) {
        Detail(Obj(Get(frame, "task")));
      } else if (type == "error") {
        // Conflicts are stored before Disconnected runs.
        conflicts = Rows(Get(frame, "conflicts"));
        Disconnected(S(frame, "message"));
      } else if (type == "result") {
        string id = S(frame, "id");
        Button button;
        // When the id is not pending, button stays null, and the delivery-button branch below is
        // skipped.
        if (pending.TryGetValue(id, out button)) {
          button.IsEnabled = true;
          pending.Remove(id);
        }
        object okValue = Get(frame, "ok");
        // Only a real boolean true counts as success; a missing or non-boolean "ok" is treated as
        // failure.
        bool ok = okValue is bool && (bool)okValue;
        if (id == actionDialogRequest) {
          actionDialogRequest = "";
          SetActionDialogBusy(false);
          if (actionDialog != null) {
            // If the selection moved since the dialog opened, the dialog closes without acting on
            // the outcome.
            if (actionDialogIdentity != DeliveryIdentity(actionSelection)) {
              actionDialog.Close();
            } else if (ok) {
              actionDialog.Close();
              Send("refresh", null);
            } else {
              actionDialogMessage.Text = S(frame, "message") != "" ? S(frame, "message") : Localize("Could not save. Reload and try again.", "保存できませんでした。再読み込みしてください。");
            }
          }
        }
        if (button != null) {
          // For these delivery and session buttons, both message lines are updated and a refresh
          // is requested so the shown state catches up.
          var deliveryButtons = new[] { deliveryPause, deliveryResume, deliveryReplan, deliveryApprove, deliveryReject, deliveryStop, deliveryVerify, deliveryPolicyApply, sessionSubmit, sessionManualSubmit, sessionUnmonitor, deliveryAnswerSubmit };
          if (deliveryButtons.Contains(button)) {
            deliveryActionMessage.Text = ok ? Localize("Action accepted. Refreshing status.", "操作を受け付けました。状態を更新します。") : Localize("Action failed. Refresh status and try again.", "操作を完了できませんでした。状態を更新してください。");
            sessionMessage.Text = ok ? Localize("Request accepted. Refreshing the selected session.", "リクエストを受け付けました。会話を更新します。") : S(frame, "message");
            Send("refresh", null);
          }
        }
        if (id == handoffRequestId) {
          handoffRequestId = "";
          if (ok && selectedDeliveryIdentity == handoffIdentity) {
            OpenOriginalSession();
          }
          handoffIdentity = "";
        }
        if (id == autoContinueRequestId) {
          autoContinueRequestId = "";
          RenderSessionAutoContinue(SelectedSession());
          if (!ok) {
            sessionMessage.Text = Localize("Could not save Auto-continue. Try again.", "自動継続を保存できませんでした。再試行してください。");
            deliveryActionMessage.Text = sessionMessage.Text;
          }
          Send("refresh", null);
        }
        // A successful quit closes settings and the window. A failed one clears quitId so quitting
        // can be tried again.
        if (id == quitId) {
          if (ok) {
            exiting = true;
            if (settings != null) {
              settings.Close();
            }
            Close();
            Application.Current.Shutdown();
          } else {
            quitId = null;
          }
        }
        // Any failed result also writes the general notice, which the next Render resets.
        if (!ok) {
          notice.Text = Localize("Action could not finish. Refresh and try again.", "操作を完了できませんでした。更新して再試行してください。");
        }
      }
    } catch {
      Disconnected(Localize("Could not read service status.", "サービスの状態を読み取れません。"));
    }
  }

  /// <summary>
  /// Returns the request id that Frame matches against result and detail frames. It returns
  /// "fixture" in preview mode and "" when the write fails, after reporting the disconnect.
  /// </summary>
  private string Send(string action, Button button, bool force = false, Dictionary<string, object> fields = null) {
    if (fixture != null) {
      return "fixture";
    }
    string id = Guid.NewGuid().ToString("N");
    try {
      // Throwing sends a missing or exited host through the same disconnect path as a failed
      // write.
      if (host == null || host.HasExited) {
        throw new IOException();
      }
      // fields are merged after the base keys, so a field named id, action or force overwrites
      // them.
      var message = new Dictionary<string, object> { { "id", id }, { "action", action }, { "force", force } };
      if (action == "task_detail") {
        message["taskKey"] = selected;
      }
      if (fields != null) {
        foreach (var field in fields) {
          message[field.Key] = field.Value;
        }
      }
      input.WriteLine(json.Serialize(message));
      if (button != null) {
        button.IsEnabled = false;
        pending[id] = button;
        // If no result arrives in 20 seconds, the button is re-enabled and a notice is shown.
        // pending.Remove returns false once Frame has already settled the id, so the timer then
        // does nothing.
        var timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        timeout.Tick += (sender, args) => {
          timeout.Stop();
          if (pending.Remove(id)) {
            button.IsEnabled = true;
            notice.Text = Localize("The action is taking longer than expected. Refresh to check its status.", "操作に時間がかかっています。更新して状態を確認してください。");
          }
        };
        timeout.Start();
      }
    } catch {
      Disconnected(Localize("Service unavailable. Open settings to reconnect.", "サービスに接続できません。設定から再接続してください。"));
      return "";
    }
    return id;
  }

  private void Render(Dictionary<string, object> next) {
    status = next;
    web = S(status, "webOrigin");
    openWeb.IsEnabled = ValidLink(web);
    var auth = Obj(Get(status, "auth"));
    var link = Obj(Get(status, "connection"));
    string authState = S(auth, "state");
    string linkState = S(link, "state");
    // Sign-in takes priority over link state. For example, signed_in with "connecting" gives the
    // Selection background with Ink text, because no SelectionInk key exists.
    string tone = authState != "signed_in" ? "Warning" : linkState == "online" ? "Success" : linkState == "connecting" ? "Selection" : "Failure";
    connection.Background = ResourceBrush(tone);
    connection.Foreground = ResourceBrush(tone == "Selection" ? "Ink" : tone + "Ink");
    connectionText.Text = authState != "signed_in" ? Localize("Sign-in required", "ログインが必要です") : linkState == "online" ? Localize("Connected", "接続済み") : linkState == "connecting" ? Localize("Connecting…", "接続中…") : Localize("Connection needs attention", "接続を確認してください");
    tray.Text = "WELVEMEX · " + connectionText.Text;
    var taskStatus = Obj(Get(status, "tasks"));
    object[] items = Rows(Get(taskStatus, "items"));
    count.Text = Localize("Tasks · ", "タスク · ") + S(taskStatus, "activeCount") + Localize(" running", " 件実行中");
    string previous = selected;
    // The serialized items act as a change signature, so the list is rebuilt only when the task
    // rows differ from the last frame.
    string signature = json.Serialize(items);
    if (signature != itemsSignature) {
      itemsSignature = signature;
      rendering = true;
      tasks.Items.Clear();
      foreach (object row in items) {
        var task = Obj(row);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = S(task, "label"), FontSize = Typography.Body, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = S(task, "label") });
        string taskState = S(task, "state");
        var stateText = new TextBlock { Text = TaskSymbol(taskState) + "  " + TaskLabel(taskState), Margin = new Thickness(0, 8, 0, 0), FontSize = Typography.Metadata, FontWeight = FontWeights.SemiBold };
        stateText.SetResourceReference(TextBlock.ForegroundProperty, TaskTone(taskState));
        panel.Children.Add(stateText);
        var item = new ListBoxItem { Content = panel, Tag = task };
        AutomationProperties.SetName(item, S(task, "label"));
        tasks.Items.Add(item);
        // The previously selected key is reselected after a rebuild; otherwise the first row is
        // selected.
        if (S(task, "key") == previous) {
          tasks.SelectedItem = item;
        }
      }
      if (tasks.SelectedItem == null && tasks.Items.Count > 0) {
        tasks.SelectedIndex = 0;
      }
      empty.Text = Localize("No tasks yet. Start a task in your workspace.", "まだタスクがありません。ワークスペースでタスクを開始してください。");
      empty.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
      rendering = false;
    }
    // A changed selection resets the detail view through SelectTask. An unchanged one refreshes
    // the header and re-requests detail on every status frame.
    string current = tasks.SelectedItem == null ? "" : S(Obj(((ListBoxItem)tasks.SelectedItem).Tag), "key");
    if (current != previous) {
      SelectTask();
    } else if (current != "") {
      var task = Obj(((ListBoxItem)tasks.SelectedItem).Tag);
      title.Text = S(task, "label");
      SetTaskState(S(task, "state"));
      // Storing the new id makes Frame drop any earlier detail reply still in flight.
      requested = Send("task_detail", null);
    }
    // The notice is cleared on each render and then replaced by the reason of the first run
    // flagged as needing attention.
    notice.Text = fixture == null ? "" : Localize("Preview data", "プレビューデータ");
    var hooks = Obj(Get(status, "deliveryHooks"));
    object[] runs = Rows(Get(hooks, "runs"));
    foreach (object row in runs) {
      var run = Obj(row);
      object attention = Get(run, "needsAttention");
      if (attention is bool && (bool)attention) {
        notice.Text = Localize("Supervised session needs attention: ", "管理中の会話に確認が必要です: ") + S(run, "reason");
        break;
      }
    }
    deliveryInfo.Text = Localize("No supported local conversations found. Open Codex or Claude Code, then refresh this list. Discovery does not send a message.", "対応するローカル会話が見つかりません。Codex または Claude Code を開いて一覧を更新してください。会話の検索ではメッセージを送信しません。");
    var providers = Obj(Get(Obj(Get(status, "sessionSupervision")), "providers"));
    // Every non-empty provider reason is appended on its own line under the fixed help text.
    string[] reasons = providers.Select(pair => S(Obj(pair.Value), "reason")).Where(value => value != "").ToArray();
    if (reasons.Length > 0) {
      deliveryInfo.Text = deliveryInfo.Text + "\n\n" + string.Join("\n", reasons);
    }
    RenderDeliveryRuns(runs);
    RefreshSettings();
  }

  private string TaskLabel(string value) {
    if (new[] { "succeeded", "completed", "complete", "merge_ready", "pr_ready_for_review" }.Contains(value)) {
      return Localize("Completed", "完了");
    }
    if (value == "failed") {
      return Localize("Failed", "失敗");
    }
    if (value == "stopped" || value == "cancelled" || value == "canceled") {
      return Localize("Stopped", "停止");
    }
    // States outside the known groups are shown with underscores as spaces, so
    // "verification_pending" becomes "verification pending".
    return value.Replace('_', ' ');
  }

  private string TaskSymbol(string value) {
    if (new[] { "succeeded", "completed", "complete", "merge_ready", "pr_ready_for_review" }.Contains(value)) {
      return "✓";
    }
    if (value == "failed") {
      return "×";
    }
    if (value == "stopped" || value == "cancelled" || value == "canceled") {
      return "–";
    }
    if (value == "queued") {
      return "◷";
    }
    return "●";
  }

  /// <summary>
  /// Returns a resource key name, not a brush, so callers bind it by reference and the colour
  /// follows theme changes.
  /// </summary>
  private string TaskTone(string value) {
    if (new[] { "succeeded", "completed", "complete", "merge_ready", "pr_ready_for_review" }.Contains(value)) {
      return "SuccessInk";
    }
    if (value == "failed" || value == "budget_exhausted") {
      return "FailureInk";
    }
    if (new[] { "stopped", "cancelled", "canceled", "blocked", "recovery_required", "verification_pending", "paused" }.Contains(value)) {
      return "WarningInk";
    }
    if (new[] { "running", "queued", "coding", "active", "auto_resuming" }.Contains(value)) {
      return "Accent";
    }
    return "Muted";
  }

  private void SetTaskState(string value) {
    state.Text = TaskSymbol(value) + "  " + TaskLabel(value);
    state.SetResourceReference(TextBlock.ForegroundProperty, TaskTone(value));
  }

  /// <summary>
  /// Clears every per-task view flag and the cached detail before loading, so nothing from the
  /// previous task carries over. In preview mode, the detail is read from the fixture instead of
  /// being requested.
  /// </summary>
  private void SelectTask() {
    var item = tasks.SelectedItem as ListBoxItem;
    var task = Obj(item == null ? null : item.Tag);
    selected = S(task, "key");
    detailSignature = "";
    selectedDetail = new Dictionary<string, object>();
    technicalExpanded = false;
    fullResultExpanded = false;
    allCriteriaExpanded = false;
    links.Children.Clear();
    title.Text = selected == "" ? Localize("Your tasks", "タスク") : S(task, "label");
    SetTaskState(S(task, "state"));
    body.Document = Document();
    body.Document.Blocks.Add(new Paragraph(new Run(selected == "" ? Localize("Select a task to read its content.", "タスクを選択すると内容を表示します。") : Localize("Loading task…", "タスクを読み込み中…"))));
    if (selected != "") {
      if (fixture != null) {
        Detail(Obj(Get(Obj(Get(fixture, "details")), selected)));
        return;
      }
      requested = Send("task_detail", null);
    }
  }

  /// <summary>
  /// Uses the window's own font family so the task body matches the surrounding UI.
  /// </summary>
  private FlowDocument Document() {
    return new FlowDocument { FontFamily = FontFamily, FontSize = Typography.Body, PagePadding = new Thickness(0), LineHeight = 24 };
  }
}
