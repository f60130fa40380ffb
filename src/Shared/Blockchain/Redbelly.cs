/*
 * Binds EthereumRpcBasedWallet to the Redbelly value of Model.Blockchain.
 */
using Welrodex.Model;

namespace Welrodex.Lib.Shared.Blockchain
{
	public class Redbelly : EthereumRpcBasedWallet
	{
		protected override Model.Blockchain GetChain() => Model.Blockchain.Redbelly;
	}
}
