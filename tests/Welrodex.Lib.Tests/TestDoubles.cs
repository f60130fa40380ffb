/*
 * Supplies the test doubles and setup helpers shared by the component and service tests. The login
 * provider keeps its current user in a public field, swaps it on login and logout, and logs each
 * call so tests can compare the whole sequence. The HTTP stub acts as both handler and client
 * factory, answers with whatever Status and Body hold at that moment, and keeps every request it
 * receives. AddWelrodex must run before a component is rendered, since it registers the services
 * that component resolves, and it returns the login provider so tests can set its user first.
 */
using System.Net;
using System.Security.Claims;
using Blazored.LocalStorage;
using Bunit;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Welrodex.Lib.Services;
using Welrodex.Model;
using Welrodex.Model.Services;

namespace Welrodex.Lib.Tests;

// The login provider that the app hands in, as the library's components call it.
public class FakeLoginProvider : ILoginProvider
{
    /// <summary>
    /// A ClaimsIdentity without an authentication type is unauthenticated, so the provider starts
    /// signed out.
    /// </summary>
    public ClaimsPrincipal User = new(new ClaimsIdentity());
    public bool AaEnabled;
    /// <summary>
    /// Calls are kept in order as text such as "Login Metamask" or "DisableAa True", and tests
    /// compare the whole list.
    /// </summary>
    public List<string> Calls = new();
    /// <summary>
    /// Counts reads of the authentication state, which lets a test see whether a component reloaded
    /// after a login event.
    /// </summary>
    public int StateReads;

    /// <summary>
    /// The "test" authentication type makes the principal authenticated. With the default
    /// 22-character wallet, components are expected to show "0x1234...1234".
    /// </summary>
    public static ClaimsPrincipal SignedIn(LoginMethod method, string wallet = "0x1234567890abcdef1234", string chainId = "137")
    {
        return new(new ClaimsIdentity(new[]
        {
            new Claim("login_method", method.ToString()), new Claim("wallet", wallet), new Claim("chain_id", chainId),
            new Claim("sub", "user-1"), new Claim(ClaimTypes.Name, "ann@example.org")
        }, "test"));
    }

    public Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        StateReads++;
        return Task.FromResult(new AuthenticationState(User));
    }

    public Task Login(LoginMethod method, string returnUrl)
    {
        Calls.Add("Login " + method);
        // Login ignores returnUrl and always signs in with the default wallet and chain id,
        // changing only the login method.
        User = SignedIn(method);
        return Task.CompletedTask;
    }

    public Task Logout(string returnUrl)
    {
        Calls.Add("Logout");
        User = new(new ClaimsIdentity());
        return Task.CompletedTask;
    }

    public Task DisableAa(bool disable)
    {
        Calls.Add("DisableAa " + disable);
        // The stored flag is the opposite of the argument, so DisableAa(false) enables account
        // abstraction again.
        AaEnabled = !disable;
        return Task.CompletedTask;
    }

    public Task<bool> IsAaEnabled() => Task.FromResult(AaEnabled);
}

// Answers every HTTP request with one status and body, and keeps what was sent.
public class StubHttp : HttpMessageHandler, IHttpClientFactory
{
    public HttpStatusCode Status = HttpStatusCode.OK;
    public string Body = "{}";
    public List<(HttpMethod Method, string Url, string Content)> Requests = new();

    /// <summary>
    /// The name is ignored, and passing false stops a disposed client from disposing this shared
    /// stub and its request log.
    /// </summary>
    public HttpClient CreateClient(string name) => new(this, false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The request body is read before it is recorded, so tests can assert on posted JSON or
        // multipart text. Requests without content record null.
        var content = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request.Method, request.RequestUri!.ToString(), content));
        // Status and Body are read on each call, so a test can switch to an error status between
        // requests.
        return new HttpResponseMessage(Status) { Content = new StringContent(Body) };
    }
}

public static class TestSetup
{
    /// <summary>
    /// Keys use ":" for nesting, as in "Networks:NearTestnet:WalletUrl". Calling it with no pairs
    /// gives an empty configuration, so NetworkService falls back to its built-in networks.
    /// </summary>
    public static IConfiguration Configuration(params (string Key, string Value)[] values)
    {
        return new ConfigurationBuilder()
            .AddInMemoryCollection(values.Select(x => new KeyValuePair<string, string>(x.Key, x.Value)))
            .Build();
    }

    // The services a Blazor WebAssembly app registers for the library, with JavaScript answered loosely.
    public static FakeLoginProvider AddWelrodex(this BunitContext context)
    {
        var login = new FakeLoginProvider();
        var configuration = Configuration();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // The same configuration object is registered as IConfiguration and given to
        // NetworkService, so both see the same values.
        context.Services.AddSingleton(configuration);
        context.Services.AddSingleton(new NetworkService(configuration));
        context.Services.AddSingleton<WalletUpdateHandler>();
        context.Services.AddSingleton<ILoginProvider>(login);
        context.Services.AddBlazoredLocalStorage();
        return login;
    }
}
