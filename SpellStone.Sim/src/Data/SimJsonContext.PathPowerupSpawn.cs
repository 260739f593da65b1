/*
 * Supplies System.Text.Json metadata and direct write routines for the mission tuning, path,
 * powerup and spawn data records, as one part of a partial serializer context. Each Create_ method
 * first defers to a converter registered at runtime in the options. Otherwise it builds object
 * metadata that pairs a constructor-argument creator with lazily built property descriptors and a
 * serialize handler. On deserialization, the identity strings are set through the creator's
 * argument array and the other members through property setters. Serialization writes members
 * straight to a Utf8JsonWriter in a fixed order, and the public type-info properties cache the
 * metadata the options return so later calls reuse it.
 */
namespace SpellStone.Sim.Data
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Globalization;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::System.Text.Json.Nodes;
    using global::System.Diagnostics.CodeAnalysis;

    public partial class SimJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a tuning record as one JSON object with nine members in a fixed order: the two
        /// disabled-tower strings, the two scalar numbers, four difficulty-keyed dictionaries, then
        /// the bounty. Scalars go straight to the writer. Each dictionary is handed to
        /// JsonSerializer with this context's dictionary type info, so key formatting and null
        /// handling for those tables come from that metadata and not from this method.
        /// </summary>
        private void MissionTuneDefSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SpellStone.Sim.Data.MissionTuneDef? value)
        {
            // A null record becomes the JSON null literal, and no object is opened for it.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_heroicDisabledTower, value.HeroicDisabledTower);
            writer.WriteString(PropName_onslaughtDisabledTower, value.OnslaughtDisabledTower);
            writer.WriteNumber(PropName_heroic, value.Heroic);
            writer.WriteNumber(PropName_onslaught, value.Onslaught);
            writer.WritePropertyName(PropName_heroicHp);
            // HeroicHp and OnslaughtHp share the float-valued dictionary metadata, while the gold
            // tables below use the Int32 variant. Because Serialize is generic over the value
            // type, pairing a table with the wrong metadata would not compile rather than
            // mis-write.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.HeroicHp, DictionaryDifficultySingle);
            writer.WritePropertyName(PropName_onslaughtHp);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.OnslaughtHp, DictionaryDifficultySingle);
            writer.WritePropertyName(PropName_heroicGold);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.HeroicGold, DictionaryDifficultyInt32);
            writer.WritePropertyName(PropName_onslaughtGold);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.OnslaughtGold, DictionaryDifficultyInt32);
            writer.WriteNumber(PropName_bounty, value.Bounty);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Builds the metadata the serializer uses for PathDef under the given options. If the
        /// options carry a converter for PathDef added at runtime, the type info built around that
        /// converter is kept and the object metadata below is skipped. Only the resolver assignment
        /// at the end applies in both cases.
        /// </summary>
        private JsonTypeInfo<global::SpellStone.Sim.Data.PathDef> Create_PathDef(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SpellStone.Sim.Data.PathDef>(options, out JsonTypeInfo<global::SpellStone.Sim.Data.PathDef> jsonTypeInfo))
            {
                // The property array comes from a lambda, so PathDefPropInit runs only when the
                // serializer first needs property metadata, and it uses the same options passed in
                // here.
                var objectInfo = JsonMetadataServices.CreateObjectInfo<global::SpellStone.Sim.Data.PathDef>(options, new JsonObjectInfoValues<global::SpellStone.Sim.Data.PathDef>
                {
                    // With ObjectCreator left null there is no parameterless path. Every
                    // deserialized PathDef is therefore built by the creator below, which receives
                    // the buffered constructor arguments in the order PathDefCtorParamInit
                    // declares.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SpellStone.Sim.Data.PathDef
                    {
                        // args[0] holds the value read for the Id parameter at Position 0. For
                        // input {"Id":"p1","Flying":true}, the creator runs with args[0] = "p1",
                        // and Flying is then applied through its property setter on the new
                        // object.
                        Id = (string)args[0],
                    },
                    PropertyMetadataInitializer = _ => PathDefPropInit(options),
                    ConstructorParameterMetadataInitializer = PathDefCtorParamInit,
                    SerializeHandler = PathDefSerializeHandler,
                });
                // A null NumberHandling leaves number reading and writing to whatever the options
                // specify, with no type-level override.
                objectInfo.NumberHandling = null;
                jsonTypeInfo = objectInfo;
            }

            // Stamping this context as the originating resolver ties the returned type info to it,
            // whether it came from a runtime converter or from the metadata built above.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the three members PathDef exposes to JSON. Getters and setters are static
        /// lambdas that cast the boxed object back to PathDef. The array length must equal the
        /// number of slots filled. Each entry's JSON name derives from PropertyName, because
        /// JsonPropertyName is null, so any naming policy in the options applies to it.
        /// </summary>
        private static JsonPropertyInfo[] PathDefPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PathDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PathDef)obj).Id,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PathDef)obj).Id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marking Id as required makes deserialization throw a JsonException when the input
            // object has no Id member. Every PathDef read from JSON therefore gets Id through the
            // creator argument.
            properties[0].IsRequired = true;

            // Points is a list of float arrays. Its converter is resolved from the options because
            // Converter is null here.
            var info1 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.Single[]>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PathDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PathDef)obj).Points,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PathDef)obj).Points = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Points",
                JsonPropertyName = null
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Flying is not required, so input without it simply never calls this setter.
            var info2 = new JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PathDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PathDef)obj).Flying,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PathDef)obj).Flying = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Flying",
                JsonPropertyName = null
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        /// <summary>
        /// Returns the PathDef metadata for this context's options. It fetches the metadata once
        /// through Options.GetTypeInfo and keeps it in _PathDef for later calls. The cast holds
        /// because the options return the generic type info for the type requested.
        /// </summary>
        public JsonTypeInfo<global::SpellStone.Sim.Data.PathDef> PathDef => _PathDef ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.PathDef>)Options.GetTypeInfo(typeof(global::SpellStone.Sim.Data.PathDef));

        /// <summary>
        /// Writes a PathDef as an object with Id, Points and Flying in that order, straight to the
        /// writer without walking the per-property metadata.
        /// </summary>
        private void PathDefSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SpellStone.Sim.Data.PathDef? value)
        {
            // A null PathDef is written as JSON null rather than an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WritePropertyName(PropName_points);
            // Points goes through the context's list-of-float-array handler directly, so its null
            // handling and element format come from that routine.
            ListSingleArraySerializeHandler(writer, value.Points);
            writer.WriteBoolean(PropName_flying, value.Flying);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Declares the single constructor argument that the creator in Create_PathDef reads.
        /// Position 0 must agree with args[0] there. Name must match the Id property so the Id
        /// member from JSON is routed into the argument buffer instead of to a setter.
        /// </summary>
        private static JsonParameterInfoValues[] PathDefCtorParamInit()
        {
            return new JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "Id",
                    ParameterType = typeof(global::System.String),
                    Position = 0,
                }
            };
        }

        /// <summary>
        /// Same scheme as Create_PathDef, applied to PowerupDef with two constructor arguments
        /// instead of one.
        /// </summary>
        private JsonTypeInfo<global::SpellStone.Sim.Data.PowerupDef> Create_PowerupDef(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SpellStone.Sim.Data.PowerupDef>(options, out JsonTypeInfo<global::SpellStone.Sim.Data.PowerupDef> jsonTypeInfo))
            {
                var objectInfo = JsonMetadataServices.CreateObjectInfo<global::SpellStone.Sim.Data.PowerupDef>(options, new JsonObjectInfoValues<global::SpellStone.Sim.Data.PowerupDef>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SpellStone.Sim.Data.PowerupDef
                    {
                        // Id and Name arrive as args[0] and args[1]. Member order in the JSON does
                        // not matter, because arguments are slotted by parameter Position. For
                        // example, {"Name":"Blast","Id":"b1"} still yields args = ["b1", "Blast"].
                        Id = (string)args[0],
                        Name = (string)args[1],
                    },
                    PropertyMetadataInitializer = _ => PowerupDefPropInit(options),
                    ConstructorParameterMetadataInitializer = PowerupDefCtorParamInit,
                    SerializeHandler = PowerupDefSerializeHandler,
                });
                // As with PathDef, number handling is left to the options.
                objectInfo.NumberHandling = null;
                jsonTypeInfo = objectInfo;
            }

            // Set on both paths, including when a runtime converter supplied the type info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes thirteen PowerupDef members: three strings, the upgrade line, one Int32 count
        /// and eight floats. Only Id and Name are required, matching the two constructor
        /// parameters. Every other member may be absent from the input, and its setter then is not
        /// called.
        /// </summary>
        private static JsonPropertyInfo[] PowerupDefPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[13];

            var info0 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).Id,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).Id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsRequired = true;

            var info1 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).Name,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Name is required alongside Id, so input lacking either member is rejected with a
            // JsonException instead of producing a PowerupDef.
            properties[1].IsRequired = true;

            var info2 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).Description,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).Description = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Description",
                JsonPropertyName = null
            };
            // Description is not flagged required, unlike the two members before it, even though
            // it is also a string.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<global::SpellStone.Sim.Data.UpgradeLine>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).Line,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).Line = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Line",
                JsonPropertyName = null
            };
            // Line holds an UpgradeLine value, and its converter comes from the options because
            // Converter is null.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<global::System.Single>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).Cooldown,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).Cooldown = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cooldown",
                JsonPropertyName = null
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<global::System.Single>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).Radius,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).Radius = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Radius",
                JsonPropertyName = null
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<global::System.Single>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).Damage,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).Damage = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Damage",
                JsonPropertyName = null
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).Count,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).Count = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Count",
                JsonPropertyName = null
            };
            // Count is the only integer member. Under default number handling, a fractional JSON
            // number such as 2.5 fails to read into it.
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new JsonPropertyInfoValues<global::System.Single>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).Duration,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).Duration = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Duration",
                JsonPropertyName = null
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            var info9 = new JsonPropertyInfoValues<global::System.Single>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).SoldierHp,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).SoldierHp = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SoldierHp",
                JsonPropertyName = null
            };
            // The Soldier values, like the other float members, are read as JSON numbers. Quoted
            // numbers are accepted only if the options' number handling allows them, because the
            // property-level NumberHandling is null.
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);

            var info10 = new JsonPropertyInfoValues<global::System.Single>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).SoldierDamage,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).SoldierDamage = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SoldierDamage",
                JsonPropertyName = null
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);

            var info11 = new JsonPropertyInfoValues<global::System.Single>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).SoldierInterval,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).SoldierInterval = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SoldierInterval",
                JsonPropertyName = null
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo(options, info11);

            var info12 = new JsonPropertyInfoValues<global::System.Single>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.PowerupDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.PowerupDef)obj).SoldierArmor,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.PowerupDef)obj).SoldierArmor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SoldierArmor",
                JsonPropertyName = null
            };
            properties[12] = JsonMetadataServices.CreatePropertyInfo(options, info12);

            return properties;
        }

        /// <summary>
        /// Cached PowerupDef metadata, filled on first access through the options in the same way
        /// as PathDef.
        /// </summary>
        public JsonTypeInfo<global::SpellStone.Sim.Data.PowerupDef> PowerupDef => _PowerupDef ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.PowerupDef>)Options.GetTypeInfo(typeof(global::SpellStone.Sim.Data.PowerupDef));

        /// <summary>
        /// Writes all thirteen PowerupDef members in the same order PowerupDefPropInit lists them.
        /// A null instance becomes JSON null.
        /// </summary>
        private void PowerupDefSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SpellStone.Sim.Data.PowerupDef? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_description, value.Description);
            writer.WritePropertyName(PropName_line);
            // The upgrade line is delegated to JsonSerializer with this context's UpgradeLine
            // metadata, so its JSON shape is defined by that type info.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Line, UpgradeLine);
            // Float members are written with Utf8JsonWriter.WriteNumber, which throws
            // ArgumentException for NaN or infinity. A non-finite cooldown or other float
            // therefore stops the write partway through the object.
            writer.WriteNumber(PropName_cooldown, value.Cooldown);
            writer.WriteNumber(PropName_radius, value.Radius);
            writer.WriteNumber(PropName_damage, value.Damage);
            // Count is the only member written as an integer; all other numeric members here are
            // floats.
            writer.WriteNumber(PropName_count, value.Count);
            writer.WriteNumber(PropName_duration, value.Duration);
            writer.WriteNumber(PropName_soldierHp, value.SoldierHp);
            writer.WriteNumber(PropName_soldierDamage, value.SoldierDamage);
            writer.WriteNumber(PropName_soldierInterval, value.SoldierInterval);
            writer.WriteNumber(PropName_soldierArmor, value.SoldierArmor);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the two constructor arguments for PowerupDef. Positions 0 and 1 must keep matching
        /// args[0] and args[1] in Create_PowerupDef, since the creator casts by index. Each Name
        /// must match its property so JSON members are routed into the argument buffer.
        /// </summary>
        private static JsonParameterInfoValues[] PowerupDefCtorParamInit()
        {
            return new JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "Id",
                    ParameterType = typeof(global::System.String),
                    Position = 0,
                },
                new()
                {
                    Name = "Name",
                    ParameterType = typeof(global::System.String),
                    Position = 1,
                }
            };
        }

        /// <summary>
        /// SpawnDef metadata is cached on first access like the other type-info properties. It
        /// relies on the options calling back into Create_SpawnDef when it is resolved.
        /// </summary>
        public JsonTypeInfo<global::SpellStone.Sim.Data.SpawnDef> SpawnDef => _SpawnDef ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.SpawnDef>)Options.GetTypeInfo(typeof(global::SpellStone.Sim.Data.SpawnDef));

        /// <summary>
        /// Builds SpawnDef metadata. A runtime converter found in the options takes precedence;
        /// otherwise the creator fills Enemy and Path from the argument buffer and the remaining
        /// members come from SpawnDefPropInit.
        /// </summary>
        private JsonTypeInfo<global::SpellStone.Sim.Data.SpawnDef> Create_SpawnDef(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SpellStone.Sim.Data.SpawnDef>(options, out JsonTypeInfo<global::SpellStone.Sim.Data.SpawnDef> jsonTypeInfo))
            {
                var objectInfo = JsonMetadataServices.CreateObjectInfo<global::SpellStone.Sim.Data.SpawnDef>(options, new JsonObjectInfoValues<global::SpellStone.Sim.Data.SpawnDef>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SpellStone.Sim.Data.SpawnDef
                    {
                        // Enemy comes from args[0] and Path from args[1], so SpawnDefCtorParamInit
                        // has to declare them at those positions for the casts to receive the
                        // right strings.
                        Enemy = (string)args[0],
                        Path = (string)args[1],
                    },
                    PropertyMetadataInitializer = _ => SpawnDefPropInit(options),
                    ConstructorParameterMetadataInitializer = SpawnDefCtorParamInit,
                    SerializeHandler = SpawnDefSerializeHandler,
                });
                // Number handling again falls back to the options.
                objectInfo.NumberHandling = null;
                jsonTypeInfo = objectInfo;
            }

            // Marks this context as the source of the SpawnDef type info on both construction
            // paths.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
