/*
 * Shows a single window for editing a project draft offline, saving and reopening it as JSON, and
 * toggling crash-report consent. Main also dispatches the two diagnostic test modes. A changed
 * flag, set by any edit and cleared after a successful save or open, decides whether closing or
 * opening asks before discarding edits. Main installs crash capture and routes UI-thread
 * exceptions to it. It then flushes queued reports at start and every minute while the window
 * runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class ProjectsWindow : Form {
  const string Workspace = "https://arbeitsbereich.example/arbeitsbereich";
  const string Files = "AffordProjekte-Entwurf (*.json)|*.json";
  readonly TextBox title; readonly TextBox goal; readonly TextBox next;
  readonly Label state;
  readonly JavaScriptSerializer json;
  bool changed;
  /// <summary>
  /// Callers pass the same length limits that ProjectDraft.Valid enforces, so typed text cannot
  /// exceed them.
  /// </summary>
  static TextBox Field(int length, bool multiline) {
    return new TextBox { MaxLength = length, Multiline = multiline, Height = multiline ? 56 : 28,
      Dock = DockStyle.Top, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None };
  }
  static void AddField(TableLayoutPanel panel, string name, TextBox input) {
    panel.Controls.Add(new Label { Text = name, AutoSize = true, Margin = new Padding(0, 10, 0, 4) });
    input.AccessibleName = name; panel.Controls.Add(input);
  }
  static Button Action(string label, EventHandler handler) {
    Button button = new Button { Text = label, AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink,
      Padding = new Padding(6, 3, 6, 3), Margin = new Padding(0, 4, 8, 4) };
    button.Click += handler; return button;
  }
  internal ProjectsWindow(CrashReports reports) {
    Text = "AffordProjekte"; Font = new Font("Segoe UI", 10F);
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    Size = new Size(690, 650); MinimumSize = new Size(410, 460);
    AutoScaleMode = AutoScaleMode.Dpi;
    StartPosition = FormStartPosition.CenterScreen;
    Panel root = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
    TableLayoutPanel panel = new TableLayoutPanel { ColumnCount = 1,
      AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
      Padding = new Padding(20), Dock = DockStyle.Top };
    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.Controls.Add(panel);
    panel.Controls.Add(new Label { Text = "AffordProjekte",
      Font = new Font("Segoe UI", 20F), AutoSize = true });
    panel.Controls.Add(Action("Online-Arbeitsbereich öffnen", delegate {
      // The click handler runs only after construction, by which time state has been assigned.
      try { Process.Start(new ProcessStartInfo(Workspace) { UseShellExecute = true }); }
      catch (Exception) { state.Text = "Der Browser konnte nicht geöffnet werden. Öffne " + Workspace; }
    }));
    panel.Controls.Add(new Label { Text = "Offline-Entwurf",
      Font = new Font("Segoe UI", 14F), AutoSize = true, Margin = new Padding(0, 16, 0, 2) });
    panel.Controls.Add(new Label { Text = "Speichere die Datei auf deinem Gerät und übernimm sie im Arbeitsbereich beim Anlegen eines Projekts.", AutoSize = true, MaximumSize = new Size(540, 0), Margin = new Padding(0, 0, 0, 4) });
    title = Field(120, false); goal = Field(1000, true); next = Field(300, true);
    AddField(panel, "Projekttitel", title); AddField(panel, "Ziel", goal);
    AddField(panel, "Nächster Schritt (optional)", next);
    FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
    actions.Controls.Add(Action("Entwurf speichern", Save));
    actions.Controls.Add(Action("Entwurf öffnen", Open));
    panel.Controls.Add(actions);
    state = new Label { AutoSize = true, MaximumSize = new Size(560, 0) };
    // MaxJsonLength matches the 65536-byte file cap checked in Open.
    json = new JavaScriptSerializer { MaxJsonLength = 65536 };
    panel.Controls.Add(state);
    CheckBox diagnostics = new CheckBox { Text = "Anonyme Absturzberichte senden",
      AutoSize = true, Checked = reports.Enabled, Margin = new Padding(0, 16, 0, 2) };
    panel.Controls.Add(diagnostics);
    panel.Controls.Add(new Label {
      AutoSize = true, MaximumSize = new Size(540, 0),
      Text = "Bei einem Programmabbruch sendet AffordProjekte beim nächsten Start App-Version, Windows, Fehlerart, Zeitpunkt und eine zufällige Meldungsnummer an Landanor." });
    diagnostics.CheckedChanged += delegate {
      try { reports.SetEnabled(diagnostics.Checked); }
      catch (Exception) {
        state.Text = "Die Diagnose-Einstellung konnte nicht gespeichert werden.";
        // Reverting the box raises CheckedChanged again, which calls SetEnabled with the state
        // already on disk.
        if (diagnostics.Checked != reports.Enabled) { diagnostics.Checked = reports.Enabled; }
      }
    };
    Controls.Add(root);
    // Any edit marks the draft unsaved and clears the last status message.
    foreach (TextBox input in new[] { title, goal, next })
      input.TextChanged += delegate { changed = true; state.Text = ""; };
    FormClosing += delegate (object sender, FormClosingEventArgs e) {
      if (changed && !ConfirmDiscard()) e.Cancel = true;
    };
  }

  /// <summary>
  /// The default button is No, so pressing Enter keeps the edits.
  /// </summary>
  bool ConfirmDiscard() {
    return MessageBox.Show(this, "Ungespeicherte Änderungen verwerfen?",
      Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
      MessageBoxDefaultButton.Button2) == DialogResult.Yes;
  }

  void Open(object sender, EventArgs args) {
    using (OpenFileDialog dialog = new OpenFileDialog { Filter = Files }) {
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      try {
        // Oversized files are rejected before reading; the exception lands in the catch below like
        // any parse error.
        if (new FileInfo(dialog.FileName).Length > 65536L) throw new InvalidDataException();
        ProjectDraft draft = json.Deserialize<ProjectDraft>(
          File.ReadAllText(dialog.FileName, Encoding.UTF8));
        // Validation runs before the discard prompt, so an unusable file never asks the user to
        // drop their edits.
        if (draft == null || !draft.Valid()) throw new InvalidDataException();
        if (changed && !ConfirmDiscard()) return;
        // Setting the boxes fires TextChanged and sets changed, so changed must be cleared after
        // these assignments.
        title.Text = draft.title; goal.Text = draft.goal; next.Text = draft.nextStep;
        changed = false; state.Text = "Entwurf geöffnet.";
      } catch (Exception) {
        state.Text = "Diese Datei konnte nicht als Projektentwurf geöffnet werden.";
      }
    }
  }

  void Save(object sender, EventArgs args) {
    ProjectDraft draft = new ProjectDraft {
      format = "affordprojekte.entwurf.v1", title = title.Text.Trim(),
      goal = goal.Text.Trim(), nextStep = next.Text.Trim() };
    // Values are trimmed first, so a title of only spaces fails Valid just like an empty one.
    if (!draft.Valid()) { state.Text = "Gib einen Projekttitel und ein Ziel ein."; return; }
    using (SaveFileDialog dialog = new SaveFileDialog { Filter = Files,
      FileName = "AffordProjekte-Entwurf.json", DefaultExt = "json" }) {
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      // The text is written to a temporary file in the target directory, so the chosen file is
      // replaced or created only once the full text exists. temporary stays null until a path is
      // built, so the finally block only deletes a file this call created, and a failed delete is
      // ignored.
      string temporary = null;
      try {
        temporary = Path.Combine(Path.GetDirectoryName(dialog.FileName),
          Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(temporary, json.Serialize(draft), new UTF8Encoding(false));
        if (File.Exists(dialog.FileName)) File.Replace(temporary, dialog.FileName, null);
        else File.Move(temporary, dialog.FileName);
        changed = false; state.Text = "Entwurf gespeichert.";
      } catch (Exception) {
        state.Text = "Speichern fehlgeschlagen. Wähle einen anderen Speicherort.";
      } finally { if (temporary != null && File.Exists(temporary)) { try { File.Delete(temporary); } catch (IOException) { } } }
    }
  }

  [STAThread]
  public static int Main(string[] args) {
    // The child test mode throws from RunTestChild and never returns here; a malformed run id
    // exits with 1.
    if (args.Length == 2 && args[0] == "--diagnose-pruefprozess") {
      Guid run;
      if (!Guid.TryParseExact(args[1], "N", out run)) return 1;
      CrashReports.RunTestChild(run);
    }
    CrashReports.ConfigureNetwork();
    // Acceptance mode returns its result code as the process exit code without showing a window.
    if (args.Length == 1 && args[0] == "--diagnose-pruefung")
      return CrashReports.RunAcceptance(Application.ExecutablePath, null);
    CrashReports reports = CrashReports.ForUser();
    reports.InstallHandler();
    // ThrowException lets UI-thread exceptions escape to the AppDomain handler installed above
    // instead of being caught by Windows Forms.
    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    // The timer fires at once and then every 60 seconds. Flush's own back-off and reentrancy guard
    // decide whether anything is sent.
    using (System.Threading.Timer timer = new System.Threading.Timer(delegate { reports.Flush(); }, null, 0, 60000))
      Application.Run(new ProjectsWindow(reports));
    return 0;
  }
}
