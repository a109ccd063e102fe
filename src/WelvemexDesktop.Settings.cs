/*
 * Builds the settings window on first use and reuses it afterwards: a later call only activates
 * it, moves to the first tab if asked, and refreshes it. Each tab is a scrolling StackPanel from
 * SettingsTab; SettingText adds wrapped lines that are kept in fields for RefreshSettings to fill,
 * and ActionButton adds buttons whose handlers send named requests, passing their own button to
 * Send. The chosen tab survives closing, since Closed only clears the settings field while
 * settingsTabIndex keeps the last selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

// The settings window: account, connection, providers and their hooks, updates and version.
internal partial class WelvemexDesktop : Window {
    // firstTab opens it at the first tab; otherwise at the tab last shown.
    private void ShowSettings(bool firstTab) {
        // An open window is reused; settings is cleared on Closed, so a closed window is never
        // activated again.
        if (settings != null) { if (firstTab) settingsTabs.SelectedIndex = 0; settings.Activate(); RefreshSettings(); return; }
        // Sharing this window's font and resources lets theme keys resolve the same way; Owner
        // with CenterOwner keeps the dialog above the main window and centred on it.
        settings = new Window { Owner = this, Title = Localize("WELVEMEX settings", "WELVEMEX の設定"), Width = 560, Height = 560, WindowStartupLocation = WindowStartupLocation.CenterOwner, FontFamily = FontFamily, FontSize = Typography.Control, Resources = Resources };
        settings.SetResourceReference(Control.BackgroundProperty, "Background"); settings.SetResourceReference(Control.ForegroundProperty, "Ink");
        // settingsTabs must be assigned before any SettingsTab call, because SettingsTab adds its
        // TabItem to this field.
        settingsTabs = new TabControl { Margin = new Thickness(16), Resources = view.Resources };
        settingsTabs.SetResourceReference(Control.BackgroundProperty, "Surface"); settingsTabs.SetResourceReference(Control.BorderBrushProperty, "Line");
        var account = SettingsTab(Localize("Account", "アカウント"));
        accountInfo = SettingText(account);
        // The handler reads the login field only when clicked, by which time the button has been
        // assigned to it.
        login = ActionButton(Localize("Sign in", "ログイン"), delegate { Send("sign_in", login); }); account.Children.Add(login);
        var link = SettingsTab(Localize("Connection", "接続"));
        connectionInfo = SettingText(link);
        address = new TextBox { IsReadOnly = true, Margin = new Thickness(0, 0, 0, 8) }; link.Children.Add(address);
        reconnect = ActionButton(Localize("Reconnect", "再接続"), delegate { StartHost(); }); link.Children.Add(reconnect);
        stopOther = ActionButton(Localize("Stop other WELVEMEX CLI processes", "他の WELVEMEX CLI プロセスを停止"), delegate { StopOtherProcesses(); }); link.Children.Add(stopOther);
        var providers = SettingsTab(Localize("Codex & Claude Code", "Codex と Claude Code"));
        codexInfo = SettingText(providers);
        codexLogin = ActionButton(Localize("Sign in to Codex", "Codex にログイン"), delegate { Send("provider_sign_in", codexLogin, false, new Dictionary<string, object> { { "provider", "codex" } }); }); providers.Children.Add(codexLogin);
        claudeInfo = SettingText(providers);
        claudeLogin = ActionButton(Localize("Sign in to Claude Code", "Claude Code にログイン"), delegate { Send("provider_sign_in", claudeLogin, false, new Dictionary<string, object> { { "provider", "claude" } }); }); providers.Children.Add(claudeLogin);
        pluginSetupInfo = SettingText(providers);
        pluginSetupButton = ActionButton(Localize("Prepare plugin files", "プラグインファイルを準備"), delegate { Send("plugin_setup", pluginSetupButton); }); providers.Children.Add(pluginSetupButton);
        // The two hook lines are text only, with no action button.
        codexHookInfo = SettingText(providers); claudeHookInfo = SettingText(providers);
        var about = SettingsTab(Localize("Updates", "更新"));
        versionInfo = SettingText(about); updateInfo = SettingText(about);
        update = ActionButton(Localize("Check for updates", "更新を確認"), delegate { Send("update_check", update); }); about.Children.Add(update);
        download = ActionButton(Localize("Download update", "更新をダウンロード"), delegate { Send("update_download", download); }); about.Children.Add(download);
        // Set before the SelectionChanged handler is attached, so opening at the first tab does
        // not itself overwrite settingsTabIndex.
        settingsTabs.SelectedIndex = firstTab ? 0 : settingsTabIndex;
        settingsTabs.SelectionChanged += delegate { settingsTabIndex = settingsTabs.SelectedIndex; };
        settings.Content = settingsTabs;
        settings.Closed += delegate { settings = null; };
        // Filled before Show, so the window first appears with current values.
        RefreshSettings();
        settings.Show();
    }

    /// <summary>
    /// Returns the inner panel for callers to append to; the order of calls sets the order of the
    /// tabs.
    /// </summary>
    private StackPanel SettingsTab(string header) {
        var panel = new StackPanel { Margin = new Thickness(16) };
        settingsTabs.Items.Add(new TabItem { Header = header, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        return panel;
    }

    /// <summary>
    /// The block is added to panel at call time, so its position follows the order of calls, and it
    /// starts empty.
    /// </summary>
    private TextBlock SettingText(Panel panel) {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(text);
        return text;
    }

    /// <summary>
    /// Also used for task link and toggle buttons, so those share the settings buttons' look.
    /// </summary>
    private Button ActionButton(string text, RoutedEventHandler click) {
        // The action dialog has no theme resources of its own, so the brushes are taken as they are now.
        var button = new Button { Content = text, MinHeight = 32, Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 16), HorizontalAlignment = HorizontalAlignment.Left,
            Background = ResourceBrush("Control"), Foreground = ResourceBrush("Ink"), BorderBrush = ResourceBrush("Line") };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Builds one line such as "label hooks: state · last reported time"; an empty state reads "No
    /// report yet", and the time part is left out when DeliveryTimeLabel returns an empty string.
    /// </summary>
    private string HookObservation(string label, Dictionary<string, object> provider) {
        string state = S(provider, "state"), last = DeliveryTimeLabel(S(provider, "lastEventAt"));
        return label + Localize(" hooks: ", " の hooks: ") + (state == "" ? Localize("No report yet", "まだ報告がありません") : HumanLabel(state)) + (last == "" ? "" : Localize(" · last reported ", " · 最終報告 ") + last);
    }
}
