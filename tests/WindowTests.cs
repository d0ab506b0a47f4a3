/*
 * Tests the projects window through its controls: it finds fields, buttons and labels by their
 * text and answers modal dialogs from a timer. Each test gets a new window over its own temporary
 * folder. The delivery callback always answers 0. Because a button's handler blocks in ShowDialog,
 * the answer is armed before the click that opens the dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Under Mono, file dialogs and message boxes are ordinary modal forms: a timer finds the open one
// and answers it while the window's handler waits in ShowDialog.
public sealed class WindowTests : IDisposable {
  readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
  readonly ProjectsWindow window;
  public WindowTests() {
    Directory.CreateDirectory(folder);
    window = new ProjectsWindow(new CrashReports(folder, false, (report, test) => 0));
    window.Show();
  }
  public void Dispose() { window.Dispose(); Directory.Delete(folder, true); }

  /// <summary>
  /// Recursion gathers controls at every depth, with each parent placed before its children.
  /// </summary>
  static Control[] All(Control parent) {
    return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray();
  }
  /// <summary>
  /// Fields, buttons and labels are found by their text, so these tests depend on the exact
  /// wording.
  /// </summary>
  T Find<T>(string text) where T : Control { return All(window).OfType<T>().First(c => c.Text == text); }
  TextBox[] Fields() { return All(window).OfType<TextBox>().ToArray(); }
  bool Shows(string status) { return All(window).OfType<Label>().Any(l => l.Text == status); }
  static void Answer(Action<Form> answer) {
    // The timer polls every 50 ms. It disposes itself on the first modal form it finds, so it
    // answers only one dialog.
    Timer timer = new Timer { Interval = 50 };
    timer.Tick += delegate {
      Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
      if (dialog != null) { timer.Dispose(); answer(dialog); }
    };
    timer.Start();
  }
  static void Press(Form dialog, string button) {
    All(dialog).OfType<Button>().First(b => b.Text == button).PerformClick();
  }
  // Types the path into the file dialog's name box; the other combo boxes are the filter and folder.
  // A message box that follows the dialog (overwrite or discard) gets the answer in confirm.
  static void Choose(string path, string button, string confirm = null) {
    Answer(dialog => {
      // The second answer is armed before the button is pressed, because the confirmation box
      // opens while the dialog's press is still running.
      if (confirm != null) Answer(box => Press(box, confirm));
      // The exact type check skips controls derived from ComboBox.
      All(dialog).First(c => c.GetType() == typeof(ComboBox) && !c.Text.Contains("*.json")).Text = path;
      Press(dialog, button);
    });
  }
  void Type(string title, string goal, string next) {
    // The order of the three boxes is assumed to be title, goal and next step.
    Fields()[0].Text = title; Fields()[1].Text = goal; Fields()[2].Text = next;
  }
  void Click(string action, string path, string button, string confirm = null) {
    Choose(path, button, confirm); Find<Button>(action).PerformClick();
  }

  [Fact]
  public void MainWindowShowsFieldsAndActions() {
    Assert.True(window.Visible);
    Assert.Equal(3, Fields().Length);
    foreach (string action in new[] { "Online-Arbeitsbereich öffnen", "Entwurf speichern", "Entwurf öffnen" })
      Assert.True(Find<Button>(action).Visible);
  }

  [Fact]
  public void SaveWritesTrimmedDraftAndRefusesEmptyFields() {
    string path = Path.Combine(folder, "entwurf.json");
    Type(" Garten ", "Beete anlegen\r\n", "");
    Click("Entwurf speichern", path, "Save");
    Assert.True(Shows("Entwurf gespeichert."));
    // The saved draft has its title and goal trimmed, including the trailing line break. An empty
    // next step is written as an empty string.
    Assert.Equal("{\"format\":\"affordprojekte.entwurf.v1\",\"title\":\"Garten\",\"goal\":\"Beete anlegen\"," +
      "\"nextStep\":\"\"}", File.ReadAllText(path));
    // A first byte other than 0xEF means the file was written without a UTF-8 byte order mark.
    Assert.NotEqual(0xEF, File.ReadAllBytes(path)[0]);
    // Saving again replaces the draft and leaves no temporary file behind.
    Fields()[2].Text = "Erde kaufen";
    // Pressing OK answers the overwrite question for the existing file.
    Click("Entwurf speichern", path, "Save", "OK");
    Assert.Contains("\"nextStep\":\"Erde kaufen\"", File.ReadAllText(path));
    Assert.Single(Directory.GetFiles(folder));
    // A title of only spaces counts as empty, just as an empty goal does. Neither case may create
    // the file.
    foreach (string[] empty in new[] { new[] { " ", "Ziel" }, new[] { "Titel", "" } }) {
      File.Delete(path); Type(empty[0], empty[1], "");
      Find<Button>("Entwurf speichern").PerformClick();
      Assert.True(Shows("Gib einen Projekttitel und ein Ziel ein."));
      Assert.False(File.Exists(path));
    }
  }

  [Fact]
  public void OpenFillsFieldsOnlyFromValidDraftsAndWhenConfirmed() {
    string good = Path.Combine(folder, "gut.json"), bad = Path.Combine(folder, "schlecht.json"),
      large = Path.Combine(folder, "gross.json");
    string draft = "{\"format\":\"affordprojekte.entwurf.v1\",\"title\":\"Garten\",\"goal\":\"Beete\"," +
      "\"nextStep\":\"Erde\"}";
    // Encoding.UTF8 writes a byte order mark, so opening must accept drafts that begin with one.
    File.WriteAllText(good, draft, Encoding.UTF8);
    File.WriteAllText(bad, draft.Replace("v1", "v2"));
    // The padding pushes the file past 64 KiB. The JSON is still valid, so the file is refused
    // only for its size.
    File.WriteAllText(large, draft + new string(' ', 65536));
    Type("Eigener Titel", "Eigenes Ziel", "");
    // Answering No to discarding the unsaved edits leaves the typed fields in place.
    Click("Entwurf öffnen", good, "Open", "No");
    Assert.Equal("Eigener Titel", Fields()[0].Text);
    Click("Entwurf öffnen", good, "Open", "Yes");
    Assert.Equal(new[] { "Garten", "Beete", "Erde" }, Fields().Select(f => f.Text));
    Assert.True(Shows("Entwurf geöffnet."));
    foreach (string refused in new[] { bad, large }) {
      Click("Entwurf öffnen", refused, "Open");
      Assert.True(Shows("Diese Datei konnte nicht als Projektentwurf geöffnet werden."));
      // A refused file leaves the fields from the last good draft in place.
      Assert.Equal("Garten", Fields()[0].Text);
    }
  }

  [Fact]
  public void ClosingWithEditsAsksFirst() {
    Fields()[1].Text = "Ziel";
    // An edited goal makes Close ask first. Answering No cancels the close.
    Answer(box => Press(box, "No")); window.Close();
    Assert.True(window.Visible);
    Answer(box => Press(box, "Yes")); window.Close();
    Assert.False(window.Visible);
  }

  [Fact]
  public void WorkspaceButtonShowsTheAddressWhenNoBrowserStarts() {
    // No browser starts under the tests, so the status label must show the workspace address
    // instead.
    Find<Button>("Online-Arbeitsbereich öffnen").PerformClick();
    Assert.True(Shows("Der Browser konnte nicht geöffnet werden. Öffne " +
      "https://arbeitsbereich.example/arbeitsbereich"));
  }

  [Fact]
  public void ConsentCreatesTheFileAndWithdrawingDeletesTheQueue() {
    CheckBox consent = Find<CheckBox>("Anonyme Absturzberichte senden");
    consent.Checked = true;
    Assert.True(File.Exists(Path.Combine(folder, "enabled")));
    File.WriteAllText(Path.Combine(folder, "1.0.0_1_" + Guid.NewGuid().ToString("N") + ".evt"), "");
    consent.Checked = false;
    // Withdrawing consent removes the queued event and the consent marker too, leaving the folder
    // empty.
    Assert.Empty(Directory.GetFiles(folder));
  }
}
