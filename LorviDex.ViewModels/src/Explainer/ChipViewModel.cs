using CommunityToolkit.Mvvm.ComponentModel;
using LorviDex.Services.Auth;

namespace LorviDex.ViewModels.Explainer;

/// <summary>
/// One suggested action in the explainer popup: a click puts its output on the clipboard.
/// </summary>
public partial class ChipViewModel : ObservableObject
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Output { get; set; } = "";

    [ObservableProperty]
    private bool _isCopied;

    public static ChipViewModel FromSuggestedAction(SuggestedAction action)
        => new() { Id = action.Id, Label = action.Label, Output = action.Output };
}
