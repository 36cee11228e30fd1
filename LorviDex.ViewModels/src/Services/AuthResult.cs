/*
 * Carries an authentication outcome: a success flag, access and refresh tokens, user email and
 * name, and error text.
 */
namespace LorviDex.ViewModels.Services;

public class AuthResult
{
    public bool Success { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? Email { get; set; }
    public string? Name { get; set; }
    public string? Error { get; set; }
}
