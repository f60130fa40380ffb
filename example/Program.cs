/*
 * Starts the example Blazor WebAssembly app: mounts App on the #app element and HeadOutlet after
 * head, registers the services the library's components inject, then builds and runs the host.
 */
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Welrodex.Example;
using Welrodex.Lib.Services;
using Welrodex.Model.Services;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

// What the library's components inject.
builder.Services.AddBlazoredLocalStorage();
builder.Services.AddScoped(sp => new HttpClient { BaseAddress = new Uri(builder.HostEnvironment.BaseAddress) });
// Needs the ServiceEndpoint setting: without it new Uri receives null and throws as a WebAPI
// client is created.
builder.Services.AddHttpClient("WebAPI", client => client.BaseAddress = new Uri(builder.Configuration["ServiceEndpoint"]!));
builder.Services.AddSingleton<NetworkService>();
builder.Services.AddSingleton<WalletUpdateHandler>();
builder.Services.AddScoped<LoginProviderStandIn>();
// Both registrations yield one LoginProviderStandIn per scope, so ILoginProvider users and users
// of the class share its state.
builder.Services.AddScoped<ILoginProvider>(sp => sp.GetRequiredService<LoginProviderStandIn>());
builder.Services.AddOidcAuthentication(options => builder.Configuration.Bind("Auth0", options.ProviderOptions));
builder.Services.AddScoped<UploadClient>();

await builder.Build().RunAsync();
