// MetaMask stand-in (the browser extension): defines window.ethereum with EIP-1193 request, on and
// removeListener. One account, made up once and kept in localStorage; the chains it knows start with
// Ethereum (0x1), others must be added with wallet_addEthereumChain (4902 before that).
(function () {
    const store = {
        get: (name, fallback) => JSON.parse(localStorage.getItem('metamaskStandIn.' + name) || JSON.stringify(fallback)),
        set: (name, value) => localStorage.setItem('metamaskStandIn.' + name, JSON.stringify(value))
    };
    const listeners = {};
    const emit = (event, value) => (listeners[event] || []).forEach(listener => listener(value));
    const fail = (code, message) => Object.assign(new Error(message), { code });

    function account() {
        let address = store.get('account', null);
        if (!address) {
            address = '0x' + Array.from(crypto.getRandomValues(new Uint8Array(20)), b => b.toString(16).padStart(2, '0')).join('');
            store.set('account', address);
        }
        return address;
    }

    const methods = {
        eth_requestAccounts() {
            store.set('connected', true);
            emit('accountsChanged', [account()]);
            return [account()];
        },
        eth_accounts: () => store.get('connected', false) ? [account()] : [],
        eth_chainId: () => store.get('chainId', '0x1'),
        wallet_switchEthereumChain([{ chainId }]) {
            if (!store.get('chains', ['0x1']).includes(chainId.toLowerCase())) {
                throw fail(4902, `Unrecognized chain ID "${chainId}". Try adding the chain using wallet_addEthereumChain first.`);
            }
            store.set('chainId', chainId.toLowerCase());
            emit('chainChanged', chainId.toLowerCase());
            return null;
        },
        wallet_addEthereumChain([chain]) {
            if (!chain || !/^0x[0-9a-f]+$/i.test(chain.chainId) || !chain.rpcUrls || !chain.rpcUrls.length) {
                throw fail(-32602, 'Invalid chain parameters');
            }
            store.set('chains', [...new Set([...store.get('chains', ['0x1']), chain.chainId.toLowerCase()])]);
            return methods.wallet_switchEthereumChain([{ chainId: chain.chainId }]);
        },
        wallet_revokePermissions() {
            store.set('connected', false);
            emit('accountsChanged', []);
            return null;
        }
    };

    window.ethereum = {
        isMetaMask: true,
        isConnected: () => true,
        async request({ method, params }) {
            if (!methods[method]) {
                throw fail(4200, `The method ${method} is not supported by the MetaMask stand-in`);
            }
            return methods[method](params || []);
        },
        on(event, listener) {
            (listeners[event] = listeners[event] || []).push(listener);
            return this;
        },
        removeListener(event, listener) {
            listeners[event] = (listeners[event] || []).filter(x => x !== listener);
            return this;
        }
    };
})();
