namespace VellaVia;

/// <summary>
/// One button of a <see cref="StageDialog"/>: the key the answer reports, its caption and look,
/// and an optional consequence line (<see cref="Detail"/>) that makes it a full-width button.
/// </summary>
public sealed class DialogChoice
{
    public DialogChoice(string key, string text, ChoiceStyle style)
    {
        Key = key;
        Text = text;
        Style = style;
    }

    public string Key { get; }
    public string Text { get; }
    public ChoiceStyle Style { get; }
    public string? Detail { get; set; }
    /// <summary>Enter picks it.</summary>
    public bool IsDefault { get; set; }
    /// <summary>Esc (or closing the dialog) picks it.</summary>
    public bool IsCancel { get; set; }
    /// <summary>Clicking runs <see cref="OnClick"/> and leaves the dialog open.</summary>
    public bool KeepOpen { get; set; }
    public Action? OnClick { get; set; }
}

/// <summary>What a <see cref="StageDialog"/> answered: the chosen key, and whether its checkbox was ticked.</summary>
public sealed class DialogAnswer
{
    public string Key { get; set; } = "";
    public bool Checked { get; set; }
}
