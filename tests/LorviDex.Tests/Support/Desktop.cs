using System.Diagnostics;
using System.Net.Http.Json;

namespace LorviDex.Tests.Support;

/// <summary>
/// The machine around the program as it runs here: an Xvfb display, the stand-in host programs
/// (stubs/bin) first on PATH, the ALSA file microphone and its feeder, and log and keychain
/// folders of this run, and the backend stand-in (stubs/LorviDexApi) that LORVIDEX_API_URL names.
/// Child processes inherit all of it.
/// </summary>
public sealed class Desktop : IDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();
    public readonly string Work = Directory.CreateTempSubdirectory("lorvidex-test").FullName;
    public readonly string MicFifo;
    public readonly string ApiUrl;
    public readonly HttpClient Api;
    private readonly List<Process> _processes = new();

    public Desktop()
    {
        var display = $":{Random.Shared.Next(100, 900)}";
        Start("Xvfb", display, "-screen", "0", "1280x800x24", "-nolisten", "tcp");
        Environment.SetEnvironmentVariable("DISPLAY", display);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("LORVIDEX_STUB_LOG", Path.Combine(Work, "log"));
        Environment.SetEnvironmentVariable("LORVIDEX_KEYCHAIN_DIR", Path.Combine(Work, "keychain"));
        // The app's settings, logs and LaunchAgent go under this run's folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Work, "config")).FullName);

        // The ALSA device reads the fixed FIFO its asoundrc names.
        var asoundrc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".asoundrc");
        if (!File.Exists(asoundrc) || !File.ReadAllText(asoundrc).Contains("lorvidex_mic"))
            File.AppendAllText(asoundrc, File.ReadAllText(Path.Combine(RepoRoot, "stubs", "mic", "asoundrc")));
        // Programs started from here get a home of this run, with the microphone device too.
        var home = Directory.CreateDirectory(Path.Combine(Work, "home")).FullName;
        File.Copy(Path.Combine(RepoRoot, "stubs", "mic", "asoundrc"), Path.Combine(home, ".asoundrc"));
        Environment.SetEnvironmentVariable("HOME", home);
        MicFifo = "/tmp/lorvidex-mic.raw";
        Start(Path.Combine(RepoRoot, "stubs", "mic", "lorvidex-mic"), MicFifo);

        var port = FreePort();
        ApiUrl = $"http://127.0.0.1:{port}";
        var api = Directory.GetFiles(Path.Combine(RepoRoot, "stubs", "LorviDexApi", "bin"), "LorviDexApi.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        Start("dotnet", api, "--urls", ApiUrl);
        Environment.SetEnvironmentVariable("LORVIDEX_API_URL", ApiUrl);
        Api = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(ApiUrl) };

        WaitUntil(() => Run("xdpyinfo").ExitCode == 0 && File.Exists(MicFifo), "Xvfb and the microphone feeder");
        WaitUntil(() => { try { return Api.GetAsync("/stub/account").Result.IsSuccessStatusCode; } catch { return false; } }, "the backend stand-in");

        // The headless app builds its services with this environment.
        global::Avalonia.Headless.HeadlessUnitTestSession.GetOrStartForAssembly(typeof(Desktop).Assembly)
            .Dispatch(() => { }, CancellationToken.None).Wait();
        WaitUntil(() => LorviDex.Avalonia.App.Services != null, "the headless app");
    }

    /// <summary>
    /// Opens an X window (xev) under the pointer, where keyboard input goes, and returns what has
    /// been typed into it so far.
    /// </summary>
    public Func<string> TypingTarget()
    {
        var xev = Start("stdbuf", "-oL", "xev", "-event", "keyboard", "-geometry", "200x100+0+600");
        var typed = new System.Text.StringBuilder();
        var press = false;
        xev.OutputDataReceived += (_, e) =>
        {
            var line = e.Data ?? "";
            if (line.StartsWith("Key")) press = line.StartsWith("KeyPress");
            var match = System.Text.RegularExpressions.Regex.Match(line, "XLookupString gives 1 bytes: \\(..\\) \"(.)\"");
            if (press && match.Success) lock (typed) typed.Append(match.Groups[1].Value);
        };
        Thread.Sleep(500);
        Run("xdotool", "mousemove", "100", "650");
        return () => { lock (typed) return typed.ToString(); };
    }

    /// <summary>Holds a chord (xdotool names, e.g. "ctrl+alt+space") long enough for the hook to see it.</summary>
    public static void Chord(string keys, int holdMs = 150)
    {
        Run("xdotool", "keydown", keys);
        Thread.Sleep(holdMs);
        Run("xdotool", "keyup", keys);
        Thread.Sleep(150);
    }

    /// <summary>A GTK text field (zenity) holding the text, under the pointer; Return ends it and prints its text.</summary>
    public Process TextField(string text)
    {
        var field = Start("zenity", "--entry", "--title=field", "--entry-text=" + text);
        var id = WaitForWindow("field");
        Run("xdotool", "mousemove", "--window", id, "60", "60");
        Thread.Sleep(300);
        return field;
    }

    public static string FieldText(Process field)
    {
        var text = new System.Text.StringBuilder();
        field.OutputDataReceived += (_, e) => { if (e.Data != null) lock (text) text.Append(e.Data); };
        // A paste the app has just sent may still be on its way.
        Thread.Sleep(500);
        Run("xdotool", "key", "Return");
        if (field.WaitForExit(5000)) field.WaitForExit();
        lock (text) return text.ToString();
    }

    public static void StopApp(Process app)
    {
        app.Kill(entireProcessTree: true);
        app.WaitForExit();
    }

    /// <summary>Starts the program itself on the Xvfb display, as the README's command does.</summary>
    public Process StartApp() => Start("dotnet", Path.Combine(RepoRoot, "LorviDex.Avalonia", "bin",
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')))!, "net10.0", "LorviDex.Avalonia.dll"));

    /// <summary>Waits for a window with exactly this title and returns its id.</summary>
    public static string WaitForWindow(string title, int seconds = 30)
    {
        string id = "";
        WaitUntil(() => (id = Run("xdotool", "search", "--onlyvisible", "--name", $"^{title}$").Output.Trim()).Length > 0, $"the window '{title}'", seconds);
        return id.Split('\n')[0];
    }

    /// <summary>An access token the stand-in issued, taken from its sign-in redirect.</summary>
    public string SignIn()
    {
        var response = Api.GetAsync("/auth/desktop?redirect_uri=" + Uri.EscapeDataString("http://127.0.0.1:9/callback")).Result;
        var query = System.Web.HttpUtility.ParseQueryString(response.Headers.Location!.Query);
        return query["access_token"]!;
    }

    /// <summary>Sets the stand-in's account state (tier, inviteState, usedSeconds, flatUsage, …).</summary>
    public System.Text.Json.Nodes.JsonObject Account(object? changes = null)
    {
        var response = changes == null
            ? Api.GetAsync("/stub/account").Result
            : Api.PostAsync("/stub/account", System.Net.Http.Json.JsonContent.Create(changes)).Result;
        return (System.Text.Json.Nodes.JsonObject)System.Text.Json.Nodes.JsonNode.Parse(response.Content.ReadAsStringAsync().Result)!;
    }

    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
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

    /// <summary>Plays audio into the microphone at the next recording, instead of anything queued.</summary>
    public void SpeakIntoMic(byte[] pcm)
    {
        foreach (var stale in Directory.GetFiles(MicFifo + ".queue")) File.Delete(stale);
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
        // Both streams are drained, so a chatty process never blocks on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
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

    /// <summary>Polls without blocking the thread, for tests that run on the UI thread.</summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition, string what, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Waited {seconds} s for {what}");
            await Task.Delay(100);
        }
    }

    /// <summary>Waits until the started program's remote-control server reports it signed in.</summary>
    public static Task WaitForSignedInProgramAsync(HttpClient remote)
        => WaitUntilAsync(async () => { try { return (bool)(await remote.GetFromJsonAsync<System.Text.Json.Nodes.JsonObject>("/status"))!["authenticated"]!; } catch { return false; } }, "the signed-in program");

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
