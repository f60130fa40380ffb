/*
 * Binds EthereumRpcBasedWallet to the Aurora value of Model.Blockchain.
 */
using Welrodex.Model;

namespace Welrodex.Lib.Shared.Blockchain
{
	public class Aurora : EthereumRpcBasedWallet
	{
		protected override Model.Blockchain GetChain() => Model.Blockchain.Aurora;
	}
}
