/*
 * Renders a blockchain dropdown and, below it, one wallet component per supported chain, all bound
 * to the same Deployment metadata and one shared visibility object. Picking an option parses the
 * chosen enum name into Deployment.SelectedChain. The component then looks up the captured wallet
 * reference for that chain and passes it to the parent through StateChanged. Once the wallet
 * components have rendered, their own StateChanged events are wired to the same lookup, so their
 * changes also reach the parent. Visibility set by the parent or by a wallet flows through the
 * shared object and toggles the wallet section's CSS class.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Welrodex.Lib.Services;
using Welrodex.Lib.Shared.Blockchain;
using Welrodex.Model;
using Welrodex.Model.Helpers;
using Welrodex.Model.Services;
namespace Welrodex.Lib.Shared.Blockchain;

public class BlockchainSelector : ComponentBase, IWalletVisible
{
	[Parameter]
	public BlockchainKind Kind { get; set; }

	[Parameter]
	public EventCallback<IWallet> StateChanged { get; set; }

	[Parameter]
	public AccountMetadata Deployment { get; set; }

	/// <summary>
	/// Reads and writes the shared visibility object that every wallet component also receives, so
	/// the parent and the wallets see one value. Assigning the current value again does nothing.
	/// </summary>
	[Parameter]
	public bool WalletVisible
	{
		get
		{
			return walletVisibleObj.WalletVisible;
		}
		set
		{
			if (walletVisibleObj.WalletVisible == value)
			{
				return;
			}
			walletVisibleObj.WalletVisible = value;
			WalletVisibleChanged?.Invoke(walletVisibleObj.WalletVisible);
		}
	}

	/// <summary>
	/// Filled by reference capture during rendering; they stay null until a render with a non-null
	/// Deployment has run.
	/// </summary>
	public Near NearComponent { get; set; }
	public Polygon PolygonComponent { get; set; }
	public Evmos EvmosComponent { get; set; }
	public Base BaseComponent { get; set; }
	public Bttc BttcComponent { get; set; }
	public Binance BinanceComponent { get; set; }
	public Taraxa TaraxaComponent { get; set; }
	public Redbelly RedbellyComponent { get; set; }
	public Aurora AuroraComponent { get; set; }
	public Avalanche AvalancheComponent { get; set; }
	public Scroll ScrollComponent { get; set; }
	public Ethereum EthereumComponent { get; set; }

	public event Action<bool> WalletVisibleChanged;

	[Inject]
	private NetworkService NetworkService { get; set; }

	/// <summary>
	/// Limits only the dropdown's options and defaults to every Model.Blockchain value; wallet
	/// components are rendered for all twelve chains regardless.
	/// </summary>
	[Parameter]
	public Model.Blockchain[] AvailableChains { get; set; } = Enum.GetValues<Model.Blockchain>().ToArray();

	[Parameter]
	public bool SelectorVisible { get; set; } = true;

	/// <summary>
	/// Single instance handed to every wallet component as WalletVisible; it starts visible.
	/// </summary>
	private BlockchainSelectorVisible walletVisibleObj = new BlockchainSelectorVisible();

	/// <summary>
	/// Lets OnAfterRenderAsync attach the wallet handlers once rather than on every render.
	/// </summary>
	private bool walletsSubscribed;

	/// <summary>
	/// Requires Deployment to be non-null. Choosing the already selected chain returns early, so
	/// the parent is not notified again.
	/// </summary>
	public void UpdateBlockchain(Model.Blockchain blockchain)
	{
		if (Deployment.SelectedChain == blockchain)
		{
			return;
		}
		Deployment.SelectedChain = blockchain;
		OnStateChange();
	}

	public void UpdateConfiguration(Model.Blockchain blockchain)
	{
		if (Deployment.SelectedChain == blockchain)
		{
			return;
		}
		Deployment.SelectedChain = blockchain;
		OnStateChange();
	}

	protected override void OnInitialized()
	{
		base.OnInitialized();
		// Forwards visibility changes made through the shared object, for example by a wallet, to
		// this component's WalletVisibleChanged subscribers.
		walletVisibleObj.WalletVisibleChanged += b => WalletVisibleChanged?.Invoke(b);
	}

	/// <summary>
	/// Returns null when Deployment is null, when the chain has no case here, or when the matching
	/// reference has not been captured yet.
	/// </summary>
	private IWallet GetActiveBlockchain()
	{
		return Deployment?.SelectedChain switch
		{
			Model.Blockchain.Near => NearComponent,
			Model.Blockchain.Polygon => PolygonComponent,
			Model.Blockchain.Aurora => AuroraComponent,
			Model.Blockchain.Avalanche => AvalancheComponent,
			Model.Blockchain.Scroll => ScrollComponent,
			Model.Blockchain.Evmos => EvmosComponent,
			Model.Blockchain.Base => BaseComponent,
			Model.Blockchain.Bttc => BttcComponent,
			Model.Blockchain.Ethereum => EthereumComponent,
			Model.Blockchain.Binance => BinanceComponent,
			Model.Blockchain.Taraxa => TaraxaComponent,
			Model.Blockchain.Redbelly => RedbellyComponent,
			_ => null
		};
	}

	protected override Task OnAfterRenderAsync(bool firstRender)
	{
		// A set NearComponent shows the wallets were rendered. BuildRenderTree creates all twelve
		// together, so the other references are set as well. Without the flag each later render
		// would add another handler, and the parent would receive duplicate notifications.
		if (!walletsSubscribed && NearComponent != null)
		{
			walletsSubscribed = true;
			NearComponent.StateChanged += OnStateChange;
			PolygonComponent.StateChanged += OnStateChange;
			AuroraComponent.StateChanged += OnStateChange;
			TaraxaComponent.StateChanged += OnStateChange;
			RedbellyComponent.StateChanged += OnStateChange;
			AvalancheComponent.StateChanged += OnStateChange;
			ScrollComponent.StateChanged += OnStateChange;
			EthereumComponent.StateChanged += OnStateChange;
			BinanceComponent.StateChanged += OnStateChange;
			EvmosComponent.StateChanged += OnStateChange;
			BaseComponent.StateChanged += OnStateChange;
			BttcComponent.StateChanged += OnStateChange;
		}
		return base.OnAfterRenderAsync(firstRender);
	}

	/// <summary>
	/// Shared by dropdown changes and every wallet's StateChanged. A change in an unselected wallet
	/// still reports the selected wallet.
	/// </summary>
	private void OnStateChange()
	{
		var wallet = GetActiveBlockchain();
		// Before the wallets are captured, or for an unmapped chain, nothing is sent.
		if (wallet == null)
		{
			return;
		}
		StateChanged.InvokeAsync(wallet);
	}

	private void UpdateBlockchain(ChangeEventArgs obj)
	{
		// Option values are enum names, so choosing Polygon yields "Polygon", which parses to
		// Model.Blockchain.Polygon. A null value falls back to the default member's name. A string
		// that is not a member name makes Enum.Parse throw.
		var value = obj.Value?.ToString() ?? default(Model.Blockchain).ToString();
		UpdateBlockchain(Enum.Parse<Model.Blockchain>(value));
	}

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
    // With no Deployment nothing renders, so no references are captured and the subscriptions stay
    // deferred.
    if (this.Deployment == null)
        {
        return;
        }
        // Hiding the selector removes only the dropdown; the wallet section is still rendered.
        if (this.SelectorVisible)
        {
        // The integer first arguments are Blazor sequence numbers used for diffing. Each source
        // position keeps its own fixed value, so new elements need unused numbers.
        __builder.OpenElement(0, "section");

        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "row");
        __builder.AddMarkupContent(3, "<div class=\"col col-12\"><h2>Choose blockchain</h2></div>\r\n\t\t\t");

        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "col col-12");

        __builder.OpenElement(6, "select");
        __builder.AddAttribute(7, "name", "blockchain");
        // Changes come back through the onchange handler below rather than through two-way
        // binding.
        __builder.AddAttribute(8, "value", this.Deployment?.SelectedChain);
        __builder.AddAttribute(9, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, UpdateBlockchain));
            // Numbers 10 to 12 repeat for each option because every iteration comes from one
            // source position.
            foreach (var blockchain in this.AvailableChains)
            {
        __builder.OpenElement(10, "option");
        __builder.AddAttribute(11, "value", blockchain);
        __builder.AddContent(12, EnumExtensions.GetEnumDescription(blockchain));
        __builder.CloseElement();
            }
        // Closes the select, the column div, the row div and the section.
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        }
        __builder.OpenElement(13, "section");
        // Every wallet component is always rendered. The shared value only adds the invisible
        // class, so hidden wallets keep their state.
        __builder.AddAttribute(14, "class", walletVisibleObj?.WalletVisible??false ? "" : "invisible");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "row");
        // Every wallet gets the same Kind, the shared visibility object and Deployment as its
        // Wallet. The capture callback stores the instance for GetActiveBlockchain and the
        // subscriptions.
        __builder.OpenComponent<Near>(17);
        __builder.AddAttribute(18, "Kind", Kind);
        __builder.AddAttribute(19, "WalletVisible", walletVisibleObj);
        __builder.AddAttribute(20, "Wallet", Deployment);
        __builder.AddComponentReferenceCapture(21, (__value) => {
                NearComponent = (Near)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(22, "\r\n\r\n\t\t");
        __builder.OpenComponent<Polygon>(23);
        __builder.AddAttribute(24, "Kind", Kind);
        __builder.AddAttribute(25, "WalletVisible", walletVisibleObj);
        __builder.AddAttribute(26, "Wallet", Deployment);
        __builder.AddComponentReferenceCapture(27, (__value) => {
                PolygonComponent = (Polygon)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(28, "\r\n\t\t\r\n\t\t");
        __builder.OpenComponent<Aurora>(29);
        __builder.AddAttribute(30, "Kind", Kind);
        __builder.AddAttribute(31, "WalletVisible", walletVisibleObj);
        __builder.AddAttribute(32, "Wallet", Deployment);
        __builder.AddComponentReferenceCapture(33, (__value) => {
                AuroraComponent = (Aurora)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(34, "\r\n\r\n\t\t");
        __builder.OpenComponent<Taraxa>(35);
        __builder.AddAttribute(36, "Kind", Kind);
        __builder.AddAttribute(37, "WalletVisible", walletVisibleObj);
        __builder.AddAttribute(38, "Wallet", Deployment);
        __builder.AddComponentReferenceCapture(39, (__value) => {
                TaraxaComponent = (Taraxa)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(40, "\r\n\t\t");
        __builder.OpenComponent<Redbelly>(41);
        __builder.AddAttribute(42, "Kind", Kind);
        __builder.AddAttribute(43, "WalletVisible", walletVisibleObj);
        __builder.AddAttribute(44, "Wallet", Deployment);
        __builder.AddComponentReferenceCapture(45, (__value) => {
                RedbellyComponent = (Redbelly)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(46, "\r\n\r\n\t\t");
        __builder.OpenComponent<Scroll>(47);
        __builder.AddAttribute(48, "Kind", Kind);
        __builder.AddAttribute(49, "WalletVisible", walletVisibleObj);
        __builder.AddAttribute(50, "Wallet", Deployment);
        __builder.AddComponentReferenceCapture(51, (__value) => {
                ScrollComponent = (Scroll)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(52, "\r\n\r\n\t\t");
        __builder.OpenComponent<Avalanche>(53);
        __builder.AddAttribute(54, "Kind", Kind);
        __builder.AddAttribute(55, "WalletVisible", walletVisibleObj);
        __builder.AddAttribute(56, "Wallet", Deployment);
        __builder.AddComponentReferenceCapture(57, (__value) => {
                AvalancheComponent = (Avalanche)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(58, "\r\n\r\n\t\t");
        __builder.OpenComponent<Ethereum>(59);
        __builder.AddAttribute(60, "Kind", Kind);
        __builder.AddAttribute(61, "WalletVisible", walletVisibleObj);
        __builder.AddAttribute(62, "Wallet", Deployment);
        __builder.AddComponentReferenceCapture(63, (__value) => {
                EthereumComponent = (Ethereum)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(64, "\r\n\r\n\t\t");
        __builder.OpenComponent<Evmos>(65);
        __builder.AddAttribute(66, "Kind", Kind);
        __builder.AddAttribute(67, "WalletVisible", walletVisibleObj);
        __builder.AddAttribute(68, "Wallet", Deployment);
        __builder.AddComponentReferenceCapture(69, (__value) => {
                EvmosComponent = (Evmos)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(70, "\r\n\t\t");
        __builder.OpenComponent<Base>(71);
        __builder.AddAttribute(72, "Kind", Kind);
        __builder.AddAttribute(73, "WalletVisible", walletVisibleObj);
        __builder.AddAttribute(74, "Wallet", Deployment);
        __builder.AddComponentReferenceCapture(75, (__value) => {
                BaseComponent = (Base)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(76, "\r\n\t\t");
        __builder.OpenComponent<Bttc>(77);
        __builder.AddAttribute(78, "Kind", Kind);
        __builder.AddAttribute(79, "WalletVisible", walletVisibleObj);
        __builder.AddAttribute(80, "Wallet", Deployment);
        __builder.AddComponentReferenceCapture(81, (__value) => {
                BttcComponent = (Bttc)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(82, "\r\n\r\n\t\t");
        __builder.OpenComponent<Binance>(83);
        __builder.AddAttribute(84, "Kind", Kind);
        __builder.AddAttribute(85, "WalletVisible", walletVisibleObj);
        __builder.AddAttribute(86, "Wallet", Deployment);
        __builder.AddComponentReferenceCapture(87, (__value) => {
                BinanceComponent = (Binance)__value;
        }
        );
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }

	/// <summary>
	/// Holds the visibility value shared with the wallet components and raises WalletVisibleChanged
	/// only when the value changes.
	/// </summary>
	private class BlockchainSelectorVisible : IWalletVisible
	{
		private bool _walletVisible = true;

		public bool WalletVisible
		{
			get
			{
				return _walletVisible;
			}
			set
			{
				if (_walletVisible == value)
				{
					return;
				}
				_walletVisible = value;
				WalletVisibleChanged?.Invoke(_walletVisible);
			}
		}

		public event Action<bool> WalletVisibleChanged;
	}
}
