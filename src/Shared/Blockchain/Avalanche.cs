/*
 * Binds EthereumRpcBasedWallet to the Avalanche value of Model.Blockchain.
 */
using Welrodex.Model;

namespace Welrodex.Lib.Shared.Blockchain
{
	public class Avalanche : EthereumRpcBasedWallet
	{
		protected override Model.Blockchain GetChain() => Model.Blockchain.Avalanche;
	}
}
