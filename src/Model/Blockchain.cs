/*
 * Enums shared by the model: chains with display names read through GetEnumDescription, the
 * testnet and mainnet kinds, the sign-in methods, plus an empty response base class.
 */
using System.ComponentModel;

namespace Welrodex.Model;

public enum Blockchain
{
    [Description("NEAR")] Near,
    [Description("Polygon")] Polygon,
    [Description("Aurora")] Aurora,
    [Description("Avalanche")] Avalanche,
    [Description("Scroll")] Scroll,
    [Description("Evmos")] Evmos,
    [Description("Base")] Base,
    [Description("BitTorrent Chain")] Bttc,
    [Description("Ethereum")] Ethereum,
    [Description("BNB Smart Chain")] Binance,
    [Description("Taraxa")] Taraxa,
    [Description("Redbelly")] Redbelly
}

public enum BlockchainKind
{
    Testnet,
    Mainnet
}

public enum LoginMethod
{
    Web3Auth,
    Metamask
}

public class ResponseBase
{
}
