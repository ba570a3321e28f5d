/*
 * Fills objects from JSON the way Unity serializes them. Populate runs one shared serializer whose
 * contract resolver exposes exactly the fields SerializedFields yields. A converter turns a string
 * into an object through Resolve, or builds a nested object from a JSON object, and enums are read
 * by name. FillDefaults walks the same fields and replaces null strings, arrays, lists and plain
 * serializable classes with empty ones. Scene uses both members, so field selection is the same
 * everywhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Host
{
    /// <summary>
    /// Reads JSON into objects by Unity's serialization rules: public and [SerializeField] instance fields,
    /// no properties; references to UnityEngine.Object are names, resolved through <see cref="Resolve"/>.
    /// </summary>
    public static class UnityJson
    {
        /// <summary>
        /// Must be set before Populate meets a string reference; the Scene constructor sets it.
        /// </summary>
        public static Func<Type, string, UnityEngine.Object> Resolve;

        static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            Converters = { new ObjectReferenceConverter(), new Newtonsoft.Json.Converters.StringEnumConverter() },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        });

        public static void Populate(object target, JObject fields)
        {
            using var reader = fields.CreateReader();
            Serializer.Populate(reader, target);
        }

        /// <summary>Gives serialized strings, lists, arrays and [Serializable] classes left null the empty value Unity loads them with.</summary>
        public static void FillDefaults(object target, int depth = 0)
        {
            // Nesting deeper than seven levels is left alone, which also stops a class that holds
            // its own type from recursing forever.
            if (target == null || depth > 7) return;
            foreach (var field in SerializedFields(target.GetType()))
            {
                var type = field.FieldType;
                var value = field.GetValue(target);
                if (value == null)
                {
                    if (type == typeof(string)) value = "";
                    else if (type.IsArray) value = Array.CreateInstance(type.GetElementType(), 0);
                    else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) value = Activator.CreateInstance(type);
                    else if (IsPlainSerializable(type)) value = Create(type);
                    else continue;
                    field.SetValue(target, value);
                }
                // Values that were already set are still walked, so nested nulls inside them get
                // filled too.
                if (IsPlainSerializable(type)) FillDefaults(value, depth + 1);
                else if (value is System.Collections.IList list && !(value is Array))
                    foreach (var item in list)
                        if (item != null && IsPlainSerializable(item.GetType())) FillDefaults(item, depth + 1);
            }
        }

        /// <summary>
        /// A concrete, [Serializable], non-generic class that is neither a string, a Unity object
        /// nor a delegate.
        /// </summary>
        static bool IsPlainSerializable(Type type) =>
            type.IsClass && !type.IsAbstract && type != typeof(string) && !typeof(UnityEngine.Object).IsAssignableFrom(type)
            && type.IsSerializable && !type.IsGenericType && !typeof(Delegate).IsAssignableFrom(type);

        /// <summary>
        /// Uses a parameterless constructor of any access; without one the object is created
        /// uninitialized, so its field initializers do not run.
        /// </summary>
        static object Create(Type type) =>
            type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) is { } ctor
                ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);

        /// <summary>
        /// Walks from the type up through its bases, declared fields only so none repeats. It skips
        /// [NonSerialized] and readonly fields, non-public fields without SerializeField, and
        /// auto-property backing fields, whose names contain '&lt;'.
        /// </summary>
        public static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(UnityEngine.SerializeField), true))
                        && !f.Name.Contains('<'))
                        yield return f;
        }

        /// <summary>
        /// Types with no usable constructor are created uninitialized instead of failing, and every
        /// serialized field, private ones included, is forced readable and writable.
        /// </summary>
        class FieldResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                if (contract.DefaultCreator == null && !objectType.IsAbstract && !objectType.IsInterface)
                    contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                return contract;
            }

            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                SerializedFields(objectType).OfType<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                property.Ignored = false;
                return property;
            }
        }

        class ObjectReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(UnityEngine.Object).IsAssignableFrom(objectType);

            /// <summary>
            /// JSON null gives null, a string goes to Resolve with the field's type, and an object
            /// creates a fresh instance filled from its members.
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var token = JToken.Load(reader);
                if (token.Type == JTokenType.Null) return null;
                if (token.Type == JTokenType.String) return Resolve(objectType, (string)token);
                var created = (UnityEngine.Object)(typeof(UnityEngine.ScriptableObject).IsAssignableFrom(objectType)
                    ? UnityEngine.ScriptableObject.CreateInstance(objectType)
                    : Activator.CreateInstance(objectType));
                Populate(created, (JObject)token);
                return created;
            }

            /// <summary>
            /// Writing stores only the name, the same form ReadJson resolves.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
                writer.WriteValue(((UnityEngine.Object)value).name);
        }
    }
}
