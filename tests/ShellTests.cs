/*
 * Drives the program through reflection and its desktop window. One test runs Main with
 * --self-test and checks the exit code and the PASS report in the data folder. The other runs
 * DesktopWindow on its own thread and reads its private fields. It checks that the page text
 * loads, that another origin is cancelled, and that tray clicks post messages. It also checks that
 * status and preferences messages from the page change the tray and the Run key, and that the
 * page's server stops answering once the window is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class ShellTests {
  static ShellTests() {
    // Program reads the data folder once, so it is set before Program is first touched.
    Environment.SetEnvironmentVariable("MINOTIA_DATA_DIR", Path.Combine(Path.GetTempPath(), "shell-tests-" + Guid.NewGuid()));
  }

  [Fact]
  public void SelfTestPassesAndSaysSoInTheDataFolder() {
    typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--self-test" } });
    Assert.Equal(0, Environment.ExitCode);
    Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(Program.DataDir, "self-test.txt")));
  }

  [Fact]
  public void WindowShowsThePageAndTheTrayFollowsIt() {
    // Every Windows has the Run key; Mono's registry lacks it until it is created.
    using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) run.DeleteValue("AI Minotia VPN", false);
    DesktopWindow window = null;
    // The window runs its own message loop on a background STA thread, so this thread can poll it
    // and reach its controls through Invoke.
    var ui = new Thread(() => { window = new DesktopWindow(); Application.Run(window); });
    ui.IsBackground = true;
    ui.SetApartmentState(ApartmentState.STA);
    ui.Start();
    // Polls every 50 ms for up to 20 s, then checks once more so a timeout fails the test.
    void WaitFor(Func<bool> done) {
      var timer = Stopwatch.StartNew();
      while (!done() && timer.ElapsedMilliseconds < 20000) Thread.Sleep(50);
      Assert.True(done());
    }
    WaitFor(() => window != null && window.IsHandleCreated);
    T OnUi<T>(Func<T> read) => (T)window.Invoke(read);
    T Field<T>(string name) => (T)typeof(DesktopWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    var browser = Field<WebView2>("browser");
    var tray = Field<NotifyIcon>("tray");
    WaitFor(() => !OnUi(() => Field<Label>("loading").Visible));
    // Kept so the last assertion can probe the healthz path after shutdown.
    string url = browser.Source.ToString();
    string page = OnUi(() => browser.Controls[0].Text);
    Assert.Contains("伺服器地區", page);

    // Another origin is cancelled before anything loads.
    window.Invoke((Action)(() => browser.Source = new Uri("http://localhost:1/")));
    Assert.Equal(page, OnUi(() => browser.Controls[0].Text));

    window.Invoke((Action)(() => Field<ToolStripMenuItem>("connectItem").PerformClick()));
    Assert.Equal("{\"type\":\"connect\"}", browser.CoreWebView2.PostedMessages.Last());

    window.Invoke((Action)(() => browser.CoreWebView2.PostFromPage("{\"type\":\"status\",\"state\":\"connected\",\"email\":\"a@example.com\"}")));
    Assert.Equal("AI Minotia VPN · 已連線", tray.Text);
    Assert.False(Field<ToolStripMenuItem>("connectItem").Available);
    Assert.True(Field<ToolStripMenuItem>("disconnectItem").Available);
    Assert.Equal("帳號：a@example.com", Field<ToolStripMenuItem>("accountItem").Text);

    // Minimize-to-tray is on at first, so closing only hides the window.
    window.Invoke((Action)window.Close);
    Assert.False(OnUi(() => window.Visible || window.IsDisposed));

    window.Invoke((Action)(() => browser.CoreWebView2.PostFromPage("{\"type\":\"preferences\",\"minimizeToTray\":false,\"startupLaunch\":true}")));
    using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) Assert.NotNull(run.GetValue("AI Minotia VPN"));
    window.Invoke((Action)window.Close);
    // With minimize-to-tray now off, Close really closes, Application.Run returns and the UI
    // thread must end within 10 s.
    Assert.True(ui.Join(10000));
    Assert.True(window.IsDisposed);
    Assert.Throws<WebException>(() => new WebClient().DownloadString(url + "healthz"));
  }
}
