/*
 * Maps /authentication/{action} onto RemoteAuthenticatorView and passes the action through. It
 * replaces the view's log-out content, so that signing out sends the browser to the identity
 * provider's logout endpoint, which is built from configuration values.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.Configuration;

namespace Welrodex.Lib.Pages
{
	[Route("/authentication/{action}")]
	public class Authentiation : ComponentBase
	{
		[Parameter] public string Action { get; set; }
		[Inject] private IConfiguration Configuration { get; set; }
		[Inject] private NavigationManager Navigation { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<RemoteAuthenticatorView>(0);
			builder.AddAttribute(1, "Action", Action);
			builder.AddAttribute(2, "LogOut", (RenderFragment)(logOutBuilder =>
			{
				// The fragment runs when the view renders its log-out state, so reaching that
				// state navigates away at once.
				var authority = Configuration["Auth0:Authority"];
				var clientId = Configuration["Auth0:ClientId"];
				var returnUrl = Configuration["ReturnUrl"];
				Navigation.NavigateTo($"{authority}/v2/logout?client_id={clientId}&returnTo={returnUrl}", false, false);
			}));
			builder.CloseComponent();
		}
	}
}
