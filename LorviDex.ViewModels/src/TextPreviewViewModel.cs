using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorviDex.ViewModels;

/// <summary>
/// The preview of a transcription that could not be pasted into its app. Copy puts the text on the
/// clipboard; Edit &amp; Paste copies it too and closes the preview, so the user pastes it where
/// they want and edits it there.
/// </summary>
public partial class TextPreviewViewModel : ObservableObject
{
    [ObservableProperty]
    private string _transcribedText = "";

    [ObservableProperty]
    private string _statusText = "";

    public TextPreviewViewModel()
    {
        EditAndPasteAction = text => CopyAction(text);
    }

    /// <summary>Puts the text on the clipboard; the app supplies it.</summary>
    public Action<string> CopyAction { get; set; } = _ => { };

    public Action<string> EditAndPasteAction { get; set; }

    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Copy()
    {
        CopyAction(TranscribedText);
        StatusText = "Copied to clipboard";
    }

    [RelayCommand]
    private void EditAndPaste()
    {
        EditAndPasteAction(TranscribedText);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
