namespace SpellStone.Sim.Data;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(List<EnemyDef>))]
[JsonSerializable(typeof(List<TowerDef>))]
[JsonSerializable(typeof(List<HeroDef>))]
[JsonSerializable(typeof(List<PowerupDef>))]
[JsonSerializable(typeof(List<ConsumableDef>))]
[JsonSerializable(typeof(List<UpgradeLineDef>))]
[JsonSerializable(typeof(List<DifficultyDef>))]
[JsonSerializable(typeof(LevelDef))]
[JsonSerializable(typeof(WorldMapDef))]
[JsonSerializable(typeof(Dictionary<string, MissionTuneDef>))]
[JsonSerializable(typeof(Dictionary<string, Dictionary<string, string[]>>))]
public partial class SimJsonContext : JsonSerializerContext { }
