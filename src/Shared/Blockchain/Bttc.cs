/*
 * Binds EthereumRpcBasedWallet to the Bttc value of Model.Blockchain.
 */
using Welrodex.Model;

namespace Welrodex.Lib.Shared.Blockchain
{
	public class Bttc : EthereumRpcBasedWallet
	{
		protected override Model.Blockchain GetChain() => Model.Blockchain.Bttc;
	}
}
