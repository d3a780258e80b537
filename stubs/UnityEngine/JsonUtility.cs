// Stands in for Unity's JsonUtility: JSON of the public and [SerializeField] fields of [Serializable] classes, as Unity's serializer sees them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Turns an object's serializable fields into JSON and back by reflection. Fields picks the
    /// public or [SerializeField] fields of supported types, base class first. ToJson walks them
    /// through WriteObject and WriteValue into a StringBuilder. FromJson parses with
    /// System.Text.Json, then Fill and TryConvert set only the fields the JSON names, leaving the
    /// rest as New built them. Both directions stop descending at a depth of ten, and a JSON value
    /// of the wrong kind for its field is skipped rather than thrown.
    /// </summary>
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        // Fields Unity serializes, base class first: public or [SerializeField], not static/readonly/[NonSerialized], of a serializable type.
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Insert(0, b);
            foreach (var c in chain)
                foreach (var f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (Supported(f.FieldType)) yield return f;
                }
        }

        static bool IsPrimitive(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);
        static Type Element(Type t) => t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        static bool IsComposite(Type t) => !typeof(Object).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericType &&
            t.Assembly != typeof(object).Assembly &&
            (t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine"));
        static bool Supported(Type t)
        {
            if (t == typeof(IntPtr) || t == typeof(UIntPtr)) return false;
            if (IsPrimitive(t) || IsComposite(t)) return true;
            var e = Element(t);
            return e != null && (t.IsArray ? t.GetArrayRank() == 1 : true) && Element(e) == null && (IsPrimitive(e) || IsComposite(e));
        }

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (IsPrimitive(t) || Element(t) != null) return "{}";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        static void Indent(StringBuilder sb, bool pretty, int level) { if (pretty) sb.Append('\n').Append(' ', level * 4); }

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int level)
        {
            sb.Append('{');
            bool first = true;
            if (level < MaxDepth)
                foreach (var f in Fields(obj.GetType()))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Indent(sb, pretty, level + 1);
                    WriteString(sb, f.Name);
                    sb.Append(pretty ? ": " : ":");
                    WriteValue(sb, f.FieldType, f.GetValue(obj), pretty, level + 1);
                }
            if (!first) Indent(sb, pretty, level);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, Type t, object v, bool pretty, int level)
        {
            if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(char)) { sb.Append((int)(char)v); return; }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            var e = Element(t);
            if (e != null)
            {
                sb.Append('[');
                int n = 0;
                if (v != null)
                    foreach (var item in (IEnumerable)v)
                    {
                        if (n++ > 0) sb.Append(',');
                        Indent(sb, pretty, level + 1);
                        WriteValue(sb, e, item ?? New(e), pretty, level + 1);
                    }
                if (n > 0) Indent(sb, pretty, level);
                sb.Append(']');
                return;
            }
            WriteObject(sb, v ?? New(t), pretty, level);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            sb.Append('"');
        }

        static object New(Type t) => t == typeof(string) ? "" : t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (IsPrimitive(type) || Element(type) != null) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = New(type);
            Read(json, ref obj);
            return obj;
        }

        static void Read(string json, ref object obj)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                Fill(doc.RootElement, ref obj, 0);
            }
        }

        // Sets the fields named in the JSON object; the others keep their values.
        static void Fill(JsonElement el, ref object obj, int depth)
        {
            if (depth >= MaxDepth) return;
            foreach (var f in Fields(obj.GetType()))
                if (el.TryGetProperty(f.Name, out var v))
                {
                    object cur = f.GetValue(obj);
                    if (TryConvert(v, f.FieldType, cur, depth, out var val)) f.SetValue(obj, val);
                }
        }

        static bool TryConvert(JsonElement v, Type t, object cur, int depth, out object val)
        {
            val = null;
            try
            {
                switch (v.ValueKind)
                {
                    case JsonValueKind.String:
                        if (t == typeof(string)) { val = v.GetString(); return true; }
                        if (t == typeof(char)) { var s = v.GetString(); val = s.Length > 0 ? s[0] : '\0'; return true; }
                        if (t.IsPrimitive || t.IsEnum) return Number(v.GetString(), t, out val);
                        return false;
                    case JsonValueKind.Number:
                        if (t == typeof(string)) { val = v.GetRawText(); return true; }
                        return (t.IsPrimitive || t.IsEnum) && Number(v.GetRawText(), t, out val);
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        if (t == typeof(bool)) { val = v.GetBoolean(); return true; }
                        if (t.IsPrimitive && t != typeof(char)) { val = Convert.ChangeType(v.GetBoolean() ? 1 : 0, t); return true; }
                        return false;
                    case JsonValueKind.Array:
                        var e = Element(t);
                        if (e == null) return false;
                        var items = new List<object>();
                        foreach (var item in v.EnumerateArray())
                            items.Add(TryConvert(item, e, null, depth + 1, out var x) ? x : IsPrimitive(e) ? (e == typeof(string) ? "" : Activator.CreateInstance(e)) : New(e));
                        if (t.IsArray) { var a = Array.CreateInstance(e, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); val = a; }
                        else { var l = (IList)Activator.CreateInstance(t); foreach (var x in items) l.Add(x); val = l; }
                        return true;
                    case JsonValueKind.Object:
                        if (IsPrimitive(t) || Element(t) != null) return false;
                        object o = cur ?? New(t);
                        Fill(v, ref o, depth + 1);
                        val = o;
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException) { return false; }
        }

        static bool Number(string s, Type t, out object val)
        {
            val = null;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return false;
            if (t == typeof(float)) val = (float)d;
            else if (t == typeof(double)) val = d;
            else if (t == typeof(bool)) val = d != 0;
            else if (t == typeof(long) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) val = l;
            else if (t == typeof(ulong) && ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var u)) val = u;
            else if (t.IsEnum) val = Enum.ToObject(t, (long)Math.Truncate(d));
            else val = Convert.ChangeType(Math.Truncate(d), t, CultureInfo.InvariantCulture);
            return true;
        }
    }
}
