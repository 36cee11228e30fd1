namespace LorviDex.Services.Auth;

public class ExplainResult
{
    public bool Success { get; set; }
    public string? Explanation { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// One suggested action for a selection: a chip label and the text it puts on the clipboard.
/// </summary>
public class SuggestedAction
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Output { get; set; } = "";
}

public class ActionSuggestionResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<SuggestedAction> Actions { get; set; } = new();
}

public class GeneratedReplyResult
{
    public bool Success { get; set; }
    public string? Reply { get; set; }
    public string? Error { get; set; }
}

public class TransformTextResult
{
    public bool Success { get; set; }
    public string? Result { get; set; }
    public string? Error { get; set; }
}
