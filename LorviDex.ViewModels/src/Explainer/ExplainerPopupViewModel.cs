using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorviDex.ViewModels.Explainer;

/// <summary>
/// The explainer popup: an explanation, action chips, and a custom instruction box. The feature
/// fills it as the backend answers and handles the events it raises.
/// </summary>
public partial class ExplainerPopupViewModel : ObservableObject
{
    [ObservableProperty]
    private string _explanation = "Analyzing…";

    [ObservableProperty]
    private bool _isLoadingChips = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCustomInstructionCommand))]
    private string _customInstruction = "";

    [ObservableProperty]
    private string? _customInstructionResult;

    public ObservableCollection<ChipViewModel> Chips { get; } = new();

    public event EventHandler<ChipViewModel>? ChipClicked;
    public event EventHandler<string>? CustomInstructionSubmitted;
    public event EventHandler? DismissRequested;

    public void SetExplanation(string explanation) => Explanation = explanation;

    public void SetChips(IEnumerable<ChipViewModel> chips)
    {
        Chips.Clear();
        foreach (var chip in chips) Chips.Add(chip);
        IsLoadingChips = false;
    }

    /// <summary>Marks the chip whose output is on the clipboard now, and only that one.</summary>
    public void MarkChipCopied(string id)
    {
        foreach (var chip in Chips) chip.IsCopied = chip.Id == id;
    }

    public void SetCustomInstructionResult(string result) => CustomInstructionResult = result;

    [RelayCommand]
    private void ClickChip(ChipViewModel chip) => ChipClicked?.Invoke(this, chip);

    [RelayCommand(CanExecute = nameof(CanSubmitCustomInstruction))]
    private void SubmitCustomInstruction() => CustomInstructionSubmitted?.Invoke(this, CustomInstruction.Trim());

    private bool CanSubmitCustomInstruction() => !string.IsNullOrWhiteSpace(CustomInstruction);

    [RelayCommand]
    private void Dismiss() => DismissRequested?.Invoke(this, EventArgs.Empty);
}
