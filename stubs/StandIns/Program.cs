// Stand-ins and replacements for the outside services that the library reaches, on http://localhost:5090:
// - /near/rpc: a small working replacement of the NEAR RPC (JSON-RPC query view_account and view_access_key),
//   accounts and access keys held in memory, seeded from stubs/near-accounts.json;
// - /near/wallet/: a plain stand-in of the NEAR wallet: create an account, log in (adds the page's public key);
// - /auth0/: a plain stand-in of the Auth0 sign-in service: discovery document, authorize page, logout redirect;
// - /upload: a working replacement of the upload service: keeps the file, answers its CID (CIDv1, raw, sha2-256);
// - /metamask.js: serves stubs/metamask.js, the MetaMask stand-in.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.WithOrigins(builder.Configuration["AllowedOrigin"]!).AllowAnyHeader().AllowAnyMethod()));
var app = builder.Build();
app.UseCors();
var root = app.Environment.ContentRootPath;

// NEAR accounts: account id -> (amount, public key -> permission)
var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(root, app.Configuration["NearAccounts"]!)))!.AsObject();
var accounts = new ConcurrentDictionary<string, Account>(seed.Select(x => KeyValuePair.Create(x.Key, new Account(
    (string)x.Value!["amount"]!,
    new ConcurrentDictionary<string, JsonNode>(x.Value!["keys"]!.AsObject().Select(k => KeyValuePair.Create(k.Key, k.Value!.DeepClone())))))));

app.MapPost("/near/rpc", async (HttpRequest request) =>
{
    var call = await JsonNode.ParseAsync(request.Body);
    var id = call?["id"]?.DeepClone();
    var query = call?["params"];
    IResult Error(string name, string message) => Results.Json(new JsonObject
    {
        ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(),
        ["error"] = new JsonObject { ["name"] = "HANDLER_ERROR", ["cause"] = new JsonObject { ["name"] = name }, ["code"] = -32000, ["message"] = "Server error", ["data"] = message }
    });
    IResult Result(JsonObject result) => Results.Json(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = result });

    // The real NEAR RPC also serves methods such as block, status and tx; only query is answered
    // here, all else with METHOD_NOT_FOUND.
    if ((string?)call?["method"] != "query")
    {
        return Error("METHOD_NOT_FOUND", "Only the method query is served here");
    }
    var accountId = (string?)query?["account_id"] ?? string.Empty;
    if (!accounts.TryGetValue(accountId, out var account))
    {
        return Error("UNKNOWN_ACCOUNT", $"account {accountId} does not exist while viewing");
    }
    switch ((string?)query?["request_type"])
    {
        case "view_account":
            // The real view_account result also carries code_hash, block_height and block_hash,
            // and its storage_usage is measured; here it is computed from the key count.
            return Result(new JsonObject { ["amount"] = account.Amount, ["locked"] = "0", ["storage_usage"] = 182 + 82 * account.Keys.Count });
        case "view_access_key":
            var publicKey = (string?)query?["public_key"] ?? string.Empty;
            // The real view_access_key returns the key's current nonce and block fields; this one
            // always answers nonce 0 and no block fields.
            return account.Keys.TryGetValue(publicKey, out var permission)
                ? Result(new JsonObject { ["nonce"] = 0, ["permission"] = permission.DeepClone() })
                : Error("UNKNOWN_ACCESS_KEY", $"access key {publicKey} does not exist while viewing");
        default:
            return Error("UNSUPPORTED_REQUEST", "Only view_account and view_access_key are served here");
    }
});

IResult Page(string title, string body) => Results.Content(
    $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>", "text/html");
string Encode(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
string AccountName(string? name) => (name ?? string.Empty).Trim().ToLowerInvariant() is var n && n.EndsWith(".testnet") ? n : n + ".testnet";

const string CreateForm = "<form method=\"post\"><label>Account name <input name=\"account\"></label> <button>Create account</button></form>";
app.MapGet("/near/wallet/", () => Page("NEAR wallet stand-in", CreateForm));
app.MapPost("/near/wallet/", (HttpRequest request) =>
{
    var name = AccountName(request.Form["account"]);
    var created = name.Length > ".testnet".Length
        && accounts.TryAdd(name, new Account("0", new ConcurrentDictionary<string, JsonNode>()));
    return Page("NEAR wallet stand-in", (created ? $"<p>Account <b>{Encode(name)}</b> created.</p>" : $"<p>Account <b>{Encode(name)}</b> can't be created.</p>") + CreateForm);
});

string LoginForm(HttpRequest request, string message)
{
    var hidden = string.Concat(new[] { "success_url", "failure_url", "public_key", "contract_id" }
        .Select(x => $"<input type=\"hidden\" name=\"{x}\" value=\"{Encode(request.Query[x].Concat(request.HasFormContentType ? request.Form[x] : default).FirstOrDefault())}\">"));
    return $"<p>{message}</p><form method=\"post\">{hidden}<label>Account <input name=\"account\"></label> "
        + "<button name=\"answer\" value=\"allow\">Allow</button> <button name=\"answer\" value=\"deny\">Deny</button></form>";
}

app.MapGet("/near/wallet/login/", (HttpRequest request) => Page("Log in with NEAR",
    LoginForm(request, string.IsNullOrEmpty(request.Query["contract_id"])
        ? "The page asks for full access to your account."
        : $"The page asks to call the contract <b>{Encode(request.Query["contract_id"])}</b>.")));
app.MapPost("/near/wallet/login/", (HttpRequest request) =>
{
    var form = request.Form;
    if (form["answer"] != "allow")
    {
        return Results.Redirect(form["failure_url"]!);
    }
    var name = AccountName(form["account"]);
    if (!accounts.TryGetValue(name, out var account))
    {
        return Page("Log in with NEAR", LoginForm(request, $"Account <b>{Encode(name)}</b> does not exist."));
    }
    var contract = (string?)form["contract_id"];
    account.Keys[form["public_key"]!] = string.IsNullOrEmpty(contract)
        ? JsonValue.Create("FullAccess")
        : new JsonObject { ["FunctionCall"] = new JsonObject { ["allowance"] = "250000000000000000000000", ["receiver_id"] = contract, ["method_names"] = new JsonArray() } };
    var back = new UriBuilder(form["success_url"]!);
    back.Query = string.Join("&", new[] { back.Query.TrimStart('?') }.Where(x => x.Length > 0).Concat(new[]
    {
        "account_id=" + Uri.EscapeDataString(name), "public_key=" + Uri.EscapeDataString(form["public_key"]!),
        "all_keys=" + Uri.EscapeDataString(string.Join(",", account.Keys.Keys))
    }));
    return Results.Redirect(back.Uri.ToString());
});

string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}/auth0";
app.MapGet("/auth0/.well-known/openid-configuration", (HttpRequest request) => Results.Json(new Dictionary<string, object>
{
    ["issuer"] = Issuer(request) + "/", ["authorization_endpoint"] = Issuer(request) + "/authorize",
    ["token_endpoint"] = Issuer(request) + "/oauth/token", ["end_session_endpoint"] = Issuer(request) + "/v2/logout",
    ["jwks_uri"] = Issuer(request) + "/.well-known/jwks.json", ["response_types_supported"] = new[] { "code" },
    ["subject_types_supported"] = new[] { "public" }, ["id_token_signing_alg_values_supported"] = new[] { "RS256" }
}));
// Real Auth0 publishes its signing keys here; this empty set verifies no token, and the advertised
// token endpoint is not served at all.
app.MapGet("/auth0/.well-known/jwks.json", () => Results.Json(new { keys = Array.Empty<object>() }));
// Real Auth0 shows a login page and redirects back with a code; this page only names the client
// and never redirects.
app.MapGet("/auth0/authorize", (HttpRequest request) => Page("Sign-in service stand-in",
    $"<p>The client <b>{Encode(request.Query["client_id"])}</b> asks to sign in. This stand-in signs nobody in.</p>"));
// Real Auth0 also requires returnTo to be among the application's allowed logout URLs; here any
// non-empty returnTo is followed for the configured client.
app.MapGet("/auth0/v2/logout", (string? client_id, string? returnTo) =>
    client_id == app.Configuration["Auth0:ClientId"] && !string.IsNullOrEmpty(returnTo)
        ? Results.Redirect(returnTo)
        : Results.BadRequest("Unknown client_id"));

var uploads = new ConcurrentDictionary<string, byte[]>();
app.MapPost("/upload", async (HttpRequest request) =>
{
    var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
    if (file == null)
    {
        return Results.BadRequest(new { message = "No file in the form field 'file'" });
    }
    using var content = new MemoryStream();
    await file.CopyToAsync(content);
    var cid = Cid(content.ToArray());
    uploads[cid] = content.ToArray();
    return Results.Json(new { cid, name = file.FileName });
}).DisableAntiforgery();

app.MapGet("/metamask.js", () => Results.File(Path.GetFullPath(Path.Combine(root, app.Configuration["MetaMask"]!)), "text/javascript"));

app.Run();

// CIDv1 of raw bytes with a sha2-256 multihash, in base32 (multibase prefix 'b').
static string Cid(byte[] content)
{
    var bytes = new byte[] { 0x01, 0x55, 0x12, 0x20 }.Concat(SHA256.HashData(content)).ToArray();
    var text = new System.Text.StringBuilder("b");
    for (int bit = 0; bit < bytes.Length * 8; bit += 5)
    {
        int value = 0;
        for (int i = 0; i < 5; i++)
        {
            var at = bit + i;
            value = value << 1 | (at < bytes.Length * 8 ? bytes[at / 8] >> (7 - at % 8) & 1 : 0);
        }
        text.Append("abcdefghijklmnopqrstuvwxyz234567"[value]);
    }
    return text.ToString();
}

record Account(string Amount, ConcurrentDictionary<string, JsonNode> Keys);
