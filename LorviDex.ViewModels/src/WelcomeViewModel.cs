using CommunityToolkit.Mvvm.ComponentModel;

namespace LorviDex.ViewModels;

/// <summary>
/// Data context of the welcome screen; sign-in runs in the view.
/// </summary>
public partial class WelcomeViewModel : ObservableObject
{
}
