using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using LorviDex.Avalonia.Views;
using LorviDex.ViewModels;
using LorviDex.ViewModels.Services;
using LorviDex.Services.Hotkey;
using LorviDex.Services.Recording;
using LorviDex.Core.Services;
using LorviDex.Platform.macOS.Services.Security;
using LorviDex.Platform.macOS.Services.Auth;
using LorviDex.Platform.macOS.Services.Audio;
using LorviDex.Platform.macOS.Services.Hotkey;
using LorviDex.Platform.macOS.Services.Input;
using LorviDex.Platform.macOS.Services.Clipboard;
using LorviDex.Platform.macOS.Services.Notifications;
using LorviDex.Platform.macOS.Services.Permissions;
using LorviDex.Platform.macOS.Services.Platform;
using LorviDex.Platform.macOS.Services.Startup;
using LorviDex.Services.Security;

namespace LorviDex.Avalonia;

using LorviDex.Avalonia.Services;
using LorviDex.Services.Audio;
using LorviDex.Services.Auth;
using LorviDex.Services.Controller;
using LorviDex.Services.Input;
using LorviDex.Services.Notifications;
using LorviDex.Services.Platform;
using LorviDex.Services.RemoteControl;
using LorviDex.Services.Tone;

public class App : Application
{
    private TrayIcon? _trayIcon;
    private TrayIconViewModel? _trayIconViewModel;
    private TrayIconStateManager? _trayIconStateManager;
    private IHotkeyService? _hotkeyService;
    private TranscriptionPipeline? _transcriptionPipeline;
    private FloatingWidget? _floatingWidget;

    /// <summary>
    /// True when the user's invite has not been accepted. The desktop app
    /// must refuse to dictate then: the hotkey handler short-circuits to
    /// a notification instead of invoking the controller.
    /// </summary>
    private volatile bool _inviteWaitlisted;

    private ThemeService? _themeService;
    private UpdateService? _updateService;
    private SettingsWindow? _settingsWindow;
    private RecordingStateMachine? _recordingStateMachine;

    /// <summary>
    /// True while the user is physically holding the hotkey.  Used to gate
    /// post-push-to-talk auto-stop: if the user releases the key before the
    /// async start task finishes, the start handler stops recording
    /// immediately instead of leaving it running indefinitely.
    /// </summary>
    private volatile bool _hotkeyHeld;

    public static IServiceProvider? Services { get; private set; }

    /// <summary>Serializes hotkey press/release handlers to prevent double-start races.</summary>
    private readonly System.Threading.SemaphoreSlim _hotkeyLock = new(1, 1);

    public override void Initialize()
    {
      AvaloniaXamlLoader.Load(this);

      // Initialize theme service FIRST (before any windows are created)
      // This ensures theme is applied before windows render
      _themeService = new ThemeService(this);
      _themeService.SubscribeToSystemThemeChanges();

      // Load and apply persisted theme setting (must be before windows are visible)
      LoadAndApplyPersistedTheme();

      // NOTE: Do NOT create services here - service provider isn't built yet!
      // Services are created in OnFrameworkInitializationCompleted after BuildServiceProvider
    }

    /// <summary>
    /// Loads the persisted theme setting from disk and applies it early,
    /// before any windows are created, to prevent theme flash.
    /// </summary>
    private void LoadAndApplyPersistedTheme()
    {
      try
      {
        var settingsPath = System.IO.Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
          "LorviDex", "settings.json");

        if (System.IO.File.Exists(settingsPath))
        {
          var json = System.IO.File.ReadAllText(settingsPath);
          // Simple parse to get ThemeMode without JSON dependency
          if (json.Contains("\"ThemeMode\""))
          {
            // The file is scanned as text, not parsed. Light is tested before Dark, so a file that
            // contains both quoted words applies Light; anything else leaves the system theme.
            // Read errors are swallowed and give the same fallback.
            if (json.Contains("\"Light\""))
            {
              _themeService?.SetTheme(Core.Services.ThemeMode.Light);
            }
            else if (json.Contains("\"Dark\""))
            {
              _themeService?.SetTheme(Core.Services.ThemeMode.Dark);
            }
            // Default is Auto, which uses system default, no action needed
          }
        }
      }
      catch (Exception)
      {
        // If we can't load settings, use system default
      }
    }

    /// <summary>
    /// This is async void, so once the first await yields, exceptions can no longer reach the
    /// caller and the surrounding try/catch is the only handler.
    /// base.OnFrameworkInitializationCompleted runs after the awaits, whether startup succeeded or
    /// fell back to the welcome screen.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
      try
      {
        // Initialize Serilog
        ConfigureSerilog();

        // Initialize services FIRST (needed for onboarding and settings windows)
        var services = new ServiceCollection();
        ConfigureServices(services);
        Services = services.BuildServiceProvider();
        var logger = Services.GetService<ILogger<App>>();
        logger?.LogInformation("LorviDex application starting");

        // First-launch permission prompts (macOS).
        //
        // For Accessibility: kick off the system prompt in the background so
        //   startup isn't blocked.
        //
        // For the microphone: prompt in the background; when the status can't
        //   be looked up, the first recording triggers the OS prompt.
        if (OperatingSystem.IsMacOS())
        {
          var accessibility = Services.GetService<AccessibilityPermissionHandler>();
          if (accessibility != null)
          {
            var trusted = accessibility.IsAccessibilityPermissionGranted();
            logger?.LogInformation(
              "[Permissions] Accessibility granted: {Granted}", trusted);
            if (!trusted)
            {
              logger?.LogWarning(
                "[Permissions] Accessibility NOT granted — global hotkeys will not fire. " +
                "Open System Settings → Privacy & Security → Accessibility and add the " +
                "running binary (when using 'dotnet run', that's the 'dotnet' executable).");
              // This runs off the UI thread so startup does not wait on the permission check.
              _ = System.Threading.Tasks.Task.Run(() =>
                accessibility.CheckAccessibilityPermission(true));
            }
          }

          var micPerm = Services.GetService<MicrophonePermissionHandler>();
          if (micPerm != null)
          {
            _ = System.Threading.Tasks.Task.Run(() =>
            {
              // Unknown is only logged; startup carries on without blocking recording on it.
              var status = micPerm.PromptIfNeeded();
              if (status == MicrophoneAuthorizationStatus.Unknown)
              {
                logger?.LogInformation("[Permissions] Microphone status: Unknown (lookup unavailable in this host; PortAudio will prompt on first record)");
                return;
              }
              logger?.LogInformation("[Permissions] Microphone status: {Status}", status);
            });
          }
        }

        // Create shared main window that lives for the application lifetime
        // It gets shown/hidden as needed during onboarding
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
          // The app lives in the tray, so closing the main window must not end the process; only
          // an explicit desktop.Shutdown, from the tray Quit item, exits. Each window's Closed
          // handler nulls MainWindow so that the tray's Show action builds a fresh window.
          desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

          // Setup tray icon BEFORE creating any windows.
          // The first responder chain needs NSStatusBar active before window creation
          // to prevent NSToolTipManager crash (ObjC exception in AppKit window
          // ordering code when NSStatusBar isn't fully registered).
          SetupTrayIcon(desktop);

          // Check authentication; show the welcome screen if the token isn't valid.
          bool isAuthenticated = false;
          try
          {
            var tokenRefreshService = Services.GetRequiredService<LorviDex.Services.Auth.TokenRefreshService>();
            // Any exception during validation counts as not authenticated and leads to the welcome
            // screen rather than aborting startup.
            isAuthenticated = await tokenRefreshService.IsTokenValidAsync();
          }
          catch (Exception ex)
          {
            Log.Error(ex, "Token validation failed during startup");
          }

          if (isAuthenticated)
          {
            // User is authenticated - show main window and run post-auth initialization
            desktop.MainWindow = new MainWindow();
            desktop.MainWindow.Closed += (_, _) => desktop.MainWindow = null;
            // Post-auth setup runs before the main window is shown, so the floating widget is
            // shown first.
            await InitializePostAuthAsync();
          }
          else
          {
            // User needs to authenticate - show welcome screen
            desktop.MainWindow = new WelcomeView();
            desktop.MainWindow.Closed += (_, _) => desktop.MainWindow = null;
          }

          desktop.MainWindow.Show();
          desktop.MainWindow.Activate();

          desktop.ShutdownRequested += OnShutdownRequested;
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Application initialization failed");
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
          try
          {
            // This runs when anything above throws. Services may still be null here, and then
            // every later GetService lookup through Services? yields null.
            desktop.MainWindow = new WelcomeView();
            desktop.MainWindow.Closed += (_, _) => desktop.MainWindow = null;
            desktop.MainWindow.Show();
          }
          catch (Exception innerEx)
          {
            Log.Error(innerEx, "Fallback WelcomeView also failed");
          }
        }
      }

      base.OnFrameworkInitializationCompleted();
    }

    private void SetupTrayIcon(IClassicDesktopStyleApplicationLifetime desktop)
    {
      // This runs after the service provider is built, because the state machine is looked up from
      // Services below.
      _trayIconViewModel = new TrayIconViewModel();

      _trayIcon = new TrayIcon
      {
        ToolTipText = "LorviDex - Voice to Text",
        Menu = CreateTrayMenu()
      };

      // Handle ShowWindow event - open main window
      _trayIconViewModel.ShowWindowRequested += (_, _) =>
      {
        if (desktop.MainWindow == null)
        {
          desktop.MainWindow = new MainWindow();
          desktop.MainWindow.Closed += (_, _) => desktop.MainWindow = null;
        }
        desktop.MainWindow.Show();
        desktop.MainWindow.Activate();
      };

      // Handle settings request - show settings window
      _trayIconViewModel.OpenSettingsRequested += (_, _) =>
      {
        // Show settings window
        try
        {
          // Only one settings window exists at a time; a second request brings the open one
          // forward.
          if (_settingsWindow != null)
          {
            _settingsWindow.Activate();
            return;
          }

          // Every dependency is resolved with GetService, so a missing registration reaches the
          // window as null instead of throwing here.
          _settingsWindow = new SettingsWindow(
              Services?.GetService<ISettingsService>(),
              Services?.GetService<LorviDex.Services.Audio.IAudioRecordingService>(),
              Services?.GetService<LorviDex.Services.Auth.TokenRefreshService>(),
              Services?.GetService<LorviDex.Avalonia.Services.LorviDexTranscriptionApiClient>(),
              Services?.GetService<Microsoft.Extensions.Logging.ILogger<LorviDex.ViewModels.SettingsViewModel>>(),
              Services?.GetService<Core.Services.IThemeService>(),
              Services?.GetService<ViewModels.Services.IStartupService>(),
              Services?.GetService<LorviDex.Avalonia.Services.AccountWebLauncher>());
          // On close, the reference is cleared first so that a new window can be opened. Pipeline
          // settings, the recording hotkey, and the tone and explainer features are then
          // re-applied, in that order. Each feature is stopped and started again so the new
          // settings take effect. Each try block swallows its own failures, so a failing hotkey
          // step does not stop the feature restart.
          _settingsWindow.Closed += async (_, _) =>
          {
            _settingsWindow = null;
            await ConfigurePipelineFromSettingsAsync();

            // Re-register hotkey if settings changed
            try
            {
              var settings = Services?.GetService<ISettingsService>()?.LoadSettings();
              await RegisterRecordingHotkeyAsync(settings);
            }
            catch (Exception) { }

            // Re-apply tone + explainer
            try
            {
              var tone = Services?.GetService<ToneRewriteFeature>();
              if (tone != null) { await tone.StopAsync(); await tone.StartAsync(); }
              var explainer = Services?.GetService<ExplainerFeature>();
              if (explainer != null) { await explainer.StopAsync(); await explainer.StartAsync(); }
            }
            catch (Exception) { }
          };
          _settingsWindow.Show();
        }
        catch (Exception ex)
        {
          Log.Error(ex, "Failed to open SettingsWindow");
          _settingsWindow = null;
        }
      };

      // Handle Start Recording - a toggle press, behind the same waitlist gate as the hotkey
      _trayIconViewModel.ToggleRecordingRequested += (_, _) => _ = HandleTrayRecordingToggleAsync();

      // Handle quit
      _trayIconViewModel.QuitRequested += (_, _) =>
      {
        desktop.Shutdown();
      };

      // Wire state machine to the tray icon state manager
      var recordingStateMachine = Services?.GetService<RecordingStateMachine>();
      // Without a state machine, no TrayIconStateManager is created and the icon does not follow
      // the recording state.
      if (recordingStateMachine is not null)
      {
        _trayIconStateManager = new TrayIconStateManager(
            _trayIcon, _trayIconViewModel, recordingStateMachine);
        // Load platform-specific icons
        _trayIconStateManager.LoadIcons(
            Assets.TrayIconAssets.IdleIconPath,
            Assets.TrayIconAssets.RecordingIconPath,
            Assets.TrayIconAssets.ProcessingIconPath);
      }

      // Make the tray icon visible BEFORE creating FloatingWidget
      // This ensures the NSStatusBar is active in the first responder chain
      // so that NSToolTipManager doesn't crash when a window is created next
      _trayIcon.IsVisible = true;
    }

    private NativeMenu CreateTrayMenu()
    {
      var menu = new NativeMenu();

      // Show LorviDex menu item
      var showItem = new NativeMenuItem("Show LorviDex");
      showItem.Click += (_, _) => _trayIconViewModel?.ShowWindowCommand.Execute(null);
      menu.Add(showItem);

      menu.Add(new NativeMenuItemSeparator());

      // Recording controls
      var recordItem = new NativeMenuItem("Start Recording");
      recordItem.Click += (_, _) => _trayIconViewModel?.ToggleRecordingCommand.Execute(null);
      menu.Add(recordItem);

      menu.Add(new NativeMenuItemSeparator());

      // Settings
      var settingsItem = new NativeMenuItem("Settings...");
      settingsItem.Click += (_, _) => _trayIconViewModel?.OpenSettingsCommand.Execute(null);
      menu.Add(settingsItem);

      // Check for updates — surfaces feedback when the checker isn't available
      // in this distribution (App Store / Microsoft Store).
      var updateItem = new NativeMenuItem("Check for Updates…");
      // This also works before sign-in, because HandleCheckForUpdatesAsync creates the update
      // service on demand.
      updateItem.Click += async (_, _) => await HandleCheckForUpdatesAsync();
      menu.Add(updateItem);

      menu.Add(new NativeMenuItemSeparator());

      // Quit
      var quitItem = new NativeMenuItem("Quit LorviDex");
      quitItem.Click += (_, _) => _trayIconViewModel?.QuitCommand.Execute(null);
      menu.Add(quitItem);

      return menu;
    }

    private void ConfigureSerilog()
    {
      string logPath;

      if (OperatingSystem.IsMacOS())
      {
        // macOS: ~/Library/Application Support/LorviDex/Logs/
        var appSupport = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        logPath = System.IO.Path.Combine(appSupport, "Library", "Application Support", "LorviDex", "Logs");
      }
      else if (OperatingSystem.IsLinux())
      {
        // Linux: ~/.local/share/LorviDex/Logs/
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        logPath = System.IO.Path.Combine(home, ".local", "share", "LorviDex", "Logs");
      }
      else
      {
        // Windows: %LocalAppData%\LorviDex\Logs\
        logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorviDex", "Logs");
      }

      // The file sink needs the folder to exist; CreateDirectory does nothing when it already
      // does.
      System.IO.Directory.CreateDirectory(logPath);

      var fileLogPath = System.IO.Path.Combine(logPath, "lorvidex-.log");

      // The file sink writes one file per day, with the day stamp inserted before the extension.
      // Seven files are kept, each capped at 1024 * 1024 * 1024 bytes = 1 GiB, so the folder can
      // reach about 7 GiB. Debug is the minimum level for both sinks.
      Log.Logger = new LoggerConfiguration()
          .MinimumLevel.Debug()
          .Enrich.FromLogContext()
          .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
          .WriteTo.File(
              path: fileLogPath,
              rollingInterval: RollingInterval.Day,
              retainedFileCountLimit: 7,
              fileSizeLimitBytes: 1024 * 1024 * 1024,
              outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
          .CreateLogger();

      Log.Information("Serilog configured. Log path: {LogPath}", fileLogPath);
    }

    private void ConfigureServices(IServiceCollection services)
    {
      // Register platform-specific implementations (the macOS services run on Linux through
      // the host-program stand-ins)
      if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
      {
        // macOS platform services - must be registered BEFORE ViewModels
        services.AddSingleton<LorviDex.Services.Security.ICredentialStorageService, KeychainCredentialService>();
        services.AddSingleton<ViewModels.Services.IAuthService, MacAuthService>();
        services.AddSingleton<LorviDex.Services.Audio.IAudioRecordingService, PortAudioRecordingService>();
        services.AddSingleton<LorviDex.Platform.macOS.Services.Permissions.AccessibilityPermissionHandler>();
        services.AddSingleton<LorviDex.Platform.macOS.Services.Permissions.MicrophonePermissionHandler>();
        services.AddSingleton<IHotkeyService, SharpHookHotkeyService>();
        services.AddSingleton<IInputSimulatorService, SharpHookInputSimulator>();
        services.AddSingleton<LorviDex.Services.Clipboard.IClipboardService, MacClipboardService>();
        services.AddSingleton<LorviDex.Services.Notifications.INotificationService, MacNotificationService>();
        services.AddSingleton<LorviDex.Services.Platform.IPlatformPaths, MacPlatformPaths>();
        services.AddSingleton<LorviDex.Services.Platform.IForegroundAppService, MacForegroundAppService>();
        services.AddSingleton<LorviDex.ViewModels.Services.IStartupService, MacStartupService>();
      }

      // Logging
      services.AddLogging(builder =>
      {
        builder.ClearProviders();
        // dispose: true lets the logging provider dispose Serilog's logger when the service
        // provider is disposed.
        builder.AddSerilog(dispose: true);
      });

      // Settings
      services.AddSingleton<ISettingsService, LorviDex.Avalonia.Services.JsonSettingsService>();

      // Theme
      // Return the already-created ThemeService instance (created in Initialize())
      services.AddSingleton<IThemeService>(sp => _themeService ?? new ThemeService(this));

      // Token Refresh
      services.AddSingleton<TokenRefreshService>();

      // Core orchestration services
      services.AddSingleton<RecordingStateMachine>();

      // LorviDex Transcription API Client
      services.AddSingleton<LorviDexTranscriptionApiClient>();

      // API Client interface — LorviDexTranscriptionApiClient implements ITranscriptionApiClient
      services.AddSingleton<ITranscriptionApiClient>(sp =>
          sp.GetRequiredService<LorviDexTranscriptionApiClient>());

      // Transcription Pipeline (wires audio → API → text insertion)
      services.AddSingleton<TranscriptionPipeline>();

      // LorviDexApiService
      services.AddSingleton<LorviDexApiService>(sp =>
      {
        // The token delegate is synchronous, so each call blocks its thread until
        // GetAccessTokenAsync completes.
        var tokens = sp.GetRequiredService<TokenRefreshService>();
        var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LorviDexApiService>>();
        return new LorviDexApiService(
          tokenSource: () => tokens.GetAccessTokenAsync().GetAwaiter().GetResult(),
          logger: new MelLoggerAdapter<LorviDexApiService>(logger));
      });

      services.AddSingleton<AccountWebLauncher>(sp =>
          new AccountWebLauncher(
              sp.GetRequiredService<LorviDexApiService>(),
              sp.GetService<Microsoft.Extensions.Logging.ILogger<AccountWebLauncher>>()));

      // Floating Tone Rewrite widget + service
      services.AddSingleton<IToneRewriterService>(sp => new ToneRewriteService(
          sp.GetRequiredService<LorviDexApiService>(),
          new MelLoggerAdapter<ToneRewriteService>(
              sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ToneRewriteService>>())));
      services.AddSingleton<ToneRewriteFeature>();

      // Selection-replacement popups (Explain).
      // ExplainerFeature takes a popupViewFactory so the service doesn't
      // reference Avalonia-specific views.
      services.AddSingleton<ExplainerFeature>(sp => new ExplainerFeature(
          sp.GetRequiredService<LorviDex.Services.Hotkey.IHotkeyService>(),
          sp.GetRequiredService<LorviDex.Services.Clipboard.IClipboardService>(),
          sp.GetRequiredService<LorviDex.Services.Input.IInputSimulatorService>(),
          sp.GetRequiredService<LorviDex.Services.Notifications.INotificationService>(),
          sp.GetRequiredService<LorviDex.Services.Auth.LorviDexApiService>(),
          sp.GetRequiredService<LorviDex.ViewModels.Services.ISettingsService>(),
          vm => new LorviDex.Avalonia.Views.ExplainerPopup(vm),
          sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LorviDex.Avalonia.Services.ExplainerFeature>>()));

      // Remote control server on port 38450, driving the desktop controller.
      // Its open-settings callback takes the tray's Settings... path on the UI thread.
      services.AddSingleton<ILorviDexController>(sp => ActivatorUtilities.CreateInstance<LorviDexController>(sp,
          new Action(() => global::Avalonia.Threading.Dispatcher.UIThread.Invoke(() => _trayIconViewModel?.OpenSettingsCommand.Execute(null)))));
      // The server is only constructed here. It starts listening when StartRecordingServicesAsync
      // calls Start after sign-in, and it is stopped and disposed on shutdown.
      services.AddSingleton<IRemoteControlServer>(sp => new RemoteControlServer(
        sp.GetRequiredService<ILorviDexController>(),
        port: 38450,
        logger: new MelLoggerAdapter<RemoteControlServer>(
          sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RemoteControlServer>>())));
    }

    /// <summary>
    /// Starts recording services after authentication.
    /// This is called once after the user is authenticated or if already logged in.
    /// </summary>
    private async System.Threading.Tasks.Task StartRecordingServicesAsync()
    {
      // Register the hotkey and wire its events.
      _hotkeyService = Services?.GetService<IHotkeyService>();
      if (_hotkeyService != null)
      {
        var settingsSvc = Services?.GetService<ISettingsService>();
        var recSettings = settingsSvc?.LoadSettings();
        await RegisterRecordingHotkeyAsync(recSettings);
        // Handlers are attached after registration, and listening starts last, on a thread-pool
        // thread.
        _hotkeyService.HotkeyPressed += OnHotkeyPressed;
        _hotkeyService.HotkeyReleased += OnHotkeyReleased;
        // Start hotkey monitoring in background so the UI thread stays responsive.
        _ = System.Threading.Tasks.Task.Run(async () => await _hotkeyService.StartListeningAsync());
      }

      _transcriptionPipeline = Services?.GetService<TranscriptionPipeline>();

      if (_transcriptionPipeline != null)
      {
        // Load invite-gate state and pipeline settings.
        await ConfigurePipelineFromSettingsAsync();

        _transcriptionPipeline.TranscriptionCompleted += OnTranscriptionCompleted;
        _transcriptionPipeline.ErrorOccurred += OnTranscriptionError;
        _transcriptionPipeline.AudioLevelChanged += OnAudioLevelChanged;
        _transcriptionPipeline.ShowPreviewRequested += OnShowPreviewRequested;
        _transcriptionPipeline.FluxStatusChanged += OnFluxStatusChanged;
      }

      // Start remote-control server (best-effort).  Failures
      // here don't fail the app.
      try
      {
        var rcServer = Services?.GetService<LorviDex.Services.RemoteControl.IRemoteControlServer>();
        // Start failures are swallowed so the rest of post-auth startup continues.
        rcServer?.Start();
      }
      catch (Exception) { }

      // Starting Tone Rewrite if enabled.
      try
      {
        var tone = Services?.GetService<LorviDex.Avalonia.Services.ToneRewriteFeature>();
        if (tone != null) await tone.StartAsync();
      }
      catch (Exception) { }

      // Start Explainer if enabled.
      try
      {
        Serilog.Log.Information("[Explainer] Starting...");
        var explainer = Services?.GetService<LorviDex.Avalonia.Services.ExplainerFeature>();
        if (explainer != null)
        {
          // The controller gets an explainer invoker only after the feature has started, and only
          // when it is the concrete LorviDexController.
          await explainer.StartAsync();
          Serilog.Log.Information("[Explainer] Started successfully");
          // Wire it into the controller so the remote-control server can
          // drive explains.
          if (Services?.GetService<LorviDex.Services.Controller.ILorviDexController>()
              is LorviDex.Avalonia.Services.LorviDexController controller)
            controller.SetExplainerInvoker(() => explainer.InvokeFromControllerAsync());
        }
        else
        {
          Serilog.Log.Warning("[Explainer] ExplainerFeature not registered in DI — skipping start");
        }
      }
      catch (Exception ex)
      {
        Serilog.Log.Error(ex, "[Explainer] Failed to start");
      }
    }

    /// <summary>
    /// (Re-)registers the recording hotkey. Pulled out of
    /// <see cref="StartRecordingServicesAsync"/> so closing the Settings window
    /// re-registers immediately after the user assigns a new combo.
    /// We unregister first, then register so the new combo takes effect.
    /// </summary>
    private async System.Threading.Tasks.Task RegisterRecordingHotkeyAsync(
        LorviDex.ViewModels.Services.SettingsModel? settings)
    {
      var logger = Services?.GetService<ILogger<App>>();
      if (_hotkeyService == null)
      {
        logger?.LogWarning("[Hotkey] No hotkey service available — recording hotkey not registered");
        return;
      }

      // When settings are missing, the defaults are Space with Control+Option in push-to-talk
      // mode. A null settings object gives the same push-to-talk fallback as the press handler
      // uses.
      var key = settings?.RecordingHotkeyKey ?? KeyCode.Space;
      var modifiers = settings?.RecordingHotkeyModifiers
        ?? (ModifierKeys.Control | ModifierKeys.Alt);
      var mode = (settings?.IsPushToTalk ?? true)
        ? HotkeyMode.PushToTalk
        : HotkeyMode.Toggle;

      // Unregistering first leaves the id "start-recording" bound only to the newly chosen combo
      // when settings change.
      await _hotkeyService.UnregisterHotkeyAsync("start-recording");

      var ok = await _hotkeyService.RegisterHotkeyAsync(new HotkeyConfiguration(
        "start-recording",
        key,
        modifiers,
        mode));

      // A false result is only logged; the app keeps running and the press and release handlers
      // stay subscribed.
      if (ok)
      {
        logger?.LogInformation(
          "[Hotkey] Recording hotkey registered: {Key} + {Modifiers} ({Mode})",
          key, modifiers, mode);
      }
      else
      {
        logger?.LogWarning(
          "[Hotkey] RegisterHotkeyAsync returned false for {Key} + {Modifiers}",
          key, modifiers);
      }
    }

    private async System.Threading.Tasks.Task ConfigurePipelineFromSettingsAsync()
    {
      if (_transcriptionPipeline == null) return;

      try
      {
        var settingsService = Services?.GetService<ISettingsService>();
        // If the settings service or its result is missing, a fresh SettingsModel supplies
        // defaults. A missing cached invite state leaves dictation open; only a known value other
        // than "accepted", compared case-insensitively, locks it. An empty or null word list sends
        // null keyterms rather than an empty list.
        var settings = settingsService?.LoadSettings() ?? new SettingsModel();

        // Invite-only gate (no billing), driven by the cached invite state.
        // While the user is waitlisted we refuse to dictate
        // rather than silently failing.
        _inviteWaitlisted = settings.CachedInviteState != null
          && !string.Equals(settings.CachedInviteState, "accepted", StringComparison.OrdinalIgnoreCase);

        // Wire up Flux auto-stop
        _transcriptionPipeline.UseFluxAutoStop = settings.UseFluxAutoStop;
        _transcriptionPipeline.EnableTextCleaning = settings.IsTextCleaningEnabled;

        // Wire keyterms from the vocabulary in settings
        _transcriptionPipeline.FluxKeyterms =
            settings.WordsList?.Count > 0 ? settings.WordsList : null;

        // Set premium status
        var isPremium = string.Equals(
            settings.CachedTier, "premium", StringComparison.OrdinalIgnoreCase);

        // Try to refresh from server
        try
        {
          var apiClient = Services?.GetService<Services.LorviDexTranscriptionApiClient>();
          if (apiClient != null)
          {
            // On success every cached subscription field is overwritten and saved, so a later
            // start without network uses these values. On any failure the cached tier and gate
            // stay as loaded above.
            var subscription = await apiClient.GetSubscriptionStatusAsync();
            if (subscription != null)
            {
              isPremium = subscription.IsPremium;
              settings.CachedTier = subscription.Tier;
              settings.CachedUsedSeconds = subscription.UsedSeconds;
              settings.CachedLimitSeconds = subscription.LimitSeconds;
              settings.SubscriptionCachedAt = DateTime.UtcNow;
              settings.CachedInviteState = subscription.InviteState;
              settings.CachedTrialEndsAt = subscription.TrialEndsAt;
              settings.CachedInvitesRemaining = subscription.InvitesRemaining;
              settingsService?.SaveSettings(settings);

              // Refresh the gate immediately so a fresh sign-in while waitlisted
              // doesn't briefly allow a recording before the next settings reload.
              _inviteWaitlisted = !string.Equals(
                  subscription.InviteState, "accepted", StringComparison.OrdinalIgnoreCase);
              // Here any server state other than "accepted", including a null one, locks
              // dictation. The widget is a window, so the lock is applied on the UI thread.
              global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                  _floatingWidget?.SetLocked(_inviteWaitlisted));
            }
          }
        }
        catch (Exception)
        {
          // Failed to refresh subscription - use cached value
        }

        // This is set after the refresh so that the server tier wins when it is available;
        // otherwise isPremium keeps the cached tier.
        _transcriptionPipeline.IsPremiumUser = isPremium;
      }
      catch (Exception)
      {
        // Failed to load settings - use defaults
      }
    }

    private void OnHotkeyPressed(object? sender, HotkeyEventArgs e)
    {
      // Other ids registered on the shared hotkey service are ignored here.
      if (e.HotkeyId != "start-recording") return;

      // Invite-only gate fires at the top of every press, before push-to-talk
      // tracking and before touching the controller, so a waitlisted user
      // never starts capture.
      if (_inviteWaitlisted)
      {
        HandleWaitlistedHotkey();
        return;
      }

      // Waitlisted presses return above, so _hotkeyHeld is never set for them.
      _hotkeyHeld = true;
      // _hotkeyHeld is set before the task starts so that a release arriving while
      // StartTranscriptionAsync is still running clears it, and the post-start check then stops
      // the recording. The press and release tasks both wait on _hotkeyLock, and either may get it
      // first. If the release wins, it finds nothing recording and returns; the press task then
      // starts and immediately stops, because the key is no longer held.
      _ = HandleHotkeyPressAsync();
    }

    /// <summary>
    /// Opens the user's account page and, on Windows, fires a notification
    /// so the user knows dictation is paused while waitlisted.
    /// Throws nothing — both paths stay best-effort.
    /// </summary>
    private void HandleWaitlistedHotkey()
    {
      var launcher = Services?.GetService<AccountWebLauncher>();
      // Opening the account page is not awaited, so the hotkey handler returns at once.
      _ = launcher?.OpenAccountAsync();

      // Local notification — tells the user the hotkey is intentionally inert
      // and points them at the account page we just opened.
      if (OperatingSystem.IsWindows())
      {
        var notifications = Services?.GetService<INotificationService>();
        _ = notifications?.ShowNotificationAsync(
          "Invite-only access",
          "You're on the waitlist — dictation is paused. We've opened your account so you can manage access.");
      }
    }

    private void OnHotkeyReleased(object? sender, HotkeyEventArgs e)
    {
      if (e.HotkeyId != "start-recording") return;
      // This is cleared before the task is queued, so an in-flight press task sees the release as
      // soon as its start returns.
      _hotkeyHeld = false;
      _ = HandleHotkeyReleaseAsync();
    }

    private async System.Threading.Tasks.Task HandleHotkeyPressAsync()
    {
      var logger = Services?.GetService<ILogger<App>>();
      var settings = Services?.GetService<ISettingsService>()?.LoadSettings();
      var isPushToTalk = settings?.IsPushToTalk ?? true;
      logger?.LogInformation("[Hotkey] PRESS handler — mode={Mode}", isPushToTalk ? "PushToTalk" : "Toggle");

      // Settings are read before the lock is taken, so the mode used is the one in effect at the
      // moment of the press, even if this task then waits behind a release.
      await _hotkeyLock.WaitAsync().ConfigureAwait(false);
      try
      {
        var controller = Services?.GetService<ILorviDexController>();
        var stateMachine = Services?.GetService<RecordingStateMachine>();

        if (controller == null || stateMachine == null)
        {
          logger?.LogWarning("[Hotkey] Controller or state machine missing");
          return;
        }

        logger?.LogDebug("[Hotkey] State before action: IsRecording={IsRec} IsProcessing={IsProc} HotkeyHeld={Held}",
          stateMachine.IsRecording, stateMachine.IsProcessing, _hotkeyHeld);

        ControllerActionResult? result = null;
        if (isPushToTalk)
        {
          // In push-to-talk, a press while recording or processing does nothing. The matching
          // release still stops a recording that is running.
          if (!stateMachine.IsRecording && !stateMachine.IsProcessing)
          {
            result = await controller.StartTranscriptionAsync().ConfigureAwait(false);

            // If the key was released while we were running the pre-flight
            // (permission check, device open), StartTranscriptionAsync may
            // have left recording on.  Stop now so push-to-talk doesn't
            // leave the mic running indefinitely.
            if (result.Success && !_hotkeyHeld && stateMachine.IsRecording)
            {
              logger?.LogInformation("[Hotkey] Press completed but key already released — stopping now");
              var stopResult = await controller.StopTranscriptionAsync().ConfigureAwait(false);
              logger?.LogInformation("[Hotkey] Late-stop result: Success={Success}", stopResult.Success);
            }
          }
          else
          {
            logger?.LogDebug("[Hotkey] PTT press ignored — already recording/processing");
          }
        }
        else if (stateMachine.IsRecording)
        {
          // Toggle mode works like this: a press while recording stops it, a press while
          // processing is ignored and result stays null, and any other press starts recording.
          result = await controller.StopTranscriptionAsync().ConfigureAwait(false);
        }
        else if (!stateMachine.IsProcessing)
        {
          result = await controller.StartTranscriptionAsync().ConfigureAwait(false);
        }

        // Only log — the pipeline + floating widget already drive UI state.
        if (result is not null)
        {
          logger?.LogInformation("[Hotkey] Press result: Success={Success} Status={Status} Msg={Message}",
            result.Success, result.Status, result.Message);
        }
      }
      catch (Exception ex)
      {
        logger?.LogError(ex, "[Hotkey] Press action failed");
      }
      finally
      {
        _hotkeyLock.Release();
      }
    }

    /// <summary>
    /// The tray's Start Recording: starts a recording, or stops the one running. Inert until
    /// sign-in has started the recording services, and behind the waitlist gate.
    /// </summary>
    private async System.Threading.Tasks.Task HandleTrayRecordingToggleAsync()
    {
      if (_transcriptionPipeline == null) return;
      if (_inviteWaitlisted)
      {
        HandleWaitlistedHotkey();
        return;
      }

      await _hotkeyLock.WaitAsync().ConfigureAwait(false);
      try
      {
        var controller = Services?.GetService<ILorviDexController>();
        var stateMachine = Services?.GetService<RecordingStateMachine>();
        if (controller == null || stateMachine == null) return;

        var result = stateMachine.IsRecording
          ? await controller.StopTranscriptionAsync().ConfigureAwait(false)
          : await controller.StartTranscriptionAsync().ConfigureAwait(false);
        Services?.GetService<ILogger<App>>()?.LogInformation(
          "[Tray] Recording toggle: Success={Success} Status={Status}", result.Success, result.Status);
      }
      catch (Exception ex)
      {
        Log.Error(ex, "[Tray] Recording toggle failed");
      }
      finally
      {
        _hotkeyLock.Release();
      }
    }

    private async System.Threading.Tasks.Task HandleHotkeyReleaseAsync()
    {
      var logger = Services?.GetService<ILogger<App>>();
      logger?.LogInformation("[Hotkey] RELEASE handler — stopping (push-to-talk)");

      await _hotkeyLock.WaitAsync().ConfigureAwait(false);
      try
      {
        var controller = Services?.GetService<ILorviDexController>();
        var stateMachine = Services?.GetService<RecordingStateMachine>();
        if (controller == null || stateMachine == null) return;

        logger?.LogDebug("[Hotkey] Release: IsRecording={IsRec} IsProcessing={IsProc}",
          stateMachine.IsRecording, stateMachine.IsProcessing);

        if (stateMachine.IsRecording)
        {
          var result = await controller.StopTranscriptionAsync().ConfigureAwait(false);
          logger?.LogInformation("[Hotkey] Stop result: Success={Success} Msg={Message}",
            result.Success, result.Message);
        }
        else
        {
          // Start may still be in-flight.  _hotkeyHeld is false now, so
          // that start's post-success logic will stop immediately when it
          // finishes.  Nothing for us to do here.
          logger?.LogDebug("[Hotkey] Release: nothing to stop (start may still be in-flight)");
        }
      }
      catch (Exception ex)
      {
        logger?.LogError(ex, "[Hotkey] Release action failed");
      }
      finally
      {
        _hotkeyLock.Release();
      }
    }

    /// <summary>
    /// Called after successful authentication to show floating widget and start services.
    /// </summary>
    public async System.Threading.Tasks.Task InitializePostAuthAsync()
    {
      // Guard against double initialization - check if floating widget already shown
      if (_floatingWidget != null)
      {
        // _floatingWidget is assigned synchronously on the first call, before any await, so a
        // second call returns here even while the first is still starting services.
        return;
      }

      // Show floating widget after authentication
      ShowFloatingWidgetOnStartup();

      // Start recording services (hotkey + API client)
      await StartRecordingServicesAsync();

      // Wire up updates
      InitializeUpdateService();
    }

    private void ShowFloatingWidgetOnStartup()
    {
      _floatingWidget = new FloatingWidget();

      // Wire the locked-widget click → open account page in browser. We
      // capture only the launcher (not the whole App) so the closure stays
      // small.
      _floatingWidget.LockedClickRequested = () =>
      {
        var launcher = Services?.GetService<AccountWebLauncher>();
        _ = launcher?.OpenAccountAsync();
      };
      // This applies the gate as it stands now. ConfigurePipelineFromSettingsAsync runs later and
      // updates it again once settings and the server have been read.
      _floatingWidget.SetLocked(_inviteWaitlisted);

      // Position in top-right corner of screen
      _floatingWidget.Opened += (_, _) =>
      {
        // Position in top-right corner
        if (_floatingWidget.Screens?.Primary != null)
        {
          var workingArea = _floatingWidget.Screens.Primary.WorkingArea;
          var widgetWidth = 280;
          var margin = 20;

          // For example, a primary working area at X=0, Y=0 with width 1920 puts the widget at
          // (1920 - 280 - 20, 0 + 20) = (1620, 20). The 280 width is a fixed number here, not read
          // from the window.
          _floatingWidget.Position = new PixelPoint(
            workingArea.X + workingArea.Width - widgetWidth - margin,
            workingArea.Y + margin
          );
        }
      };

      // Wire state machine to floating widget
      _recordingStateMachine = Services?.GetService<RecordingStateMachine>();
      if (_recordingStateMachine != null)
      {
        _recordingStateMachine.StateChanged += OnRecordingStateChanged;
      }

      _floatingWidget.Show();
    }

    private void OnRecordingStateChanged(object? sender, RecordingStateChangedEventArgs e)
    {
      // The widget is only touched on the UI thread, so the event can be raised from any thread.
      global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
      {
        _floatingWidget?.SetState(e.NewState);
      });
    }

    private void OnTranscriptionCompleted(object? sender, TranscriptionCompletedEventArgs e)
    {
      global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
      {
        // A completed transcription always returns the widget to Idle, apart from any state
        // machine event.
        _floatingWidget?.SetState(RecordingState.Idle);
      });
    }

    private void OnTranscriptionError(object? sender, TranscriptionErrorEventArgs e)
    {
      global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
      {
        _floatingWidget?.SetState(RecordingState.Error);
        var notifications = Services?.GetService<INotificationService>();
        _ = notifications?.ShowNotificationAsync("LorviDex Error", e.Message);
      });
    }

    private void OnAudioLevelChanged(object? sender, float level)
    {
      _floatingWidget?.SetAudioLevel(level);
    }

    private void OnShowPreviewRequested(object? sender, ShowPreviewEventArgs e)
    {
      global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
      {
        var clipboard = Services?.GetService<LorviDex.Services.Clipboard.IClipboardService>();
        TextPreviewPopup.Show(e.TranscribedText, text =>
        {
          clipboard?.SetTextAsync(text); // fire-and-forget from UI thread Action
        });
      });
    }

    private void OnFluxStatusChanged(object? sender, FluxStatusEventArgs e)
    {
    }

    private void InitializeUpdateService()
    {
      // No-op on platforms where the updater is structurally absent — see
      // UpdateService.IsAvailable.
      if (!UpdateService.IsAvailable)
      {
        return;
      }

      var logger = Services?.GetService<ILogger<UpdateService>>();

      try
      {
        _updateService = new UpdateService(logger);
        _updateService.Initialize();
      }
      catch (Exception ex)
      {
        logger?.LogError(ex, "Failed to initialize update service");
      }
    }

    /// <summary>
    /// Manual "Check for Updates…" menu action — delegates to
    /// <see cref="UpdateService.CheckForUpdatesAsync"/> and shows the right
    /// dialog for each outcome, including when the checker is
    /// unavailable (App Store / Microsoft Store).
    /// </summary>
    private async System.Threading.Tasks.Task HandleCheckForUpdatesAsync()
    {
      // Lazy-initialize the UpdateService if useful (covers the race where the
      // tray menu is opened before FrameworkInitializationCompleted fires).
      if (_updateService == null && UpdateService.IsAvailable)
      {
        InitializeUpdateService();
      }

      // This is still null when no updater is available or when its constructor threw; both cases
      // show the store message.
      if (_updateService == null)
      {
        // The version reads "unknown" because no update service exists to report it.
        await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            () => ShowUpdateDialog(
                UpdateAvailableDialog.ForError(
                    currentVersion: "unknown",
                    reason: "Updates are managed by your platform's store.")));
        return;
      }

      // The check itself runs on the calling thread; the dialog is built and shown on the UI
      // thread.
      var result = await _updateService.CheckForUpdatesAsync();

      await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
      {
        // Unrecognised statuses fall through to the store message, and a missing new version
        // becomes an empty string.
        UpdateAvailableDialog dlg = result.Status switch
        {
          UpdateCheckStatus.UpdateAvailable => UpdateAvailableDialog.ForUpdateAvailable(
              currentVersion: result.CurrentVersion,
              newVersion: result.NewVersion ?? "",
              downloadUrl: result.DownloadUrl),
          UpdateCheckStatus.UpToDate => UpdateAvailableDialog.ForUpToDate(
              result.CurrentVersion),
          UpdateCheckStatus.Error => UpdateAvailableDialog.ForError(
              result.CurrentVersion, result.ErrorMessage ?? "Unknown error"),
          _ => UpdateAvailableDialog.ForError(
              result.CurrentVersion,
              reason: "Updates are managed by your platform's store.")
        };

        ShowUpdateDialog(dlg);
      });
    }

    /// <summary>
    /// Surfaces an <see cref="UpdateAvailableDialog"/> without taking ownership
    /// of its lifetime: Show() (not ShowDialog()) so the tray icon stays
    /// responsive while the dialog is open.
    /// </summary>
    private static void ShowUpdateDialog(UpdateAvailableDialog dlg)
    {
      dlg.Show();
      dlg.Activate();
    }

    private void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
      // Stop remote control server cleanly
      try
      {
        // The remote-control server is stopped first so that no remote command arrives while the
        // handlers below are being detached.
        var rc = Services?.GetService<LorviDex.Services.RemoteControl.IRemoteControlServer>();
        rc?.Stop();
        rc?.Dispose();
      }
      catch { }

      // Unsubscribe state machine event handler
      if (_recordingStateMachine != null)
      {
        // Handlers are detached before the pipeline and hotkey service are disposed, so no
        // callback reaches a closing widget.
        _recordingStateMachine.StateChanged -= OnRecordingStateChanged;
      }

      // Clean up TranscriptionPipeline event handlers
      if (_transcriptionPipeline != null)
      {
        _transcriptionPipeline.TranscriptionCompleted -= OnTranscriptionCompleted;
        _transcriptionPipeline.ErrorOccurred -= OnTranscriptionError;
        _transcriptionPipeline.AudioLevelChanged -= OnAudioLevelChanged;
        _transcriptionPipeline.ShowPreviewRequested -= OnShowPreviewRequested;
        _transcriptionPipeline.FluxStatusChanged -= OnFluxStatusChanged;
        (_transcriptionPipeline as IDisposable)?.Dispose();
      }

      // Clean up hotkey service
      if (_hotkeyService != null)
      {
        _hotkeyService.HotkeyPressed -= OnHotkeyPressed;
        _hotkeyService.HotkeyReleased -= OnHotkeyReleased;
        _hotkeyService.StopListeningAsync(); // Fire-and-forget cleanup
        (_hotkeyService as IDisposable)?.Dispose();
      }

      // Windows and tray resources go last, after everything that could post to them.
      _floatingWidget?.Close();
      _updateService?.Dispose();
      _trayIconStateManager?.Dispose();
      _trayIcon?.Dispose();
    }
}
