/*
 * Supplies System.Text.Json metadata for the hero special ability, hero unlock and level
 * definition types, so they can be read and written from static getters, setters and writers
 * instead of reflection. The unlock, level and special kind types each get a lazily cached
 * JsonTypeInfo property that resolves through Options, and a Create_ method that uses a converter
 * registered on those options if there is one and otherwise builds the metadata here. Object types
 * add a property initializer describing every member and a serialize handler that writes the JSON
 * directly. The special kind enum goes through a string enum converter, so it is stored as a name.
 */
#pragma warning disable CS8618, CS8603, CS8604, CS8620
#pragma warning disable CA1812
namespace SpellStone.Sim.Data
{
    public partial class SimJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Builds the property metadata for HeroSpecialDef: twelve entries, each pairing a JSON
        /// name with a static getter and setter that cast the boxed object to HeroSpecialDef. The
        /// array order matches the order the serialize handler below writes members in.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HeroSpecialDefPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size must equal the number of entries filled below. Adding a property to
            // HeroSpecialDef means growing this array, adding an entry and adding a matching write
            // in the serialize handler.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];

            // The values in this block, and in each block below, mean the same thing. A null
            // Converter uses whatever converter the options resolve for the property type. A null
            // IgnoreCondition and NumberHandling inherit the options' defaults. A null
            // JsonPropertyName means no explicit name, so the JSON name comes from PropertyName
            // after any naming policy on the options.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<string>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Name,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Name = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Name",
                JsonPropertyName = (string)null
            };

            // CreatePropertyInfo binds the values to the options, so the resulting entry belongs
            // to that options instance only.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Marks Name as required: deserializing an object whose JSON lacks this property fails
            // with a JsonException instead of leaving Name unset.
            properties[0].IsRequired = true;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<string>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Description,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Description = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Description",
                JsonPropertyName = (string)null
            };

            // Description is optional, so a JSON object without it leaves whatever value the new
            // instance already holds.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            // Kind has no converter of its own. When resolved through this context, the enum uses
            // the string converter set up in Create_HeroSpecialKind, so the JSON holds the member
            // name, not its number.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SpellStone.Sim.Data.HeroSpecialKind>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<global::SpellStone.Sim.Data.HeroSpecialKind>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Kind,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Kind = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Kind",
                JsonPropertyName = (string)null
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SpellStone.Sim.Data.HeroSpecialKind>(options, info2);

            // Cooldown and the float entries that follow inherit number handling from the options.
            // By default they read only JSON numbers, so a quoted value such as "1.5" fails unless
            // the options allow reading numbers from strings.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<float>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Cooldown,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Cooldown = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Cooldown",
                JsonPropertyName = (string)null
            };

            // Stored at index 3, after Name, Description and Kind, keeping the metadata order
            // aligned with the write order in the serialize handler.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<float>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Radius,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Radius = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Radius",
                JsonPropertyName = (string)null
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<float>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Damage,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Damage = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Damage",
                JsonPropertyName = (string)null
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<float>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Duration,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Duration = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Duration",
                JsonPropertyName = (string)null
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<float>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).DamageReduction,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).DamageReduction = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "DamageReduction",
                JsonPropertyName = (string)null
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<float>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Heal,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Heal = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Heal",
                JsonPropertyName = (string)null
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info8);

            // Count is the only int in this type. A fractional JSON value such as 2.5 cannot be
            // read into it and makes deserialization fail.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<int>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Count,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).Count = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Count",
                JsonPropertyName = (string)null
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info9);

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<float>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).SummonHp,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).SummonHp = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "SummonHp",
                JsonPropertyName = (string)null
            };

            // SummonHp and SummonArmor, below, are plain floats like the rest. Nothing here checks
            // them against Kind, so they are read and written for every special.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info10);

            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroSpecialDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<float>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).SummonArmor,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroSpecialDef)obj).SummonArmor = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "SummonArmor",
                JsonPropertyName = (string)null
            };

            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info11);
            // All twelve slots are filled at this point. An unfilled slot would leave a null entry
            // in the metadata.
            return properties;
        }

        /// <summary>
        /// Writes a HeroSpecialDef straight to the writer without going through the property
        /// metadata. It emits all twelve members, in the same order as the initializer above, and
        /// ignores any per-property ignore conditions.
        /// </summary>
        private void HeroSpecialDefSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SpellStone.Sim.Data.HeroSpecialDef value)
        {
            // A null reference becomes the JSON literal null instead of an object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Property names come from the PropName_ fields as pre-encoded text, so no escaping or
            // naming policy runs here. Changing a JSON name means changing that field, not this
            // method.
            writer.WriteStartObject();
            // WriteString with a null string writes a JSON null for that property, so a null Name
            // or Description still yields valid output.
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_description, value.Description);
            // The name is written separately because JsonSerializer.Serialize writes only a value.
            // The next call then places the enum value under this name.
            writer.WritePropertyName(PropName_kind);
            // Kind is serialized through the cached HeroSpecialKind type info. With the string
            // enum converter it comes out as the member name, and a converter registered on the
            // options overrides that.
            global::System.Text.Json.JsonSerializer.Serialize<global::SpellStone.Sim.Data.HeroSpecialKind>(writer, value.Kind, this.HeroSpecialKind);
            // Utf8JsonWriter rejects NaN and infinities with an ArgumentException, so every float
            // written from here on must hold a finite value to serialize.
            writer.WriteNumber(PropName_cooldown, value.Cooldown);
            writer.WriteNumber(PropName_radius, value.Radius);
            writer.WriteNumber(PropName_damage, value.Damage);
            writer.WriteNumber(PropName_duration, value.Duration);
            writer.WriteNumber(PropName_damageReduction, value.DamageReduction);
            writer.WriteNumber(PropName_heal, value.Heal);
            // Count is written as a JSON integer. The floats around it can come out with a
            // fraction, for example 2.5.
            writer.WriteNumber(PropName_count, value.Count);
            writer.WriteNumber(PropName_summonHp, value.SummonHp);
            writer.WriteNumber(PropName_summonArmor, value.SummonArmor);
            // Closes the object opened above. Every member is written on every call, including
            // zero values.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes one constructor argument, Name, at position 0 with no default value. Any
        /// creator that takes an argument array must read Name from index 0 to match.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HeroSpecialDefCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
        };

        /// <summary>
        /// Resolves the enum's type info once through Options and caches it in the backing field.
        /// Later reads return the cached instance, and a resolver on the options chain may supply a
        /// different one than Create_HeroSpecialKind would.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroSpecialKind> HeroSpecialKind
        {
            get => this._HeroSpecialKind ?? (this._HeroSpecialKind = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroSpecialKind>)Options.GetTypeInfo(typeof(global::SpellStone.Sim.Data.HeroSpecialKind)));
        }

        /// <summary>
        /// Builds the value metadata for the HeroSpecialKind enum, which the serialize handler
        /// above uses for the Kind member.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroSpecialKind> Create_HeroSpecialKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered on the options for this enum takes precedence. The string
            // enum setup below runs only when there is none.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SpellStone.Sim.Data.HeroSpecialKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroSpecialKind> jsonTypeInfo))
            {
                // ExpandConverter prepares a concrete converter for the type from the
                // JsonStringEnumConverter instance and the options. This is what makes the enum
                // read and write as member names.
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::SpellStone.Sim.Data.HeroSpecialKind), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::SpellStone.Sim.Data.HeroSpecialKind>(), options);
                // Value metadata has no property list: the converter alone reads and writes the
                // whole value.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SpellStone.Sim.Data.HeroSpecialKind>(options, converter);
            }

            // Records this context as the resolver that produced the metadata, on both the
            // custom-converter path and the built path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Lazily resolves and caches the HeroUnlockDef type info, following the same pattern as
        /// the HeroSpecialKind property above.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroUnlockDef> HeroUnlockDef
        {
            get => this._HeroUnlockDef ?? (this._HeroUnlockDef = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroUnlockDef>)Options.GetTypeInfo(typeof(global::SpellStone.Sim.Data.HeroUnlockDef)));
        }

        /// <summary>
        /// Builds object metadata for HeroUnlockDef unless the options supply their own converter
        /// for the type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroUnlockDef> Create_HeroUnlockDef(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SpellStone.Sim.Data.HeroUnlockDef>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.HeroUnlockDef> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SpellStone.Sim.Data.HeroUnlockDef>()
                {
                    // HeroUnlockDef is created with its parameterless constructor, and both
                    // members are then assigned through setters. It has no constructor argument
                    // metadata.
                    ObjectCreator = () => new global::SpellStone.Sim.Data.HeroUnlockDef(),
                    ObjectWithParameterizedConstructorCreator = (global::System.Func<object[], global::SpellStone.Sim.Data.HeroUnlockDef>)null,
                    PropertyMetadataInitializer = (global::System.Text.Json.Serialization.JsonSerializerContext _) => HeroUnlockDefPropInit(options),
                    ConstructorParameterMetadataInitializer = (global::System.Func<global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]>)null,
                    SerializeHandler = this.HeroUnlockDefSerializeHandler
                };

                // CreateObjectInfo joins the creator, the lazy property initializer and the
                // fast-path serialize handler into one type info for these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SpellStone.Sim.Data.HeroUnlockDef>(options, objectInfo);
                // Null leaves number handling to the options and the per-property settings, with
                // no type-wide override.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the origin, as for the other types, whichever branch produced
            // the metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the two int members of HeroUnlockDef, AfterLevel and TotalStars. Neither is
        /// marked required, so a JSON object missing either still deserializes.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HeroUnlockDefPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Sized for exactly the two entries below. Adding a member requires growing this array
            // and updating the serialize handler.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            // AfterLevel is an int, so only whole JSON numbers read into it under the default
            // number handling.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroUnlockDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<int>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroUnlockDef)obj).AfterLevel,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroUnlockDef)obj).AfterLevel = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "AfterLevel",
                JsonPropertyName = (string)null
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            // TotalStars follows the same rules as AfterLevel: an int, optional, and named through
            // the options' naming policy.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SpellStone.Sim.Data.HeroUnlockDef),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<int>)null,
                Getter = static (obj) => ((global::SpellStone.Sim.Data.HeroUnlockDef)obj).TotalStars,
                Setter = static (obj, value) => ((global::SpellStone.Sim.Data.HeroUnlockDef)obj).TotalStars = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "TotalStars",
                JsonPropertyName = (string)null
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);
            // Returned in the same order the serialize handler writes the members.
            return properties;
        }

        /// <summary>
        /// Writes HeroUnlockDef directly as an object holding its two integers, or as JSON null
        /// when the reference is null.
        /// </summary>
        private void HeroUnlockDefSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SpellStone.Sim.Data.HeroUnlockDef value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Both members are always written, even when zero, using the pre-encoded PropName_
            // names.
            writer.WriteStartObject();
            writer.WriteNumber(PropName_afterLevel, value.AfterLevel);
            writer.WriteNumber(PropName_totalStars, value.TotalStars);
            // Closes the object, so the output is complete for that value.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lazily resolves and caches the LevelDef type info through Options, the same way as the
        /// other type info properties here.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.LevelDef> LevelDef
        {
            get => this._LevelDef ?? (this._LevelDef = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.LevelDef>)Options.GetTypeInfo(typeof(global::SpellStone.Sim.Data.LevelDef)));
        }

        /// <summary>
        /// Builds object metadata for LevelDef. Unlike HeroUnlockDef, it is constructed from an
        /// argument array.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.LevelDef> Create_LevelDef(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SpellStone.Sim.Data.LevelDef>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SpellStone.Sim.Data.LevelDef> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SpellStone.Sim.Data.LevelDef>()
                {
                    // A null ObjectCreator forces deserialization through the parameterized
                    // creator. That creator calls the parameterless constructor and then sets Id
                    // from args[0] and Name from args[1] in the initializer, so
                    // LevelDefCtorParamInit must list Id at position 0 and Name at position 1. The
                    // cast from each slot to string means the metadata must give both a string
                    // type.
                    ObjectCreator = (global::System.Func<global::SpellStone.Sim.Data.LevelDef>)null,
                    ObjectWithParameterizedConstructorCreator = static (args) => new global::SpellStone.Sim.Data.LevelDef() { Id = (string)args[0], Name = (string)args[1] },
                    PropertyMetadataInitializer = (global::System.Text.Json.Serialization.JsonSerializerContext _) => LevelDefPropInit(options),
                    ConstructorParameterMetadataInitializer = LevelDefCtorParamInit,
                    SerializeHandler = this.LevelDefSerializeHandler
                };

                // The resulting type info reads the JSON, collects Id and Name for the creator,
                // and sets the remaining members described by LevelDefPropInit.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SpellStone.Sim.Data.LevelDef>(options, objectInfo);
                // No type-wide number handling is set, so the options' default applies to
                // LevelDef's members.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the origin whether the metadata came from a custom converter
            // or was built above.
            jsonTypeInfo.OriginatingResolver = this;
            // Returned to the options. The LevelDef property caches it after its first resolution.
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8618, CS8603, CS8604, CS8620
#pragma warning restore CA1812
