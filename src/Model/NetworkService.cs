/*
 * Builds all networks once, in the constructor: each entry of the embedded networks.json is
 * patched with the configuration section named after it, then deserialized and stored by name.
 * Override walks that section recursively, creating missing objects and padding arrays, so
 * settings can add values as well as replace them.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace Welrodex.Model.Services;

/// <summary>
/// One network per chain and kind, read from networks.json inside this library; configuration
/// "Networks:&lt;Name&gt;:&lt;Property&gt;" (nested and array index keys too) overrides any value.
/// </summary>
public class NetworkService
{
    /// <summary>
    /// Overrides always arrive as JSON strings, so numbers must be readable from strings: a
    /// Decimals override of "18" still becomes the int 18.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly Dictionary<string, Network> _networks = new();

    public NetworkService(IConfiguration configuration)
    {
        using var stream = typeof(NetworkService).Assembly.GetManifestResourceStream("Welrodex.Model.networks.json")!;
        var networks = JsonNode.Parse(stream, new JsonNodeOptions { PropertyNameCaseInsensitive = true })!.AsArray();
        foreach (var node in networks)
        {
            var name = (string)node!["name"]!;
            Override(node, configuration.GetSection("Networks:" + name));
            // A later entry with the same name replaces an earlier one.
            _networks[name] = node.Deserialize<Network>(Options)!;
        }
    }

    private static void Override(JsonNode node, IConfigurationSection section)
    {
        foreach (var child in section.GetChildren())
        {
            // A section with children has a null Value, so null here means recurse into an object
            // rather than assign.
            JsonNode? value = child.Value == null ? null : JsonValue.Create(child.Value);
            if (node is JsonArray array)
            {
                // Under an array every key must be an index such as RpcUrls:0; any other key
                // throws FormatException.
                var index = int.Parse(child.Key, CultureInfo.InvariantCulture);
                // Setting index 3 of a two-element array adds two nulls, writes slot 3 and leaves
                // slot 2 null.
                while (array.Count <= index)
                {
                    array.Add(null);
                }
                if (value == null)
                {
                    Override(array[index] ??= new JsonObject(), child);
                }
                else
                {
                    array[index] = value;
                }
            }
            else if (value == null)
            {
                Override(node[child.Key] ??= new JsonObject(), child);
            }
            else
            {
                node[child.Key] = value;
            }
        }
    }

    /// <summary>The network of that name, such as "PolygonTestnet"; KeyNotFoundException when none.</summary>
    public Network GetNetwork(string name)
    {
        return _networks[name];
    }

    /// <summary>The network of a chain id given in decimal or 0x-hex; null when none.</summary>
    public Network? GetNetworkById(string? chainId)
    {
        if (string.IsNullOrWhiteSpace(chainId))
        {
            return null;
        }
        if (chainId.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(chainId[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id))
        {
            // Hex is turned into decimal to match ChainId: "0x89" becomes "137"; text that fails
            // to parse is compared as given.
            chainId = id.ToString(CultureInfo.InvariantCulture);
        }
        // Exact string match, so padded or zero-led ids find nothing.
        return _networks.Values.FirstOrDefault(x => x.ChainId == chainId);
    }
}
