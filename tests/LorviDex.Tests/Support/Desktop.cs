using System.Diagnostics;

namespace LorviDex.Tests.Support;

/// <summary>
/// The machine around the program as it runs here: an Xvfb display, the stand-in host programs
/// (stubs/bin) first on PATH, the ALSA file microphone and its feeder, and log and keychain
/// folders of this run. Child processes inherit all of it.
/// </summary>
public sealed class Desktop : IDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();
    public readonly string Work = Directory.CreateTempSubdirectory("lorvidex-test").FullName;
    public readonly string MicFifo;
    private readonly List<Process> _processes = new();

    public Desktop()
    {
        var display = $":{Random.Shared.Next(100, 900)}";
        Start("Xvfb", display, "-screen", "0", "1280x800x24", "-nolisten", "tcp");
        Environment.SetEnvironmentVariable("DISPLAY", display);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("LORVIDEX_STUB_LOG", Path.Combine(Work, "log"));
        Environment.SetEnvironmentVariable("LORVIDEX_KEYCHAIN_DIR", Path.Combine(Work, "keychain"));

        // The ALSA device reads the fixed FIFO its asoundrc names.
        var asoundrc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".asoundrc");
        if (!File.Exists(asoundrc) || !File.ReadAllText(asoundrc).Contains("lorvidex_mic"))
            File.AppendAllText(asoundrc, File.ReadAllText(Path.Combine(RepoRoot, "stubs", "mic", "asoundrc")));
        MicFifo = "/tmp/lorvidex-mic.raw";
        Start(Path.Combine(RepoRoot, "stubs", "mic", "lorvidex-mic"), MicFifo);

        WaitUntil(() => Run("xdpyinfo").ExitCode == 0 && File.Exists(MicFifo), "Xvfb and the microphone feeder");
    }

    /// <summary>Speech made with espeak-ng, as 16 kHz mono 16-bit PCM.</summary>
    public byte[] Speech(string text)
    {
        var wav = Path.Combine(Work, $"{Guid.NewGuid():N}.wav");
        var raw = Path.ChangeExtension(wav, ".raw");
        Run("espeak-ng", "-w", wav, text);
        Run("sox", wav, "-r", "16000", "-c", "1", "-b", "16", "-e", "signed-integer", "-t", "raw", raw);
        return File.ReadAllBytes(raw);
    }

    /// <summary>Plays audio into the microphone at the next recording.</summary>
    public void SpeakIntoMic(byte[] pcm)
    {
        var queued = Path.Combine(MicFifo + ".queue", $"{DateTime.UtcNow.Ticks}.raw");
        File.WriteAllBytes(queued + ".tmp", pcm);
        File.Move(queued + ".tmp", queued);
    }

    public string Log(string name)
    {
        var path = Path.Combine(Work, "log", name);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public Process Start(string fileName, params string[] args)
    {
        var start = new ProcessStartInfo(fileName) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    public static (int ExitCode, string Output) Run(string fileName, params string[] args)
    {
        var start = new ProcessStartInfo(fileName) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result);
    }

    public static void WaitUntil(Func<bool> condition, string what, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Waited {seconds} s for {what}");
            Thread.Sleep(100);
        }
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "LorviDex.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Repository root not found");
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
        }
        try { Directory.Delete(Work, recursive: true); } catch { }
    }
}

[CollectionDefinition(Name)]
public class DesktopCollection : ICollectionFixture<Desktop>
{
    public const string Name = "desktop";
}
