/*
 * Blazor component that connects the bound account to a browser wallet through JavaScript interop,
 * but only when the account's selected chain equals GetChain(), which subclasses can override.
 * Each parameter update calls TryInitialize, which runs InitializeMetamask at most once, stores
 * its response in _connection, then notifies listeners and re-renders. IsConnected,
 * LoggedInUsername, Access, CanDeploy and the rendered markup all read that stored response. The
 * nested classes are plain data shapes for compile results and sign-in state.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Welrodex.Lib.Helpers;
using Welrodex.Lib.Services;
using Welrodex.Model;
using Welrodex.Model.Services;

namespace Welrodex.Lib.Shared.Blockchain
{
	public class EthereumRpcBasedWallet : ComponentBase, IWallet
	{
		private IWalletVisible _walletVisible;
		private AccountMetadata _wallet;

		/// <summary>
		/// Renders nothing for a missing account or another chain, and a single "Connected" div
		/// once connected. Otherwise it shows a chain heading and the error text, then exactly one
		/// of a mobile link, a refresh note or a download link, checked in that order. The sequence
		/// numbers stay fixed so Blazor can diff renders.
		/// </summary>
		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
			if (Wallet == null || Wallet.SelectedChain != GetChain())
			{
				return;
			}

			if (IsConnected)
			{
				__builder.OpenElement(0, "div");
				__builder.AddAttribute(1, "class", "col col-12 " + ColCss + " tinywallet");
				__builder.AddContent(2, "\r\n\t\tConnected\r\n\t");
				__builder.CloseElement();
				return;
			}

			// show blockchain type
			__builder.OpenElement(3, "div");
			__builder.AddAttribute(4, "class", "col col-12 " + ColCss);
			__builder.OpenElement(5, "h1");
			__builder.AddContent(6, GetChain());
			__builder.CloseElement();
			__builder.CloseElement();

			// show any connection errors
			__builder.AddMarkupContent(7, "\r\n\t");
			__builder.OpenElement(8, "div");
			__builder.AddAttribute(9, "class", "col col-6 " + ColCss);
			__builder.OpenElement(10, "h2");
			__builder.AddContent(11, GetConnectionError());
			__builder.CloseElement();
			__builder.CloseElement();

			// The mobile deep link appends the current page URI so the wallet app reopens this
			// same page.
			if (_connection?.data?.isMobile==true)
			{
				// metamask mobile
				__builder.OpenElement(12, "div");
				__builder.AddAttribute(13, "class", "col col-12 " + ColCss);
				__builder.OpenElement(14, "a");
				__builder.AddAttribute(15, "href", "https://metamask.app.link/dapp/" + NavigationManager.Uri);
				__builder.AddAttribute(16, "target", "_blank");
				__builder.AddContent(17, "Open MetaMask");
				__builder.CloseElement();
				__builder.CloseElement();
				return;
			}

			if (_connection?.timeout==true)
			{
				// need page refresh
				__builder.OpenElement(18, "div");
				__builder.AddAttribute(19, "class", "col col-12 " + ColCss);
				__builder.AddContent(20, "\r\n\t\t\tRefresh page\r\n\t\t");
				__builder.CloseElement();
				return;
			}

			// suggest to download metamask
			__builder.OpenElement(21, "div");
			__builder.AddAttribute(22, "class", "col col-12 " + ColCss);
			__builder.AddMarkupContent(23, "<a href=\"https://metamask.io/download/\" target=\"_blank\">Download MetaMask</a>");
			__builder.CloseElement();
		}

		protected virtual Model.Blockchain GetChain()
		{
			return Model.Blockchain.Ethereum;
		}

		/// <summary>
		/// Falls back to "invisible" when WalletVisible is null or reports false, so the markup
		/// stays in the tree but is hidden.
		/// </summary>
		private string ColCss
		{
			get
			{
				if (!(WalletVisible?.WalletVisible ?? false))
				{
					return "invisible";
				}

				return string.Empty;
			}
		}

		[Inject]
		private ILogger<EthereumRpcBasedWallet> Log { get; set; }
		[Inject]
		private NavigationManager NavigationManager { get; set; }
		[Inject]
		private NetworkService NetworkService { get; set; }
		[Inject]
		private IJSRuntime JsRunTime { get; set; }

		[Parameter]
		public BlockchainKind Kind { get; set; }
		/// <summary>
		/// The first non-null value sticks and later assignments are ignored, so OnUpdate gets a
		/// single StateHasChanged subscription. A null assigned first leaves the field open for a
		/// later non-null value.
		/// </summary>
		[Parameter]
		public AccountMetadata Wallet
		{
			get
			{
				return _wallet;
			}
			set
			{
				if (_wallet != null)
				{
					// prevent setting it again
					return;
				}

				_wallet = value;
				if (value != null)
				{
					value.OnUpdate += StateHasChanged;
				}
			}
		}

		/// <summary>
		/// Uses the same set-once rule as Wallet, so the visibility handler is attached only once.
		/// </summary>
		[Parameter]
		public IWalletVisible WalletVisible
		{
			get
			{
				return _walletVisible;
			}
			set
			{
				if (_walletVisible != null)
				{
					// prevent setting it again
					return;
				}

				_walletVisible = value;

				if (value != null)
				{
					value.WalletVisibleChanged += (b) => StateHasChanged();
				}
			}
		}

		[Parameter]
		public bool FullAccessRequired { get; set; } = true;

		public event Action StateChanged;
		public event AsyncEventHandler StateChangedAsync;

		/// <summary>
		/// Empty until a response carries an account, for example before initialization or after a
		/// failed connection.
		/// </summary>
		public string LoggedInUsername
		{
			get
			{
				return _connection?.data?.account ?? string.Empty;
			}
		}

		public bool IsInitialized
		{
			// Always true, so IsConnected depends only on the stored response.
			get
			{
				// if (wallet type) = metamask, we can always be in initilized state
				return true;
			}
		}

		/// <summary>
		/// False until TryInitialize has stored a response, and false for any response with success
		/// false.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				if (!IsInitialized)
				{
					return false;
				}

				return _connection?.success ?? false;
			}
		}

		private object InitLock = new object();
		/// <summary>
		/// Read while disconnected and Owner once connected; there are no other levels.
		/// </summary>
		public WalletAccess Access { get { if (!IsConnected) return WalletAccess.Read; return WalletAccess.Owner; } }

		public bool CanDeploy(out string error)
		{
			error = null;

			if (!IsConnected)
			{
				error = GetConnectionError();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns null when connected, otherwise the response message, or a refresh hint when no
		/// response exists yet.
		/// </summary>
		private string GetConnectionError()
		{
			if (IsConnected)
			{
				return null;
			}

			return _connection?.message ?? "Not connected. Please refresh.";
		}

		protected override async Task OnParametersSetAsync()
		{
			await base.OnParametersSetAsync();

			await TryInitialize();
		}

		/// <summary>
		/// Guards against starting initialization twice; it is reset only when InitializeMetamask
		/// throws.
		/// </summary>
		private bool InitStarted;

		/// <summary>
		/// InitStarted is checked before the lock and again inside it, so only one caller claims
		/// the flag. A failed but non-throwing response keeps the flag set, and later parameter
		/// updates do not retry.
		/// </summary>
		public async Task TryInitialize()
		{
			var currentChain = GetChain();
			if (Wallet != null && Wallet.SelectedChain == currentChain && !InitStarted)
			{
				lock (InitLock)
				{
					if (InitStarted)
					{
						return;
					}
					InitStarted = true;
				}

				try
				{
					// initialize metamask
					_connection = await InitializeMetamask();

					// give feedback
					await InvokeStateChanged(true);
				}
				catch
				{
					InitStarted = false;
					throw;
				}
			}
		}

		/// <summary>
		/// Synchronous handlers run first, then the async handler is awaited with isInitialize, and
		/// the component re-renders last.
		/// </summary>
		private async Task InvokeStateChanged(bool isInitialize)
		{
			StateChanged?.Invoke();
			if(StateChangedAsync != null)
			{
				await StateChangedAsync(isInitialize);
			}

			StateHasChanged();
		}

		private MetamaskInitResponse _connection;

		/// <summary>
		/// Looks up the network for the account's island of Kind and calls the script with it. On
		/// failure the message is rewritten: for mobile, and for "TIMEOUT" with a live chain
		/// connection, which sets the timeout flag that makes the render show the refresh note.
		/// Exceptions are logged and turned into a failed response with an install hint.
		/// </summary>
		public async Task<MetamaskInitResponse> InitializeMetamask(bool showMessage = true)
		{
			MetamaskInitResponse response = null;
			try
			{
				var network = NetworkService.GetNetwork(Wallet.GetIsland(this.Kind));
				// Overrides Method so the script treats this network as a browser-wallet
				// connection whatever the service returned.
				network.Method = "Metamask"; // since this is a specific MetaMask thing
				var initResponse = await JsRunTime.InvokeAsync<MetamaskInitResponse>("MyLib.InitializeMetamask", network);
				Console.WriteLine("Initialized metamask: " + initResponse?.data?.account + " success " + initResponse?.success.ToString() + " error: " + initResponse.message);

				if (!initResponse.success)
				{
					if (initResponse.data?.isMobile ?? false)
					{
						initResponse.message = "Please continue in Metamask Mobile";
					}
					else if (initResponse.message == "TIMEOUT")
					{
						if (initResponse.data?.isConnected ?? false)
						{
							// we are able to connect to the blockchain
							initResponse.timeout = true;
							initResponse.message = "Wallet connection failed, please refresh.";
						}
					}

					// With showMessage the text is shown to the user; otherwise open modals are
					// closed instead.
					if (showMessage)
					{
						// give feedback
						await JsRunTime.InvokeAsync<MetamaskInitResponse>("MyLib.ShowMessage", initResponse.message);
					}
					else
					{
						// Not awaited, so this method returns without waiting for the 500 ms delay
						// in CloseAllModalsDelayed.
						_ = Task.Run(CloseAllModalsDelayed);
					}
				}

				response = initResponse;
			}
			catch (Exception ex)
			{
				Log.LogError(ex, "Error occured while connecting to wallet");

				if (showMessage)
				{
					// give feedback
					await JsRunTime.InvokeAsync<MetamaskInitResponse>("MyLib.ShowMessage", "Please install MetaMask to continue!");
				}

				response = new MetamaskInitResponse { success = false, message = "Please install MetaMask" };
			}

			return response;
		}

		// post compile info
		public class CompilationErrorLocation
		{
			public string file { get; set; }
			public int? start { get; set; }
			public int? end { get; set; }
		}

		// post compile info
		public class CompilationError
		{
			public string message { get; set; }
			public string formattedMessage { get; set; }
			public string severity { get; set; }
			public string type { get; set; }
			public string component { get; set; }
			public CompilationErrorLocation sourceLocation { get; set; }
		}

		// post compile info
		public class CompilationContract
		{
			/// <summary>
			/// Kept as a raw JArray, so the ABI is passed on without being mapped to typed members.
			/// </summary>
			public Newtonsoft.Json.Linq.JArray abi { get; set; }
			public CompilationEvm evm { get; set; }
		}

		// post compile info
		public class CompilationEvm
		{

			public CompilationBytecode bytecode { get; set; }
		}

		// post compile info
		public class CompilationBytecode
		{
			public string @object { get; set; }
		}

		// post compile info
		public class CompilationResponseData
		{
			public System.Collections.Generic.IList<CompilationError> errors { get; set; }
			/// <summary>
			/// Two-level dictionary: an outer key maps to a set of named contracts, each with its
			/// ABI and bytecode.
			/// </summary>
			public System.Collections.Generic.IDictionary<string, System.Collections.Generic.IDictionary<string, CompilationContract>> contracts { get; set; }
		}

		// post compile info
		public class CompilationResponse
		{
			public string error { get; set; }
			public CompilationResponseData data { get; set; }
		}

		/// <summary>
		/// Ignores contract and always reports success after yielding once, so callers continue as
		/// if signed in.
		/// </summary>
		public async Task<bool> EnsureSignIn(string contract)
		{
			await Task.Yield();

			return true;
		}


		/// <summary>
		/// Waits 500 ms before closing modals, then calls the script's CloseAllModals.
		/// </summary>
		private async Task CloseAllModalsDelayed()
		{
			// give feedback myself
			await Task.Delay(500);
			await JsRunTime.InvokeVoidAsync("MyLib.CloseAllModals");
		}

		public class GetSignInStateResponse
		{
			public bool signedIn { get; set; }
			public bool accountExists { get; set; }
			public bool fullAccess { get; set; }
			public string systemError { get; set; }
			public string accountName { get; set; }
			public string signedInAccount { get; set; }
		}
	}
}
