/*
 * Launches a desktop window backed by a bundled Node server that runs as a child process. Main
 * cleans up the process environment, makes sure the data directory exists, then either runs a
 * headless self-test or starts the WinForms message loop. Backend starts node.exe on server.mjs
 * with a filtered environment and assigns the child to a ProcessJob. Start resolves with a
 * loopback URL once the child prints its port. Dispose asks the child to shut down over stdin and
 * kills it if it does not exit in time.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal static class Program {
  internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// The same value is passed to the child in Start, so both processes use one data directory.
  /// </summary>
  internal static readonly string DataDir = Environment.GetEnvironmentVariable("MINOTIA_DATA_DIR")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI Minotia VPN");

  [STAThread]
  private static void Main(string[] args) {
    IDictionary environment = Environment.GetEnvironmentVariables();
    if (environment.Contains("Path") && environment.Contains("PATH")) {
      // Normalize a process-only aliasing quirk before any child process starts.
      // The persistent user/machine Path is never changed.
      string existingPath = Environment.GetEnvironmentVariable("Path");
      // Clearing both names and then setting "Path" leaves a single entry holding the value read
      // before the clear.
      Environment.SetEnvironmentVariable("PATH", null);
      Environment.SetEnvironmentVariable("Path", null);
      Environment.SetEnvironmentVariable("Path", existingPath);
    }
    Directory.CreateDirectory(DataDir);
    // Self-test runs only when the sole argument is "--self-test". It writes PASS or FAIL to
    // self-test.txt, sets exit code 0 or 1, and shows no window.
    if (args.Length == 1 && args[0] == "--self-test") {
      using (var backend = new Backend()) {
        try {
          string webViewVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
          // A startup timeout or an early exit of the child surfaces here and is recorded by the
          // catch below.
          string url = backend.Start().GetAwaiter().GetResult();
          // The health check passes if "up" appears anywhere in the response body.
          using (var client = new WebClient()) if (!client.DownloadString(url + "healthz").Contains("up")) throw new Exception("Backend not ready");
          File.WriteAllText(Path.Combine(DataDir, "self-test.txt"), "PASS\r\nWebView2: " + webViewVersion + "\r\nBackend ready on loopback.\r\nNative VPN: unsupported.\r\n");
          Environment.ExitCode = 0;
        } catch (Exception exception) {
          File.WriteAllText(Path.Combine(DataDir, "self-test.txt"), "FAIL: " + exception);
          Environment.ExitCode = 1;
        }
      }
      return;
    }
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new DesktopWindow());
  }
}

internal sealed class Backend : IDisposable {
  private Process process;
  private readonly ProcessJob job = new ProcessJob();

  internal async Task<string> Start() {
    var ready = new TaskCompletionSource<string>();
    // The script path is quoted so that spaces in the install directory survive.
    var info = new ProcessStartInfo(Path.Combine(Program.Root, "runtime", "node.exe"), "\"" + Path.Combine(Program.Root, "app", "windows", "server.mjs") + "\"");
    info.WorkingDirectory = Program.Root;
    info.UseShellExecute = false;
    info.CreateNoWindow = true;
    info.WindowStyle = ProcessWindowStyle.Hidden;
    info.RedirectStandardOutput = true;
    info.RedirectStandardError = true;
    // Stdin is redirected so that Dispose can send "shutdown".
    info.RedirectStandardInput = true;
    info.EnvironmentVariables["MINOTIA_DATA_DIR"] = Program.DataDir;
    // Never allow the installed machine/user service to leak its database,
    // backup gateway credentials, or host preload options into the app runtime.
    foreach (string name in new[] { "NODE_OPTIONS", "NODE_PATH", "DATABASE_URL", "REDIS_URL", "SUPPORT_GATEWAY_URL", "SUPPORT_GATEWAY_KEY" }) info.EnvironmentVariables.Remove(name);
    process = new Process();
    process.StartInfo = info;
    process.EnableRaisingEvents = true;
    process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
      int port;
      if (e.Data != null && e.Data.StartsWith("MINOTIA_READY:") && int.TryParse(e.Data.Substring(14), out port) && port > 0 && port < 65536)
        ready.TrySetResult("http://127.0.0.1:" + port + "/");
    };
    // Stderr is read but discarded, so the redirected pipe is still drained.
    process.ErrorDataReceived += delegate {};
    // Once the result is set, a later exit leaves it unchanged.
    process.Exited += delegate { ready.TrySetException(new Exception("Local backend exited")); };
    process.Start();
    job.Assign(process);
    process.BeginOutputReadLine(); process.BeginErrorReadLine();
    // On timeout the child keeps running until Dispose.
    Task completed = await Task.WhenAny(ready.Task, Task.Delay(15000));
    if (completed != ready.Task) throw new TimeoutException("Local backend startup timed out");
    return await ready.Task;
  }
  public void Dispose() {
    // Ask the backend to shut down gracefully first; the Windows Job still
    // guarantees no surviving process if the GUI crashes.
    if (process != null) {
      try {
        // Errors are swallowed so that Dispose still releases the process and the job.
        if (!process.HasExited) { process.StandardInput.WriteLine("shutdown"); process.StandardInput.Close(); if (!process.WaitForExit(2500)) process.Kill(); }
      } catch {}
      process.Dispose(); process = null;
    }
    job.Dispose();
  }
}
