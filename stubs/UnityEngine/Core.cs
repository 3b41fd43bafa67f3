// Stand-in for UnityEngine (Time, Debug, Application, SystemInfo, Input, Resources, JsonUtility, Instantiate's copy), written from this plugin's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }

    // Settable clock: nothing advances it except whoever drives the stand-in.
    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private static float? realtimeOverride;
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
        /// <summary>
        /// Unity's realtimeSinceStartup is read-only and always tracks real elapsed time. Here,
        /// assigning it pins the value for every later read; until then it reports the stopwatch
        /// started when Time is initialized.
        /// </summary>
        public static float realtimeSinceStartup { get => realtimeOverride ?? (float)clock.Elapsed.TotalSeconds; set => realtimeOverride = value; }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        private static void Write(LogType type, string text, string stack)
        {
            Console.WriteLine("[Unity " + type + "] " + text + (type == LogType.Exception && !string.IsNullOrEmpty(stack) ? Environment.NewLine + stack : ""));
            Application.RaiseLog(text, stack ?? "", type);
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", null);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.GetType().Name + ": " + exception?.Message, exception?.StackTrace);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string condition, string stack, LogType type) => logMessageReceived?.Invoke(condition, stack, type);
        /// <summary>
        /// Settable here and defaulting to a Game_Data folder beside the app's base directory. In
        /// Unity, dataPath is read-only and set by the player or editor.
        /// </summary>
        public static string dataPath { get; set; } = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game_Data");
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Settable here, with a default of Null. Unity's graphicsDeviceType is read-only and
        /// reports the graphics API actually in use.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }

    public enum KeyCode { Escape = 27, LeftShift = 304 }

    public static class Input
    {
        /// <summary>
        /// Every key query returns false in this stub. Unity reads the keyboard state for the
        /// current frame.
        /// </summary>
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
    }

    public static class Resources
    {
        /// <summary>
        /// Unity's FindObjectsOfTypeAll also returns assets, prefabs and hidden objects that are
        /// not in a scene. This stub returns only what FindObjectsOfType gives with inactive
        /// objects included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    // Instantiate: copies a GameObject hierarchy, its components and every instance field, re-pointing
    // references into the copied hierarchy; anything else keeps pointing where the original did.
    internal static class Cloner
    {
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        private static readonly FieldInfo idField = typeof(Object).GetField(nameof(Object.instanceId), BindingFlags.Instance | BindingFlags.NonPublic);

        internal static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] f)) return f;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType) list.AddRange(t.GetFields(AllInstance));
                return fieldCache[type] = list.ToArray();
            }
        }

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation, bool asPrefab = false)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObjectField;
            if (sourceGo == null)
            {
                var plain = (Object)Copy(original, new Dictionary<object, object>(ReferenceEqualityComparer.Instance), null);
                plain.name = original.name + "(Clone)";
                return plain;
            }

            // Every object of the hierarchy gets an uninitialized twin first, so references can be re-pointed.
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var objects = new List<Object>();
            Collect(sourceGo, objects);
            foreach (Object o in objects)
            {
                // Twins are made with GetUninitializedObject, so no constructor or field
                // initializer runs on a copy. Unity runs the script's constructor and field
                // initializers before it fills in serialized fields.
                object twin = FormatterServices.GetUninitializedObject(o.GetType());
                ((Object)twin).instanceId = NewId();
                map[o] = twin;
            }
            var serializableCopies = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            // Private and non-serialized fields are copied too. Unity's Instantiate copies only
            // serialized fields and leaves the rest at their initialized values, so state held in
            // plain private fields carries over here but not in Unity.
            foreach (Object o in objects) CopyFields(o, map[o], map, serializableCopies);
            foreach (Object o in objects)
            {
                var twin = (Object)map[o];
                twin.destroyed = false;
                if (twin is Behaviour b) { b.awoken = false; b.enableCalled = false; }
                if (twin is MonoBehaviour mb) mb.coroutines = new List<Coroutine>();
                if (twin is GameObject g) lock (GameObject.live) GameObject.live.Add(g);
            }

            var rootCopy = (GameObject)map[sourceGo];
            Transform rt = rootCopy.transform;
            rt.parentField = null;
            rootCopy.name = sourceGo.name + "(Clone)";
            rootCopy.prefab = asPrefab;
            // A copy without a parent goes into the active scene, as Unity places it.
            rootCopy.sceneHandle = UnityEngine.SceneManagement.SceneManager.ActiveHandle;
            rootCopy.selfActive = !asPrefab && (sourceGo.prefab || sourceGo.selfActive);
            if (position.HasValue) { rt.localPosition = position.Value; rt.localRotation = rotation ?? Quaternion.identity; }
            else if (worldPositionStays) { rt.localPosition = sourceGo.transform.position; rt.localRotation = sourceGo.transform.rotation; rt.localScale = sourceGo.transform.lossyScale; }
            if (parent != null && !parent.destroyed)
            {
                bool keepWorld = position.HasValue || worldPositionStays;
                if (keepWorld)
                {
                    Vector3 p = rt.localPosition; Quaternion r = rt.localRotation;
                    parent.children.Add(rt); rt.parentField = parent;
                    rt.position = p; rt.rotation = r;
                }
                else { parent.children.Add(rt); rt.parentField = parent; }
            }
            if (rootCopy.activeInHierarchy) rootCopy.Activate();
            return original is GameObject ? (Object)rootCopy : (Object)map[original];
        }

        private static int NewId() => Object.NewId();

        private static void Collect(GameObject go, List<Object> into)
        {
            into.Add(go);
            foreach (Component c in go.components) if (!Object.IsNull(c)) into.Add(c);
            foreach (Transform child in go.transform.children) if (!Object.IsNull(child)) Collect(child.gameObject, into);
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map, Dictionary<object, object> copies)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
                if (f != idField) f.SetValue(to, Map(f.GetValue(from), map, copies));
            if (from is GameObject go)
            {
                var list = go.components.Where(c => !Object.IsNull(c) && map.ContainsKey(c)).Select(c => (Component)map[c]).ToList();
                typeof(GameObject).GetField(nameof(GameObject.components), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(to, list);
            }
            if (from is Transform t)
            {
                var kids = t.children.Where(c => !Object.IsNull(c) && map.ContainsKey(c)).Select(c => (Transform)map[c]).ToList();
                ((Transform)to).children = kids;
            }
        }

        // Re-points one field value: objects of the hierarchy to their twins, collections element-wise,
        // [Serializable] plain classes copied; everything else is shared.
        private static object Map(object value, Dictionary<object, object> map, Dictionary<object, object> copies)
        {
            if (value == null) return null;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is Delegate || value is Type || value is MemberInfo) return value;
            if (value is Object uo) return map.TryGetValue(uo, out object twin) ? twin : value;
            if (t.IsValueType) return value;
            if (copies.TryGetValue(value, out object done)) return done;
            if (value is Array arr)
            {
                Type et = t.GetElementType();
                var copy = Array.CreateInstance(et, arr.Length);
                copies[value] = copy;
                if (et.IsPrimitive || et.IsEnum || et == typeof(string) || (et.IsValueType && !ContainsReferences(et))) Array.Copy(arr, copy, arr.Length);
                else for (int i = 0; i < arr.Length; i++) copy.SetValue(Map(arr.GetValue(i), map, copies), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)value;
                var copy = (IList)Activator.CreateInstance(t, src.Count);
                copies[value] = copy;
                foreach (object o in src) copy.Add(Map(o, map, copies));
                return copy;
            }
            // Dictionaries and hash sets are deep-copied here with their comparers. Unity does not
            // serialize them, so a Unity clone does not receive the original's dictionary or set
            // contents.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var src = (IDictionary)value;
                var copy = (IDictionary)Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(value));
                copies[value] = copy;
                foreach (DictionaryEntry e in src) copy[Map(e.Key, map, copies)] = Map(e.Value, map, copies);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>))
            {
                object copy = Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(value));
                copies[value] = copy;
                MethodInfo add = t.GetMethod("Add");
                foreach (object o in (IEnumerable)value) add.Invoke(copy, new[] { Map(o, map, copies) });
                return copy;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System"))
            {
                object copy = FormatterServices.GetUninitializedObject(t);
                copies[value] = copy;
                foreach (FieldInfo f in Fields(t)) f.SetValue(copy, Map(f.GetValue(value), map, copies));
                return copy;
            }
            return value;
        }

        private static bool ContainsReferences(Type valueType) =>
            Fields(valueType).Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || ContainsReferences(f.FieldType)));

        // A plain object (ScriptableObject, Material, Mesh ...): a field-by-field copy with a fresh identity.
        internal static object Copy(object original, Dictionary<object, object> copies, Dictionary<object, object> map)
        {
            object copy = FormatterServices.GetUninitializedObject(original.GetType());
            ((Object)copy).instanceId = NewId();
            map = map ?? new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (FieldInfo f in Fields(original.GetType())) if (f != idField) f.SetValue(copy, Map(f.GetValue(original), map, copies));
            ((Object)copy).destroyed = false;
            return copy;
        }

        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }

    // Unity's JsonUtility: public and [SerializeField] fields of [Serializable] types (and of Objects), no dictionaries.
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        /// <summary>
        /// prettyPrint is ignored, so the output is always compact. Unity indents the JSON when
        /// prettyPrint is true.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj);
            return sb.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            object target = typeof(Object).IsAssignableFrom(type) ? throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + "'.") : Activator.CreateInstance(type, true);
            var dict = new JsonReader(json).ReadValue() as Dictionary<string, object> ?? throw new ArgumentException("JSON parse error: not an object.");
            if (type.IsValueType) { object boxed = target; Fill(boxed, dict); return boxed; }
            Fill(target, dict);
            return target;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            var dict = new JsonReader(json).ReadValue() as Dictionary<string, object> ?? throw new ArgumentException("JSON parse error: not an object.");
            Fill(objectToOverwrite, dict);
        }

        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var stack = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType) stack.Insert(0, t);
            foreach (Type t in stack)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsNotSerialized && !f.IsInitOnly && IsSerializableType(f.FieldType))
                        yield return f;
        }

        private static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (t.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(t) || t.IsPointer) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace != "System" && !(t.Namespace ?? "").StartsWith("System.");
        }

        private static void WriteObject(StringBuilder sb, object obj)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in SerializedFields(obj.GetType()))
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, f.Name);
                sb.Append(':');
                WriteValue(sb, f.GetValue(obj), f.FieldType);
            }
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object v, Type declared)
        {
            if (typeof(Object).IsAssignableFrom(declared))
            {
                sb.Append("{\"instanceID\":").Append(v is Object o && o ? o.GetInstanceID() : 0).Append('}');
                return;
            }
            if (declared == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (declared.IsEnum) { sb.Append(System.Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (declared == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (declared == typeof(float)) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (declared == typeof(double)) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (declared == typeof(char)) { sb.Append((int)(char)v); return; }
            if (declared.IsPrimitive) { sb.Append(System.Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (declared.IsArray || (declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type et = declared.IsArray ? declared.GetElementType() : declared.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (v is IEnumerable items)
                    foreach (object item in items)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        WriteValue(sb, item, et);
                    }
                sb.Append(']');
                return;
            }
            WriteObject(sb, v ?? Activator.CreateInstance(declared, true));
        }

        private static void WriteString(StringBuilder sb, string s)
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
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private static void Fill(object target, Dictionary<string, object> dict)
        {
            foreach (FieldInfo f in SerializedFields(target.GetType()))
                if (dict.TryGetValue(f.Name, out object raw))
                    f.SetValue(target, ConvertValue(raw, f.FieldType, f.GetValue(target)));
        }

        private static object ConvertValue(object raw, Type type, object existing)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (raw is Dictionary<string, object> d && d.TryGetValue("instanceID", out object id))
                {
                    int n = System.Convert.ToInt32(id, CultureInfo.InvariantCulture);
                    if (n == 0) return null;
                    if (existing is Object eo && eo.GetInstanceID() == n) return existing;
                    return ObjectRegistry.Find(n, type);
                }
                return existing;
            }
            if (type == typeof(string)) return raw as string ?? raw?.ToString() ?? "";
            if (type.IsEnum) return Enum.ToObject(type, System.Convert.ToInt64(raw ?? 0, CultureInfo.InvariantCulture));
            if (type == typeof(bool)) return raw is bool b ? b : System.Convert.ToDouble(raw ?? 0, CultureInfo.InvariantCulture) != 0;
            if (type == typeof(char)) return (char)System.Convert.ToInt32(raw ?? 0, CultureInfo.InvariantCulture);
            if (type.IsPrimitive) return System.Convert.ChangeType(raw is bool bb ? (bb ? 1 : 0) : raw ?? 0, type, CultureInfo.InvariantCulture);
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type et = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = (raw as List<object> ?? new List<object>()).Select(x => ConvertValue(x, et, null)).ToList();
                if (type.IsArray)
                {
                    var arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object o in items) list.Add(o);
                return list;
            }
            object target = existing ?? Activator.CreateInstance(type, true);
            if (raw is Dictionary<string, object> fields) Fill(target, fields);
            return target;
        }

        private sealed class JsonReader
        {
            private readonly string s;
            private int i;
            public JsonReader(string s) { this.s = s; }
            private void Ws() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
            public object ReadValue()
            {
                Ws();
                if (i >= s.Length) throw new ArgumentException("JSON parse error: unexpected end.");
                char c = s[i];
                if (c == '{')
                {
                    i++;
                    var d = new Dictionary<string, object>();
                    Ws();
                    if (s[i] == '}') { i++; return d; }
                    while (true)
                    {
                        Ws();
                        string key = ReadString();
                        Ws();
                        if (s[i] != ':') throw new ArgumentException("JSON parse error: ':' expected.");
                        i++;
                        d[key] = ReadValue();
                        Ws();
                        if (s[i] == ',') { i++; continue; }
                        if (s[i] == '}') { i++; return d; }
                        throw new ArgumentException("JSON parse error: ',' or '}' expected.");
                    }
                }
                if (c == '[')
                {
                    i++;
                    var l = new List<object>();
                    Ws();
                    if (s[i] == ']') { i++; return l; }
                    while (true)
                    {
                        l.Add(ReadValue());
                        Ws();
                        if (s[i] == ',') { i++; continue; }
                        if (s[i] == ']') { i++; return l; }
                        throw new ArgumentException("JSON parse error: ',' or ']' expected.");
                    }
                }
                if (c == '"') return ReadString();
                if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
                if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
                if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
                int start = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                if (start == i) throw new ArgumentException("JSON parse error: unexpected '" + c + "'.");
                return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            private string ReadString()
            {
                if (s[i] != '"') throw new ArgumentException("JSON parse error: string expected.");
                i++;
                var sb = new StringBuilder();
                while (s[i] != '"')
                {
                    char c = s[i++];
                    if (c != '\\') { sb.Append(c); continue; }
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                        default: sb.Append(e); break;
                    }
                }
                i++;
                return sb.ToString();
            }
        }
    }

    // Instance id -> live object, so JsonUtility can resolve {"instanceID":n} again.
    internal static class ObjectRegistry
    {
        internal static Object Find(int id, Type type)
        {
            foreach (GameObject go in GameObject.live.ToArray())
            {
                if (go.GetInstanceID() == id && type.IsInstanceOfType(go)) return go;
                foreach (Component c in go.components) if (c.GetInstanceID() == id && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }
    }
}
