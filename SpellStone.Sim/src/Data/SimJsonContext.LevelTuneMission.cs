/*
 * Supplies System.Text.Json contract metadata and writing logic for three level and mission data
 * classes, kept in one partial part of the serializer context. The Create_ methods first let a
 * converter registered on the options take over. Otherwise they build object metadata from a
 * parameterless creator, a property initializer that runs on demand, and a serialize handler. The
 * PropInit methods list each property with typed getter and setter delegates. The serialize
 * handlers write the properties in a fixed order, using the shared PropName_ names and shared
 * collection handlers. The CS8765 nullability warning is turned off here and restored at the end.
 */
#pragma warning disable CS8765
namespace SpellStone.Sim.Data
{
    public partial class SimJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the five property descriptors for LevelTuneDef. The library calls this through
        /// the PropertyMetadataInitializer delegate when it first needs property-level metadata,
        /// not when the type info is created. Every descriptor is bound to the passed options, so
        /// converters and naming policy come from those options.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LevelTuneDefPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of descriptors filled below. Slots 0 to 4 fix the
            // order in which the library sees the properties, so adding a property means growing
            // this array and adding a new index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            // Gold is an int. The getter and setter cast the untyped object to LevelTuneDef, so
            // passing any other type throws InvalidCastException.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                // Converter null makes the library use the options' converter for the property
                // type. JsonPropertyName null means the JSON name comes from PropertyName after
                // any naming policy set on the options. IgnoreCondition null leaves the ignore
                // rules to the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.LevelTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.LevelTuneDef)obj).Gold,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.LevelTuneDef)obj).Gold = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Gold",
                JsonPropertyName = null
            };
            // CreatePropertyInfo turns the plain value bag into a JsonPropertyInfo tied to these
            // options. Descriptors made for one options instance should not be reused with
            // another.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // HpMul, GroundHpMul and BossHpMul follow in slots 1 to 3, all as float with the same
            // flags. Only the accessor lambdas and PropertyName differ between them.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.LevelTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.LevelTuneDef)obj).HpMul,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.LevelTuneDef)obj).HpMul = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HpMul",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.LevelTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.LevelTuneDef)obj).GroundHpMul,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.LevelTuneDef)obj).GroundHpMul = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "GroundHpMul",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.LevelTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.LevelTuneDef)obj).BossHpMul,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.LevelTuneDef)obj).BossHpMul = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "BossHpMul",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // SpawnSpacing is a string-to-float dictionary. When reading, the options' dictionary
            // converter fills it. When writing, the fast path below hands it to
            // DictionaryStringSingleSerializeHandler.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, float>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.LevelTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.LevelTuneDef)obj).SpawnSpacing,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.LevelTuneDef)obj).SpawnSpacing = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SpawnSpacing",
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // The returned array is used as the type's whole property list, so any slot left null
            // here would break metadata setup.
            return properties;
        }

        /// <summary>
        /// Writes a LevelTuneDef straight to the writer, without walking the property descriptors.
        /// Its field order must stay in line with LevelTuneDefPropInit, because readers of the JSON
        /// see this order.
        /// </summary>
        private void LevelTuneDefSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SpellStone.Sim.Data.LevelTuneDef? value)
        {
            // A null object becomes the JSON null literal rather than an empty object. Callers
            // therefore get null back when reading it.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Example: Gold 100, HpMul 1.5, GroundHpMul 1, BossHpMul 2 produce one object with
            // those four numbers in that order. The nested SpawnSpacing value follows, then the
            // closing brace.
            writer.WriteStartObject();
            // The PropName_ fields are pre-encoded names shared with the other handlers. Changing
            // one renames the key everywhere it is used.
            writer.WriteNumber(PropName_gold, value.Gold);
            writer.WriteNumber(PropName_hpMul, value.HpMul);
            writer.WriteNumber(PropName_groundHpMul, value.GroundHpMul);
            writer.WriteNumber(PropName_bossHpMul, value.BossHpMul);
            // The key is written first, and the shared handler then writes the dictionary value or
            // null after it. Swapping the two calls would produce invalid JSON.
            writer.WritePropertyName(PropName_spawnSpacing);
            DictionaryStringSingleSerializeHandler(writer, value.SpawnSpacing);
            // Closes the object opened above. Every path after WriteStartObject must reach this
            // call, or the writer throws on the next write.
            writer.WriteEndObject();
        }


        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.LevelVisualDef> LevelVisualDef
        {
            // Lazily caches the LevelVisualDef metadata in _LevelVisualDef on first read.
            // Options.GetTypeInfo resolves the type through the options' resolver, which can route
            // back to Create_LevelVisualDef. Later reads return the cached instance without a
            // lookup.
            get => _LevelVisualDef ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.LevelVisualDef>)Options.GetTypeInfo(typeof(global::SpellStone.Sim.Data.LevelVisualDef));
        }
        /// <summary>
        /// Produces the LevelVisualDef metadata for the given options. Create_MissionTuneDef below
        /// follows the same pattern.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.LevelVisualDef> Create_LevelVisualDef(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options hold a converter for LevelVisualDef added at run time, the method
            // uses that converter's type info. It then skips building any property metadata.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SpellStone.Sim.Data.LevelVisualDef>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.LevelVisualDef> jsonTypeInfo))
            {
                // Objects are built with the parameterless constructor and then filled through
                // setters. The constructor-parameter fields are null because no parameterized
                // constructor is wired up.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SpellStone.Sim.Data.LevelVisualDef>
                {
                    ObjectCreator = static () => new global::SpellStone.Sim.Data.LevelVisualDef(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LevelVisualDefPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = LevelVisualDefSerializeHandler
                };

                // CreateObjectInfo combines creator, property initializer and serialize handler
                // into one JsonTypeInfo. The library may choose the handler for writing when the
                // options allow it.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SpellStone.Sim.Data.LevelVisualDef>(options, objectInfo);
                // Leaves type-level number handling at its default, so the options' setting
                // applies.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set on both paths, including the runtime-converter one. The returned info is
            // therefore recorded as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the five LevelVisualDef property descriptors, in the same order the serialize
        /// handler writes them: Theme, Decor, Water, Lava, Bridges.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LevelVisualDefPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Fixed at 5 to match info0 to info4 below.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            // Theme is a string, so a null Theme is a valid value both in the object and in JSON.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.LevelVisualDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.LevelVisualDef)obj).Theme,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.LevelVisualDef)obj).Theme = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Theme",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Decor is a list of DecorDef. The elements use DecorDef's own metadata from the
            // options, because Converter is null.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SpellStone.Sim.Data.DecorDef>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.LevelVisualDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.LevelVisualDef)obj).Decor,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.LevelVisualDef)obj).Decor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Decor",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Water is a list of lists of float arrays, a three-level nesting. Lava below has
            // exactly the same shape and is written by the same shared handler.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.Collections.Generic.List<float[]>>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.LevelVisualDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.LevelVisualDef)obj).Water,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.LevelVisualDef)obj).Water = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Water",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.Collections.Generic.List<float[]>>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.LevelVisualDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.LevelVisualDef)obj).Lava,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.LevelVisualDef)obj).Lava = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Lava",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Bridges is one level shallower than Water and Lava: a list of float arrays. The
            // handler therefore calls ListSingleArraySerializeHandler for it instead.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<float[]>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.LevelVisualDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.LevelVisualDef)obj).Bridges,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.LevelVisualDef)obj).Bridges = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Bridges",
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Returns the property list in slot order. The library keeps this order for
            // metadata-driven writing and property lookup.
            return properties;
        }

        /// <summary>
        /// Writes a LevelVisualDef directly. Each collection property gets its key and is then
        /// handed to a shared list handler matching its nesting depth.
        /// </summary>
        private void LevelVisualDefSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SpellStone.Sim.Data.LevelVisualDef? value)
        {
            // A null LevelVisualDef becomes the JSON null literal, the same null rule as
            // LevelTuneDefSerializeHandler.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteString writes the JSON null literal when Theme is null, so the key is always
            // present.
            writer.WriteString(PropName_theme, value.Theme);
            writer.WritePropertyName(PropName_decor);
            // The key must already be written before the shared handler emits the list value.
            ListDecorDefSerializeHandler(writer, value.Decor);
            writer.WritePropertyName(PropName_water);
            // Water and Lava share ListListSingleArraySerializeHandler, because both are List of
            // List of float arrays.
            ListListSingleArraySerializeHandler(writer, value.Water);
            writer.WritePropertyName(PropName_lava);
            ListListSingleArraySerializeHandler(writer, value.Lava);
            writer.WritePropertyName(PropName_bridges);
            ListSingleArraySerializeHandler(writer, value.Bridges);
            // Ends the object; the key and value pairs above must stay balanced before this call.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.MissionTuneDef> MissionTuneDef
        {
            // Same lazy cache as the LevelVisualDef property, stored in _MissionTuneDef and filled
            // on first read through Options.GetTypeInfo.
            get => _MissionTuneDef ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.MissionTuneDef>)Options.GetTypeInfo(typeof(global::SpellStone.Sim.Data.MissionTuneDef));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.MissionTuneDef> Create_MissionTuneDef(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered on the options for MissionTuneDef takes precedence. The
            // object metadata below is built only when there is none.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SpellStone.Sim.Data.MissionTuneDef>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.MissionTuneDef> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SpellStone.Sim.Data.MissionTuneDef>
                {
                    // MissionTuneDef needs a public parameterless constructor, because this
                    // creator is the only way the reader makes instances.
                    ObjectCreator = static () => new global::SpellStone.Sim.Data.MissionTuneDef(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => MissionTuneDefPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = MissionTuneDefSerializeHandler
                };

                // Builds the type info from the creator, deferred properties and
                // MissionTuneDefSerializeHandler, bound to the given options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SpellStone.Sim.Data.MissionTuneDef>(options, objectInfo);
                // As for LevelVisualDef, type-level number handling stays at its default and the
                // options decide.
                jsonTypeInfo.NumberHandling = default;
            }

            // Records this context as the source even when a runtime converter supplied the info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the nine MissionTuneDef descriptors. Each value comes in a heroic and an
        /// onslaught form, with a single Bounty last.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MissionTuneDefPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Nine slots, indexes 0 to 8. Adding a property means raising this count and using the
            // next index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

            // HeroicDisabledTower and OnslaughtDisabledTower are plain strings. The two
            // descriptors differ only in their accessor and name.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.MissionTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).HeroicDisabledTower,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).HeroicDisabledTower = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HeroicDisabledTower",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.MissionTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).OnslaughtDisabledTower,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).OnslaughtDisabledTower = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OnslaughtDisabledTower",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Heroic and Onslaught are single float values, unlike the dictionaries that follow.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.MissionTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).Heroic,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).Heroic = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Heroic",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.MissionTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).Onslaught,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).Onslaught = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Onslaught",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // HeroicHp and OnslaughtHp map each Difficulty value to a float. How enum keys appear
            // as JSON names is left to the options' dictionary and enum handling, because
            // Converter is null.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<global::SpellStone.Sim.Data.Difficulty, float>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.MissionTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).HeroicHp,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).HeroicHp = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HeroicHp",
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<global::SpellStone.Sim.Data.Difficulty, float>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.MissionTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).OnslaughtHp,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).OnslaughtHp = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OnslaughtHp",
                JsonPropertyName = null
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            // HeroicGold and OnslaughtGold map Difficulty to int, so fractional numbers in JSON
            // for these fields fail to read under default number handling.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<global::SpellStone.Sim.Data.Difficulty, int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.MissionTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).HeroicGold,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).HeroicGold = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HeroicGold",
                JsonPropertyName = null
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<global::SpellStone.Sim.Data.Difficulty, int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.MissionTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).OnslaughtGold,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).OnslaughtGold = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OnslaughtGold",
                JsonPropertyName = null
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            // Bounty is a float and fills the last slot, index 8.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.MissionTuneDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).Bounty,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.MissionTuneDef)obj).Bounty = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Bounty",
                JsonPropertyName = null
            };
            // Last slot filled. Each of the nine slots must be set before the array is returned.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            // The returned order is the property order the library uses for MissionTuneDef in
            // metadata-driven reads and writes.
            return properties;
        }
    }
}
#pragma warning restore CS8765
