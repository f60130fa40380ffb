using Microsoft.AspNetCore.Components.Authorization;

namespace Welrodex.Model.Services;

/// <summary>
/// The app's sign-in: the Blazor app that hosts the library hands the implementation in.
/// </summary>
public interface ILoginProvider
{
    Task<AuthenticationState> GetAuthenticationStateAsync();
    Task Login(LoginMethod method, string returnUrl);
    Task Logout(string? returnUrl);
    Task DisableAa(bool disable);
    Task<bool> IsAaEnabled();
}
