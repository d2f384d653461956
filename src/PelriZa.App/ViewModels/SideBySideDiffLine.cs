namespace PelriZa.App.ViewModels;

/// <summary>How a side of a diff row is marked: unchanged, added, removed, or a full-width file or hunk header.</summary>
public enum DiffLineType
{
    Normal,
    Added,
    Removed,
    Header,
    Hunk
}

/// <summary>
/// One row of the side-by-side diff: the old file on the left, the new on the right. Header and
/// hunk rows span both sides and carry their text on the left.
/// </summary>
public sealed record SideBySideDiffLine(
    int? LeftLineNumber,
    string LeftText,
    int? RightLineNumber,
    string RightText,
    DiffLineType LeftType,
    DiffLineType RightType)
{
    public bool IsInfoLine => LeftType is DiffLineType.Header or DiffLineType.Hunk;

    public string InfoText => LeftText;
}
