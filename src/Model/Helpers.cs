/*
 * Extension helpers for showing and checking sign-in state: an enum's display text, a shortened
 * address, claim reads from the signed-in user, and a jump to the login page.
 */
using System.ComponentModel;
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

namespace Welrodex.Model.Helpers;

public static class EnumExtensions
{
    public static string GetEnumDescription(this Enum value)
    {
        // Falls back to ToString when the member has no Description or the value names no member:
        // (Blockchain)99 prints "99" and finds no field.
        return value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description
            ?? value.ToString();
    }
}

public static class WalletHelpers
{
    /// <summary>First 6 and last 4 characters of an address, such as "0x1234...cdef".</summary>
    public static string FormatAddress(string address)
    {
        // Addresses of 10 characters or fewer come back unchanged; a 42-character hex address
        // becomes 13.
        return address.Length <= 10 ? address : address[..6] + "..." + address[^4..];
    }
}

public static class AuthenticationHelpers
{
    public static string? GetChainId(this ClaimsPrincipal user)
    {
        return user.FindFirst("chain_id")?.Value;
    }

    public static string? GetWallet(this ClaimsPrincipal user)
    {
        return user.FindFirst("wallet")?.Value;
    }

    public static bool IsMethod(this ClaimsPrincipal user, LoginMethod method)
    {
        // Compares with the enum name ignoring case, so a claim of "metamask" matches Metamask; a
        // missing claim gives false.
        return string.Equals(user.FindFirst("login_method")?.Value, method.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsLoggedIn(this AuthenticationState state)
    {
        return state.User.Identity?.IsAuthenticated ?? false;
    }

    /// <summary>Goes to the library's Authentication page.</summary>
    public static void LogIn(this NavigationManager navigation)
    {
        navigation.NavigateTo("authentication/login");
    }
}
