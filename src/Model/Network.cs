/*
 * Shapes that NetworkService deserializes each networks.json entry into: a named network with its
 * chain id and optional links and settings, and the details object wallets receive, with its
 * native currency.
 */
namespace Welrodex.Model;

public class Network
{
    public string Name { get; set; } = string.Empty;
    public Blockchain Blockchain { get; set; }
    /// <summary>Decimal chain id; the network id ("testnet", "mainnet") for Near.</summary>
    public string ChainId { get; set; } = string.Empty;
    public string? Method { get; set; }
    public string? GasPolicy { get; set; }
    public string? TopUpUrl { get; set; }
    public string? WalletUrl { get; set; }
    /// <summary>The parameter of wallet_addEthereumChain, handed to JavaScript as it is.</summary>
    public NetworkDetails Details { get; set; } = new();
}

public class NetworkDetails
{
    /// <summary>
    /// Per wallet_addEthereumChain this is a 0x-prefixed hex string, unlike the decimal
    /// Network.ChainId.
    /// </summary>
    public string ChainId { get; set; } = string.Empty;
    public string ChainName { get; set; } = string.Empty;
    public NativeCurrency NativeCurrency { get; set; } = new();
    public string[] RpcUrls { get; set; } = [];
    public string[] BlockExplorerUrls { get; set; } = [];
}

public class NativeCurrency
{
    public string Name { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    /// <summary>
    /// NetworkService reads this from a JSON number or from a numeric string, such as a
    /// configuration override.
    /// </summary>
    public int Decimals { get; set; }
}
