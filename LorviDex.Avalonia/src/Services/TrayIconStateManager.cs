using Avalonia.Controls;
using Avalonia.Threading;
using LorviDex.Services.Recording;
using LorviDex.ViewModels;

namespace LorviDex.Avalonia.Services;

/// <summary>
/// Keeps the tray icon and its tooltip in step with the recording state.
/// </summary>
public sealed class TrayIconStateManager : IDisposable
{
    private readonly TrayIcon _trayIcon;
    private readonly TrayIconViewModel _viewModel;
    private readonly RecordingStateMachine _stateMachine;
    private readonly Dictionary<RecordingState, WindowIcon> _icons = new();

    public TrayIconStateManager(TrayIcon trayIcon, TrayIconViewModel viewModel, RecordingStateMachine stateMachine)
    {
        _trayIcon = trayIcon;
        _viewModel = viewModel;
        _stateMachine = stateMachine;
        _stateMachine.StateChanged += OnStateChanged;
    }

    /// <summary>Loads the icons from files; a missing file leaves that state's icon unchanged.</summary>
    public void LoadIcons(string idlePath, string recordingPath, string processingPath)
    {
        foreach (var (state, path) in new[]
                 {
                     (RecordingState.Idle, idlePath), (RecordingState.Recording, recordingPath),
                     (RecordingState.Processing, processingPath), (RecordingState.Error, idlePath)
                 })
        {
            if (File.Exists(path)) _icons[state] = new WindowIcon(path);
        }
        Apply(_stateMachine.CurrentState);
    }

    private void OnStateChanged(object? sender, RecordingStateChangedEventArgs e)
        => Dispatcher.UIThread.Post(() => Apply(e.NewState));

    private void Apply(RecordingState state)
    {
        if (_icons.TryGetValue(state, out var icon)) _trayIcon.Icon = icon;
        _viewModel.ToolTipText = state switch
        {
            RecordingState.Recording => "LorviDex - Recording…",
            RecordingState.Processing => "LorviDex - Transcribing…",
            RecordingState.Error => "LorviDex - Error",
            _ => "LorviDex - Voice to Text"
        };
        _trayIcon.ToolTipText = _viewModel.ToolTipText;
    }

    public void Dispose() => _stateMachine.StateChanged -= OnStateChanged;
}
