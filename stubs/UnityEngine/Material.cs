// Stand-in for UnityEngine.Material: a shader with property values and keywords; a data holder.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        static readonly int s_Color = Shader.PropertyToID("_Color");
        static readonly int s_MainTex = Shader.PropertyToID("_MainTex");

        Dictionary<int, object> m_Values = new Dictionary<int, object>();
        HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor(s_Color);
            set => SetColor(s_Color, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(s_MainTex);
            set => SetTexture(s_MainTex, value);
        }

        public string[] shaderKeywords
        {
            get => new List<string>(m_Keywords).ToArray();
            set => m_Keywords = new HashSet<string>(value ?? new string[0]);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Values = new Dictionary<int, object>(mat.m_Values);
            m_Keywords = new HashSet<string>(mat.m_Keywords);
        }

        T Get<T>(int id, T fallback) => m_Values.TryGetValue(id, out object v) && v is T t ? t : fallback;

        // True when the property has a value on this material.
        public bool HasProperty(int nameID) => m_Values.ContainsKey(nameID);
        /// <summary>
        /// Unity's HasProperty asks whether the shader declares the property. So a property the
        /// shader has but nothing has set is true in Unity and false in this stub.
        /// </summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// HasFloat, HasColor and HasTexture here test the type of a value already set on this
        /// material. Unity checks whether the shader declares a property of that kind, so an unset
        /// shader property gives false here.
        /// </summary>
        public bool HasFloat(int nameID) => m_Values.TryGetValue(nameID, out object v) && v is float;
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasColor(string name) => m_Values.TryGetValue(Shader.PropertyToID(name), out object v) && v is Color;
        public bool HasTexture(string name) => m_Values.TryGetValue(Shader.PropertyToID(name), out object v) && v is Texture;

        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(int nameID, int value) => m_Values[nameID] = value;
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public int GetInteger(int nameID) => Get(nameID, 0);
        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Get(nameID, nameID == s_Color ? Color.white : default(Color));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => m_Values[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => Get(nameID, default(Vector4));
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => m_Values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        // Nothing is drawn: a pass is always ready.
        public bool SetPass(int pass) => true;
    }
}
