/*
 * Taraxa wallet: reports Model.Blockchain.Taraxa as its chain to EthereumRpcBasedWallet.
 */
namespace Welrodex.Lib.Shared.Blockchain;

public class Taraxa : EthereumRpcBasedWallet
{
	protected override Model.Blockchain GetChain()
	{
		return Model.Blockchain.Taraxa;
	}
}
