// The start program's scene table: engine scenes are not written, so opening a scene places the components
// that scene holds and fills their serialized references as the engine's scene loading would, before any
// Awake: APIConfig and other settings from Resources, every other reference a new object of its declared type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LorlaVo.Authentication;
using LorlaVo.Managers;
using LorlaVo.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorlaVo.Host
{
    public static class SceneTable
    {
        public const string FirstScene = "LoginScene";

        /// <summary>Each scene the game opens, with the components that scene holds.</summary>
        public static readonly Dictionary<string, Type[]> Scenes = new Dictionary<string, Type[]>
        {
            ["LoginScene"] = new[] { typeof(EventBus), typeof(WebSocketManager), typeof(LoginSceneController) },
            ["WelcomeChoice"] = new[] { typeof(WelcomeChoiceController) },
            ["WelcomeScene1"] = new[] { typeof(WelcomeScene1Controller) },
            ["NewspaperIntro"] = new[] { typeof(NewspaperIntroController) },
            ["VideoIntro"] = new[] { typeof(VideoIntroController) },
            ["WelcomeScene2"] = new[] { typeof(WelcomeScene2Controller) },
            ["WelcomeAvatarSelection"] = new[] { typeof(WelcomeSceneAvatarSelectionController) },
            ["WelcomeScene3"] = new[] { typeof(WelcomeScene3Controller) },
            ["MainHub"] = new[] { typeof(MainHubController), typeof(AccountDeletionController) },
            ["PlayerPersonalisationScene"] = new[] { typeof(PlayerPersonalisationSceneController) },
        };

        /// <summary>The prefabs that scenes refer to, by the name of the field that holds them, with the components each holds.</summary>
        public static readonly Dictionary<string, Type[]> Prefabs = new Dictionary<string, Type[]>
        {
            ["skipIntroOverlayPrefab"] = new[] { typeof(SkipIntroController) },
            ["editNamePopupPrefab"] = new[] { typeof(EditNamePopup) },
        };

        /// <summary>Makes this table the engine's scene source and asks for the scene (it opens on the next frame).</summary>
        public static void Open(string scene)
        {
            SceneManager.SceneBuilder = Build;
            SceneManager.LoadScene(scene);
        }

        private static void Build(string scene)
        {
            if (!Scenes.TryGetValue(scene, out var types))
            {
                Debug.LogError($"Scene '{scene}' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            new Wiring().Place(types);
            Debug.Log($"[Host] Scene {scene} opened");
        }

        private sealed class Wiring
        {
            private const int MaxDepth = 4;
            private readonly Dictionary<Type, Component> placed = new Dictionary<Type, Component>();
            private readonly List<GameObject> roots = new List<GameObject>();
            private GameObject prefabs;

            public void Place(Type[] types)
            {
                foreach (var type in types)
                {
                    var go = new GameObject(type.Name);
                    go.SetActive(false);
                    roots.Add(go);
                    placed[type] = go.AddComponent(type);
                }
                foreach (var type in types) Fill(placed[type], placed[type].gameObject, 0);
                foreach (var go in roots) go.SetActive(true);
            }

            private void Fill(object target, GameObject owner, int depth)
            {
                for (var t = target.GetType(); t != null && t != typeof(UnityEngine.Object) && t != typeof(object); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                        if (f.GetValue(target) is object current && !(current is UnityEngine.Object o && o == null)) continue;
                        object value = Make(f.FieldType, f.Name, owner, depth);
                        if (value != null) f.SetValue(target, value);
                    }
                }
            }

            private object Make(Type type, string name, GameObject owner, int depth)
            {
                if (type == typeof(string)) return "";
                if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
                if (!typeof(UnityEngine.Object).IsAssignableFrom(type))
                {
                    if (!type.IsClass || type.IsAbstract || !type.IsDefined(typeof(SerializableAttribute)) || depth >= MaxDepth
                        || typeof(Delegate).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null) return null;
                    var data = Activator.CreateInstance(type);
                    Fill(data, owner, depth + 1);
                    return data;
                }
                if (typeof(ScriptableObject).IsAssignableFrom(type))
                    return Resources.Load(type.Name, type) ?? (type.IsAbstract ? null : ScriptableObject.CreateInstance(type));
                if (type == typeof(GameObject)) return Prefab(Child(name, owner).gameObject, name, depth);
                if (typeof(Transform).IsAssignableFrom(type)) return Child(name, owner);
                if (typeof(Component).IsAssignableFrom(type))
                {
                    if (placed.TryGetValue(type, out var existing)) return existing;
                    if (depth >= MaxDepth) return null;
                    Type concrete = type.IsAbstract ? type.Assembly.GetTypes().FirstOrDefault(t => type.IsAssignableFrom(t) && !t.IsAbstract) : type;
                    if (concrete == null || type.IsInterface) return null;
                    var c = Child(name, owner).gameObject.AddComponent(concrete);
                    if (concrete.Assembly != typeof(MonoBehaviour).Assembly) placed[type] = c;
                    Fill(c, c.gameObject, depth + 1);
                    return c;
                }
                return Resources.Load(name, type);
            }

            private GameObject Prefab(GameObject go, string name, int depth)
            {
                if (Prefabs.TryGetValue(name, out var components))
                    foreach (var type in components) Fill(go.AddComponent(type), go, depth + 1);
                return go;
            }

            // A referenced object is a child of the object that refers to it; a prefab sits under an inactive holder,
            // so that its scripts do not run until the game instantiates it.
            private Transform Child(string name, GameObject owner)
            {
                var go = new GameObject(name);
                if (name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (prefabs == null)
                    {
                        prefabs = new GameObject("[Prefabs]");
                        prefabs.SetActive(false);
                    }
                    go.transform.SetParent(prefabs.transform, false);
                }
                else go.transform.SetParent(owner.transform, false);
                return go.transform;
            }
        }
    }
}
