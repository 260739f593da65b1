/*
 * Supplies System.Text.Json metadata and direct writers for the sim's enemy and hero definitions
 * inside SimJsonContext. The public HeroDef and HeroSpecialDef properties fetch a type info from
 * Options once and then cache it. The Create_ methods build such type infos from three parts: a
 * property list (for example HeroDefPropInit), a list of constructor parameters, and a serialize
 * handler. When writing, the handlers emit each property in a fixed order and pass nested values
 * to other handlers or type infos. When reading, the required values go into the parameterized
 * creator first, and setters assign the remaining properties afterwards.
 */
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable IDE1006
#pragma warning disable RS0016
#nullable disable annotations
#nullable disable warnings

namespace SpellStone.Sim.Data
{
    // Context that maps the sim's definition types to and from JSON. The options declared in
    // SimJsonContext.cs apply to every type listed there. Names are camel-cased (for example
    // "LivesCost" becomes "livesCost"), enums are read and written as their names, comments and
    // trailing commas in input are skipped instead of failing, and output is indented.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "8.0.13.2707")]
    public partial class SimJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes an EnemyDef as one JSON object straight to the writer. Keys come from the
        /// PropName_ fields rather than from any PropertyName metadata, so renaming a key means
        /// changing the field it uses. Every property is written on each call, in the order below,
        /// including zero, false and null values; nothing is skipped for being default.
        /// </summary>
        private void EnemyDefSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SpellStone.Sim.Data.EnemyDef value)
        {
            // A null definition becomes the JSON literal null instead of an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                // Returning here keeps WriteEndObject from running when no object was started,
                // which would leave the writer's nesting unbalanced.
                return;
            }
        
            // Opens the object that WriteEndObject closes at the end; every property write between
            // them lands inside this object.
            writer.WriteStartObject();
        
            // WriteString with a null string writes JSON null, so a missing Id, Name, Description
            // or Tip shows up as null rather than being left out.
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_description, value.Description);
            writer.WriteString(PropName_tip, value.Tip);
            // Numeric properties go out as JSON numbers through WriteNumber, which uses each
            // property's own numeric type; no number-handling option is consulted on this path.
            writer.WriteNumber(PropName_hp, value.Hp);
            writer.WriteNumber(PropName_speed, value.Speed);
            writer.WriteNumber(PropName_bounty, value.Bounty);
            writer.WriteNumber(PropName_livesCost, value.LivesCost);
            // Flags are written as the literals true or false, so a flag that was never set still
            // appears as false.
            writer.WriteBoolean(PropName_flying, value.Flying);
            writer.WriteBoolean(PropName_unblockable, value.Unblockable);
            writer.WriteBoolean(PropName_boss, value.Boss);
            // The key has to be written before the value, because the Serialize call below writes
            // only a value; a validating writer rejects a bare value inside an object.
            writer.WritePropertyName(PropName_resist);
            // Resist is handed to the serializer with the DictionaryDamageTypeSingle type info.
            // That type info decides how the collection and its keys are written, including the
            // enum-name policy from the context options.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Resist, DictionaryDamageTypeSingle);
            writer.WriteNumber(PropName_damage, value.Damage);
            writer.WriteNumber(PropName_attackInterval, value.AttackInterval);
            writer.WriteNumber(PropName_size, value.Size);
            writer.WriteNumber(PropName_stompInterval, value.StompInterval);
            writer.WriteNumber(PropName_stompRadius, value.StompRadius);
            writer.WriteNumber(PropName_stompDamage, value.StompDamage);
            writer.WriteNumber(PropName_stompStun, value.StompStun);
            writer.WriteNumber(PropName_stompBreakthrough, value.StompBreakthrough);
            writer.WriteNumber(PropName_regen, value.Regen);
            writer.WriteNumber(PropName_healRadius, value.HealRadius);
            writer.WriteNumber(PropName_healAmount, value.HealAmount);
            writer.WriteNumber(PropName_healInterval, value.HealInterval);
            // SplitInto and SummonId are plain strings, so an enemy with no split or summon target
            // is written with null for these keys.
            writer.WriteString(PropName_splitInto, value.SplitInto);
            writer.WriteNumber(PropName_splitCount, value.SplitCount);
            writer.WriteString(PropName_summonId, value.SummonId);
            writer.WriteNumber(PropName_summonCount, value.SummonCount);
            writer.WriteNumber(PropName_summonInterval, value.SummonInterval);
            // PhaseSummons follows the same pattern: the key is written here, and the list handler
            // on the next line writes only the value.
            writer.WritePropertyName(PropName_phaseSummons);
            // The list goes through ListStringSerializeHandler directly rather than through
            // JsonSerializer, so it stays on this context's direct-write path.
            ListStringSerializeHandler(writer, value.PhaseSummons);
            writer.WriteNumber(PropName_hexInterval, value.HexInterval);
            writer.WriteNumber(PropName_hexRadius, value.HexRadius);
            // AlternateVaporize sits among the hex and chill numbers and is written as a boolean,
            // not a number.
            writer.WriteBoolean(PropName_alternateVaporize, value.AlternateVaporize);
            writer.WriteNumber(PropName_chillRadius, value.ChillRadius);
            writer.WriteNumber(PropName_chillDuration, value.ChillDuration);
            writer.WriteNumber(PropName_chillTaps, value.ChillTaps);
            writer.WriteNumber(PropName_freezeDuration, value.FreezeDuration);
            // Villain is written next to Wings and Color; all three are written even for plain
            // enemies, as false or null.
            writer.WriteBoolean(PropName_villain, value.Villain);
            writer.WriteString(PropName_wings, value.Wings);
            writer.WriteString(PropName_color, value.Color);
        
            // Closes the object opened at the top; every key written since then belongs to this
            // one EnemyDef.
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Lists the EnemyDef values that are read before the object exists. Position is the index
        /// of each value in the argument array passed to the creator, so Id is element 0 and Name
        /// is element 1. Reordering these entries without also changing the creator would put the
        /// wrong strings into the wrong properties.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] EnemyDefCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Name here is the property name that the incoming JSON key is matched to. The
                // ParameterType must match the type the creator casts the argument to.
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
            },
        };
        
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        #pragma warning disable 8769
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroDef> HeroDef
        #pragma warning restore 8769
        {
            // Resolves the HeroDef type info through Options on first use and stores it in
            // _HeroDef. Later reads return the stored instance until the field is cleared, so
            // Options is consulted only while the cache is empty.
            get => _HeroDef ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroDef>)Options.GetTypeInfo(typeof(global::SpellStone.Sim.Data.HeroDef));
        }
        
        /// <summary>
        /// Builds the HeroDef type info for the given options. A converter registered at run time
        /// takes precedence; otherwise an object description is assembled from the property list,
        /// the three creator parameters and the direct writer.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroDef> Create_HeroDef(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options carry a custom converter for HeroDef, the type info produced for that
            // converter is used, and the object metadata below is never built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SpellStone.Sim.Data.HeroDef>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroDef> jsonTypeInfo))
            {
                // ObjectCreator is null, so there is no parameterless path: reading always goes
                // through the parameterized creator. For example, args ["h1", "Hero One", s] give
                // a HeroDef with Id "h1", Name "Hero One" and Special s. The remaining properties
                // found in the JSON are then set through the setters in HeroDefPropInit.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SpellStone.Sim.Data.HeroDef> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SpellStone.Sim.Data.HeroDef(){ Id = (string)args[0], Name = (string)args[1], Special = (global::SpellStone.Sim.Data.HeroSpecialDef)args[2] },
                    PropertyMetadataInitializer = _ => HeroDefPropInit(options),
                    ConstructorParameterMetadataInitializer = HeroDefCtorParamInit,
                    SerializeHandler = HeroDefSerializeHandler
                };
        
                // CreateObjectInfo combines the options with the creator, the lazy property
                // initializer and the serialize handler into one typed type info.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SpellStone.Sim.Data.HeroDef>(options, objectInfo);
                // Leaves number handling unset at the type level, so the setting on the options
                // applies to HeroDef's numbers.
                jsonTypeInfo.NumberHandling = default;
            }
        
            // Sets on both branches, including the runtime-converter one, so the returned type
            // info always reports this context as the resolver it came from.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        /// <summary>
        /// Describes the 19 HeroDef properties the serializer reads and writes, one
        /// JsonPropertyInfo per slot. The slot order matches the key order that
        /// HeroDefSerializeHandler writes.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HeroDefPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array size has to equal the number of slots filled below, 0 through 18. Adding a
            // property without growing the array throws an index error, and growing it without
            // filling the new slot leaves a null entry.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[19];
        
            // Every entry follows this template. Converter null means the converter comes from the
            // options by property type. IgnoreCondition default means the property is never
            // skipped. PropertyName holds the CLR name; because JsonPropertyName is null, the JSON
            // key is derived from it by the context's naming policy, so "Id" becomes "id".
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Id,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Id = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null
            };
        
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Marks Id as required, so reading a HeroDef whose JSON has no id key throws a
            // JsonException. Id, Name and Special are the only required entries, and they are the
            // same three values the creator takes as arguments.
            properties[0].IsRequired = true;
        
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Name,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Name = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null
            };
        
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // Name is required on the same terms as Id: when the key is absent, reading fails
            // instead of producing a nameless hero.
            properties[1].IsRequired = true;
        
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Title,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Title = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Title",
                JsonPropertyName = null
            };
        
            // Title is not marked required; when the key is absent the property keeps whatever
            // value the new HeroDef already holds.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Description,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Description = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Description",
                JsonPropertyName = null
            };
        
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
        
            // Ranged and HitsAir are booleans, so JSON input must use true or false for them.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Ranged,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Ranged = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Ranged",
                JsonPropertyName = null
            };
        
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);
        
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).HitsAir,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).HitsAir = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HitsAir",
                JsonPropertyName = null
            };
        
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);
        
            // DamageType is an enum. With no converter given here, the options' enum handling
            // applies, so it is read and written by name rather than by number.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SpellStone.Sim.Data.DamageType>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).DamageType,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).DamageType = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DamageType",
                JsonPropertyName = null
            };
        
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SpellStone.Sim.Data.DamageType>(options, info6);
        
            // Hp and the numeric entries after it are floats, except BlockCount, so fractional
            // JSON values such as 1.5 are accepted for them.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Hp,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Hp = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Hp",
                JsonPropertyName = null
            };
        
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info7);
        
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Damage,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Damage = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Damage",
                JsonPropertyName = null
            };
        
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info8);
        
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Interval,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Interval = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Interval",
                JsonPropertyName = null
            };
        
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info9);
        
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Range,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Range = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Range",
                JsonPropertyName = null
            };
        
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info10);
        
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Speed,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Speed = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Speed",
                JsonPropertyName = null
            };
        
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info11);
        
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Armor,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Armor = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Armor",
                JsonPropertyName = null
            };
        
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info12);
        
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Splash,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Splash = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Splash",
                JsonPropertyName = null
            };
        
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info13);
        
            // BlockCount is the only int in this list; a fractional JSON value such as 1.5 fails
            // to read into it, and a JSON string is read only if the options allow it.
            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).BlockCount,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).BlockCount = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "BlockCount",
                JsonPropertyName = null
            };
        
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info14);
        
            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Respawn,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Respawn = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Respawn",
                JsonPropertyName = null
            };
        
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info15);
        
            // Special is a nested HeroSpecialDef object, read and written through its own type
            // info.
            var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SpellStone.Sim.Data.HeroSpecialDef>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Special,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Special = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Special",
                JsonPropertyName = null
            };
        
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SpellStone.Sim.Data.HeroSpecialDef>(options, info16);
            // Special is the third required value, matching creator argument 2. A hero JSON
            // without a special key is rejected.
            properties[16].IsRequired = true;
        
            // Unlock is a nested HeroUnlockDef and is not required, so a hero with no unlock key
            // is still read.
            var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SpellStone.Sim.Data.HeroUnlockDef>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Unlock,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Unlock = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Unlock",
                JsonPropertyName = null
            };
        
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SpellStone.Sim.Data.HeroUnlockDef>(options, info17);
        
            var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroDef),
                Converter = null,
                Getter = static obj => ((global::SpellStone.Sim.Data.HeroDef)obj).Color,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroDef)obj).Color = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Color",
                JsonPropertyName = null
            };
        
            properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info18);
        
            // The returned order decides the order of the property metadata the serializer works
            // with.
            return properties;
        }
        
        /// <summary>
        /// Writes a HeroDef as one JSON object in the same key order as HeroDefPropInit, taking
        /// keys from the PropName_ fields. As with the enemy writer, every property is written on
        /// each call, including false, zero and null values.
        /// </summary>
        private void HeroDefSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SpellStone.Sim.Data.HeroDef value)
        {
            // A null hero is written as the JSON literal null, and the method returns before any
            // object is started.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
        
            writer.WriteStartObject();
        
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_title, value.Title);
            writer.WriteString(PropName_description, value.Description);
            writer.WriteBoolean(PropName_ranged, value.Ranged);
            writer.WriteBoolean(PropName_hitsAir, value.HitsAir);
            // The key is written first because the Serialize call below writes only the value.
            writer.WritePropertyName(PropName_damageType);
            // DamageType goes through this context's DamageType type info rather than WriteNumber,
            // so the enum is written the way the options define for it, which by the context
            // settings is its name.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.DamageType, this.DamageType);
            writer.WriteNumber(PropName_hp, value.Hp);
            writer.WriteNumber(PropName_damage, value.Damage);
            writer.WriteNumber(PropName_interval, value.Interval);
            writer.WriteNumber(PropName_range, value.Range);
            writer.WriteNumber(PropName_speed, value.Speed);
            writer.WriteNumber(PropName_armor, value.Armor);
            writer.WriteNumber(PropName_splash, value.Splash);
            // BlockCount is written as an integer, while the numbers around it are floats.
            writer.WriteNumber(PropName_blockCount, value.BlockCount);
            writer.WriteNumber(PropName_respawn, value.Respawn);
            // Special is written under its key, and the nested object itself comes from
            // HeroSpecialDefSerializeHandler on the next line.
            writer.WritePropertyName(PropName_special);
            HeroSpecialDefSerializeHandler(writer, value.Special);
            writer.WritePropertyName(PropName_unlock);
            // Unlock is written through its own handler right after its key, so a nested
            // definition stays inside this hero's object.
            HeroUnlockDefSerializeHandler(writer, value.Unlock);
            writer.WriteString(PropName_color, value.Color);
        
            // Closes the hero object; the nested Special and Unlock objects were closed by their
            // own handlers before this point.
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Lists the three values the HeroDef creator reads by index: Id at 0, Name at 1 and
        /// Special at 2. These positions must match the casts args[0], args[1] and args[2] in the
        /// creator; any other order assigns the wrong value or fails the cast.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HeroDefCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
            },
            new()
            {
                Name = "Special",
                ParameterType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Position = 2,
            },
        };
        
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        #pragma warning disable 8769
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroSpecialDef> HeroSpecialDef
        #pragma warning restore 8769
        {
            // Resolves the HeroSpecialDef type info through Options on first use and caches it in
            // _HeroSpecialDef. Later reads return that stored instance.
            get => _HeroSpecialDef ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroSpecialDef>)Options.GetTypeInfo(typeof(global::SpellStone.Sim.Data.HeroSpecialDef));
        }
        
        /// <summary>
        /// Builds the HeroSpecialDef type info. It follows the same steps as Create_HeroDef, but
        /// the creator takes a single argument, Name.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroSpecialDef> Create_HeroSpecialDef(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter supplied through the options at run time replaces the metadata built
            // below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SpellStone.Sim.Data.HeroSpecialDef>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroSpecialDef> jsonTypeInfo))
            {
                // With ObjectCreator null, a HeroSpecialDef is always built by the creator from
                // args[0] as Name. The other properties are set afterwards by the setters from
                // HeroSpecialDefPropInit.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SpellStone.Sim.Data.HeroSpecialDef> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SpellStone.Sim.Data.HeroSpecialDef(){ Name = (string)args[0] },
                    PropertyMetadataInitializer = _ => HeroSpecialDefPropInit(options),
                    ConstructorParameterMetadataInitializer = HeroSpecialDefCtorParamInit,
                    SerializeHandler = HeroSpecialDefSerializeHandler
                };
        
                // Combines the options with the HeroSpecialDef creator, property list and writer
                // into one type info.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SpellStone.Sim.Data.HeroSpecialDef>(options, objectInfo);
                // Number handling is left unset for this type, so the options decide how its
                // numbers are read and written.
                jsonTypeInfo.NumberHandling = default;
            }
        
            // As for HeroDef, this context is recorded as the resolver on both branches before the
            // type info is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
