/*
 * Binds EthereumRpcBasedWallet to the Base value of Model.Blockchain.
 */
using Welrodex.Model;

namespace Welrodex.Lib.Shared.Blockchain
{
	public class Base : EthereumRpcBasedWallet
	{
		protected override Model.Blockchain GetChain() => Model.Blockchain.Base;
	}
}
