// Stand-in for UnityEngine.JsonUtility: JSON to and from objects by the engine's serialization rules:
// public and [SerializeField] fields (not static, readonly or [NonSerialized]); nested classes and
// structs only when [Serializable]; arrays and List<T>; enums as numbers; no properties or dictionaries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const int MaxDepth = 10;

        static readonly Dictionary<Type, List<FieldInfo>> s_Fields = new Dictionary<Type, List<FieldInfo>>();

        // Serialized fields of a type, base classes first, in declaration order.
        static List<FieldInfo> Fields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out List<FieldInfo> list)) return list;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(MonoBehaviour)
                     && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(ValueType); t = t.BaseType)
                    chain.Insert(0, t);
                list = new List<FieldInfo>();
                foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(Flags))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (!Supported(f.FieldType)) continue;
                    list.Add(f);
                }
                s_Fields[type] = list;
                return list;
            }
        }

        static bool Supported(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Supported(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Supported(t.GetGenericArguments()[0]);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) return false;
            return (t.IsValueType || (t.IsClass && !t.IsAbstract)) && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t)
                   && !typeof(IDictionary).IsAssignableFrom(t) && t != typeof(decimal) && t != typeof(DateTime);
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsArray || obj is IList) return "{}";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        static void NewLine(StringBuilder sb, bool pretty, int indent)
        {
            if (!pretty) return;
            sb.Append('\n').Append(' ', indent * 4);
        }

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            if (depth <= MaxDepth)
            {
                foreach (FieldInfo f in Fields(obj.GetType()))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, pretty, depth + 1);
                    WriteString(sb, f.Name);
                    sb.Append(pretty ? ": " : ":");
                    WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
                }
            }
            if (!first) NewLine(sb, pretty, depth);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object value, Type type, bool pretty, int depth)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) WriteString(sb, (string)value ?? "");
            else if (type == typeof(bool)) sb.Append((bool)value ? "true" : "false");
            else if (type == typeof(float)) sb.Append(((float)value).ToString("R", inv));
            else if (type == typeof(double)) sb.Append(((double)value).ToString("R", inv));
            else if (type == typeof(char)) sb.Append((int)(char)value);
            else if (type.IsEnum) sb.Append(Convert.ToInt64(value, inv).ToString(inv));
            else if (type.IsPrimitive) sb.Append(Convert.ToString(value, inv));
            else if (typeof(Object).IsAssignableFrom(type))
                sb.Append("{\"instanceID\":").Append(value is Object o && o ? o.GetInstanceID() : 0).Append('}');
            else if (type.IsArray || value is IList || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (value is IList list)
                {
                    foreach (object item in list)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        NewLine(sb, pretty, depth + 1);
                        WriteValue(sb, item, element, pretty, depth + 1);
                    }
                }
                if (!first) NewLine(sb, pretty, depth);
                sb.Append(']');
            }
            else WriteObject(sb, value ?? Create(type), pretty, depth);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        static object Create(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            return type.GetConstructor(Flags & ~BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = Create(type);
            Overwrite(json, ref obj);
            return obj;
        }

        static void Overwrite(string json, ref object obj)
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadObject(doc.RootElement, ref obj, 0);
            }
        }

        static void ReadObject(JsonElement e, ref object obj, int depth)
        {
            if (depth > MaxDepth) return;
            List<FieldInfo> fields = Fields(obj.GetType());
            foreach (JsonProperty p in e.EnumerateObject())
            {
                FieldInfo f = fields.Find(x => x.Name == p.Name);
                if (f == null) continue;
                object current = f.GetValue(obj);
                if (TryRead(p.Value, f.FieldType, current, depth + 1, out object value)) f.SetValue(obj, value);
            }
        }

        // A value of the type from JSON; false when the JSON does not fit (the field keeps its value).
        static bool TryRead(JsonElement e, Type type, object current, int depth, out object value)
        {
            value = null;
            CultureInfo inv = CultureInfo.InvariantCulture;
            try
            {
                if (type == typeof(string))
                {
                    if (e.ValueKind == JsonValueKind.String) value = e.GetString();
                    else if (e.ValueKind == JsonValueKind.Number) value = e.GetRawText();
                    else return false;
                    return true;
                }
                if (type == typeof(bool))
                {
                    if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) value = e.GetBoolean();
                    else if (e.ValueKind == JsonValueKind.Number) value = e.GetDouble() != 0;
                    else return false;
                    return true;
                }
                if (type.IsEnum)
                {
                    if (e.ValueKind == JsonValueKind.Number) value = Enum.ToObject(type, e.GetInt64());
                    else if (e.ValueKind == JsonValueKind.String && Enum.TryParse(type, e.GetString(), out object parsed)) value = parsed;
                    else return false;
                    return true;
                }
                if (type.IsPrimitive)
                {
                    if (e.ValueKind != JsonValueKind.Number && e.ValueKind != JsonValueKind.String) return false;
                    string raw = e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
                    if (type == typeof(float) || type == typeof(double))
                        value = Convert.ChangeType(double.Parse(raw, NumberStyles.Float, inv), type, inv);
                    else if (type == typeof(char)) value = (char)long.Parse(raw, inv);
                    else if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0)
                        value = Convert.ChangeType(Math.Truncate(double.Parse(raw, NumberStyles.Float, inv)), type, inv);
                    else value = Convert.ChangeType(decimal.Parse(raw, NumberStyles.Float, inv), type, inv);
                    return true;
                }
                if (typeof(Object).IsAssignableFrom(type)) return false;
                if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    if (e.ValueKind != JsonValueKind.Array) return false;
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray())
                        items.Add(TryRead(item, element, null, depth + 1, out object v) ? v : Default(element));
                    if (type.IsArray)
                    {
                        var arr = Array.CreateInstance(element, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        value = arr;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (object item in items) list.Add(item);
                        value = list;
                    }
                    return true;
                }
                if (e.ValueKind != JsonValueKind.Object) return false;
                object target = current ?? Create(type);
                ReadObject(e, ref target, depth);
                value = target;
                return true;
            }
            catch (Exception x) when (x is FormatException || x is OverflowException || x is InvalidCastException)
            {
                return false;
            }
        }

        static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? "" : null;
    }
}
