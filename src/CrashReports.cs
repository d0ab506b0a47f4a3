/*
 * Records fatal unhandled exceptions as empty marker files whose names carry the build version, a
 * Unix-seconds timestamp and a random id, and later posts each one as a small JSON report. Consent
 * is a file in the report folder. Capture and Flush both do nothing without it, and withdrawing
 * consent deletes queued markers. Flush walks the folder, discards malformed or out-of-window
 * names, and hands each remaining incident to the delivery function, backing off exponentially on
 * failure. A test mode runs a child process that crashes on purpose, then checks that exactly one
 * marker appears and can be delivered.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

// One fixed element is stored after the version and timestamp: lowercase hex.
internal sealed class NativeIncident {
  internal string Id;
  internal string Version;
  internal long Time;

  /// <summary>
  /// Returns null unless the name splits into exactly three parts that each survive a
  /// parse-and-reformat round trip, so only names in the exact form Capture writes are accepted.
  /// For example, 1.2.3_42_ followed by 32 lowercase hex digits parses. A version of 01.2.3
  /// (reformats to 1.2.3) is rejected, as are 1.2 (Build is -1) and a timestamp of 042.
  /// </summary>
  internal static NativeIncident FromFile(string name) {
    string[] parts = Path.GetFileNameWithoutExtension(name).Split('_');
    Guid id; Version version; long occurred;
    if (parts.Length != 3 || !System.Version.TryParse(parts[0], out version) || version.Build < 0 ||
        version.ToString(3) != parts[0] || !long.TryParse(parts[1], NumberStyles.None,
        CultureInfo.InvariantCulture, out occurred) || !Guid.TryParseExact(parts[2], "N", out id) ||
        id.ToString("N") != parts[2] || occurred.ToString(CultureInfo.InvariantCulture) != parts[1])
      return null;
    return new NativeIncident { Id = parts[2], Version = parts[0], Time = occurred };
  }
}

internal sealed class CrashReports {
  const int MaximumQueued = 16;
  const long Lifetime = 30L * 24 * 60 * 60;
  readonly string folder, consent;
  readonly bool test;
  readonly Func<NativeIncident, bool, int> deliver;
  readonly object sync = new object();
  /// <summary>
  /// This back-off state is shared across Flush runs. nextAttempt is the earliest Unix second for
  /// the next run, retrySeconds is the current delay, and sending is 1 while a Flush is running.
  /// </summary>
  long nextAttempt; int retrySeconds = 60; int sending;
  [DllImport("kernel32.dll")] static extern uint SetErrorMode(uint mode);

  internal CrashReports(string folder, bool test, Func<NativeIncident, bool, int> deliver) {
    this.folder = folder; this.test = test; consent = Path.Combine(folder, "enabled");
    this.deliver = deliver ?? Send;
  }
  internal static CrashReports ForUser() {
    return new CrashReports(Path.Combine(Environment.GetFolderPath(
      Environment.SpecialFolder.LocalApplicationData), "Landanor", "AffordProjekte",
      "Absturzberichte"), false, null);
  }
  static long Now() { return (DateTime.UtcNow.Ticks - 621355968000000000L) / TimeSpan.TicksPerSecond; }
  internal bool Enabled { get { return File.Exists(consent); } }
  internal void SetEnabled(bool enabled) {
    lock (sync) {
      // Enabling creates the folder and an empty consent file. Disabling removes the consent file
      // and then every queued marker, so nothing already captured is sent later.
      if (enabled) { Directory.CreateDirectory(folder); using (File.Open(consent,
        FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) { } }
      else if (Directory.Exists(folder)) { File.Delete(consent);
        foreach (string file in Directory.GetFiles(folder, "*.evt")) File.Delete(file); }
    }
  }

  internal void InstallHandler() {
    AppDomain.CurrentDomain.UnhandledException += delegate (object sender,
      UnhandledExceptionEventArgs args) { if (args.IsTerminating) Capture(); };
  }

  void Capture() {
    try {
      if (!Enabled) return;
      string build = typeof(CrashReports).Assembly.GetName().Version.ToString(3);
      string name = build + "_" + Now().ToString(CultureInfo.InvariantCulture) + "_" +
        Guid.NewGuid().ToString("N") + ".evt";
      // With 16 or more queued markers, a new incident is dropped instead of growing the queue.
      if (Directory.GetFiles(folder, "*.evt").Length >= MaximumQueued) return;
      using (new FileStream(Path.Combine(folder, name), FileMode.CreateNew,
        FileAccess.Write, FileShare.Read)) { }
    } catch (Exception) { /* diagnostics never affect the primary process */ }
  }

  internal bool Flush() {
    // Returns false at once if another Flush is still running, for example when a timer callback
    // overlaps a slow previous run.
    if (Interlocked.Exchange(ref sending, 1) != 0) return false;
    try {
      if (!Enabled || Now() < nextAttempt) return false;
      foreach (string file in Directory.GetFiles(folder, "*.evt")) {
        NativeIncident report = NativeIncident.FromFile(file);
        // Markers more than 300 seconds in the future, or older than Lifetime (30 days, 2,592,000
        // seconds), are deleted without delivery.
        if (report == null || report.Time < Now() - Lifetime || report.Time > Now() + 300) {
          File.Delete(file); continue;
        }
        // Consent is rechecked before every delivery, so disabling it mid-run stops further sends.
        if (!Enabled) return false;
        int status = deliver(report, test);
        // These statuses are final: the marker is removed and the delay resets to 60 seconds. In
        // test mode only 204 counts as success, so any other final status ends the run with false.
        if (status == 204 || status == 400 || status == 404 || status == 410) {
          File.Delete(file); retrySeconds = 60;
          if (test && status != 204) return false; continue;
        }
        // Any other status, including 0 for no response, keeps the marker and stops this run. The
        // delay doubles up to an hour, so consecutive failures wait 60, 120, 240 and so on, up to
        // 3600 seconds.
        nextAttempt = Now() + retrySeconds;
        retrySeconds = Math.Min(retrySeconds * 2, 3600);
        return false;
      }
      return true;
    } catch (Exception) {
      return false;
    } finally { Interlocked.Exchange(ref sending, 0); }
  }

  static int Send(NativeIncident report, bool test) {
    const string kind = "unhandled";
    string url = "https://diagnose.example/api/diagnose/affordprojekte/windows/" + report.Version;
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
    request.Method = "POST"; request.ContentType = "application/json";
    request.AllowAutoRedirect = false; request.Timeout = 6000;
    request.ReadWriteTimeout = 6000; request.UseDefaultCredentials = false;
    // Version and id have passed FromFile's checks, so they hold only digits, dots and lowercase
    // hex and need no JSON escaping.
    byte[] body = Encoding.UTF8.GetBytes("{\"event_id\":\"" + report.Id + "\",\"kind\":\"" + kind +
      "\",\"mode\":\"" + (test ? "test" : "incident") + "\",\"occurred_at\":" +
      report.Time.ToString(CultureInfo.InvariantCulture) + "}");
    request.ContentLength = body.Length;
    try {
      using (Stream stream = request.GetRequestStream()) { stream.Write(body, 0, body.Length); }
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) return (int)response.StatusCode;
    } catch (WebException error) {
      using (HttpWebResponse response = error.Response as HttpWebResponse)
        return response == null ? 0 : (int)response.StatusCode;
    }
  }

  static string TestFolder(Guid run) {
    return Path.Combine(Path.GetTempPath(), "AffordProjekte-Diagnose-" + run.ToString("N"));
  }
  internal static void RunTestChild(Guid run) {
    SetErrorMode(0x3);
    CrashReports reports = new CrashReports(TestFolder(run), true, null);
    reports.InstallHandler();
    // The child dies here on purpose; the handler installed just before records the marker the
    // parent then looks for.
    throw new InvalidOperationException("AffordProjekte-Diagnosepruefung");
  }
  /// <summary>
  /// Returns 0 on success and 2 if the child runs past 20 seconds or exits with code 0. Returns 3
  /// unless exactly one marker exists, and 4 if delivering it fails.
  /// </summary>
  internal static int RunAcceptance(string executable, Func<NativeIncident, bool, int> delivery) {
    Guid run = Guid.NewGuid(); string folder = TestFolder(run);
    CrashReports reports = new CrashReports(folder, true, delivery);
    try {
      reports.SetEnabled(true);
      Process child = Process.Start(new ProcessStartInfo(executable,
        "--diagnose-pruefprozess " + run.ToString("N")) { UseShellExecute = false,
          CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
      using (child) { if (!child.WaitForExit(20000) || child.ExitCode == 0) return 2; }
      if (Directory.GetFiles(folder, "*.evt").Length != 1) return 3;
      return reports.Flush() ? 0 : 4;
    } finally {
      // Never delete an unexpected directory after a failed consent removal.
      if (Directory.Exists(folder)) { reports.SetEnabled(false); Directory.Delete(folder, false); }
    }
  }
  internal static void ConfigureNetwork() {
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
  }
}
