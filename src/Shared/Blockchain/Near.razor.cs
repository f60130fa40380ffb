/*
 * Blazor component code that manages a NEAR wallet sign-in for an AccountMetadata and exposes it
 * through IWallet. On initialization it restores the last account from local storage. On parameter
 * set it copies that account into a blank address and queries the sign-in state once through the
 * MyLib.GetSignInState JavaScript function. After each render it saves any new address back. The
 * JavaScript reply is kept in signInResponse, which IsConnected, Access and CanDeploy read, gated
 * by loadingState and nearInitialized.
 */
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using Welrodex.Lib.Helpers;
using Welrodex.Lib.Services;
using Welrodex.Model;
using Welrodex.Model.Services;

namespace Welrodex.Lib.Shared.Blockchain;

public partial class Near : ComponentBase, IWallet
{
    /// <summary>
    /// Set only after a GetSignInState call succeeds, so signInResponse is filled whenever this is
    /// true.
    /// </summary>
    private bool nearInitialized = false;
    /// <summary>
    /// True while a sign-in state query runs; loadingLock guards the check-and-set, so overlapping
    /// calls return early.
    /// </summary>
    private bool loadingState = false;
    private object loadingLock = new object();
    /// <summary>
    /// Account whose sign-in state was last fetched; a repeat query for the same account is
    /// skipped.
    /// </summary>
    private string lastAccountRendered = string.Empty;
    private AccountMetadata? _wallet;
    private IWalletVisible? _walletVisible;
    private string ColCss
    {
        get
        {
            // Hidden when WalletVisible is missing or does not report true.
            if (WalletVisible?.WalletVisible != true)
            {
                return "invisible";
            }
            return string.Empty;
        }
    }
    [Parameter()]
    public AccountMetadata? Wallet
    {
        get
        {
            return _wallet;
        }
        set
        {
            // Only the first non-null wallet is kept, so the OnUpdate handler is attached once and
            // later parameter values are ignored.
            if (_wallet != null)
            {
                return;
            }
            _wallet = value;
            if (value != null)
            {
                value.OnUpdate += StateHasChanged;
            }
        }
    }

    [Parameter]
    public bool FullAccessRequired { get; set; } = true;
    [Parameter]
    public IWalletVisible? WalletVisible
    {
        get
        {
            return _walletVisible;
        }
        set
        {
            if (_walletVisible != null)
            {
                return;
            }
            // Like Wallet, this keeps only the first non-null value, and visibility changes
            // trigger a re-render.
            _walletVisible = value;
            if (value != null)
            {
                value.WalletVisibleChanged += (b) => StateHasChanged();
            }
        }
    }
    public event Action? StateChanged;
    public event AsyncEventHandler? StateChangedAsync;

    [Parameter]
    public BlockchainKind Kind { get; set; }
    public bool IsInitialized
    {
        get
        {
            return nearInitialized;
        }
    }

    public bool IsConnected
    {
        get
        {
            // Reads signInResponse.signedIn only when the state is loaded, not loading, and Near
            // is the selected chain; otherwise it returns false.
            return !loadingState && nearInitialized && Wallet?.SelectedChain == Welrodex.Model.Blockchain.Near ? signInResponse.signedIn : false;
        }
    }
    public string LoggedInUsername
    {
        get
        {
            return IsConnected ? signInResponse.signedInAccount : string.Empty;
        }
    }
    public WalletAccess Access
    {
        get
        {
            // Full access gives Owner, a plain sign-in gives ReadWrite, and anything else gives
            // Read, including a null response.
            return signInResponse?.fullAccess ?? false ? WalletAccess.Owner :
                signInResponse?.signedIn ?? false ? WalletAccess.ReadWrite : WalletAccess.Read;
        }
    }
    #region JSON
    /// <summary>
    /// Shape of the object returned by MyLib.GetSignInState.
    /// </summary>
    public class GetSignInStateResponse
    {
        public bool signedIn { get; set; }
        public bool accountExists { get; set; }
        public bool fullAccess { get; set; }
        public string? systemError { get; set; }
        public string accountName { get; set; }
        public string signedInAccount { get; set; }
    }
    /// <summary>
    /// Last account name read from or written to local storage under "NearLoginCookie".
    /// </summary>
    private string NearLoginCookie;
    [Inject]
    private ILocalStorageService localStorage { get; set; }
    [Inject]
    private NetworkService NetworkService { get; set; }
    [Inject]
    private IJSRuntime JsRunTime { get; set; }

    #endregion
    private string GetNetwork()
    {
        return System.Text.Json.JsonSerializer.Serialize(NetworkService.GetNetwork(Wallet!.GetIsland(Kind)) ).Replace('\"','\'');
    }
    public bool CanDeploy(out string? error)
    {
        error = null;
        // The checks run in order, so the first failing one sets the message; missing address
        // outranks loading and initialization.
        if (string.IsNullOrWhiteSpace(Wallet?.GetAddress(Kind)))
        {
            error = "Account name missing";
            return false;
        }
        if (loadingState)
        {
            error = "Loading...";
            return false;
        }
        if (!nearInitialized)
        {
            error = "Near.js not initialized";
            return false;
        }
        if (Wallet?.SelectedChain != Welrodex.Model.Blockchain.Near)
        {
            error = "Near not selected.";
            return false;
        }
        // Full access always passes; a plain sign-in passes only when FullAccessRequired is false.
        if (signInResponse.fullAccess || (signInResponse.signedIn && !FullAccessRequired))
        {
            return true;
        }
        // Example: signedIn true, fullAccess false and FullAccessRequired true with no system
        // error give "Near authentication required".
        if (!string.IsNullOrWhiteSpace(signInResponse.systemError))
        {
            error = signInResponse.systemError;
        }
        else if (signInResponse.signedIn)
        {
            error = "Near authentication required";
        }
        else if (signInResponse.accountExists)
        {
            error = "Account exists. Log-in required.";
        }
        else if (!signInResponse.accountExists)
        {
            error = "Account does not exist, please create one.";
        }
        return false;
    }

    protected override async Task OnInitializedAsync()
    {
        var loginCookie = await localStorage.GetItemAsStringAsync("NearLoginCookie");
        // An absent stored value becomes an empty string, so later checks treat it as no saved
        // account.
        NearLoginCookie = loginCookie ?? string.Empty;
        await base.OnInitializedAsync();
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        if (NearLoginCookie == null)
        {
            return;
        }
        // A saved account fills the address only when Near is selected and the current address is
        // blank, so a user-entered address is never overwritten.
        if (Wallet?.SelectedChain == Welrodex.Model.Blockchain.Near && !string.IsNullOrWhiteSpace(NearLoginCookie) && string.IsNullOrWhiteSpace(Wallet.GetAddress(Kind)))
        {
            Wallet.SetAddress(Kind, NearLoginCookie);
            Wallet?.StateHasChanged();
        }
        // The sign-in state is queried here only until the first success; later updates go through
        // WalletAccountNameChanged.
        if (!IsInitialized)
        {
            await SetSignInStateIfNeeded();
            await InvokeStateHasChanged();
        }
    }

    private async Task InvokeStateHasChanged()
    {
        // Subscribers hear nothing until a sign-in state has loaded.
        if (!IsInitialized)
        {
            return;
        }
        StateChanged?.Invoke();
        if (StateChangedAsync != null)
        {
            await StateChangedAsync(true);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (Wallet != null)
        {
            var currentAddress = Wallet?.GetAddress(Kind);
            // Persists the address after rendering whenever it differs from the stored one, so the
            // next session restores it.
            if (!string.IsNullOrWhiteSpace(currentAddress) && NearLoginCookie != currentAddress)
            {
                await localStorage.SetItemAsStringAsync("NearLoginCookie", currentAddress);
                NearLoginCookie = currentAddress;
            }
        }
        await base.OnAfterRenderAsync(firstRender);
    }

    private async Task SetSignInStateIfNeeded()
    {
        if (Wallet?.SelectedChain != Welrodex.Model.Blockchain.Near)
        {
            return;
        }
        // The lock makes testing and setting loadingState one step for concurrent callers.
        lock(loadingLock)
        {
            if (loadingState)
            {
                return;
            }
            loadingState = true;            
        }
        try
        {
            var ownerAccount = Wallet?.GetAddress(Kind);
            // After the first load, a blank or unchanged account skips the query; the finally
            // block still clears loadingState.
            if (nearInitialized)
            {
                if (lastAccountRendered == ownerAccount ||
                    string.IsNullOrWhiteSpace(ownerAccount))
                {
                    return;
                }
            }
            try
            {
                await GetSignInState();
                nearInitialized = true;
                lastAccountRendered = ownerAccount;
            }
            catch (Exception ex)
            {
                // Null-reference and missing-key errors are dropped without a message; other
                // errors are shown through MyLib.ShowMessage, and nearInitialized stays unchanged.
                if(ex is not NullReferenceException && ex is not KeyNotFoundException)
                {
                    await JsRunTime.InvokeVoidAsync("MyLib.ShowMessage", ex.Message);
                }
            }
        }
        finally
        {
            // Runs on every exit path, including the early return, so a later call can query
            // again.
            loadingState = false;
        }
    }

    GetSignInStateResponse signInResponse;

    private async Task<GetSignInStateResponse> GetSignInState(bool stateChangeUpdate = false)
    {
        var accountName = Wallet.GetAddress(Kind);
        // Sends the network for the current island, the account name and FullAccessRequired, and
        // stores the reply for the properties above.
        signInResponse = await JsRunTime.InvokeAsync<GetSignInStateResponse>("MyLib.GetSignInState", NetworkService.GetNetwork(Wallet.GetIsland(Kind)), accountName, FullAccessRequired);
        if(stateChangeUpdate)
        {
            await InvokeStateHasChanged();
        }
        return signInResponse;
    }

    private async Task WalletAccountNameChanged(ChangeEventArgs obj)
    {
        // Example: on Testnet the input "Alice" becomes "alice.testnet", and on Mainnet it becomes
        // "alice.near".
        var account = (obj.Value?.ToString() ?? string.Empty).ToLower();
        if (Wallet.SelectedBlockchainKind == BlockchainKind.Testnet && Wallet.NearTestnet != account + ".testnet")
        {
            Wallet.NearTestnet = account + ".testnet";
            Wallet?.StateHasChanged();
        }
        else if (Wallet.SelectedBlockchainKind == BlockchainKind.Mainnet && Wallet.NearMainnet != account + ".near")
        {
            Wallet.NearMainnet = account + ".near";
            Wallet?.StateHasChanged();
        }
        // The new address then triggers a fresh state query, because it differs from
        // lastAccountRendered.
        await SetSignInStateIfNeeded();
        await InvokeStateHasChanged();
    }

    private string? GetAccountName()
    {
        if (Wallet.SelectedBlockchainKind == BlockchainKind.Testnet)
        {
            // Strips the network suffix for display, so "alice.testnet" shows as "alice"; a name
            // without the suffix is returned as is.
            return Wallet.NearTestnet is string name && name.EndsWith(".testnet") ? name[..^".testnet".Length] : Wallet.NearTestnet;
        }
        else
        {
            return Wallet.NearMainnet is string name && name.EndsWith(".near") ? name[..^".near".Length] : Wallet.NearMainnet;
        }
    }

    private async Task SignIn()
    {
        var address = Wallet!.GetAddress(Kind);
        // Passes the address in both positions where EnsureSignIn passes the account and the
        // contract.
        await JsRunTime.InvokeVoidAsync("MyLib.SignIn", NetworkService.GetNetwork(Wallet.GetIsland(Kind)), address, address);
    }

    private async Task SignOut()
    {
        await JsRunTime.InvokeVoidAsync("MyLib.SignOut", NetworkService.GetNetwork(Wallet!.GetIsland(Kind)), Wallet.GetAddress(Kind));
    }

    public async Task<bool> EnsureSignIn(string contract)
    {
        if (IsConnected)
        {
            return true;
        }
        // Starts a sign-in and returns false right away; the caller learns the result only from a
        // later state query.
        await JsRunTime.InvokeVoidAsync("MyLib.SignIn", NetworkService.GetNetwork(Wallet!.GetIsland(Kind)), Wallet!.GetAddress(Kind), contract);
        return false;
    }
}
