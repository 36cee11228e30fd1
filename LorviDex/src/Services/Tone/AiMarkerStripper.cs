namespace LorviDex.Services.Tone
{
    /// <summary>
    /// Removes a wrapper that a model may put around its whole answer: a code fence (with or
    /// without a language tag) or a pair of quote marks. Text without such a wrapper comes back
    /// unchanged; only the outermost wrapper is removed.
    /// </summary>
    public static class AiMarkerStripper
    {
        private static readonly (string Open, string Close)[] QuotePairs =
        {
            ("\"", "\""), ("\u201C", "\u201D"), ("'", "'")
        };

        public static string TryStrip(string text)
        {
            var trimmed = text.Trim();

            if (trimmed.Length >= 6 && trimmed.StartsWith("```") && trimmed.EndsWith("```"))
            {
                var inner = trimmed[3..^3];
                // A language tag ("```text") stands alone on the opening line.
                var newline = inner.IndexOf('\n');
                if (newline >= 0 && !inner[..newline].Trim().Contains(' '))
                {
                    inner = inner[(newline + 1)..];
                }
                return inner.Trim();
            }

            foreach (var (open, close) in QuotePairs)
            {
                if (trimmed.Length > open.Length + close.Length
                    && trimmed.StartsWith(open) && trimmed.EndsWith(close)
                    && !trimmed[open.Length..^close.Length].Contains(close))
                {
                    return trimmed[open.Length..^close.Length].Trim();
                }
            }

            return text;
        }
    }
}
