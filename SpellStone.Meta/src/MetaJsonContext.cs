using System.Text.Json;
using System.Text.Json.Serialization;

namespace SpellStone.Meta;

/// <summary>
/// JSON for the save slots and the settings file. camelCase, because SaveSlots reads a save's
/// "version" by name before it deserializes; enums by name, so a save stays readable.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(Profile))]
[JsonSerializable(typeof(Settings))]
public partial class MetaJsonContext : JsonSerializerContext { }
