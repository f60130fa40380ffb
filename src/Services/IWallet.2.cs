using System;
using System.Threading.Tasks;
using Welrodex.Model;

namespace Welrodex.Lib.Services;

public delegate Task AsyncEventHandler(bool initialization);

public interface IWallet
{
    event Action StateChanged;
    bool CanDeploy(out string error);
    string LoggedInUsername { get;  }
    bool IsConnected { get; }
    WalletAccess Access { get; }
    bool FullAccessRequired { get; set; }
    event AsyncEventHandler StateChangedAsync;

    bool IsInitialized { get; }
    AccountMetadata Wallet { get; }
    BlockchainKind Kind { get;  }
    Task<bool> EnsureSignIn(string contract);

}
