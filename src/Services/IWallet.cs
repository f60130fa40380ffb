/*
 * Contract for a blockchain wallet component: its connection and access state, change events, a
 * deploy precheck and a sign-in request.
 */
using Welrodex.Lib.Helpers;
using Welrodex.Model;

namespace Welrodex.Lib.Services
{
    /// <summary>
    /// The bool tells handlers whether the change comes from initialization or login; both callers
    /// here pass true.
    /// </summary>
    public delegate Task AsyncEventHandler(bool initialization);

    public interface IWallet
    {
        public event Action? StateChanged;
        public event AsyncEventHandler? StateChangedAsync;
        bool IsInitialized { get; }
        bool IsConnected { get; }
        string LoggedInUsername { get; }
        WalletAccess Access { get; }
        bool FullAccessRequired { get; set; }
        AccountMetadata Wallet { get; }
        BlockchainKind Kind { get;  }
        bool CanDeploy(out string? error);
        /// <summary>
        /// Returns whether the wallet is already signed in for the given contract.
        /// </summary>
        Task<bool> EnsureSignIn(string contract);
    }
}
