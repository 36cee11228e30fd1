using System;
using System.Collections.Generic;

namespace LorviDex.Services.Tone
{
    /// <summary>
    /// A single tone rewrite preset. <see cref="Prompt"/> is the tone instruction
    /// handed to the rewriter; <see cref="ExampleAfter"/> is the rewritten form of
    /// <see cref="TonePresets.SharedExampleBefore"/>.
    /// </summary>
    public record TonePreset(string Name, string Prompt, string ExampleAfter);

    /// <summary>
    /// Built-in tone presets.
    /// </summary>
    public static class TonePresets
    {
        /// <summary>The shared example sentence every preset rewrites.</summary>
        public const string SharedExampleBefore = "this is wrong, you need to redo it before tomorrow.";

        /// <summary>
        /// Match compares this Prompt text exactly, so after a preset's Prompt is reworded, a
        /// prompt string holding the old wording is treated as custom.
        /// </summary>
        public static readonly TonePreset Friendly = new(
            Name: "Friendly",
            Prompt: "Rewrite the text to sound friendly, warm, and cooperative while preserving the original meaning, intent, structure, and key facts. Fix typos and clean up filler words. Keep roughly the same length.",
            ExampleAfter: "Hey, this isn't quite right — could you redo it before tomorrow? Thanks!");

        public static readonly TonePreset Plain = new(
            Name: "Plain",
            Prompt: "Rewrite the text to sound plain, direct, and professional while preserving the original meaning, intent, structure, and key facts. Remove hedging and corporate filler. Fix typos. Keep roughly the same length.",
            ExampleAfter: "This needs to be redone before tomorrow.");

        public static readonly TonePreset Diplomatic = new(
            Name: "Diplomatic",
            Prompt: "Rewrite the text to sound polite, tactful, and considerate while preserving the original meaning, intent, structure, and key facts. Soften commands into requests where natural. Fix typos. Keep roughly the same length.",
            ExampleAfter: "I noticed an issue with this — would you be able to redo it before tomorrow?");

        public static readonly TonePreset Confident = new(
            Name: "Confident",
            Prompt: "Rewrite the text to sound confident and decisive while preserving the original meaning, intent, structure, and key facts. Remove hedge-words ('just', 'maybe', 'I think'). Don't soften the message. Fix typos. Keep roughly the same length.",
            ExampleAfter: "This is wrong. Please redo it before tomorrow.");

        /// <summary>Presets in display order.</summary>
        public static IReadOnlyList<TonePreset> All { get; } = new[] { Friendly, Plain, Diplomatic, Confident };

        /// <summary>
        /// Returns the preset whose Prompt exactly matches <paramref name="prompt"/> (after
        /// trimming), or null for a custom/empty prompt.
        /// </summary>
        public static TonePreset? Match(string? prompt)
        {
            // Null, empty or whitespace-only input returns null without scanning the presets.
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return null;
            }
            var trimmed = prompt.Trim();
            // Returns the first match in All order; the four prompts differ, so at most one can
            // match.
            foreach (var preset in All)
            {
                // Ordinal and case-sensitive; only leading and trailing whitespace is ignored. For
                // example, the Plain prompt with a trailing space matches Plain, while the same
                // text in lower case matches nothing.
                if (string.Equals(preset.Prompt.Trim(), trimmed, StringComparison.Ordinal))
                {
                    return preset;
                }
            }
            return null;
        }
    }
}
