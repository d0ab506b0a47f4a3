/// <summary>
/// Holds a draft's JSON fields. Valid demands the fixed format tag, a nonblank title and goal, a
/// non-null next step, and the length limits.
/// </summary>
public sealed class ProjectDraft {
  public string format { get; set; }
  public string title { get; set; }
  public string goal { get; set; }
  public string nextStep { get; set; }
  public bool Valid() {
    return format == "affordprojekte.entwurf.v1" && !string.IsNullOrWhiteSpace(title) &&
      title.Length <= 120 && !string.IsNullOrWhiteSpace(goal) && goal.Length <= 1000 &&
      nextStep != null && nextStep.Length <= 300;
  }
}
