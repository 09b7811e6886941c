// Stand-in for Unity's UnityEngine.Resources (engine not rebuilt): a ScriptableObject asset is read from
// Resources/<path>.json beside the program (null when there is none, as for a missing asset); art (sprites,
// textures, audio, video clips, materials, fonts, prefabs) is a blank placeholder named after the path, as the game
// expects its art to exist. Each path gives the same object until it is destroyed, as in Unity. In a settings
// file, a reference to another asset (a prefab, a sprite) is written as that asset's Resources path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly HashSet<string> ArtTypes = new HashSet<string>
        {
            "UnityEngine.Sprite", "UnityEngine.Texture2D", "UnityEngine.AudioClip", "UnityEngine.Material",
            "UnityEngine.Font", "TMPro.TMP_FontAsset", "UnityEngine.U2D.SpriteAtlas", "UnityEngine.GameObject", "UnityEngine.Video.VideoClip",
        };

        private static readonly Dictionary<(string, Type), Object> Loaded = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path) || systemTypeInstance == null) return null;
            var key = (path, systemTypeInstance);
            if (Loaded.TryGetValue(key, out var cached) && cached != null) return cached;
            Object asset = Make(path, systemTypeInstance);
            if (asset != null) Loaded[key] = asset;
            return asset;
        }

        private static Object Make(string path, Type type)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (!File.Exists(file)) return null;
                string json = File.ReadAllText(file);
                var so = ScriptableObject.Create(type, o => JsonConvert.PopulateObject(json, o, AssetJson));
                so.name = Path.GetFileName(path);
                return so;
            }
            return IsArt(type) ? Placeholder(type, Path.GetFileName(path)) : null;
        }

        // An asset's fields are filled as Unity serializes them: public fields and [SerializeField] private ones.
        private static readonly JsonSerializerSettings AssetJson = new JsonSerializerSettings
        {
            ContractResolver = new SerializedFieldResolver(),
            Converters = { new AssetReference() },
        };

        private sealed class AssetReference : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);
            public override bool CanWrite => false;
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
                reader.Value is string path ? Load(path, objectType) : null;
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
        }

        private sealed class SerializedFieldResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            protected override List<System.Reflection.MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = base.GetSerializableMembers(objectType);
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    members.AddRange(t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
                        .Where(f => f.IsDefined(typeof(SerializeField), false) && !members.Contains(f)));
                return members;
            }

            protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (member is System.Reflection.FieldInfo f && f.IsDefined(typeof(SerializeField), false)) property.Readable = property.Writable = true;
                return property;
            }
        }

        internal static bool IsArt(Type type) => ArtTypes.Contains(type.FullName);

        /// <summary>A blank asset of an art type, named as given. A prefab is kept out of every scene.</summary>
        internal static Object Placeholder(Type type, string name)
        {
            if (type == typeof(Sprite)) return Sprite.Placeholder(name);
            if (type == typeof(AudioClip)) return AudioClip.Placeholder(name);
            if (type == typeof(Video.VideoClip)) return Video.VideoClip.Placeholder(name);
            if (type == typeof(GameObject))
            {
                var prefab = new GameObject(name);
                GameObject.All.Remove(prefab);
                return prefab;
            }
            var ctor = type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                           System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                       ?? type.GetConstructors().FirstOrDefault(c => c.GetParameters().All(p => p.ParameterType == typeof(int)));
            if (ctor == null) return null;
            var asset = (Object)ctor.Invoke(ctor.GetParameters().Select(_ => (object)4).ToArray());
            asset.name = name;
            return asset;
        }
    }
}
