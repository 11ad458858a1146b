// Stand-in for Unity's Resources, TextAsset, Font, PlayerPrefs and JsonUtility: the members the game
// calls. Resources are files under DunyaKlasik_Data/Resources beside UnityPlayer.dll; PlayerPrefs
// live in a file under persistentDataPath; JsonUtility follows Unity's serialization rules on top
// of Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly string m_Text;
        internal TextAsset(string text) { m_Text = text; }
        public string text => m_Text;
    }

    // Fonts carry no glyph tables here (nothing is rendered): every character counts as present.
    public class Font : Object
    {
        internal Font(string name) { this.name = name; }
        public bool HasCharacter(char c) => true;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();
        static Font s_BuiltinFont;

        internal static string Folder => Path.Combine(Application.dataPath, "Resources");

        // A path with no file gives a real null, as in Unity (the game uses ?? on the result).
        public static T Load<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + "|" + path;
            if (!s_Cache.TryGetValue(key, out Object loaded) || (loaded is Object o && o.m_Destroyed))
                s_Cache[key] = loaded = LoadFile(typeof(T), Path.Combine(Folder, path));
            return loaded as T;
        }

        /// <summary>
        /// The path is ignored: every call gives the one LegacyRuntime Font, or null when T cannot
        /// hold a Font, whereas Unity looks the built-in resource up by its path.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (s_BuiltinFont == null) s_BuiltinFont = new Font("LegacyRuntime");
            return s_BuiltinFont as T;
        }

        /// <summary>
        /// Only a .json file becomes a TextAsset and only a .ttf file becomes a Font; Unity also
        /// loads text assets from .txt, .bytes, .csv or .xml files and fonts from .otf files, which
        /// give null in this stub.
        /// </summary>
        static Object LoadFile(Type type, string basePath)
        {
            string name = Path.GetFileName(basePath);
            if (type.IsAssignableFrom(typeof(TextAsset)) && File.Exists(basePath + ".json"))
                return new TextAsset(File.ReadAllText(basePath + ".json")) { name = name };
            if (type.IsAssignableFrom(typeof(Font)) && File.Exists(basePath + ".ttf")) return new Font(name);
            return null;
        }

        internal static void ClearCache() { s_Cache.Clear(); s_BuiltinFont = null; }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, int> s_Values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");

        static Dictionary<string, int> Values
        {
            get
            {
                if (s_Values == null)
                    s_Values = File.Exists(FilePath)
                        ? JsonConvert.DeserializeObject<Dictionary<string, int>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, int>()
                        : new Dictionary<string, int>();
                return s_Values;
            }
        }

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out int value) ? value : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));

        internal static void SaveIfLoaded() { if (s_Values != null) Save(); }
        internal static void ClearCache() => s_Values = null;
    }

    // Unity's rules: public instance fields (not readonly, not [NonSerialized]) of primitive, enum,
    // string, [Serializable] class/struct, array or List<T> type; no properties, no dictionaries,
    // enums as numbers. FromJson runs the default constructor (field initializers) and then overwrites
    // the keys present. ToJson writes a null nested class as an object of defaults, a null string
    // as "" and a null array or list as [].
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            try { return JsonConvert.DeserializeObject<T>(json, s_Settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            using (var writer = new JsonTextWriter(new StringWriter(sb)) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                JsonSerializer.Create(s_Settings).Serialize(writer, obj);
            return sb.ToString();
        }

        /// <summary>
        /// Only public fields pass, so a private [SerializeField] field, which Unity's JsonUtility
        /// writes and reads, is skipped here.
        /// </summary>
        internal static bool IsSerializableField(FieldInfo f) =>
            f.IsPublic && !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && IsSerializableType(f.FieldType, true);

        static bool IsSerializableType(Type t, bool allowContainer)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return false;
            Type element = t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType()
                : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
            if (element != null) return allowContainer && IsSerializableType(element, false);
            // The stub's Vector2 and Vector3 carry no [Serializable], so fields of those types are
            // dropped here, while Unity writes them as objects of their components.
            return !t.IsAbstract && !t.IsGenericType && t.IsDefined(typeof(SerializableAttribute), false)
                && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
        }

        internal static object DefaultValue(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            return t.IsClass ? Activator.CreateInstance(t, true) : null;
        }

        sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var chain = new Stack<Type>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType) chain.Push(t);
                var members = new List<MemberInfo>();
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        if (IsSerializableField(f)) members.Add(f);
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.ValueProvider = new NullToDefault(property.ValueProvider, ((FieldInfo)member).FieldType);
                return property;
            }
        }

        sealed class NullToDefault : IValueProvider
        {
            readonly IValueProvider m_Inner;
            readonly Type m_Type;

            public NullToDefault(IValueProvider inner, Type type) { m_Inner = inner; m_Type = type; }

            public object GetValue(object target) => m_Inner.GetValue(target) ?? DefaultValue(m_Type);
            public void SetValue(object target, object value) => m_Inner.SetValue(target, value);
        }
    }
}
