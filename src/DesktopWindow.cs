/*
 * Hosts a local web UI in an embedded WebView2 browser inside a desktop window, with a tray icon
 * that keeps the program running after the window is closed. When the window is first shown, Start
 * awaits the backend for a URL and creates a WebView2 environment under the data directory. It
 * then restricts the browser's settings and keeps navigation on that URL's scheme, host and port
 * before loading it. Tray menu items push JSON messages into the page through PostHost.
 * OnWebMessage reads messages from the page to update the tray text and menu, the close-to-tray
 * preference and the per-user Run registry entry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed class DesktopWindow : Form
{
    /// <summary>
    /// Started in Start, whose awaited result is the page URL; disposed on startup failure and
    /// again in OnFormClosed.
    /// </summary>
    private readonly Backend backend = new Backend();
    private readonly WebView2 browser = new WebView2();
    private readonly Label loading = new Label();
    private readonly NotifyIcon tray = new NotifyIcon();
    /// <summary>
    /// Set only by QuitApplication, so that OnClosingToTray lets that close go through.
    /// </summary>
    private bool quitRequested;
    /// <summary>
    /// Starts true and changes only through a "preferences" message from the page.
    /// </summary>
    private bool minimizeToTray = true;
    /// <summary>
    /// Kept as fields so that OnWebMessage can show, hide or rename them when the status changes.
    /// </summary>
    private ToolStripMenuItem connectItem;
    private ToolStripMenuItem disconnectItem;
    private ToolStripMenuItem accountItem;

    internal DesktopWindow()
    {
        Text = "AI Minotia VPN · Windows";
        Width = 1240;
        Height = 860;
        MinimumSize = new Size(900, 660);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(10, 17, 27);
        loading.ForeColor = Color.White; loading.Text = "AI Minotia VPN — 啟動中 / Starting…"; loading.Dock = DockStyle.Fill; loading.TextAlign = ContentAlignment.MiddleCenter;
        browser.Dock = DockStyle.Fill;
        // Both controls fill the form; loading, added first, sits on top of the browser until
        // NavigationCompleted hides it.
        Controls.Add(loading); Controls.Add(browser);
        // Startup runs on Shown, so the window is already visible with the loading text while the
        // backend and WebView2 start.
        Shown += Start;
        InitializeTray();
        FormClosing += OnClosingToTray;
    }

    private void InitializeTray()
    {
        string iconPath = Path.Combine(Program.Root, "app.ico");
        // Falls back to the stock application icon when app.ico is not beside the program.
        tray.Icon = File.Exists(iconPath) ? new Icon(iconPath) : SystemIcons.Application;
        tray.Visible = true;
        tray.Text = "AI Minotia VPN";
        var menu = new ContextMenuStrip();
        var open = new ToolStripMenuItem("開啟 AI Minotia VPN", null, (s, e) => ShowWindow());
        // Before CoreWebView2 exists these clicks do nothing, because PostHost skips the post.
        connectItem = new ToolStripMenuItem("連線", null, (s, e) => PostHost("{\"type\":\"connect\"}"));
        disconnectItem = new ToolStripMenuItem("中斷連線", null, (s, e) => PostHost("{\"type\":\"disconnect\"}"));
        var servers = new ToolStripMenuItem("伺服器地區", null, (s, e) => PostHost("{\"type\":\"navigate\",\"view\":\"Servers\"}"));
        var mode = new ToolStripMenuItem("連線模式");
        mode.DropDownItems.Add("智慧連線", null, (s, e) => PostHost("{\"type\":\"navigate\",\"view\":\"Connection\"}"));
        mode.DropDownItems.Add("應用程式代理", null, (s, e) => PostHost("{\"type\":\"navigate\",\"view\":\"Servers\"}"));
        var protect = new ToolStripMenuItem("保護功能");
        protect.DropDownItems.Add("LAN 存取", null, (s, e) => PostHost("{\"type\":\"navigate\",\"view\":\"Settings\"}"));
        protect.DropDownItems.Add("Kill Switch", null, (s, e) => PostHost("{\"type\":\"navigate\",\"view\":\"Settings\"}"));
        var settings = new ToolStripMenuItem("設定", null, (s, e) => PostHost("{\"type\":\"navigate\",\"view\":\"Settings\"}"));
        accountItem = new ToolStripMenuItem("帳號", null, (s, e) => PostHost("{\"type\":\"navigate\",\"view\":\"Account\"}"));
        var logout = new ToolStripMenuItem("登出", null, (s, e) => PostHost("{\"type\":\"logout\"}"));
        var logs = new ToolStripMenuItem("開啟記錄", null, (s, e) => OpenLogs());
        var quit = new ToolStripMenuItem("結束程式", null, (s, e) => QuitApplication());
        menu.Items.AddRange(new ToolStripItem[] { open, connectItem, disconnectItem, new ToolStripSeparator(), servers, mode, protect, settings, accountItem, logout, new ToolStripSeparator(), logs, quit });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (s, e) => ShowWindow();
    }

    /// <summary>
    /// Restores the normal state first, so a minimized window comes back at full size.
    /// </summary>
    private void ShowWindow() { WindowState = FormWindowState.Normal; Show(); Activate(); BringToFront(); }

    /// <summary>
    /// The flag must be set before Close, or OnClosingToTray would cancel the close and hide the
    /// window again.
    /// </summary>
    private void QuitApplication() { quitRequested = true; tray.Visible = false; Close(); }

    private void OnClosingToTray(object sender, FormClosingEventArgs e)
    {
        // A real quit, or an Application.Exit call, passes through to a normal close.
        if (quitRequested || e.CloseReason == CloseReason.ApplicationExitCall) return;
        if (!minimizeToTray) return;
        // Cancelling and hiding keeps the form, browser and backend alive in the background.
        e.Cancel = true;
        Hide();
        tray.ShowBalloonTip(1200, "AI Minotia VPN", "程式已縮至系統列，後台保持運作。", ToolTipIcon.Info);
    }

    private void PostHost(string json)
    {
        // Any failure while posting is swallowed, so tray clicks never raise errors.
        try { if (browser.CoreWebView2 != null) browser.CoreWebView2.PostWebMessageAsJson(json); } catch { }
    }

    private void OpenLogs()
    {
        // The data directory is quoted so that a path with spaces reaches Explorer as one
        // argument.
        try { Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + Program.DataDir + "\"", UseShellExecute = false }); } catch { }
    }

    private void SetStartup(bool enabled)
    {
        // Opens the current user's Run key for writing; if the key is missing, nothing changes.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
        {
            if (key == null) return;
            if (enabled) key.SetValue("AI Minotia VPN", "\"" + Application.ExecutablePath + "\"");
            else if (key.GetValue("AI Minotia VPN") != null) key.DeleteValue("AI Minotia VPN", false);
        }
    }

    private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string raw = e.TryGetWebMessageAsString();
        // Fields are found by regex in the raw text instead of by parsing JSON.
        string type = MatchString(raw, "type");
        // For example, state "connected" with email "a@b" sets the tray text to connected, hides
        // Connect, shows Disconnect and relabels the account item "帳號：a@b".
        if (type == "status")
        {
            string state = MatchString(raw, "state");
            string email = MatchString(raw, "email");
            tray.Text = state == "connected" ? "AI Minotia VPN · 已連線" : "AI Minotia VPN · 未連線";
            connectItem.Visible = state != "connected";
            disconnectItem.Visible = state == "connected";
            accountItem.Text = string.IsNullOrEmpty(email) ? "帳號" : "帳號：" + email;
        }
        else if (type == "preferences")
        {
            minimizeToTray = MatchBool(raw, "minimizeToTray", minimizeToTray);
            // A missing startupLaunch reads as false and removes the Run entry.
            SetStartup(MatchBool(raw, "startupLaunch", false));
        }
        else if (type == "syncStartup") SetStartup(MatchBool(raw, "enabled", false));
    }

    private static string MatchString(string raw, string key)
    {
        // Captures the text between the quotes after the key. For key "state", the input "state":
        // "connected" yields "connected"; with no match, the result is "".
        var match = Regex.Match(raw, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        return match.Success ? match.Groups[1].Value : "";
    }
    private static bool MatchBool(string raw, string key, bool fallback)
    {
        // Accepts only the literals true or false; anything else returns the fallback.
        var match = Regex.Match(raw, "\"" + key + "\"\\s*:\\s*(true|false)");
        return match.Success ? match.Groups[1].Value == "true" : fallback;
    }

    private async void Start(object sender, EventArgs args)
    {
        try
        {
            // Throws when no WebView2 Runtime is installed, which sends startup to the catch
            // block.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
            string url = await backend.Start();
            // The window may have been closed during an await, so each await is followed by this
            // check.
            if (IsDisposed) return;
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "WebView2"));
            if (IsDisposed) return;
            await browser.EnsureCoreWebView2Async(environment);
            if (IsDisposed) return;
            // Subscribed before the first navigation, so messages from the page load are not
            // missed.
            browser.CoreWebView2.WebMessageReceived += OnWebMessage;

            var settings = browser.CoreWebView2.Settings;
            settings.AreDevToolsEnabled = false; settings.AreDefaultContextMenusEnabled = false;
            settings.IsPasswordAutosaveEnabled = false; settings.IsGeneralAutofillEnabled = false;
            settings.AreHostObjectsAllowed = false;
            browser.CoreWebView2.NavigationStarting += (s, e) =>
            {
                Uri next; Uri expected = new Uri(url);
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out next) || next.Scheme != expected.Scheme || next.Host != expected.Host || next.Port != expected.Port) e.Cancel = true;
            };
            // Marking the request handled without supplying a window means no popup opens.
            browser.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; };
            browser.CoreWebView2.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; };
            browser.CoreWebView2.DownloadStarting += (s, e) => { e.Cancel = true; };
            browser.CoreWebView2.NavigationCompleted += (s, e) => { loading.Visible = false; browser.BringToFront(); };
            browser.Source = new Uri(url);
        }
        catch (Exception ex)
        {
            // The label is brought back over the browser to show the message and the exception's
            // type name.
            loading.Visible = true;
            loading.BringToFront();
            loading.Text = "無法啟動 AI Minotia VPN。\r\n" +
                "請確認完整解壓縮程式，並已安裝 Microsoft Edge WebView2 Runtime。\r\n" +
                "Unable to start. Extract all files and install the official WebView2 Runtime.\r\n" + ex.GetType().Name;
            backend.Dispose();
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Disposes the tray first so its icon leaves the notification area, then the browser, then
        // the backend.
        tray.Dispose();
        browser.Dispose();
        backend.Dispose();
        base.OnFormClosed(e);
    }
}
