/*
 * Turns the current Blazor authentication state into a flat AuthenticationResult with the sign-in
 * flag, display name and user id. The provider overload fetches the state and passes it to the
 * state overload, which reads the claims principal.
 */
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;

namespace Welrodex.Lib.Helpers
{
    public class AuthenticationResult
    {
        public bool IsAuthenticated { get; set; }
        public string? UserId { get; set; }
        public string? Email { get; set; }
    }
    public static class AuthenticationStateProviderExtensions
    {
        /// <summary>
        /// Awaits the provider's current state, then delegates to the AuthenticationState overload.
        /// </summary>
        public static async Task<AuthenticationResult> Authenticate(this AuthenticationStateProvider provider)
        {
            return await Authenticate(await provider.GetAuthenticationStateAsync());
        }
        public static async Task<AuthenticationResult> Authenticate(this AuthenticationState authState)
        {
            AuthenticationResult result = new AuthenticationResult();
            ClaimsPrincipal user = authState.User;
            result.IsAuthenticated = user.Identity?.IsAuthenticated ?? false;
            // Email comes from the identity name, and an empty string replaces a missing name.
            result.Email = user.Identity?.Name ?? string.Empty;
            // UserId is the first "sub" claim's value, or null when no such claim exists.
            result.UserId = user.Claims.FirstOrDefault(x => x.Type == "sub")?.Value;
            return result;
        }
    }
}
