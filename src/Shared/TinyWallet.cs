/*
 * Renders a wallet status panel in two layouts. When Mode is "Widget" it is a compact read-only
 * display. Otherwise it is a full panel with copy, network, smart-account, extension-wallet and
 * faucet controls, or a log-in link when signed out. Nothing renders until OnParametersSetAsync
 * has loaded the authentication state, the extension check and the selected network. Later changes
 * come from WalletUpdateHandler events: OnUpdateCalled supplies the network and smart-account
 * address, OnLogin reloads the authentication state, and both end in StateHasChanged. The static
 * AccountAddress task holds the first address the panel reports, for any code that awaits it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using Welrodex.Lib.Services;
using Welrodex.Model;
using Welrodex.Model.Helpers;
using Welrodex.Model.Services;
using AsyncEventHandler = Welrodex.Lib.Services.AsyncEventHandler;

namespace Welrodex.Lib.Shared
{
	public class TinyWallet : ComponentBase, IDisposable
	{
		/// <summary>
		/// Shown in place of an address. The full layout hides the copy icon by comparing the
		/// rendered address with this text, so changing it affects both.
		/// </summary>
		private const string NoWalletConnected = "No wallet connected";
		/// <summary>
		/// Login wallet address read from the authentication claims, refreshed on every
		/// ReloadAuthState.
		/// </summary>
		private string _wallet;
		private Network _selectedChain;
		private AuthenticationState _state;
		private bool _metamaskSupported;
		private bool _helpOpen;
		/// <summary>
		/// Smart-account address pushed through OnUpdateCalled. Null or blank means the smart
		/// account is off. When set, it is displayed and copied instead of _wallet. ReloadAuthState
		/// clears it.
		/// </summary>
		private string _aaWallet;
		/// <summary>
		/// Stays false until OnParametersSetAsync has set _state and _selectedChain, so rendering
		/// never reads an unset _state.
		/// </summary>
		private bool _loaded;
		/// <summary>
		/// Set only by UpdateCalled. Until then, any login other than the extension wallet shows
		/// the not-connected text.
		/// </summary>
		private bool _walletInitialized;

		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
			// Renders an empty tree before the first parameter load completes.
			if (!_loaded)
			{
				return;
			}
			if (Mode == "Widget")
			{
				__builder.OpenElement(0, "div");
				__builder.AddAttribute(1, "class", "widget");
				if (_state.IsLoggedIn())
				{
					__builder.OpenElement(2, "span");
					__builder.AddAttribute(3, "class", "logo");
					__builder.OpenElement(4, "img");
					__builder.AddAttribute(5, "class", "posterNetworkImg");
					// Logo path is built from the lowercased chain enum, e.g. Blockchain.Polygon
					// gives logo_polygon.png. With no selected chain it becomes logo_.png.
					__builder.AddAttribute(6, "src",
						"_content/Welrodex.Lib/assets/logo_" + _selectedChain?.Blockchain.ToString().ToLower() + ".png"
					);
					__builder.AddAttribute(7, "alt", "Connected to " +
						_selectedChain?.Blockchain
					);
					__builder.CloseElement();
					__builder.CloseElement();
					if (IsLoggedInWithMetamask())
					{
						__builder.AddMarkupContent(8, "<img alt=\"metamask\" class=\"metamask\" src=\"_content/Welrodex.Lib/assets/MetaMask_Fox.svg\">");
					}

					// The gas icon needs both an active smart account and a non-blank GasPolicy on
					// the network.
					if (IsSmartWalletActive())
					{
						if (!string.IsNullOrWhiteSpace(_selectedChain?.GasPolicy))
						{
							__builder.AddMarkupContent(9, "<svg xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-top:7px;\" height=\"14\" width=\"14\" viewBox=\"0 0 512 512\"><path fill=\"#ffffff\" d=\"M32 64C32 28.7 60.7 0 96 0H256c35.3 0 64 28.7 64 64V256h8c48.6 0 88 39.4 88 88v32c0 13.3 10.7 24 24 24s24-10.7 24-24V222c-27.6-7.1-48-32.2-48-62V96L384 64c-8.8-8.8-8.8-23.2 0-32s23.2-8.8 32 0l77.3 77.3c12 12 18.7 28.3 18.7 45.3V168v24 32V376c0 39.8-32.2 72-72 72s-72-32.2-72-72V344c0-22.1-17.9-40-40-40h-8V448c17.7 0 32 14.3 32 32s-14.3 32-32 32H32c-17.7 0-32-14.3-32-32s14.3-32 32-32V64zM96 80v96c0 8.8 7.2 16 16 16H240c8.8 0 16-7.2 16-16V80c0-8.8-7.2-16-16-16H112c-8.8 0-16 7.2-16 16z\"></path></svg>");
						}
					}
					__builder.OpenElement(10, "span");
					__builder.AddAttribute(11, "class", "walletaddress");
					__builder.AddContent(12,
						GetWalletAddress()
					);
					__builder.CloseElement();
				}
				else
				{
					__builder.AddMarkupContent(13, "<span class=\"notconnected\">Not connected</span>");
				}
				__builder.CloseElement();

				return;
			}
			// Full layout for a signed-in user: address row, a button strip (network, smart
			// account, extension wallet), a label strip, and an optional faucet link.
			if (_state.IsLoggedIn())
			{
				__builder.OpenElement(14, "div");
				__builder.AddAttribute(15, "class", "wallet " + (
					Rounded ? "walletrounded" : string.Empty
				));
				__builder.OpenElement(16, "span");
				__builder.AddAttribute(17, "class", "walletaddress");
				__builder.AddContent(18,
					GetWalletAddress()
				);
				// Calls GetWalletAddress again. The copy icon only appears when a real formatted
				// address was produced.
				if (GetWalletAddress() != NoWalletConnected)
				{
					__builder.OpenElement(19, "svg");
					__builder.AddAttribute(20, "style", "cursor:pointer");
					__builder.AddAttribute(21, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
						CopyWallet
					));
					__builder.AddAttribute(22, "xmlns", "http://www.w3.org/2000/svg");
					__builder.AddAttribute(23, "height", "12.5");
					__builder.AddAttribute(24, "width", "10");
					__builder.AddAttribute(25, "viewBox", "0 0 448 512");
					__builder.AddMarkupContent(26, "<path fill=\"#ffffff\" d=\"M384 336H192c-8.8 0-16-7.2-16-16V64c0-8.8 7.2-16 16-16l140.1 0L400 115.9V320c0 8.8-7.2 16-16 16zM192 384H384c35.3 0 64-28.7 64-64V115.9c0-12.7-5.1-24.9-14.1-33.9L366.1 14.1c-9-9-21.2-14.1-33.9-14.1H192c-35.3 0-64 28.7-64 64V320c0 35.3 28.7 64 64 64zM64 128c-35.3 0-64 28.7-64 64V448c0 35.3 28.7 64 64 64H256c35.3 0 64-28.7 64-64V416H272v32c0 8.8-7.2 16-16 16H64c-8.8 0-16-7.2-16-16V192c0-8.8 7.2-16 16-16H96V128H64z\"></path>");
					__builder.CloseElement();
				}
				__builder.CloseElement();
				__builder.AddMarkupContent(27, "\r\n\t\t\t");
				__builder.OpenElement(28, "div");
				__builder.AddAttribute(29, "class", "buttonstrip");
				__builder.OpenElement(30, "a");
				__builder.AddAttribute(31, "class", "btnPrimary active");
				__builder.AddAttribute(32, "href", "javascript:void(0);");
				// The network button does not switch networks; it only shows the active chain name
				// as a message.
				__builder.AddAttribute(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()
					=> ShowMessage("Active chain: " + _selectedChain?.Details.ChainName)
				));
				__builder.OpenElement(34, "img");
				__builder.AddAttribute(35, "class", "posterNetworkImg");
				__builder.AddAttribute(36, "style", "margin: -3px;");
				__builder.AddAttribute(37, "src",
					"_content/Welrodex.Lib/assets/logo_" + _selectedChain?.Blockchain.ToString().ToLower() + ".png"
				);
				__builder.AddAttribute(38, "alt", "Connected to " +
					_selectedChain?.Blockchain
				);
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.AddMarkupContent(39, "\r\n\t\t\t\t");
				__builder.OpenElement(40, "a");
				// The AA button is highlighted whenever _aaWallet is non-blank. Clicking it goes
				// through ToggleSmartWallet.
				__builder.AddAttribute(41, "class", "btnPrimary " + (
					IsSmartWalletActive() ? "active" : ""
				));
				__builder.AddAttribute(42, "href", "javascript:void(0);");
				__builder.AddAttribute(43, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
					ToggleSmartWallet
				));
				if (!string.IsNullOrWhiteSpace(_selectedChain?.GasPolicy))
				{
					__builder.OpenElement(44, "svg");
					__builder.AddAttribute(45, "class", "gasIcon");
					__builder.AddAttribute(46, "xmlns", "http://www.w3.org/2000/svg");
					__builder.AddAttribute(47, "height", "14");
					__builder.AddAttribute(48, "width", "14");
					__builder.AddAttribute(49, "viewBox", "0 0 512 512");
					__builder.OpenElement(50, "path");
					// The gas icon fill flips with the smart-account state: black when active,
					// white when off.
					__builder.AddAttribute(51, "fill",
						IsSmartWalletActive() ? "#000000" : "#ffffff"
					);
					__builder.AddAttribute(52, "d", "M32 64C32 28.7 60.7 0 96 0H256c35.3 0 64 28.7 64 64V256h8c48.6 0 88 39.4 88 88v32c0 13.3 10.7 24 24 24s24-10.7 24-24V222c-27.6-7.1-48-32.2-48-62V96L384 64c-8.8-8.8-8.8-23.2 0-32s23.2-8.8 32 0l77.3 77.3c12 12 18.7 28.3 18.7 45.3V168v24 32V376c0 39.8-32.2 72-72 72s-72-32.2-72-72V344c0-22.1-17.9-40-40-40h-8V448c17.7 0 32 14.3 32 32s-14.3 32-32 32H32c-17.7 0-32-14.3-32-32s14.3-32 32-32V64zM96 80v96c0 8.8 7.2 16 16 16H240c8.8 0 16-7.2 16-16V80c0-8.8-7.2-16-16-16H112c-8.8 0-16 7.2-16 16z");
					__builder.CloseElement();
					__builder.CloseElement();
					__builder.AddMarkupContent(53, "<span class=\"aaLabel\">AA</span>");
				}
				else
				{
					__builder.AddMarkupContent(54, "<span class=\"aaIcon\">AA</span>");
				}
				__builder.CloseElement();
				__builder.AddMarkupContent(55, "\r\n\t\t\t\t");
				__builder.OpenElement(56, "a");
				// Class examples: an extension-wallet login gives "btnPrimary active ", and no
				// extension detected gives "btnPrimary  notSupported".
				__builder.AddAttribute(57, "class", "btnPrimary " + (
					IsLoggedInWithMetamask() ? "active" : "") + " " + (!_metamaskSupported ? "notSupported" : string.Empty)
				);
				__builder.AddAttribute(58, "href", "javascript:void(0);");
				__builder.AddAttribute(59, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
					AttachMetamask
				));
				__builder.AddMarkupContent(60, "<img alt=\"metamask\" class=\"metamask\" src=\"_content/Welrodex.Lib/assets/MetaMask_Fox.svg\">");
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.AddMarkupContent(61, "\r\n\t\t\t");
				__builder.OpenElement(62, "div");
				__builder.AddAttribute(63, "class", "buttonstrip");
				__builder.OpenElement(64, "span");
				__builder.AddContent(65,
					_selectedChain?.Details.ChainName
				);
				__builder.CloseElement();
				__builder.AddMarkupContent(66, "\r\n\t\t\t\t");
				__builder.AddMarkupContent(67, "<span>Smart account <a href=\"https://academy.example/docs/gasless_transactions\" target=\"_blank\">&#8505;</a></span>\r\n\t\t\t\t");
				__builder.OpenElement(68, "span");
				__builder.AddContent(69, "Metamask ");
				__builder.AddContent(70,
					IsLoggedInWithMetamask() ? "ON" : "OFF"
				);
				__builder.CloseElement();
				__builder.CloseElement();
				// The faucet link is rendered only when the network has a non-blank TopUpUrl.
				if (!string.IsNullOrWhiteSpace(_selectedChain?.TopUpUrl))
				{
					__builder.OpenElement(71, "a");
					__builder.AddAttribute(72, "class", "btnPrimary");
					__builder.AddAttribute(73, "href",
						_selectedChain?.TopUpUrl
					);
					__builder.AddAttribute(74, "target", "_blank");
					__builder.AddContent(75, "Fill wallet from faucet");
					__builder.CloseElement();
				}
				__builder.CloseElement();
			}
			else
			{
				// Signed-out layout: it still shows the selected network name, plus a Log-in
				// anchor wired to login.
				__builder.OpenElement(76, "div");
				__builder.AddAttribute(77, "class", "wallet walletrounded");
				__builder.AddMarkupContent(78, "<span class=\"walletaddress\">No wallet connected</span>\r\n\t\t\t");
				__builder.OpenElement(79, "span");
				__builder.AddAttribute(80, "class", "text");
				__builder.AddContent(81,
					_selectedChain?.Details?.ChainName
				);
				__builder.CloseElement();
				__builder.AddMarkupContent(82, "\r\n\t\t\t");
				__builder.OpenElement(83, "a");
				__builder.AddAttribute(84, "class", "btnPrimary");
				__builder.AddAttribute(85, "href", "javascript:void(0);");
				__builder.AddAttribute(87, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
					login
				));
				__builder.AddContent(88, "Log-in");
				__builder.CloseElement();
				__builder.CloseElement();
			}
		}
		[Microsoft.AspNetCore.Components.Parameter]
		public string Mode { get; set; }
		[Microsoft.AspNetCore.Components.Parameter]
		public bool Rounded { get; set; }
		/// <summary>
		/// Static, so it is shared by every instance. It completes once with the first address from
		/// UpdateCalled, and the Dispose of the last open panel swaps in a fresh, uncompleted source.
		/// </summary>
		public static TaskCompletionSource<string> AccountAddress = new TaskCompletionSource<string>();
		private static int _openPanels;

		protected override async Task OnInitializedAsync()
		{
			await base.OnInitializedAsync();
			// Subscribed once per instance. Dispose unsubscribes both so a disposed component is not
			// re-rendered.
			WalletUpdateHandler.OnUpdateCalled += UpdateCalled;
			WalletUpdateHandler.OnLogin += ReloadAuthState;
			_openPanels++;
		}

		protected override async Task OnParametersSetAsync()
		{
			await base.OnParametersSetAsync();
			// The extension check runs before the auth reload so that _metamaskSupported is set
			// before _loaded allows rendering.
			_metamaskSupported = await JsRuntime.InvokeAsync<bool>("MyLib.IsMetamaskInstalled");
			await ReloadAuthState();
			var chainId = _state.User.GetChainId();
			// A network already announced by WalletUpdateHandler takes precedence. Otherwise the
			// chain id from the user's claims is looked up.
			_selectedChain = WalletUpdateHandler.Network ?? NetworkService.GetNetworkById(chainId);
			_loaded = true;
		}

		/// <summary>
		/// Form that matches the OnLogin event. It re-renders explicitly because the event arrives
		/// outside Blazor's own render cycle.
		/// </summary>
		private async Task ReloadAuthState(bool fromEvent)
		{
			await ReloadAuthState();
			StateHasChanged();
		}

		private async Task ReloadAuthState()
		{
			// Clearing _aaWallet hides the smart account until the next OnUpdateCalled supplies an
			// address again.
			_state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
			_wallet = _state.User.GetWallet();
			_aaWallet = null;
		}

		private void UpdateCalled(Network network, string aaWallet)
		{
			// Skips duplicates: a second call with the same address and same network name, e.g.
			// ("Polygon", "0xabc") twice, changes nothing and does not re-render.
			if (_aaWallet == aaWallet)
			{
				if (network?.Name == _selectedChain?.Name)
				{
					return;
				}
			}
			_selectedChain = network;
			_aaWallet = aaWallet;
			_walletInitialized = true;
			// TrySetResult completes the shared task only on the first call; later calls are
			// no-ops.
			AccountAddress.TrySetResult(GetWalletAddress());
			StateHasChanged();
		}

		public void Dispose()
		{
			WalletUpdateHandler.OnUpdateCalled -= UpdateCalled;
			WalletUpdateHandler.OnLogin -= ReloadAuthState;
			// Once no panel is open, replaces the shared task so that the next panel instance can
			// complete it again.
			if (--_openPanels == 0)
			{
				AccountAddress = new TaskCompletionSource<string>();
			}
		}

		private async Task AttachMetamask()
		{
			// Logs in with the extension only when state is loaded, the user is not already on it,
			// and the extension exists. If state is null and the extension exists, the click does
			// nothing.
			if (_state != null && !_state.User.IsMethod(LoginMethod.Metamask) && _metamaskSupported)
			{
				await AuthenticationStateProvider.Login(LoginMethod.Metamask, Navigation.Uri);
				await WalletUpdateHandler.InvokeLogin();
			}
			else if (IsLoggedInWithMetamask())
			{
				// Logs out on the JavaScript side first, then clears the provider's login.
				await JsRuntime.InvokeVoidAsync("MyLib.LogoutWeb3Auth");
				AuthenticationStateProvider?.Logout(null);
			}
			else if (!_metamaskSupported)
			{
				await ShowMessage("Metamask not detected. Please <a href=\"https://metamask.io/download/\" target=\"_blank\">install here</a>");
			}
		}

		private async Task CopyWallet()
		{
			// Copies the full, unformatted address, preferring a non-blank smart-account address
			// over _wallet.
			await JsRuntime.InvokeVoidAsync("navigator.clipboard.writeText", string.IsNullOrWhiteSpace(_aaWallet) ? _wallet : _aaWallet);
		}

		private async Task login()
		{
			Navigation.LogIn();
		}

		private string GetWalletAddress()
		{
			// Before any OnUpdateCalled, only an extension-wallet login can show an address.
			if (!IsLoggedInWithMetamask() && !_walletInitialized)
			{
				return NoWalletConnected;
			}

			if (!string.IsNullOrWhiteSpace(_wallet) || !string.IsNullOrWhiteSpace(_aaWallet))
			{
				// _aaWallet wins whenever it is non-blank. The result goes through
				// WalletHelpers.FormatAddress, so it is not the raw address.
				return WalletHelpers.FormatAddress(IsSmartWalletActive() ? _aaWallet : _wallet);
			}
			else
			{
				return NoWalletConnected;
			}
		}

		private async Task ShowMessage(string message)
		{
			await JsRuntime.InvokeVoidAsync("MyLib.ShowMessage", message);
		}

		private bool IsLoggedInWithMetamask()
		{
			return _state?.User.IsMethod(LoginMethod.Metamask) ?? false;
		}

		private async Task ToggleSmartWallet()
		{
			// Smart accounts are refused for extension-wallet logins; only a message is shown.
			if (IsLoggedInWithMetamask())
			{
				await ShowMessage("Account abstraction and gasless transactions do not work with Metamask login. <a href=\"https://academy.example/docs/gasless_transactions\" target=\"_blank\">Click here</a> to learn more.");
				return;
			}

			// Turning off: the provider is told, the local address is cleared, and the null is
			// broadcast through UpdateAa.
			if (!string.IsNullOrWhiteSpace(_aaWallet))
			{
				await AuthenticationStateProvider.DisableAa(true);
				WalletUpdateHandler.UpdateAa(_aaWallet = null);
			}
			else
			{
				// Turning on is skipped when the provider already reports it enabled.
				if (await AuthenticationStateProvider.IsAaEnabled())
				{
					await ShowMessage("Account abstraction already enabled. Gasless transactions are available under specific circumstances. <a href=\"https://academy.example/docs/gasless_transactions\" target=\"_blank\">Click here</a> to learn more.");
					return;
				}
				await AuthenticationStateProvider.DisableAa(false);
				// The forceLoad argument true makes a full page reload of the current URI after
				// the setting changes.
				Navigation.NavigateTo(Navigation.Uri, true);
			}
		}

		private bool IsSmartWalletActive()
		{
			return !string.IsNullOrWhiteSpace(_aaWallet);
		}

		[Microsoft.AspNetCore.Components.Inject]
		private WalletUpdateHandler WalletUpdateHandler { get; set; }
		[Microsoft.AspNetCore.Components.Inject]
		private ILoginProvider AuthenticationStateProvider { get; set; }
		[Microsoft.AspNetCore.Components.Inject]
		private IJSRuntime JsRuntime { get; set; }
		[Microsoft.AspNetCore.Components.Inject]
		private NavigationManager Navigation { get; set; }
		[Microsoft.AspNetCore.Components.Inject]
		private NetworkService NetworkService { get; set; }
	}
}
