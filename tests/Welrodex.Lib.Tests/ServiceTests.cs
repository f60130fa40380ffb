/*
 * Exercises the library's service layer without a browser or network. Every ServiceClientBase call
 * goes through the nested Client, whose StubHttp records each request, so the tests can check the
 * URL, method and body that reached the handler. The same stub answer serves every call in a test,
 * and changing its Status between calls switches later calls onto the error paths. The remaining
 * facts build small objects directly, including an in-memory configuration for NetworkService, and
 * check the values derived from them.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Welrodex.Lib.Data;
using Welrodex.Lib.Helpers;
using Welrodex.Lib.Pages;
using Welrodex.Model;
using Welrodex.Model.Exceptions;
using Welrodex.Model.Services;

namespace Welrodex.Lib.Tests;

public class ServiceTests
{
    [Fact]
    public void AuthenticationPage_LogoutGoesToTheSignInServiceFromConfiguration()
    {
        using var context = new BunitContext();
        // Loose mode answers any unset JavaScript call with a default value, so the OIDC services
        // can start without scripted interop.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddSingleton(TestSetup.Configuration(("Auth0:Authority", "http://localhost:5090/auth0"),
            ("Auth0:ClientId", "client-1"), ("ReturnUrl", "http://localhost:5080/")));
        context.Services.AddOidcAuthentication(o => o.ProviderOptions.Authority = "http://localhost:5090/auth0");
        context.Services.AddScoped<AuthenticationStateProvider, RemoteAuthenticationService<RemoteAuthenticationState, RemoteUserAccount, OidcProviderOptions>>();

        // The page name is used as the library spells it.
        context.Render<Authentiation>(p => p.Add(x => x.Action, "logout"));

        // The expected logout URL is the configured authority followed by /v2/logout, with the
        // configured client id and ReturnUrl as query parameters.
        Assert.Equal("http://localhost:5090/auth0/v2/logout?client_id=client-1&returnTo=http://localhost:5080/",
            context.Services.GetRequiredService<NavigationManager>().Uri);
    }

    public class Client : ServiceClientBase
    {
        public Client(StubHttp http) : base(http, TestSetup.Configuration(("ServiceEndpoint", "http://api.test")), null)
        {
        }

        /// <summary>
        /// These wrappers give the test methods short calls into the base class's request helpers,
        /// each fixing the service name or serializer options.
        /// </summary>
        public Task<string> Text(string service, params (string, string)[] parameters) => GetString(service, parameters);
        public Task<Item> Json(string service) => GetJson<Item>(service, JsonSerializerOptions.Web);
        /// <summary>
        /// The extra ("id", "7") pair shows query parameters being added to a POST, and a 200
        /// answer is expected to come back as true.
        /// </summary>
        public Task<bool> Send(Item item) => Post("items", item, JsonSerializerOptions.Web, ("id", "7"));
        public Task<Item> SendAndFetch(Item item) => PostAndFetch<Item, Item>("items", item, JsonSerializerOptions.Web);
        public Task<string> SendText(string text) => PostString("notes", text);
        public void Offline(bool offline)
        {
            // Calling SetOffline twice in a row lets the offline test check that only real changes
            // raise StateChanged.
            if (offline) SetOffline(); else SetOnline();
        }
    }

    public class Item : ResponseBase
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Serves a fixed string as a UTF-8 stream, so the upload overload that takes
    /// InputFileChangeEventArgs can run without a browser file picker.
    /// </summary>
    private class BrowserFile(string name, string content) : IBrowserFile
    {
        public string Name => name;
        public DateTimeOffset LastModified => DateTimeOffset.Now;
        public long Size => content.Length;
        public string ContentType => "text/plain";
        public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) => new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
    }

    [Fact]
    public async Task ServiceClientBase_CallsTheServiceEndpointForEachKindOfRequest()
    {
        // One body has to satisfy every call: read as an Item it gives Name "box", and read as a
        // FileUploadResult it gives cid "c1".
        var http = new StubHttp { Body = "{\"name\":\"box\",\"cid\":\"c1\"}" };
        var client = new Client(http);

        Assert.Equal(http.Body, await client.Text("items", ("q", "a b")));
        Assert.Equal("box", (await client.Json("items/1")).Name);
        Assert.True(await client.Send(new Item { Name = "new" }));
        Assert.Equal("box", (await client.SendAndFetch(new Item())).Name);
        Assert.Equal(http.Body, await client.SendText("hello"));
        Assert.Equal("c1", (await client.UploadFile<FileUploadResult>("upload", "file text", "a.txt", ("folder", "docs"))).cid);
        await client.UploadFile<FileUploadResult>("upload", new InputFileChangeEventArgs(new[] { new BrowserFile("b.txt", "browser text") }), null, ("folder", ""));

        // URLs are unescaped before comparing, so "a b" reads plainly. A call without parameters
        // still ends in "?", and the ("folder", "") pair in the second upload adds nothing to its
        // URL.
        Assert.Equal(new[]
        {
            "GET http://api.test/items?q=a b", "GET http://api.test/items/1?", "POST http://api.test/items?id=7",
            "POST http://api.test/items?", "POST http://api.test/notes?", "POST http://api.test/upload?folder=docs", "POST http://api.test/upload?"
        }, http.Requests.Select(r => r.Method + " " + Uri.UnescapeDataString(r.Url)));
        // The third request is the Post, and its body is the item serialized with web options, so
        // Name is written as "name".
        Assert.Equal("{\"name\":\"new\"}", http.Requests[2].Content);
        Assert.Equal("hello", http.Requests[4].Content);
        // The sixth request is the multipart upload, and it carries both the file name and the
        // file text.
        Assert.Contains("filename=a.txt", http.Requests[5].Content);
        Assert.Contains("file text", http.Requests[5].Content);
        Assert.Contains("browser text", http.Requests[6].Content);
    }

    [Fact]
    public async Task ServiceClientBase_Status460IsAWelrodexExceptionAndOtherFailuresThrowHttpErrors()
    {
        // Status 460 is the one code that is expected to become a WelrodexException, with the
        // response body as its message.
        var http = new StubHttp { Status = (HttpStatusCode)460, Body = "Name taken" };
        var client = new Client(http);

        Assert.Equal("Name taken", (await Assert.ThrowsAsync<WelrodexException>(() => client.Text("items"))).Message);
        await Assert.ThrowsAsync<WelrodexException>(() => client.UploadFile<FileUploadResult>("upload", "x", "a.txt"));
        // A 500 is expected to surface as HttpRequestException from both Post and PostAndFetch.
        http.Status = HttpStatusCode.InternalServerError;
        await Assert.ThrowsAsync<HttpRequestException>(() => client.Send(new Item()));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.SendAndFetch(new Item()));
        // GetUrl is expected to drop the pair whose value is only a space, leaving a=1&c=3.
        Assert.Equal("http://api.test/items?a=1&c=3", client.GetUrl("items", ("a", "1"), ("b", " "), ("c", "3")));
    }

    [Fact]
    public void ServiceClientBase_TellsWhenItGoesOfflineAndOnline()
    {
        var client = new Client(new StubHttp());
        var events = new List<bool>();
        // StateChanged passes the new offline flag to List.Add, so the list records each change in
        // order.
        client.StateChanged += events.Add;

        client.Offline(true);
        client.Offline(true);
        client.Offline(false);

        // Three calls give two events: the second SetOffline changes nothing and raises nothing.
        Assert.Equal(new[] { true, false }, events);
        Assert.False(client.IsOffline);
    }

    [Fact]
    public async Task Authenticate_ReadsTheFlagEmailAndUserId()
    {
        // The signed-in principal's Name claim holds the email and its sub claim holds the user
        // id.
        var user = await new AuthenticationState(FakeLoginProvider.SignedIn(LoginMethod.Web3Auth)).Authenticate();
        var anonymous = await new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity())).Authenticate();

        Assert.Equal((true, "ann@example.org", "user-1"), (user.IsAuthenticated, user.Email, user.UserId));
        // An identity with no authentication type is unauthenticated, and it is expected to give
        // an empty email and a null user id.
        Assert.Equal((false, "", null), (anonymous.IsAuthenticated, anonymous.Email, anonymous.UserId));
    }

    [Fact]
    public async Task Initializable_ResumesAwaitingCodeWithTheValueOnceInitialized()
    {
        var initializable = new Initializable<string>();
        // The task taken before initialization must stay pending until MarkAsInitialized runs.
        var waiting = initializable.EnsureInitializedAsync();
        Assert.False(waiting.IsCompleted);

        initializable.MarkAsInitialized("ready");
        // The second mark must not replace the first value, so both awaits yield "ready".
        initializable.MarkAsInitialized("again");

        Assert.Equal("ready", await waiting);
        Assert.Equal("ready", await initializable.EnsureInitializedAsync());
    }

    [Fact]
    public void SessionData_IsLoggedInWithAnAccountAndInitializedOnceItIsKnown()
    {
        // A null Account means the session is not yet known. An empty Account means it is known
        // but logged out, and a non-empty Account means logged in.
        Assert.Equal((false, false), (new SessionData().IsLoggedIn(), new SessionData().IsInitialized()));
        Assert.Equal((false, true), (new SessionData { Account = "" }.IsLoggedIn(), new SessionData { Account = "" }.IsInitialized()));
        Assert.Equal((true, true), (new SessionData { Account = "ann" }.IsLoggedIn(), new SessionData { Account = "ann" }.IsInitialized()));
    }

    [Fact]
    public void NetworkService_LooksNetworksUpAndTakesConfigurationOverrides()
    {
        // The keys override single fields of built-in networks. Setting RpcUrls:0 leaves a
        // one-item list, and networks that get no key keep their built-in values.
        var service = new NetworkService(TestSetup.Configuration(
            ("Networks:NearTestnet:Details:RpcUrls:0", "http://localhost:5090/near/rpc"),
            ("Networks:NearTestnet:WalletUrl", "http://localhost:5090/near/wallet"),
            ("Networks:PolygonTestnet:GasPolicy", "policy-1")));
        // Every Blockchain value is paired with a Testnet and a Mainnet name, and GetNetwork must
        // know each of these names.
        var names = Enum.GetValues<Model.Blockchain>().SelectMany(c => new[] { c + "Testnet", c + "Mainnet" });

        // Exactly 24 distinct chain ids are expected across these names.
        Assert.Equal(24, names.Select(service.GetNetwork).Select(n => n.ChainId).Distinct().Count());
        Assert.Equal(new[] { "http://localhost:5090/near/rpc" }, service.GetNetwork("NearTestnet").Details.RpcUrls);
        Assert.Equal("http://localhost:5090/near/wallet", service.GetNetwork("NearTestnet").WalletUrl);
        Assert.Equal("https://app.mynearwallet.com", service.GetNetwork("NearMainnet").WalletUrl);
        Assert.Equal("policy-1", service.GetNetwork("PolygonTestnet").GasPolicy);
        Assert.Null(service.GetNetwork("PolygonMainnet").GasPolicy);
        // Ids are accepted in hex ("0x13882") and in decimal ("1313161554").
        Assert.Equal("PolygonTestnet", service.GetNetworkById("0x13882")!.Name);
        Assert.Equal("AuroraMainnet", service.GetNetworkById("1313161554")!.Name);
        Assert.Equal(("Binance", "tBNB"), (service.GetNetworkById("97")!.Blockchain.ToString(), service.GetNetworkById("97")!.Details.NativeCurrency.Symbol));
        // An unknown or empty id gives null, while an unknown name passed to GetNetwork throws.
        Assert.Null(service.GetNetworkById("12345"));
        Assert.Null(service.GetNetworkById(""));
        Assert.Throws<KeyNotFoundException>(() => service.GetNetwork("Nowhere"));
    }
}
