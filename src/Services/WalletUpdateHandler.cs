/*
 * Resolves a chain id to a network through NetworkService and announces the result with an
 * optional account-abstraction wallet. The last resolved network is kept in Network, and UpdateAa
 * reuses it. Login notifications go out through the async OnLogin event.
 */
using Welrodex.Model.Services;

namespace Welrodex.Lib.Services
{
    public class WalletUpdateHandler
    {
        private readonly NetworkService _service;

        public event Action<Model.Network, string?>? OnUpdateCalled;
        public event AsyncEventHandler? OnLogin;

        public WalletUpdateHandler(NetworkService service)
        {
            _service = service;
        }

        public Model.Network? Network { get; set; }

        /// <summary>
        /// Awaits OnLogin with true when any handler is attached; otherwise it does nothing.
        /// </summary>
        public async Task InvokeLogin()
        {
            if(OnLogin != null)
            {
                await OnLogin(true);
            }
        }

        public void Update(string? chainId = null, string? aaWallet = null)
        {
            // A blank chain id leaves Network unchanged and raises no event.
            if (string.IsNullOrWhiteSpace(chainId))
            {
                return;
            }
            Network = _service.GetNetworkById(chainId);
            OnUpdateCalled?.Invoke(Network, aaWallet);
        }

        /// <summary>
        /// Re-raises OnUpdateCalled with the stored Network, which is still null if Update has not
        /// yet succeeded.
        /// </summary>
        public void UpdateAa(string? aaWallet)
        {
            OnUpdateCalled?.Invoke(Network, aaWallet);
        }
    }
}
