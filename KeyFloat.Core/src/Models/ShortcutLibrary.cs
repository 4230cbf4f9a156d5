/*
 * Defines the root of the shortcut JSON: a list of software packs.
 */
using System.Text.Json.Serialization;

namespace KeyFloat.Core.Models;

public sealed class ShortcutLibrary
{
    [JsonPropertyName("software")]
    public List<SoftwarePack> Software { get; init; } = [];
}
