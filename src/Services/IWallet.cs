using Welrodex.Lib.Helpers;
using Welrodex.Model;

namespace Welrodex.Lib.Services
{
    public interface IWallet
    {
        public event Action? StateChanged;
        public event AsyncEventHandler? StateChangedAsync;
        bool IsInitialized { get; }
        bool IsConnected { get; }
        string LoggedInUsername { get; }
        WalletAccess Access { get; }
        bool CanDeploy(out string? error);
        Task<bool> EnsureSignIn(string contract);
    }
}
