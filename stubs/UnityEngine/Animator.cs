// Stand-in for UnityEngine.Animator: keeps its parameters and triggers (nothing animates).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> m_Parameters = new Dictionary<int, object>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorCullingMode cullingMode { get; set; }

        public float speed { get; set; } = 1f;

        public bool isInitialized => runtimeAnimatorController != null;

        // A stable hash of a parameter or state name (CRC-32).
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return (int)~crc;
        }

        /// <summary>
        /// A parameter never set, or set with another type, reads as default with no message, while
        /// Unity logs a warning for a missing parameter. Setters likewise store any name or id.
        /// </summary>
        T Get<T>(int id) => m_Parameters.TryGetValue(id, out object v) && v is T t ? t : default;

        public void SetBool(string name, bool value) => m_Parameters[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_Parameters[id] = value;
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public void SetFloat(string name, float value) => m_Parameters[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_Parameters[id] = value;
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetInteger(string name, int value) => m_Parameters[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_Parameters[id] = value;
        public int GetInteger(string name) => Get<int>(StringToHash(name));
        public int GetInteger(int id) => Get<int>(id);

        // A trigger stays set until a transition would consume it.
        public void SetTrigger(string name) => m_Parameters[StringToHash(name)] = true;
        public void SetTrigger(int id) => m_Parameters[id] = true;

        /// <summary>
        /// Both Play overloads do nothing here, while Unity switches the layer to the named state.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
        }

        // Advances the animation by deltaTime: nothing is animated.
        public void Update(float deltaTime)
        {
        }

        public void Rebind() => m_Parameters.Clear();
    }
}
