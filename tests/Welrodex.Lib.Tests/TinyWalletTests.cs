/*
 * Renders the TinyWallet component against the shared test services and drives it through the
 * WalletUpdateHandler singleton, the same instance the component listens to. Each test sets the
 * login provider's user before rendering, then pushes chain ids and smart-account addresses into
 * the handler or clicks the button strip. It checks the shortened address, the chain labels, the
 * active classes, the JavaScript calls and the calls logged by the login provider.
 */
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Welrodex.Lib.Services;
using Welrodex.Lib.Shared;
using Welrodex.Model;

namespace Welrodex.Lib.Tests;

/// <summary>
/// xUnit creates a new instance of the class for each test, so every test gets its own services,
/// handler and JavaScript invocation log.
/// </summary>
public class TinyWalletTests : BunitContext
{
    /// <summary>
    /// Displayed as its first six and last four characters: "0xaaaa...4444".
    /// </summary>
    private const string SmartAccount = "0xaaaa1111222233334444";
    private readonly FakeLoginProvider _login;

    public TinyWalletTests()
    {
        _login = this.AddWelrodex();
        // The MetaMask check answers true. Other JavaScript calls fall back to the loose mode set
        // by AddWelrodex.
        JSInterop.Setup<bool>("MyLib.IsMetamaskInstalled").SetResult(true);
    }

    private WalletUpdateHandler Handler => Services.GetRequiredService<WalletUpdateHandler>();

    /// <summary>
    /// The user must be set before Render, because the component reads the authentication state
    /// while it initializes.
    /// </summary>
    private IRenderedComponent<TinyWallet> RenderSignedIn(LoginMethod method, string mode = null)
    {
        _login.User = FakeLoginProvider.SignedIn(method);
        return Render<TinyWallet>(p => p.Add(x => x.Mode, mode));
    }

    /// <summary>
    /// Takes the second .buttonstrip, whose children are the chain, smart-account and MetaMask
    /// buttons, for example ["Polygon Amoy", "Smart account ℹ", "Metamask OFF"].
    /// </summary>
    private static string[] Labels(IRenderedComponent<TinyWallet> cut)
    {
        return cut.FindAll(".buttonstrip")[1].Children.Select(x => x.TextContent).ToArray();
    }

    [Fact]
    public void TinyWallet_FollowsTheWalletUpdateHandlerCopiesAndShowsTheChain()
    {
        var cut = RenderSignedIn(LoginMethod.Web3Auth);
        // A Web3Auth login shows no address until the handler reports one, even though the login
        // claims carry a wallet.
        Assert.Equal("No wallet connected", cut.Find(".walletaddress").TextContent);
        Assert.Equal("_content/Welrodex.Lib/assets/logo_polygon.png", cut.Find("img.posterNetworkImg").GetAttribute("src"));

        // InvokeAsync runs the update on the renderer's dispatcher, so the re-render is finished
        // before the next assertion.
        cut.InvokeAsync(() => Handler.Update("80002", SmartAccount));
        Assert.Equal("0xaaaa...4444", cut.Find(".walletaddress").TextContent);
        Assert.Equal(new[] { "Polygon Amoy", "Smart account ℹ", "Metamask OFF" }, Labels(cut));
        Assert.Contains("active", cut.FindAll(".buttonstrip a")[1].ClassName);
        // Clicking the copy icon is expected to send the full smart-account address, not the
        // shortened one, to the clipboard.
        cut.Find(".walletaddress svg").Click();
        Assert.Equal(SmartAccount, JSInterop.Invocations["navigator.clipboard.writeText"].Single().Arguments[0]);
        cut.FindAll(".buttonstrip a")[0].Click();
        Assert.Equal("Active chain: Polygon Amoy", JSInterop.Invocations["MyLib.ShowMessage"].Single().Arguments[0]);
    }

    [Fact]
    public void TinyWallet_WidgetShowsLogoMetaMaskAndAddressOrNotConnected()
    {
        // The default user is anonymous, so the widget shows only "Not connected".
        Assert.Equal("Not connected", Render<TinyWallet>(p => p.Add(x => x.Mode, "Widget")).Find(".widget").TextContent);

        var cut = RenderSignedIn(LoginMethod.Metamask, "Widget");
        Assert.Equal("_content/Welrodex.Lib/assets/logo_polygon.png", cut.Find(".logo img").GetAttribute("src"));
        Assert.Equal("_content/Welrodex.Lib/assets/MetaMask_Fox.svg", cut.Find("img.metamask").GetAttribute("src"));
        // With a MetaMask login the address comes from the login's wallet claim, with no handler
        // update needed.
        Assert.Equal("0x1234...1234", cut.Find(".walletaddress").TextContent);
        Assert.Empty(cut.FindAll(".buttonstrip"));
    }

    [Fact]
    public void TinyWallet_SkipsARepeatedUpdate()
    {
        var cut = RenderSignedIn(LoginMethod.Web3Auth);
        cut.InvokeAsync(() => Handler.Update("80002", SmartAccount));
        var renders = cut.RenderCount;

        // 0x13882 is hexadecimal for 80002, so chain and account are unchanged and no render must
        // follow. Switching to 137 must cost exactly one render.
        cut.InvokeAsync(() => Handler.Update("0x13882", SmartAccount));
        Assert.Equal(renders, cut.RenderCount);
        cut.InvokeAsync(() => Handler.Update("137", SmartAccount));
        Assert.Equal(renders + 1, cut.RenderCount);
        Assert.Equal("Polygon Mainnet", Labels(cut)[0]);
    }

    [Fact]
    public async Task TinyWallet_ReloadsOnceForALoginHoweverOftenItsParametersAreSetAndNotOnceDisposed()
    {
        var cut = RenderSignedIn(LoginMethod.Web3Auth);
        // Parameters are set three times in all. A single login must still cause one state read,
        // so the component must not subscribe again on each parameter change.
        cut.Render(p => p.Add(x => x.Rounded, true));
        cut.Render(p => p.Add(x => x.Rounded, false));
        var reads = _login.StateReads;

        await cut.InvokeAsync(Handler.InvokeLogin);
        Assert.Equal(reads + 1, _login.StateReads);
        await DisposeComponentsAsync();
        // After disposal the login event must not reach the component, so the count stays where it
        // was.
        await Handler.InvokeLogin();
        Assert.Equal(reads + 1, _login.StateReads);
    }

    [Fact]
    public void TinyWallet_SmartAccountToggleTurnsOffThenOnAndIsRefusedUnderMetaMask()
    {
        _login.AaEnabled = true;
        var cut = RenderSignedIn(LoginMethod.Web3Auth);
        cut.InvokeAsync(() => Handler.Update("80002", SmartAccount));
        var announced = "none";
        // Starting from "none" separates an event raised with a null account from no event at all.
        Handler.OnUpdateCalled += (_, aa) => announced = aa;

        // The first click turns account abstraction off. It is expected to announce a null smart
        // account and fall back to the login wallet's address.
        cut.FindAll(".buttonstrip a")[1].Click();
        Assert.Equal(new[] { "DisableAa True" }, _login.Calls);
        Assert.Null(announced);
        Assert.Equal("0x1234...1234", cut.Find(".walletaddress").TextContent);
        Assert.DoesNotContain("active", cut.FindAll(".buttonstrip a")[1].ClassName);

        // The second click turns it back on and forces a full page load.
        cut.FindAll(".buttonstrip a")[1].Click();
        Assert.Equal(new[] { "DisableAa True", "DisableAa False" }, _login.Calls);
        Assert.True(Services.GetRequiredService<BunitNavigationManager>().History.First().Options.ForceLoad);
        // By now the provider reports account abstraction as enabled, so a third click only shows
        // a message.
        cut.FindAll(".buttonstrip a")[1].Click();
        Assert.StartsWith("Account abstraction already enabled", (string)JSInterop.Invocations["MyLib.ShowMessage"].Last().Arguments[0]);

        var metamask = RenderSignedIn(LoginMethod.Metamask);
        metamask.FindAll(".buttonstrip a")[1].Click();
        Assert.Contains("do not work with Metamask login", (string)JSInterop.Invocations["MyLib.ShowMessage"].Last().Arguments[0]);
        // A MetaMask login refuses the toggle without calling the provider, so the log still has
        // two entries.
        Assert.Equal(2, _login.Calls.Count);
    }

    [Fact]
    public void TinyWallet_AttachesAndDetachesMetaMaskAndLinksToLogIn()
    {
        // Sets only the network, with no account, before anything is rendered.
        Handler.Update("80002");
        var login = Render<TinyWallet>().Find("a.btnPrimary");
        Assert.Equal(("javascript:void(0);", null), (login.GetAttribute("href"), login.GetAttribute("target")));
        login.Click();
        Assert.Equal("http://localhost/authentication/login", Services.GetRequiredService<NavigationManager>().Uri);

        var cut = RenderSignedIn(LoginMethod.Web3Auth);
        // The third button attaches MetaMask through the provider. Because Login swaps the user,
        // the label turns to "Metamask ON".
        cut.FindAll(".buttonstrip a")[2].Click();
        Assert.Equal(new[] { "Login Metamask" }, _login.Calls);
        Assert.Equal("Metamask ON", Labels(cut)[2]);
        Assert.Contains("active", cut.FindAll(".buttonstrip a")[2].ClassName);

        // A second click detaches MetaMask, which both logs out through the provider and calls the
        // Web3Auth logout script.
        cut.FindAll(".buttonstrip a")[2].Click();
        Assert.Equal(new[] { "Login Metamask", "Logout" }, _login.Calls);
        JSInterop.VerifyInvoke("MyLib.LogoutWeb3Auth");
    }
}
