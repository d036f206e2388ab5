// Stand-in for Unity's JsonUtility with Unity's rules; Newtonsoft.Json reads and writes the text. Public instance
// fields only (no properties, no [NonSerialized], no readonly); nested classes only when [Serializable]; arrays and
// List<T>; a missing key keeps the field's initialiser; unknown keys are ignored; a nested class is never left null;
// null strings are written as "", enums as numbers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#pragma warning disable SYSLIB0050 // the [Serializable]/[NonSerialized] flags are exactly Unity's rule here

namespace UnityEngine
{
    /// <summary>
    /// Maps JSON text to objects and back with Unity's field rules: FromJson parses the text into a
    /// JObject, and Read then walks the fields that Fields yields, base class first, handing each
    /// token to Convert, which recurses through Read for nested classes and for list elements.
    /// ToJson goes the other way, with Write and Value building a JObject that is then printed.
    /// Both directions count depth from the root object and stop nesting serializable classes at
    /// MaxDepth.
    /// </summary>
    public static class JsonUtility
    {
        /// <summary>Unity stops nesting serializable classes at this depth.</summary>
        const int MaxDepth = 10;

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            // For a null or empty string this returns a default instance when the type is a value
            // type, while Unity returns null there, so FromJson<T> on a struct throws in Unity but
            // yields a zeroed struct here.
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            JToken root;
            try
            {
                using var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
                root = JToken.ReadFrom(reader);
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            if (!(root is JObject obj)) throw new ArgumentException("JSON must represent an object type.");
            // Unity rejects abstract types and UnityEngine.Object subclasses with an
            // ArgumentException before reading; this stub has no such check and leaves it to
            // Activator.CreateInstance, which throws its own exception for an abstract type.
            object target = Activator.CreateInstance(type, true);
            Read(obj, target, 0);
            return target;
        }

        /// <summary>Fills an existing object (a prefab's component) from parsed JSON by the same rules; keys not given keep their values.</summary>
        internal static void FromJsonOverwrite(JObject obj, object objectToOverwrite) => Read(obj, objectToOverwrite, 0);

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sw = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                Write(obj, 0).WriteTo(w);
            return sw.ToString();
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Insert(0, b);
            foreach (var b in chain)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && Supported(f.FieldType)) yield return f;
        }

        static bool Serializable(Type t)
            => (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsAbstract && !t.IsInterface && !t.IsPrimitive
               && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t) && t != typeof(string) && !t.IsEnum && !t.IsArray
               && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) && !typeof(IEnumerable).IsAssignableFrom(t);

        static bool Plain(Type t) => (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr)) || t == typeof(string) || t.IsEnum;

        static Type Element(Type t)
        {
            if (t.IsArray && t.GetArrayRank() == 1) return t.GetElementType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        static bool Supported(Type t)
        {
            if (Plain(t) || Serializable(t)) return true;
            var e = Element(t);
            return e != null && (Plain(e) || Serializable(e));
        }

        // --- reading -------------------------------------------------------------------------------

        static void Read(JObject obj, object target, int depth)
        {
            foreach (var f in Fields(target.GetType()))
            {
                var tok = obj[f.Name];
                object cur = f.GetValue(target);
                if (tok == null && !Serializable(f.FieldType)) continue;
                if (Convert(tok ?? new JObject(), f.FieldType, cur, depth + 1, out var v)) f.SetValue(target, v);
            }
        }

        static bool Convert(JToken tok, Type t, object cur, int depth, out object value)
        {
            value = null;
            try
            {
                if (t == typeof(string))
                {
                    if (tok.Type == JTokenType.Null) { value = ""; return true; }
                    if (tok.Type != JTokenType.String) return false;
                    value = (string)tok; return true;
                }
                if (t == typeof(bool))
                {
                    if (tok.Type == JTokenType.Boolean) { value = (bool)tok; return true; }
                    if (tok.Type == JTokenType.Integer) { value = (long)tok != 0; return true; }
                    return false;
                }
                if (t.IsEnum || t.IsPrimitive)
                {
                    if (tok.Type != JTokenType.Integer && tok.Type != JTokenType.Float) return false;
                    var under = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                    object n = under == typeof(float) || under == typeof(double) ? (object)(double)tok
                        : tok.Type == JTokenType.Float ? (object)Math.Truncate((double)tok) : (tok as JValue).Value;
                    n = System.Convert.ChangeType(n, under, System.Globalization.CultureInfo.InvariantCulture);
                    value = t.IsEnum ? Enum.ToObject(t, n) : n;
                    return true;
                }
                var elem = Element(t);
                if (elem != null)
                {
                    var items = new List<object>();
                    if (tok is JArray arr)
                        foreach (var it in arr)
                        {
                            if (Serializable(elem))
                            {
                                if (depth >= MaxDepth) break;
                                var o = Activator.CreateInstance(elem, true);
                                if (it is JObject jo) Read(jo, o, depth); else Read(new JObject(), o, depth);
                                items.Add(o);
                            }
                            else items.Add(Convert(it, elem, null, depth, out var e) ? e : (elem.IsValueType ? Activator.CreateInstance(elem) : elem == typeof(string) ? "" : null));
                        }
                    else if (tok.Type != JTokenType.Null) return false;
                    if (t.IsArray)
                    {
                        var a = Array.CreateInstance(elem, items.Count);
                        for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                        value = a;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(t);
                        foreach (var i in items) list.Add(i);
                        value = list;
                    }
                    return true;
                }
                if (Serializable(t))
                {
                    if (depth > MaxDepth) return false;
                    var o = cur ?? Activator.CreateInstance(t, true);
                    Read(tok as JObject ?? new JObject(), o, depth);
                    value = o;
                    return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException) { }
            return false;
        }

        // --- writing -------------------------------------------------------------------------------

        static JObject Write(object o, int depth)
        {
            var obj = new JObject();
            foreach (var f in Fields(o.GetType()))
            {
                var v = Value(f.GetValue(o), f.FieldType, depth + 1);
                if (v != null) obj[f.Name] = v;
            }
            return obj;
        }

        static JToken Value(object v, Type t, int depth)
        {
            if (t == typeof(string)) return new JValue((string)v ?? "");
            if (t.IsEnum) return new JValue(System.Convert.ToInt64(v));
            if (t.IsPrimitive) return t == typeof(char) ? new JValue((int)(char)v) : new JValue(v);
            var elem = Element(t);
            if (elem != null)
            {
                var arr = new JArray();
                if (v is IEnumerable items)
                    foreach (var it in items)
                    {
                        if (Serializable(elem) && depth >= MaxDepth) break;
                        arr.Add(Value(it, elem, depth) ?? new JObject());
                    }
                return arr;
            }
            if (depth > MaxDepth) return null;
            return Write(v ?? Activator.CreateInstance(t, true), depth);
        }
    }
}
