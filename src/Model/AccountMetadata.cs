namespace Welrodex.Model;

/// <summary>
/// The chain the user works on and the Near account of each kind; components re-render on OnUpdate.
/// </summary>
public class AccountMetadata
{
    public Blockchain SelectedChain { get; set; }
    public BlockchainKind SelectedBlockchainKind { get; set; }
    public string? NearTestnet { get; set; }
    public string? NearMainnet { get; set; }

    public event Action? OnUpdate;

    public void StateHasChanged()
    {
        OnUpdate?.Invoke();
    }

    public string? GetAddress(BlockchainKind kind)
    {
        return kind == BlockchainKind.Testnet ? NearTestnet : NearMainnet;
    }

    public void SetAddress(BlockchainKind kind, string? address)
    {
        if (kind == BlockchainKind.Testnet)
        {
            NearTestnet = address;
        }
        else
        {
            NearMainnet = address;
        }
    }

    /// <summary>
    /// The name of the selected chain's network on that kind, as NetworkService.GetNetwork takes it.
    /// </summary>
    public string GetIsland(BlockchainKind kind)
    {
        return $"{SelectedChain}{kind}";
    }
}
