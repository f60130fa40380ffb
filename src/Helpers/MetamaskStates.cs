/*
 * Data shapes for a MetaMask connection reply, with lower-case property names so they match the
 * JSON fields directly.
 */
using System.Security.Cryptography;

namespace Welrodex.Lib.Helpers
{
    public class MetamaskState
    {
        public bool isConnected { get; set; }
        public bool isMobile { get; set; }
        public string account { get; set; }
    }

    public class MetamaskInitResponse
    {
        public bool timeout { get; set; }
        public bool success { get; set; }
        public string? message { get; set; }
        /// <summary>
        /// Wallet connection details, read together with the success and timeout flags.
        /// </summary>
        public MetamaskState data { get; set; }
    }
}
