// Stand-in for the app's sign-in service behind ILoginProvider (compiled into the example): it starts
// signed in with the Web3Auth method and the wallet and chain of its settings section "LoginStandIn";
// Login(Metamask) signs in with the account window.ethereum gives. Nobody is really signed in.
using System.Security.Claims;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using Welrodex.Model;
using Welrodex.Model.Services;

namespace Welrodex.Example;

public class LoginProviderStandIn : AuthenticationStateProvider, ILoginProvider
{
    private const string AaDisabledKey = "LoginStandIn.AaDisabled";
    private readonly IConfiguration _settings;
    private readonly ILocalStorageService _localStorage;
    private readonly IJSRuntime _js;
    private ClaimsPrincipal _user;

    public LoginProviderStandIn(IConfiguration configuration, ILocalStorageService localStorage, IJSRuntime js)
    {
        _settings = configuration.GetSection("LoginStandIn");
        _localStorage = localStorage;
        _js = js;
        _user = SignedIn(LoginMethod.Web3Auth, _settings["Wallet"]!, _settings["ChainId"]!);
    }

    /// <summary>The smart-account address that the example announces while AA is enabled.</summary>
    public string? SmartAccount => _settings["SmartAccount"];

    private ClaimsPrincipal SignedIn(LoginMethod method, string wallet, string chainId)
    {
        return new ClaimsPrincipal(new ClaimsIdentity(new[]
        {
            new Claim("sub", _settings["Sub"]!), new Claim(ClaimTypes.Name, _settings["Name"]!),
            new Claim("login_method", method.ToString()), new Claim("wallet", wallet), new Claim("chain_id", chainId)
        }, "stand-in"));
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        return Task.FromResult(new AuthenticationState(_user));
    }

    private void Set(ClaimsPrincipal user)
    {
        _user = user;
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    public async Task Login(LoginMethod method, string returnUrl)
    {
        if (method != LoginMethod.Metamask)
        {
            Set(SignedIn(method, _settings["Wallet"]!, _settings["ChainId"]!));
            return;
        }
        var accounts = await _js.InvokeAsync<string[]>("ethereum.request", new { method = "eth_requestAccounts" });
        var chainId = await _js.InvokeAsync<string>("ethereum.request", new { method = "eth_chainId" });
        Set(SignedIn(method, accounts[0], chainId));
    }

    public Task Logout(string? returnUrl)
    {
        Set(new ClaimsPrincipal(new ClaimsIdentity()));
        return Task.CompletedTask;
    }

    public async Task DisableAa(bool disable)
    {
        await _localStorage.SetItemAsync(AaDisabledKey, disable);
    }

    public async Task<bool> IsAaEnabled()
    {
        return !await _localStorage.GetItemAsync<bool>(AaDisabledKey);
    }
}
