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
  private readonly JavaScriptSerializer json = new JavaScriptSerializer();
  private readonly string root;
  private string evidence, selected;
  private readonly bool ja;
  private Grid view;
  private Grid taskSidebar, deliverySidebar;
  private Border taskPage, deliveryPage;
  private Border deliveryPolicyPanel, deliveryNextCard;
  private ListBox tasks, deliveryPicker;
  private RichTextBox body;
  private Button connection, openWeb, navDelivery, navTasks;
  private Button deliveryEmptySetup, deliveryStart;
  private TextBlock title, state, notice, count, connectionText, empty;
  private WrapPanel links;
  private Process host;
  private StreamWriter input;
  private Forms.NotifyIcon tray;
  private DispatcherTimer watchdog;
  private Dictionary<string, object> status, fixture = new Dictionary<string, object>();
  private string itemsSignature, detailSignature, web, quitId, requested;
  private string handoffRequestId, handoffIdentity;
  private Dictionary<string, object> selectedDetail = new Dictionary<string, object>();
  private bool technicalExpanded, fullResultExpanded, allCriteriaExpanded, rendering;
  private Dictionary<string, Button> pending = new Dictionary<string, Button>();
  private DateTime received;
  private bool exiting;
  private Window settings;
  private TabControl settingsTabs;
  private int settingsTabIndex;
  private TextBlock codexHookInfo, claudeHookInfo, deliveryInfo;
  private TextBlock deliveryActionMessage;
  private StackPanel deliveryPlan, deliveryActivity, deliveryEvidence;
  private StackPanel actionAssociationGroup;
  private TextBlock actionAssociationLabel, actionDeadlineLabel;
  private DockPanel actionDeadlineGroup;
  private Button actionAssociationChange, actionDeadlineReview;
  private Dictionary<string, object> actionSelection;
  private Window actionDialog;
  private TextBlock actionDialogMessage;
  private string actionDialogIdentity, actionDialogRequest;
  private bool actionDialogBusy;
  private List<Control> actionDialogControls;
  private Dictionary<Control, bool> actionDialogEnabled;
  private ComboBox deliveryCriterionPicker, deliveryPolicyPicker;
  private Button deliveryPause, deliveryResume, deliveryReplan,
    deliveryApprove, deliveryReject, deliveryStop, deliveryVerify,
    deliveryPolicyApply;
  private TextBlock deliveryCount, deliveryTitle, deliveryObjective;
  private TextBlock deliveryState, deliveryVerification, deliveryNext;
  private TextBlock deliveryNextLabel;
  private TextBlock deliveryAttention, deliveryApproval, deliverySampleBanner;
  private Expander deliveryTaskSettings;
  private StackPanel deliveryHomeEmpty, deliveryOverview, deliveryVerifyPanel;
  private bool deliveryPageSelected, themeLight;
  private object[] deliveryRuns;
  private string selectedDeliveryIdentity, deliveryListSignature;
  private List<string> deliveryPendingManualCriteria;
  private List<int> displayedSessionIndexes;
  private bool refreshingDelivery;
  private string policySelectionIdentity, lastShownPolicy, answerIdentity;
  private bool refreshingPolicy;
  private object[] sessionCandidates, conflicts;
  private string enrollmentIdentity, autoContinueRequestId;
  private string sessionDetailsIdentity;
  private CheckBox sessionTracking;
  private readonly Dictionary<string, EnrollmentDraft> enrollmentDrafts =
    new Dictionary<string, EnrollmentDraft>();
  private StackPanel sessionEnrollment, sessionManagedFields;
  private TextBlock sessionTitle, sessionLocation, sessionCapability, sessionMessage;
  private TextBox sessionGoal, sessionCriteria, sessionMinutes, sessionAttempts;
  private TextBox sessionFailures, deliveryAnswer;
  private ComboBox sessionMode, sessionPolicy;
  private Button sessionSubmit, sessionAnalyze, sessionManualSubmit, sessionUnmonitor;
  private Button deliveryAnswerSubmit;
  private TextBlock pluginSetupInfo, accountInfo, connectionInfo, codexInfo;
  private TextBlock claudeInfo, updateInfo, versionInfo;
  private TextBox address;
  private Button pluginSetupButton, login, reconnect, codexLogin, claudeLogin, update, download, stopOther;
  private static EventWaitHandle showEvent;
  private static Mutex mutex;
  private static volatile bool stopping;
  [DllImport("dwmapi.dll", PreserveSig = true)]
  private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
  private string L(string en, string jp) { return ja ? jp : en; }
  private static Dictionary<string,object> Obj(object value) {
    return value as Dictionary<string,object> ?? new Dictionary<string,object>();
  }
  private static object Get(Dictionary<string,object> obj, string key) {
    object value; return obj.TryGetValue(key, out value) ? value : null;
  }
  private static string S(Dictionary<string,object> obj, string key) {
    return Convert.ToString(Get(obj, key)) ?? "";
  }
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
        using (wrapper) { wrapper.WaitForExit(); return wrapper.ExitCode; }
      }
      var preview = args.Contains("--fixture");
      var name = @"Local\WELVEMEX.Desktop." + WindowsIdentity.GetCurrent().User.Value +
        (preview ? ".Preview" : "");
      bool createdNew;
      mutex = new Mutex(true, name, out createdNew);
      showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Show");
      if (!createdNew) { showEvent.Set(); return 0; }
      var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
      var window = new WelvemexDesktop(args);
      var reveal = new Thread(() => { while (true) {
        showEvent.WaitOne(); if (stopping) { return; }
        if (!window.Dispatcher.HasShutdownStarted) {
          window.Dispatcher.BeginInvoke(new Action(window.Reveal));
        }
      } });
      reveal.IsBackground = true;
      reveal.Start();
      app.Run(window);
      stopping = true; showEvent.Set();
      if (reveal.Join(1000)) { showEvent.Dispose(); }
      mutex.ReleaseMutex(); mutex.Dispose();
      return 0;
    } catch (Exception exception) {
      var index = Array.IndexOf(args, "--evidence");
      if (index >= 0 && index + 1 < args.Length) {
        Directory.CreateDirectory(args[index + 1]);
        File.WriteAllText(Path.Combine(args[index + 1], "desktop-ui-error.txt"), exception.ToString());
      } else { MessageBox.Show("Could not start WELVEMEX. " + exception.Message, "WELVEMEX"); }
      return 1;
    }
  }
}
