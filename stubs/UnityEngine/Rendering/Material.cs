// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock (Unity engine is not rebuilt; see README).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        // One id per property name for the whole run, as Unity does.
        public static int PropertyToID(string name)
        {
            int id;
            if (!s_PropertyIds.TryGetValue(name, out id))
            {
                id = s_PropertyIds.Count + 1;
                s_PropertyIds.Add(name, id);
            }
            return id;
        }

        // No shader files: a placeholder shader per name (for the scene builders).
        public static Shader Find(string name)
        {
            Shader shader;
            if (!s_Shaders.TryGetValue(name, out shader) || shader == null)
            {
                shader = new Shader();
                shader.name = name;
                s_Shaders[name] = shader;
            }
            return shader;
        }
    }

    public sealed class ShaderVariantCollection : Object
    {
        // No GPU: there is nothing to warm up.
        public void WarmUp()
        {
        }
    }

    // Values set on a material, by property id; no shader is compiled, so a property exists once it has a value.
    // Keywords only select shader variants, so none are kept.
    public class Material : Object
    {
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();
        private int m_RenderQueue = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_RenderQueue = source.m_RenderQueue;
            foreach (KeyValuePair<int, object> pair in source.m_Values)
            {
                m_Values.Add(pair.Key, pair.Value);
            }
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get { return m_RenderQueue; }
            set { m_RenderQueue = value; }
        }

        public Color color
        {
            get { return Get(Shader.PropertyToID("_Color"), new Color(0f, 0f, 0f, 0f)); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return Get<Texture>(Shader.PropertyToID("_MainTex"), null); }
            set { SetTexture("_MainTex", value); }
        }

        public void EnableKeyword(string keyword)
        {
        }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        public bool HasProperty(int nameID) { return m_Values.ContainsKey(nameID); }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { m_Values[nameID] = value; }
        public float GetFloat(int nameID) { return Get(nameID, 0f); }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { m_Values[nameID] = value; }

        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { m_Values[nameID] = value; }
        public Vector4 GetVector(string name) { return Get(Shader.PropertyToID(name), new Vector4(0f, 0f, 0f, 0f)); }

        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { m_Values[nameID] = value; }
        public Texture GetTexture(string name) { return Get<Texture>(Shader.PropertyToID(name), null); }
        public Vector2 GetTextureOffset(string name) { Vector4 st = GetST(Shader.PropertyToID(name)); return new Vector2(st.z, st.w); }

        // Offset and scale live in the texture's "_ST" vector (scale in xy, offset in zw), kept under the negated id.
        public void SetTextureOffset(int nameID, Vector2 value)
        {
            Vector4 st = GetST(nameID);
            m_Values[-nameID] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public void SetTextureScale(int nameID, Vector2 value)
        {
            Vector4 st = GetST(nameID);
            m_Values[-nameID] = new Vector4(value.x, value.y, st.z, st.w);
        }

        private Vector4 GetST(int nameID)
        {
            return Get(-nameID, new Vector4(1f, 1f, 0f, 0f));
        }

        private T Get<T>(int nameID, T fallback)
        {
            object value;
            return m_Values.TryGetValue(nameID, out value) && value is T ? (T)value : fallback;
        }
    }

    // Per-draw overrides for Graphics.DrawMesh*; the draws are not rendered, so it holds nothing.
    public sealed class MaterialPropertyBlock
    {
    }
}
