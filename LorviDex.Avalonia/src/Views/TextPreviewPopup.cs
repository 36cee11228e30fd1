/*
 * Shows transcribed text in a window that closes itself after ten seconds. Show builds a
 * TextPreviewViewModel, wraps it in the window and displays it. The view model's CloseRequested
 * event, the timer tick and the Escape key all close the window. Hovering halts the countdown, and
 * leaving restarts it.
 */
namespace LorviDex.Avalonia.Views;

using global::Avalonia.Controls;
using global::Avalonia.Input;
using global::Avalonia.Threading;
using LorviDex.ViewModels;

/// <summary>
/// Floating window that displays the transcription result.
/// Auto-dismisses after 10 seconds unless the user interacts with it.
/// </summary>
public partial class TextPreviewPopup : Window
{
    private readonly TimeSpan _autoDismissDelay = TimeSpan.FromSeconds(10);
    private DispatcherTimer? _autoDismissTimer;

    public TextPreviewPopup()
    {
        InitializeComponent();
    }

    public TextPreviewPopup(TextPreviewViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
        StartAutoDismissTimer();

        // Stop auto-dismiss on user interaction
        PointerEntered += (_, _) => StopAutoDismissTimer();
        // Restarting builds a fresh timer, so the full ten seconds begin again rather than
        // resuming.
        PointerExited += (_, _) => StartAutoDismissTimer();
    }

    public static TextPreviewPopup Show(string transcribedText, Action<string>? onCopy = null, Action<string>? onEditAndPaste = null)
    {
        var vm = new TextPreviewViewModel
        {
            TranscribedText = transcribedText,
        };

        // Callbacks are assigned only when given, otherwise leaving the view model's own values.
        if (onCopy is not null)
            vm.CopyAction = onCopy;
        if (onEditAndPaste is not null)
            vm.EditAndPasteAction = onEditAndPaste;

        var window = new TextPreviewPopup(vm);
        window.Show();
        return window;
    }

    private void StartAutoDismissTimer()
    {
        // Dropping any running timer first keeps at most one countdown alive, so repeated pointer
        // exits never stack closes.
        StopAutoDismissTimer();
        _autoDismissTimer = new DispatcherTimer
        {
            Interval = _autoDismissDelay,
        };
        _autoDismissTimer.Tick += (_, _) =>
        {
            StopAutoDismissTimer();
            Close();
        };
        _autoDismissTimer.Start();
    }

    private void StopAutoDismissTimer()
    {
        _autoDismissTimer?.Stop();
        _autoDismissTimer = null;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping here keeps a pending tick from firing after the window has closed.
        StopAutoDismissTimer();
        base.OnClosed(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marking the key handled keeps it from reaching further handlers.
            e.Handled = true;
        }
        else
        {
            base.OnKeyDown(e);
        }
    }
}
