// The library's JavaScript (window.MyLib), called by the components through IJSRuntime:
// MetaMask through window.ethereum, a message box, Bootstrap modals, the Near popover and the NEAR
// sign-in (the network's JSON-RPC for the state, its wallet's login page for the key).
window.MyLib = (function () {
    const walletTimeout = 30000;
    const base58Alphabet = '123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz';
    const pendingLogin = 'MyLib.near.pending';
    const loginKey = network => 'MyLib.near.login.' + network.name;

    function isMobile() {
        return /Android|iPhone|iPad|iPod|Mobile/i.test(navigator.userAgent);
    }

    function withTimeout(promise) {
        return Promise.race([promise, new Promise((_, reject) => setTimeout(() => reject(new Error('TIMEOUT')), walletTimeout))]);
    }

    function IsMetamaskInstalled() {
        return !!(window.ethereum && window.ethereum.isMetaMask);
    }

    async function InitializeMetamask(network) {
        const ethereum = window.ethereum;
        const data = { isConnected: false, isMobile: isMobile(), account: null };
        if (!ethereum) {
            return { success: false, timeout: false, message: 'Please install MetaMask', data };
        }
        try {
            const accounts = await withTimeout(ethereum.request({ method: 'eth_requestAccounts' }));
            try {
                await withTimeout(ethereum.request({ method: 'wallet_switchEthereumChain', params: [{ chainId: network.details.chainId }] }));
            } catch (e) {
                if (e.code !== 4902) {
                    throw e;
                }
                await withTimeout(ethereum.request({ method: 'wallet_addEthereumChain', params: [network.details] }));
            }
            return { success: true, timeout: false, message: null, data: { isConnected: true, isMobile: data.isMobile, account: accounts[0] } };
        } catch (e) {
            data.isConnected = ethereum.isConnected ? ethereum.isConnected() : false;
            return { success: false, timeout: false, message: e.message, data };
        }
    }

    function ShowMessage(html) {
        let box = document.getElementById('mylib-message');
        if (!box) {
            box = document.createElement('div');
            box.id = 'mylib-message';
            box.setAttribute('role', 'alert');
            box.className = 'alert alert-info alert-dismissible position-fixed top-0 start-50 translate-middle-x mt-3';
            box.style.zIndex = 2000;
            document.body.appendChild(box);
        }
        box.innerHTML = '<div></div><button type="button" class="btn-close" aria-label="Close"></button>';
        box.firstChild.innerHTML = html;
        box.lastChild.onclick = () => box.remove();
    }

    function CloseAllModals() {
        document.querySelectorAll('.modal.show').forEach(modal => bootstrap.Modal.getOrCreateInstance(modal).hide());
    }

    function ShowPopOver(element, id) {
        const popover = document.getElementById(id);
        if (popover.style.display !== 'none') {
            popover.style.display = 'none';
            popover.classList.replace('show', 'hide');
            return;
        }
        const place = element.getBoundingClientRect();
        popover.style.top = (place.bottom + window.scrollY + 8) + 'px';
        popover.style.left = Math.max(0, place.left + window.scrollX - 100) + 'px';
        popover.style.display = 'block';
        popover.classList.replace('hide', 'show');
    }

    async function LogoutWeb3Auth() {
        if (window.ethereum) {
            await window.ethereum.request({ method: 'wallet_revokePermissions', params: [{ eth_accounts: {} }] });
        }
    }

    function base58(bytes) {
        let number = 0n;
        for (const b of bytes) {
            number = number * 256n + BigInt(b);
        }
        let text = '';
        while (number > 0n) {
            text = base58Alphabet[Number(number % 58n)] + text;
            number /= 58n;
        }
        for (let i = 0; i < bytes.length && bytes[i] === 0; i++) {
            text = '1' + text;
        }
        return text;
    }

    async function nearQuery(network, params) {
        const response = await fetch(network.details.rpcUrls[0], {
            method: 'POST',
            headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify({ jsonrpc: '2.0', id: 'mylib', method: 'query', params: Object.assign({ finality: 'final' }, params) })
        });
        const json = await response.json();
        if (json.error) {
            const error = new Error(json.error.data || json.error.message);
            error.name = (json.error.cause && json.error.cause.name) || json.error.name;
            throw error;
        }
        return json.result;
    }

    async function GetSignInState(network, accountName, fullAccessRequired) {
        const state = { signedIn: false, accountExists: false, fullAccess: false, systemError: null, accountName: accountName, signedInAccount: null };
        if (!accountName) {
            return state;
        }
        const login = JSON.parse(localStorage.getItem(loginKey(network)) || 'null');
        state.signedInAccount = login ? login.accountId : null;
        state.signedIn = !!login && login.accountId === accountName;
        try {
            await nearQuery(network, { request_type: 'view_account', account_id: accountName });
            state.accountExists = true;
            if (state.signedIn) {
                const key = await nearQuery(network, { request_type: 'view_access_key', account_id: accountName, public_key: login.publicKey });
                state.fullAccess = key.permission === 'FullAccess';
            }
        } catch (e) {
            if (e.name !== 'UNKNOWN_ACCOUNT' && e.name !== 'UNKNOWN_ACCESS_KEY') {
                state.systemError = e.message;
            }
        }
        return state;
    }

    async function SignIn(network, accountName, contract) {
        const keys = await crypto.subtle.generateKey({ name: 'Ed25519' }, true, ['sign', 'verify']);
        const publicKey = 'ed25519:' + base58(new Uint8Array(await crypto.subtle.exportKey('raw', keys.publicKey)));
        const privateKey = new Uint8Array(await crypto.subtle.exportKey('pkcs8', keys.privateKey));
        localStorage.setItem(pendingLogin, JSON.stringify({ key: loginKey(network), publicKey, privateKey: btoa(String.fromCharCode(...privateKey)) }));
        const url = new URL(network.walletUrl.replace(/\/$/, '') + '/login/');
        url.searchParams.set('success_url', location.href);
        url.searchParams.set('failure_url', location.href);
        url.searchParams.set('public_key', publicKey);
        if (contract && contract !== accountName) {
            url.searchParams.set('contract_id', contract);
        }
        location.assign(url.toString());
    }

    function SignOut(network, accountName) {
        localStorage.removeItem(loginKey(network));
    }

    // The wallet sends the browser back with account_id and public_key: keep the login, clean the URL.
    const back = new URL(location.href);
    const pending = JSON.parse(localStorage.getItem(pendingLogin) || 'null');
    if (back.searchParams.has('account_id') && pending && pending.publicKey === back.searchParams.get('public_key')) {
        localStorage.setItem(pending.key, JSON.stringify({ accountId: back.searchParams.get('account_id'), publicKey: pending.publicKey, privateKey: pending.privateKey }));
        localStorage.removeItem(pendingLogin);
        ['account_id', 'public_key', 'all_keys'].forEach(name => back.searchParams.delete(name));
        history.replaceState(history.state, '', back.toString());
    }

    return { IsMetamaskInstalled, InitializeMetamask, ShowMessage, CloseAllModals, ShowPopOver, LogoutWeb3Auth, GetSignInState, SignIn, SignOut };
})();
