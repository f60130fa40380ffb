/*
 * Tests the chain wallet components and WalletUpdateHandler in separate bUnit contexts, each built
 * with AddWelrodex. The EVM and Near wallets get their state from scripted JavaScript answers,
 * MyLib.InitializeMetamask for Polygon and MyLib.GetSignInState for Near. The tests check the
 * Network object passed as the first script argument, the rendered headings and popovers, and what
 * CanDeploy, Access and LoggedInUsername report. Helpers set up the answer before rendering, and
 * the Near helper hands its context back for the caller to dispose.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Welrodex.Lib.Helpers;
using Welrodex.Lib.Services;
using Welrodex.Lib.Shared;
using Welrodex.Lib.Shared.Blockchain;
using Welrodex.Model;
using Welrodex.Model.Services;

namespace Welrodex.Lib.Tests;

public class WalletTests
{
    /// <summary>
    /// The account is always "0xabc". The flags pick which failure message and escape link the
    /// component shows.
    /// </summary>
    private static MetamaskInitResponse Answer(bool success, string message = null, bool mobile = false, bool connected = false)
    {
        return new() { success = success, message = message, data = new() { account = "0xabc", isMobile = mobile, isConnected = connected } };
    }

    /// <summary>
    /// A null answer makes the script throw a JSException, the case where no wallet extension is
    /// present.
    /// </summary>
    private static IRenderedComponent<Polygon> RenderPolygon(BunitContext context, MetamaskInitResponse answer)
    {
        context.AddWelrodex();
        // The argument matcher accepts any call, so the handler answers whichever network the
        // component passes.
        var handler = context.JSInterop.Setup<MetamaskInitResponse>("MyLib.InitializeMetamask", _ => true);
        if (answer == null)
        {
            handler.SetException(new JSException("no wallet"));
        }
        else
        {
            handler.SetResult(answer);
        }
        return context.Render<Polygon>(p => p.Add(x => x.Kind, BlockchainKind.Testnet)
            .Add(x => x.Wallet, new AccountMetadata { SelectedChain = Model.Blockchain.Polygon }));
    }

    [Fact]
    public void BlockchainSelector_ShowsTheChosenChainsWalletAndReportsIt()
    {
        using var context = new BunitContext();
        context.AddWelrodex();
        // No result is set yet, so the first script call stays pending until the deployment
        // arrives and SetResult runs.
        var metamask = context.JSInterop.Setup<MetamaskInitResponse>("MyLib.InitializeMetamask", _ => true);
        var deployment = new AccountMetadata { SelectedChain = Model.Blockchain.Polygon };
        IWallet active = null;
        var cut = context.Render<BlockchainSelector>(p => p.Add(x => x.Kind, BlockchainKind.Testnet)
            .Add(x => x.Deployment, null).Add(x => x.StateChanged, w => active = w));
        // With a null deployment nothing at all is rendered.
        Assert.Empty(cut.Markup);
        cut.Render(p => p.Add(x => x.Deployment, deployment));
        metamask.SetResult(Answer(true));

        // Initialization finishes asynchronously after SetResult, so the test waits for the
        // reported wallet.
        cut.WaitForAssertion(() => Assert.IsType<Polygon>(active));
        Assert.Equal(12, cut.FindAll("option").Count);
        Assert.Equal("BNB Smart Chain", cut.Find("option[value=Binance]").TextContent);
        // Changing the selection writes the chain back into the deployment metadata and reports a
        // new wallet, which connects again on RedbellyTestnet.
        cut.Find("select").Change("Redbelly");
        Assert.Equal(Model.Blockchain.Redbelly, deployment.SelectedChain);
        Assert.IsType<Redbelly>(active);
        cut.WaitForAssertion(() => Assert.Contains("Connected", cut.Markup));
        Assert.Equal("RedbellyTestnet", ((Network)context.JSInterop.Invocations["MyLib.InitializeMetamask"].Last().Arguments[0]!).Name);
    }

    [Fact]
    public void EvmWallet_ConnectsMetaMaskOnTheChainsNetwork()
    {
        using var context = new BunitContext();
        var cut = RenderPolygon(context, Answer(true));

        cut.WaitForAssertion(() => Assert.Contains("Connected", cut.Markup));
        var network = (Network)context.JSInterop.Invocations["MyLib.InitializeMetamask"].Single().Arguments[0]!;
        // The network passed to the script carries its hex chain id and the login method
        // "Metamask".
        Assert.Equal(("PolygonTestnet", "0x13882", "Metamask"), (network.Name, network.Details.ChainId, network.Method));
        Assert.True(cut.Instance.CanDeploy(out var error));
        Assert.Null(error);
        Assert.Equal(WalletAccess.Owner, cut.Instance.Access);
        Assert.Equal("0xabc", cut.Instance.LoggedInUsername);
        // A successful connection shows no message.
        Assert.Empty(context.JSInterop.Invocations["MyLib.ShowMessage"]);
    }

    [Fact]
    public void EvmWallet_FailuresShowTheirMessageAndWayOut()
    {
        (string Message, string Link, string Shown) Fail(MetamaskInitResponse answer)
        {
            using var context = new BunitContext();
            var cut = RenderPolygon(context, answer);
            // Waits until exactly one heading remains and it is no longer the waiting text, so the
            // failure outcome is in place.
            cut.WaitForState(() => cut.FindAll("h2").Count == 1 && cut.Find("h2").TextContent != "Not connected. Please refresh.");
            Assert.False(cut.Instance.CanDeploy(out var error));
            Assert.Equal(cut.Find("h2").TextContent, error);
            Assert.Equal(WalletAccess.Read, cut.Instance.Access);
            // Returns the CanDeploy error, the text of the last div (the way out offered) and the
            // message shown through the script.
            return (error, cut.FindAll("div").Last().TextContent.Trim(),
                (string)context.JSInterop.Invocations["MyLib.ShowMessage"].Single().Arguments[0]);
        }

        // Mobile rejection, failure while connected, plain failure and a thrown script error each
        // map to their own heading and link. Only the thrown error shows a message that differs
        // from its heading.
        Assert.Equal(("Please continue in Metamask Mobile", "Open MetaMask", "Please continue in Metamask Mobile"),
            Fail(Answer(false, "User rejected", mobile: true)));
        Assert.Equal(("Wallet connection failed, please refresh.", "Refresh page", "Wallet connection failed, please refresh."),
            Fail(Answer(false, "TIMEOUT", connected: true)));
        Assert.Equal(("TIMEOUT", "Download MetaMask", "TIMEOUT"), Fail(Answer(false, "TIMEOUT")));
        Assert.Equal(("Please install MetaMask", "Download MetaMask", "Please install MetaMask to continue!"), Fail(null));
    }

    /// <summary>
    /// The context is returned undisposed, and each caller disposes it. The helper waits for
    /// IsInitialized so the sign-in state is applied.
    /// </summary>
    private static (BunitContext, IRenderedComponent<Near>, AccountMetadata) RenderNear(Near.GetSignInStateResponse state, string account = "ann.testnet", bool fullAccessRequired = true)
    {
        var context = new BunitContext();
        context.AddWelrodex();
        context.JSInterop.Setup<Near.GetSignInStateResponse>("MyLib.GetSignInState", _ => true).SetResult(state);
        var wallet = new AccountMetadata { SelectedChain = Model.Blockchain.Near, NearTestnet = account };
        var cut = context.Render<Near>(p => p.Add(x => x.Kind, BlockchainKind.Testnet).Add(x => x.Wallet, wallet)
            .Add(x => x.FullAccessRequired, fullAccessRequired));
        cut.WaitForState(() => cut.Instance.IsInitialized);
        return (context, cut, wallet);
    }

    [Fact]
    public void Near_ChecksTheTypedAccountRemembersItAndLogsOut()
    {
        var (context, cut, wallet) = RenderNear(new() { accountExists = true, signedIn = true, fullAccess = true, signedInAccount = "ann.testnet" }, null);
        using var disposeContext = context;
        // Typed text is lowercased and given the network suffix: "Ann" is stored as "ann.testnet",
        // while the input keeps only "ann".
        cut.Find("input").Change("Ann");

        Assert.Equal("ann.testnet", wallet.NearTestnet);
        Assert.Equal("ann", cut.Find("input").GetAttribute("value"));
        Assert.StartsWith(".testnet", cut.FindAll("h2")[1].TextContent.Trim());
        var network = (Network)context.JSInterop.Invocations["MyLib.GetSignInState"].Last().Arguments[0]!;
        // The sign-in check receives the testnet network and the full account name.
        Assert.Equal(("NearTestnet", "ann.testnet"), (network.Name, context.JSInterop.Invocations["MyLib.GetSignInState"].Last().Arguments[1]));
        Assert.True(cut.Instance.IsConnected);
        Assert.Equal("ann.testnet", cut.Instance.LoggedInUsername);
        Assert.True(cut.Instance.CanDeploy(out _));
        // The account is saved under NearLoginCookie through localStorage.setItem, and the next
        // test reads it back from there.
        Assert.Contains(context.JSInterop.Invocations["localStorage.setItem"], i => i.Arguments.SequenceEqual(new object[] { "NearLoginCookie", "ann.testnet" }));
        Assert.StartsWith("Signed in as ann.testnet", cut.Find(".popover-body .alert").TextContent);
        cut.Find(".popover-body button").Click();
        // Logging out passes the account as the second argument to SignOut.
        Assert.Equal("ann.testnet", context.JSInterop.Invocations["MyLib.SignOut"].Single().Arguments[1]);
    }

    [Fact]
    public void Near_TakesTheRememberedAccountFromLocalStorage()
    {
        using var context = new BunitContext();
        context.AddWelrodex();
        // The getItem stub matches only the NearLoginCookie key, and the empty sign-in answer
        // leaves the remembered account unchanged.
        context.JSInterop.Setup<string>("localStorage.getItem", "NearLoginCookie").SetResult("bob.testnet");
        context.JSInterop.Setup<Near.GetSignInStateResponse>("MyLib.GetSignInState", _ => true).SetResult(new());
        var wallet = new AccountMetadata { SelectedChain = Model.Blockchain.Near };
        var cut = context.Render<Near>(p => p.Add(x => x.Kind, BlockchainKind.Testnet).Add(x => x.Wallet, wallet));

        Assert.Equal("bob.testnet", wallet.NearTestnet);
        Assert.Equal("bob", cut.Find("input").GetAttribute("value"));
    }

    [Fact]
    public async Task Near_PopoverAndCanDeployFollowTheSignInState()
    {
        (string Popover, string Error) State(Near.GetSignInStateResponse state, bool fullAccessRequired = true)
        {
            var (context, cut, _) = RenderNear(state, fullAccessRequired: fullAccessRequired);
            using var __ = context;
            cut.Instance.CanDeploy(out var error);
            var popover = cut.Find(".popover-body").TextContent.Trim();
            var button = cut.FindAll(".popover-body button");
            if (button.Count > 0 && button[0].TextContent.StartsWith("Log-in"))
            {
                button[0].Click();
                var signIn = context.JSInterop.Invocations["MyLib.SignIn"].Single().Arguments;
                Assert.Equal(("NearTestnet", "ann.testnet", "ann.testnet"), (((Network)signIn[0]!).Name, signIn[1], signIn[2]));
            }
            return (popover, error);
        }

        // The cases cover an RPC error, signed in as the wrong account, an account that exists but
        // is not signed in, and a missing account. The last two repeat without full access
        // required: then the prompt asks to log in as admin, and a signed-in account can deploy
        // with no error.
        Assert.Equal(("Near error: 'RPC down'", "RPC down"), State(new() { systemError = "RPC down" }));
        Assert.Equal(("Signed in as wrong account. Please re-login as ann.testnet. Log-in", "Near authentication required"),
            State(new() { accountExists = true, signedIn = true, signedInAccount = "bob.testnet" }));
        Assert.Equal(("Account ann.testnet exists. Log-in before continuing. Log-in Refresh", "Account exists. Log-in required."),
            State(new() { accountExists = true }));
        Assert.Equal(("Account ann.testnet does not exists. Please create one before continuing. Create account. Refresh", "Account does not exist, please create one."),
            State(new() { accountExists = false }));
        Assert.Equal(("Log-in as admin Refresh", "Account exists. Log-in required."), State(new() { accountExists = true }, false));
        Assert.Equal(("Signed in as ann.testnet. Log out", null), State(new() { accountExists = true, signedIn = true, signedInAccount = "ann.testnet" }, false));

        var (context, cut, wallet) = RenderNear(new() { accountExists = true });
        using var disposeContext = context;
        // EnsureSignIn returns false when not signed in, and it passes the contract name rather
        // than the account as the third SignIn argument.
        Assert.False(await cut.Instance.EnsureSignIn("contract.testnet"));
        Assert.Equal("contract.testnet", context.JSInterop.Invocations["MyLib.SignIn"].Single().Arguments[2]);
        // Clearing the account name makes CanDeploy fail whatever the sign-in state.
        wallet.NearTestnet = "";
        Assert.False(cut.Instance.CanDeploy(out var error));
        Assert.Equal("Account name missing", error);
    }

    [Fact]
    public async Task WalletUpdateHandler_LooksTheNetworkUpAndTellsSubscribers()
    {
        // With no overrides, the built-in networks are used.
        var handler = new WalletUpdateHandler(new NetworkService(TestSetup.Configuration()));
        var seen = new List<(string, string)>();
        handler.OnUpdateCalled += (network, aa) => seen.Add((network?.Name, aa));
        var logins = 0;
        handler.OnLogin += _ => { logins++; return Task.CompletedTask; };

        // 0x89 is hexadecimal for 137, so this resolves to PolygonMainnet with smart account
        // "0xaa".
        handler.Update("0x89", "0xaa");
        // A blank id is expected to raise nothing and keep the current network, which is why only
        // two entries appear below.
        handler.Update(" ");
        // UpdateAa raises the event with the current network and the new, here null, account.
        handler.UpdateAa(null);
        await handler.InvokeLogin();

        Assert.Equal(new[] { ("PolygonMainnet", "0xaa"), ("PolygonMainnet", (string)null) }, seen);
        Assert.Equal("PolygonMainnet", handler.Network!.Name);
        // Each InvokeLogin calls the OnLogin subscribers once.
        Assert.Equal(1, logins);
    }
}
