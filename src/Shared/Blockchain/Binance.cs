/*
 * Binds EthereumRpcBasedWallet to the Binance value of Model.Blockchain.
 */
using Welrodex.Model;

namespace Welrodex.Lib.Shared.Blockchain
{
	public class Binance : EthereumRpcBasedWallet
	{
		protected override Model.Blockchain GetChain() => Model.Blockchain.Binance;
	}
}
