namespace Welrodex.Lib.Services;

/// <summary>
/// Exposes a read-only wallet visibility flag and an event for its changes.
/// </summary>
public interface IWalletVisible
{
    bool WalletVisible { get;  }
    event Action<bool> WalletVisibleChanged;
}
