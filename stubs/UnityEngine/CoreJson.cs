// Stand-in for the Unity engine: JSON with the engine's serialization rules, done by Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        });

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var text = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                serializer.Serialize(writer, obj);
            return text.ToString();
        }

        public static T FromJson<T>(string json)
        {
            object obj = Create(typeof(T));
            FromJsonOverwrite(json, obj);
            return (T)obj;
        }

        /// <summary>
        /// Malformed JSON makes Newtonsoft throw its own JsonReaderException here, where Unity
        /// throws an ArgumentException.
        /// </summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using (var reader = new JsonTextReader(new StringReader(json)))
                serializer.Populate(reader, objectToOverwrite);
            FillNulls(objectToOverwrite, 0);
        }

        // The engine never leaves a serialized class field null: it makes a default one.
        static void FillNulls(object obj, int depth)
        {
            if (obj == null || depth > 10) return;
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                Type t = f.FieldType;
                object v = f.GetValue(obj);
                if (IsClass(t))
                {
                    if (v == null) f.SetValue(obj, v = Create(t));
                    FillNulls(v, depth + 1);
                }
                else if (v is IList list && IsClass(Element(t)))
                    foreach (object item in list) FillNulls(item, depth + 1);
            }
        }

        static object Create(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        /// <summary>
        /// Only these six engine structs count as serializable here; Unity also writes fields of
        /// other engine types such as Bounds, Vector2Int or AnimationCurve, which this stub leaves
        /// out.
        /// </summary>
        static readonly Type[] unityStructs = { typeof(Vector2), typeof(Vector3), typeof(Vector4), typeof(Quaternion), typeof(Color), typeof(Rect) };

        static bool IsClass(Type t) => t.IsClass && t != typeof(string) && !t.IsArray && !IsList(t);
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static Type Element(Type t) => t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null;

        static bool Plain(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || Array.IndexOf(unityStructs, t) >= 0 ||
            (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsGenericType && !typeof(Object).IsAssignableFrom(t) &&
             !(t.Namespace ?? "").StartsWith("System"));

        static bool Serialized(Type t)
        {
            Type e = Element(t);
            return e != null ? (t.IsArray ? t.GetArrayRank() == 1 : true) && Element(e) == null && Plain(e) : Plain(t);
        }

        // Public fields, base class first; not static, readonly or [NonSerialized], and of a type the engine writes.
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Private fields marked [SerializeField] are skipped here, though Unity writes and reads
        /// them; fields holding engine objects are skipped too, where Unity's ToJson writes an
        /// instanceID for each.
        /// </summary>
        static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out FieldInfo[] found)) return found;
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            var list = new List<FieldInfo>();
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.IsPublic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Serialized(f.FieldType))
                        list.Add(f);
            return fields[type] = list.ToArray();
        }

        sealed class FieldResolver : DefaultContractResolver
        {
            protected override JsonContract CreateContract(Type objectType)
            {
                JsonContract contract = base.CreateContract(objectType);
                if (objectType == typeof(Rect)) contract.Converter = new RectConverter();
                else if (contract is JsonObjectContract o) { o.DefaultCreator = () => Create(objectType); o.DefaultCreatorNonPublic = false; }
                return contract;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var list = new List<JsonProperty>();
                foreach (FieldInfo f in Fields(type))
                {
                    JsonProperty p = CreateProperty(f, memberSerialization);
                    p.PropertyName = f.Name; p.Readable = p.Writable = true; p.Ignored = false;
                    p.ValueProvider = new FieldValue(f);
                    list.Add(p);
                }
                return list;
            }
        }

        // Writes what the engine writes for nulls: "" for strings, [] for arrays and lists, a default object for classes.
        sealed class FieldValue : IValueProvider
        {
            readonly FieldInfo field;
            public FieldValue(FieldInfo field) { this.field = field; }
            public void SetValue(object target, object value) => field.SetValue(target, value);
            public object GetValue(object target)
            {
                object v = field.GetValue(target);
                if (v != null) return v;
                Type t = field.FieldType;
                return t == typeof(string) ? "" : t.IsArray ? Array.CreateInstance(t.GetElementType(), 0) : Create(t);
            }
        }

        sealed class RectConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(Rect);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var r = (Rect)value;
                writer.WriteStartObject();
                writer.WritePropertyName("x"); writer.WriteValue(r.x);
                writer.WritePropertyName("y"); writer.WriteValue(r.y);
                writer.WritePropertyName("width"); writer.WriteValue(r.width);
                writer.WritePropertyName("height"); writer.WriteValue(r.height);
                writer.WriteEndObject();
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var r = existingValue is Rect e ? e : new Rect(0, 0, 0, 0);
                var o = Newtonsoft.Json.Linq.JObject.Load(reader);
                return new Rect((float?)o["x"] ?? r.x, (float?)o["y"] ?? r.y, (float?)o["width"] ?? r.width, (float?)o["height"] ?? r.height);
            }
        }
    }
}
