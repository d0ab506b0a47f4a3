/*
 * Tests the crash-report queue, its delivery rules and the project draft limits. Some tests start
 * the built program as a child process that crashes or runs an acceptance check. Other tests drive
 * CrashReports directly over a private temporary folder with a delivery callback in place of the
 * network. Each test gets its own folder, which Dispose removes. Consent is always set before
 * flushing, because Flush sends nothing without it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public sealed class CrashReportTests : IDisposable {
  // The built program beside the tests, not the runner's shadow copy.
  static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AffordProjekte.exe");
  /// <summary>
  /// xUnit builds a new instance for each test, so every test gets a fresh, empty queue folder.
  /// </summary>
  readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
  public CrashReportTests() { Directory.CreateDirectory(folder); }
  public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

  static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
  /// <summary>
  /// Creates an empty event named version_time_id, which is the only form the queue accepts. The
  /// time is in Unix seconds, and the id is 32 lowercase hex digits.
  /// </summary>
  string Queue(long time) {
    string file = Path.Combine(folder, "1.0.0_" + time + "_" + Guid.NewGuid().ToString("N") + ".evt");
    File.WriteAllText(file, ""); return file;
  }
  /// <summary>
  /// A null deliver argument leaves CrashReports to send by itself, as the flush test does after
  /// ConfigureNetwork.
  /// </summary>
  CrashReports Consenting(bool test, Func<NativeIncident, bool, int> deliver) {
    CrashReports reports = new CrashReports(folder, test, deliver); reports.SetEnabled(true);
    return reports;
  }
  static int Run(string arguments) {
    using (Process child = Process.Start(new ProcessStartInfo(Program, arguments) {
      UseShellExecute = false, RedirectStandardError = true })) {
      // Standard error is read to the end before WaitForExit, so a child that fills the redirected
      // pipe cannot block both processes.
      child.StandardError.ReadToEnd(); child.WaitForExit(); return child.ExitCode;
    }
  }
  // The crash child records into the run's own folder; the test gives it consent there first.
  string[] Crash(int queued) {
    // The child gets the same id in its arguments, so it can find the consenting folder built from
    // that id.
    Guid run = Guid.NewGuid();
    string runFolder = Path.Combine(Path.GetTempPath(), "AffordProjekte-Diagnose-" + run.ToString("N"));
    new CrashReports(runFolder, true, null).SetEnabled(true);
    try {
      // Pre-filled events test the queue cap. With 16 already present, the crash must not add a
      // seventeenth.
      for (int i = 0; i < queued; i++) File.WriteAllText(Path.Combine(runFolder, i + ".evt"), "");
      Assert.NotEqual(0, Run("--diagnose-pruefprozess " + run.ToString("N")));
      string[] files = Directory.GetFiles(runFolder, "*.evt");
      // Queued events are expected to carry all their data in the file name, with an empty body.
      Assert.All(files, file => Assert.Equal(0, new FileInfo(file).Length));
      return files;
    } finally { Directory.Delete(runFolder, true); }
  }

  [Fact]
  public void CrashingChildQueuesOneEvent() {
    string file = Assert.Single(Crash(0));
    Assert.Matches("^1\\.0\\.0_[0-9]+_[0-9a-f]{32}\\.evt$", Path.GetFileName(file));
    // The time in the name must lie within the last minute, so it is read when the crash happens.
    Assert.InRange(NativeIncident.FromFile(file).Time, Now() - 60, Now());
  }

  [Fact]
  public void QueueHoldsAtMostSixteenEvents() {
    Assert.Equal(16, Crash(16).Length);
  }

  [Fact]
  public void FlushDeliversToTheDiagnosticsService() {
    CrashReports.ConfigureNetwork();
    long time = Now(); string file = Queue(time);
    Assert.True(Consenting(false, null).Flush());
    Assert.False(File.Exists(file));
    // FromFile reads only the name, so it still works after the file is deleted.
    Assert.Contains("1.0.0 " + NativeIncident.FromFile(file).Id + " incident " + time, File.ReadAllLines("/tmp/diagnose-example/events"));
  }

  [Fact]
  public void AcceptanceCheckReportsEachOutcome() {
    Assert.Equal(0, Run("--diagnose-pruefung"));
    // The program exits 0 when its check passes and the callback answers 0; /bin/true and
    // /bin/false then exercise the other outcomes. Main with an id that is not hex digits returns
    // 1.
    Assert.Equal(4, CrashReports.RunAcceptance(Program, (report, test) => 0));
    Assert.Equal(2, CrashReports.RunAcceptance("/bin/true", (report, test) => 204));
    Assert.Equal(3, CrashReports.RunAcceptance("/bin/false", (report, test) => 204));
    Assert.Equal(1, ProjectsWindow.Main(new[] { "--diagnose-pruefprozess", "keine-id" }));
  }

  [Fact]
  public void OnlyNamesInCapturesFormAreIncidents() {
    string id = Guid.NewGuid().ToString("N");
    // A name is accepted only if it has exactly three version numbers without leading zeros, a
    // plain unsigned time with no leading zero, and a 32-digit lowercase id with nothing after it.
    Assert.NotNull(NativeIncident.FromFile("1.0.0_1700000000_" + id + ".evt"));
    foreach (string name in new[] { "1.0_1_" + id, "1.0.0.0_1_" + id, "01.0.0_1_" + id, "1.0.0_+1_" + id,
      "1.0.0_-1_" + id, "1.0.0_01_" + id, "1.0.0_1_" + id.ToUpperInvariant(),
      "1.0.0_1_" + Guid.Parse(id).ToString("D"), "1.0.0_1_" + id + "_x" })
      Assert.Null(NativeIncident.FromFile(name + ".evt"));
  }

  [Fact]
  public void FinalStatusesDropTheEvent() {
    foreach (int status in new[] { 204, 400, 404, 410 }) {
      string file = Queue(Now());
      // 400, 404 and 410 also drop the event, but in test mode Flush then returns false.
      Assert.True(Consenting(false, (report, test) => status).Flush());
      Assert.False(File.Exists(file));
      file = Queue(Now());
      // In test mode only 204 is a success.
      Assert.Equal(status == 204, Consenting(true, (report, test) => status).Flush());
      Assert.False(File.Exists(file));
    }
  }

  [Fact]
  public void OtherStatusesKeepTheEventAndBackOff() {
    // Clearing the private nextAttempt field skips the wait, so each answer is tried at once.
    FieldInfo next = typeof(CrashReports).GetField("nextAttempt", BindingFlags.NonPublic | BindingFlags.Instance);
    int status = 503; string file = Queue(Now());
    CrashReports reports = Consenting(false, (report, test) => status);
    List<long> delays = new List<long>();
    foreach (int answer in new[] { 503, 0, 302, 500, 500, 500, 500, 500, 204, 0 }) {
      if (!File.Exists(file)) file = Queue(Now());
      status = answer; next.SetValue(reports, 0L);
      Assert.Equal(answer == 204, reports.Flush());
      Assert.Equal(answer != 204, File.Exists(file));
      if (answer == 204) continue;
      delays.Add((long)next.GetValue(reports) - Now());
      // While backing off, nothing is sent.
      status = 204; Assert.False(reports.Flush());
    }
    // Every failure that is not final doubles the delay from 60 seconds: 60, 120, 240, 480, 960,
    // 1920. The next step, 3840, is capped at 3600. After the 204 the delay resets, so the closing
    // 0 gives 60 again.
    Assert.Equal(new long[] { 60, 120, 240, 480, 960, 1920, 3600, 3600, 60 }, delays);
  }

  [Fact]
  public void StaleAndMalformedFilesAreDeletedUnsent() {
    // One event is ten seconds past the 30-day age limit, and one is dated 400 seconds ahead. The
    // kept one is 100 seconds inside the limit.
    Queue(Now() - 30L * 24 * 60 * 60 - 10); Queue(Now() + 400);
    File.WriteAllText(Path.Combine(folder, "kaputt.evt"), "");
    string kept = Queue(Now() - 30L * 24 * 60 * 60 + 100);
    List<string> sent = new List<string>();
    Assert.True(Consenting(false, (report, test) => { sent.Add(report.Id); return 204; }).Flush());
    Assert.Equal(new[] { NativeIncident.FromFile(kept).Id }, sent);
    // Only the consent marker is left: the sent event, the stale ones and the misnamed ones are
    // all gone.
    Assert.Equal(new[] { "enabled" }, Directory.GetFiles(folder).Select(Path.GetFileName));
  }

  [Fact]
  public void FlushStopsWithoutConsentAndDoesNotOverlap() {
    Queue(Now()); Queue(Now());
    CrashReports reports = null; int calls = 0;
    // A second flush from inside delivery, or a send after consent is withdrawn, is a second call.
    reports = Consenting(false, (report, test) => {
      // The nested Flush must not deliver again. After consent is withdrawn, the second queued
      // event must not be sent, so calls stays at 1.
      if (++calls == 1) reports.Flush();
      reports.SetEnabled(false); return 204;
    });
    Assert.False(reports.Flush());
    Assert.Equal(1, calls);
  }

  [Theory]
  [InlineData("v1", 120, 1000, 300, true)]
  [InlineData("v2", 1, 1, 0, false)]
  [InlineData("v1", 121, 1, 0, false)]
  [InlineData("v1", 0, 1, 0, false)]
  [InlineData("v1", 1, 1001, 0, false)]
  [InlineData("v1", 1, 0, 0, false)]
  [InlineData("v1", 1, 1, 301, false)]
  [InlineData("v1", 1, 1, -1, false)]
  public void DraftLimitsMatchTheInputBoxes(string format, int title, int goal, int next, bool valid) {
    // The accepted ranges are title 1 to 120 characters, goal 1 to 1000, and next step 0 to 300
    // but not null. The format suffix must be v1.
    Assert.Equal(valid, new ProjectDraft { format = "affordprojekte.entwurf." + format,
      title = new string('t', title), goal = new string('g', goal),
      nextStep = next < 0 ? null : new string('n', next) }.Valid());
  }
}
