/*
 * Binds EthereumRpcBasedWallet to the Ethereum value of Model.Blockchain.
 */
using Welrodex.Model;

namespace Welrodex.Lib.Shared.Blockchain
{
	public class Ethereum : EthereumRpcBasedWallet
	{
		protected override Model.Blockchain GetChain() => Model.Blockchain.Ethereum;
	}
}
