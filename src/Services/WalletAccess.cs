namespace Welrodex.Lib.Services;

/// <summary>
/// Three wallet access levels; underlying values 0, 1, 2 follow declaration order.
/// </summary>
public enum WalletAccess
{
    Read,
    ReadWrite,
    Owner
}
