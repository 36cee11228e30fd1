namespace LorviDex.ViewModels.Services;

/// <summary>
/// Signs the user in to the LorviDex account.
/// </summary>
public interface IAuthService
{
    Task<AuthResult> LoginAsync(CancellationToken cancellationToken);
}
