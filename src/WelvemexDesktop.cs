/*
 * Starts the desktop window and keeps one instance of it per user. A plain launch, without
 * --selected or --fixture, runs the bundled node runtime on the bootstrap script with --desktop
 * and passes its exit code back. A selected launch takes a per-user named mutex. If another
 * instance already holds it, this one signals that instance through a named event and exits. The
 * owner runs the WPF window while a background thread waits on that event and reveals the window
 * on the UI dispatcher. The static helpers read loosely typed dictionaries and arrays, the shapes
 * JavaScriptSerializer yields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
internal partial class WelvemexDesktop : Window {
  private Process host;
  private StreamWriter input;
  private string quitId;
  private bool technicalExpanded, fullResultExpanded, allCriteriaExpanded;
  private Window settings;
  private TabControl settingsTabs;
  private int settingsTabIndex;
  private TextBlock codexHookInfo, claudeHookInfo;
  private Window actionDialog;
  private TextBlock actionDialogMessage;
  private bool actionDialogBusy;
  private bool themeLight;
  private CheckBox sessionTracking;
  private StackPanel sessionEnrollment, sessionManagedFields;
  private TextBlock sessionTitle, sessionLocation, sessionCapability, sessionMessage;
  private TextBox sessionGoal, sessionCriteria, sessionMinutes, sessionAttempts;
  private TextBox sessionFailures;
  private ComboBox sessionMode, sessionPolicy;
  private Button sessionSubmit, sessionAnalyze, sessionManualSubmit, sessionUnmonitor;
  private TextBlock pluginSetupInfo, accountInfo, connectionInfo, codexInfo;
  private TextBlock claudeInfo, updateInfo, versionInfo;
  private TextBox address;
  private Button pluginSetupButton, login, reconnect, codexLogin, claudeLogin, update, download, stopOther;
  /// <summary>
  /// Shared by Main and the reveal thread; stopping is volatile so the thread sees the flag once
  /// Main sets it.
  /// </summary>
  private static EventWaitHandle showEvent;
  private static Mutex mutex;
  private static volatile bool stopping;
  [DllImport("dwmapi.dll", PreserveSig = true)]
  private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
  private string L(string en, string jp) { return ja ? jp : en; }
  private string Localize(string en, string jp) { return L(en, jp); }
  /// <summary>
  /// Non-dictionary or null input yields an empty dictionary, so lookups can be chained without
  /// null checks.
  /// </summary>
  private static Dictionary<string,object> Obj(object value) {
    return value as Dictionary<string,object> ?? new Dictionary<string,object>();
  }
  private static object Get(Dictionary<string,object> obj, string key) {
    object value; return obj.TryGetValue(key, out value) ? value : null;
  }
  /// <summary>
  /// A missing key gives null from Get, which comes back as an empty string.
  /// </summary>
  private static string S(Dictionary<string,object> obj, string key) {
    return Convert.ToString(Get(obj, key)) ?? "";
  }
  /// <summary>
  /// Accepts object[] or ArrayList. Anything else, null included, yields an empty array.
  /// </summary>
  private static object[] Rows(object value) {
    object[] rows = value as object[];
    if (rows == null) {
      var list = value as ArrayList;
      if (list == null) { return new object[0]; }
      rows = list.ToArray();
    }
    return rows;
  }
  private static string Quote(string value) { return ProcessArguments.Quote(value); }
  [STAThread] private static int Main(string[] args) {
    try {
      if ((!args.Contains("--selected")) && !args.Contains("--fixture")) {
  var dir = AppDomain.CurrentDomain.BaseDirectory;
    var wrapper = Process.Start(new ProcessStartInfo(Path.Combine(dir,
    "runtime/node.exe"), Quote(Path.Combine(dir, "cli/src/" +
    "windows-bootstrap.js")) + " --desktop") { UseShellExecute = false,
      CreateNoWindow = true });
        // The launcher blocks until the wrapper exits, so the wrapper's exit code becomes this
        // process's result.
        using (wrapper) { wrapper.WaitForExit(); return wrapper.ExitCode; }
      }
      var preview = args.Contains("--fixture");
      // The user SID keeps each user's instance separate, and the .Preview suffix keeps fixture
      // runs from colliding with normal ones.
      var name = @"Local\WELVEMEX.Desktop." + WindowsIdentity.GetCurrent().User.Value +
        (preview ? ".Preview" : "");
      bool createdNew;
      mutex = new Mutex(true, name, out createdNew);
      showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Show");
      // Without ownership of the mutex, another instance is running; waking its reveal thread and
      // returning 0 hands focus to it.
      if (!createdNew) { showEvent.Set(); return 0; }
      // Closing the window does not end the app; only an explicit Shutdown makes Run return.
      var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
      var window = new WelvemexDesktop(args);
      // The event is AutoReset, so each Set wakes one WaitOne and yields one Reveal.
      var reveal = new Thread(() => { while (true) {
        showEvent.WaitOne(); if (stopping) { return; }
        if (!window.Dispatcher.HasShutdownStarted) {
          window.Dispatcher.BeginInvoke(new Action(window.Reveal));
        }
      } });
      reveal.IsBackground = true;
      reveal.Start();
      app.Run(window);
      // The flag must be set before the final Set, so the woken thread returns instead of
      // revealing again.
      stopping = true; showEvent.Set();
      // The handle is disposed only if the thread has exited, because a thread still waiting would
      // otherwise touch a disposed handle.
      if (reveal.Join(1000)) { showEvent.Dispose(); }
      mutex.ReleaseMutex(); mutex.Dispose();
      return 0;
    } catch (Exception exception) {
      // With --evidence followed by a directory, the error text goes to a file there instead of a
      // message box.
      var index = Array.IndexOf(args, "--evidence");
      if (index >= 0 && index + 1 < args.Length) {
        Directory.CreateDirectory(args[index + 1]);
        File.WriteAllText(Path.Combine(args[index + 1], "desktop-ui-error.txt"), exception.ToString());
      } else { MessageBox.Show("Could not start WELVEMEX. " + exception.Message, "WELVEMEX"); }
      return 1;
    }
  }
}
