// Stand-in for UnityEngine.MaterialPropertyBlock: per-renderer property values over the material's.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public bool isEmpty => m_Values.Count == 0;

        public void Clear() => m_Values.Clear();

        internal void CopyFrom(MaterialPropertyBlock other) => m_Values = new Dictionary<int, object>(other.m_Values);

        bool Has<T>(int id) => m_Values.TryGetValue(id, out object v) && v is T;

        T Get<T>(int id) => m_Values.TryGetValue(id, out object v) && v is T t ? t : default;

        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Get<float>(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => Has<float>(nameID);
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => Has<Color>(nameID);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => m_Values[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => m_Values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public bool HasTexture(int nameID) => Has<Texture>(nameID);
    }
}
