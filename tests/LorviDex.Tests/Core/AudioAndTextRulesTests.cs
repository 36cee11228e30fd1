/*
 * Tests the pure helpers: silence detection on 16-bit PCM, stripping a wrapper from model output,
 * hotkey display text, and tone preset matching. Pcm builds sample buffers from a function of the
 * sample index.
 */
using LorviDex.Services.Audio;
using LorviDex.Services.Hotkey;
using LorviDex.Services.Tone;

namespace LorviDex.Tests.Core;

public class AudioAndTextRulesTests
{
    /// <summary>
    /// Writes each sample as a 16-bit value in machine byte order; the default of 16000 samples is
    /// one second at 16 kHz.
    /// </summary>
    private static byte[] Pcm(Func<int, double> sample, int count = 16000)
    {
        var bytes = new byte[count * 2];
        for (int i = 0; i < count; i++)
            BitConverter.GetBytes((short)sample(i)).CopyTo(bytes, i * 2);
        return bytes;
    }

    [Fact]
    public void SilenceDetector_TellsSpeechLikeAudioFromNoiseFloor()
    {
        // A 220 Hz sine at amplitude 3000; its RMS is 3000 / √2, about 2121.3, and precision 0
        // compares after rounding to a whole number.
        var speech = Pcm(i => 3000 * Math.Sin(2 * Math.PI * 220 * i / 16000.0));
        var rng = new Random(1);
        // Fixed-seed noise between -60 and 59 stays reproducible and counts as silence.
        var hum = Pcm(_ => rng.Next(-60, 60));

        Assert.False(AudioSilenceDetector.IsSilent(speech));
        Assert.True(AudioSilenceDetector.IsSilent(hum));
        // A single byte holds less than one sample and counts as silent.
        Assert.True(AudioSilenceDetector.IsSilent(new byte[1]));
        Assert.Equal(3000 / Math.Sqrt(2), AudioSilenceDetector.ComputeRms(speech), 0);
    }

    [Theory]
    [InlineData("```\nHello there\n```", "Hello there")]
    [InlineData("```text\nHello there\n```", "Hello there")]
    [InlineData("\"Hello there\"", "Hello there")]
    [InlineData("\u201CHello there\u201D", "Hello there")]
    [InlineData("\"One\" and \"two\"", "\"One\" and \"two\"")]
    [InlineData("Plain text", "Plain text")]
    public void MarkerStripper_RemovesOnlyAWholeWrapper(string input, string expected)
    {
        Assert.Equal(expected, AiMarkerStripper.TryStrip(input));
    }

    [Fact]
    public void HotkeyDisplay_UsesSymbolsOnMacAndNamesElsewhere()
    {
        var chord = new HotkeyDescriptor(KeyCode.E, ModifierKeys.Shift | ModifierKeys.Control);
        Assert.Equal("⌃⇧E", chord.ToDisplayString(isMac: true));
        Assert.Equal("Ctrl+Shift+E", chord.ToDisplayString(isMac: false));
        // Setting all four modifier flags shows every modifier symbol, in the same order as the
        // two-modifier case above.
        Assert.Equal("⌃⌥⇧⌘Space", new HotkeyDescriptor(KeyCode.Space, (ModifierKeys)15).ToDisplayString(true));
        Assert.Equal("Alt+Meta+F5", new HotkeyDescriptor(KeyCode.F5, ModifierKeys.Meta | ModifierKeys.Alt).ToDisplayString(false));
    }

    [Fact]
    public void TonePresets_MatchOnlyTheExactTrimmedPrompt()
    {
        // Matching trims whitespace but is case-sensitive, and returns null for a blank or null
        // prompt.
        Assert.Same(TonePresets.Plain, TonePresets.Match(" " + TonePresets.Plain.Prompt + "\n"));
        Assert.Null(TonePresets.Match(TonePresets.Plain.Prompt.ToLowerInvariant()));
        Assert.Null(TonePresets.Match("   "));
        Assert.Null(TonePresets.Match(null));
    }
}
