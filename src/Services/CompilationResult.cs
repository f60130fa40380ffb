/*
 * Holds a deployed contract's address and its ABI text.
 */
namespace Welrodex.Lib.Services
{
    public class CompilationResult
    {
        public string ContractAddress { get; set; }
        public string Abi { get; set; }
    }
}
