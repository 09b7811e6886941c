// Stand-in for Unity's Material and Shader (engine not rebuilt): a material keeps the property values set
// on it (by id or name) so that the game can read them back; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        private Shader() { }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        [SerializeField] private Shader m_shader;
        // Runtime copies of the property tables; the copy constructor carries them over.
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();

        private Material() { }
        public Material(Shader shader) { m_shader = shader; }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            name = source.name;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.vectors) vectors[p.Key] = p.Value;
        }

        public void SetFloat(int nameID, float value) => floats[nameID] = value;

        public void SetColor(int nameID, Color value) => colors[nameID] = value;

        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public Vector4 GetVector(int nameID) => vectors.TryGetValue(nameID, out var v) ? v : default;
    }
}
