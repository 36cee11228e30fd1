/*
 * Hosts the explainer popup view, taking its view model as data context and turning Escape into
 * that model's dismiss command.
 */
using Avalonia.Input;
using LorviDex.ViewModels.Explainer;

namespace LorviDex.Avalonia.Views;

/// <summary>
/// The explainer's sticky popup; it stays until dismissed (X or Escape).
/// </summary>
public partial class ExplainerPopup : AppWindow
{
    public ExplainerPopup()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the markup is loaded before the data context is
    /// set.
    /// </summary>
    public ExplainerPopup(ExplainerPopupViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is ExplainerPopupViewModel vm)
        {
            vm.DismissCommand.Execute(null);
            // Marking Escape handled keeps it from reaching the base handler.
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }
}
